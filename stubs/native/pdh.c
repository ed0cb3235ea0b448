/* Stands in for pdh.dll: the performance counters SystemMonitor reads, taken from this machine's /proc. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PDH_MORE_DATA 0x800007D2u
#define PDH_CSTATUS_NO_OBJECT 0xC0000BB8u
#define PDH_INVALID_HANDLE 0xC0000BBCu
#define PDH_INVALID_DATA 0xC0000BC6u
#define FMT_LARGE 0x400u
#define FMT_NOCAP100 0x8000u
#define MAXCPU 512

enum { CPU_TOTAL, CPU_PERF, CPU_CORES, PROCESSES };

typedef struct { unsigned long long busy, total; } ticks;
typedef struct counter counter;
typedef struct { ticks now[MAXCPU + 1], before[MAXCPU + 1]; int cpus, collected; counter *added[8]; int count; } query;
struct counter { query *q; int kind; };
/* PDH_FMT_COUNTERVALUE and PDH_FMT_COUNTERVALUE_ITEM_W as Windows lays them out. */
typedef struct { uint32_t status; uint32_t pad; union { double d; int64_t l; } v; } value;
typedef struct { uint16_t *name; value v; } item;

/* /proc/stat: index 0 is the whole machine ("cpu"), i + 1 is cpu i. */
static int read_stat(ticks *out)
{
    FILE *f = fopen("/proc/stat", "r");
    char line[512];
    int n = 0;
    if (!f) return -1;
    while (fgets(line, sizeof line, f) && strncmp(line, "cpu", 3) == 0) {
        unsigned long long v[8] = {0};
        char *p = line + 3;
        int idx = isdigit((unsigned char)*p) ? atoi(p) + 1 : 0;
        while (*p && !isspace((unsigned char)*p)) p++;
        sscanf(p, "%llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
        if (idx > MAXCPU) continue;
        out[idx].total = v[0] + v[1] + v[2] + v[3] + v[4] + v[5] + v[6] + v[7];
        out[idx].busy = out[idx].total - v[3] - v[4];   /* less idle and iowait */
        if (idx > n) n = idx;
    }
    fclose(f);
    return n;
}

static double load(query *q, int idx)
{
    unsigned long long total = q->now[idx].total - q->before[idx].total;
    return total ? 100.0 * (q->now[idx].busy - q->before[idx].busy) / total : 0;
}

/* Current clock as a percentage of the base clock, as "% Processor Performance" gives it. */
static int performance(double *out)
{
    FILE *f = fopen("/sys/devices/system/cpu/cpu0/cpufreq/base_frequency", "r");
    double base = 0, mhz = 0, sum = 0;
    int n = 0;
    char line[256];
    if (!f) f = fopen("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq", "r");
    if (f && fscanf(f, "%lf", &base) != 1) base = 0;
    if (f) fclose(f);
    if (!(f = fopen("/proc/cpuinfo", "r"))) return -1;
    /* Without cpufreq the base is the first processor's "cpu MHz" (in kHz, as cpufreq gives it). */
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "cpu MHz : %lf", &mhz) == 1) { if (!n && base <= 0) base = mhz * 1000.0; sum += mhz; n++; }
    fclose(f);
    if (base <= 0 || n == 0) return -1;
    *out = sum / n * 1000.0 / base * 100.0;
    return 0;
}

static int processes(void)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    int n = 0;
    if (!d) return 0;
    while ((e = readdir(d)))
        if (isdigit((unsigned char)e->d_name[0])) n++;
    closedir(d);
    return n;
}

static void narrow(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++) out[i] = (char)w[i];
    out[i] = 0;
}

uint32_t PdhOpenQuery(const uint16_t *source, intptr_t user, query **out)
{
    (void)source; (void)user;
    *out = calloc(1, sizeof(query));
    return *out ? 0 : PDH_INVALID_HANDLE;
}

uint32_t PdhAddEnglishCounter(query *q, const uint16_t *wpath, intptr_t user, counter **out)
{
    char path[256];
    double perf;
    int kind;
    (void)user;
    narrow(wpath, path, sizeof path);
    if (!strcmp(path, "\\Processor Information(_Total)\\% Processor Utility")) kind = CPU_TOTAL;
    else if (!strcmp(path, "\\Processor Information(*)\\% Processor Utility")) kind = CPU_CORES;
    else if (!strcmp(path, "\\Processor Information(_Total)\\% Processor Performance") && performance(&perf) == 0) kind = CPU_PERF;
    else if (!strcmp(path, "\\System\\Processes")) kind = PROCESSES;
    else { *out = NULL; return PDH_CSTATUS_NO_OBJECT; }   /* no GPU counters on this machine */
    if (q->count == 8) return PDH_INVALID_HANDLE;
    *out = q->added[q->count++] = malloc(sizeof(counter));
    (*out)->q = q;
    (*out)->kind = kind;
    return 0;
}

uint32_t PdhCollectQueryData(query *q)
{
    ticks now[MAXCPU + 1];
    int cpus;
    if (!q) return PDH_INVALID_HANDLE;
    memset(now, 0, sizeof now);
    if ((cpus = read_stat(now)) < 0) return PDH_INVALID_DATA;
    memcpy(q->before, q->now, sizeof now);
    memcpy(q->now, now, sizeof now);
    q->cpus = cpus;
    q->collected++;
    return 0;
}

static void fill(value *v, double d, uint32_t format, uint32_t status)
{
    v->status = status;
    v->pad = 0;
    if (!(format & FMT_NOCAP100) && d > 100) d = 100;
    if (format & FMT_LARGE) v->v.l = (int64_t)d; else v->v.d = d;
}

uint32_t PdhGetFormattedCounterValue(counter *c, uint32_t format, uint32_t *type, value *out)
{
    double d = 0;
    if (!c) return PDH_INVALID_HANDLE;
    if (type) *type = 0;
    switch (c->kind) {
    case CPU_TOTAL:
        /* A rate needs two collections, as on Windows. */
        if (c->q->collected < 2) { fill(out, 0, format, PDH_INVALID_DATA); return PDH_INVALID_DATA; }
        d = load(c->q, 0);
        break;
    case CPU_PERF: if (performance(&d) != 0) return PDH_INVALID_DATA; break;
    case PROCESSES: d = processes(); format |= FMT_NOCAP100; break;   /* a count: Windows caps only percentages */
    default: return PDH_INVALID_DATA;
    }
    fill(out, d, format, 0);
    return 0;
}

/* Instances "0,N" for each cpu, then "0,_Total" and "_Total"; the names follow the items in the buffer. */
uint32_t PdhGetFormattedCounterArray(counter *c, uint32_t format, uint32_t *size, uint32_t *count, void *buffer)
{
    int n, i;
    uint32_t need;
    char names[MAXCPU + 2][16];
    item *items = buffer;
    uint16_t *text;
    if (!c || c->kind != CPU_CORES) return PDH_INVALID_HANDLE;
    n = c->q->cpus + 2;
    for (i = 0; i < c->q->cpus; i++) snprintf(names[i], sizeof names[i], "0,%d", i);
    strcpy(names[n - 2], "0,_Total");
    strcpy(names[n - 1], "_Total");
    need = n * sizeof(item);
    for (i = 0; i < n; i++) need += (strlen(names[i]) + 1) * 2;
    *count = n;
    if (!buffer || *size < need) { *size = need; return PDH_MORE_DATA; }
    text = (uint16_t *)(items + n);
    for (i = 0; i < n; i++) {
        int cpu = i < c->q->cpus ? i + 1 : 0;
        size_t k;
        items[i].name = text;
        for (k = 0; k <= strlen(names[i]); k++) *text++ = (uint16_t)names[i][k];
        if (c->q->collected < 2) fill(&items[i].v, 0, format, PDH_INVALID_DATA);
        else fill(&items[i].v, load(c->q, cpu), format, 0);
    }
    return 0;
}

uint32_t PdhCloseQuery(query *q)
{
    while (q && q->count) free(q->added[--q->count]);
    free(q);
    return 0;
}
