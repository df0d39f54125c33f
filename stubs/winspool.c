/*
 * Stand-in for the Windows print spooler (winspool.Drv) and the ticket printer behind it,
 * for running TicketPrinterUtil under Mono where there is no spooler. It holds only the
 * functions that RawPrinterHelper declares. Each printer is a file named after it in the
 * folder that WINSPOOL_DIR names (the current folder when unset); the raw bytes sent to
 * the printer are appended to that file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int OpenPrinterA(const char *name, FILE **printer, int64_t defaults)
{
    const char *dir = getenv("WINSPOOL_DIR");
    char path[4096];

    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name ? name : "");
    *printer = fopen(path, "ab");
    return *printer != NULL;
}

int ClosePrinter(FILE *printer)
{
    return printer != NULL && fclose(printer) == 0;
}

int StartDocPrinterA(FILE *printer, int32_t level, void *docInfo)
{
    return printer != NULL;
}

int EndDocPrinter(FILE *printer)
{
    return printer != NULL && fflush(printer) == 0;
}

int StartPagePrinter(FILE *printer)
{
    return printer != NULL;
}

int EndPagePrinter(FILE *printer)
{
    return printer != NULL;
}

int WritePrinter(FILE *printer, const void *bytes, int32_t count, int32_t *written)
{
    *written = (int32_t)fwrite(bytes, 1, (size_t)count, printer);
    return *written == count;
}
