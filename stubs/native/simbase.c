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
    int plugged, family, nreg, nlang, ehslen[2], toolstarted, restarts;
    unsigned ipuictr;
    HsInfo info;
    uint16_t set[N_SETTINGS], langs[8];
    SimReg regs[8];
    uint8_t phone[PHONE_MODEL_LEN], ehs[2][1024], clock[7], tool[9];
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
static const char* const SNAME[N_SETTINGS] = { "AUDIO_FEEDBACK", "BATTERY_STATUS_FEEDBACK", "SILENT_MODE",
    "SILENT_CHARGING", "AUTO_ANSWER", "EQUALIZER", "NOISE_REDUCTION", "RING_TONE", "RINGER_VOLUME",
    "TONE_PROTECTION", "SPEECH_VOLUME", "POWER_LEVELS_PP", "POWER_LEVELS_FP", "ANNOUNCE_NEW_CONF_MEMBER",
    "LOW_BAT_TONE_INTERVAL", "LOW_BAT_VOICE_INTERVAL", "CRIT_BAT_TONE_INTERVAL", "CRIT_BAT_VOICE_INTERVAL",
    "OUT_OF_RANGE_TONE_INTERVAL", "OUT_OF_RANGE_VOICE_INTERVAL", "MUTE_ACTIVATED_TONE_INTERVAL",
    "MUTE_ACTIVATED_VOICE_INTERVAL", "HEADSET_NOT_SUBSCRIBED_VOICEPROMPT", "HEADSET_SUBSCRIBED_VOICEPROMPT",
    "REGISTERING_VOICE_PROMPT", "MUTE_DEACTIVATED_VOICE_PROMPT", "CALL_LED_BUSY", "CALL_LED_RINGING",
    "CALL_LED_IDLE", "CHARGE_LED_BAT_LOW_NOT_CRADLED", "CHARGE_LED_BAT_LOW_CHARGING",
    "CHARGE_LED_BAT_NORMAL_NOT_CRADLED", "CHARGE_LED_BAT_NORMAL_CHARGING", "CHARGE_LED_BAT_FULL_NOT_CRADLED",
    "CHARGE_LED_BAT_FULL_CRADLED", "CALL_LED_COLOR", "MUTE_LED_COLOR", "ENV_NOISE_CANCEL", "EHS_PROTOCOL",
    "DEREGISTER_AT_HOOK_ON", "KEEP_CONFERENCE_AUDIO_AFTER_CALL_END", "RING_TONE_SPK", "RINGER_VOLUME_SPK",
    "USB_API_TYPE", "LANGUAGE_IDENTIFIER", "LINE_INTERFACE", "TONE_VOLUME", "ACTIVE_AUDIO_DEVICE",
    "COVERAGE_WARNING_VOICE_PROMPT", "AUTO_MUTE", "BASE_TIME_FORMAT", "BASE_DATE_FORMAT", "BASE_MENU_LANG",
    "POWER_MODE", "SYNC_DATE", "ANC", "PRIO_INC_CALL", "UNSUPPORTED_SP_MODE", "AUDIO_PROMPT_LEVEL",
    "MIC_CODEC_GAIN_OFFSET", "ANC_ON_SETTINGS", "HEADSET_RADIO_LINK", "BLUETOOTH" };

/* ConfDeviceType by VID/PID, as the host's device search lists them */
static const struct { uint16_t vid, pid; uint8_t type; } MODELS[] = {
    {0x0D9A,0x00F0,0}, {0x0D9A,0x00F1,1}, {0x0D9A,0x00F2,2}, {0x0D9A,0x00F3,3}, {0x0D9A,0x00F4,4}, {0x0D9A,0x00F5,5},
    {0x0D9A,0x00F6,6}, {0x0D9A,0x00F7,7}, {0x0D9A,0x00F8,8}, {0x0D9A,0x00F9,9}, {0x0D9A,0x00FA,10}, {0x0D9A,0x00FB,11},
    {0x0D9A,0x00FC,12}, {0x0D9A,0x00FD,13}, {0x0D9A,0x00FE,14}, {0x0D9A,0x0138,15}, {0x0D9A,0x0139,16},
    {0x0D9A,0x013A,17}, {0x0D9A,0x0178,18}, {0x0D9A,0x0179,19}, {0x0D9A,0x017A,24}, {0x0D9A,0x0197,24},
    {0x0D9A,0x01B4,24}, {0x0D9A,0x01B5,13}, {0x0D9A,0x01B6,21}, {0x0D9A,0x01E0,18}, {0x0D9A,0x01BA,24},
    {0x0D9A,0x01BB,13}, {0x0D9A,0x01BC,21}, {0x0D9A,0x015A,20}, {0x0D9A,0x015B,21}, {0x0D9A,0x0171,22},
    {0x0D9A,0x0172,23}, {0x0D9A,0x01BF,13}, {0x0D9A,0x01BD,19}, {0x0D9A,0x01BE,24}, {0x0D9A,0x01C1,18},
    {0x0D9A,0x01C2,19}, {0x0D9A,0x01C3,24}, {0x0D9A,0x01C4,13}, {0x0D9A,0x01C5,21}, {0x0D9A,0x01CA,13},
    {0x0D9A,0x01C9,21}, {0x0D9A,0x01C8,24}, {0x0D9A,0x01C7,19}, {0x0D9A,0x01C6,18}, {0x0D9A,0x01CB,18},
    {0x0D9A,0x01CC,18}, {0x0D9A,0x01CD,18}, {0x0D9E,0x015A,20}, {0x0D9E,0x0171,22}, {0x3200,0x1209,18},
    {0x3200,0x120A,19}, {0x3200,0x120B,13}, {0x3200,0x120C,21}, {0x251C,0x038E,18}, {0x251C,0x0390,19},
    {0x251C,0x03B6,24}, {0x251C,0x0384,13}, {0x251C,0x03A2,21}, {0x0D9A,0x01DA,18}, {0x0D9A,0x01DB,19},
    {0x0D9A,0x01D9,24}, {0x0D9A,0x01CF,13}, {0x0D9A,0x01D0,21} };

/* per family (0: 71xx corded, 1: 72xx wireless headset, 2: 74xx base / 37xx dongle) {setting, default} */
static const uint8_t DEFAULTS[3][32][2] = {
    { {0,0}, {4,0}, {5,0}, {6,1}, {7,0}, {8,3}, {9,0}, {10,3}, {35,5}, {36,4}, {46,1}, {49,0}, {50,3}, {51,0},
      {52,0}, {54,1}, {56,0}, {59,2}, {255,0} },
    { {0,0}, {1,1}, {2,1}, {3,1}, {4,0}, {5,0}, {6,1}, {7,0}, {8,3}, {9,0}, {12,0}, {13,1}, {23,1}, {24,1},
      {25,1}, {39,0}, {46,1}, {48,1}, {49,0}, {53,0}, {55,1}, {58,3}, {59,2}, {60,0}, {61,0}, {255,0} },
    { {0,0}, {2,1}, {4,0}, {7,0}, {8,3}, {12,0}, {13,1}, {23,1}, {24,1}, {38,2}, {39,0}, {40,0}, {41,0}, {42,3},
      {43,2}, {45,3}, {46,1}, {47,0}, {48,1}, {56,0}, {58,3}, {62,1}, {255,0} } };
static const uint16_t LANGS[] = { 0x0409, 0x0407, 0x040C, 0x0406, 0x0C0A };

static void Defaults(Base* b)
{
    for (int i = 0; i < N_SETTINGS; i++) b->set[i] = i == SET_LANG ? 0xFEFE : 0xFE;
    for (int i = 0; DEFAULTS[b->family][i][0] != 255; i++) b->set[DEFAULTS[b->family][i][0]] = DEFAULTS[b->family][i][1];
    if (b->family) b->set[SET_LANG] = LANGS[0];
    memset(b->phone, 0xFF, sizeof b->phone);
    if (b->info.type_wired == 11 || b->info.type_wired == 13) memcpy(b->phone, "Defaulted Value", 15), memset(b->phone + 15, 0, 6);
    b->ehslen[0] = b->ehslen[1] = 0;
    memset(b->clock, 0, sizeof b->clock);
    memset(b->tool, 0xFF, sizeof b->tool);
}

static void AddReg(Base* b)
{
    unsigned h = 5381;
    for (const char* p = b->dev.serial; *p; p++) h = h * 33 + (unsigned char)*p;
    h += b->ipuictr++;
    SimReg r = { {0x03, h >> 24, h >> 16, h >> 8, h}, 1, b->dev.vid << 16 | b->dev.pid };
    if (b->nreg < 8) b->regs[b->nreg++] = r;
}

/* device info as the base reports it now */
static void Info(Base* b)
{
    HsInfo* i = &b->info;
    int on = b->nreg && b->regs[0].connected;
    i->type_wl = b->family == 0 || !on ? 0xFF : b->family == 1 ? i->type_wired : 19;
    memset(i->ipui, 0, 5);
    if (b->nreg) memcpy(i->ipui, b->regs[0].ipui, 5);
    i->n_lang = b->nlang;
}

static void Cfg_Init(Base* b)
{
    HsInfo* i = &b->info;
    i->type_wired = 25; /* UNKNOWN */
    for (size_t k = 0; k < sizeof MODELS / sizeof *MODELS; k++)
        if (MODELS[k].vid == b->dev.vid && MODELS[k].pid == b->dev.pid) i->type_wired = MODELS[k].type;
    int t = i->type_wired;
    b->family = t <= 6 || (t >= 15 && t <= 17) ? 0 : (t >= 7 && t <= 10) || t == 18 || t == 19 || t == 24 ? 1 : 2;
    i->fw_ver_wired = 0x01; i->fw_branch_wired = 0x2B; memcpy(i->date_wired, "\x24\x03\x15\x09\x30", 5);
    i->fw_ver_wl = 0x01; i->fw_branch_wl = 0x17; memcpy(i->date_wl, "\x23\x11\x02\x14\x05", 5);
    i->sr_combo = t >= 15 && t <= 17 ? t : 0xFE;
    i->sr_hs = t >= 15 && t <= 17 ? 1 : 0xFE;
    i->speakerphone = 0xFF;
    i->mmi = 189; i->sys = 81;
    i->bat_charging = b->family ? 0 : 0xFE;
    i->bat_level = b->family ? 70 : 0xFE;
    i->ehs_size = b->family == 2 ? 512 : 0;
    i->ehs_audio_size = b->family == 2 ? 256 : 0;
    if (b->family) {
        AddReg(b);
        b->nlang = sizeof LANGS / sizeof *LANGS;
        memcpy(b->langs, LANGS, sizeof LANGS);
    }
    Defaults(b);
    Info(b);
}

static void Reply(Base* b, unsigned type, unsigned cmd, unsigned status, const void* pay, int n)
{
    unsigned char m[MAIL_HDR + 1100];
    Mail_SetHdr(m, type, cmd, status, MAIL_HDR + n);
    if (n) memcpy(m + MAIL_HDR, pay, n);
    SimBase_Send(&b->pub, m, MAIL_HDR + n, 1);
}

static void SendTable(Base* b, unsigned cmd)
{
    uint8_t p[1 + 2 * N_SETTINGS] = { N_SETTINGS };
    memcpy(p + 1, b->set, sizeof b->set);
    Reply(b, CFG_RES, cmd, 0, p, sizeof p);
}

static void SendRegs(Base* b, unsigned cmd)
{
    uint8_t p[1 + sizeof b->regs] = { b->nreg };
    memcpy(p + 1, b->regs, b->nreg * sizeof(SimReg));
    Reply(b, CFG_RES, cmd, 0, p, 1 + b->nreg * sizeof(SimReg));
}

static void SendInfo(Base* b, unsigned cmd) { Info(b); Reply(b, CFG_RES, cmd, 0, &b->info, sizeof b->info); }

static void Cfg_Mail(Base* b, const unsigned char* m, int len)
{
    int n = Mail_Len(m, len), cmd = MAIL_CMD(m);
    const unsigned char* p = m + MAIL_HDR;
    if (n < 0) { SimBase_Log(&b->pub, "BAD mail length"); return; }
    if (MAIL_TYPE(m) != CFG_IND) { SimBase_Log(&b->pub, "GOT type=%04X cmd=%d status=%d", MAIL_TYPE(m), cmd, MAIL_STATUS(m)); return; }
    n -= MAIL_HDR;
    switch (cmd) {
    case GET_HS_INFO: SendInfo(b, cmd); break;
    case GET_71xx_CONFIG: case GET_72xx_CONFIG: case GET_74xx_CONFIG: SendTable(b, cmd); break;
    case SET_71xx_CONFIG: case SET_72xx_CONFIG: case SET_74xx_CONFIG:
        if (n < 1 || p[0] != N_SETTINGS || n < 1 + 2 * N_SETTINGS) { Reply(b, CFG_REJ, cmd, ST_COMMAND_VERSION_UNKNOWN, 0, 0); break; }
        for (int id = 0; id < N_SETTINGS; id++) {
            unsigned v = p[1 + 2 * id] | p[2 + 2 * id] << 8, unsup = id == SET_LANG ? 0xFEFE : 0xFE;
            int ok = id == SET_LANG ? 0 : v < SETTING_BOUND[id];
            for (int k = 0; id == SET_LANG && k < b->nlang; k++) ok |= v == b->langs[k];
            if (b->set[id] == unsup || v == b->set[id] || !ok) continue;
            b->set[id] = v;
            SimBase_Log(&b->pub, "STATE %s=%u", SNAME[id], v);
        }
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    case SET_EHS_CONFIG: case SET_EHS_AUDIO_2_CONFIG: {
        int k = cmd != SET_EHS_CONFIG, d = n >= 2 ? p[0] | p[1] << 8 : -1;
        if (d < 0 || d + 2 > n || d > (k ? b->info.ehs_audio_size : b->info.ehs_size)) { Reply(b, CFG_REJ, cmd, ST_INVALID_VALUE, 0, 0); break; }
        memcpy(b->ehs[k], p + 2, b->ehslen[k] = d);
        if (!k && d >= PHONE_MODEL_LEN) memcpy(b->phone, p + 2, PHONE_MODEL_LEN); /* the EHS data opens with the phone model */
        SimBase_Log(&b->pub, "STATE %s=%d bytes", k ? "ehs_audio" : "ehs", d);
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    }
    case GET_EHS_INFO: Reply(b, CFG_RES, cmd, 0, b->phone, PHONE_MODEL_LEN); break;
    case GET_LANGUAGE_IDS: {
        uint8_t q[1 + sizeof b->langs] = { b->nlang };
        memcpy(q + 1, b->langs, 2 * b->nlang);
        Reply(b, CFG_RES, cmd, 0, q, 1 + 2 * b->nlang);
        break;
    }
    case GET_REGISTRATIONS: SendRegs(b, cmd); break;
    case FACTORY_DEFAULT:
        Defaults(b);
        SimBase_Log(&b->pub, "STATE factory_default=1");
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    case RESTART:
        memset(b->clock, 0, sizeof b->clock); /* the clock does not survive a restart */
        SimBase_Log(&b->pub, "STATE restarts=%d", ++b->restarts);
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    case CLEAR_REGISTRATIONS:
        b->nreg = 0;
        SimBase_Log(&b->pub, "STATE registrations=0");
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    case SET_TIME_DATE: case SET_TOOL_INFO: {
        int k = cmd == SET_TIME_DATE ? (int)sizeof b->clock : (int)sizeof b->tool;
        if (n < k) { Reply(b, CFG_REJ, cmd, ST_COMMAND_VERSION_UNKNOWN, 0, 0); break; }
        memcpy(cmd == SET_TIME_DATE ? b->clock : b->tool, p, k);
        if (cmd == SET_TIME_DATE)
            SimBase_Log(&b->pub, "STATE time=%04d-%02d-%02d %02d:%02d:%02d", p[0] | p[1] << 8, p[2], p[3], p[4], p[5], p[6]);
        else
            SimBase_Log(&b->pub, "STATE tool=%d.%d.%d.%d os=%d", p[0] | p[1] << 8, p[2] | p[3] << 8, p[4] | p[5] << 8, p[6] | p[7] << 8, p[8]);
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    }
    case PC_TOOL_STARTED:
        b->toolstarted = 1;
        SimBase_Log(&b->pub, "STATE tool_started=1");
        Reply(b, CFG_RES, cmd, 0, 0, 0);
        break;
    default: Reply(b, CFG_REJ, cmd, ST_UNKNOWN_COMMAND, 0, 0);
    }
}

static int Cfg_Event(Base* b, const char* w, const char* a)
{
    int v = atoi(a), id = -1;
    char name[64] = "";
    HsInfo* i = &b->info;
    if (!strcmp(w, "smartrelease")) {
        i->sr_hs = v;
        SimBase_Log(&b->pub, "STATE smartrelease=%d", v);
        SendInfo(b, SMART_RELEASE_STATUS);
    } else if (!strcmp(w, "battery") || !strcmp(w, "charging")) {
        if (*w == 'b') i->bat_level = v < 4 ? 3 : v < 20 ? 10 : v < 40 ? 30 : v < 60 ? 50 : v < 80 ? 70 : v < 100 ? 90 : 100;
        else i->bat_charging = v != 0;
        SimBase_Log(&b->pub, "STATE battery=%d charging=%d", i->bat_level, i->bat_charging);
        SendInfo(b, BATTERY_CHARGE_STATUS_UPDATE);
    } else if (!strcmp(w, "register") || !strcmp(w, "unregister")) {
        if (*w == 'r') AddReg(b);
        else if (b->nreg) b->nreg--;
        SimBase_Log(&b->pub, "STATE registrations=%d", b->nreg);
        SendRegs(b, REGISTRATIONS_STATUS);
    } else if (!strcmp(w, "connect")) {
        if (!b->nreg) return 1;
        b->regs[0].connected = v != 0;
        SimBase_Log(&b->pub, "STATE connected=%d", v != 0);
        SendInfo(b, WIRELESS_HS_STATUS);
    } else if (!strcmp(w, "setting")) {
        unsigned val = 0;
        if (sscanf(a, "%63s %i", name, &val) < 2) return 0;
        for (int k = 0; k < N_SETTINGS; k++) if (!strcmp(name, SNAME[k])) id = k;
        if (id < 0 && (id = atoi(name)) <= 0 && strcmp(name, "0")) return 0;
        if (id >= N_SETTINGS) return 0;
        b->set[id] = val;
        SimBase_Log(&b->pub, "STATE %s=%u", SNAME[id], val);
        SendTable(b, CONFIG_SETTING_CHANGED);
    } else if (!strcmp(w, "synctime")) {
        SimBase_Log(&b->pub, "STATE synctime=1");
        Reply(b, CFG_RES, SYNC_TIME_DATE_REQUEST, 0, 0, 0);
    } else if (!strcmp(w, "provider")) {
        sscanf(a, "%d %d", &v, &id);
        i->mmi = v; i->sys = id;
        SimBase_Log(&b->pub, "STATE mmi=%d sys=%d", i->mmi, i->sys);
    } else return 0;
    return 1;
}
