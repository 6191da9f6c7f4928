/* Stand-in for the Windows DLLs that the code P/Invokes (kernel32, advapi32, wtsapi32, userenv,
 * wininet, netapi32, wintrust, shell32, msi and the vendor's RPC client library NativeRpcClient) when
 * it runs under Mono off Windows. Mono reaches it through the dllmap lines in each assembly's
 * .config (stubs/win32/dllmap.config). It does what this host can: the console session is 1 and
 * its user is the user who runs this process; a process is really started (a .exe through mono),
 * waited for and its exit code read; the network state comes from the interfaces. What only
 * Windows has answers as Windows does when it is absent. Failures set errno to the Windows error
 * code, which Mono hands to Marshal.GetLastWin32Error for SetLastError imports; successes clear it.
 * Preloaded (LD_PRELOAD) it also presents the Windows 10 version through uname. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <sys/utsname.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008
#define RPC_S_SERVER_UNAVAILABLE 1722
#define STILL_ACTIVE 259
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define DETACHED_PROCESS 0x8
#define CREATE_UNICODE_ENVIRONMENT 0x400
#define CONSOLE_SESSION 1

static BOOL ok(void) { errno = 0; return 1; }
static BOOL fail(int code) { errno = code; return 0; }

/* ---- handles: tokens, processes and their main threads ---- */
enum { H_TOKEN = 0x70C3, H_PROCESS, H_THREAD };
typedef struct { int type; uid_t uid; pid_t pid; int done, status; } handle_t;
#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)

static handle_t *new_handle(int type, uid_t uid, pid_t pid)
{
    handle_t *h = calloc(1, sizeof *h);
    h->type = type; h->uid = uid; h->pid = pid;
    return h;
}

static handle_t *as(HANDLE h, int type)
{
    handle_t *p = h;
    return (p && h != CURRENT_PROCESS && p->type == type) ? p : NULL;
}

/* kernel32 */
HANDLE GetCurrentProcess(void) { return CURRENT_PROCESS; }

BOOL CloseHandle(HANDLE h)
{
    handle_t *p = h;
    if (h == CURRENT_PROCESS) return ok();
    if (!p || p->type < H_TOKEN || p->type > H_THREAD) return fail(ERROR_INVALID_HANDLE);
    if (p->type == H_PROCESS && !p->done) waitpid(p->pid, &p->status, WNOHANG);
    p->type = 0;
    free(p);
    return ok();
}

/* Reaps the process when it has ended; blocks until then when wait is set. */
static int reap(handle_t *p, int wait)
{
    while (!p->done) {
        pid_t r = waitpid(p->pid, &p->status, wait ? 0 : WNOHANG);
        if (r == p->pid || (r < 0 && errno == ECHILD)) p->done = 1; /* ECHILD: reaped elsewhere, exit code lost */
        else if (r == 0 || errno != EINTR) break;
    }
    return p->done;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    handle_t *p = as(h, H_PROCESS);
    if (!p) p = as(h, H_THREAD);
    if (!p) return fail(ERROR_INVALID_HANDLE), WAIT_FAILED;
    if (ms == INFINITE) reap(p, 1);
    for (DWORD waited = 0; !reap(p, 0); waited += 10) {
        if (waited >= ms) return ok(), WAIT_TIMEOUT;
        usleep(10000);
    }
    return ok(), 0;
}

BOOL GetExitCodeProcess(HANDLE h, DWORD *code)
{
    handle_t *p = as(h, H_PROCESS);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (!reap(p, 0)) *code = STILL_ACTIVE;
    else *code = WIFEXITED(p->status) ? (DWORD)WEXITSTATUS(p->status) : 128u + WTERMSIG(p->status);
    return ok();
}

/* wtsapi32: session 0 holds the services, session 1 is the console with this process's user. */
DWORD WTSGetActiveConsoleSessionId(void) { return CONSOLE_SESSION; }

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    if (session != CONSOLE_SESSION) return fail(ERROR_NO_TOKEN);
    *token = new_handle(H_TOKEN, getuid(), 0);
    return ok();
}

typedef struct { DWORD SessionId; char *pWinStationName; int State; } WTS_SESSION_INFOA;

int WTSEnumerateSessions(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFOA **info, DWORD *count)
{
    static const char *names[] = { "Services", "Console" };
    WTS_SESSION_INFOA *s = malloc(2 * sizeof *s + 32);
    char *text = (char *)(s + 2);
    for (int i = 0; i < 2; i++) {
        s[i].SessionId = i;
        s[i].pWinStationName = strcpy(text, names[i]);
        text += strlen(names[i]) + 1;
        s[i].State = i == CONSOLE_SESSION ? 0 /* WTSActive */ : 4 /* WTSDisconnected */;
    }
    *info = s;
    *count = 2;
    return ok();
}

BOOL WTSQuerySessionInformation(HANDLE server, DWORD session, int infoClass, char **buffer, DWORD *bytes)
{
    char text[256] = "";
    if (session > CONSOLE_SESSION) return fail(ERROR_FILE_NOT_FOUND);
    if (infoClass == 5 /* WTSUserName */) {
        struct passwd *pw = getpwuid(getuid());
        if (session == CONSOLE_SESSION && pw) snprintf(text, sizeof text, "%s", pw->pw_name);
    } else if (infoClass == 7 /* WTSDomainName */) {
        if (session == CONSOLE_SESSION) gethostname(text, sizeof text - 1);
    } else {
        return fail(ERROR_NOT_SUPPORTED);
    }
    *buffer = strdup(text);
    *bytes = strlen(text) + 1;
    return ok();
}

void WTSFreeMemory(void *memory) { free(memory); }

/* advapi32: a user's SID is the Unix-user SID S-1-22-1-<uid>. */
typedef struct { uint8_t Revision, SubAuthorityCount, IdentifierAuthority[6]; uint32_t SubAuthority[2]; } SID;
typedef struct { void *Sid; DWORD Attributes; } TOKEN_USER;

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    if (process != CURRENT_PROCESS && !as(process, H_PROCESS)) return fail(ERROR_INVALID_HANDLE);
    *token = new_handle(H_TOKEN, geteuid(), 0);
    return ok();
}

BOOL DuplicateTokenEx(HANDLE token, DWORD access, void *attributes, int level, int type, HANDLE *newToken)
{
    handle_t *t = as(token, H_TOKEN);
    if (!t) return fail(ERROR_INVALID_HANDLE);
    *newToken = new_handle(H_TOKEN, t->uid, 0);
    return ok();
}

BOOL GetTokenInformation(HANDLE token, int infoClass, void *info, DWORD length, DWORD *returnLength)
{
    handle_t *t = as(token, H_TOKEN);
    if (!t) return fail(ERROR_INVALID_HANDLE);
    if (infoClass != 1 /* TokenUser */) return fail(ERROR_INVALID_PARAMETER);
    *returnLength = sizeof(TOKEN_USER) + sizeof(SID);
    if (length < *returnLength) return fail(ERROR_INSUFFICIENT_BUFFER);
    TOKEN_USER *user = info;
    SID *sid = (SID *)(user + 1);
    *sid = (SID){ 1, 2, { 0, 0, 0, 0, 0, 22 }, { 1, t->uid } };
    user->Sid = sid;
    user->Attributes = 0;
    return ok();
}

static char *sid_string(const SID *sid)
{
    uint64_t authority = 0;
    char *text = malloc(16 + 11 * 16), *end = text;
    for (int i = 0; i < 6; i++) authority = authority << 8 | sid->IdentifierAuthority[i];
    end += sprintf(end, "S-%u-%llu", sid->Revision, (unsigned long long)authority);
    for (int i = 0; i < sid->SubAuthorityCount && i < 15; i++) end += sprintf(end, "-%u", sid->SubAuthority[i]);
    return text;
}

/* Mono on Linux looks the plain name up first and marshals CharSet.Ansi and Auto as UTF-8. */
BOOL ConvertSidToStringSid(const SID *sid, char **text)
{
    if (!sid || sid->Revision != 1) return fail(ERROR_INVALID_PARAMETER);
    *text = sid_string(sid);
    return ok();
}

void *LocalFree(void *memory) { free(memory); return NULL; }

/* ---- process creation ---- */
static char *utf8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* Splits a command line as the Windows C runtime does: blanks separate arguments, quotes group,
 * 2n backslashes before a quote give n and the quote counts, 2n+1 give n and a literal quote. */
static char **split_command_line(const char *line, int *argc)
{
    char **argv = calloc(strlen(line) / 2 + 2, sizeof *argv);
    char *buffer = malloc(strlen(line) + 1), *out = buffer;
    *argc = 0;
    for (const char *p = line;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[(*argc)++] = out;
        for (int quoted = 0; *p && (quoted || (*p != ' ' && *p != '\t'));) {
            size_t slashes = 0;
            while (*p == '\\') { p++; slashes++; }
            if (*p == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = '"';
                else if (quoted && p[1] == '"') *out++ = '"', p++;
                else quoted = !quoted;
                p++;
            } else {
                for (size_t i = 0; i < slashes; i++) *out++ = '\\';
                if (*p) *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    return argv;
}

static void to_slashes(char *path) { for (; path && *path; path++) if (*path == '\\') *path = '/'; }

/* userenv: the user's environment is this process's own, so MONO_* settings carry over. */
BOOL CreateEnvironmentBlock(WCHAR **block, HANDLE token, BOOL inherit)
{
    extern char **environ;
    size_t n = 1, o = 0;
    for (char **e = environ; *e; e++) n += strlen(*e) + 1;
    *block = malloc(n * sizeof(WCHAR));
    for (char **e = environ; *e; e++) {
        for (const unsigned char *c = (const unsigned char *)*e; *c; c++) (*block)[o++] = *c; /* bytes kept as is */
        (*block)[o++] = 0;
    }
    (*block)[o] = 0;
    return ok();
}

BOOL DestroyEnvironmentBlock(WCHAR *block) { free(block); return ok(); }

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* advapi32: starts the program as the token's user (here always this process's user): a .exe
 * runs under mono; the command line's first word is the program, the rest its arguments. */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, const WCHAR *commandLine,
    void *processAttributes, void *threadAttributes, BOOL inheritHandles, DWORD flags,
    void *environment, const WCHAR *currentDirectory, void *startupInfo, PROCESS_INFORMATION *info)
{
    if (!as(token, H_TOKEN)) return fail(ERROR_INVALID_HANDLE);
    char *line = utf8(commandLine ? commandLine : application), *program = utf8(application);
    char *directory = utf8(currentDirectory);
    int argc;
    char **args = split_command_line(line ? line : "", &argc);
    if (!program && argc) program = strdup(args[0]);
    to_slashes(program);
    to_slashes(directory);
    if (!program || access(program, F_OK) != 0) return fail(ERROR_FILE_NOT_FOUND);

    size_t len = strlen(program);
    int viaMono = len > 4 && strcasecmp(program + len - 4, ".exe") == 0;
    char **argv = calloc(argc + 3, sizeof *argv);
    int a = 0;
    if (viaMono) argv[a++] = "mono";
    argv[a++] = program;
    for (int i = 1; i < argc; i++) argv[a++] = args[i];

    extern char **environ;
    char **envp = environ;
    if (environment) {
        size_t count = 0, i = 0;
        if (flags & CREATE_UNICODE_ENVIRONMENT) {
            for (const WCHAR *w = environment; *w; count++) while (*w++);
            envp = calloc(count + 1, sizeof *envp);
            for (const WCHAR *w = environment; *w; ) { envp[i++] = utf8(w); while (*w++); }
        } else {
            for (const char *c = environment; *c; c += strlen(c) + 1) count++;
            envp = calloc(count + 1, sizeof *envp);
            for (const char *c = environment; *c; c += strlen(c) + 1) envp[i++] = strdup(c);
        }
    }

    pid_t pid = fork();
    if (pid < 0) return fail(8 /* ERROR_NOT_ENOUGH_MEMORY */);
    if (pid == 0) {
        if (directory && *directory && chdir(directory) != 0) _exit(127);
        if (flags & DETACHED_PROCESS) { /* no console: nothing to read or write to */
            int null = open("/dev/null", O_RDWR);
            dup2(null, 0); dup2(null, 1); dup2(null, 2);
            setsid();
        }
        execvpe(argv[0], argv, envp);
        _exit(127);
    }
    if (envp != environ) {
        for (char **e = envp; *e; e++) free(*e);
        free(envp);
    }
    free(argv); free(args[0]); free(args); free(line); free(program); free(directory);
    info->hProcess = new_handle(H_PROCESS, getuid(), pid);
    info->hThread = new_handle(H_THREAD, getuid(), pid);
    info->dwProcessId = info->dwThreadId = pid;
    return ok();
}

/* ---- the rest of kernel32 ---- */
BOOL SetDefaultDllDirectories(DWORD flags)
{
    /* LOAD_LIBRARY_SEARCH_* flags; library search order is the dynamic loader's here. */
    if (!flags || (flags & ~0x1F00u)) return fail(ERROR_INVALID_PARAMETER);
    return ok();
}

/* The raw SMBIOS tables ('RSMB') from the kernel's DMI export, as RawSMBIOSData. */
DWORD GetSystemFirmwareTable(DWORD provider, DWORD tableId, uint8_t *buffer, DWORD size)
{
    static uint8_t table[65536], entry[32];
    if (provider != 0x52534D42) return fail(ERROR_INVALID_PARAMETER), 0;
    FILE *f = fopen("/sys/firmware/dmi/tables/DMI", "rb"), *e = fopen("/sys/firmware/dmi/tables/smbios_entry_point", "rb");
    size_t n = f ? fread(table, 1, sizeof table, f) : 0, en = e ? fread(entry, 1, sizeof entry, e) : 0;
    if (f) fclose(f);
    if (e) fclose(e);
    if (!n || en < 8) return fail(ERROR_FILE_NOT_FOUND), 0;
    int v3 = memcmp(entry, "_SM3_", 5) == 0;
    DWORD need = 8 + n;
    if (size < need) return fail(ERROR_INSUFFICIENT_BUFFER), need;
    buffer[0] = 0;
    buffer[1] = entry[v3 ? 7 : 6];
    buffer[2] = entry[v3 ? 8 : 7];
    buffer[3] = v3 ? entry[9] : 0;
    memcpy(buffer + 4, &(uint32_t){ n }, 4);
    memcpy(buffer + 8, table, n);
    return ok(), need;
}

/* Mono's pipes are Unix sockets: the server is the socket's peer. */
BOOL GetNamedPipeServerProcessId(HANDLE pipe, DWORD *serverProcessId)
{
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0) return fail(ERROR_INVALID_HANDLE);
    *serverProcessId = cred.pid;
    return ok();
}

/* Windows is past its out-of-box setup once it runs programs like this one. */
BOOL OOBEComplete(BOOL *complete) { *complete = 1; return ok(); }

/* ---- wininet: connected when an interface other than loopback is up with an address;
 * WININET_OFFLINE=1 stands for the user's "work offline" state. ---- */
BOOL InternetGetConnectedState(DWORD *flags, DWORD reserved)
{
    struct ifaddrs *list, *i;
    const char *offline = getenv("WININET_OFFLINE");
    *flags = 0;
    if (offline && strcmp(offline, "1") == 0) { *flags = 0x20; /* INTERNET_CONNECTION_OFFLINE */ return ok(), 0; }
    if (getifaddrs(&list) != 0) return fail(ERROR_NOT_SUPPORTED);
    for (i = list; i; i = i->ifa_next)
        if (i->ifa_addr && (i->ifa_addr->sa_family == AF_INET || i->ifa_addr->sa_family == AF_INET6)
            && (i->ifa_flags & IFF_UP) && (i->ifa_flags & IFF_RUNNING) && !(i->ifa_flags & IFF_LOOPBACK))
            *flags = 0x2; /* INTERNET_CONNECTION_LAN */
    freeifaddrs(list);
    return ok(), *flags != 0;
}

/* ---- netapi32: the device is not joined to a cloud directory (S_OK, no join information). ---- */
int NetGetAadJoinInformation(const WCHAR *tenantId, void **joinInfo) { *joinInfo = NULL; return ok(), 0; }
void NetFreeAadJoinInformation(void *joinInfo) { free(joinInfo); }

/* ---- wintrust: this host has no Authenticode trust provider, so no file carries a signature. ---- */
typedef struct { DWORD cbStruct; void *pPolicyCallbackData, *pSIPClientData; DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    void *pFile; DWORD dwStateAction; HANDLE hWVTStateData; } WINTRUST_DATA;

int32_t WinVerifyTrust(HANDLE hwnd, void *action, WINTRUST_DATA *data)
{
    if (data && data->dwStateAction == 2 /* WTD_STATEACTION_CLOSE */) return 0;
    if (data) data->hWVTStateData = NULL;
    return TRUST_E_NOSIGNATURE;
}
void *WTHelperProvDataFromStateData(HANDLE state) { return NULL; }
void *WTHelperGetProvSignerFromChain(void *provData, DWORD signer, BOOL counterSigner, DWORD counterSignerIndex) { return NULL; }
void *WTHelperGetProvCertFromChain(void *signer, DWORD cert) { return NULL; }

/* ---- msi: no Windows Installer product is registered on this host. ---- */
DWORD MsiEnumRelatedProducts(const void *upgradeCode, DWORD reserved, DWORD index, void *productCode) { return 259; /* ERROR_NO_MORE_ITEMS */ }

/* ---- shell32 ---- */
static WCHAR *appUserModelId;

int SHQueryUserNotificationState(int *state) { *state = 5; /* QUNS_ACCEPTS_NOTIFICATIONS */ return 0; }

int SetCurrentProcessExplicitAppUserModelID(const WCHAR *id)
{
    size_t n = 0;
    while (id && id[n]) n++;
    if (!id || n > 128) return (int32_t)0x80070057; /* E_INVALIDARG */
    free(appUserModelId);
    appUserModelId = memcpy(malloc((n + 1) * sizeof(WCHAR)), id, (n + 1) * sizeof(WCHAR));
    return 0;
}

/* ---- NativeRpcClient: the vendor's service host that answers these calls is not on this
 * machine, so every connection fails as RPC does when the server is unavailable. ---- */
int OpenRpcConnection(const WCHAR *endpoint, const WCHAR *clientId, int serverInfoSize, WCHAR *serverInfo, void **binding, void **context)
{
    if (serverInfo && serverInfoSize > 0) serverInfo[0] = 0;
    if (binding) *binding = NULL;
    if (context) *context = NULL;
    return RPC_S_SERVER_UNAVAILABLE;
}

int CloseRpcConnection(void **binding, void **context)
{
    if (binding) *binding = NULL;
    if (context) *context = NULL;
    return 0;
}

int RpcExecuteCommand(void *context, const WCHAR *provider, DWORD command, const WCHAR *message, void *callback, void **result)
{
    if (result) *result = NULL;
    return RPC_S_SERVER_UNAVAILABLE;
}

void RpcUserFreeMem(void *memory) { free(memory); }
void *RpcUserAllocMem(DWORD size) { return malloc(size); }

/* ---- preloaded: Mono reads Environment.OSVersion from uname's release; present Windows 10. ---- */
int uname(struct utsname *name)
{
    int r = syscall(SYS_uname, name);
    if (r == 0) snprintf(name->release, sizeof name->release, "10.0.19045");
    return r;
}
