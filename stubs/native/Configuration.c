/* Stands in for Configuration.dll, the headset maker's configuration codec: encodes the
   configuration mails the host sends to a base and decodes the base's answers into a cache kept
   per serial number (mail layout in sim.h / stubs/README.md). */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include "sim.h"

typedef void (*LogCb)(uint8_t lvl, const char* file, const char* func, const char* text);
enum { LVL_TRACE, LVL_DEBUG, LVL_INFO, LVL_WARN, LVL_ERROR };

typedef struct {
    char serial[64];
    LogCb cb;
    HsInfo info;
    uint16_t set[N_SETTINGS], langs[64];
    SimReg regs[32];
    int nreg, nlang;
    uint8_t phone[PHONE_MODEL_LEN], tool[9];
} Dev;

static Dev devs[64];
static int ndevs;
static pthread_mutex_t M = PTHREAD_MUTEX_INITIALIZER;

/* the cache of a serial number, created on first use when create is set (call with M held) */
static Dev* Find(const char* serial, int create)
{
    if (!serial) return NULL;
    for (int i = 0; i < ndevs; i++)
        if (!strcmp(devs[i].serial, serial)) return &devs[i];
    if (!create || ndevs == 64) return NULL;
    Dev* d = &devs[ndevs++];
    memset(d, 0xFF, sizeof *d);
    snprintf(d->serial, sizeof d->serial, "%s", serial);
    d->cb = NULL;
    d->info.ehs_size = d->info.ehs_audio_size = 0;
    d->info.n_lang = 0;
    for (int i = 0; i < N_SETTINGS; i++) d->set[i] = i == SET_LANG ? 0xFEFE : 0xFF;
    d->nreg = d->nlang = 0;
    return d;
}

static void Log(Dev* d, LogCb cb, uint8_t lvl, const char* func, const char* fmt, ...)
{
    char text[256];
    va_list ap;
    if (!cb && d) cb = d->cb;
    if (!cb) return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    cb(lvl, "Src\\Configuration.c", func, text);
}

void SetLogCallBackFunction(const char* serial, LogCb cb)
{
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 1);
    if (d) d->cb = cb;
    pthread_mutex_unlock(&M);
}

uint8_t HsConfigurationCpp_HandleIncomingMail(const char* serial, LogCb cb, const uint8_t* data, uint16_t size,
    uint16_t* mailType, uint8_t* cmd, uint8_t* err)
{
    int r = ST_SUCCESS, n;
    if (!data || !mailType || !cmd || !err) return ST_INVALID_POINTER;
    if (size < 2 || MAIL_TYPE(data) < CFG_IND || MAIL_TYPE(data) > CFG_REJ) return ST_API_MISMATCH;
    if ((n = Mail_Len(data, size)) < 0) return ST_WRONG_SIZE;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 1);
    if (!d) { pthread_mutex_unlock(&M); return ST_CANNOT_FIND_DEVICE; }
    const uint8_t* p = data + MAIL_HDR;
    n -= MAIL_HDR;
    *mailType = MAIL_TYPE(data);
    *cmd = MAIL_CMD(data);
    if (*mailType == CFG_REJ) *err = MAIL_STATUS(data);
    else if (*mailType == CFG_RES) switch (*cmd) {
    case GET_HS_INFO: case WIRELESS_HS_STATUS: case SMART_RELEASE_STATUS: case BATTERY_CHARGE_STATUS_UPDATE:
        if (n != sizeof(HsInfo)) r = ST_COMMAND_VERSION_UNKNOWN;
        else memcpy(&d->info, p, n);
        break;
    case GET_71xx_CONFIG: case GET_72xx_CONFIG: case GET_74xx_CONFIG: case CONFIG_SETTING_CHANGED:
        if (n != 1 + 2 * N_SETTINGS || p[0] != N_SETTINGS) r = ST_COMMAND_VERSION_UNKNOWN;
        else memcpy(d->set, p + 1, sizeof d->set);
        break;
    case GET_REGISTRATIONS: case REGISTRATIONS_STATUS:
        if (n < 1 || p[0] > 32 || n != 1 + p[0] * (int)sizeof(SimReg)) r = ST_COMMAND_VERSION_UNKNOWN;
        else memcpy(d->regs, p + 1, (d->nreg = p[0]) * sizeof(SimReg));
        break;
    case GET_LANGUAGE_IDS:
        if (n < 1 || p[0] > 64 || n != 1 + 2 * p[0]) r = ST_COMMAND_VERSION_UNKNOWN;
        else memcpy(d->langs, p + 1, 2 * (d->info.n_lang = d->nlang = p[0]));
        break;
    case GET_EHS_INFO:
        if (n != PHONE_MODEL_LEN) r = ST_COMMAND_VERSION_UNKNOWN;
        else memcpy(d->phone, p, n);
        break;
    default:
        if (*cmd >= CMD_MAX) r = ST_UNKNOWN_COMMAND;
    }
    Log(d, cb, r ? LVL_WARN : LVL_DEBUG, __func__, "mail %04X cmd %d status %d: %d", *mailType, *cmd, MAIL_STATUS(data), r);
    pthread_mutex_unlock(&M);
    return r;
}

static int IndSize(uint8_t cmd)
{
    switch (cmd) {
    case SET_71xx_CONFIG: case SET_72xx_CONFIG: case SET_74xx_CONFIG: return MAIL_HDR + 1 + 2 * N_SETTINGS;
    case SET_TIME_DATE: return MAIL_HDR + 7;
    case SET_TOOL_INFO: return MAIL_HDR + 9;
    case SET_EHS_CONFIG: case SET_EHS_AUDIO_2_CONFIG: return -ST_INVALID_PARAMETER; /* see GetEhsMailSizes */
    default: return cmd < CMD_MAX ? MAIL_HDR : -ST_UNKNOWN_COMMAND;
    }
}

uint8_t HsConfigurationCpp_GetMailSize(const char* serial, LogCb cb, uint16_t mailType, uint8_t cmd, uint16_t* size)
{
    int n = mailType == CFG_IND ? IndSize(cmd) : -ST_INVALID_PARAMETER;
    (void)serial; (void)cb;
    if (!size) return ST_INVALID_POINTER;
    *size = n < 0 ? 0 : n;
    return n < 0 ? -n : ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GetRejMailSize(const char* serial, LogCb cb, uint8_t err, uint16_t* size)
{
    (void)serial; (void)cb; (void)err;
    if (!size) return ST_INVALID_POINTER;
    *size = MAIL_HDR;
    return ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GenerateCfgCommandIndicationMail(const char* serial, LogCb cb, uint8_t cmd, uint8_t* p, uint16_t size)
{
    int n = IndSize(cmd);
    time_t now = time(NULL);
    struct tm t;
    if (n < 0) return -n;
    if (!p) return ST_INVALID_POINTER;
    if (size != n) return ST_WRONG_SIZE;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 1);
    if (!d) { pthread_mutex_unlock(&M); return ST_CANNOT_FIND_DEVICE; }
    Mail_SetHdr(p, CFG_IND, cmd, 0, n);
    if (n == MAIL_HDR + 1 + 2 * N_SETTINGS) {
        p[MAIL_HDR] = N_SETTINGS;
        memcpy(p + MAIL_HDR + 1, d->set, sizeof d->set);
    } else if (cmd == SET_TIME_DATE) {
        localtime_r(&now, &t);
        uint8_t c[7] = { (t.tm_year + 1900) & 0xFF, (t.tm_year + 1900) >> 8, t.tm_mon + 1, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec };
        memcpy(p + MAIL_HDR, c, 7);
    } else if (cmd == SET_TOOL_INFO) memcpy(p + MAIL_HDR, d->tool, 9);
    Log(d, cb, LVL_DEBUG, __func__, "IND cmd %d, %d bytes", cmd, n);
    pthread_mutex_unlock(&M);
    return ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GetEhsMailSizes(const char* serial, LogCb cb, uint8_t cmd, uint16_t* size, uint16_t* dataSize, uint16_t xmlDataSize)
{
    int max;
    if (!size || !dataSize) return ST_INVALID_POINTER;
    if (cmd != SET_EHS_CONFIG && cmd != SET_EHS_AUDIO_2_CONFIG) return ST_INVALID_PARAMETER;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    max = !d ? 0 : cmd == SET_EHS_CONFIG ? d->info.ehs_size : d->info.ehs_audio_size;
    pthread_mutex_unlock(&M);
    if (!max) { Log(d, cb, LVL_WARN, __func__, "EHS not supported"); return 144; /* EHS_NOT_SUPPORTED */ }
    *dataSize = xmlDataSize < max ? xmlDataSize : max;
    *size = MAIL_HDR + 2 + *dataSize;
    return ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GenerateCfgEhsCommandIndicationMail(const char* serial, LogCb cb, uint8_t cmd, uint8_t* p,
    const uint8_t* ehsData, uint16_t mailSize, uint16_t dataSize)
{
    (void)serial; (void)cb;
    if (cmd != SET_EHS_CONFIG && cmd != SET_EHS_AUDIO_2_CONFIG) return ST_INVALID_PARAMETER;
    if (!p || (!ehsData && dataSize)) return ST_INVALID_POINTER;
    if (mailSize != MAIL_HDR + 2 + dataSize) return ST_WRONG_SIZE;
    Mail_SetHdr(p, CFG_IND, cmd, 0, mailSize);
    p[MAIL_HDR] = dataSize & 0xFF;
    p[MAIL_HDR + 1] = dataSize >> 8;
    if (dataSize) memcpy(p + MAIL_HDR + 2, ehsData, dataSize);
    return ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GenerateCfgCommandRejectMail(const char* serial, LogCb cb, uint8_t* p, uint16_t size, uint8_t cmd, uint8_t error)
{
    (void)serial; (void)cb;
    if (!p) return ST_INVALID_POINTER;
    if (size != MAIL_HDR) return ST_WRONG_SIZE;
    Mail_SetHdr(p, CFG_REJ, cmd, error, MAIL_HDR);
    return ST_SUCCESS;
}

/* ConfDeviceInfoType -> scalar value; 0xFF for unknown serials and array items */
uint32_t HsConfigurationCpp_GetDeviceInfo(const char* serial, LogCb cb, uint8_t id)
{
    uint32_t v = 0xFF;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (d) {
        HsInfo* i = &d->info;
        switch (id) {
        case 1: v = i->ehs_size; break;
        case 2: v = i->ehs_audio_size; break;
        case 3: v = i->fw_ver_wired; break;
        case 4: v = i->fw_branch_wired; break;
        case 6: v = i->type_wired; break;
        case 7: v = i->fw_ver_wl; break;
        case 8: v = i->fw_branch_wl; break;
        case 10: v = i->type_wl; break;
        case 11: v = i->n_lang; break;
        case 13: v = i->sr_combo; break;
        case 14: v = i->sr_hs; break;
        case 15: v = i->speakerphone; break;
        case 16: v = i->mmi; break;
        case 17: v = i->sys; break;
        case 18: v = i->bat_charging; break;
        case 19: v = i->bat_level; break;
        }
    }
    Log(d, cb, LVL_TRACE, __func__, "id %d = %u", id, v);
    pthread_mutex_unlock(&M);
    return v;
}

/* array items: 0 EHS_PHONE_MODEL, 5/9 FW_BUILDDATE_WIRED/WIRELESS, 12 LANGUAGE_IDENTIFIERS */
static const uint8_t* Array(Dev* d, uint8_t id, int* n)
{
    switch (id) {
    case 0: *n = PHONE_MODEL_LEN; return d->phone;
    case 5: *n = 5; return d->info.date_wired;
    case 9: *n = 5; return d->info.date_wl;
    case 12: *n = 2 * d->nlang; return (const uint8_t*)d->langs;
    default: return NULL;
    }
}

uint8_t HsConfigurationCpp_GetDeviceInfoArraySize(const char* serial, LogCb cb, uint8_t id, uint16_t* size)
{
    int n = 0, r = ST_SUCCESS;
    (void)cb;
    if (!size) return ST_INVALID_POINTER;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (!d) r = ST_CANNOT_FIND_DEVICE;
    else if (!Array(d, id, &n)) r = ST_INVALID_PARAMETER;
    else *size = n;
    pthread_mutex_unlock(&M);
    return r;
}

uint8_t HsConfigurationCpp_GetDeviceInfoArraySetting(const char* serial, LogCb cb, uint8_t id, uint8_t* p, uint16_t size)
{
    int n = 0, r = ST_SUCCESS;
    const uint8_t* a;
    (void)cb;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (!d) r = ST_CANNOT_FIND_DEVICE;
    else if (!(a = Array(d, id, &n))) r = ST_INVALID_PARAMETER;
    else if (!p && size) r = ST_INVALID_POINTER;
    else if (size != n) r = ST_WRONG_SIZE;
    else memcpy(p, a, n);
    pthread_mutex_unlock(&M);
    return r;
}

uint8_t HsConfigurationCpp_GetDeviceInfoPrimaryIPUISize(const char* serial, uint16_t* size)
{
    (void)serial;
    if (!size) return ST_INVALID_POINTER;
    *size = 5;
    return ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GetDeviceInfoPrimaryIPUI(const char* serial, uint16_t size, uint8_t* p)
{
    int r = ST_SUCCESS;
    if (!p) return ST_INVALID_POINTER;
    if (size != 5) return ST_WRONG_SIZE;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (d) memcpy(p, d->info.ipui, 5);
    else r = ST_CANNOT_FIND_DEVICE;
    pthread_mutex_unlock(&M);
    return r;
}

/* ConfRegistrationInfoType: 0 NUM_REGISTRATIONS, 1 DEVICE_ID, 2 IPUI, 3 CONNECTION_STATE */
uint8_t HsConfigurationCpp_GetRegistrationInfo(const char* serial, uint8_t id, uint8_t index, uint32_t* result)
{
    int r = ST_SUCCESS;
    if (!result) return ST_INVALID_POINTER;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (!d) r = ST_CANNOT_FIND_DEVICE;
    else if (id == 0) *result = d->nreg;
    else if ((id != 1 && id != 3) || index >= d->nreg) r = ST_INVALID_PARAMETER;
    else *result = id == 1 ? d->regs[index].device_id : d->regs[index].connected;
    pthread_mutex_unlock(&M);
    return r;
}

uint8_t HsConfigurationCpp_GetRegistrationInfoArraySize(const char* serial, uint8_t id, uint16_t* size)
{
    (void)serial;
    if (!size) return ST_INVALID_POINTER;
    if (id != 2) return ST_INVALID_PARAMETER;
    *size = 5;
    return ST_SUCCESS;
}

uint8_t HsConfigurationCpp_GetRegistrationInfoArray(const char* serial, uint8_t id, uint8_t index, uint16_t size, uint8_t* p)
{
    int r = ST_SUCCESS;
    if (!p) return ST_INVALID_POINTER;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (!d) r = ST_CANNOT_FIND_DEVICE;
    else if (id != 2 || index >= d->nreg) r = ST_INVALID_PARAMETER;
    else if (size != 5) r = ST_WRONG_SIZE;
    else memcpy(p, d->regs[index].ipui, 5);
    pthread_mutex_unlock(&M);
    return r;
}

/* changes the cached table only; SET_xx_CONFIG carries it to the base */
uint8_t HsConfigurationCpp_SetSetting(const char* serial, LogCb cb, uint8_t id, int value)
{
    int r = ST_SUCCESS, ok = 0;
    if (id >= N_SETTINGS) return ST_INVALID_PARAMETER;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 1);
    if (!d) { pthread_mutex_unlock(&M); return ST_CANNOT_FIND_DEVICE; }
    for (int k = 0; id == SET_LANG && k < d->nlang; k++) ok |= value == d->langs[k];
    if (d->set[id] == (id == SET_LANG ? 0xFEFE : 0xFE)) r = ST_INVALID_PARAMETER; /* not supported by the device */
    else if (id == SET_LANG ? !ok : value < 0 || value >= SETTING_BOUND[id]) r = ST_INVALID_VALUE;
    else d->set[id] = value;
    Log(d, cb, r ? LVL_WARN : LVL_DEBUG, __func__, "setting %d = %d: %d", id, value, r);
    pthread_mutex_unlock(&M);
    return r;
}

int HsConfigurationCpp_GetSetting(const char* serial, LogCb cb, uint8_t id)
{
    int v = id == SET_LANG ? 0xFEFE : 0xFF;
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 0);
    if (d && id < N_SETTINGS) v = d->set[id];
    Log(d, cb, LVL_TRACE, __func__, "setting %d = %d", id, v);
    pthread_mutex_unlock(&M);
    return v;
}

uint8_t HsConfigurationCpp_SaveToolInfo(const char* serial, LogCb cb, int major, int minor, int build, int revision, int os)
{
    int v[4] = { major, minor, build, revision };
    pthread_mutex_lock(&M);
    Dev* d = Find(serial, 1);
    if (!d) { pthread_mutex_unlock(&M); return ST_CANNOT_FIND_DEVICE; }
    for (int k = 0; k < 4; k++) d->tool[2 * k] = v[k] & 0xFF, d->tool[2 * k + 1] = (v[k] >> 8) & 0xFF;
    d->tool[8] = os;
    Log(d, cb, LVL_DEBUG, __func__, "tool %d.%d.%d.%d os %d", major, minor, build, revision, os);
    pthread_mutex_unlock(&M);
    return ST_SUCCESS;
}
