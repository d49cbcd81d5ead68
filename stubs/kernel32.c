/* Stand-in for the Windows API kernel32.dll: GetPrivateProfileStringA, which reads a value from an
 * INI file. Section and key names are matched case-insensitively; a backslash in the path is a
 * folder separator, as on Windows. */
#include <ctype.h>
#include <stdio.h>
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

/* Copies the value, or the default when the file, the section or the key is missing, into the
 * buffer, cut to its size and NUL-terminated; returns the length copied. */
int GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                             char *buf, int size, const char *fileName)
{
    char path[4096], line[4096], *text, *eq;
    const char *value = def ? def : "";
    int inSection = 0, len;
    FILE *file;

    if (buf == NULL || size <= 0)
        return 0;
    snprintf(path, sizeof path, "%s", fileName);
    for (text = path; *text; text++)
        if (*text == '\\')
            *text = '/';

    file = fopen(path, "r");
    while (file != NULL && fgets(line, sizeof line, file) != NULL)
    {
        text = trim(line);
        if (*text == '[')
        {
            eq = strchr(text, ']');
            if (eq != NULL)
                *eq = '\0';
            inSection = strcasecmp(trim(text + 1), section) == 0;
        }
        else if (inSection && (eq = strchr(text, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                value = trim(eq + 1);
                break;
            }
        }
    }

    len = (int)strlen(value);
    if (len > size - 1)
        len = size - 1;
    memmove(buf, value, len);
    buf[len] = '\0';
    if (file != NULL)
        fclose(file);
    return len;
}
