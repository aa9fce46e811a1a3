/*
 * Stand-in for the Windows SetupAPI (setupapi.dll) and registry (advapi32.dll) calls of ComDeviceEnumerator,
 * for machines that have no Windows. The COM ports are the lines of the device list file
 * ($TMPDIR, else /tmp, /sa-standin-devices) that do not start with "HID\", a line a device:
 *     InstanceId|PortName|DeviceDescription|BusReportedDescription
 * SetupDiGetClassDevs takes a snapshot of them, to which the set handle points; SetupDiRemoveDevice deletes the
 * device's line from the file. Strings go out as the callers marshal them: UTF-8 for char*, UTF-16 with terminator
 * for the byte buffers that are decoded as Unicode (sizes in bytes, terminator included).
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FIELD_COUNT 4
#define FIELD_SIZE 256
#define LINE_SIZE (FIELD_COUNT * FIELD_SIZE)
#define SPDRP_DEVICEDESC 0x00000000
#define SPDRP_FRIENDLYNAME 0x0000000C
#define REG_SZ 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234

enum { INSTANCE_ID, PORT_NAME, DESCRIPTION, BUS_DESCRIPTION };

/* {4D36E978-E325-11CE-BFC1-08002BE10318}, the "Ports" class, as .NET lays out a Guid. */
static const unsigned char PORTS_GUID[16] = { 0x78, 0xE9, 0x36, 0x4D, 0x25, 0xE3, 0xCE, 0x11,
                                              0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 };

typedef struct
{
    uint32_t cb_size;
    unsigned char class_guid[16];
    uint32_t dev_inst;
    uintptr_t reserved;
} sp_devinfo_data;

typedef struct
{
    char fields[FIELD_COUNT][FIELD_SIZE];
} device;

typedef struct
{
    size_t count;
    device *devices;
} device_set;

static void device_list_path(char *path, size_t size)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(path, size, "%s/sa-standin-devices", tmp != NULL && *tmp != '\0' ? tmp : "/tmp");
}

static void split_line(char *line, device *dev)
{
    memset(dev, 0, sizeof(*dev));
    line[strcspn(line, "\r\n")] = '\0';
    for (int i = 0; i < FIELD_COUNT && line != NULL; i++)
    {
        char *next = strchr(line, '|');
        if (next != NULL)
        {
            *next++ = '\0';
        }
        snprintf(dev->fields[i], FIELD_SIZE, "%s", line);
        line = next;
    }
}

/* Writes text as UTF-16 with terminator; the size in bytes goes to *required. Returns 0 when it does not fit. */
static int to_utf16(const char *text, unsigned char *buffer, uint32_t buffer_size, uint32_t *required)
{
    char out[LINE_SIZE * 2];
    char *in_ptr = (char *)text, *out_ptr = out;
    size_t in_left = strlen(text) + 1, out_left = sizeof(out);
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    iconv(converter, &in_ptr, &in_left, &out_ptr, &out_left);
    iconv_close(converter);
    *required = (uint32_t)(sizeof(out) - out_left);
    if (*required > buffer_size)
    {
        return 0;
    }
    memcpy(buffer, out, *required);
    return 1;
}

int SetupDiClassGuidsFromName(const char *class_name, unsigned char *class_guids, uint32_t size, uint32_t *required)
{
    if (strcmp(class_name, "Ports") != 0)
    {
        *required = 0;
        return 0;
    }
    *required = 1;
    if (size >= 1)
    {
        memcpy(class_guids, PORTS_GUID, sizeof(PORTS_GUID));
    }
    return 1;
}

void *SetupDiGetClassDevs(const unsigned char *class_guid, uint32_t enumerator, uint32_t parent, uint32_t flags)
{
    char path[FIELD_SIZE], line[LINE_SIZE];
    device_set *set = calloc(1, sizeof(device_set));
    device_list_path(path, sizeof(path));
    FILE *file = fopen(path, "r");
    if (file == NULL)
    {
        return set;
    }
    while (fgets(line, sizeof(line), file) != NULL)
    {
        if (strncmp(line, "HID\\", 4) == 0 || line[strspn(line, " \r\n")] == '\0')
        {
            continue;
        }
        set->devices = realloc(set->devices, (set->count + 1) * sizeof(device));
        split_line(line, &set->devices[set->count++]);
    }
    fclose(file);
    return set;
}

int SetupDiEnumDeviceInfo(device_set *set, uint32_t index, sp_devinfo_data *data)
{
    if (index >= set->count)
    {
        return 0;
    }
    memcpy(data->class_guid, PORTS_GUID, sizeof(PORTS_GUID));
    data->dev_inst = index;
    return 1;
}

/* The key handle points to the device in the set's snapshot. */
void *SetupDiOpenDevRegKey(device_set *set, sp_devinfo_data *data, uint32_t scope, uint32_t hw_profile,
                           uint32_t key_type, uint32_t sam_desired)
{
    return &set->devices[data->dev_inst];
}

int RegQueryValueEx(device *key, const uint16_t *value_name, int reserved, uint32_t *type, unsigned char *data,
                    uint32_t *data_size)
{
    static const uint16_t PORT_NAME_VALUE[] = { 'P', 'o', 'r', 't', 'N', 'a', 'm', 'e', 0 };
    if (memcmp(value_name, PORT_NAME_VALUE, sizeof(PORT_NAME_VALUE)) != 0 || key->fields[PORT_NAME][0] == '\0')
    {
        return ERROR_FILE_NOT_FOUND;
    }
    *type = REG_SZ;
    return to_utf16(key->fields[PORT_NAME], data, *data_size, data_size) ? 0 : ERROR_MORE_DATA;
}

int RegCloseKey(device *key)
{
    return 0;
}

int SetupDiGetDeviceRegistryProperty(device_set *set, sp_devinfo_data *data, uint32_t property, uint32_t *type,
                                     unsigned char *buffer, uint32_t buffer_size, uint32_t *required)
{
    device *dev = &set->devices[data->dev_inst];
    char text[LINE_SIZE];
    if (property == SPDRP_DEVICEDESC)
    {
        snprintf(text, sizeof(text), "%s", dev->fields[DESCRIPTION]);
    }
    else if (property == SPDRP_FRIENDLYNAME)
    {
        snprintf(text, sizeof(text), "%s (%s)", dev->fields[DESCRIPTION], dev->fields[PORT_NAME]);
    }
    else
    {
        return 0;
    }
    *type = REG_SZ;
    return to_utf16(text, buffer, buffer_size, required);
}

/* The one property asked for is the bus reported device description; a device without one fails. */
int SetupDiGetDevicePropertyW(device_set *set, sp_devinfo_data *data, const void *property_key, uint32_t *type,
                              unsigned char *buffer, uint32_t buffer_size, uint32_t *required, uint32_t flags)
{
    device *dev = &set->devices[data->dev_inst];
    if (dev->fields[BUS_DESCRIPTION][0] == '\0')
    {
        return 0;
    }
    *type = REG_SZ;
    return to_utf16(dev->fields[BUS_DESCRIPTION], buffer, buffer_size, required);
}

int SetupDiGetDeviceInstanceId(device_set *set, sp_devinfo_data *data, char *instance_id, uint32_t size,
                               uint32_t *required)
{
    const char *id = set->devices[data->dev_inst].fields[INSTANCE_ID];
    *required = (uint32_t)strlen(id) + 1;
    if (*required > size)
    {
        return 0;
    }
    memcpy(instance_id, id, *required);
    return 1;
}

/* Deletes the device's line from the device list file; the set's snapshot keeps it. */
int SetupDiRemoveDevice(device_set *set, const sp_devinfo_data *data)
{
    char path[FIELD_SIZE], line[LINE_SIZE];
    const char *id = set->devices[data->dev_inst].fields[INSTANCE_ID];
    size_t id_length = strlen(id), kept_size = 0;
    char *kept = NULL;
    int found = 0;
    device_list_path(path, sizeof(path));
    FILE *file = fopen(path, "r");
    if (file == NULL)
    {
        return 0;
    }
    while (fgets(line, sizeof(line), file) != NULL)
    {
        if (strncmp(line, id, id_length) == 0 && line[id_length] == '|')
        {
            found = 1;
            continue;
        }
        kept = realloc(kept, kept_size + strlen(line) + 1);
        strcpy(kept + kept_size, line);
        kept_size += strlen(line);
    }
    fclose(file);
    file = fopen(path, "w");
    if (file != NULL)
    {
        fwrite(kept, 1, kept_size, file);
        fclose(file);
    }
    free(kept);
    return found && file != NULL;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set->devices);
    free(set);
    return 1;
}
