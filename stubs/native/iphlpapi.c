/* Stands in for iphlpapi.dll: GetIfTable2 and FreeMibTable, the network interfaces read from /sys/class/net. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint64_t InterfaceLuid;
    uint32_t InterfaceIndex;
    uint8_t InterfaceGuid[16];
    uint16_t Alias[257], Description[257];
    uint32_t PhysicalAddressLength;
    uint8_t PhysicalAddress[32], PermanentPhysicalAddress[32];
    uint32_t Mtu, Type, TunnelType, MediaType, PhysicalMediumType, AccessType, DirectionType;
    uint8_t InterfaceAndOperStatusFlags; /* bit 0 HardwareInterface, bit 1 FilterInterface */
    uint32_t OperStatus, AdminStatus, MediaConnectState;
    uint8_t NetworkGuid[16];
    uint32_t ConnectionType;
    uint64_t TransmitLinkSpeed, ReceiveLinkSpeed, Counters[18];
} MIB_IF_ROW2;
_Static_assert(sizeof(MIB_IF_ROW2) == 1352, "MIB_IF_ROW2 is 1352 bytes on 64-bit Windows");

typedef struct { uint32_t NumEntries; MIB_IF_ROW2 Table[]; } MIB_IF_TABLE2;

static int read_line(const char *name, const char *file, char *out, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, "/sys/class/net/%s/%s", name, file);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fgets(out, (int)size, f) != NULL;
    fclose(f);
    out[strcspn(out, "\n")] = 0;
    return ok;
}

static int exists(const char *name, const char *file)
{
    char path[512];
    snprintf(path, sizeof path, "/sys/class/net/%s/%s", name, file);
    return access(path, F_OK) == 0;
}

static void wide(uint16_t *to, const char *from)
{
    for (int i = 0; i < 256 && from[i]; i++) to[i] = (unsigned char)from[i];
}

/* One row per interface: the name is its alias, the driver its description, ARPHRD its IF type. */
static void fill(MIB_IF_ROW2 *row, const char *name)
{
    char text[256] = "", driver[512] = "";
    read_line(name, "ifindex", text, sizeof text);
    row->InterfaceIndex = (uint32_t)atoi(text);
    row->InterfaceLuid = row->InterfaceIndex;
    wide(row->Alias, name);
    char link[512];
    snprintf(link, sizeof link, "/sys/class/net/%s/device/driver", name);
    ssize_t n = readlink(link, driver, sizeof driver - 1);
    if (n > 0) { driver[n] = 0; wide(row->Description, strrchr(driver, '/') ? strrchr(driver, '/') + 1 : driver); }
    else wide(row->Description, name);
    read_line(name, "mtu", text, sizeof text);
    row->Mtu = (uint32_t)atoi(text);
    read_line(name, "type", text, sizeof text);
    int arphrd = atoi(text), wireless = exists(name, "wireless");
    row->Type = arphrd == 772 ? 24 : arphrd == 512 ? 23 : arphrd == 65534 ? 131 : wireless ? 71 : 6;
    row->PhysicalMediumType = wireless ? 9 : arphrd == 1 && exists(name, "device") ? 14 : 0;
    row->InterfaceAndOperStatusFlags = exists(name, "device") ? 1 : 0;
    read_line(name, "operstate", text, sizeof text);
    row->OperStatus = strcmp(text, "up") == 0 || strcmp(text, "unknown") == 0 ? 1 : strcmp(text, "dormant") == 0 ? 5 : 2;
    row->AdminStatus = 1;
    row->MediaConnectState = row->OperStatus == 1 ? 1 : 2;
}

uint32_t GetIfTable2(MIB_IF_TABLE2 **table)
{
    struct dirent **list;
    int n = scandir("/sys/class/net", &list, NULL, alphasort), count = 0;
    if (n < 0) return 2; /* ERROR_FILE_NOT_FOUND */
    *table = calloc(1, sizeof(MIB_IF_TABLE2) + (size_t)n * sizeof(MIB_IF_ROW2));
    for (int i = 0; i < n; i++) {
        if (list[i]->d_name[0] != '.') fill(&(*table)->Table[count++], list[i]->d_name);
        free(list[i]);
    }
    free(list);
    (*table)->NumEntries = (uint32_t)count;
    return 0;
}

void FreeMibTable(void *memory) { free(memory); }
