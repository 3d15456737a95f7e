/* Stand-in for the part of Windows' user32.dll that MT5AlgoControl calls, built as libuser32.dll.so.
 * Windows are files in the windows folder (see winstub.h); a window exists while its owner process lives,
 * and PostMessage writes the message to the window's FIFO for the owner to handle in its own time. */
#include <errno.h>
#include <dirent.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <unistd.h>
#include "winstub.h"

typedef int (*EnumWindowsProc)(intptr_t hwnd, intptr_t lparam);

/* Reads line n (0: owner pid, 1: class, 2: title) of the window's file; 0 when there is no such window. */
static int window_line(intptr_t hwnd, int n, char *buf, int size)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%ld", windows_dir(), (long)hwnd);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    int ok = 1;
    for (int i = 0; i <= n && ok; i++)
        ok = fgets(buf, size, f) != NULL;
    fclose(f);
    if (ok)
        buf[strcspn(buf, "\n")] = 0;
    return ok;
}

static uint32_t window_owner(intptr_t hwnd)
{
    char line[32];
    if (!window_line(hwnd, 0, line, sizeof line))
        return 0;
    uint32_t pid = (uint32_t)strtoul(line, NULL, 10);
    return pid != 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM) ? pid : 0;
}

static int window_text(intptr_t hwnd, int n, uint16_t *buf, int size)
{
    char text[1024];
    if (size <= 0 || !window_line(hwnd, n, text, sizeof text))
        return 0;
    size_t len = to_utf16(text, buf, (size_t)size);
    return (int)(len < (size_t)size ? len : (size_t)size - 1);
}

int EnumWindows(EnumWindowsProc cb, intptr_t lparam)
{
    DIR *dir = opendir(windows_dir());
    if (!dir)
        return 1;
    int go = 1;
    struct dirent *e;
    while (go && (e = readdir(dir)) != NULL)
    {
        char *end;
        long hwnd = strtol(e->d_name, &end, 10);
        if (end != e->d_name && *end == 0 && window_owner(hwnd) != 0)
            go = cb(hwnd, lparam);
    }
    closedir(dir);
    return go;
}

int GetClassName(intptr_t hwnd, uint16_t *buf, int size) { return window_text(hwnd, 1, buf, size); }

int GetWindowText(intptr_t hwnd, uint16_t *buf, int size) { return window_text(hwnd, 2, buf, size); }

/* Returns the creating thread's id, which for the owner's main thread is its process id on Linux. */
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    uint32_t owner = window_owner(hwnd);
    if (pid)
        *pid = owner;
    return owner;
}

intptr_t PostMessage(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    char path[4096];
    if (window_owner(hwnd) == 0)
        return 0;
    snprintf(path, sizeof path, "%s/%ld.msg", windows_dir(), (long)hwnd);
    int fd = open(path, O_WRONLY | O_NONBLOCK);
    if (fd < 0)
        return 0;
    /* A record is smaller than PIPE_BUF, so it arrives whole even when several processes post at once. */
    intptr_t record[3] = { msg, wparam, lparam };
    ssize_t written = write(fd, record, sizeof record);
    close(fd);
    return written == (ssize_t)sizeof record;
}
