/*
 * Stands in for Windows (kernel32 and wintrust) so the launcher's code runs under Mono on Linux.
 * It is built into one shared library that the test host preloads, and each function does the
 * real work in Linux terms:
 *   - GetPrivateProfileStringW and WritePrivateProfileStringW read and edit an INI file kept as
 *     UTF-8 on disk, matching section and key names without regard to case;
 *   - MoveFileExW renames over an existing file and, on failure, leaves the Win32 error code in
 *     errno, which is what Mono hands to Marshal.GetLastWin32Error;
 *   - OpenProcess, QueryFullProcessImageNameW and CloseHandle read a process's image path from
 *     /proc/<pid>/exe, with the pid itself serving as the handle;
 *   - WinVerifyTrust checks an Authenticode signature by running /usr/bin/osslsigncode and trusts
 *     only root.crt, the certificate in the same folder as this library.
 * Strings arrive as UTF-16, two bytes per character (uint16_t, since wchar_t has four on Linux),
 * and a backslash in a path is taken as '/'. Structures follow the Windows x64 layouts.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

extern char **environ;

/* ---------- erros e texto ---------- */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_WRITE_PROTECT 19
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206

/* 2 when the folder that should hold path exists, 3 when it does not, as Windows tells them apart. */
static int missing_error(const char *path)
{
    char dir[PATH_MAX];
    struct stat st;
    const char *slash = strrchr(path, '/');
    if (slash == NULL)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    snprintf(dir, sizeof dir, "%.*s", (int)(slash - path) + (slash == path), path);
    return stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
}

/* Maps an errno from a failed call on path to the Win32 code that Windows reports. */
static int win32_error(int e, const char *path)
{
    switch (e)
    {
    case ENOENT: return path ? missing_error(path) : ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EROFS: return ERROR_WRITE_PROTECT;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case EEXIST: case ENOTEMPTY: return ERROR_ALREADY_EXISTS;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    default: return ERROR_INVALID_PARAMETER;
    }
}

/* UTF-16 to a new UTF-8 string (NULL stays NULL); for a path, '\\' becomes '/'. */
static char *to_utf8(const WCHAR *s, int is_path)
{
    size_t n = 0, o = 0;
    char *out;
    if (s == NULL)
    {
        return NULL;
    }
    while (s[n] != 0)
    {
        n++;
    }
    out = malloc(n * 3 + 1);        /* 3 bytes por unidade no pior caso */
    if (out == NULL)
    {
        return NULL;
    }
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (is_path && c == '\\')
        {
            c = '/';
        }
        if (c < 0x80)
        {
            out[o++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/*
 * Decodes len bytes of UTF-8 into out, writing at most cap units, and returns the units written.
 * With out NULL it only counts. A malformed byte becomes U+FFFD.
 */
static size_t to_utf16(const char *s, size_t len, WCHAR *out, size_t cap)
{
    size_t n = 0;
    for (size_t i = 0; i < len;)
    {
        unsigned char b = (unsigned char)s[i++];
        uint32_t c = b;
        int extra = b < 0x80 ? 0 : (b & 0xE0) == 0xC0 ? 1 : (b & 0xF0) == 0xE0 ? 2 : (b & 0xF8) == 0xF0 ? 3 : -1;
        if (extra < 0)
        {
            c = 0xFFFD;
        }
        else if (extra > 0)
        {
            c = b & (0x3F >> extra);
        }
        for (; extra > 0; extra--, i++)
        {
            if (i >= len || ((unsigned char)s[i] & 0xC0) != 0x80)
            {
                c = 0xFFFD;
                break;
            }
            c = c << 6 | ((unsigned char)s[i] & 0x3F);
        }
        size_t units = c >= 0x10000 ? 2 : 1;
        if (out != NULL)
        {
            if (n + units > cap)
            {
                break;
            }
            if (units == 2)
            {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            else
            {
                out[n] = (WCHAR)c;
            }
        }
        n += units;
    }
    return n;
}

/* ---------- INI ---------- */

/* Whole file in a new buffer, NUL-terminated; NULL with errno set when it cannot be read. */
static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    size_t cap = 0, n = 0;
    if (f == NULL)
    {
        return NULL;
    }
    for (;;)
    {
        if (n + 4096 + 1 > cap)
        {
            char *grown = realloc(buf, cap = (n + 4096 + 1) * 2);
            if (grown == NULL)
            {
                free(buf);
                fclose(f);
                errno = ENOMEM;
                return NULL;
            }
            buf = grown;
        }
        size_t got = fread(buf + n, 1, cap - n - 1, f);
        n += got;
        if (got == 0)
        {
            break;
        }
    }
    int failed = ferror(f);
    fclose(f);
    if (failed)
    {
        free(buf);
        errno = EIO;
        return NULL;
    }
    buf[n] = 0;
    *len = n;
    return buf;
}

static int is_blank(char c)
{
    return c == ' ' || c == '\t';
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && is_blank(**b))
    {
        (*b)++;
    }
    while (*e > *b && is_blank((*e)[-1]))
    {
        (*e)--;
    }
}

static int same_name(const char *b, const char *e, const char *name)
{
    const char *nb = name, *ne = name + strlen(name);
    trim(&nb, &ne);
    return e - b == ne - nb && strncasecmp(b, nb, (size_t)(e - b)) == 0;
}

/* Where a section and a key sit in the file; offsets are -1 when not found. */
struct ini_hit
{
    long section;       /* inicio da linha [secao] */
    long section_stop;  /* inicio da proxima secao, ou o fim do arquivo */
    long section_tail;  /* logo depois da ultima linha nao vazia da secao */
    long key;           /* inicio da linha chave=valor */
    long key_next;      /* inicio da linha seguinte */
    const char *name, *name_end;    /* chave como esta no arquivo */
    const char *value, *value_end;  /* valor sem espacos nas pontas */
};

/* Finds the first section named section and, inside it, the first line for key (if key is set). */
static void ini_find(const char *buf, size_t len, const char *section, const char *key, struct ini_hit *hit)
{
    int inside = 0;
    size_t pos = len >= 3 && memcmp(buf, "\xEF\xBB\xBF", 3) == 0 ? 3 : 0;  /* BOM */
    memset(hit, 0, sizeof *hit);
    hit->section = hit->key = -1;
    while (pos < len)
    {
        const char *b = buf + pos;
        const char *nl = memchr(b, '\n', len - pos);
        const char *e = nl ? nl : buf + len;
        size_t next = nl ? (size_t)(nl - buf) + 1 : len;
        if (e > b && e[-1] == '\r')
        {
            e--;
        }
        trim(&b, &e);
        if (b < e && *b == '[')
        {
            if (inside)
            {
                hit->section_stop = (long)pos;
                return;
            }
            const char *nb = b + 1;
            const char *ne = memchr(nb, ']', (size_t)(e - nb));
            ne = ne ? ne : e;
            trim(&nb, &ne);
            if (same_name(nb, ne, section))
            {
                inside = 1;
                hit->section = (long)pos;
                hit->section_tail = (long)next;
            }
        }
        else if (inside && b < e)
        {
            hit->section_tail = (long)next;
            const char *eq = *b == ';' ? NULL : memchr(b, '=', (size_t)(e - b));
            if (eq != NULL && key != NULL && hit->key < 0)
            {
                const char *kb = b, *ke = eq, *vb = eq + 1, *ve = e;
                trim(&kb, &ke);
                trim(&vb, &ve);
                if (same_name(kb, ke, key))
                {
                    hit->key = (long)pos;
                    hit->key_next = (long)next;
                    hit->name = kb;
                    hit->name_end = ke;
                    hit->value = vb;
                    hit->value_end = ve;
                }
            }
        }
        pos = next;
    }
    hit->section_stop = (long)len;
}

/* Copies text into the caller's buffer as Windows does: at most size - 1 units plus the NUL. */
static DWORD copy_out(const char *b, const char *e, WCHAR *out, DWORD size)
{
    size_t n = to_utf16(b, (size_t)(e - b), out, size - 1);
    out[n] = 0;
    return (DWORD)n;
}

DWORD GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *default_value,
                               WCHAR *result, DWORD size, const WCHAR *file_name)
{
    char *sec = to_utf8(section, 0), *k = to_utf8(key, 0), *path = to_utf8(file_name, 1);
    char *def = to_utf8(default_value, 0);
    char *buf = NULL;
    size_t len = 0;
    DWORD copied = 0;
    if (result == NULL || size == 0)
    {
        goto done;
    }
    if (sec != NULL && k != NULL && path != NULL && (buf = read_file(path, &len)) != NULL)
    {
        struct ini_hit hit;
        ini_find(buf, len, sec, k, &hit);
        if (hit.key >= 0)
        {
            const char *vb = hit.value, *ve = hit.value_end;
            /* aspas em volta do valor inteiro saem */
            if (ve - vb >= 2 && (*vb == '"' || *vb == '\'') && ve[-1] == *vb)
            {
                vb++;
                ve--;
            }
            copied = copy_out(vb, ve, result, size);
            goto done;
        }
    }
    {
        /* padrao: o Windows corta os espacos do fim */
        const char *db = def ? def : "", *de = db + strlen(db);
        while (de > db && is_blank(de[-1]))
        {
            de--;
        }
        copied = copy_out(db, de, result, size);
    }
done:
    free(sec);
    free(k);
    free(path);
    free(def);
    free(buf);
    return copied;
}

/* Replaces buf[from, to) with text and writes the file; FALSE with a Win32 code in errno on failure. */
static BOOL write_spliced(const char *path, const char *buf, size_t len, size_t from, size_t to, const char *text)
{
    FILE *f = fopen(path, "wb");
    if (f == NULL)
    {
        errno = win32_error(errno, path);
        return 0;
    }
    int ok = fwrite(buf, 1, from, f) == from;
    ok = ok && fputs(text, f) >= 0;
    ok = ok && fwrite(buf + to, 1, len - to, f) == len - to;
    int saved = errno;
    if (fclose(f) != 0 && ok)
    {
        ok = 0;
        saved = errno;
    }
    if (!ok)
    {
        errno = win32_error(saved, path);
    }
    return ok;
}

BOOL WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file_name)
{
    char *sec = to_utf8(section, 0), *k = to_utf8(key, 0), *val = to_utf8(value, 0), *path = to_utf8(file_name, 1);
    char *buf = NULL, *text = NULL;
    size_t len = 0;
    BOOL ok = 0;
    struct ini_hit hit;
    if (sec == NULL || path == NULL)
    {
        errno = ERROR_INVALID_PARAMETER;
        goto done;
    }
    buf = read_file(path, &len);
    if (buf == NULL)
    {
        if (errno != ENOENT)
        {
            errno = win32_error(errno, path);
            goto done;
        }
        buf = calloc(1, 1);     /* arquivo novo */
        len = 0;
        if (buf == NULL)
        {
            errno = ERROR_NOT_ENOUGH_MEMORY;
            goto done;
        }
    }
    ini_find(buf, len, sec, k, &hit);
    /* linhas novas seguem o arquivo: CRLF se ele ja usa, ou se ainda nao existe */
    const char *eol = len == 0 || memmem(buf, len, "\r\n", 2) ? "\r\n" : "\n";
    text = malloc(strlen(sec) + (k ? strlen(k) : 0) + (val ? strlen(val) : 0) + 16);
    if (text == NULL)
    {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        goto done;
    }
    if (k == NULL)
    {
        /* sem chave: apaga a secao inteira */
        ok = hit.section < 0 || write_spliced(path, buf, len, (size_t)hit.section, (size_t)hit.section_stop, "");
    }
    else if (val == NULL)
    {
        /* sem valor: apaga a chave */
        ok = hit.key < 0 || write_spliced(path, buf, len, (size_t)hit.key, (size_t)hit.key_next, "");
    }
    else if (hit.key >= 0)
    {
        /* troca so o valor; a linha mantem o nome e o fim de linha que tinha */
        const char *end = buf + hit.key_next;
        const char *line_eol = end > buf && end[-1] == '\n' ? (end - 1 > buf && end[-2] == '\r' ? "\r\n" : "\n") : "";
        sprintf(text, "%.*s=%s%s", (int)(hit.name_end - hit.name), hit.name, val, line_eol);
        ok = write_spliced(path, buf, len, (size_t)hit.key, (size_t)hit.key_next, text);
    }
    else
    {
        size_t at = hit.section >= 0 ? (size_t)hit.section_tail : len;
        const char *lead = at > 0 && buf[at - 1] != '\n' ? eol : "";
        if (hit.section >= 0)
        {
            sprintf(text, "%s%s=%s%s", lead, k, val, eol);
        }
        else
        {
            sprintf(text, "%s[%s]%s%s=%s%s", lead, sec, eol, k, val, eol);
        }
        ok = write_spliced(path, buf, len, at, at, text);
    }
done:
    {
        int saved = errno;
        free(sec);
        free(k);
        free(val);
        free(path);
        free(buf);
        free(text);
        errno = saved;
    }
    return ok;
}

/* ---------- arquivos ---------- */

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_WRITE_THROUGH 0x8

BOOL MoveFileExW(const WCHAR *existing_file_name, const WCHAR *new_file_name, DWORD flags)
{
    char *from = to_utf8(existing_file_name, 1), *to = to_utf8(new_file_name, 1);
    BOOL ok = 0;
    int code = ERROR_INVALID_PARAMETER;
    if (from != NULL && to != NULL)
    {
        int r = flags & MOVEFILE_REPLACE_EXISTING
            ? rename(from, to)
            : renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE);
        if (r == 0)
        {
            ok = 1;
            if (flags & MOVEFILE_WRITE_THROUGH)
            {
                /* a troca de nome so esta no disco depois do fsync da pasta */
                char *slash = strrchr(to, '/');
                if (slash != NULL)
                {
                    slash[slash == to ? 1 : 0] = 0;     /* "/x" fica "/" */
                }
                int dir = open(slash != NULL ? to : ".", O_RDONLY | O_DIRECTORY);
                if (dir >= 0)
                {
                    fsync(dir);
                    close(dir);
                }
            }
        }
        else
        {
            struct stat st;
            int e = errno;
            /* origem presente e ENOENT: falta a pasta do destino */
            code = e == ENOENT && lstat(from, &st) == 0 ? ERROR_PATH_NOT_FOUND : win32_error(e, from);
        }
    }
    free(from);
    free(to);
    if (!ok)
    {
        errno = code;
    }
    return ok;
}

/* ---------- processos ---------- */

/* The handle is the pid; NULL (error 87, as on Windows) when there is no such process. */
HANDLE OpenProcess(DWORD desired_access, BOOL inherit_handle, DWORD process_id)
{
    char proc[32];
    (void)desired_access;
    (void)inherit_handle;
    snprintf(proc, sizeof proc, "/proc/%u", process_id);
    if (process_id == 0 || access(proc, F_OK) != 0)
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return (HANDLE)(uintptr_t)process_id;
}

BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *exe_name, DWORD *size)
{
    char link[32], path[PATH_MAX];
    (void)flags;
    if (process == NULL || exe_name == NULL || size == NULL)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    snprintf(link, sizeof link, "/proc/%u/exe", (unsigned)(uintptr_t)process);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0)
    {
        errno = errno == ENOENT ? ERROR_INVALID_PARAMETER : win32_error(errno, NULL);
        return 0;
    }
    path[n] = 0;
    /* arquivo trocado com o processo rodando: o Windows ainda daria o caminho original */
    struct stat st;
    if (n > 10 && strcmp(path + n - 10, " (deleted)") == 0 && lstat(path, &st) != 0)
    {
        n -= 10;
    }
    size_t units = to_utf16(path, (size_t)n, NULL, 0);
    if (units + 1 > *size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    to_utf16(path, (size_t)n, exe_name, units);
    exe_name[units] = 0;
    *size = (DWORD)units;
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    (void)handle;   /* o pid nao prende nada */
    return 1;
}

/* ---------- wintrust ---------- */

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    DWORD cbStruct;
    const WCHAR *pcwszFilePath;
    HANDLE hFile;
    GUID *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    DWORD cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    DWORD dwUIChoice;
    DWORD fdwRevocationChecks;
    DWORD dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;      /* uniao: so WTD_CHOICE_FILE */
    DWORD dwStateAction;
    HANDLE hWVTStateData;
    WCHAR *pwszURLReference;
    DWORD dwProvFlags;
    DWORD dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

#define WTD_CHOICE_FILE 1

#define TRUST_E_PROVIDER_UNKNOWN ((int32_t)0x800B0001)
#define TRUST_E_ACTION_UNKNOWN ((int32_t)0x800B0002)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int32_t)0x800B0003)
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define CERT_E_EXPIRED ((int32_t)0x800B0101)
#define CERT_E_UNTRUSTEDROOT ((int32_t)0x800B0109)
#define TRUST_E_FAIL ((int32_t)0x800B010B)
#define TRUST_E_BAD_DIGEST ((int32_t)0x80096010)
#define E_INVALIDARG ((int32_t)0x80070057)
#define HRESULT_FROM_WIN32(code) ((int32_t)(0x80070000u | (unsigned)(code)))

static const GUID generic_verify_v2 =
    { 0x00AAC56B, 0xCD44, 0x11D0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

/* root.crt in the folder this library was loaded from. */
static int root_path(char *out, size_t cap)
{
    Dl_info info;
    char lib[PATH_MAX];
    if (dladdr((void *)&root_path, &info) == 0 || info.dli_fname == NULL || realpath(info.dli_fname, lib) == NULL)
    {
        return 0;
    }
    char *slash = strrchr(lib, '/');
    return snprintf(out, cap, "%.*s/root.crt", (int)(slash - lib), lib) < (int)cap;
}

/*
 * Runs osslsigncode verify on file and collects what it prints (stdout and stderr together).
 * Returns its exit status, -1 when the status is lost (another waiter reaped it) and -2 when it
 * could not be run. LD_PRELOAD is left out of its environment, so this library is not loaded
 * into it.
 */
static int run_osslsigncode(const char *file, const char *root, char **output)
{
    char *argv[] = { "osslsigncode", "verify", "-ignore-cdp", "-CAfile", (char *)root, "-in", (char *)file, NULL };
    size_t count = 0, used = 0, cap = 0;
    int fds[2], status = 0;
    pid_t pid;
    posix_spawn_file_actions_t actions;
    *output = NULL;
    while (environ[count] != NULL)
    {
        count++;
    }
    char **env = calloc(count + 1, sizeof *env);
    if (env == NULL || pipe2(fds, O_CLOEXEC) != 0)
    {
        free(env);
        return -2;
    }
    for (size_t i = 0, j = 0; i < count; i++)
    {
        if (strncmp(environ[i], "LD_PRELOAD=", 11) != 0)
        {
            env[j++] = environ[i];
        }
    }
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 1);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 2);
    int spawned = posix_spawn(&pid, "/usr/bin/osslsigncode", &actions, NULL, argv, env);
    posix_spawn_file_actions_destroy(&actions);
    free(env);
    close(fds[1]);
    if (spawned != 0)
    {
        close(fds[0]);
        return -2;
    }
    for (;;)
    {
        if (used + 4096 + 1 > cap)
        {
            char *grown = realloc(*output, cap = (used + 4096 + 1) * 2);
            if (grown == NULL)
            {
                break;
            }
            *output = grown;
        }
        ssize_t got = read(fds[0], *output + used, cap - used - 1);
        if (got < 0 && errno == EINTR)
        {
            continue;
        }
        if (got <= 0)
        {
            break;
        }
        used += (size_t)got;
    }
    if (*output != NULL)
    {
        (*output)[used] = 0;
    }
    close(fds[0]);
    pid_t waited;
    while ((waited = waitpid(pid, &status, 0)) < 0 && errno == EINTR)
    {
    }
    return waited == pid && WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int32_t WinVerifyTrust(HANDLE hwnd, GUID *action, WINTRUST_DATA *data)
{
    char root[PATH_MAX], *file, *output;
    struct stat st;
    (void)hwnd;
    if (action == NULL || memcmp(action, &generic_verify_v2, sizeof *action) != 0)
    {
        return TRUST_E_ACTION_UNKNOWN;
    }
    if (data == NULL || data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL ||
        (file = to_utf8(data->pFile->pcwszFilePath, 1)) == NULL)
    {
        return E_INVALIDARG;
    }
    if (stat(file, &st) != 0)
    {
        int32_t missing = HRESULT_FROM_WIN32(win32_error(errno, file));
        free(file);
        return missing;
    }
    if (!root_path(root, sizeof root) || access(root, R_OK) != 0)
    {
        free(file);
        return TRUST_E_FAIL;
    }
    int status = run_osslsigncode(file, root, &output);
    free(file);
    const char *text = output ? output : "";
    int32_t result =
        status == -2 ? TRUST_E_PROVIDER_UNKNOWN :
        strstr(text, "No signature found") ? TRUST_E_NOSIGNATURE :
        strstr(text, "unsupported input file type") ? TRUST_E_SUBJECT_FORM_UNKNOWN :
        strstr(text, "MISMATCH") ? TRUST_E_BAD_DIGEST :
        strstr(text, "certificate has expired") ? CERT_E_EXPIRED :
        strstr(text, "certificate verify error") ? CERT_E_UNTRUSTEDROOT :
        status <= 0 && strstr(text, "Signature verification: ok") && strstr(text, "\nSucceeded") ? 0 :
        TRUST_E_FAIL;
    free(output);
    return result;
}
