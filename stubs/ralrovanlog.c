/*
 * Stand-in for ralrovanlog.dll, the scanner driver's native log library (Windows only).
 * Only the entry points that RalroVanLog.cs calls are here. The log folder is fixed:
 * /usr/share/Selnevel Electronics/Scanner drivers/log (CommonApplicationData under Mono).
 * Build: gcc -shared -fPIC -o libralrovanlog.so ralrovanlog.c -lzip
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <zip.h>

#define LOG_DIR "/usr/share/Selnevel Electronics/Scanner drivers/log"
#define MODE_DETAILED 100
#define LOGTYPE_DEBUG 1

typedef struct { char name[256]; } INFO;

typedef struct {
    uint32_t cbSizse;
    void *hWnd;
    const uint16_t *lpszFileName;
    uint16_t wLangId;
    const uint16_t *lpszLogPath;
    int16_t tm[8];
    uint32_t dwFlags;
} RALROVANOUTPUTINFOW;

/* UTF-16 (as Mono marshals LPWStr) to UTF-8, backslashes turned into slashes */
static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    while (s && *s && n + 4 < size) {
        uint32_t c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static void make_log_dir(void)
{
    char path[] = LOG_DIR;
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
    mkdir(path, 0755);
}

/* [Log] Mode= from logsetting.ini; standard (10) when it is not set */
static int log_mode(void)
{
    char line[256];
    int mode = 10;
    FILE *f = fopen(LOG_DIR "/logsetting.ini", "r");
    if (!f) return mode;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, "Mode=", 5) == 0) mode = atoi(line + 5);
    fclose(f);
    return mode;
}

void *RalroVanCreateInfoHandle(void *hModule)
{
    (void)hModule;
    INFO *info = calloc(1, sizeof(INFO));
    strcpy(info->name, "ralrovan");
    return info;
}

int RalroVanReleaseInfoHandle(void *hInfo)
{
    free(hInfo);
    return 1;
}

int RalroVanSetThreadNameW(void *hInfo, const uint16_t *lpszName, uint32_t reserved)
{
    (void)reserved;
    to_utf8(lpszName, ((INFO *)hInfo)->name, sizeof ((INFO *)hInfo)->name);
    return 0;
}

int RalroVanWriteLogW(void *hInfo, const uint16_t *lpszMessage, uint32_t dwFlags)
{
    char path[512], msg[8192], stamp[32];
    struct timeval tv;
    if (dwFlags == LOGTYPE_DEBUG && log_mode() < MODE_DETAILED) return 0;
    make_log_dir();
    snprintf(path, sizeof path, LOG_DIR "/%s.log", ((INFO *)hInfo)->name);
    FILE *f = fopen(path, "a");
    if (!f) return -1;
    to_utf8(lpszMessage, msg, sizeof msg);
    gettimeofday(&tv, NULL);
    strftime(stamp, sizeof stamp, "%Y/%m/%d %H:%M:%S", localtime(&tv.tv_sec));
    fprintf(f, "%s.%03ld [%u] %s\n", stamp, (long)(tv.tv_usec / 1000), dwFlags, msg);
    fclose(f);
    return 0;
}

int RalroVanSetLogMode(int nMode)
{
    make_log_dir();
    FILE *f = fopen(LOG_DIR "/logsetting.ini", "w");
    if (!f) return -1;
    fprintf(f, "[Log]\nMode=%d\n", nMode);
    fclose(f);
    return 0;
}

int RalroVanGetLogPath(char *lpszPath, int nMaxLength)
{
    int n = (int)sizeof LOG_DIR;
    if (n > nMaxLength) return 0;
    make_log_dir();
    memcpy(lpszPath, LOG_DIR, n);
    return n;
}

/* Zips the files of the log folder into lpszFileName. */
int RalroVanOutputAllInformationSW(RALROVANOUTPUTINFOW *lpInfo)
{
    char out[1024], path[1024];
    struct stat st;
    struct dirent *e;
    int err = 0;
    to_utf8(lpInfo->lpszFileName, out, sizeof out);
    make_log_dir();
    zip_t *z = zip_open(out, ZIP_CREATE | ZIP_TRUNCATE, &err);
    if (!z) return -1;
    DIR *d = opendir(LOG_DIR);
    while (d && (e = readdir(d))) {
        snprintf(path, sizeof path, LOG_DIR "/%s", e->d_name);
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode)) continue;
        zip_source_t *src = zip_source_file(z, path, 0, -1);
        if (!src || zip_file_add(z, e->d_name, src, ZIP_FL_OVERWRITE) < 0) {
            zip_source_free(src);
            err = -1;
        }
    }
    if (d) closedir(d);
    if (zip_close(z) < 0) { zip_discard(z); return -1; }
    return err ? -1 : 0;
}
