/* Stands in for the headset maker's CallControl.dll (HsCallControl.cs): encodes and decodes the
   call-control mails (0x9B00..0x9B04) exchanged with the simulated bases. Mail layout in sim.h:
   header, then the call id (u32 little endian); a REJ carries its UsbCcApiErrType in the status byte. */
#include <stdint.h>
#include "sim.h"
#include "codec.h"

enum { SUCCESS, REACHED_INVALID_CODE, NULL_POINTER_RECEIVED, WRONG_ALLOCATED_SIZE, MAILSIZE_WRONG,
       COMMAND_NOT_SUPPORTED, COMMAND_VERSION_NOT_SUPPORTED };
enum { SP_COMMAND_IND = 0x9B00, SP_COMMAND_RES, HS_COMMAND_REQ, HS_COMMAND_CFM, COMMAND_REJ };
#define SP_MAX 13  /* UsbCcApiCmdSpToHsType.MAX */
#define HS_MAX 13  /* UsbCcApiCmdHsToSpType.MAX */
#define ERR_MAX 3  /* UsbCcApiErrType.MAX */
#define CC_LEN (MAIL_HDR + 4)

unsigned char HsCallControlCpp_HandleIncomingMail(const char* serial, LogCb cb, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, uint32_t* callId, unsigned char* err)
{
    if (!data || !mailType || !cmd || !callId || !err) return NULL_POINTER_RECEIVED;
    if (Mail_Len(data, size) < CC_LEN) {
        Log(serial, cb, 3, __func__, "mail of %u bytes has no valid call-control header", size);
        return MAILSIZE_WRONG;
    }
    if (MAIL_TYPE(data) < SP_COMMAND_RES || MAIL_TYPE(data) > COMMAND_REJ) {
        Log(serial, cb, 1, __func__, "mail type 0x%04X not handled", MAIL_TYPE(data));
        return COMMAND_NOT_SUPPORTED;
    }
    *mailType = MAIL_TYPE(data);
    *cmd = MAIL_CMD(data);
    *callId = data[6] | data[7] << 8 | data[8] << 16 | (uint32_t)data[9] << 24;
    *err = SUCCESS;
    Log(serial, cb, 0, __func__, "mail 0x%04X cmd %u callId %u", *mailType, *cmd, *callId);
    return *cmd >= (*mailType == HS_COMMAND_REQ ? HS_MAX : SP_MAX) ? COMMAND_VERSION_NOT_SUPPORTED : SUCCESS;
}

unsigned char HsCallControlCpp_GetMailSize(const char* serial, LogCb cb, unsigned short mailType, unsigned char cmd, unsigned char* size)
{
    if (!size) return NULL_POINTER_RECEIVED;
    if (mailType != SP_COMMAND_IND || cmd >= SP_MAX) {
        Log(serial, cb, 3, __func__, "no mail 0x%04X with cmd %u", mailType, cmd);
        return COMMAND_NOT_SUPPORTED;
    }
    *size = CC_LEN;
    return SUCCESS;
}

unsigned char HsCallControlCpp_GenerateCcCommandIndicationMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char* data,
    unsigned char size, uint32_t callId)
{
    if (!data) return NULL_POINTER_RECEIVED;
    if (size < CC_LEN) return WRONG_ALLOCATED_SIZE;
    if (cmd >= SP_MAX) return COMMAND_NOT_SUPPORTED;
    Put(data, SP_COMMAND_IND, cmd, 0, callId);
    Log(serial, cb, 0, __func__, "SP_COMMAND_IND cmd %u callId %u", cmd, callId);
    return SUCCESS;
}

unsigned char HsCallControlCpp_GetRejMailSize(const char* serial, LogCb cb, unsigned char err, unsigned char* size)
{
    if (!size) return NULL_POINTER_RECEIVED;
    if (err >= ERR_MAX) {
        Log(serial, cb, 3, __func__, "unknown error type %u", err);
        return COMMAND_NOT_SUPPORTED;
    }
    *size = CC_LEN;
    return SUCCESS;
}

unsigned char HsCallControlCpp_GenerateCommandRejectMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char err,
    unsigned char* data, unsigned char size)
{
    if (!data) return NULL_POINTER_RECEIVED;
    if (size < CC_LEN) return WRONG_ALLOCATED_SIZE;
    if (err >= ERR_MAX) return COMMAND_NOT_SUPPORTED;
    Put(data, COMMAND_REJ, cmd, err, 0);
    Log(serial, cb, 0, __func__, "COMMAND_REJ cmd %u err %u", cmd, err);
    return SUCCESS;
}

unsigned char HsCallControlCpp_GetErrorType(const char* serial, LogCb cb, const unsigned char* data, unsigned char size, unsigned char* err)
{
    if (!data || !err) return NULL_POINTER_RECEIVED;
    if (Mail_Len(data, size) < MAIL_HDR || MAIL_TYPE(data) != COMMAND_REJ) {
        Log(serial, cb, 3, __func__, "not a reject mail");
        return COMMAND_NOT_SUPPORTED;
    }
    *err = MAIL_STATUS(data);
    return SUCCESS;
}
