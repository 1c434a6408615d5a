/* Stand-in for the two kernel32.dll calls of ElleTix.LocalPathPolicy on Linux, loaded into the mono
   process with LD_PRELOAD: CreateFileW opens a path without following a final symbolic link, and
   GetFileInformationByHandleEx(FileAttributeTagInfo) reports a symbolic link as a reparse point. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <sys/stat.h>
#include "utf16.h"

#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu
#define FileAttributeTagInfo 9

typedef struct { uint32_t Attributes, ReparseTag; } AttributeTagInfo;

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template;
    char *name = path ? utf8(path) : NULL;
    if (!name) return -1;
    int fd = open(name, O_PATH | O_NOFOLLOW);
    free(name);
    return fd;
}

int GetFileInformationByHandleEx(intptr_t file, int infoClass, AttributeTagInfo *info, uint32_t size) {
    struct stat st;
    if (infoClass != FileAttributeTagInfo || size < sizeof *info || fstat((int)file, &st) != 0) return 0;
    info->Attributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    info->ReparseTag = 0;
    if (S_ISLNK(st.st_mode)) { info->Attributes |= FILE_ATTRIBUTE_REPARSE_POINT; info->ReparseTag = IO_REPARSE_TAG_SYMLINK; }
    return 1;
}
