/* Stands in for the headset maker's UpdateStatus.dll (HsUpdateStatus.cs): decodes the headset's
   update-status requests (0x9B32, MUTE_ON_REQ/MUTE_OFF_REQ) and encodes the confirm (0x9B33) and
   reject (0x9B34) mails. Mail layout in sim.h: header, then the call id (u32 little endian); a REJ
   carries its UsbUsApiErrType in the status byte. */
#include <stdint.h>
#include "sim.h"
#include "codec.h"

enum { HS_COMMAND_REQ = 0x9B32, HS_COMMAND_CFM, COMMAND_REJ };
#define US_CMD_MAX 2  /* UsbUsApiCmdHsToSpType.MAX */
#define ERR_MAX 3  /* UsbUsApiErrType.MAX */
#define US_LEN (MAIL_HDR + 4)

unsigned char HsUpdateStatusCpp_HandleIncomingMail(const char* serial, LogCb cb, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, uint32_t* callId, unsigned char* err)
{
    unsigned char r = ReadCallIdMail(serial, cb, "update-status", HS_COMMAND_REQ, COMMAND_REJ, data, size, mailType, cmd, callId, err);
    if (r != SUCCESS) return r;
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
    unsigned char r = size ? CheckErr(serial, cb, err, ERR_MAX) : NULL_POINTER_RECEIVED;
    if (r == SUCCESS) *size = US_LEN;
    return r;
}

unsigned char HsUpdateStatusCpp_GenerateCommandRejectMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char err,
    unsigned char* data, unsigned char size)
{
    return WriteReject(serial, cb, COMMAND_REJ, cmd, err, ERR_MAX, data, size, US_LEN);
}

unsigned char HsUpdateStatusCpp_GetErrorType(const char* serial, LogCb cb, const unsigned char* data, unsigned char size, unsigned char* err)
{
    return GetErrorType(serial, cb, COMMAND_REJ, data, size, err);
}
