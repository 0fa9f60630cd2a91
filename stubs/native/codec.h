/* Shared part of the codec stand-ins (CallControl, UpdateStatus, TargetTrace; codec.c is built into
   each library, so each keeps its own log-callback table). */
#ifndef CODEC_H
#define CODEC_H
#include <stdint.h>

/* the codecs' result codes (their managed *StatusType enums) */
enum { SUCCESS, REACHED_INVALID_CODE, NULL_POINTER_RECEIVED, WRONG_ALLOCATED_SIZE, MAILSIZE_WRONG,
       COMMAND_NOT_SUPPORTED, COMMAND_VERSION_NOT_SUPPORTED };

typedef void (*LogCb)(unsigned char level, const char* file, const char* function, const char* text);
/* logs through cb, else through the callback set for serial; file is the caller's source file */
__attribute__((visibility("hidden")))
void Codec_Log(const char* file, const char* serial, LogCb cb, int level, const char* function, const char* fmt, ...);
#define Log(...) Codec_Log(__FILE__, __VA_ARGS__)
/* writes a mail of header and call id (u32 little endian) */
__attribute__((visibility("hidden")))
void Put(unsigned char* m, unsigned type, unsigned cmd, unsigned status, uint32_t callId);

/* The helpers below log as their caller: file and function are the caller's. */
/* reads a mail of header and call id whose type lies in first..last; what names the mails in the log */
__attribute__((visibility("hidden")))
unsigned char Codec_ReadCallIdMail(const char* file, const char* function, const char* serial, LogCb cb, const char* what,
    unsigned first, unsigned last, const unsigned char* data, unsigned char size,
    unsigned short* mailType, unsigned char* cmd, uint32_t* callId, unsigned char* err);
#define ReadCallIdMail(...) Codec_ReadCallIdMail(__FILE__, __func__, __VA_ARGS__)
/* SUCCESS for a reject error type below errMax, else COMMAND_NOT_SUPPORTED */
__attribute__((visibility("hidden")))
unsigned char Codec_CheckErr(const char* file, const char* function, const char* serial, LogCb cb, unsigned char err, unsigned errMax);
#define CheckErr(...) Codec_CheckErr(__FILE__, __func__, __VA_ARGS__)
/* writes a reject mail of len bytes: header with err in the status byte, then zeros */
__attribute__((visibility("hidden")))
unsigned char Codec_WriteReject(const char* file, const char* function, const char* serial, LogCb cb, unsigned type,
    unsigned char cmd, unsigned char err, unsigned errMax, unsigned char* data, unsigned size, unsigned len);
#define WriteReject(...) Codec_WriteReject(__FILE__, __func__, __VA_ARGS__)
/* reads the error type from the status byte of a reject mail of the given type */
__attribute__((visibility("hidden")))
unsigned char Codec_GetErrorType(const char* file, const char* function, const char* serial, LogCb cb, unsigned type,
    const unsigned char* data, unsigned char size, unsigned char* err);
#define GetErrorType(...) Codec_GetErrorType(__FILE__, __func__, __VA_ARGS__)
#endif
