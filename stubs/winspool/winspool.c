/*
 * Stand-in for the Windows print spooler's winspool.drv on Linux: a small library, built by
 * stubs/setup.sh as libwinspool.drv.so, that exports what WinspoolNative declares (OpenPrinterW,
 * ClosePrinter, EnumJobsW) and answers from CUPS's active jobs, laid out as the Windows spooler
 * lays them out.
 */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName;
    WCHAR *pMachineName;
    WCHAR *pUserName;
    WCHAR *pDocument;
    WCHAR *pDatatype;
    WCHAR *pStatus;
    DWORD Status;
    DWORD Priority;
    DWORD Position;
    DWORD TotalPages;
    DWORD PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1W;

/* The handle OpenPrinterW gives out: the CUPS queue's name. */
typedef struct {
    char name[256];
} printer_handle;

/* UTF-16 to UTF-8, for the printer name the caller passes. */
static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; with out NULL it only counts. Returns the code units written, NUL included. */
static size_t to_utf16(const char *in, WCHAR *out)
{
    const unsigned char *s = (const unsigned char *)(in ? in : "");
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR)(0xDC00 + (c & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* CUPS job states as JOB_STATUS_* bits. */
static DWORD status_bits(ipp_jstate_t state)
{
    switch (state) {
    case IPP_JSTATE_HELD: return 0x1;        /* PAUSED */
    case IPP_JSTATE_PROCESSING: return 0x10; /* PRINTING */
    case IPP_JSTATE_STOPPED:
    case IPP_JSTATE_ABORTED: return 0x2;     /* ERROR */
    case IPP_JSTATE_CANCELED: return 0x100;  /* DELETED */
    case IPP_JSTATE_COMPLETED: return 0x1000; /* COMPLETE */
    default: return 0;                       /* pending */
    }
}

BOOL OpenPrinterW(const WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    if (!pPrinterName || !phPrinter) return 0;
    printer_handle *h = calloc(1, sizeof *h);
    to_utf8(pPrinterName, h->name, sizeof h->name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, h->name, NULL);
    if (!dest) {
        free(h);
        *phPrinter = NULL;
        return 0;
    }
    cupsFreeDests(1, dest);
    *phPrinter = h;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    free(hPrinter);
    return hPrinter != NULL;
}

BOOL EnumJobsW(void *hPrinter, DWORD FirstJob, DWORD NoJobs, DWORD Level, unsigned char *pJob, DWORD cbBuf,
               DWORD *pcbNeeded, DWORD *pcReturned)
{
    printer_handle *h = hPrinter;
    if (!h || Level != 1 || !pcbNeeded || !pcReturned) return 0;

    cups_job_t *jobs = NULL;
    int total = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, h->name, 0, CUPS_WHICHJOBS_ACTIVE);
    size_t first = FirstJob, count = 0;
    if (total > 0 && first < (size_t)total) count = (size_t)total - first;
    if (count > NoJobs) count = NoJobs;

    /* The records come first, one after another, then the strings they point to. */
    size_t needed = count * sizeof(JOB_INFO_1W);
    for (size_t i = 0; i < count; i++) {
        cups_job_t *j = &jobs[first + i];
        needed += (to_utf16(j->dest, NULL) + to_utf16("localhost", NULL) + to_utf16(j->user, NULL)
                   + to_utf16(j->title, NULL) + to_utf16(j->format, NULL)) * sizeof(WCHAR);
    }
    *pcbNeeded = (DWORD)needed;
    *pcReturned = 0;
    if (needed > cbBuf || (needed && !pJob)) {
        cupsFreeJobs(total, jobs);
        return 0;
    }

    JOB_INFO_1W *records = (JOB_INFO_1W *)pJob;
    WCHAR *strings = (WCHAR *)(pJob + count * sizeof(JOB_INFO_1W));
    for (size_t i = 0; i < count; i++) {
        cups_job_t *j = &jobs[first + i];
        JOB_INFO_1W *r = &records[i];
        memset(r, 0, sizeof *r);
        r->JobId = (DWORD)j->id;
        r->pPrinterName = strings; strings += to_utf16(j->dest, strings);
        r->pMachineName = strings; strings += to_utf16("localhost", strings);
        r->pUserName = strings; strings += to_utf16(j->user, strings);
        r->pDocument = strings; strings += to_utf16(j->title, strings);
        r->pDatatype = strings; strings += to_utf16(j->format, strings);
        r->Status = status_bits(j->state);
        r->Priority = (DWORD)j->priority;
        r->Position = (DWORD)(first + i + 1);
        struct tm t;
        gmtime_r(&j->creation_time, &t);
        r->Submitted = (SYSTEMTIME){ (uint16_t)(t.tm_year + 1900), (uint16_t)(t.tm_mon + 1), (uint16_t)t.tm_wday,
                                     (uint16_t)t.tm_mday, (uint16_t)t.tm_hour, (uint16_t)t.tm_min,
                                     (uint16_t)t.tm_sec, 0 };
    }
    *pcReturned = (DWORD)count;
    cupsFreeJobs(total, jobs);
    return 1;
}
