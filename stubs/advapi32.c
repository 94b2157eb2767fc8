/* Stand-in for advapi32.dll (Windows only), built as libadvapi32.so.
 * Service control manager: a small service table in a folder ($WINSTUB_SCM_DIR, else
 * /tmp/winstub-scm), one folder a service holding its command line; starting a service runs that
 * command under mono-service (Debian's mono-4.0-service, the host that runs a ServiceBase here),
 * whose lock file keeps the running service's process id; stopping sends it SIGTERM.
 * Tokens and CreateProcessAsUser answer for the one X session: the token calls succeed, and the
 * new process is started with mono when it is a .exe. Errors are reported through errno, which Mono
 * hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { uint32_t type, state, accepted, exitcode, specific, checkpoint, hint; } SERVICE_STATUS;
typedef struct { void *hProcess, *hThread; uint32_t pid, tid; } PROCESS_INFORMATION;
typedef struct { char name[256]; } SVC;

enum { STOPPED = 1, STOP_PENDING = 3, RUNNING = 4 };

static void utf8(const uint16_t *w, char *out, size_t n) {   /* UTF-16 to UTF-8, BMP only */
  size_t o = 0;
  for (; w && *w && o + 4 < n; w++) {
    unsigned c = *w;
    if (c < 0x80) out[o++] = (char)c;
    else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
    else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
  }
  out[o] = 0;
}

static void path(char *out, size_t n, const char *svc, const char *file) {
  const char *d = getenv("WINSTUB_SCM_DIR");
  snprintf(out, n, "%s%s%s%s%s", d && *d ? d : "/tmp/winstub-scm", svc ? "/" : "", svc ? svc : "", file ? "/" : "", file ? file : "");
}

/* Splits a command line: the first token (quoted or not), then the rest at spaces. */
static int split(char *cmd, char **argv, int max) {
  int n = 0;
  while (*cmd && n < max - 1) {
    while (*cmd == ' ') cmd++;
    if (!*cmd) break;
    if (*cmd == '"') { argv[n++] = ++cmd; while (*cmd && *cmd != '"') cmd++; }
    else { argv[n++] = cmd; while (*cmd && *cmd != ' ') cmd++; }
    if (*cmd) *cmd++ = 0;
  }
  argv[n] = NULL;
  return n;
}

static void *reap(void *pid) { waitpid((pid_t)(intptr_t)pid, NULL, 0); return NULL; }

/* Starts argv with mono when argv[0] is a .exe; a thread reaps it so its exit shows at once. */
static pid_t spawn(char **argv, int n, const char *dir) {
  char *args[70];
  int k = 0;
  size_t len = strlen(argv[0]);
  if (len > 4 && strcmp(argv[0] + len - 4, ".exe") == 0) args[k++] = "mono";
  for (int i = 0; i < n && k < 69; i++) args[k++] = argv[i];
  args[k] = NULL;
  pid_t pid = fork();
  if (pid == 0) {
    setsid();
    if (dir && *dir && chdir(dir) != 0) _exit(127);
    execvp(args[0], args);
    _exit(127);
  }
  if (pid > 0) {
    pthread_t t;
    if (pthread_create(&t, NULL, reap, (void *)(intptr_t)pid) == 0) pthread_detach(t);
  }
  return pid;
}

static pid_t running(const SVC *s) {   /* the live service process, or 0 */
  char p[1024], st[64]; long pid = 0; FILE *f;
  path(p, sizeof p, s->name, "pid");
  if (!(f = fopen(p, "r"))) return 0;
  if (fscanf(f, "%ld", &pid) != 1) pid = 0;
  fclose(f);
  if (pid <= 0 || kill((pid_t)pid, 0) != 0) return 0;
  snprintf(p, sizeof p, "/proc/%ld/stat", pid);
  if ((f = fopen(p, "r"))) {   /* a zombie has exited */
    if (fscanf(f, "%*d %*s %63s", st) == 1 && st[0] == 'Z') pid = 0;
    fclose(f);
  }
  return (pid_t)pid;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *db, uint32_t access) {
  char p[1024];
  path(p, sizeof p, NULL, NULL);
  mkdir(p, 0755);
  return (void *)0x40040;
}
int CloseServiceHandle(void *h) { if (h != (void *)0x40040) free(h); return 1; }

void *OpenServiceW(void *scm, const uint16_t *name, uint32_t want) {
  char p[1024];
  SVC *s = calloc(1, sizeof *s);
  if (!s) return NULL;
  utf8(name, s->name, sizeof s->name);
  path(p, sizeof p, s->name, "command");
  if (access(p, R_OK) != 0) { free(s); errno = 1060; return NULL; }   /* ERROR_SERVICE_DOES_NOT_EXIST */
  return s;
}

void *CreateServiceW(void *scm, const uint16_t *name, const uint16_t *display, uint32_t access, uint32_t type,
                     uint32_t start, uint32_t error, const uint16_t *binary, const uint16_t *group, void *tag,
                     const uint16_t *deps, const uint16_t *account, const uint16_t *password) {
  char p[1024], cmd[2048];
  SVC *s = calloc(1, sizeof *s);
  if (!s) return NULL;
  utf8(name, s->name, sizeof s->name);
  path(p, sizeof p, s->name, NULL);
  if (mkdir(p, 0755) != 0) { free(s); errno = errno == EEXIST ? 1073 : 5; return NULL; }   /* ERROR_SERVICE_EXISTS */
  utf8(binary, cmd, sizeof cmd);
  path(p, sizeof p, s->name, "command");
  FILE *f = fopen(p, "w");
  if (!f) { free(s); errno = 5; return NULL; }
  fprintf(f, "%s\n", cmd);
  fclose(f);
  return s;
}

int StartServiceW(void *h, uint32_t argc, const uint16_t **argv) {
  SVC *s = h;
  char p[1024], cmd[2048], lock[1100], name[300], dir[2048], *parts[64], *args[70];
  if (running(s)) { errno = 1056; return 0; }   /* ERROR_SERVICE_ALREADY_RUNNING */
  path(p, sizeof p, s->name, "command");
  FILE *f = fopen(p, "r");
  if (!f || !fgets(cmd, sizeof cmd, f)) { if (f) fclose(f); errno = 1060; return 0; }
  fclose(f);
  cmd[strcspn(cmd, "\n")] = 0;
  int n = split(cmd, parts, 64);
  if (n == 0) { errno = 2; return 0; }
  path(p, sizeof p, s->name, "pid");
  unlink(p);
  snprintf(lock, sizeof lock, "-l:%s", p);
  snprintf(name, sizeof name, "-n:%s", s->name);
  snprintf(dir, sizeof dir, "%s", parts[0]);
  char *slash = strrchr(dir, '/');
  if (slash) *slash = 0;
  int k = 0;
  args[k++] = "mono-service"; args[k++] = lock; args[k++] = name;
  for (int i = 0; i < n; i++) args[k++] = parts[i];
  pid_t pid = spawn(args, k, slash ? dir : NULL);
  if (pid <= 0) { errno = 1053; return 0; }
  for (int i = 0; i < 100 && !running(s); i++) usleep(100000);   /* mono-service writes its pid when it runs */
  if (!running(s)) { errno = 1053; return 0; }   /* ERROR_SERVICE_REQUEST_TIMEOUT */
  return 1;
}

int QueryServiceStatus(void *h, SERVICE_STATUS *st) {
  memset(st, 0, sizeof *st);
  st->type = 0x10;
  st->state = running(h) ? RUNNING : STOPPED;
  st->accepted = st->state == RUNNING ? 1 : 0;
  return 1;
}

/* SERVICE_CONTROL_STOP (1) only. */
int ControlService(void *h, uint32_t control, SERVICE_STATUS *st) {
  pid_t pid = running(h);
  QueryServiceStatus(h, st);
  if (control != 1) { errno = 1052; return 0; }   /* ERROR_INVALID_SERVICE_CONTROL */
  if (!pid) { errno = 1062; return 0; }           /* ERROR_SERVICE_NOT_ACTIVE */
  kill(pid, SIGTERM);
  st->state = STOP_PENDING;
  return 1;
}

int DeleteService(void *h) {
  SVC *s = h;
  char p[1024];
  path(p, sizeof p, s->name, "pid"); unlink(p);
  path(p, sizeof p, s->name, "command");
  if (unlink(p) != 0) { errno = 1072; return 0; }   /* ERROR_SERVICE_MARKED_FOR_DELETE */
  path(p, sizeof p, s->name, NULL); rmdir(p);
  return 1;
}

int OpenProcessToken(void *process, uint32_t access, void **token) { *token = (void *)0x50050; return 1; }
int DuplicateTokenEx(void *token, uint32_t access, void *attrs, int level, int type, void **dup) { *dup = (void *)0x50051; return 1; }
int SetTokenInformation(void *token, int cls, void *info, uint32_t len) { return 1; }

int CreateProcessAsUserW(void *token, const uint16_t *app, uint16_t *cmdline, void *pa, void *ta, int inherit,
                         uint32_t flags, void *env, const uint16_t *cwd, void *si, PROCESS_INFORMATION *pi) {
  char cmd[4096], dir[2048], exe[2048], *argv[64];
  utf8(cmdline, cmd, sizeof cmd);
  utf8(cwd, dir, sizeof dir);
  int n = split(cmd, argv, 64);
  if (app) { utf8(app, exe, sizeof exe); if (n > 0) argv[0] = exe; else { argv[0] = exe; argv[1] = NULL; n = 1; } }
  if (n == 0) { errno = 2; return 0; }
  pid_t pid = spawn(argv, n, dir);
  if (pid <= 0) { errno = 8; return 0; }
  pi->hProcess = (void *)(intptr_t)pid; pi->hThread = (void *)(intptr_t)pid; pi->pid = (uint32_t)pid; pi->tid = (uint32_t)pid;
  return 1;
}
