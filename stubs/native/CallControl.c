/* Stands in for the headset maker's CallControl.dll (HsCallControl.cs): encodes and decodes the
   call-control mails (0x9B00..0x9B04) exchanged with the simulated bases. Mail layout in sim.h:
   header, then the call id (u32 little endian); a REJ carries its UsbCcApiErrType in the status byte. */
#include <stdint.h>
#include "sim.h"
#include "codec.h"

enum { SP_COMMAND_IND = 0x9B00, SP_COMMAND_RES, HS_COMMAND_REQ, HS_COMMAND_CFM, COMMAND_REJ };
#define SP_MAX 13  /* UsbCcApiCmdSpToHsType.MAX */
#define HS_MAX 13  /* UsbCcApiCmdHsToSpType.MAX */
#define ERR_MAX 3  /* UsbCcApiErrType.MAX */
#define CC_LEN (MAIL_HDR + 4)

unsigned char HsCallControlCpp_HandleIncomingMail(const char* serial, LogCb cb, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, uint32_t* callId, unsigned char* err)
{
    unsigned char r = ReadCallIdMail(serial, cb, "call-control", SP_COMMAND_RES, COMMAND_REJ, data, size, mailType, cmd, callId, err);
    if (r != SUCCESS) return r;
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
    unsigned char r = size ? CheckErr(serial, cb, err, ERR_MAX) : NULL_POINTER_RECEIVED;
    if (r == SUCCESS) *size = CC_LEN;
    return r;
}

unsigned char HsCallControlCpp_GenerateCommandRejectMail(const char* serial, LogCb cb, unsigned char cmd, unsigned char err,
    unsigned char* data, unsigned char size)
{
    return WriteReject(serial, cb, COMMAND_REJ, cmd, err, ERR_MAX, data, size, CC_LEN);
}

unsigned char HsCallControlCpp_GetErrorType(const char* serial, LogCb cb, const unsigned char* data, unsigned char size, unsigned char* err)
{
    return GetErrorType(serial, cb, COMMAND_REJ, data, size, err);
}
