/* Stands in for Windows' kernel32.dll under Mono: only GetPrivateProfileInt, which StorageUtils'
   Configuration calls to read its INI file. Mono hands the strings over as UTF-8. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Cuts the white space from both ends of s, in place. */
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

/* The leading integer of Key=Value under [Section] in the file at path (names compared without
   case, "[ Section ]" allowed); dflt when the file, the section or the key is missing. */
int GetPrivateProfileInt(const char *section, const char *key, int dflt, const char *path)
{
    char line[1024];
    int inSection = 0, result = dflt;
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return dflt;
    while (fgets(line, sizeof line, file) != NULL)
    {
        char *text = trim(line), *equals;
        if (*text == '[')
        {
            char *close = strchr(text, ']');
            if (close != NULL)
                *close = '\0';
            inSection = strcasecmp(trim(text + 1), section) == 0;
        }
        else if (inSection && (equals = strchr(text, '=')) != NULL)
        {
            *equals = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                result = (int)strtol(equals + 1, NULL, 10);
                break;
            }
        }
    }
    fclose(file);
    return result;
}
