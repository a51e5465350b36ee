/* Stand-in for the Windows print spooler's winspool.drv, built to libwinspool.drv.so beside the exe.
   A printer is a folder spool/<printer name>/ in the working directory, and each file in it, named by
   its job id, is one job. Only the calls the monitor makes are here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define JOB_CONTROL_DELETE 5

typedef struct { char folder[1024]; } Printer;

int OpenPrinterW(const uint16_t *name, Printer **printer, void *defaults) {
    char folder[1024] = "spool/";
    size_t length = strlen(folder);
    struct stat info;
    (void)defaults;
    /* The name arrives as UTF-16; it is written out as UTF-8. */
    for (; name && *name && length + 4 < sizeof folder; name++) {
        uint16_t c = *name;
        if (c < 0x80) folder[length++] = (char)c;
        else if (c < 0x800) { folder[length++] = (char)(0xC0 | c >> 6); folder[length++] = (char)(0x80 | (c & 0x3F)); }
        else { folder[length++] = (char)(0xE0 | c >> 12); folder[length++] = (char)(0x80 | (c >> 6 & 0x3F)); folder[length++] = (char)(0x80 | (c & 0x3F)); }
    }
    folder[length] = 0;
    if (!name || stat(folder, &info) != 0 || !S_ISDIR(info.st_mode)) return 0;
    *printer = malloc(sizeof(Printer));
    strcpy((*printer)->folder, folder);
    return 1;
}

int SetJob(Printer *printer, int jobId, int level, void *job, int command) {
    char path[1100];
    (void)level;
    (void)job;
    if (!printer || command != JOB_CONTROL_DELETE) return 0;
    snprintf(path, sizeof path, "%s/%d", printer->folder, jobId);
    return unlink(path) == 0;
}

int ClosePrinter(Printer *printer) {
    if (!printer) return 0;
    free(printer);
    return 1;
}
