/*
 * Stand-in for the two Windows kernel32.dll calls that AuDownload imports, for Linux:
 * GetPrivateProfileString and GetPrivateProfileInt read a key of a section of an INI file.
 * Sections and keys match without regard to case; the default is returned when the file,
 * the section or the key is missing. Built as kernel32.dll.so beside the host executable.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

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

/* Copies the value of key in section into value (at most size-1 characters); 0 when not found. */
static int read_value(const char *section, const char *key, const char *file, char *value, size_t size)
{
    char line[4096];
    int in_section = 0, found = 0;
    FILE *f = fopen(file, "r");
    if (f == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, f) != NULL)
    {
        char *s = trim(line), *eq;
        if (*s == '[')
        {
            char *close = strchr(s, ']');
            if (close != NULL)
                *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        }
        else if (in_section && *s != ';' && (eq = strchr(s, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                snprintf(value, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

unsigned int GetPrivateProfileString(const char *lpAppName, const char *lpKeyName, const char *lpDefault,
                                     char *lpReturnedString, unsigned int nSize, const char *lpFileName)
{
    if (nSize == 0)
        return 0;
    if (!read_value(lpAppName, lpKeyName, lpFileName, lpReturnedString, nSize))
        snprintf(lpReturnedString, nSize, "%s", lpDefault != NULL ? lpDefault : "");
    return (unsigned int)strlen(lpReturnedString);
}

unsigned int GetPrivateProfileInt(const char *lpAppName, const char *lpKeyName, int nDefault, const char *lpFileName)
{
    char value[64];
    if (!read_value(lpAppName, lpKeyName, lpFileName, value, sizeof value))
        return (unsigned int)nDefault;
    return (unsigned int)strtol(value, NULL, 10);
}
