/* Stands in for the headset maker's UpdateStatus.dll (HsUpdateStatus.cs): decodes the headset's
   update-status requests (0x9B32, MUTE_ON_REQ/MUTE_OFF_REQ) and encodes the confirm (0x9B33) and
   reject (0x9B34) mails. Mail layout in sim.h: header, then the call id (u32 little endian); a REJ
   carries its UsbUsApiErrType in the status byte. */
#include <stdint.h>
#include "sim.h"
#include "codec.h"

enum { SUCCESS, REACHED_INVALID_CODE, NULL_POINTER_RECEIVED, WRONG_ALLOCATED_SIZE, MAILSIZE_WRONG,
       COMMAND_NOT_SUPPORTED, COMMAND_VERSION_NOT_SUPPORTED };
enum { HS_COMMAND_REQ = 0x9B32, HS_COMMAND_CFM, COMMAND_REJ };
#define US_CMD_MAX 2  /* UsbUsApiCmdHsToSpType.MAX */
#define ERR_MAX 3  /* UsbUsApiErrType.MAX */
#define US_LEN (MAIL_HDR + 4)

unsigned char HsUpdateStatusCpp_HandleIncomingMail(const char* serial, LogCb cb, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, uint32_t* callId, unsigned char* err)
{
    if (!data || !mailType || !cmd || !callId || !err) return NULL_POINTER_RECEIVED;
    if (Mail_Len(data, size) < US_LEN) {
        Log(serial, cb, 3, __func__, "mail of %u bytes has no valid update-status header", size);
        return MAILSIZE_WRONG;
    }
    if (MAIL_TYPE(data) < HS_COMMAND_REQ || MAIL_TYPE(data) > COMMAND_REJ) {
        Log(serial, cb, 1, __func__, "mail type 0x%04X not handled", MAIL_TYPE(data));
        return COMMAND_NOT_SUPPORTED;
    }
    *mailType = MAIL_TYPE(data);
    *cmd = MAIL_CMD(data);
    *callId = data[6] | data[7] << 8 | data[8] << 16 | (uint32_t)data[9] << 24;
    *err = SUCCESS;
    Log(serial, cb, 0, __func__, "mail 0x%04X cmd %u callId %u", *mailType, *cmd, *callId);
    return *cmd >= US_CMD_MAX ? COMMAND_VERSION_NOT_SUPPORTED : SUCCESS;
}

unsigned char HsUpdateStatusCpp_GetMailSize(const char* serial, LogCb cb, unsigned short mailType, unsigned char cmd, unsigned char* size)
{
    if (!size) return NULL_POINTER_RECEIVED;
    if (mailType != HS_COMMAND_CFM || cmd >= US_CMD_MAX) {
        Log(serial, cb, 3, __func__, "no mail 0x%04X with cmd %u", mailType, cmd);
        return COMMAND_NOT_SUPPORTED;
    }
    *size = US_LEN;
    return SUCCESS;
}

unsigned char HsUpdateStatusCpp_GenerateCommandConfirmMail(const char* serial, LogCb cb, unsigned char cmd, uint32_t callId,
    unsigned char* data, unsigned char size)
{
    if (!data) return NULL_POINTER_RECEIVED;
    if (size < US_LEN) return WRONG_ALLOCATED_SIZE;
    if (cmd >= US_CMD_MAX) return COMMAND_NOT_SUPPORTED;
    Put(data, HS_COMMAND_CFM, cmd, 0, callId);
    Log(serial, cb, 0, __func__, "HS_COMMAND_CFM cmd %u callId %u", cmd, callId);
    return SUCCESS;
}

unsigned char HsUpdateStatusCpp_GetRejMailSize(const char* serial, LogCb cb, unsigned char err, unsigned char* size)
{
    if (!size) return NULL_POINTER_RECEIVED;
    if (err >= ERR_MAX) {
        Log(serial, cb, 3, __func__, "unknown error type %u", err);
        return COMMAND_NOT_SUPPORTED;
    }
    *size = US_LEN;
    return SUCCESS;
}

unsigned char HsUpdateStatusCpp_GenerateCommandRejectMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char err,
    unsigned char* data, unsigned char size)
{
    if (!data) return NULL_POINTER_RECEIVED;
    if (size < US_LEN) return WRONG_ALLOCATED_SIZE;
    if (err >= ERR_MAX) return COMMAND_NOT_SUPPORTED;
    Put(data, COMMAND_REJ, cmd, err, 0);
    Log(serial, cb, 0, __func__, "COMMAND_REJ cmd %u err %u", cmd, err);
    return SUCCESS;
}

unsigned char HsUpdateStatusCpp_GetErrorType(const char* serial, LogCb cb, const unsigned char* data, unsigned char size, unsigned char* err)
{
    if (!data || !err) return NULL_POINTER_RECEIVED;
    if (Mail_Len(data, size) < MAIL_HDR || MAIL_TYPE(data) != COMMAND_REJ) {
        Log(serial, cb, 3, __func__, "not a reject mail");
        return COMMAND_NOT_SUPPORTED;
    }
    *err = MAIL_STATUS(data);
    return SUCCESS;
}
