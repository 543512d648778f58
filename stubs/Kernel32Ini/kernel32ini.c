/*
 * Stand-in for the three INI-file functions of Windows' Kernel32.dll that IniFileCommunicationClient
 * imports (GetPrivateProfileString, WritePrivateProfileString, GetPrivateProfileInt), for Mono on Linux,
 * where App.config's dllmap routes "Kernel32.dll" to this library. It really reads and writes the file:
 * "[section]" lines and "key=value" lines, names compared without regard to case, spaces trimmed.
 * Mono passes strings as UTF-8 char*, a StringBuilder as a char buffer and a bool as a 4-byte int.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    long size;
    char *text;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(size + 1);
    if (text && fread(text, 1, size, f) != (size_t)size)
        size = 0;
    if (text)
        text[size] = '\0';
    fclose(f);
    return text;
}

/* Trims [*start, *end) of spaces, tabs and carriage returns. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

static int same(const char *start, const char *end, const char *name)
{
    return strlen(name) == (size_t)(end - start) && strncasecmp(start, name, end - start) == 0;
}

/*
 * Walks the lines of text. Sets *section_end to the end of the last line of the section (NULL when the
 * section is absent); returns the line holding the key inside the section, or NULL, and in
 * value and value_end the trimmed value.
 */
static const char *find(const char *text, const char *section, const char *key,
                        const char **section_end, const char **value, const char **value_end)
{
    const char *line = text, *found = NULL;
    int inside = 0;
    *section_end = NULL;
    while (line && *line) {
        const char *next = strchr(line, '\n');
        const char *start = line, *end = next ? next : line + strlen(line);
        trim(&start, &end);
        if (start < end && *start == '[') {
            const char *name = start + 1, *close = memchr(start, ']', end - start);
            if (close) {
                trim(&name, &close);
                inside = same(name, close, section);
            }
        } else if (inside) {
            const char *eq = memchr(start, '=', end - start);
            if (eq && !found) {
                const char *kend = eq, *v = eq + 1, *vend = end;
                trim(&start, &kend);
                trim(&v, &vend);
                if (same(start, kend, key)) {
                    found = line;
                    *value = v;
                    *value_end = vend;
                }
            }
        }
        if (inside)
            *section_end = next ? next + 1 : line + strlen(line);
        line = next ? next + 1 : NULL;
    }
    return found;
}

unsigned long GetPrivateProfileString(const char *section, const char *key, const char *def,
                                      char *buffer, int size, const char *path)
{
    char *text = read_file(path);
    const char *section_end, *value = def ? def : "", *value_end = value + strlen(value);
    size_t length;
    if (text)
        find(text, section, key, &section_end, &value, &value_end);
    length = value_end - value;
    if (size <= 0) {
        free(text);
        return 0;
    }
    if (length > (size_t)size - 1)
        length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    free(text);
    return length;
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    char buffer[64];
    GetPrivateProfileString(section, key, "", buffer, sizeof buffer, path);
    return buffer[0] ? atoi(buffer) : def;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text = read_file(path);
    const char *old = text ? text : "", *section_end, *v, *vend;
    const char *line = find(old, section, key, &section_end, &v, &vend);
    FILE *f = fopen(path, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    if (line) {
        /* Replaces the key's line. */
        const char *next = strchr(line, '\n');
        fwrite(old, 1, line - old, f);
        fprintf(f, "%s=%s\n", key, value);
        fputs(next ? next + 1 : "", f);
    } else if (section_end) {
        /* Adds the key at the end of its section. */
        fwrite(old, 1, section_end - old, f);
        if (section_end > old && section_end[-1] != '\n')
            fputc('\n', f);
        fprintf(f, "%s=%s\n", key, value);
        fputs(section_end, f);
    } else {
        /* Adds the section at the end of the file. */
        fputs(old, f);
        if (*old && old[strlen(old) - 1] != '\n')
            fputc('\n', f);
        fprintf(f, "[%s]\n%s=%s\n", section, key, value);
    }
    fclose(f);
    free(text);
    return 1;
}
