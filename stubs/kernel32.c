/* Stand-in for the part of Windows' kernel32.dll that MT5AlgoControl calls, built as libkernel32.dll.so:
 * a process handle holds a Linux process id, and the process's image name is where /proc/<pid>/exe points. */
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <unistd.h>
#include "winstub.h"

typedef struct
{
    uint32_t pid;
} process_handle;

void *OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM))
        return NULL;
    process_handle *h = malloc(sizeof *h);
    h->pid = pid;
    return h;
}

int CloseHandle(void *h)
{
    free(h);
    return h != NULL;
}

/* *size goes in as the buffer's capacity in units and comes back as the length written, without the NUL. */
int QueryFullProcessImageName(void *h, uint32_t flags, uint16_t *name, uint32_t *size)
{
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/%u/exe", ((process_handle *)h)->pid);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0 || *size == 0)
        return 0;
    path[n] = 0;
    size_t len = to_utf16(path, name, *size);
    if (len >= *size)
        return 0;
    *size = (uint32_t)len;
    return 1;
}
