/* Stands in for the headset maker's TargetTrace.dll (HsTargetTrace.cs): decodes the trace mails of
   the simulated bases (0x9C03..0x9C05: status byte = trace level 0..4, payload = text) into the log
   callback, and encodes the reject mail (0x9C02, UsbPcLogApiErrType in the status byte). */
#include "sim.h"
#include "codec.h"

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
    unsigned char r = size ? CheckErr(serial, cb, err, ERR_MAX) : NULL_POINTER_RECEIVED;
    if (r == SUCCESS) *size = MAIL_HDR;
    return r;
}

unsigned char TargetTraceCpp_GenerateCommandRejectMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char err,
    unsigned char* data, unsigned short size)
{
    return WriteReject(serial, cb, COMMAND_REJ, cmd, err, ERR_MAX, data, size, MAIL_HDR);
}
