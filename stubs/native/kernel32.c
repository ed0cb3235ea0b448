/* Stands in for kernel32.dll: the calls Program.Main and Core/Native.cs make, read from /proc and /sys. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint64_t DWORDLONG;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define HANDLE_BASE 0x5000
#define IOCTL_STORAGE_QUERY_PROPERTY 0x2D1400
#define STORAGE_DEVICE_SEEK_PENALTY_PROPERTY 7

/* A debugger is attached when something traces the process (TracerPid in /proc/self/status). */
BOOL IsDebuggerPresent(void)
{
    char line[256];
    int tracer = 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    fclose(f);
    return tracer != 0;
}

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    DWORDLONG ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
              ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static DWORDLONG meminfo(const char *key)
{
    char line[256];
    unsigned long long kb = 0;
    size_t n = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { sscanf(line + n + 1, "%llu", &kb); break; }
    fclose(f);
    return kb * 1024;
}

/* Physical memory from MemTotal/MemAvailable; the page file is RAM plus swap, as Windows counts it. */
BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    DWORDLONG total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    if (!m || m->dwLength != sizeof *m || total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
    m->ullTotalPageFile = total + meminfo("SwapTotal");
    m->ullAvailPageFile = avail + meminfo("SwapFree");
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailVirtual = m->ullTotalVirtual;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

/* \\.\PhysicalDriveN is the Nth disk in /sys/block, by name, that has a device behind it (zram aside). */
static int physical_disk(int index, char *name, size_t size)
{
    struct dirent **list;
    int n = scandir("/sys/block", &list, NULL, alphasort), found = 0, seen = 0;
    for (int i = 0; i < n; i++) {
        char path[512];
        snprintf(path, sizeof path, "/sys/block/%s/device", list[i]->d_name);
        if (!found && strncmp(list[i]->d_name, "zram", 4) != 0 && access(path, F_OK) == 0 && seen++ == index) {
            snprintf(name, size, "%s", list[i]->d_name);
            found = 1;
        }
        free(list[i]);
    }
    if (n > 0) free(list);
    return found;
}

/* Opens only \\.\PhysicalDriveN (UTF-16, as Windows takes it); the handle carries N. */
HANDLE CreateFileW(const uint16_t *fileName, DWORD access_, DWORD share, void *security, DWORD creation, DWORD flags, HANDLE templ)
{
    static const char prefix[] = "\\\\.\\PhysicalDrive";
    char disk[256];
    int i = 0, index = 0;
    for (; prefix[i]; i++)
        if (fileName[i] != (uint16_t)prefix[i]) return INVALID_HANDLE_VALUE;
    if (fileName[i] == 0) return INVALID_HANDLE_VALUE;
    for (; fileName[i]; i++) {
        if (fileName[i] < '0' || fileName[i] > '9') return INVALID_HANDLE_VALUE;
        index = index * 10 + (fileName[i] - '0');
    }
    return physical_disk(index, disk, sizeof disk) ? (HANDLE)(intptr_t)(HANDLE_BASE + index) : INVALID_HANDLE_VALUE;
}

typedef struct { int PropertyId, QueryType; unsigned char AdditionalParameters[1]; } STORAGE_PROPERTY_QUERY;
typedef struct { DWORD Version, Size; unsigned char IncursSeekPenalty; } DEVICE_SEEK_PENALTY_DESCRIPTOR;

/* Answers only the seek-penalty query, from the disk's queue/rotational. */
BOOL DeviceIoControl(HANDLE device, DWORD code, void *in, DWORD inSize, void *out, DWORD outSize, DWORD *returned, void *overlapped)
{
    STORAGE_PROPERTY_QUERY *query = in;
    DEVICE_SEEK_PENALTY_DESCRIPTOR *answer = out;
    char disk[256], path[512];
    int rotational;
    if (code != IOCTL_STORAGE_QUERY_PROPERTY || inSize < 8 || query->PropertyId != STORAGE_DEVICE_SEEK_PENALTY_PROPERTY
        || outSize < sizeof *answer || !physical_disk((int)((intptr_t)device - HANDLE_BASE), disk, sizeof disk)) return 0;
    snprintf(path, sizeof path, "/sys/block/%s/queue/rotational", disk);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (fscanf(f, "%d", &rotational) != 1) rotational = -1;
    fclose(f);
    if (rotational < 0) return 0;
    answer->Version = answer->Size = sizeof *answer;
    answer->IncursSeekPenalty = rotational != 0;
    if (returned) *returned = sizeof *answer;
    return 1;
}

BOOL CloseHandle(HANDLE handle) { return 1; }
