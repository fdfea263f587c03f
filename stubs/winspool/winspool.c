/*
 * STAND-IN for the Windows print spooler (winspool.drv) and the printers behind it, for running
 * SolsaRex.Service on Linux. It is not the Windows spooler: it exports only the calls that
 * RawPrinterTransport and WindowsPrinterLookup import, with their Windows signatures.
 *
 * The folder named by SOLSAREX_SPOOL_DIR holds one subfolder per installed printer, named as the
 * printer, with the printer's port name in a file "port" inside. Each RAW document becomes a new
 * file "<time>-<pid>-<n>.prn" in its printer's folder, holding exactly the bytes written; it is
 * written as "<...>.tmp" and gets its name at EndDocPrinter, once the document is whole. An
 * unknown printer name fails as Windows does, with ERROR_INVALID_PRINTER_NAME (1801), and the
 * error code is left in errno, which .NET reads as the last Win32 error.
 *
 * Build: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_SPL_NO_STARTDOC 3004

typedef struct {
    WCHAR *pDocName;
    WCHAR *pOutputFile;
    WCHAR *pDatatype;
} DOC_INFO_1W;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment,
        *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct {
    char dir[4096];
    char path[4200]; /* the open document's file, without its ".prn" or ".tmp" */
    int doc; /* file descriptor of the open document, or -1 */
} Printer;

static DWORD next_job;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

static const char *spool_dir(void)
{
    const char *dir = getenv("SOLSAREX_SPOOL_DIR");
    return dir && *dir ? dir : NULL;
}

/* UTF-16 to UTF-8; returns 0 when the text does not fit. */
static int to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        }
        char buf[4];
        int len;
        if (c < 0x80) { buf[0] = (char)c; len = 1; }
        else if (c < 0x800) { buf[0] = (char)(0xC0 | c >> 6); buf[1] = (char)(0x80 | (c & 0x3F)); len = 2; }
        else if (c < 0x10000) { buf[0] = (char)(0xE0 | c >> 12); buf[1] = (char)(0x80 | (c >> 6 & 0x3F)); buf[2] = (char)(0x80 | (c & 0x3F)); len = 3; }
        else { buf[0] = (char)(0xF0 | c >> 18); buf[1] = (char)(0x80 | (c >> 12 & 0x3F)); buf[2] = (char)(0x80 | (c >> 6 & 0x3F)); buf[3] = (char)(0x80 | (c & 0x3F)); len = 4; }
        if (n + len + 1 > size) return 0;
        memcpy(out + n, buf, len);
        n += len;
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 into out (when not NULL); returns the number of WCHARs with the terminator. */
static size_t to_utf16(const char *in, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static int is_printer(const char *root, const char *name, char *dir, size_t size)
{
    struct stat st;
    if (!*name || strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, "..")) return 0;
    if ((size_t)snprintf(dir, size, "%s/%s", root, name) >= size) return 0;
    return stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static void read_port(const char *dir, char *port, size_t size)
{
    char path[4200];
    port[0] = 0;
    snprintf(path, sizeof path, "%s/port", dir);
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (fgets(port, (int)size, f)) port[strcspn(port, "\r\n")] = 0;
    fclose(f);
}

BOOL OpenPrinterW(const WCHAR *pPrinterName, HANDLE *phPrinter, void *pDefault)
{
    (void)pDefault;
    char name[1024];
    char dir[4096];
    const char *root = spool_dir();
    if (!phPrinter) return fail(ERROR_INVALID_PARAMETER);
    *phPrinter = NULL;
    if (!pPrinterName || !root || !to_utf8(pPrinterName, name, sizeof name) || !is_printer(root, name, dir, sizeof dir)) {
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    Printer *printer = calloc(1, sizeof *printer);
    if (!printer) return fail(ERROR_NOT_ENOUGH_MEMORY);
    strcpy(printer->dir, dir);
    printer->doc = -1;
    *phPrinter = printer;
    return 1;
}

DWORD StartDocPrinterW(HANDLE hPrinter, DWORD Level, const DOC_INFO_1W *pDocInfo)
{
    Printer *printer = hPrinter;
    struct timespec now;
    char path[4300];
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (Level != 1) return fail(ERROR_INVALID_LEVEL);
    if (!pDocInfo) return fail(ERROR_INVALID_PARAMETER);
    clock_gettime(CLOCK_REALTIME, &now);
    DWORD job = __atomic_add_fetch(&next_job, 1, __ATOMIC_SEQ_CST);
    snprintf(printer->path, sizeof printer->path, "%s/%lld%09ld-%d-%u", printer->dir, (long long)now.tv_sec, now.tv_nsec, (int)getpid(), job);
    snprintf(path, sizeof path, "%s.tmp", printer->path);
    printer->doc = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
    return printer->doc < 0 ? 0 : job;
}

BOOL StartPagePrinter(HANDLE hPrinter)
{
    Printer *printer = hPrinter;
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    return printer->doc < 0 ? fail(ERROR_SPL_NO_STARTDOC) : 1;
}

BOOL WritePrinter(HANDLE hPrinter, const void *pBuf, DWORD cbBuf, DWORD *pcWritten)
{
    Printer *printer = hPrinter;
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (pcWritten) *pcWritten = 0;
    if (printer->doc < 0) return fail(ERROR_SPL_NO_STARTDOC);
    ssize_t written = write(printer->doc, pBuf, cbBuf);
    if (written < 0) return 0;
    if (pcWritten) *pcWritten = (DWORD)written;
    return 1;
}

BOOL EndPagePrinter(HANDLE hPrinter)
{
    return hPrinter ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL EndDocPrinter(HANDLE hPrinter)
{
    Printer *printer = hPrinter;
    char from[4300], to[4300];
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (printer->doc < 0) return fail(ERROR_SPL_NO_STARTDOC);
    close(printer->doc);
    printer->doc = -1;
    snprintf(from, sizeof from, "%s.tmp", printer->path);
    snprintf(to, sizeof to, "%s.prn", printer->path);
    return rename(from, to) == 0;
}

BOOL ClosePrinter(HANDLE hPrinter)
{
    Printer *printer = hPrinter;
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (printer->doc >= 0) close(printer->doc);
    free(printer);
    return 1;
}

BOOL EnumPrintersW(DWORD Flags, const WCHAR *Name, DWORD Level, unsigned char *pPrinterEnum, DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)Flags;
    (void)Name;
    const char *root = spool_dir();
    char names[256][256];
    char ports[256][256];
    size_t count = 0;
    size_t needed = 0;
    if (!pcbNeeded || !pcReturned) return fail(ERROR_INVALID_PARAMETER);
    *pcbNeeded = 0;
    *pcReturned = 0;
    if (Level != 2) return fail(ERROR_INVALID_LEVEL);

    DIR *dir = root ? opendir(root) : NULL;
    if (dir) {
        struct dirent *entry;
        char path[4096];
        while (count < 256 && (entry = readdir(dir)) != NULL) {
            if (strlen(entry->d_name) >= sizeof names[0] || !is_printer(root, entry->d_name, path, sizeof path)) continue;
            strcpy(names[count], entry->d_name);
            read_port(path, ports[count], sizeof ports[count]);
            needed += sizeof(PRINTER_INFO_2W) + (to_utf16(names[count], NULL) + to_utf16(ports[count], NULL)) * sizeof(WCHAR);
            count++;
        }
        closedir(dir);
    }

    *pcbNeeded = (DWORD)needed;
    if (cbBuf < needed || (count && !pPrinterEnum)) return fail(ERROR_INSUFFICIENT_BUFFER);

    PRINTER_INFO_2W *infos = (PRINTER_INFO_2W *)pPrinterEnum;
    WCHAR *strings = (WCHAR *)(pPrinterEnum + count * sizeof(PRINTER_INFO_2W));
    for (size_t i = 0; i < count; i++) {
        memset(&infos[i], 0, sizeof infos[i]);
        infos[i].pPrinterName = strings;
        strings += to_utf16(names[i], strings);
        infos[i].pPortName = strings;
        strings += to_utf16(ports[i], strings);
    }
    *pcReturned = (DWORD)count;
    return 1;
}
