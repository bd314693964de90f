/*
 * Stand-in for the Windows ntdll.dll on Linux, with only the functions that the code calls.
 * NtQueryTimerResolution reports clock_getres(CLOCK_MONOTONIC). NtQuerySystemInformation answers
 * class 8 (per-CPU times and interrupt counts) and class 23 (per-CPU interrupt information) from
 * /proc, one record per CPU in /proc/stat's order, in the layouts that ZhDpcSnap reads. Linux keeps
 * no per-CPU context-switch count, so /proc/stat's ctxt total is shared evenly among the CPUs.
 * On Windows the real ntdll.dll is used.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MAX_CPUS 256

int32_t NtQueryTimerResolution(uint32_t *minimum, uint32_t *maximum, uint32_t *current)
{
    struct timespec res;
    uint64_t units;
    if (clock_getres(CLOCK_MONOTONIC, &res) != 0) return -1;
    units = ((uint64_t)res.tv_sec * 1000000000u + (uint64_t)res.tv_nsec + 99) / 100;
    if (units < 1) units = 1;
    *minimum = *maximum = *current = (uint32_t)units;
    return 0;
}

/* Adds each CPU column of a /proc table such as /proc/interrupts into sums; returns 0 on failure. */
static int sum_columns(const char *path, uint64_t *sums, int cpus)
{
    char line[4096];
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (!fgets(line, sizeof line, f)) { fclose(f); return 0; } /* the CPU0 CPU1 ... header */
    while (fgets(line, sizeof line, f))
    {
        char *p = strchr(line, ':'), *end;
        int i;
        if (!p) continue;
        p++;
        for (i = 0; i < cpus; i++)
        {
            uint64_t v = strtoull(p, &end, 10);
            if (end == p) break;
            sums[i] += v;
            p = end;
        }
    }
    fclose(f);
    return 1;
}

int32_t NtQuerySystemInformation(int32_t infoClass, void *info, int32_t length, int32_t *returnLength)
{
    uint64_t times[MAX_CPUS][7]; /* user nice system idle iowait irq softirq */
    uint64_t counts[MAX_CPUS] = {0}, ctxt = 0, scale = 10000000u / (uint64_t)sysconf(_SC_CLK_TCK);
    int size = infoClass == 8 ? 48 : 24, cpus = 0, rows, i;
    unsigned char *out = info;
    char line[4096];
    FILE *f;
    if (infoClass != 8 && infoClass != 23) return (int32_t)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    f = fopen("/proc/stat", "r");
    if (!f) return (int32_t)0xC0000001;
    while (fgets(line, sizeof line, f))
    {
        unsigned long long t[7];
        if (strncmp(line, "cpu", 3) == 0 && line[3] >= '0' && line[3] <= '9' && cpus < MAX_CPUS &&
            sscanf(line + 3, "%*d %llu %llu %llu %llu %llu %llu %llu", &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6]) == 7)
        {
            for (i = 0; i < 7; i++) times[cpus][i] = t[i];
            cpus++;
        }
        else if (strncmp(line, "ctxt ", 5) == 0) ctxt = strtoull(line + 5, 0, 10);
    }
    fclose(f);
    if (!sum_columns(infoClass == 8 ? "/proc/interrupts" : "/proc/softirqs", counts, cpus)) return (int32_t)0xC0000001;
    rows = cpus < length / size ? cpus : length / size;
    memset(out, 0, (size_t)rows * size);
    for (i = 0; i < rows; i++)
    {
        unsigned char *r = out + i * size;
        uint64_t *t = times[i];
        if (infoClass == 8)
        {
            uint64_t idle = (t[3] + t[4]) * scale, kernel = idle + (t[2] + t[5] + t[6]) * scale;
            uint64_t user = (t[0] + t[1]) * scale, dpc = t[6] * scale, irq = t[5] * scale;
            uint32_t interrupts = (uint32_t)counts[i];
            memcpy(r + 0, &idle, 8);
            memcpy(r + 8, &kernel, 8);
            memcpy(r + 16, &user, 8);
            memcpy(r + 24, &dpc, 8);
            memcpy(r + 32, &irq, 8);
            memcpy(r + 40, &interrupts, 4);
        }
        else
        {
            uint32_t switches = (uint32_t)(ctxt / (uint64_t)cpus), dpcs = (uint32_t)counts[i];
            memcpy(r + 0, &switches, 4);
            memcpy(r + 4, &dpcs, 4);
        }
    }
    *returnLength = rows * size;
    return 0;
}
