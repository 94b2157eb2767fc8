/* Stand-in for wtsapi32.dll (Windows only), built as libwtsapi32.so: this machine has one session,
 * the X session, which is active and has a signed-in user. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint32_t SessionId; const uint16_t *pWinStationName; int State; } WTS_SESSION_INFOW;
static const uint16_t console[] = { 'C', 'o', 'n', 's', 'o', 'l', 'e', 0 };

int WTSEnumerateSessionsW(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFOW **info, uint32_t *count) {
  WTS_SESSION_INFOW *s = malloc(sizeof *s);
  if (!s) return 0;
  s->SessionId = 1; s->pWinStationName = console; s->State = 0;   /* WTSActive */
  *info = s; *count = 1;
  return 1;
}
void WTSFreeMemory(void *p) { free(p); }
int WTSQueryUserToken(uint32_t session, void **token) { *token = (void *)0x30030; return 1; }
