/*
 * Stand-in for KERNEL32.DLL's GetPrivateProfileInt (a Windows API): reads one integer key of
 * one section of an INI file. Mapped in by ScannerManagementServiceLibrary.dll.config.
 * Build: gcc -shared -fPIC -o libkernel32stub.so kernel32stub.c
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

unsigned int GetPrivateProfileInt(const char *lpAppName, const char *lpKeyName, int nDefault, const char *lpFileName)
{
    char path[1024], line[1024];
    int in_section = 0;
    int value = nDefault;
    snprintf(path, sizeof path, "%s", lpFileName);
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';
    FILE *f = fopen(path, "r");
    if (!f) return (unsigned int)nDefault;
    while (fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close) *close = 0;
            in_section = strcasecmp(trim(s + 1), lpAppName) == 0;
        } else if (in_section && (eq = strchr(s, '='))) {
            *eq = 0;
            if (strcasecmp(trim(s), lpKeyName) == 0) {
                value = atoi(eq + 1);
                break;
            }
        }
    }
    fclose(f);
    return (unsigned int)value;
}
