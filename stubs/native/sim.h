/* Shared header of the native stand-ins for the headset maker's libraries (Configuration,
   UsbDevMonitor, MediaStatusProvider, CallControl, UpdateStatus, TargetTrace, FirmwareUpdate)
   and of libHidSim, the simulated base stations behind the UsbHid.HidDevice stand-in. */
#ifndef SIM_H
#define SIM_H
#include <stdint.h>

/* ---- Mail layout (stand-ins' own; see stubs/README.md) ----
   [0..1] mail type, u16 little endian (e.g. 0x9900 = bytes 00 99)
   [2]    command
   [3]    status (error code in a REJ, else 0)
   [4..5] total mail length including this header, u16 little endian
          (a mail may arrive followed by report padding)
   [6..]  payload of the command                                   */
#define MAIL_HDR 6
#define MAIL_TYPE(m) ((unsigned)((m)[0] | (m)[1] << 8))
#define MAIL_CMD(m) ((m)[2])
#define MAIL_STATUS(m) ((m)[3])
#define MAIL_LEN(m) ((unsigned)((m)[4] | (m)[5] << 8))
static inline void Mail_SetHdr(unsigned char* m, unsigned type, unsigned cmd, unsigned status, unsigned len)
{ m[0] = type & 0xFF; m[1] = type >> 8; m[2] = cmd; m[3] = status; m[4] = len & 0xFF; m[5] = len >> 8; }
/* length of a received mail from its header, or -1 if the header is missing or exceeds n */
static inline int Mail_Len(const unsigned char* m, int n)
{ return (n < MAIL_HDR || (int)MAIL_LEN(m) < MAIL_HDR || (int)MAIL_LEN(m) > n) ? -1 : (int)MAIL_LEN(m); }

/* ---- Configuration mails (type 0x9900 IND host->base, 0x9901 RES base->host, 0x9902 REJ) ----
   Commands and status codes are the managed UsbCfgApiCmdType / UsbCfgApiStatusType values. */
enum { CFG_IND = 0x9900, CFG_RES = 0x9901, CFG_REJ = 0x9902 };
enum { GET_HS_INFO, SET_71xx_CONFIG, GET_71xx_CONFIG, SET_72xx_CONFIG, GET_72xx_CONFIG, SET_74xx_CONFIG,
    GET_74xx_CONFIG, SET_EHS_CONFIG, SET_EHS_AUDIO_CONFIG, GET_EHS_INFO, FACTORY_DEFAULT, RESTART,
    CLEAR_REGISTRATIONS, WIRELESS_HS_STATUS, SYNC_SETTINGS, GET_LANGUAGE_IDS, SMART_RELEASE_STATUS,
    PC_TOOL_STARTED, GET_REGISTRATIONS, REGISTRATIONS_STATUS, SET_LANGUAGE_IDS, SET_TIME_DATE, SET_TOOL_INFO,
    SYNC_TIME_DATE_REQUEST, CONFIG_SETTING_CHANGED, SET_EHS_AUDIO_2_CONFIG = 28, BATTERY_CHARGE_STATUS_UPDATE = 36,
    CMD_MAX };
enum { ST_SUCCESS = 0, ST_CANNOT_FIND_DEVICE = 129, ST_API_MISMATCH, ST_INVALID_VALUE, ST_INVALID_PARAMETER,
    ST_INVALID_POINTER, ST_WRONG_SIZE, ST_UNKNOWN_COMMAND = 143, ST_COMMAND_VERSION_UNKNOWN = 146 };

/* Payloads of the RES mails. GET_HS_INFO, WIRELESS_HS_STATUS, SMART_RELEASE_STATUS and
   BATTERY_CHARGE_STATUS_UPDATE carry an HsInfo; GET_xx_CONFIG and CONFIG_SETTING_CHANGED (and the
   SET_xx_CONFIG IND) a settings table: count byte, then count u16 LE values indexed by
   UsbCfgApiSettingsType (0xFE, or 0xFEFE for LANGUAGE_IDENTIFIER, = not supported);
   GET_REGISTRATIONS and REGISTRATIONS_STATUS a count byte then that many SimReg;
   GET_LANGUAGE_IDS a count byte then u16 LE ids; GET_EHS_INFO the 21-byte phone model. */
typedef struct __attribute__((packed)) {
    uint8_t type_wired, fw_ver_wired, fw_branch_wired, date_wired[5];
    uint8_t type_wl, fw_ver_wl, fw_branch_wl, date_wl[5];  /* type_wl 0xFF: no headset */
    uint8_t sr_combo, sr_hs, speakerphone, mmi, sys, bat_charging, bat_level, ipui[5];
    uint16_t ehs_size, ehs_audio_size;
    uint8_t n_lang;
} HsInfo;
typedef struct __attribute__((packed)) { uint8_t ipui[5], connected; uint32_t device_id; } SimReg;
#define N_SETTINGS 63
#define SET_LANG 44  /* LANGUAGE_IDENTIFIER, the only 16-bit setting */
#define PHONE_MODEL_LEN 21
/* values 0..bound-1 are valid (enum MAX of each setting's type) */
static const unsigned char SETTING_BOUND[N_SETTINGS] = { 2, 7, 2, 2, 2, 3, 2, 5, 6, 3, 6, 7, 7, 2, 7, 7, 7, 7,
    7, 7, 7, 7, 2, 2, 2, 2, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 2, 6, 2, 2, 5, 6, 3, 0, 4, 3, 3, 2, 2, 4, 6, 5,
    4, 2, 2, 2, 2, 4, 5, 2, 2, 2 };

/* ---- devfile.c: the device file named by $HS_DEVICE_FILE ----
   one base per line: SERIAL VID PID AUDIO-ENDPOINT-NAME (VID/PID hex, name = rest of line);
   blank lines and lines starting with # are ignored. */
typedef struct { char serial[64]; unsigned vid, pid; char endpoint[256]; } DevEntry;
const char* DevFile_Path(void);              /* $HS_DEVICE_FILE or NULL */
int DevFile_Read(DevEntry* out, int max);    /* number of entries (0 if no file) */
int DevFile_Find(const char* serial, DevEntry* out); /* 1 if listed now */

/* ---- libHidSim (simbase.c), cdecl; reports are 63 bytes without report id ---- */
#define HIDSIM_REPORT 63
int  HidSim_Open(const char* serial);        /* >=0 handle; -1 if the serial is not listed now */
int  HidSim_Write(int h, const unsigned char* report, int len);   /* 1 accepted, 0 failed */
int  HidSim_Read(int h, unsigned char* buf, int len, int timeoutMs); /* >0 bytes, 0 timeout, -1 closed/unplugged */
void HidSim_Close(int h);

/* ---- The simulated base as seen by simcc.c ----
   All SimCc_* calls are made with the world lock held (recursive); SimBase_Send and SimBase_Log
   may be called from inside them. */
typedef struct SimBase {
    const char* serial;
    unsigned vid, pid;
    void* cc;                 /* simcc.c's per-base state, NULL until it sets it */
    struct SimBasePriv* priv; /* simbase.c's own state */
} SimBase;
/* frames mail as an Eap frame (taskId 1) and sends it to every open handle of b */
void SimBase_Send(SimBase* b, const unsigned char* mail, int len, unsigned char programId);
/* appends "SERIAL <text>" as one line to $HS_DEVICE_FILE.log */
void SimBase_Log(SimBase* b, const char* fmt, ...);

/* simcc.c: mails of type 0x9Bxx and any other non-configuration mail (len = mail bytes after the
   6-byte Eap header, padding included) */
void SimCc_HandleMail(SimBase* b, const unsigned char* mail, int len);
/* simcc.c: an injected event word simbase.c does not know; 1 if handled */
int  SimCc_Event(SimBase* b, const char* word, const char* arg);
#endif
