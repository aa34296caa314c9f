/* Stand-in for the maker's native library MySensor_C.dll and the sensor device it talks to over
 * IP; neither can be had here. It is not the real library: its sensor answers at any 127.x.x.x
 * address, sends nothing over a network, and keeps its memory in the folder MySensor of the
 * current directory. Each sub-folder there is a user sensor. Strings cross as NUL-terminated
 * UTF-16 buffers (the Basic Multilingual Plane) and are UTF-8 on the file system. Return codes
 * are those of Defines_MySensor.MySensor_RetValue. Built by stubs/MySensor_C.targets. */
#include <dirent.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define STAND_IN_SERIAL 100001
#define MEMORY "MySensor"

enum { ret_OK = 1, ret_BufferTooSmall = 11, ret_NoInit = -2, ret_NotConnected = -3,
       ret_InvalidParameter = -5, ret_FileDoesNotExist = -6, ret_UploadError = -8,
       ret_IndexOutOfRange = -10, ret_Exception = -9999 };

typedef unsigned short char16;
typedef void (*progress_fn)(const char *label, int value);

static int initialized, connected;
static char last_error[1024];
static char list_ext[1024];
static struct dirent **list;
static int list_count = -1;

static int fail(int code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return code;
}

static int started(void)
{
    return initialized ? ret_OK : fail(ret_NoInit, "MySensor_C is not initialized");
}

static int ready(void)
{
    int ret = started();
    return ret != ret_OK || connected ? ret : fail(ret_NotConnected, "no sensor is connected");
}

static void to_utf8(const char16 *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; ++in) {
        unsigned c = *in;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = '\0';
}

/* Writes at most size - 1 chars of s and a NUL; returns how many chars s has. */
static int to_utf16(const char *s, char16 *out, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        unsigned c = *p++;
        int more = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 2 ? 0x0F : more ? 0x1F : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (n < size - 1) out[n] = c;
        ++n;
    }
    if (size > 0) out[n < size - 1 ? n : size - 1] = 0;
    return n;
}

static int put_name(const char *name, char16 *buffer, int bufferSize)
{
    if (to_utf16(name, buffer, bufferSize) >= bufferSize)
        return fail(ret_BufferTooSmall, "%s does not fit into %d chars", name, bufferSize);
    return ret_OK;
}

static const char *scan_dir, *scan_suffix;
static int scan_folders;

static int keep(const struct dirent *entry)
{
    char path[4096];
    struct stat st;
    size_t n = strlen(entry->d_name), k = strlen(scan_suffix);
    snprintf(path, sizeof path, "%s/%s", scan_dir, entry->d_name);
    if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, "..") || stat(path, &st)) return 0;
    if (scan_folders) return S_ISDIR(st.st_mode);
    return S_ISREG(st.st_mode) && n >= k && !strcmp(entry->d_name + n - k, scan_suffix);
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* The folders, or the files whose name ends in suffix, of dir in name order; -1 if unreadable. */
static int scan(const char *dir, int folders, const char *suffix, struct dirent ***entries)
{
    scan_dir = dir; scan_folders = folders; scan_suffix = suffix;
    return scandir(dir, entries, keep, by_name);
}

/* As scan, in the sensor memory; a failure's code instead of -1. */
static int scan_memory(int folders, const char *suffix, struct dirent ***entries)
{
    int count = scan(MEMORY, folders, suffix, entries);
    return count >= 0 ? count : fail(ret_Exception, "cannot read the sensor memory %s: %s", MEMORY, strerror(errno));
}

static void drop(struct dirent **entries, int count)
{
    for (int i = 0; i < count; ++i) free(entries[i]);
    free(entries);
}

static int copy(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buffer[65536];
    size_t n;
    int ok = out != NULL;
    while (ok && (n = fread(buffer, 1, sizeof buffer, in)) > 0) ok = fwrite(buffer, 1, n, out) == n;
    ok = ok && !ferror(in);
    if (out && fclose(out)) ok = 0;
    if (in) fclose(in);
    return ok;
}

/* Copies the named files from one folder to another, reporting each name and the percent done;
 * returns how many were copied. */
static int copy_all(const char *from, const char *to, struct dirent **entries, int count, progress_fn progress)
{
    char source[4096], target[4096];
    int copied = 0;
    for (int i = 0; i < count; ++i) {
        snprintf(source, sizeof source, "%s/%s", from, entries[i]->d_name);
        snprintf(target, sizeof target, "%s/%s", to, entries[i]->d_name);
        if (copy(source, target)) ++copied;
        else fail(ret_UploadError, "cannot copy %s to %s: %s", source, target, strerror(errno));
        progress(entries[i]->d_name, 100 * (i + 1) / count);
    }
    return copied;
}

/* "." and the extension into suffix; ret_InvalidParameter when the extension is empty. */
static int to_suffix(const char16 *pExtension, char *suffix, size_t size)
{
    suffix[0] = '.';
    to_utf8(pExtension, suffix + 1, size - 1);
    return suffix[1] ? ret_OK : fail(ret_InvalidParameter, "the extension is empty");
}

/* The last part of path, with trailing slashes cut off. */
static char *base_name(char *path)
{
    size_t n = strlen(path);
    while (n > 1 && path[n - 1] == '/') path[--n] = '\0';
    char *slash = strrchr(path, '/');
    return slash && slash[1] ? slash + 1 : path;
}

int MySensor_Initialize(void)
{
    initialized = 1;
    return ret_OK;
}

int MySensor_Deinitialize(void)
{
    if (started() != ret_OK) return ret_NoInit;
    if (list_count >= 0) drop(list, list_count);
    list_count = -1;
    initialized = connected = 0;
    return ret_OK;
}

int MySensor_Connect_IP(unsigned char first, unsigned char second, unsigned char third,
                        unsigned char fourth, int port, int *serial)
{
    if (started() != ret_OK) return ret_NoInit;
    if (port < 1 || port > 65535) return fail(ret_InvalidParameter, "port %d is out of range", port);
    if (first != 127)
        return fail(ret_NotConnected, "no sensor answers at %d.%d.%d.%d:%d", first, second, third, fourth, port);
    if (mkdir(MEMORY, 0777) && errno != EEXIST)
        return fail(ret_Exception, "cannot make the sensor memory %s: %s", MEMORY, strerror(errno));
    connected = 1;
    *serial = STAND_IN_SERIAL;
    return ret_OK;
}

int MySensor_Disconnect(void)
{
    if (started() != ret_OK) return ret_NoInit;
    connected = 0;
    return ret_OK;
}

int MySensor_GetSensorState(int *goState)
{
    int ret = ready();
    if (ret == ret_OK) *goState = connected;
    return ret;
}

int MySensor_GetSensorCount(void)
{
    struct dirent **entries;
    int ret = ready(), count;
    if (ret != ret_OK) return ret;
    if ((count = scan_memory(1, "", &entries)) < 0) return count;
    drop(entries, count);
    return count;
}

int MySensor_GetSensorAt(int index, char16 *pSensor, int bufferSize)
{
    struct dirent **entries;
    int ret = ready(), count;
    if (ret != ret_OK) return ret;
    if ((count = scan_memory(1, "", &entries)) < 0) return count;
    if (index < 0 || index >= count)
        ret = fail(ret_IndexOutOfRange, "sensor index %d is out of range (%d sensors)", index, count);
    else
        ret = put_name(entries[index]->d_name, pSensor, bufferSize);
    drop(entries, count);
    return ret;
}

int MySensor_CreateExtensionFileList(int patternType, const char16 *pExtension, int *fileCount, progress_fn progress)
{
    char suffix[1024];
    struct dirent **entries;
    int ret = ready(), count;
    if (ret != ret_OK || (ret = to_suffix(pExtension, suffix, sizeof suffix)) != ret_OK) return ret;
    if ((count = scan_memory(0, suffix, &entries)) < 0) return count;
    if (list_count >= 0) drop(list, list_count);
    list = entries;
    list_count = *fileCount = count;
    strcpy(list_ext, suffix + 1);
    return ret_OK;
}

int MySensor_GetExtensionFileListEntry(const char16 *pExtension, int index, char16 *pFileName, int bufferSize)
{
    char extension[1024];
    int ret = ready();
    if (ret != ret_OK) return ret;
    to_utf8(pExtension, extension, sizeof extension);
    if (list_count < 0 || strcmp(extension, list_ext))
        return fail(ret_InvalidParameter, "no file list was made for extension %s", extension);
    if (index < 0 || index >= list_count)
        return fail(ret_IndexOutOfRange, "file index %d is out of range (%d files)", index, list_count);
    return put_name(list[index]->d_name, pFileName, bufferSize);
}

int MySensor_DownloadAllFilesExtension(int patternType, const char16 *pTargetDir, const char16 *pExtension,
                                       int *totalCount, int *downloadedCount, progress_fn progress)
{
    char target[4096], suffix[1024];
    struct dirent **entries;
    struct stat st;
    int ret = ready(), count;
    if (ret != ret_OK || (ret = to_suffix(pExtension, suffix, sizeof suffix)) != ret_OK) return ret;
    to_utf8(pTargetDir, target, sizeof target);
    if (stat(target, &st) || !S_ISDIR(st.st_mode))
        return fail(ret_FileDoesNotExist, "folder %s does not exist", target);
    if ((count = scan_memory(0, suffix, &entries)) < 0) return count;
    *totalCount = count;
    *downloadedCount = copy_all(MEMORY, target, entries, count, progress);
    drop(entries, count);
    return *downloadedCount == count ? ret_OK : ret_Exception;
}

int MySensor_UploadFile(int patternType, const char16 *pFileName, progress_fn progress)
{
    char path[4096], target[4096];
    struct stat st;
    int ret = ready();
    if (ret != ret_OK) return ret;
    to_utf8(pFileName, path, sizeof path);
    if (stat(path, &st) || !S_ISREG(st.st_mode))
        return fail(ret_FileDoesNotExist, "file %s does not exist", path);
    const char *name = base_name(path);
    snprintf(target, sizeof target, "%s/%s", MEMORY, name);
    if (!copy(path, target))
        return fail(ret_UploadError, "cannot copy %s to %s: %s", path, target, strerror(errno));
    progress(name, 100);
    return ret_OK;
}

int MySensor_UploadFolder(int patternType, const char16 *pFolderName, progress_fn progress)
{
    char path[4096], target[4096];
    struct dirent **entries;
    struct stat st;
    int ret = ready(), count;
    if (ret != ret_OK) return ret;
    to_utf8(pFolderName, path, sizeof path);
    if (stat(path, &st) || !S_ISDIR(st.st_mode))
        return fail(ret_FileDoesNotExist, "folder %s does not exist", path);
    snprintf(target, sizeof target, "%s/%s", MEMORY, base_name(path));
    if ((mkdir(target, 0777) && errno != EEXIST) || (count = scan(path, 0, "", &entries)) < 0)
        return fail(ret_UploadError, "cannot upload %s to %s: %s", path, target, strerror(errno));
    ret = copy_all(path, target, entries, count, progress) == count ? ret_OK : ret_UploadError;
    drop(entries, count);
    return ret;
}

/* Copies the latest failure's message, cut to bufferSize - 1 chars; it is kept before Initialize
 * too, while the call returns ret_NoInit then. */
int MySensor_GetLastError(char16 *pBuffer, int bufferSize)
{
    to_utf16(last_error, pBuffer, bufferSize);
    return initialized ? ret_OK : ret_NoInit;
}
