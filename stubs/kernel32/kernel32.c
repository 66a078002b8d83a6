/*
 * Stand-in for the two Windows kernel32 INI calls that IniFile.cs imports with [DllImport("kernel32")]:
 * GetPrivateProfileString and WritePrivateProfileString. Built as libkernel32.so beside the program,
 * where Mono looks for "kernel32". Strings arrive as UTF-8 char*.
 * INI format: "[section]" lines and "key=value" lines; section and key names match case-insensitively,
 * spaces around names and values are ignored, other lines are kept as they are.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct
{
    char *data;
    size_t len;
    size_t cap;
} buffer;

static void buffer_add(buffer *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->cap)
    {
        b->cap = (b->len + n + 1) * 2;
        b->data = realloc(b->data, b->cap);
    }
    memcpy(b->data + b->len, s, n);
    b->len += n;
    b->data[b->len] = 0;
}

static void buffer_insert(buffer *b, size_t pos, const char *s, size_t n)
{
    buffer_add(b, s, n);
    memmove(b->data + pos + n, b->data + pos, b->len - n - pos);
    memcpy(b->data + pos, s, n);
}

/* Whole file in memory; 0 when the file cannot be read. */
static int read_file(const char *path, buffer *b)
{
    char chunk[4096];
    size_t n;
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return 0;
    buffer_add(b, "", 0);
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0)
        buffer_add(b, chunk, n);
    fclose(f);
    return 1;
}

static int blank(char c)
{
    return c == ' ' || c == '\t' || c == '\r' || c == '\n';
}

static void trim(const char **s, size_t *n)
{
    while (*n > 0 && blank(**s))
    {
        (*s)++;
        (*n)--;
    }
    while (*n > 0 && blank((*s)[*n - 1]))
        (*n)--;
}

static int same_name(const char *s, size_t n, const char *name)
{
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/* "[name]" line: 1 and the name. */
static int section_line(const char *line, size_t n, const char **name, size_t *nameLen)
{
    const char *end;
    trim(&line, &n);
    if (n == 0 || line[0] != '[')
        return 0;
    end = memchr(line, ']', n);
    if (end == NULL)
        return 0;
    *name = line + 1;
    *nameLen = end - line - 1;
    trim(name, nameLen);
    return 1;
}

/* "key=value" line: 1, the key and the value. */
static int key_line(const char *line, size_t n, const char **key, size_t *keyLen, const char **value, size_t *valueLen)
{
    const char *eq = memchr(line, '=', n);
    if (eq == NULL)
        return 0;
    *key = line;
    *keyLen = eq - line;
    trim(key, keyLen);
    *value = eq + 1;
    *valueLen = line + n - eq - 1;
    trim(value, valueLen);
    return *keyLen > 0 && (*key)[0] != ';';
}

static size_t line_length(const char *s, size_t left)
{
    const char *nl = memchr(s, '\n', left);
    return nl == NULL ? left : (size_t)(nl - s) + 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue, char *retVal, int size, const char *filePath)
{
    buffer file = { 0 };
    const char *value = defaultValue != NULL ? defaultValue : "";
    size_t valueLen = strlen(value);
    size_t pos = 0, n;
    int inSection = 0;
    const char *name, *v;
    size_t nameLen, vLen;

    if (retVal == NULL || size <= 0)
        return 0;
    if (section != NULL && key != NULL && filePath != NULL && read_file(filePath, &file))
    {
        for (; pos < file.len; pos += n)
        {
            n = line_length(file.data + pos, file.len - pos);
            if (section_line(file.data + pos, n, &name, &nameLen))
                inSection = same_name(name, nameLen, section);
            else if (inSection && key_line(file.data + pos, n, &name, &nameLen, &v, &vLen) && same_name(name, nameLen, key))
            {
                value = v;
                valueLen = vLen;
                break;
            }
        }
    }
    /* Truncated to size - 1 as Windows does, without cutting a UTF-8 character in two. */
    if (valueLen > (size_t)size - 1)
    {
        valueLen = size - 1;
        while (valueLen > 0 && (value[valueLen] & 0xC0) == 0x80)
            valueLen--;
    }
    memcpy(retVal, value, valueLen);
    retVal[valueLen] = 0;
    free(file.data);
    return (int)valueLen;
}

/* value NULL deletes the key, key NULL deletes the section; the file is created when something is written. */
int64_t WritePrivateProfileString(const char *section, const char *key, const char *value, const char *filePath)
{
    buffer file = { 0 }, out = { 0 };
    size_t pos = 0, n, insertAt = 0;
    int inSection = 0, sectionFound = 0, done = 0;
    const char *name, *v;
    size_t nameLen, vLen;
    const char *eol;
    FILE *f;

    if (section == NULL || filePath == NULL)
        return 0;
    if (!read_file(filePath, &file) && (key == NULL || value == NULL))
        return 1;
    /* new lines end as the file's lines do */
    eol = (file.len > 0 && strstr(file.data, "\r\n") != NULL) ? "\r\n" : "\n";
    buffer_add(&out, "", 0);
    for (; pos < file.len; pos += n)
    {
        const char *line = file.data + pos;
        n = line_length(line, file.len - pos);
        if (section_line(line, n, &name, &nameLen))
        {
            inSection = same_name(name, nameLen, section);
            if (inSection && key == NULL)
                continue;
            buffer_add(&out, line, n);
            if (inSection && !sectionFound)
            {
                sectionFound = 1;
                insertAt = out.len;
            }
            continue;
        }
        if (inSection && key == NULL)
            continue;
        if (inSection && !done && key_line(line, n, &name, &nameLen, &v, &vLen) && same_name(name, nameLen, key))
        {
            done = 1;
            if (value == NULL)
                continue;
            buffer_add(&out, key, strlen(key));
            buffer_add(&out, "=", 1);
            buffer_add(&out, value, strlen(value));
            if (line[n - 1] == '\n')
                buffer_add(&out, eol, strlen(eol));
            continue;
        }
        buffer_add(&out, line, n);
        if (inSection && !done)
        {
            /* a new key goes after the section's last non-blank line */
            const char *t = line;
            size_t tn = n;
            trim(&t, &tn);
            if (tn > 0)
                insertAt = out.len;
        }
    }
    if (key != NULL && value != NULL && !done)
    {
        buffer add = { 0 };
        if (!sectionFound)
        {
            insertAt = out.len;
            buffer_add(&add, "[", 1);
            buffer_add(&add, section, strlen(section));
            buffer_add(&add, "]", 1);
            buffer_add(&add, eol, strlen(eol));
        }
        buffer_add(&add, key, strlen(key));
        buffer_add(&add, "=", 1);
        buffer_add(&add, value, strlen(value));
        buffer_add(&add, eol, strlen(eol));
        if (insertAt > 0 && out.data[insertAt - 1] != '\n')
        {
            buffer_insert(&out, insertAt, eol, strlen(eol));
            insertAt += strlen(eol);
        }
        buffer_insert(&out, insertAt, add.data, add.len);
        free(add.data);
    }
    f = fopen(filePath, "wb");
    if (f != NULL)
    {
        fwrite(out.data, 1, out.len, f);
        fclose(f);
    }
    free(file.data);
    free(out.data);
    return f != NULL;
}
