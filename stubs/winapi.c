/*
 * Stand-in for the Windows host calls of the classification engine, built where the OS is not
 * Windows and mapped to the DllImport names (advapi32, mpr, netapi32, kernel32) by the <dllmap>
 * entries of SysazoDDC.exe.config.
 *  - LogonUser: plain sign-in stand-in; accepts and hands back the current user's token (its uid).
 *  - WNetAddConnection2/3, WNetCancelConnection2: the share \\server\share is the local folder
 *    /server/share; connecting answers 0 when it exists, ERROR_BAD_NET_NAME when not, and links
 *    /?/UNC to / so that the long-path form \\?\UNC\server\share resolves too.
 *  - NetShareEnum (level 2): the folders under /server as the server's shares. NetSessionEnum,
 *    NetFileEnum, NetFileClose: the stand-in server has no sessions and no open files.
 *  - CreateFileW/ReadFile/WriteFile/CloseHandle/DeleteFileW on "path:stream": the NTFS alternate
 *    data stream "stream" of a file is kept as its extended attribute user.stream.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>

typedef uint16_t wchar;

#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_LEVEL 124
#define NERR_FileIdNotFound 2314
#define GENERIC_WRITE 0x40000000u

typedef struct {
    int dwScope, dwType, dwDisplayType, dwUsage;
    wchar *LocalName, *RemoteName, *Comment, *Provider;
} NETRESOURCE;

typedef struct {
    wchar *NetName;
    int ShareType;
    wchar *Remark;
    int Permissions, MaxUsers, CurrentUsers;
    wchar *Path, *Password;
} SHARE_INFO_2;

typedef struct {
    char *path, *attr, *data;
    size_t len, pos;
    int write;
} STREAM;

/* UTF-16 to UTF-8, with the Windows separators turned into '/'. */
static char *to_path(const wchar *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 into UTF-16 at dst; returns the next free place. */
static wchar *put_wide(wchar *dst, const char *text)
{
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *dst++ = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
        *dst++ = (wchar)c;
    }
    *dst++ = 0;
    return dst;
}

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

static int connect_share(const NETRESOURCE *resource)
{
    char *path = to_path(resource->RemoteName);
    struct stat st;
    int found = stat(path, &st) == 0 && S_ISDIR(st.st_mode);
    free(path);
    if (!found) return ERROR_BAD_NET_NAME;
    mkdir("/?", 0755);
    symlink("/", "/?/UNC");
    return 0;
}

int WNetAddConnection2(const NETRESOURCE *resource, const wchar *password, const wchar *user, int flags)
{
    return connect_share(resource);
}

int WNetAddConnection3(void *owner, const NETRESOURCE *resource, const wchar *password, const wchar *user, int flags)
{
    return connect_share(resource);
}

int WNetCancelConnection2(const wchar *name, unsigned flags, int force)
{
    return 0;
}

int NetShareEnum(const wchar *server, int level, void **buffer, int maxlen, int *read, int *total, int *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    if (level != 2) return ERROR_INVALID_LEVEL;
    char *name = to_path(server), *host = name;
    while (*host == '/') host++;
    char root[4096];
    snprintf(root, sizeof root, "/%s", host);
    free(name);
    DIR *dir = opendir(root);
    if (!dir) return ERROR_BAD_NETPATH;
    /* One pass over the folder: names taken, then sized, so a share made meanwhile can't overrun the buffer. */
    char **names = NULL;
    int count = 0;
    size_t chars = 0;
    struct dirent *entry;
    while ((entry = readdir(dir))) {
        if (entry->d_name[0] == '.' && (!entry->d_name[1] || (entry->d_name[1] == '.' && !entry->d_name[2]))) continue;
        if (entry->d_type != DT_DIR) continue;
        names = realloc(names, (count + 1) * sizeof(char *));
        names[count++] = strdup(entry->d_name);
        chars += 2 * strlen(entry->d_name) + strlen(root) + 5;
    }
    closedir(dir);
    SHARE_INFO_2 *shares = calloc(1, count * sizeof(SHARE_INFO_2) + chars * sizeof(wchar));
    wchar *text = (wchar *)(shares + count);
    int i;
    for (i = 0; i < count; i++) {
        char path[8192];
        snprintf(path, sizeof path, "%s/%s", root, names[i]);
        shares[i].NetName = text;
        text = put_wide(text, names[i]);
        shares[i].Remark = text;
        text = put_wide(text, "");
        shares[i].Path = text;
        text = put_wide(text, path);
        shares[i].MaxUsers = -1;
        free(names[i]);
    }
    free(names);
    *buffer = shares;
    *read = *total = i;
    return 0;
}

int NetSessionEnum(const wchar *server, const wchar *client, const wchar *user, int level, void **buffer, int maxlen, int *read, int *total, int *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    return 0;
}

int NetFileEnum(const wchar *server, const wchar *basepath, const wchar *user, int level, void **buffer, int maxlen, int *read, int *total, void *resume)
{
    *buffer = NULL;
    *read = *total = 0;
    return 0;
}

int NetFileClose(const wchar *server, int id)
{
    return NERR_FileIdNotFound;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* Splits "path:stream" into the file's path and the attribute name user.stream; 0 when there is no stream. */
static int split_stream(const wchar *name, char **path, char **attr)
{
    *path = to_path(name);
    char *slash = strrchr(*path, '/');
    char *colon = strrchr(slash ? slash : *path, ':');
    if (!colon) return 0;
    *colon = 0;
    *attr = malloc(strlen(colon + 1) + 6);
    strcpy(*attr, "user.");
    strcat(*attr, colon + 1);
    return 1;
}

void *CreateFileW(const wchar *name, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, void *template_file)
{
    STREAM *stream = calloc(1, sizeof(STREAM));
    struct stat st;
    if (!split_stream(name, &stream->path, &stream->attr) || stat(stream->path, &st) != 0) goto fail;
    stream->write = (access & GENERIC_WRITE) != 0;
    if (!stream->write) {
        ssize_t size = getxattr(stream->path, stream->attr, NULL, 0);
        if (size < 0) goto fail;
        stream->data = malloc(size + 1);
        size = getxattr(stream->path, stream->attr, stream->data, size);
        if (size < 0) goto fail;
        stream->len = size;
    }
    return stream;
fail:
    free(stream->path);
    free(stream->attr);
    free(stream->data);
    free(stream);
    return (void *)(intptr_t)-1;
}

int ReadFile(STREAM *stream, uint8_t *buffer, uint32_t count, uint32_t *read, void *overlapped)
{
    size_t n = stream->len - stream->pos < count ? stream->len - stream->pos : count;
    memcpy(buffer, stream->data + stream->pos, n);
    stream->pos += n;
    *read = (uint32_t)n;
    return 1;
}

int WriteFile(STREAM *stream, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    stream->data = realloc(stream->data, stream->len + count + 1);
    memcpy(stream->data + stream->len, buffer, count);
    stream->len += count;
    *written = count;
    return 1;
}

int CloseHandle(STREAM *stream)
{
    int ok = !stream->write || setxattr(stream->path, stream->attr, stream->data ? stream->data : "", stream->len, 0) == 0;
    free(stream->path);
    free(stream->attr);
    free(stream->data);
    free(stream);
    return ok;
}

int DeleteFileW(const wchar *name)
{
    char *path, *attr = NULL;
    int ok = split_stream(name, &path, &attr) ? removexattr(path, attr) == 0 : unlink(path) == 0;
    free(path);
    free(attr);
    return ok;
}
