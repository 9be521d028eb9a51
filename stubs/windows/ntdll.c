/* Stand-in for ntdll's timer resolution calls on Linux, not part of the product.
 * Each process's request is a file named by its pid in <stand-in folder>/timerres; the
 * resolution in force is the finest request of a process still alive, else the default
 * 15.625 ms. A request is gone when its process ends, as the kernel does. Units: 100 ns. */
#include <dirent.h>
#include <unistd.h>
#include "stubstate.h"

#define DEFAULT_RESOLUTION 156250u
#define FINEST_RESOLUTION 5000u
#define STATUS_TIMER_RESOLUTION_NOT_SET 0xC0000245

static unsigned in_force(const char *dir)
{
    unsigned best = DEFAULT_RESOLUTION;
    DIR *d = opendir(dir);
    if (!d) return best;
    struct dirent *e;
    while ((e = readdir(d))) {
        int pid = atoi(e->d_name);
        if (pid <= 0) continue;
        char alive[64], request[4200];
        struct stat st;
        snprintf(alive, sizeof alive, "/proc/%d", pid);
        snprintf(request, sizeof request, "%s/%d", dir, pid);
        if (stat(alive, &st) != 0) { unlink(request); continue; }
        FILE *f = fopen(request, "r");
        unsigned value;
        if (f && fscanf(f, "%u", &value) == 1 && value < best) best = value;
        if (f) fclose(f);
    }
    closedir(d);
    return best;
}

int NtQueryTimerResolution(unsigned *minimum, unsigned *maximum, unsigned *current)
{
    char dir[4096];
    stub_path(dir, sizeof dir, "timerres");
    *minimum = DEFAULT_RESOLUTION;
    *maximum = FINEST_RESOLUTION;
    *current = in_force(dir);
    return 0;
}

int NtSetTimerResolution(unsigned desired, int set, unsigned *current)
{
    char dir[4096], request[4200];
    stub_path(dir, sizeof dir, "timerres");
    mkdir(dir, 0755);
    snprintf(request, sizeof request, "%s/%d", dir, (int)getpid());
    int status = 0;
    if (set) {
        FILE *f = fopen(request, "w");
        if (!f) return 0xC0000022; /* STATUS_ACCESS_DENIED */
        fprintf(f, "%u\n", desired < FINEST_RESOLUTION ? FINEST_RESOLUTION : desired);
        fclose(f);
    } else if (unlink(request) != 0) {
        status = (int)STATUS_TIMER_RESOLUTION_NOT_SET;
    }
    *current = in_force(dir);
    return status;
}
