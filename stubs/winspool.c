/* Stand-in for winspool.drv, the Windows spooler API, on this machine's CUPS: the three
   functions MainForm imports. A handle is the queue's name; SetPrinter's only command is
   3, PRINTER_CONTROL_PURGE, which cancels every job of that queue. */
#include <cups/cups.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_PRINTER_NAME 1801

int OpenPrinter(const uint16_t *name, char **handle, void *defaults) {
    size_t length = 0;
    while (name[length]) length++;
    size_t in = length * 2, out = length * 4;
    char *from = (char *)name, *utf8 = calloc(out + 1, 1), *to = utf8;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &from, &in, &to, &out);
    iconv_close(cd);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, utf8, NULL);
    if (dest == NULL) {
        free(utf8);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = utf8;
    return 1;
}

int SetPrinter(char *handle, uint32_t level, void *printer, uint32_t command) {
    if (command != 3) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!cupsCancelJob(handle, CUPS_JOBID_ALL)) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    return 1;
}

int ClosePrinter(char *handle) {
    free(handle);
    return 1;
}
