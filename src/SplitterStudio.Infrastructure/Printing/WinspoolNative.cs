using System.Runtime.InteropServices;

namespace SplitterStudio.Infrastructure.Printing;

/// <summary>
/// P/Invoke declarations of the Windows print spooler (winspool.drv) that GdiPrintService uses
/// to follow its jobs.
/// </summary>
internal static class WinspoolNative
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Level 1 fills pJob with JOB_INFO_1 records, one after another, followed by the strings they
    /// point to. Called with too small a buffer it returns false and sets bytesNeeded.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumJobs(
        IntPtr hPrinter,
        int firstJob,
        int numberOfJobs,
        int level,
        IntPtr pJob,
        int bufferSize,
        out int bytesNeeded,
        out int returned);

    /// <summary>JOB_INFO_1W, laid out as Windows lays it out.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct JOB_INFO_1
    {
        public int JobId;
        public string pPrinterName;
        public string pMachineName;
        public string pUserName;
        public string pDocument;
        public string pDatatype;
        public string pStatus;
        /// <summary>JOB_STATUS_* bit field.</summary>
        public int Status;
        public int Priority;
        public int Position;
        public int TotalPages;
        public int PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }
}
