/* Stands in for MediaStatusProvider.dll, the headset maker's audio endpoint lookup: maps audio
   endpoint friendly names to base serial numbers using the device file ($HS_DEVICE_FILE).
   Strings are UTF-16 (uint16_t). */
#include <string.h>
#include "sim.h"

typedef void (*LogCb)(uint8_t lvl, const char* file, const char* func, const char* text);
typedef void (*WLogCb)(uint8_t lvl, const char* file, const char* func, const uint16_t* text);
static LogCb logCb;
static WLogCb wlogCb;

void SetLogCallBackFunction(LogCb cb) { logCb = cb; }
void WSetLogCallBackFunction(WLogCb cb) { wlogCb = cb; }

/* UTF-8 -> UTF-16 (BMP), at most len units including the terminating 0 */
static void Wide(const char* s, uint16_t* w, unsigned len)
{
    const unsigned char* p = (const unsigned char*)s;
    unsigned n = 0;
    while (*p && n + 1 < len) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F), p += 2;
        else if (c >= 0xC0 && p[0]) c = (c & 0x1F) << 6 | (p[0] & 0x3F), p++;
        w[n++] = c;
    }
    if (len) w[n] = 0;
}

static unsigned Len(const uint16_t* w) { unsigned n = 0; while (w[n]) n++; return n; }

static int Contains(const uint16_t* hay, const uint16_t* needle)
{
    unsigned h = Len(hay), n = Len(needle);
    for (unsigned i = 0; n && i + n <= h; i++)
        if (!memcmp(hay + i, needle, 2 * n)) return 1;
    return 0;
}

/* serial of the base whose endpoint name the friendly name equals or contains; 0 found, -1 not */
int GetSerialFromFriendlyName(const uint16_t* name, int flow, uint16_t* buf, uint32_t len)
{
    DevEntry e[64];
    uint16_t w[256];
    int n = DevFile_Read(e, 64);
    (void)flow;
    if (buf && len) buf[0] = 0;
    if (!name || !buf) return -1;
    for (int i = 0; i < n; i++) {
        Wide(e[i].endpoint, w, 256);
        if (Contains(name, w)) { Wide(e[i].serial, buf, len); return 0; }
    }
    if (logCb) logCb(3, "Src\\MediaStatusProvider.c", __func__, "no base has this endpoint");
    return -1;
}

/* the endpoint name of the first listed base; 0 found, -1 none */
int GetDefaultAudioDevice(int flow, uint16_t* buf, uint32_t len)
{
    DevEntry e[1];
    (void)flow;
    if (!buf || !len) return -1;
    buf[0] = 0;
    if (DevFile_Read(e, 1) < 1) return -1;
    Wide(e[0].endpoint, buf, len);
    return 0;
}
