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
 *   - WinVerifyTrust checks an Authenticode signature by running osslsigncode and trusts only
 *     root.crt, the certificate in the same folder as this library.
 * Strings arrive as UTF-16, two bytes per character (uint16_t, since wchar_t has four on Linux),
 * and a backslash in a path is taken as '/'. Structures follow the Windows x64 layouts.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

extern char **environ;

/* ---------- texto ---------- */

static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };

/* UTF-16 to a new UTF-8 string; for a path, '\\' becomes '/'. */
static char *to_utf8(const WCHAR *s, int is_path)
{
    size_t n = 0, o = 0;
    while (s[n] != 0)
    {
        n++;
    }
    char *out = malloc(n * 3 + 1);      /* 3 bytes por unidade no pior caso */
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
        /* lead byte, then 6 bits per continuation byte */
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        out[o++] = (char)(lead[more] | c >> 6 * more);
        while (more-- > 0)
        {
            out[o++] = (char)(0x80 | (c >> 6 * more & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/*
 * Decodes len bytes of UTF-8 into out, writing only the first cap units, and returns the number
 * of units the whole text takes.
 */
static size_t to_utf16(const char *s, size_t len, WCHAR *out, size_t cap)
{
    size_t n = 0;
    for (size_t i = 0; i < len;)
    {
        uint32_t c = (unsigned char)s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= ~(uint32_t)lead[more];
        for (; more > 0 && i < len; more--)
        {
            c = c << 6 | ((unsigned char)s[i++] & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (n < cap)
            {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            }
            n++;
            c = 0xDC00 + (c & 0x3FF);
        }
        if (n < cap)
        {
            out[n] = (WCHAR)c;
        }
        n++;
    }
    return n;
}

/* ---------- INI ---------- */

/* All of f, opened or NULL, in a new NUL-terminated buffer; closes f. NULL when it cannot be read. */
static char *read_file(FILE *f, size_t *len)
{
    char *buf = NULL;
    long size;
    if (f == NULL)
    {
        return NULL;
    }
    if (fseek(f, 0, SEEK_END) == 0 && (size = ftell(f)) >= 0 && (buf = malloc((size_t)size + 1)) != NULL)
    {
        rewind(f);
        *len = fread(buf, 1, (size_t)size, f);
        buf[*len] = 0;
    }
    fclose(f);
    return buf;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && (**b == ' ' || **b == '\t'))
    {
        (*b)++;
    }
    while (*e > *b && ((*e)[-1] == ' ' || (*e)[-1] == '\t' || (*e)[-1] == '\r'))
    {
        (*e)--;
    }
}

static int same_name(const char *b, const char *e, const char *name)
{
    trim(&b, &e);
    return (size_t)(e - b) == strlen(name) && strncasecmp(b, name, (size_t)(e - b)) == 0;
}

/* Where a section and its key sit in the file; NULL when not found. */
struct ini_hit
{
    const char *section_end;        /* logo depois da ultima linha nao vazia da secao */
    const char *value, *value_end;  /* valor sem espacos nas pontas */
};

/* Finds the first section named section and, inside it, the first line for key. */
static struct ini_hit ini_find(const char *buf, size_t len, const char *section, const char *key)
{
    struct ini_hit hit = { 0 };
    const char *end = buf + len, *next;
    int inside = 0;
    for (const char *line = buf; line < end; line = next)
    {
        const char *nl = memchr(line, '\n', (size_t)(end - line));
        const char *b = line, *e = nl ? nl : end;
        next = nl ? nl + 1 : end;
        trim(&b, &e);
        if (b < e && *b == '[')
        {
            if (inside)
            {
                break;
            }
            const char *close = memchr(b, ']', (size_t)(e - b));
            inside = close != NULL && same_name(b + 1, close, section);
            if (inside)
            {
                hit.section_end = next;
            }
        }
        else if (inside && b < e)
        {
            const char *eq = memchr(b, '=', (size_t)(e - b));
            hit.section_end = next;
            if (eq != NULL && hit.value == NULL && same_name(b, eq, key))
            {
                hit.value = eq + 1;
                hit.value_end = e;
                trim(&hit.value, &hit.value_end);
            }
        }
    }
    return hit;
}

DWORD GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *default_value,
                               WCHAR *result, DWORD size, const WCHAR *file_name)
{
    char *sec = to_utf8(section, 0), *k = to_utf8(key, 0), *def = to_utf8(default_value, 0);
    char *path = to_utf8(file_name, 1);
    size_t len = 0;
    char *buf = read_file(fopen(path, "rb"), &len);
    struct ini_hit hit = { 0 };
    if (buf != NULL)
    {
        hit = ini_find(buf, len, sec, k);
    }
    if (hit.value == NULL)
    {
        hit.value = def;
        hit.value_end = def + strlen(def);
    }
    /* como no Windows: no maximo size - 1 unidades e o NUL */
    size_t n = to_utf16(hit.value, (size_t)(hit.value_end - hit.value), result, size - 1);
    n = n < size - 1 ? n : size - 1;
    result[n] = 0;
    free(sec);
    free(k);
    free(def);
    free(path);
    free(buf);
    return (DWORD)n;
}

/* Writes the file as buf with buf[from, to) replaced by the formatted text. */
static BOOL write_spliced(const char *path, const char *buf, size_t len, const char *from, const char *to,
                          const char *format, ...)
{
    FILE *f = fopen(path, "wb");
    va_list args;
    if (f == NULL)
    {
        return 0;
    }
    va_start(args, format);
    BOOL ok = fwrite(buf, 1, (size_t)(from - buf), f) == (size_t)(from - buf);
    ok = ok && vfprintf(f, format, args) >= 0;
    ok = ok && fwrite(to, 1, (size_t)(buf + len - to), f) == (size_t)(buf + len - to);
    va_end(args);
    return fclose(f) == 0 && ok;
}

BOOL WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file_name)
{
    char *sec = to_utf8(section, 0), *k = to_utf8(key, 0), *val = to_utf8(value, 0), *path = to_utf8(file_name, 1);
    size_t len = 0;
    char *buf = read_file(fopen(path, "rb"), &len);
    BOOL ok = 0;
    if (buf == NULL && errno == ENOENT)
    {
        buf = strdup("");       /* arquivo novo */
    }
    if (buf != NULL)
    {
        struct ini_hit hit = ini_find(buf, len, sec, k);
        /* linhas novas seguem o arquivo: CRLF se ele ja usa, ou se ainda nao existe */
        const char *eol = len == 0 || memmem(buf, len, "\r\n", 2) ? "\r\n" : "\n";
        const char *at = hit.section_end ? hit.section_end : buf + len;
        const char *lead = at > buf && at[-1] != '\n' ? eol : "";
        if (hit.value != NULL)
        {
            ok = write_spliced(path, buf, len, hit.value, hit.value_end, "%s", val);
        }
        else if (hit.section_end != NULL)
        {
            ok = write_spliced(path, buf, len, at, at, "%s%s=%s%s", lead, k, val, eol);
        }
        else
        {
            ok = write_spliced(path, buf, len, at, at, "%s[%s]%s%s=%s%s", lead, sec, eol, k, val, eol);
        }
    }
    free(sec);
    free(k);
    free(val);
    free(path);
    free(buf);
    return ok;
}

/* ---------- arquivos ---------- */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_SAME_DEVICE 17

/* The caller always asks for MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH. */
BOOL MoveFileExW(const WCHAR *existing_file_name, const WCHAR *new_file_name, DWORD flags)
{
    char *from = to_utf8(existing_file_name, 1), *to = to_utf8(new_file_name, 1);
    int failed = rename(from, to) != 0;
    int e = errno;
    (void)flags;
    if (!failed)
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
    free(from);
    free(to);
    if (failed)
    {
        errno = e == ENOENT ? ERROR_FILE_NOT_FOUND : e == ENOTDIR ? ERROR_PATH_NOT_FOUND
            : e == EXDEV ? ERROR_NOT_SAME_DEVICE : ERROR_ACCESS_DENIED;
    }
    return !failed;
}

/* ---------- processos ---------- */

/* The handle is the pid; NULL when there is no such process. */
HANDLE OpenProcess(DWORD desired_access, BOOL inherit_handle, DWORD process_id)
{
    char proc[32];
    (void)desired_access;
    (void)inherit_handle;
    snprintf(proc, sizeof proc, "/proc/%u", process_id);
    return access(proc, F_OK) == 0 ? (HANDLE)(uintptr_t)process_id : NULL;
}

BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *exe_name, DWORD *size)
{
    char link[32], path[PATH_MAX];
    (void)flags;
    snprintf(link, sizeof link, "/proc/%u/exe", (unsigned)(uintptr_t)process);
    ssize_t n = readlink(link, path, sizeof path);
    if (n < 0)
    {
        return 0;
    }
    size_t units = to_utf16(path, (size_t)n, exe_name, *size);
    if (units >= *size)
    {
        return 0;       /* nao cabe com o NUL */
    }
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

/* Both structures only as far as the fields read here; the caller always picks WTD_CHOICE_FILE. */
typedef struct
{
    DWORD cbStruct;
    const WCHAR *pcwszFilePath;
} WINTRUST_FILE_INFO;

typedef struct
{
    DWORD cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    DWORD dwUIChoice;
    DWORD fdwRevocationChecks;
    DWORD dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define CERT_E_UNTRUSTEDROOT ((int32_t)0x800B0109)
#define TRUST_E_FAIL ((int32_t)0x800B010B)
#define TRUST_E_BAD_DIGEST ((int32_t)0x80096010)

/*
 * Runs osslsigncode verify on the file, trusting only root.crt beside this library and checking
 * no revocation, and maps what it prints (stdout and stderr together) to the HRESULT.
 */
int32_t WinVerifyTrust(HANDLE hwnd, const void *action, WINTRUST_DATA *data)
{
    Dl_info self;
    char root[PATH_MAX + sizeof "root.crt"];
    pid_t pid;
    size_t len = 0;
    posix_spawn_file_actions_t actions;
    (void)hwnd;
    (void)action;
    if (dladdr((void *)&WinVerifyTrust, &self) == 0 || realpath(self.dli_fname, root) == NULL)
    {
        return TRUST_E_FAIL;
    }
    strcpy(strrchr(root, '/') + 1, "root.crt");
    char *file = to_utf8(data->pFile->pcwszFilePath, 1);
    char *argv[] = { "osslsigncode", "verify", "-ignore-cdp", "-CAfile", root, "-in", file, NULL };
    FILE *out = tmpfile();
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, fileno(out), 1);
    posix_spawn_file_actions_adddup2(&actions, fileno(out), 2);
    if (posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, environ) == 0)
    {
        while (waitpid(pid, NULL, 0) < 0 && errno == EINTR)
        {
        }
    }
    posix_spawn_file_actions_destroy(&actions);
    free(file);
    char *text = read_file(out, &len);
    int32_t result =
        text == NULL ? TRUST_E_FAIL :
        strstr(text, "\nSucceeded") ? 0 :
        strstr(text, "No signature found") ? TRUST_E_NOSIGNATURE :
        strstr(text, "MISMATCH") ? TRUST_E_BAD_DIGEST :
        strstr(text, "Verify error: self-signed") || strstr(text, "unable to get local issuer") ? CERT_E_UNTRUSTEDROOT :
        TRUST_E_FAIL;
    free(text);
    return result;
}
