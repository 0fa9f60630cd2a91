/* Stands in for the USB HID base stations (no hardware attached): libHidSim, the simulated base
   stations reached by the UsbHid.HidDevice stand-in. Each base listed in $HS_DEVICE_FILE keeps its
   own state, answers the configuration mails and hands call-control/other mails to simcc.c.
   $HS_DEVICE_FILE.events injects what a person does; $HS_DEVICE_FILE.log records what happens. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "sim.h"

#define MAXB 32
#define MAXH 64
#define QLEN 512

typedef struct SimBasePriv {
    SimBase pub;
    DevEntry dev;
    int plugged;
} Base;

typedef struct {
    Base* b;
    int open, dead;
    unsigned char q[QLEN][HIDSIM_REPORT];
    int qh, qn;
    unsigned char rx[4096];
    int rxn;
} Handle;

static pthread_mutex_t W = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_cond_t C = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Base* bases[MAXB];
static int nbases;
static Handle* hs[MAXH];
static unsigned char txseq;

static void Cfg_Init(Base* b);
static void Cfg_Mail(Base* b, const unsigned char* m, int len);
static int Cfg_Event(Base* b, const char* word, const char* arg);
static void* Poll(void* arg);

static void Log(const char* serial, const char* fmt, va_list ap)
{
    char path[600];
    FILE* f;
    if (!DevFile_Path()) return;
    snprintf(path, sizeof path, "%s.log", DevFile_Path());
    if (!(f = fopen(path, "a"))) return;
    fprintf(f, "%s ", serial);
    vfprintf(f, fmt, ap);
    fputc('\n', f);
    fclose(f);
}

void SimBase_Log(SimBase* b, const char* fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    Log(b->serial, fmt, ap);
    va_end(ap);
}

static void Init(void)
{
    pthread_t t;
    pthread_create(&t, NULL, Poll, NULL);
    pthread_detach(t);
}

/* the base of a listed serial, created from its device file line on first use */
static Base* GetBase(const DevEntry* e)
{
    for (int i = 0; i < nbases; i++)
        if (!strcmp(bases[i]->dev.serial, e->serial)) return bases[i];
    if (nbases == MAXB) return NULL;
    Base* b = calloc(1, sizeof *b);
    b->dev = *e;
    b->pub.serial = b->dev.serial;
    b->pub.vid = e->vid;
    b->pub.pid = e->pid;
    b->pub.priv = b;
    b->plugged = 1;
    Cfg_Init(b);
    return bases[nbases++] = b;
}

void SimBase_Send(SimBase* sb, const unsigned char* mail, int len, unsigned char programId)
{
    Base* b = sb->priv;
    unsigned char f[4096 + 8];
    int L = len + 3;
    /* the host reassembles only until 63*n >= L, so avoid lengths that would cut the frame */
    while (L > 60 && (L % HIDSIM_REPORT == 0 || L % HIDSIM_REPORT >= 61)) L++;
    if (L + 3 > (int)sizeof f) return;
    memset(f, 0, sizeof f);
    f[0] = 0x10; f[1] = L >> 8; f[2] = L & 0xFF; f[3] = (txseq++ & 15) << 4; f[4] = programId; f[5] = 1;
    memcpy(f + 6, mail, len);
    pthread_mutex_lock(&W);
    for (int i = 0; i < MAXH; i++) {
        Handle* h = hs[i];
        if (!h || !h->open || h->dead || h->b != b) continue;
        for (int o = 0; o < L + 3; o += HIDSIM_REPORT) {
            if (h->qn == QLEN) { h->qh = (h->qh + 1) % QLEN; h->qn--; }
            memcpy(h->q[(h->qh + h->qn++) % QLEN], f + o, HIDSIM_REPORT);
        }
    }
    pthread_cond_broadcast(&C);
    pthread_mutex_unlock(&W);
}

int HidSim_Open(const char* serial)
{
    DevEntry e;
    int r = -1;
    pthread_once(&once, Init);
    if (!serial || !DevFile_Find(serial, &e)) return -1;
    pthread_mutex_lock(&W);
    Base* b = GetBase(&e);
    for (int i = 0; b && i < MAXH; i++)
        if (!hs[i] || !hs[i]->open) {
            if (!hs[i]) hs[i] = malloc(sizeof(Handle));
            memset(hs[i], 0, sizeof(Handle));
            hs[i]->b = b;
            hs[i]->open = 1;
            b->plugged = 1;
            r = i;
            break;
        }
    pthread_mutex_unlock(&W);
    return r;
}

static Handle* Get(int h) { return h >= 0 && h < MAXH && hs[h] && hs[h]->open ? hs[h] : NULL; }

static void Unplug(Base* b)
{
    b->plugged = 0;
    for (int i = 0; i < MAXH; i++)
        if (hs[i] && hs[i]->b == b) hs[i]->dead = 1;
    SimBase_Log(&b->pub, "STATE plugged=0");
    pthread_cond_broadcast(&C);
}

int HidSim_Write(int hd, const unsigned char* rep, int len)
{
    int ok = 0;
    pthread_mutex_lock(&W);
    Handle* h = Get(hd);
    if (h && !h->dead && h->b->plugged && !DevFile_Find(h->b->dev.serial, NULL)) Unplug(h->b);
    if (h && !h->dead && rep && len > 0) {
        ok = 1;
        if (h->rxn == 0 && rep[0] != 0x10) ok = 0; /* not the start of a frame */
        else if (h->rxn + len <= (int)sizeof h->rx) { memcpy(h->rx + h->rxn, rep, len); h->rxn += len; }
        else h->rxn = 0, ok = 0;
        int total = h->rxn >= 3 ? 3 + (h->rx[1] << 8 | h->rx[2]) : 1 << 30;
        if (ok && h->rxn >= total) {
            char hex[2 * sizeof h->rx + 1];
            for (int i = 0; i < total; i++) sprintf(hex + 2 * i, "%02X", h->rx[i]);
            SimBase_Log(&h->b->pub, "RX %s", hex);
            unsigned char mail[sizeof h->rx];
            int mlen = h->rxn - 6;
            memcpy(mail, h->rx + 6, mlen);
            h->rxn = 0;
            if (mlen >= 2 && mail[1] == 0x99) Cfg_Mail(h->b, mail, mlen);
            else SimCc_HandleMail(&h->b->pub, mail, mlen);
        }
    }
    pthread_mutex_unlock(&W);
    return ok;
}

int HidSim_Read(int hd, unsigned char* buf, int len, int timeoutMs)
{
    struct timespec ts;
    int r = 0;
    clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec += timeoutMs / 1000;
    ts.tv_nsec += (long)(timeoutMs % 1000) * 1000000;
    if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
    pthread_mutex_lock(&W);
    for (;;) {
        Handle* h = Get(hd);
        if (!h || h->dead) { r = -1; break; }
        if (h->qn) {
            r = len < HIDSIM_REPORT ? len : HIDSIM_REPORT;
            memcpy(buf, h->q[h->qh], r);
            h->qh = (h->qh + 1) % QLEN;
            h->qn--;
            break;
        }
        if (timeoutMs >= 0 && pthread_cond_timedwait(&C, &W, &ts)) break;
        if (timeoutMs < 0) pthread_cond_wait(&C, &W);
    }
    pthread_mutex_unlock(&W);
    return r;
}

void HidSim_Close(int hd)
{
    pthread_mutex_lock(&W);
    Handle* h = Get(hd);
    if (h) h->open = 0;
    pthread_cond_broadcast(&C);
    pthread_mutex_unlock(&W);
}

/* watches the device file (plug/unplug) and the appended lines of $HS_DEVICE_FILE.events */
static void* Poll(void* arg)
{
    long off = -1;
    char path[600], line[512];
    (void)arg;
    for (;; usleep(200000)) {
        DevEntry e[64];
        int n = DevFile_Read(e, 64);
        pthread_mutex_lock(&W);
        for (int i = 0; i < nbases; i++) {
            int listed = 0;
            for (int j = 0; j < n; j++) listed |= !strcmp(e[j].serial, bases[i]->dev.serial);
            if (bases[i]->plugged && !listed) Unplug(bases[i]);
            else if (!bases[i]->plugged && listed) {
                bases[i]->plugged = 1;
                SimBase_Log(&bases[i]->pub, "STATE plugged=1");
            }
        }
        pthread_mutex_unlock(&W);
        if (!DevFile_Path()) continue;
        snprintf(path, sizeof path, "%s.events", DevFile_Path());
        FILE* f = fopen(path, "r");
        if (!f) { off = 0; continue; }
        if (off < 0) { fseek(f, 0, SEEK_END); off = ftell(f); } /* only lines appended from now on */
        if (fseek(f, 0, SEEK_END) == 0 && ftell(f) < off) off = 0; /* file truncated */
        fseek(f, off, SEEK_SET);
        while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
            char serial[64] = "", word[64] = "", a[256] = "";
            off = ftell(f);
            line[strcspn(line, "\r\n")] = 0;
            if (sscanf(line, "%63s %63s %255[^\n]", serial, word, a) < 2) continue;
            DevEntry d;
            pthread_mutex_lock(&W);
            Base* b = DevFile_Find(serial, &d) ? GetBase(&d) : NULL;
            if (b && !Cfg_Event(b, word, a) && !SimCc_Event(&b->pub, word, a))
                SimBase_Log(&b->pub, "EVENT %s unknown", word);
            pthread_mutex_unlock(&W);
        }
        fclose(f);
    }
    return NULL;
}

/* ---------------- configuration side of the base ---------------- */
static void Cfg_Init(Base* b) { (void)b; }
static void Cfg_Mail(Base* b, const unsigned char* m, int len) { (void)b; (void)m; (void)len; }
static int Cfg_Event(Base* b, const char* word, const char* arg) { (void)b; (void)word; (void)arg; return 0; }
