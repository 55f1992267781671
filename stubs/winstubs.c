/* Stand-in for the Windows DLLs that the engine and the probe call: user32 (the hotkey), kernel32
 * (the console handler and the HidHide driver), setupapi and cfgmgr32 (the device tree) and the
 * XInput DLLs (the pads). It is not Windows: each function does its work on plain files in the
 * current directory, the world (see the README). Built by gcc into libwinstubs.so; the dllmaps
 * in the .exe.config files point the DLL names here. Errors go to errno, which Mono hands on as
 * Marshal.GetLastWin32Error. */
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167

static int exists(const char *file) { return access(file, F_OK) == 0; }

/* UTF-16 (n chars, or up to the NUL when n < 0) to UTF-8. */
static void narrow(const WCHAR *w, int n, char *out, size_t max)
{
    size_t o = 0;
    for (int i = 0; (n < 0 || i < n) && w[i] && o + 4 < max; i++) {
        unsigned c = w[i];
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

/* UTF-8 to UTF-16 without the NUL; returns the number of chars written. */
static int widen(const char *s, WCHAR *out)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        out[n++] = (WCHAR)c;
    }
    return n;
}

/* Copies a list out as a UTF-16 multi-string: each entry ended by a NUL, then one more NUL. */
static int put_multi(char **items, int count, uint8_t *buf, int size, int *got)
{
    WCHAR tmp[16384];
    int n = 0;
    for (int i = 0; i < count; i++) {
        if ((size_t)n + strlen(items[i]) + 2 > sizeof tmp / sizeof tmp[0]) break;
        n += widen(items[i], tmp + n);
        tmp[n++] = 0;
    }
    tmp[n++] = 0;
    if (got) *got = n * 2;
    if (buf == NULL || size < n * 2) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buf, tmp, n * 2);
    return 1;
}

static void trim_end(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == '\n' || s[n - 1] == '\r' || s[n - 1] == ' ')) s[--n] = 0;
}

/* ---- user32: the hotkey ------------------------------------------------------------------ */
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;
static int hotkey_id;

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    if (exists("hotkey-taken")) { errno = 1409; return 0; } /* ERROR_HOTKEY_ALREADY_REGISTERED */
    hotkey_id = id;
    return 1;
}

int UnregisterHotKey(void *hwnd, int id) { return 1; }

/* The world's hotkey file is one press of the key. Without it a WM_NULL comes back after a
 * while, so the caller returns to managed code and Mono can end the thread at exit. */
int GetMessage(MSG *msg, void *hwnd, unsigned min, unsigned max)
{
    int pressed = 0;
    for (int i = 0; i < 5 && !(pressed = unlink("hotkey") == 0); i++) usleep(100000);
    memset(msg, 0, sizeof *msg);
    msg->message = pressed ? 0x0312 /* WM_HOTKEY */ : 0;
    msg->wParam = pressed ? (uintptr_t)hotkey_id : 0;
    return 1;
}

/* ---- kernel32: Ctrl+C and closing the console are SIGINT and SIGTERM ---------------------- */
typedef int (*CtrlHandler)(int type);
static CtrlHandler ctrl_handler;
static int ctrl_pipe[2] = { -1, -1 };

static void on_signal(int sig)
{
    char type = sig == SIGINT ? 0 /* CTRL_C_EVENT */ : 2 /* CTRL_CLOSE_EVENT */;
    if (write(ctrl_pipe[1], &type, 1) < 0) { }
}

/* The handler runs on a thread of its own, as Windows does, not inside the signal. */
static void *ctrl_thread(void *arg)
{
    char type;
    sigset_t set;
    /* A parent may have left the signals blocked; this thread takes them. */
    sigemptyset(&set);
    sigaddset(&set, SIGINT);
    sigaddset(&set, SIGTERM);
    pthread_sigmask(SIG_UNBLOCK, &set, NULL);
    while (read(ctrl_pipe[0], &type, 1) == 1)
        if (ctrl_handler) ctrl_handler(type);
    return NULL;
}

int SetConsoleCtrlHandler(CtrlHandler handler, int add)
{
    if (!add) { ctrl_handler = NULL; return 1; }
    if (ctrl_pipe[0] < 0) {
        pthread_t t;
        struct sigaction sa;
        if (pipe(ctrl_pipe) != 0) return 0;
        pthread_create(&t, NULL, ctrl_thread, NULL);
        memset(&sa, 0, sizeof sa);
        sa.sa_handler = on_signal;
        sa.sa_flags = SA_RESTART;
        sigaction(SIGINT, &sa, NULL);
        sigaction(SIGTERM, &sa, NULL);
    }
    ctrl_handler = handler;
    return 1;
}

/* There are no DOS drives here. */
int QueryDosDevice(const WCHAR *name, WCHAR *target, int max) { errno = ERROR_FILE_NOT_FOUND; return 0; }

/* ---- kernel32: the HidHide driver, its state in the world's hidhide file --------------------
 * active yes|no
 * inverse yes|no
 * app <path>        one line per whitelisted application
 * device <id>       one line per hidden device instance id
 * busy              another program holds the driver open */
#define HIDHIDE_HANDLE ((intptr_t)0x4848)
#define MAX_ITEMS 512

typedef struct { int active, inverse, busy; char *apps[MAX_ITEMS]; int napps; char *devs[MAX_ITEMS]; int ndevs; } HidState;

static int yes(const char *v) { return strcmp(v, "yes") == 0 || strcmp(v, "1") == 0; }

static int hh_load(HidState *s)
{
    char line[2048];
    FILE *f = fopen("hidhide", "r");
    memset(s, 0, sizeof *s);
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        trim_end(line);
        char *v = strchr(line, ' ');
        if (v) *v++ = 0; else v = "";
        if (strcmp(line, "active") == 0) s->active = yes(v);
        else if (strcmp(line, "inverse") == 0) s->inverse = yes(v);
        else if (strcmp(line, "busy") == 0) s->busy = 1;
        else if (strcmp(line, "app") == 0 && *v && s->napps < MAX_ITEMS) s->apps[s->napps++] = strdup(v);
        else if (strcmp(line, "device") == 0 && *v && s->ndevs < MAX_ITEMS) s->devs[s->ndevs++] = strdup(v);
    }
    fclose(f);
    return 1;
}

static void hh_free_list(char **items, int *count)
{
    for (int i = 0; i < *count; i++) free(items[i]);
    *count = 0;
}

static void hh_free(HidState *s) { hh_free_list(s->apps, &s->napps); hh_free_list(s->devs, &s->ndevs); }

static int hh_save(HidState *s)
{
    FILE *f = fopen("hidhide", "w");
    if (!f) return 0;
    fprintf(f, "active %s\ninverse %s\n", s->active ? "yes" : "no", s->inverse ? "yes" : "no");
    for (int i = 0; i < s->napps; i++) fprintf(f, "app %s\n", s->apps[i]);
    for (int i = 0; i < s->ndevs; i++) fprintf(f, "device %s\n", s->devs[i]);
    return fclose(f) == 0;
}

/* Reads a UTF-16 multi-string of size bytes into a list. */
static void get_multi(const uint8_t *in, int size, char **items, int *count)
{
    const WCHAR *w = (const WCHAR *)in;
    int n = in ? size / 2 : 0, start = 0;
    char tmp[2048];
    for (int i = 0; i <= n; i++) {
        if (i < n && w[i] != 0) continue;
        if (i > start && *count < MAX_ITEMS) { narrow(w + start, i - start, tmp, sizeof tmp); items[(*count)++] = strdup(tmp); }
        start = i + 1;
    }
}

intptr_t CreateFile(const WCHAR *name, unsigned access, unsigned share, void *sec, unsigned disposition, unsigned flags, void *tmpl)
{
    char n[512];
    HidState s;
    narrow(name, -1, n, sizeof n);
    if (strcmp(n, "\\\\.\\HidHide") != 0 || !hh_load(&s)) { errno = ERROR_FILE_NOT_FOUND; return -1; }
    hh_free(&s);
    if (s.busy) { errno = ERROR_ACCESS_DENIED; return -1; }
    return HIDHIDE_HANDLE;
}

int CloseHandle(intptr_t h) { return 1; }

int DeviceIoControl(intptr_t h, uint32_t code, uint8_t *in, int inSize, uint8_t *out, int outSize, int *returned, void *overlapped)
{
    HidState s;
    int ok = 1, changed = 1;
    unsigned fn = (code >> 2) & 0xFFF;
    *returned = 0;
    if (h != HIDHIDE_HANDLE || code >> 16 != 32769 || !hh_load(&s)) { errno = ERROR_INVALID_FUNCTION; return 0; }
    switch (fn) {
    case 2048: ok = put_multi(s.apps, s.napps, out, outSize, returned); changed = 0; break;
    case 2050: ok = put_multi(s.devs, s.ndevs, out, outSize, returned); changed = 0; break;
    case 2052: case 2054:
        changed = 0;
        if (out == NULL || outSize < 1) { errno = ERROR_INSUFFICIENT_BUFFER; ok = 0; break; }
        out[0] = (uint8_t)(fn == 2052 ? s.active : s.inverse);
        *returned = 1;
        break;
    case 2049: hh_free_list(s.apps, &s.napps); get_multi(in, inSize, s.apps, &s.napps); break;
    case 2051: hh_free_list(s.devs, &s.ndevs); get_multi(in, inSize, s.devs, &s.ndevs); break;
    case 2053: case 2055:
        if (in == NULL || inSize < 1) { errno = ERROR_INVALID_DATA; ok = 0; changed = 0; break; }
        if (fn == 2053) s.active = in[0] != 0; else s.inverse = in[0] != 0;
        break;
    default: errno = ERROR_INVALID_FUNCTION; ok = 0; changed = 0;
    }
    if (changed && !hh_save(&s)) { errno = ERROR_ACCESS_DENIED; ok = 0; }
    hh_free(&s);
    return ok;
}

/* ---- setupapi and cfgmgr32: the present devices in the world's devices file -----------------
 * One a line, tab-separated: instance id, class, name, hardware ids (space-separated), parent
 * instance id (may be empty), started (1) or not (0). A device's DevInst is its line number. */
typedef struct { char id[512], cls[128], name[256], hw[1024], parent[512]; int started; } Dev;
typedef struct { Dev *devs; int count; } DevSet;
typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;

static void field(char **p, char *out, size_t max)
{
    char *tab = strchr(*p, '\t');
    size_t n = tab ? (size_t)(tab - *p) : strlen(*p);
    if (n >= max) n = max - 1;
    memcpy(out, *p, n);
    out[n] = 0;
    *p = tab ? tab + 1 : *p + strlen(*p);
}

static DevSet *dev_load(void)
{
    char line[4096], started[8];
    DevSet *set = calloc(1, sizeof *set);
    FILE *f = fopen("devices", "r");
    if (!f) return set;
    while (fgets(line, sizeof line, f)) {
        trim_end(line);
        if (!line[0]) continue;
        set->devs = realloc(set->devs, (set->count + 1) * sizeof(Dev));
        Dev *d = &set->devs[set->count++];
        char *p = line;
        field(&p, d->id, sizeof d->id); field(&p, d->cls, sizeof d->cls); field(&p, d->name, sizeof d->name);
        field(&p, d->hw, sizeof d->hw); field(&p, d->parent, sizeof d->parent); field(&p, started, sizeof started);
        d->started = started[0] == '1';
    }
    fclose(f);
    return set;
}

static void dev_free(DevSet *set) { free(set->devs); free(set); }

static Dev *dev_at(DevSet *set, uint32_t devInst)
{
    return devInst >= 1 && devInst <= (uint32_t)set->count ? &set->devs[devInst - 1] : NULL;
}

void *SetupDiGetClassDevs(void *guid, const WCHAR *enumerator, void *hwnd, int flags) { return dev_load(); }

int SetupDiDestroyDeviceInfoList(void *set) { dev_free(set); return 1; }

int SetupDiEnumDeviceInfo(DevSet *set, int index, SP_DEVINFO_DATA *data)
{
    if (index < 0 || index >= set->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->DevInst = (uint32_t)index + 1;
    return 1;
}

/* Copies s as a NUL-ended UTF-16 string into a buffer of size chars. */
static int put_string(const char *s, WCHAR *buf, int size, int *required)
{
    WCHAR tmp[2048];
    int n = widen(s, tmp);
    tmp[n++] = 0;
    if (required) *required = n;
    if (buf == NULL || size < n) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buf, tmp, n * 2);
    return 1;
}

int SetupDiGetDeviceInstanceId(DevSet *set, SP_DEVINFO_DATA *data, WCHAR *id, int size, int *required)
{
    Dev *d = dev_at(set, data->DevInst);
    if (!d) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    return put_string(d->id, id, size, required);
}

int SetupDiGetDeviceRegistryProperty(DevSet *set, SP_DEVINFO_DATA *data, unsigned prop, unsigned *type, uint8_t *buf, int size, int *required)
{
    Dev *d = dev_at(set, data->DevInst);
    const char *v = NULL;
    *required = 0;
    if (!d) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    if (prop == 0 || prop == 12) v = d->name;      /* DEVICEDESC, FRIENDLYNAME */
    else if (prop == 7) v = d->cls;                /* CLASS */
    else if (prop == 1 && d->hw[0]) {              /* HARDWAREID, a multi-string */
        char hw[1024], *items[64], *save = NULL;
        int n = 0;
        strcpy(hw, d->hw);
        for (char *t = strtok_r(hw, " ", &save); t && n < 64; t = strtok_r(NULL, " ", &save)) items[n++] = t;
        *type = 7; /* REG_MULTI_SZ */
        return put_multi(items, n, buf, size, required);
    }
    if (v == NULL || !v[0]) { errno = ERROR_INVALID_DATA; return 0; }
    *type = 1; /* REG_SZ */
    if (!put_string(v, (WCHAR *)buf, size / 2, required)) { *required *= 2; return 0; }
    *required *= 2;
    return 1;
}

#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A

int CM_Get_Parent(uint32_t *parent, uint32_t devInst, unsigned flags)
{
    DevSet *set = dev_load();
    Dev *d = dev_at(set, devInst);
    int r = CR_NO_SUCH_DEVNODE;
    *parent = 0;
    for (int i = 0; d && d->parent[0] && i < set->count; i++)
        if (strcasecmp(set->devs[i].id, d->parent) == 0) { *parent = (uint32_t)i + 1; r = CR_SUCCESS; break; }
    dev_free(set);
    return r;
}

int CM_Get_Device_IDW(uint32_t devInst, WCHAR *buf, int length, unsigned flags)
{
    DevSet *set = dev_load();
    Dev *d = dev_at(set, devInst);
    int r = !d ? CR_NO_SUCH_DEVNODE : put_string(d->id, buf, length, NULL) ? CR_SUCCESS : CR_BUFFER_SMALL;
    dev_free(set);
    return r;
}

int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devInst, unsigned flags)
{
    DevSet *set = dev_load();
    Dev *d = dev_at(set, devInst);
    int r = d ? CR_SUCCESS : CR_NO_SUCH_DEVNODE;
    /* A started device has DN_STARTED | DN_DRIVER_LOADED; one that is not has
     * DN_HAS_PROBLEM with CM_PROB_DISABLED. */
    *status = d && d->started ? 0x8 | 0x2 : 0x400;
    *problem = d && d->started ? 0 : 22;
    dev_free(set);
    return r;
}

/* ---- xinput: the connected slots in the world's xinput file ---------------------------------
 * One a line: slot, buttons, left trigger, right trigger, LX, LY, RX, RY. */
typedef struct { uint16_t wButtons; uint8_t bLeftTrigger, bRightTrigger; int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY; } XINPUT_GAMEPAD;
typedef struct { uint32_t dwPacketNumber; XINPUT_GAMEPAD Gamepad; } XINPUT_STATE;

unsigned XInputGetState(unsigned slot, XINPUT_STATE *state)
{
    char line[256];
    long v[8];
    unsigned r = ERROR_DEVICE_NOT_CONNECTED;
    FILE *f = fopen("xinput", "r");
    if (!f) return r;
    while (r != 0 && fgets(line, sizeof line, f)) {
        char *p = line;
        int n = 0;
        for (; n < 8; n++) { char *end; v[n] = strtol(p, &end, 0); if (end == p) break; p = end; }
        if (n < 1 || v[0] != (long)slot) continue;
        for (; n < 8; n++) v[n] = 0;
        memset(state, 0, sizeof *state);
        state->Gamepad.wButtons = (uint16_t)v[1];
        state->Gamepad.bLeftTrigger = (uint8_t)v[2];
        state->Gamepad.bRightTrigger = (uint8_t)v[3];
        state->Gamepad.sThumbLX = (int16_t)v[4];
        state->Gamepad.sThumbLY = (int16_t)v[5];
        state->Gamepad.sThumbRX = (int16_t)v[6];
        state->Gamepad.sThumbRY = (int16_t)v[7];
        r = 0;
    }
    fclose(f);
    return r;
}
