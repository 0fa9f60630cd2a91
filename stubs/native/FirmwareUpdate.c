/* Stands in for the headset maker's FirmwareUpdate.dll (HsFirmwareUpdate.cs): one update session
   for one simulated base. Reports the base's presence (device file) through the notify callback,
   reads firmware files (header format in stubs/README.md), checks them against the base's model
   (VID<<16|PID) and runs the update on a thread that reports status and progress per pad
   (0 = base, 1 = headset); writes "SERIAL FWU ..." lines to $HS_DEVICE_FILE.log. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "sim.h"

#define HDR_LEN 45
#define OTA_LEN 12360         /* a combined file holds the headset file at this offset */
#define COMBINED 0x0D9AFFFFu
#define STEP_US 50000
enum { DS_UP_TO_DATE, DS_NO_FILES_FOUND, DS_NO_FILES_MATCHING, DS_UPDATE_PENDING, DS_UPDATE_IN_PROGRESS,
       DS_NO_DEVICE, DS_NO_RESPONSE };
enum { PS_IDLE, PS_CHECKING, PS_WRITING, PS_VERIFYING, PS_ERASING };

typedef void (*NotifyCb)(int present);
typedef void (*StatusCb)(uint16_t pad, uint8_t status);
typedef void (*ProgressCb)(uint16_t pad, uint8_t progress, uint8_t percent);
typedef struct { uint32_t id; char name[16], variant[16]; unsigned char build[5]; } Hdr;

static pthread_mutex_t M = PTHREAD_MUTEX_INITIALIZER;
static NotifyCb notifyCb;
static StatusCb statusCb;
static ProgressCb progressCb;
static char serial[64];
static int constructed, npaths, enabled[8];
static char paths[8][1024];
static unsigned session, run; /* bumping one ends the watch / update thread started with the old value */

static void FwuLog(const char* s, const char* fmt, const char* a, const char* b)
{
    char path[600];
    FILE* f;
    if (!DevFile_Path()) return;
    snprintf(path, sizeof path, "%s.log", DevFile_Path());
    if (!(f = fopen(path, "a"))) return;
    fprintf(f, "%s FWU ", s);
    fprintf(f, fmt, a, b);
    fputc('\n', f);
    fclose(f);
}

static int ReadHdr(const char* path, long off, Hdr* h)
{
    unsigned char b[HDR_LEN];
    FILE* f = path ? fopen(path, "rb") : NULL;
    int ok;
    if (!f) return 0;
    ok = fseek(f, off, SEEK_SET) == 0 && fread(b, 1, HDR_LEN, f) == HDR_LEN && !memcmp(b, "HSFW", 4);
    fclose(f);
    if (!ok) return 0;
    h->id = b[4] | b[5] << 8 | b[6] << 16 | (uint32_t)b[7] << 24;
    memcpy(h->name, b + 8, 15);
    memcpy(h->variant, b + 24, 15);
    h->name[15] = h->variant[15] = 0;
    memcpy(h->build, b + 40, 5);
    return 1;
}

int FirmwareUpdate_GetFileInfo(const char* path, uint32_t* deviceId, char* name, char* variant, unsigned char* buildTime)
{
    Hdr h;
    memset(&h, 0, sizeof h);
    int ok = ReadHdr(path, 0, &h);
    if (deviceId) *deviceId = h.id;
    if (name) strcpy(name, h.name);
    if (variant) strcpy(variant, h.variant);
    if (buildTime) memcpy(buildTime, h.build, 5);
    return ok;
}

typedef struct { NotifyCb cb; int present; } NotifyCall;
static void* CallNotify(void* arg) { NotifyCall* c = arg; c->cb(c->present); return NULL; }

static void* Watch(void* arg)
{
    unsigned my = (unsigned)(uintptr_t)arg;
    int was = -1;
    for (;; usleep(300000)) {
        char s[64];
        pthread_mutex_lock(&M);
        int live = session == my;
        NotifyCb cb = notifyCb;
        strcpy(s, serial);
        pthread_mutex_unlock(&M);
        if (!live) return NULL;
        int now = DevFile_Find(s, NULL);
        if (now != was && cb) { /* a lasting thread that entered the managed runtime keeps Mono from exiting: call from a brief one */
            NotifyCall c = { cb, now };
            pthread_t t;
            if (pthread_create(&t, NULL, CallNotify, &c) == 0) pthread_join(t, NULL);
        }
        was = now;
    }
}

static void Start(void* (*fn)(void*), unsigned v)
{
    pthread_t t;
    if (pthread_create(&t, NULL, fn, (void*)(uintptr_t)v) == 0) pthread_detach(t);
}

unsigned FirmwareUpdate_Constructor(const char* s)
{
    if (!s || !*s) return 1;
    pthread_mutex_lock(&M);
    snprintf(serial, sizeof serial, "%s", s);
    constructed = 1;
    npaths = 0;
    run++;
    Start(Watch, ++session);
    pthread_mutex_unlock(&M);
    return 0;
}

unsigned FirmwareUpdate_Destructor(void)
{
    pthread_mutex_lock(&M);
    int was = constructed;
    constructed = npaths = 0;
    session++;
    run++;
    pthread_mutex_unlock(&M);
    return was ? 0 : 1;
}

int FirmwareUpdate_RegisterForEvents(NotifyCb n, StatusCb s, ProgressCb p)
{
    pthread_mutex_lock(&M);
    notifyCb = n;
    statusCb = s;
    progressCb = p;
    pthread_mutex_unlock(&M);
    return 1;
}

int FirmwareUpdate_AddPath(const char* path, int enable, int addToSetup)
{
    Hdr h;
    int i, ok;
    (void)addToSetup;
    if (!ReadHdr(path, 0, &h)) return 0; /* missing or not a firmware file */
    pthread_mutex_lock(&M);
    for (i = 0; i < npaths && strcmp(paths[i], path); i++) {}
    if ((ok = constructed && i < 8 && strlen(path) < sizeof paths[0])) {
        strcpy(paths[i], path);
        enabled[i] = enable;
        if (i == npaths) npaths++;
    }
    pthread_mutex_unlock(&M);
    return ok;
}

int FirmwareUpdate_RemoveAllPaths(void)
{
    pthread_mutex_lock(&M);
    npaths = 0;
    pthread_mutex_unlock(&M);
    return 1;
}

/* reports one status (progress < 0) or progress step; 0 once the update was stopped */
static int Report(unsigned my, int pad, int status, int progress, int percent)
{
    pthread_mutex_lock(&M);
    int live = run == my;
    StatusCb s = statusCb;
    ProgressCb p = progressCb;
    pthread_mutex_unlock(&M);
    if (!live) return 0;
    if (progress < 0 && s) s(pad, status);
    if (progress >= 0 && p) p(pad, progress, percent);
    if (progress >= 0) usleep(STEP_US);
    return 1;
}

static void* Update(void* arg)
{
    static const int phases[] = { PS_CHECKING, PS_ERASING, PS_WRITING, PS_VERIFYING };
    unsigned my = (unsigned)(uintptr_t)arg;
    char s[64], file[1024] = "";
    int pads = 0, found = 0;
    DevEntry d;
    Hdr h, in;
    pthread_mutex_lock(&M);
    strcpy(s, serial);
    uint32_t model = DevFile_Find(s, &d) ? d.vid << 16 | d.pid : 0;
    for (int i = 0; i < npaths && !pads; i++) {
        if (!enabled[i] || !ReadHdr(paths[i], 0, &h)) continue;
        found = 1;
        if (h.id == model) pads = 1;
        else if (h.id == COMBINED && ReadHdr(paths[i], OTA_LEN, &in) && in.id == model) pads = 2;
        if (pads) strcpy(file, paths[i]);
    }
    pthread_mutex_unlock(&M);
    usleep(STEP_US); /* the base answers the update request */
    if (!Report(my, 0, DS_UPDATE_PENDING, -1, 0)) return NULL;
    if (!model || !pads) {
        FwuLog(s, "%s%s", !model ? "no device" : found ? "no files matching" : "no files found", "");
        Report(my, 0, !model ? DS_NO_RESPONSE : found ? DS_NO_FILES_MATCHING : DS_NO_FILES_FOUND, -1, 0);
        return NULL;
    }
    FwuLog(s, "start %s%s", file, pads == 2 ? " (base+headset)" : "");
    for (int pad = 0; pad < pads; pad++) {
        if (pad && !Report(my, pad, DS_UPDATE_PENDING, -1, 0)) return NULL;
        if (!Report(my, pad, DS_UPDATE_IN_PROGRESS, -1, 0)) return NULL;
        for (int ph = 0; ph < 4; ph++)
            for (int pc = 0; pc <= 100; pc += 10) {
                if (!DevFile_Find(s, NULL)) { /* unplugged during the update */
                    FwuLog(s, "%s%s", "no response", "");
                    Report(my, pad, DS_NO_RESPONSE, -1, 0);
                    return NULL;
                }
                if (!Report(my, pad, 0, phases[ph], pc)) { FwuLog(s, "%s%s", "stopped", ""); return NULL; }
            }
    }
    if (!Report(my, pads - 1, DS_NO_DEVICE, -1, 0)) return NULL; /* restarting */
    usleep(4 * STEP_US);
    FwuLog(s, "done %s %s", pads == 2 ? in.name : h.name, pads == 2 ? in.variant : h.variant);
    for (int pad = 0; pad < pads; pad++) Report(my, pad, DS_UP_TO_DATE, -1, 0);
    return NULL;
}

int FirmwareUpdate_StartUpdate(void)
{
    pthread_mutex_lock(&M);
    int ok = constructed;
    if (ok) Start(Update, ++run);
    pthread_mutex_unlock(&M);
    return ok;
}

int FirmwareUpdate_StopUpdate(void)
{
    pthread_mutex_lock(&M);
    run++;
    int ok = constructed;
    pthread_mutex_unlock(&M);
    return ok;
}
