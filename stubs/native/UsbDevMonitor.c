/* Stands in for UsbDevMonitor.dll, the headset maker's USB device monitor: reports the base
   stations listed in the device file ($HS_DEVICE_FILE) as inserted, then enumeration done, then
   each line added (plugged) or removed (unplugged) while it runs. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "sim.h"

typedef struct { char DevPath[260]; uint16_t Serial[50]; } HidDeviceEntry;
typedef void (*EntryCb)(HidDeviceEntry* e);
typedef void (*DoneCb)(void);
typedef void (*LogCb)(uint8_t lvl, const char* file, const char* func, const char* text);
typedef void (*WLogCb)(uint8_t lvl, const char* file, const char* func, const uint16_t* text);

static LogCb logCb;
static WLogCb wlogCb;
static EntryCb inserted, removed;
static DoneCb enumDone;
static pthread_t thread;
static volatile int running;

void SetLogCallBackFunction(LogCb cb) { logCb = cb; }
void WSetLogCallBackFunction(WLogCb cb) { wlogCb = cb; }

static void Report(EntryCb cb, const DevEntry* d, const char* what)
{
    HidDeviceEntry e;
    char text[300];
    memset(&e, 0, sizeof e);
    snprintf(e.DevPath, sizeof e.DevPath, "sim:%s", d->serial);
    for (int i = 0; d->serial[i] && i < 49; i++) e.Serial[i] = (unsigned char)d->serial[i];
    snprintf(text, sizeof text, "%s %s", what, e.DevPath);
    if (logCb) logCb(2, "Src\\UsbDevMonitor.c", __func__, text);
    if (cb) cb(&e);
}

typedef struct { EntryCb cb; const DevEntry* d; const char* what; } Call;
static void* CallReport(void* a)
{
    Call* c = a;
    if (c->d) Report(c->cb, c->d, c->what);
    else if (enumDone) enumDone();
    return NULL;
}
/* a lasting thread that entered the managed runtime keeps Mono from exiting: call from a brief one */
static void Brief(EntryCb cb, const DevEntry* d, const char* what)
{
    Call c = { cb, d, what };
    pthread_t t;
    if (pthread_create(&t, NULL, CallReport, &c) == 0) pthread_join(t, NULL);
}

static int Listed(const DevEntry* list, int n, const char* serial)
{
    for (int i = 0; i < n; i++)
        if (!strcmp(list[i].serial, serial)) return 1;
    return 0;
}

static void* Watch(void* arg)
{
    static DevEntry was[64], now[64];
    int nwas = DevFile_Read(was, 64), nnow;
    (void)arg;
    for (int i = 0; i < nwas; i++) Brief(inserted, &was[i], "inserted");
    Brief(NULL, NULL, NULL);
    while (running) {
        usleep(200000);
        nnow = DevFile_Read(now, 64);
        for (int i = 0; i < nwas; i++)
            if (!Listed(now, nnow, was[i].serial)) Brief(removed, &was[i], "removed");
        for (int i = 0; i < nnow; i++)
            if (!Listed(was, nwas, now[i].serial)) Brief(inserted, &now[i], "inserted");
        memcpy(was, now, sizeof now);
        nwas = nnow;
    }
    return NULL;
}

uint32_t UsbDevMonitor_Start(EntryCb ins, EntryCb rem, DoneCb done)
{
    if (running) return 1;
    inserted = ins; removed = rem; enumDone = done;
    running = 1;
    if (pthread_create(&thread, NULL, Watch, NULL)) return running = 0, 1;
    return 0;
}

uint32_t UsbDevMonitor_Stop(void)
{
    if (!running) return 1;
    running = 0;
    pthread_join(thread, NULL);
    return 0;
}
