/* Log callbacks and call-id mails shared by the codec stand-ins (see codec.h). */
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include "sim.h"
#include "codec.h"

static struct { char serial[64]; LogCb cb; } logs[16];

void Codec_Log(const char* file, const char* serial, LogCb cb, int level, const char* function, const char* fmt, ...)
{
    char text[512];
    va_list ap;
    for (int i = 0; !cb && serial && i < 16; i++)
        if (!strcmp(logs[i].serial, serial)) cb = logs[i].cb;
    if (!cb) return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    cb(level, file, function, text);
}

void SetLogCallBackFunction(const char* serial, LogCb cb)
{
    for (int i = 0; serial && i < 16; i++)
        if (!strcmp(logs[i].serial, serial) || !logs[i].cb) {
            snprintf(logs[i].serial, sizeof logs[i].serial, "%s", serial);
            logs[i].cb = cb;
            return;
        }
}

void Put(unsigned char* m, unsigned type, unsigned cmd, unsigned status, uint32_t callId)
{
    Mail_SetHdr(m, type, cmd, status, MAIL_HDR + 4);
    for (int i = 0; i < 4; i++) m[MAIL_HDR + i] = callId >> 8 * i;
}
