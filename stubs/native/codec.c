/* Log callbacks, call-id mails and rejects shared by the codec stand-ins (see codec.h). */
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

unsigned char Codec_ReadCallIdMail(const char* file, const char* function, const char* serial, LogCb cb, const char* what,
    unsigned first, unsigned last, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, uint32_t* callId, unsigned char* err)
{
    if (!data || !mailType || !cmd || !callId || !err) return NULL_POINTER_RECEIVED;
    if (Mail_Len(data, size) < MAIL_HDR + 4) {
        Codec_Log(file, serial, cb, 3, function, "mail of %u bytes has no valid %s header", size, what);
        return MAILSIZE_WRONG;
    }
    if (MAIL_TYPE(data) < first || MAIL_TYPE(data) > last) {
        Codec_Log(file, serial, cb, 1, function, "mail type 0x%04X not handled", MAIL_TYPE(data));
        return COMMAND_NOT_SUPPORTED;
    }
    *mailType = MAIL_TYPE(data);
    *cmd = MAIL_CMD(data);
    *callId = data[6] | data[7] << 8 | data[8] << 16 | (uint32_t)data[9] << 24;
    *err = SUCCESS;
    Codec_Log(file, serial, cb, 0, function, "mail 0x%04X cmd %u callId %u", *mailType, *cmd, *callId);
    return SUCCESS;
}

unsigned char Codec_CheckErr(const char* file, const char* function, const char* serial, LogCb cb, unsigned char err, unsigned errMax)
{
    if (err < errMax) return SUCCESS;
    Codec_Log(file, serial, cb, 3, function, "unknown error type %u", err);
    return COMMAND_NOT_SUPPORTED;
}

unsigned char Codec_WriteReject(const char* file, const char* function, const char* serial, LogCb cb, unsigned type,
    unsigned char cmd, unsigned char err, unsigned errMax, unsigned char* data, unsigned size, unsigned len)
{
    if (!data) return NULL_POINTER_RECEIVED;
    if (size < len) return WRONG_ALLOCATED_SIZE;
    if (err >= errMax) return COMMAND_NOT_SUPPORTED;
    Mail_SetHdr(data, type, cmd, err, len);
    memset(data + MAIL_HDR, 0, len - MAIL_HDR);
    Codec_Log(file, serial, cb, 0, function, "COMMAND_REJ cmd %u err %u", cmd, err);
    return SUCCESS;
}

unsigned char Codec_GetErrorType(const char* file, const char* function, const char* serial, LogCb cb, unsigned type,
    const unsigned char* data, unsigned char size, unsigned char* err)
{
    if (!data || !err) return NULL_POINTER_RECEIVED;
    if (Mail_Len(data, size) < MAIL_HDR || MAIL_TYPE(data) != type) {
        Codec_Log(file, serial, cb, 3, function, "not a reject mail");
        return COMMAND_NOT_SUPPORTED;
    }
    *err = MAIL_STATUS(data);
    return SUCCESS;
}
