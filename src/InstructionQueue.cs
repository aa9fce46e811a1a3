/*
 * Wraps a bounded blocking queue of up to 1000 received instructions. The USB receive handler adds
 * to it, and callers waiting for replies take from it with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using SPORTident;

namespace RENSAVIA.UsbDevice
{
    public sealed class InstructionQueue : IDisposable
    {
        private readonly BlockingCollection<Instruction> _instructions;

        public InstructionQueue()
        {
            _instructions = new BlockingCollection<Instruction>(1000);
        }

        public void Dispose()
        {
            _instructions.Dispose();
        }

        public void Clear()
        {
            while (_instructions.TryTake(out _)) { }
        }

        public bool TryTake(out Instruction instruction, int millisecondsTimeout, CancellationToken cancellationToken = default)
        {
            return _instructions.TryTake(out instruction, millisecondsTimeout, cancellationToken);
        }

        public void TryAdd(Instruction instruction)
        {
            // When the queue is full, the oldest entry is discarded until the add succeeds, so the
            // newest instruction always gets in at the cost of the oldest.
            while (!_instructions.TryAdd(instruction))
            {
                _instructions.TryTake(out _, 1);
            }
        }
    }
}
