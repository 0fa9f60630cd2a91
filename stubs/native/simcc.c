/* Stands in for the call-control side of the base stations (placeholder until written). */
#include "sim.h"
void SimCc_HandleMail(SimBase* b, const unsigned char* mail, int len) { (void)b; (void)mail; (void)len; }
int SimCc_Event(SimBase* b, const char* word, const char* arg) { (void)b; (void)word; (void)arg; return 0; }
