/*
 * Stand-in for Windows (kernel32, user32, ole32) on Linux: the calls the launcher's Native and
 * ShellLinks classes make, each done with its plain POSIX equivalent. It is not Windows; Mono
 * loads it in place of the system DLLs (see the README). Paths are UTF-16 as Windows has them,
 * and a backslash in a given path is read as a separator.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef uint16_t wch;
typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef int32_t HRESULT;

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_POINTER ((HRESULT)0x80004003)

/* ---- UTF-16 <-> UTF-8 ---- */

/* A malloc'd UTF-8 copy of a UTF-16 string, backslashes turned into slashes when path is set. */
static char *to8(const wch *w, int path)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (path && c == '\\') c = '/';
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* Writes UTF-8 s into a UTF-16 buffer of size units; returns the units written (without the
   terminator), or the units needed plus one when it does not fit. */
static DWORD to16(const char *s, wch *out, DWORD size)
{
    const unsigned char *p = (const unsigned char *)s;
    DWORD n = 0;
    wch tmp[4096];
    while (*p && n < 4094) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 31) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; tmp[n++] = 0xD800 + (c >> 10); tmp[n++] = 0xDC00 + (c & 0x3FF); }
        else tmp[n++] = (wch)c;
    }
    if (n + 1 > size) return n + 1;
    memcpy(out, tmp, n * sizeof(wch));
    out[n] = 0;
    return n;
}

/* ---- kernel32 ---- */

/* A handle: an open file or folder, or a process id. */
struct handle { int fd; int pid; };

BOOL SetDefaultDllDirectories(DWORD flags) { (void)flags; return 1; }

void *CreateFileW(const wch *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *tmpl)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)tmpl;
    char *p = to8(name, 1);
    int fd = p ? open(p, O_RDONLY | O_CLOEXEC) : -1;
    free(p);
    if (fd < 0) return INVALID_HANDLE;
    struct handle *h = malloc(sizeof *h);
    h->fd = fd; h->pid = 0;
    return h;
}

void *OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;
    char p[64];
    snprintf(p, sizeof p, "/proc/%u", pid);
    struct stat st;
    if (stat(p, &st) != 0) return NULL;
    struct handle *h = malloc(sizeof *h);
    h->fd = -1; h->pid = (int)pid;
    return h;
}

BOOL CloseHandle(void *hv)
{
    struct handle *h = hv;
    if (!h || hv == INVALID_HANDLE) return 0;
    if (h->fd >= 0) close(h->fd);
    free(h);
    return 1;
}

/* Windows' BY_HANDLE_FILE_INFORMATION, four-byte packed as the launcher declares it. */
#pragma pack(push, 4)
struct file_info {
    DWORD attributes;
    int64_t created, accessed, written;
    DWORD volume, size_high, size_low, links, index_high, index_low;
};
#pragma pack(pop)

BOOL GetFileInformationByHandle(void *hv, struct file_info *info)
{
    struct handle *h = hv;
    struct stat st;
    if (!h || h->fd < 0 || fstat(h->fd, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    info->volume = (DWORD)st.st_dev;
    info->size_high = (DWORD)((uint64_t)st.st_size >> 32);
    info->size_low = (DWORD)st.st_size;
    info->links = (DWORD)st.st_nlink;
    info->index_high = (DWORD)((uint64_t)st.st_ino >> 32);
    info->index_low = (DWORD)st.st_ino;
    return 1;
}

/* Reads a /proc link into the UTF-16 buffer. */
static DWORD read_link(const char *link, wch *out, DWORD size)
{
    char buf[PATH_MAX];
    ssize_t n = readlink(link, buf, sizeof buf - 1);
    if (n < 0) return 0;
    buf[n] = 0;
    return to16(buf, out, size);
}

DWORD GetFinalPathNameByHandleW(void *hv, wch *out, DWORD size, DWORD flags)
{
    (void)flags;
    struct handle *h = hv;
    if (!h || h->fd < 0) return 0;
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", h->fd);
    return read_link(link, out, size);
}

/* A program Mono runs has mono as its executable; its image, as Windows would name it, is the
   first .exe among its arguments. */
static int managed_image(int pid, char *out, size_t size)
{
    char path[64], args[8192];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n] = 0;
    for (char *a = args + strlen(args) + 1; a < args + n; a += strlen(a) + 1) {
        size_t len = strlen(a);
        if (a[0] == '-' || len < 4 || strcasecmp(a + len - 4, ".exe")) continue;
        if (a[0] == '/') snprintf(out, size, "%s", a);
        else {
            char cwd[PATH_MAX];
            snprintf(path, sizeof path, "/proc/%d/cwd", pid);
            ssize_t c = readlink(path, cwd, sizeof cwd - 1);
            if (c < 0 || (size_t)c + 1 + len >= size) return 0;
            memcpy(out, cwd, c);
            out[c] = '/';
            memcpy(out + c + 1, a, len + 1);
        }
        return 1;
    }
    return 0;
}

BOOL QueryFullProcessImageNameW(void *hv, DWORD flags, wch *out, DWORD *size)
{
    (void)flags;
    struct handle *h = hv;
    if (!h || h->pid <= 0) return 0;
    char link[64], image[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%d/exe", h->pid);
    ssize_t n = readlink(link, image, sizeof image - 1);
    if (n < 0) return 0;
    image[n] = 0;
    const char *base = strrchr(image, '/');
    if (!strncmp(base ? base + 1 : image, "mono", 4)) managed_image(h->pid, image, sizeof image);
    DWORD units = to16(image, out, *size);
    if (units >= *size) return 0;
    *size = units;
    return 1;
}

/* No short names here: an existing path is its own long form. */
DWORD GetLongPathNameW(const wch *path, wch *out, DWORD size)
{
    char *p = to8(path, 1);
    struct stat st;
    int ok = p && stat(p, &st) == 0;
    free(p);
    if (!ok) return 0;
    char *keep = to8(path, 0);
    DWORD n = to16(keep, out, size);
    free(keep);
    return n;
}

BOOL CreateHardLinkW(const wch *new_path, const wch *existing, void *security)
{
    (void)security;
    char *a = to8(new_path, 1), *b = to8(existing, 1);
    int r = a && b ? link(b, a) : -1;
    int e = errno;
    free(a); free(b);
    errno = e;
    return r == 0;
}

BOOL GetDiskFreeSpaceExW(const wch *path, uint64_t *free_to_caller, uint64_t *total, uint64_t *total_free)
{
    char *p = to8(path, 1);
    struct statvfs v;
    int r = p ? statvfs(p, &v) : -1;
    int e = errno;
    free(p);
    errno = e;
    if (r != 0) return 0;
    if (free_to_caller) *free_to_caller = (uint64_t)v.f_bavail * v.f_frsize;
    if (total) *total = (uint64_t)v.f_blocks * v.f_frsize;
    if (total_free) *total_free = (uint64_t)v.f_bfree * v.f_frsize;
    return 1;
}

/* Fails when the folder exists, as CreateDirectory does. */
BOOL CreateDirectoryW(const wch *path, void *security)
{
    (void)security;
    char *p = to8(path, 1);
    int r = p ? mkdir(p, 0777) : -1;
    int e = errno;
    free(p);
    errno = e;
    return r == 0;
}

/* ---- user32: there are no windows to order here, so each call answers success ---- */

BOOL AllowSetForegroundWindow(DWORD pid) { (void)pid; return 1; }
BOOL IsIconic(void *window) { (void)window; return 0; }
BOOL ShowWindow(void *window, int command) { (void)window; (void)command; return 1; }
BOOL SetForegroundWindow(void *window) { (void)window; return 1; }

/* ---- ole32: the Shell link object, kept in memory and saved to its .lnk file as text ---- */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID iid_unknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID iid_shell_link = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID iid_persist_file = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID clsid_shell_link = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* What a link keeps, in the order it is saved. */
enum { PATH, ARGUMENTS, WORKDIR, ICON, DESCRIPTION, FIELDS };
static const char *names[FIELDS] = { "path", "arguments", "workdir", "icon", "description" };

struct shell_link {
    void **link_vt;   /* IShellLinkW */
    void **file_vt;   /* IPersistFile */
    int refs;
    char *field[FIELDS];
    int icon_index;
};

#define FROM_FILE(p) ((struct shell_link *)((char *)(p) - sizeof(void *)))

static HRESULT not_implemented(void) { return (HRESULT)0x80004001; }

static HRESULT query(struct shell_link *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (!memcmp(iid, &iid_unknown, sizeof(GUID)) || !memcmp(iid, &iid_shell_link, sizeof(GUID))) *out = &o->link_vt;
    else if (!memcmp(iid, &iid_persist_file, sizeof(GUID))) *out = &o->file_vt;
    else { *out = NULL; return E_NOINTERFACE; }
    o->refs++;
    return S_OK;
}

static DWORD add_ref(struct shell_link *o) { return ++o->refs; }

static DWORD release(struct shell_link *o)
{
    if (--o->refs > 0) return o->refs;
    for (int i = 0; i < FIELDS; i++) free(o->field[i]);
    free(o);
    return 0;
}

static HRESULT set(struct shell_link *o, int f, const wch *value)
{
    free(o->field[f]);
    o->field[f] = to8(value, 0);
    return S_OK;
}

static HRESULT link_query(void *p, const GUID *iid, void **out) { return query(p, iid, out); }
static DWORD link_add_ref(void *p) { return add_ref(p); }
static DWORD link_release(void *p) { return release(p); }

static HRESULT get_path(struct shell_link *o, wch *out, int size, void *find_data, DWORD flags)
{
    (void)find_data; (void)flags;
    if (!out || size < 1) return E_POINTER;
    DWORD n = to16(o->field[PATH] ? o->field[PATH] : "", out, (DWORD)size);
    return n < (DWORD)size ? S_OK : E_FAIL;
}

static HRESULT set_description(struct shell_link *o, const wch *v) { return set(o, DESCRIPTION, v); }
static HRESULT set_working_directory(struct shell_link *o, const wch *v) { return set(o, WORKDIR, v); }
static HRESULT set_arguments(struct shell_link *o, const wch *v) { return set(o, ARGUMENTS, v); }
static HRESULT set_icon_location(struct shell_link *o, const wch *v, int index) { o->icon_index = index; return set(o, ICON, v); }
static HRESULT set_path(struct shell_link *o, const wch *v) { return set(o, PATH, v); }

static void *link_vtable[] = {
    link_query, link_add_ref, link_release,
    get_path, not_implemented, not_implemented, not_implemented, set_description,
    not_implemented, set_working_directory, not_implemented, set_arguments,
    not_implemented, not_implemented, not_implemented, not_implemented,
    not_implemented, set_icon_location, not_implemented, not_implemented, set_path,
};

static HRESULT file_query(void *p, const GUID *iid, void **out) { return query(FROM_FILE(p), iid, out); }
static DWORD file_add_ref(void *p) { return add_ref(FROM_FILE(p)); }
static DWORD file_release(void *p) { return release(FROM_FILE(p)); }

static HRESULT get_class_id(void *p, GUID *out) { (void)p; *out = clsid_shell_link; return S_OK; }

/* Opens the .lnk file named in UTF-16. */
static FILE *open_link(const wch *name, const char *mode)
{
    char *path = to8(name, 1);
    FILE *f = path ? fopen(path, mode) : NULL;
    free(path);
    return f;
}

static HRESULT load(void *p, const wch *name, DWORD mode)
{
    (void)mode;
    struct shell_link *o = FROM_FILE(p);
    FILE *f = open_link(name, "r");
    if (!f) return E_FAIL;
    char line[8192];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        for (int i = 0; i < FIELDS; i++)
            if (!strcmp(line, names[i])) { free(o->field[i]); o->field[i] = strdup(eq + 1); }
        if (!strcmp(line, "index")) o->icon_index = atoi(eq + 1);
    }
    fclose(f);
    return S_OK;
}

static HRESULT save(void *p, const wch *name, BOOL remember)
{
    (void)remember;
    struct shell_link *o = FROM_FILE(p);
    FILE *f = open_link(name, "w");
    if (!f) return E_FAIL;
    for (int i = 0; i < FIELDS; i++) fprintf(f, "%s=%s\n", names[i], o->field[i] ? o->field[i] : "");
    fprintf(f, "index=%d\n", o->icon_index);
    return fclose(f) == 0 ? S_OK : E_FAIL;
}

static void *file_vtable[] = {
    file_query, file_add_ref, file_release,
    get_class_id, not_implemented, load, save, not_implemented, not_implemented,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD context, const GUID *iid, void **out)
{
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (outer || memcmp(clsid, &clsid_shell_link, sizeof(GUID))) return (HRESULT)0x80040154; /* class not registered */
    struct shell_link *o = calloc(1, sizeof *o);
    o->link_vt = link_vtable;
    o->file_vt = file_vtable;
    HRESULT hr = query(o, iid, out);
    if (hr != S_OK) free(o);
    return hr;
}
