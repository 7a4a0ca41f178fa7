/*
 * Stand-in for the two Windows INI calls that PInvokeAPI imports from "kernel32", which Linux
 * lacks. Built by LogAccessor.csproj into libkernel32.so beside LogAccessor.exe, where Mono
 * finds it. Reads the INI file for real: section and key are matched without regard to case.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Copies the value of key in section into value (at most size - 1 characters); 0 when missing. */
static int find_value(const char *section, const char *key, const char *file, char *value, int size)
{
    char line[4096];
    int in_section = 0, found = 0;
    FILE *fp = fopen(file, "r");
    if (fp == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, fp) != NULL) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close != NULL)
                *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                snprintf(value, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(fp);
    return found;
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                             char *ret, int size, const char *file)
{
    if (size <= 0)
        return 0;
    if (!find_value(section, key, file, ret, size))
        snprintf(ret, size, "%s", def != NULL ? def : "");
    return (int)strlen(ret);
}

int GetPrivateProfileIntA(const char *section, const char *key, int def, const char *file)
{
    char value[64];
    if (!find_value(section, key, file, value, sizeof value))
        return def;
    return (int)strtol(value, NULL, 10);
}
