/*
 * Stand-in for the six kernel32.dll functions that the programs call, for running them under
 * Mono on Linux (load with LD_PRELOAD=/abs/path/libkernel32.so; see README).
 * Not Windows: process handles name a pid, file handles are file descriptors, and drive X: is the
 * folder named by the environment variable KERNEL32_DRIVE_X.
 * Mono releases the SafeFileHandles that CreateFileW and OpenFileById return through its own handle
 * table, which never holds these descriptors: that release fails quietly, touches nothing of Mono's,
 * and the descriptors close when the process exits.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define PROCESS_MAGIC 0x50524f43u

typedef struct { uint32_t magic; int pid; } ProcessHandle;
typedef struct { uint32_t size; uint32_t type; uint64_t id; } FileId;

/* Drive letter of each file descriptor handed out as a file handle. */
static char drives[1024];

static int utf8_to_utf16(const char *text, WCHAR *out, uint32_t capacity)
{
    const unsigned char *s = (const unsigned char *)text;
    uint32_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0f : more == 1 ? 0x1f : 0x7f;
        while (more-- > 0 && *s) c = (c << 6) | (*s++ & 0x3f);
        if (c >= 0x10000) {
            if (out && n + 1 < capacity) {
                out[n] = (WCHAR)(0xd800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xdc00 + ((c - 0x10000) & 0x3ff));
            }
            n += 2;
        } else {
            if (out && n < capacity) out[n] = (WCHAR)c;
            n += 1;
        }
    }
    return (int)n;
}

static int read_link(const char *link, char *out)
{
    ssize_t length = readlink(link, out, PATH_MAX - 1);
    if (length <= 0) return 0;
    out[length] = 0;
    return 1;
}

void *OpenProcess(uint32_t rights, int inherit, int pid)
{
    char path[64];
    ProcessHandle *handle;
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || access(path, F_OK) != 0) return NULL;
    handle = malloc(sizeof *handle);
    if (!handle) return NULL;
    handle->magic = PROCESS_MAGIC;
    handle->pid = pid;
    return handle;
}

/* The image path: /proc/PID/exe, or for a process that Mono runs, the .exe that mono was given. */
int QueryFullProcessImageNameW(void *process, uint32_t flags, WCHAR *buffer, uint32_t *size)
{
    ProcessHandle *handle = process;
    char link[64], image[PATH_MAX], arguments[8192], result[2 * PATH_MAX];
    const char *name;
    int length;
    (void)flags;
    if (!handle || handle->magic != PROCESS_MAGIC || !buffer || !size) return 0;
    snprintf(link, sizeof link, "/proc/%d/exe", handle->pid);
    if (!read_link(link, image)) return 0;
    name = strrchr(image, '/');
    name = name ? name + 1 : image;
    strcpy(result, image);
    if (strncmp(name, "mono", 4) == 0) {
        FILE *file;
        size_t count, at;
        snprintf(link, sizeof link, "/proc/%d/cmdline", handle->pid);
        file = fopen(link, "rb");
        if (!file) return 0;
        count = fread(arguments, 1, sizeof arguments - 1, file);
        fclose(file);
        arguments[count] = 0;
        at = strlen(arguments) + 1;
        while (at < count && arguments[at] == '-') at += strlen(arguments + at) + 1;
        if (at >= count) return 0;
        if (arguments[at] == '/') {
            snprintf(result, sizeof result, "%s", arguments + at);
        } else {
            snprintf(link, sizeof link, "/proc/%d/cwd", handle->pid);
            if (!read_link(link, image)) return 0;
            snprintf(result, sizeof result, "%s/%s", image, arguments + at);
        }
    }
    length = utf8_to_utf16(result, NULL, 0);
    if ((uint32_t)length >= *size) return 0;
    utf8_to_utf16(result, buffer, *size);
    buffer[length] = 0;
    *size = (uint32_t)length;
    return 1;
}

int CloseHandle(void *handle)
{
    ProcessHandle *process = handle;
    if ((uintptr_t)handle < sizeof drives) return close((int)(intptr_t)handle) == 0;
    if (process->magic != PROCESS_MAGIC) return 0;
    process->magic = 0;
    free(process);
    return 1;
}

static int keep(int fd, char drive)
{
    if (fd < 0) return -1;
    if ((size_t)fd >= sizeof drives) { close(fd); return -1; }
    drives[fd] = drive;
    return fd;
}

static const char *drive_folder(char drive)
{
    char name[] = "KERNEL32_DRIVE_X";
    name[sizeof name - 2] = drive;
    return getenv(name);
}

void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security,
    uint32_t creation, uint32_t flags, void *template_file)
{
    const char *folder;
    char drive;
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_file;
    if (!name || name[0] > 0x7f || !isalpha(name[0]) || name[1] != ':' || name[2] != '\\' || name[3] != 0)
        return INVALID_HANDLE_VALUE;
    drive = (char)toupper(name[0]);
    folder = drive_folder(drive);
    if (!folder || !*folder) return INVALID_HANDLE_VALUE;
    return (void *)(intptr_t)keep(open(folder, O_RDONLY | O_DIRECTORY | O_CLOEXEC), drive);
}

static uint64_t wanted_id;
static dev_t wanted_device;
static char found[PATH_MAX];

static int match_id(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    (void)type; (void)walk;
    if (info->st_dev != wanted_device || (uint64_t)info->st_ino != wanted_id) return 0;
    snprintf(found, sizeof found, "%s", path);
    return 1;
}

void *OpenFileById(void *volume, FileId *id, uint32_t access, uint32_t share, void *security, uint32_t flags)
{
    int fd = (int)(intptr_t)volume;
    char link[64], root[PATH_MAX];
    struct stat info;
    (void)access; (void)share; (void)security; (void)flags;
    if (fd < 0 || (size_t)fd >= sizeof drives || !drives[fd] || !id || fstat(fd, &info) != 0)
        return INVALID_HANDLE_VALUE;
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    if (!read_link(link, root)) return INVALID_HANDLE_VALUE;
    wanted_id = id->id;
    wanted_device = info.st_dev;
    if (nftw(root, match_id, 32, FTW_PHYS | FTW_MOUNT) != 1) return INVALID_HANDLE_VALUE;
    return (void *)(intptr_t)keep(open(found, O_PATH | O_NOFOLLOW | O_CLOEXEC), drives[fd]);
}

/* The entry's current path as \\?\X:\sub\folder; the length without the terminator, or the size needed. */
uint32_t GetFinalPathNameByHandleW(void *file, WCHAR *path, uint32_t size, uint32_t flags)
{
    int fd = (int)(intptr_t)file;
    char link[64], current[PATH_MAX], root[PATH_MAX], result[PATH_MAX + 16];
    const char *folder;
    size_t rootLength;
    int length, i;
    (void)flags;
    if (fd < 0 || (size_t)fd >= sizeof drives || !drives[fd]) return 0;
    folder = drive_folder(drives[fd]);
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    if (!folder || !realpath(folder, root) || !read_link(link, current)) return 0;
    rootLength = strcmp(root, "/") == 0 ? 0 : strlen(root);
    if (strncmp(current, root, rootLength) != 0 || (current[rootLength] != '/' && current[rootLength] != 0))
        return 0;
    snprintf(result, sizeof result, "\\\\?\\%c:\\%s", drives[fd],
        current[rootLength] == '/' ? current + rootLength + 1 : "");
    for (i = 7; result[i]; i++) if (result[i] == '/') result[i] = '\\';
    length = utf8_to_utf16(result, NULL, 0);
    if (!path || (uint32_t)length >= size) return (uint32_t)length + 1;
    utf8_to_utf16(result, path, size);
    path[length] = 0;
    return (uint32_t)length;
}
