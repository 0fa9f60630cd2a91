/* Stands in for the headset maker's TargetTrace.dll (HsTargetTrace.cs): decodes the trace mails of
   the simulated bases (0x9C03..0x9C05: status byte = trace level 0..4, payload = text) into the log
   callback, and encodes the reject mail (0x9C02, UsbPcLogApiErrType in the status byte). */
#include "sim.h"
#include "codec.h"

enum { SUCCESS, REACHED_INVALID_CODE, NULL_POINTER_RECEIVED, WRONG_ALLOCATED_SIZE, MAILSIZE_WRONG,
       COMMAND_NOT_SUPPORTED, COMMAND_VERSION_NOT_SUPPORTED };
enum { COMMAND_IND = 0x9C00, COMMAND_RES, COMMAND_REJ, CONFIG_GET, CONFIG_SET, CMD_EXECUTE };
#define TRACE_CMD_MAX 4  /* UsbPcLogApiCmdType.MAX */
#define ERR_MAX 3  /* UsbPcLogApiErrType.ERR_MAX */
static const char* cmds[TRACE_CMD_MAX] = { "ASSERT", "ASSERT_SIMPLE", "SR_STATUS_CONNECTION", "SR_STATUS_CHANNEL" };

unsigned char TargetTraceCpp_HandleIncomingMail(const char* serial, LogCb cb, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, unsigned char* err)
{
    int len;
    if (!data || !mailType || !cmd || !err) return NULL_POINTER_RECEIVED;
    if ((len = Mail_Len(data, size)) < 0) {
        Log(serial, cb, 3, __func__, "mail of %u bytes has no valid trace header", size);
        return MAILSIZE_WRONG;
    }
    if (MAIL_TYPE(data) < COMMAND_IND || MAIL_TYPE(data) > CMD_EXECUTE) return COMMAND_NOT_SUPPORTED;
    *mailType = MAIL_TYPE(data);
    *cmd = MAIL_CMD(data);
    *err = SUCCESS;
    if (*cmd >= TRACE_CMD_MAX) {
        Log(serial, cb, 3, __func__, "trace command %u of an unknown version", *cmd);
        return COMMAND_VERSION_NOT_SUPPORTED;
    }
    Log(serial, cb, MAIL_STATUS(data) > 4 ? 4 : MAIL_STATUS(data), __func__, "%s: %.*s", cmds[*cmd],
        len - MAIL_HDR, (const char*)data + MAIL_HDR);
    return SUCCESS;
}

unsigned char TargetTraceCpp_GetRejMailSize(const char* serial, LogCb cb, unsigned char err, unsigned short* size)
{
    if (!size) return NULL_POINTER_RECEIVED;
    if (err >= ERR_MAX) {
        Log(serial, cb, 3, __func__, "unknown error type %u", err);
        return COMMAND_NOT_SUPPORTED;
    }
    *size = MAIL_HDR;
    return SUCCESS;
}

unsigned char TargetTraceCpp_GenerateCommandRejectMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char err,
    unsigned char* data, unsigned short size)
{
    if (!data) return NULL_POINTER_RECEIVED;
    if (size < MAIL_HDR) return WRONG_ALLOCATED_SIZE;
    if (err >= ERR_MAX) return COMMAND_NOT_SUPPORTED;
    Mail_SetHdr(data, COMMAND_REJ, cmd, err, MAIL_HDR);
    Log(serial, cb, 0, __func__, "COMMAND_REJ cmd %u err %u", cmd, err);
    return SUCCESS;
}
