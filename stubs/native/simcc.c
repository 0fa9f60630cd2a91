/* Stands in for the call-control, update-status and trace side of the base stations' firmware (no
   hardware attached): part of libHidSim. Answers the host's call-control commands (RES; REJ for an
   unknown command or when an event asks for one), remembers ring/hook/mute/hold/music per base, and
   turns injected events (headset buttons, headset mute, trace text) into mails to the host. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "sim.h"

enum { SP_COMMAND_IND = 0x9B00, SP_COMMAND_RES, HS_COMMAND_REQ, HS_COMMAND_CFM, CC_REJ,
       US_REQ = 0x9B32, US_CFM, US_REJ, TRACE_REJ = 0x9C02, TRACE_CMD_EXECUTE = 0x9C05 };
enum { API_REQUEST, RING_ON, RING_OFF, HOOK_ON, HOOK_OFF, MUTE_ON, MUTE_OFF, HOLD_ON, HOLD_OFF,
       MUSIC_ON, MUSIC_PAUSED, MUSIC_OFF, PING, SP_MAX };
static const char* spNames[SP_MAX] = { "API_REQUEST", "RING_ON", "RING_OFF", "HOOK_ON", "HOOK_OFF", "MUTE_ON",
    "MUTE_OFF", "HOLD_ON", "HOLD_OFF", "MUSIC_ON", "MUSIC_PAUSED", "MUSIC_OFF", "PING" };
/* event words in UsbCcApiCmdHsToSpType order */
static const char* buttons[] = { "hookon", "hookoff", "reject", "hold", "resume", "holdaccept", "endaccept",
    "swap", "redial", "muteon", "muteoff", "ignore", "ping" };
static const char* music[] = { "on", "paused", "off" };

typedef struct { int ring, offhook, mute, hold, music, reject; uint32_t callId; } Cc;

static Cc* State(SimBase* b)
{
    if (!b->cc) {
        Cc* s = calloc(1, sizeof *s);
        s->music = 2;
        b->cc = s;
    }
    return b->cc;
}

static void Send(SimBase* b, unsigned type, unsigned cmd, unsigned status, uint32_t callId, unsigned char programId)
{
    unsigned char m[MAIL_HDR + 4];
    Mail_SetHdr(m, type, cmd, status, sizeof m);
    for (int i = 0; i < 4; i++) m[MAIL_HDR + i] = callId >> 8 * i;
    SimBase_Send(b, m, sizeof m, programId);
}

static void LogState(SimBase* b, Cc* s)
{
    SimBase_Log(b, "STATE ring=%d hook=%s mute=%d hold=%d music=%s callId=%u", s->ring, s->offhook ? "off" : "on",
        s->mute, s->hold, music[s->music], s->callId);
}

static void Command(SimBase* b, Cc* s, unsigned cmd, uint32_t id)
{
    if (cmd >= SP_MAX || (s->reject && cmd != PING)) { /* unknown command, or a reject asked for by the ccreject event */
        unsigned err = cmd >= SP_MAX ? 1 : s->reject - 1;
        SimBase_Log(b, "CC REJ %s err=%u", cmd < SP_MAX ? spNames[cmd] : "?", err);
        Send(b, CC_REJ, cmd, err, id, 1);
        s->reject = 0;
        return;
    }
    switch (cmd) {
    case RING_ON: case RING_OFF: s->ring = cmd == RING_ON; break;
    case HOOK_ON: case HOOK_OFF: s->offhook = cmd == HOOK_OFF; break;
    case MUTE_ON: case MUTE_OFF: s->mute = cmd == MUTE_ON; break;
    case HOLD_ON: case HOLD_OFF: s->hold = cmd == HOLD_ON; break;
    case MUSIC_ON: case MUSIC_PAUSED: case MUSIC_OFF: s->music = cmd - MUSIC_ON; break;
    }
    if (cmd == RING_ON || cmd == HOOK_OFF) s->callId = id;
    Send(b, SP_COMMAND_RES, cmd, 0, id, 1);
    if (cmd != PING && cmd != API_REQUEST) LogState(b, s);
}

void SimCc_HandleMail(SimBase* b, const unsigned char* m, int n)
{
    Cc* s = State(b);
    int len = Mail_Len(m, n);
    if (len < 0) {
        SimBase_Log(b, "MAIL dropped (bad length)");
        return;
    }
    uint32_t id = len >= MAIL_HDR + 4 ? m[6] | m[7] << 8 | m[8] << 16 | (uint32_t)m[9] << 24 : 0;
    switch (MAIL_TYPE(m)) {
    case SP_COMMAND_IND: Command(b, s, MAIL_CMD(m), id); break;
    case CC_REJ: SimBase_Log(b, "CC REJ from host cmd=%u err=%u", MAIL_CMD(m), MAIL_STATUS(m)); break;
    case US_CFM:
        if (MAIL_CMD(m) < 2) s->mute = MAIL_CMD(m) == 0;
        SimBase_Log(b, "HSMUTE CFM %s callId=%u", MAIL_CMD(m) == 0 ? "MUTE_ON_REQ" : "MUTE_OFF_REQ", id);
        LogState(b, s);
        break;
    case US_REJ: SimBase_Log(b, "HSMUTE REJ from host cmd=%u err=%u", MAIL_CMD(m), MAIL_STATUS(m)); break;
    case TRACE_REJ: SimBase_Log(b, "TRACE REJ from host cmd=%u err=%u", MAIL_CMD(m), MAIL_STATUS(m)); break;
    default: SimBase_Log(b, "MAIL 0x%04X ignored", MAIL_TYPE(m)); break;
    }
}

int SimCc_Event(SimBase* b, const char* word, const char* arg)
{
    Cc* s = State(b);
    if (!arg) arg = "";
    for (unsigned i = 0; i < sizeof buttons / sizeof *buttons; i++)
        if (!strcmp(word, buttons[i])) {
            uint32_t id = *arg ? strtoul(arg, NULL, 0) : s->callId;
            SimBase_Log(b, "BUTTON %s callId=%u", word, id);
            Send(b, HS_COMMAND_REQ, i, 0, id, 1);
            return 1;
        }
    if (!strcmp(word, "hsmute")) {
        int on = atoi(arg) != 0;
        SimBase_Log(b, "HSMUTE REQ %s", on ? "MUTE_ON_REQ" : "MUTE_OFF_REQ");
        Send(b, US_REQ, on ? 0 : 1, 0, s->callId, 2);
        return 1;
    }
    if (!strcmp(word, "ccreject")) { /* the next SP command but PING is rejected with UsbCcApiErrType ARG (default 0) */
        s->reject = 1 + (unsigned)atoi(arg) % 3;
        SimBase_Log(b, "STATE ccreject=%d", s->reject - 1);
        return 1;
    }
    if (!strcmp(word, "trace")) {
        unsigned char m[MAIL_HDR + 200];
        int n = (int)strnlen(arg, sizeof m - MAIL_HDR - 1);
        Mail_SetHdr(m, TRACE_CMD_EXECUTE, 1 /* ASSERT_SIMPLE */, 2 /* INFO */, MAIL_HDR + n + 1);
        memcpy(m + MAIL_HDR, arg, n);
        m[MAIL_HDR + n] = 0;
        SimBase_Send(b, m, MAIL_HDR + n + 1, 1);
        SimBase_Log(b, "TRACE %s", m + MAIL_HDR);
        return 1;
    }
    return 0;
}
