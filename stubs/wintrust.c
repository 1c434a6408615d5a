/* Stand-in for Windows' wintrust.dll on Linux: WinVerifyTrust as MicrosoftSignature calls it.
   The Authenticode check itself is Debian's osslsigncode (digest and chain to the roots); the
   machine's trusted root store is the PEM file named by WINTRUST_CAFILE, and nothing is trusted
   when it is unset. */
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>
#include <fcntl.h>
#include "utf16.h"

typedef struct { uint32_t Size; const uint16_t *Path; void *File, *Subject; } FileInfo;
typedef struct { uint32_t Size; void *Policy, *Sip; uint32_t UI, Revocation, Union; FileInfo *File; uint32_t StateAction; void *State, *Url; uint32_t Flags, Context; } TrustData;

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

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
