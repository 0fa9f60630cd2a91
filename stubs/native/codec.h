/* Shared part of the codec stand-ins (CallControl, UpdateStatus, TargetTrace; codec.c is built into
   each library, so each keeps its own log-callback table). */
#ifndef CODEC_H
#define CODEC_H
#include <stdint.h>

typedef void (*LogCb)(unsigned char level, const char* file, const char* function, const char* text);
/* logs through cb, else through the callback set for serial; file is the caller's source file */
__attribute__((visibility("hidden")))
void Codec_Log(const char* file, const char* serial, LogCb cb, int level, const char* function, const char* fmt, ...);
#define Log(...) Codec_Log(__FILE__, __VA_ARGS__)
/* writes a mail of header and call id (u32 little endian) */
__attribute__((visibility("hidden")))
void Put(unsigned char* m, unsigned type, unsigned cmd, unsigned status, uint32_t callId);
#endif
