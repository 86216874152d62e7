/* Stand-in for kernel32.dll under Mono on Linux: only the three calls of
 * src/Trust.cs, under their plain names. Strings are UTF-16, and the
 * lengths follow the Windows convention: the length written, or size or
 * more when it does not fit, 0 on failure. */
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

/* The .exe Mono was started with: the first argument after the runtime's
 * own - options. */
static int program(char *path) {
    static char cmd[8192];
    int fd = open("/proc/self/cmdline", O_RDONLY);
    if (fd < 0) return 0;
    ssize_t n = read(fd, cmd, sizeof cmd - 1);
    close(fd);
    if (n <= 0) return 0;
    cmd[n] = 0;
    for (char *a = cmd + strlen(cmd) + 1; a < cmd + n; a += strlen(a) + 1)
        if (a[0] != '-') return realpath(a, path) != NULL;
    return 0;
}

static uint32_t put(const char *s, uint16_t *buf, uint32_t size) {
    uint32_t n = 0;
    while (*s) {
        unsigned char c = *s++;
        uint32_t u = c, more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) u = c & (0x3F >> more);
        while (more-- && (*s & 0xC0) == 0x80) u = u << 6 | (*s++ & 0x3F);
        if (u > 0xFFFF) {
            if (n + 1 < size) buf[n] = 0xD800 | (u - 0x10000) >> 10;
            n++;
            u = 0xDC00 | (u & 0x3FF);
        }
        if (n < size) buf[n] = u;
        n++;
    }
    if (n >= size) return n + 1;
    buf[n] = 0;
    return n;
}

/* The running program's image, mapped read-only, so that its PE header can
 * be read. */
void *GetModuleHandle(const uint16_t *name) {
    static void *image;
    char path[PATH_MAX];
    struct stat st;
    if (name) return NULL;
    if (!image && program(path)) {
        int fd = open(path, O_RDONLY);
        if (fd < 0) return NULL;
        if (fstat(fd, &st) == 0) {
            void *m = mmap(NULL, st.st_size, PROT_READ, MAP_PRIVATE, fd, 0);
            if (m != MAP_FAILED) image = m;
        }
        close(fd);
    }
    return image;
}

uint32_t GetModuleFileName(void *module, uint16_t *buf, uint32_t size) {
    char path[PATH_MAX];
    if (module || !program(path)) return 0;
    return put(path, buf, size);
}

/* Mono's file handles are file descriptors. */
uint32_t GetFinalPathNameByHandle(void *handle, uint16_t *buf, uint32_t size, uint32_t flags) {
    char link[64], path[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)(intptr_t)handle);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n <= 0) return 0;
    path[n] = 0;
    return put(path, buf, size);
}
