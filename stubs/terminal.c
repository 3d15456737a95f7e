/* Plain stand-in for the MT5 terminal: `terminal TITLE [DATA_FOLDER]` opens one window of class
 * MetaQuotes::MetaTrader::5.00 with that title (see winstub.h) and keeps its settings in
 * <DATA_FOLDER>/config/common.ini, UTF-16LE with a BOM, creating it when missing. The data folder defaults
 * to the executable's own folder, as in a portable install. The "Algo Trading" WM_COMMAND flips
 * [Experts] Enabled between 0 and 1 in that file. It runs until it is ended, and its window goes with it. */
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include "winstub.h"

#define WM_COMMAND 0x0111
#define ALGO_TRADING 32851

static char window_file[4096], fifo_file[4200];

static void close_window(int sig)
{
    unlink(window_file);
    unlink(fifo_file);
    _exit(0);
}

static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p != '/')
            continue;
        *p = 0;
        mkdir(path, 0755);
        *p = '/';
    }
    mkdir(path, 0755);
}

/* Writes through a temporary file and a rename, so a reader never sees the file half written. */
static void write_file(const char *path, const char *data, size_t len)
{
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "wb");
    if (!f)
        return;
    fwrite(data, 1, len, f);
    fclose(f);
    rename(tmp, path);
}

static void write_ini(const char *path, const char *text)
{
    size_t len;
    char *wide = convert("UTF-16LE", "UTF-8", text, strlen(text), &len);
    char *data = malloc(len + 2);
    memcpy(data, "\xFF\xFE", 2);
    memcpy(data + 2, wide, len);
    write_file(path, data, len + 2);
    free(data);
    free(wide);
}

static char *read_ini(const char *path)
{
    static char raw[65536];
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    size_t n = fread(raw, 1, sizeof raw, f);
    fclose(f);
    size_t skip = n >= 2 && memcmp(raw, "\xFF\xFE", 2) == 0 ? 2 : 0, len;
    return convert("UTF-8", "UTF-16LE", raw + skip, n - skip, &len);
}

static void flip_enabled(const char *ini)
{
    char *text = read_ini(ini);
    if (!text)
        return;
    int in_experts = 0;
    for (char *line = text; *line; line += strspn(line, "\r\n"))
    {
        char *p = line + strspn(line, " \t"), *end = line + strcspn(line, "\r\n");
        char *eq = memchr(p, '=', (size_t)(end - p));
        line = end;
        if (*p == '[')
            in_experts = strncasecmp(p, "[Experts]", 9) == 0;
        else if (in_experts && eq && strncasecmp(p, "Enabled", 7) == 0 && p + 7 + strspn(p + 7, " \t") == eq)
        {
            char *value = eq + 1 + strspn(eq + 1, " \t");
            int on = *value == '1' && value + 1 + strspn(value + 1, " \t") == end;
            size_t size = strlen(text) + 2;
            char *flipped = malloc(size);
            snprintf(flipped, size, "%.*s%s%s", (int)(value - text), text, on ? "0" : "1", end);
            write_ini(ini, flipped);
            free(flipped);
            break;
        }
    }
    free(text);
}

int main(int argc, char **argv)
{
    if (argc < 2)
    {
        fprintf(stderr, "usage: terminal TITLE [DATA_FOLDER]\n");
        return 2;
    }
    char data[4096] = "", ini[4200];
    if (argc > 2)
        snprintf(data, sizeof data, "%s", argv[2]);
    else if (readlink("/proc/self/exe", data, sizeof data - 1) > 0)
        *strrchr(data, '/') = 0;
    snprintf(ini, sizeof ini, "%s/config", data);
    make_dirs(ini);
    strcat(ini, "/common.ini");
    if (access(ini, F_OK) != 0)
    {
        char text[256];
        snprintf(text, sizeof text, "[Common]\r\nLogin=%.*s\r\n[Experts]\r\nEnabled=0\r\n",
            (int)strspn(argv[1], "0123456789"), argv[1]);
        write_ini(ini, text);
    }

    snprintf(window_file, sizeof window_file, "%s", windows_dir());
    make_dirs(window_file);
    snprintf(window_file, sizeof window_file, "%s/%d", windows_dir(), (int)getpid());
    snprintf(fifo_file, sizeof fifo_file, "%s.msg", window_file);
    signal(SIGTERM, close_window);
    signal(SIGINT, close_window);
    signal(SIGHUP, close_window);
    mkfifo(fifo_file, 0600);
    /* Opened for writing too, so reads wait for the next message instead of ending when a poster closes. */
    int fd = open(fifo_file, O_RDWR);
    char window[4400];
    int len = snprintf(window, sizeof window, "%d\nMetaQuotes::MetaTrader::5.00\n%s\n", (int)getpid(), argv[1]);
    write_file(window_file, window, (size_t)len);

    intptr_t record[3];
    while (read(fd, record, sizeof record) == (ssize_t)sizeof record)
    {
        if (record[0] == WM_COMMAND && record[1] == ALGO_TRADING)
            flip_enabled(ini);
    }
    close_window(0);
    return 0;
}
