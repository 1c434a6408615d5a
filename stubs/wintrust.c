/* Stand-in for Windows' wintrust.dll on Linux: WinVerifyTrust as MicrosoftSignature calls it.
   The Authenticode check itself is Debian's osslsigncode (digest and chain to the roots); the
   machine's trusted root store is the PEM file named by WINTRUST_CAFILE, and nothing is trusted
   when it is unset. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include <fcntl.h>

typedef struct { uint32_t Size; const uint16_t *Path; void *File, *Subject; } FileInfo;
typedef struct { uint32_t Size; void *Policy, *Sip; uint32_t UI, Revocation, Union; FileInfo *File; uint32_t StateAction; void *State, *Url; uint32_t Flags, Context; } TrustData;

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

static char *utf8(const uint16_t *s) {
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int32_t WinVerifyTrust(void *window, void *action, TrustData *data) {
    (void)window; (void)action;
    if (data->StateAction == 2) return 0;
    const char *roots = getenv("WINTRUST_CAFILE");
    if (!roots || !*roots || !data->File || !data->File->Path) return TRUST_E_SUBJECT_NOT_TRUSTED;
    char *path = utf8(data->File->Path);
    if (!path) return TRUST_E_SUBJECT_NOT_TRUSTED;
    int status = -1;
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_WRONLY);
        dup2(null, 1); dup2(null, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-CAfile", roots, "-in", path, (char *)NULL);
        _exit(127);
    }
    if (pid > 0) while (waitpid(pid, &status, 0) < 0) {}
    free(path);
    return pid > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_NOSIGNATURE;
}
