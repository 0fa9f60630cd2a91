/* Stands in for the USB device enumeration of the headset maker's libraries: reads the device
   file ($HS_DEVICE_FILE) that lists the simulated base stations, one per line:
   SERIAL VID PID AUDIO-ENDPOINT-NAME (VID/PID hex, name = rest of the line). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sim.h"

const char* DevFile_Path(void) { return getenv("HS_DEVICE_FILE"); }

int DevFile_Read(DevEntry* out, int max)
{
    const char* path = DevFile_Path();
    FILE* f = path ? fopen(path, "r") : NULL;
    char line[512];
    int n = 0, off;
    if (!f) return 0;
    while (n < max && fgets(line, sizeof line, f)) {
        DevEntry* e = &out[n];
        line[strcspn(line, "\r\n")] = 0;
        off = (int)strlen(line);
        if (sscanf(line, " %63s %x %x %n", e->serial, &e->vid, &e->pid, &off) < 3 || e->serial[0] == '#') continue;
        snprintf(e->endpoint, sizeof e->endpoint, "%s", line + off);
        n++;
    }
    fclose(f);
    return n;
}

int DevFile_Find(const char* serial, DevEntry* out)
{
    DevEntry all[64];
    int n = DevFile_Read(all, 64);
    for (int i = 0; i < n; i++)
        if (!strcmp(all[i].serial, serial)) { if (out) *out = all[i]; return 1; }
    return 0;
}
