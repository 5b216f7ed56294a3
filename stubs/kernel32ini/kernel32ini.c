/*
 * 替身（stub）：Windows kernel32 的 GetPrivateProfileString / WritePrivateProfileString /
 * GetPrivateProfileSection，
 * 這台機器沒有 kernel32，Mono 依 NorvaBex.dll.config 的 dllmap 改載入本函式庫。
 * 讀寫真正的 INI 檔：[區段] 與 key=value 列，區段與鍵不分大小寫。
 * 建置: gcc -shared -fPIC -o libkernel32ini.so kernel32ini.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* 讀出整個檔案，不存在時傳回空字串 */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    long size = 0;
    char *buf;
    if (f) { fseek(f, 0, SEEK_END); size = ftell(f); fseek(f, 0, SEEK_SET); }
    buf = calloc(1, size + 1);
    if (f) { size = (long)fread(buf, 1, size, f); buf[size] = '\0'; fclose(f); }
    return buf;
}

/* 區段名稱相符時傳回 1；line 為已去空白的一列 */
static int is_section(const char *line, const char *section)
{
    size_t len = strlen(line);
    return line[0] == '[' && len >= 2 && line[len - 1] == ']'
        && strlen(section) == len - 2 && strncasecmp(line + 1, section, len - 2) == 0;
}

/* 鍵相符時傳回等號後的值，否則 NULL */
static char *match_key(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (!eq || line[0] == ';' || line[0] == '#') return NULL;
    *eq = '\0';
    if (strcasecmp(trim(line), key) != 0) { *eq = '='; return NULL; }
    return trim(eq + 1);
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *ret, int size, const char *path)
{
    char *text = read_all(path), *line, *save = NULL, *found = NULL;
    int in_section = 0;
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        char *t = trim(line);
        if (t[0] == '[') { in_section = is_section(t, section); continue; }
        if (in_section && (found = match_key(t, key)) != NULL) break;
    }
    if (!found) found = (char *)(def ? def : "");
    if (size > 0) { strncpy(ret, found, size - 1); ret[size - 1] = '\0'; }
    free(text);
    return size > 0 ? (unsigned int)strlen(ret) : 0;
}

/* 區段內每個非空白列以 NUL 結尾依序放入 ret，最後再加一個 NUL；傳回不含最後 NUL 的字元數 */
unsigned int GetPrivateProfileSection(const char *section, char *ret, unsigned int size, const char *path)
{
    char *text = read_all(path), *line, *save = NULL;
    unsigned int n = 0;
    int in_section = 0;
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        char *t = trim(line);
        size_t len = strlen(t);
        if (t[0] == '[') { in_section = is_section(t, section); continue; }
        if (!in_section || len == 0 || n + len + 2 > size) continue;
        memcpy(ret + n, t, len + 1);
        n += (unsigned int)len + 1;
    }
    if (size > 0) ret[n] = '\0';
    free(text);
    return n;
}

/* val 為 NULL 時刪除鍵，key 為 NULL 時刪除整個區段 */
unsigned int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *text = read_all(path), *line, *save = NULL;
    FILE *out;
    int in_section = 0, seen_section = 0, written = 0;
    if (!section || !(out = fopen(path, "wb"))) { free(text); return 0; }
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        char copy[4096], *t;
        strncpy(copy, line, sizeof copy - 1); copy[sizeof copy - 1] = '\0';
        t = trim(copy);
        if (t[0] == '[') {
            if (in_section && !written && key && val) { fprintf(out, "%s=%s\n", key, val); written = 1; }
            in_section = is_section(t, section);
            seen_section |= in_section;
            if (in_section && !key) continue;
        } else if (in_section) {
            if (!key) continue;
            if (match_key(t, key)) {
                if (val && !written) { fprintf(out, "%s=%s\n", key, val); written = 1; }
                continue;
            }
        }
        fprintf(out, "%s\n", line);
    }
    if (key && val && !written) {
        if (!seen_section) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, val);
    }
    fclose(out);
    free(text);
    return 1;
}
