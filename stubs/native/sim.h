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
