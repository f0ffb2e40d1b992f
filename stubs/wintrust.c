/* Stand-in for the Windows wintrust.dll WinVerifyTrust call that InstallerSignature makes; Mono
 * loads it as libwintrust.so. A file without an Authenticode certificate table is reported as
 * unsigned, and a signed one is judged by "osslsigncode verify". */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <errno.h>

#define TRUST_E_NOSIGNATURE ((int)0x800B0100u)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int)0x800B0004u)
#define STATE_ACTION_CLOSE 2

extern char **environ;

/* Both structs mirror the declarations in Launcher.cs field for field. */
typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

/* Mono marshals the path as NUL-terminated UTF-16, while open() wants UTF-8. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (out == NULL)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

static int read_at(FILE *f, long offset, unsigned char *buf, size_t len)
{
    return fseek(f, offset, SEEK_SET) == 0 && fread(buf, 1, len, f) == len;
}

static uint32_t le16(const unsigned char *b) { return b[0] | b[1] << 8; }
static uint32_t le32(const unsigned char *b) { return le16(b) | (uint32_t)le16(b + 2) << 16; }

/* Returns 1 when the file is a PE image whose certificate (security) directory is non-empty. */
static int has_certificate_table(const char *path)
{
    FILE *f = fopen(path, "rb");
    unsigned char b[24];
    int found = 0;
    if (f == NULL)
        return 0;
    if (read_at(f, 0, b, 2) && b[0] == 'M' && b[1] == 'Z' && read_at(f, 0x3C, b, 4)) {
        long pe = le32(b);
        if (read_at(f, pe, b, 24) && b[0] == 'P' && b[1] == 'E' && b[2] == 0 && b[3] == 0) {
            uint32_t opt_size = le16(b + 20);
            long opt = pe + 24;
            if (read_at(f, opt, b, 2)) {
                uint32_t magic = le16(b);
                /* The directories start at 96 in PE32 and at 112 in PE32+, each entry being
                 * 8 bytes, and index 4 is the certificate table. */
                long dirs = magic == 0x10B ? 96 : magic == 0x20B ? 112 : 0;
                if (dirs && opt_size >= dirs + 5 * 8 && read_at(f, opt + dirs - 4, b, 4)
                    && le32(b) > 4 && read_at(f, opt + dirs + 4 * 8, b, 8))
                    found = le32(b + 4) != 0;
            }
        }
    }
    fclose(f);
    return found;
}

/* Runs osslsigncode without a shell, its output discarded, and returns its exit status. */
static int run_osslsigncode(const char *path)
{
    char *argv[] = { "osslsigncode", "verify", "-in", (char *)path, NULL };
    posix_spawn_file_actions_t actions;
    pid_t pid;
    int status, rc;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
    rc = posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    if (rc != 0)
        return -1;
    while ((rc = waitpid(pid, &status, 0)) < 0 && errno == EINTR)
        ;
    if (rc < 0 || !WIFEXITED(status))
        return -1;
    return WEXITSTATUS(status);
}

int WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    (void)hwnd;
    (void)action;
    /* Nothing is kept between the verify and the close call, so closing has nothing to free. */
    if (data->dwStateAction == STATE_ACTION_CLOSE)
        return 0;
    if (data->pFile == NULL || data->pFile->pcwszFilePath == NULL)
        return TRUST_E_NOSIGNATURE;
    char *path = utf16_to_utf8(data->pFile->pcwszFilePath);
    if (path == NULL)
        return TRUST_E_NOSIGNATURE;
    int result = TRUST_E_NOSIGNATURE;
    if (has_certificate_table(path))
        result = run_osslsigncode(path) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
    free(path);
    return result;
}
