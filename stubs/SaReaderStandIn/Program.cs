// Stand-in for a SmartAccess reader, as a program: dotnet run --project stubs/SaReaderStandIn -- [--hid] [serial] [version]
// It adds its line to the device list, prints it, serves, presents a card for each "card <16 hex digits> [family]"
// line on standard input, and removes its line when input ends.
using System;
using System.Linq;
using SaReaderStandIn;

bool hid = args.Contains("--hid");
string[] values = args.Where(arg => arg != "--hid").ToArray();
using var reader = new SaReader(values.ElementAtOrDefault(0) ?? "0001", values.ElementAtOrDefault(1) ?? "104", hid);
Console.CancelKeyPress += (sender, e) => reader.Dispose();

Console.WriteLine(reader.DeviceListLine);
Console.WriteLine("Serving. Type \"card <16 hex digits> [family]\" to present a card; end input (Ctrl+D) to stop.");
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (words.Length < 2 || words[0] != "card" || words[1].Length != 16)
        {
            throw new FormatException();
        }
        reader.PresentCard(Convert.FromHexString(words[1]), words.Length > 2 ? byte.Parse(words[2]) : null);
        Console.WriteLine($"Presented card {words[1]}.");
    }
    catch (FormatException)
    {
        Console.WriteLine("Usage: card <16 hex digits> [family]");
    }
}
