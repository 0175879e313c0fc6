using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Infrastructure.Printing;

/// <summary>
/// Prints tile files via System.Drawing.Printing (GDI) and tracks job status
/// via the Win32 spooler API (EnumJobs).
/// </summary>
public sealed class GdiPrintService : IPrintService
{
    private readonly IAppLog _log;

    // Last job status observed by QueryStatus per document name. Used to keep
    // reporting a terminal state (Completed/Cancelled/Failed) even after the
    // spooler purges the job record.
    private readonly ConcurrentDictionary<string, int> _lastObservedStatus = new();

    public GdiPrintService(IAppLog log)
    {
        _log = log;
    }

    public IReadOnlyList<PrinterInfo> GetInstalledPrinters()
    {
        try
        {
            // The default printer name is compared case-insensitively. If there is no default, def
            // is null and no entry is flagged.
            var def = GetDefaultPrinter()?.Name;
            return PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Select(n => new PrinterInfo(n, string.Equals(n, def, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception ex)
        {
            _log.Error("Could not enumerate printers", ex);
            return Array.Empty<PrinterInfo>();
        }
    }

    public PrinterInfo? GetDefaultPrinter()
    {
        try
        {
            // A new PrinterSettings is bound to the system default printer. Failure to create it
            // is treated as "no default".
            var settings = new PrinterSettings();
            return new PrinterInfo(settings.PrinterName, IsDefault: true);
        }
        catch (Exception ex)
        {
            _log.Warn($"No default printer available: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Prints one page synchronously. It throws if the tile file is missing or if the page handler
    /// never ran, and the returned handle may carry job id 0.
    /// </summary>
    public PrintJobHandle SubmitTile(string tileFilePath, PrintRequest request)
    {
        if (!File.Exists(tileFilePath))
        {
            throw new FileNotFoundException("The tile file could not be found.", tileFilePath);
        }

        using var doc = new PrintDocument
        {
            DocumentName = request.DocumentName,
            PrinterSettings =
            {
                PrinterName = request.PrinterName
            }
        };

        doc.DefaultPageSettings.Landscape = request.Landscape;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        // Set only inside the page handler, so it stays false if the spooler never asked for a
        // page.
        bool drawn = false;
        doc.PrintPage += (_, e) =>
        {
            // The tile is opened only while the page is being drawn and is released when the
            // handler ends.
            using var image = System.Drawing.Image.FromFile(tileFilePath);
            // For printer graphics the Display unit is hundredths of an inch, which matches the
            // sizes computed below.
            e.Graphics!.PageUnit = System.Drawing.GraphicsUnit.Display;
            e.Graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // Scale the tile to the requested size in hundredths of an inch.
            // Fall back to native pixel size if no inches were specified.
            float widthHundredths = (float)(request.WidthInches * 100m);
            // The conversion goes through decimal so whole hundredths stay exact; for example, 8.5
            // inches becomes 850.
            float heightHundredths = (float)(request.HeightInches * 100m);
            // Native size example: 3000 px at 300 dpi gives 3000 * 100 / 300 = 1000, which is 10
            // inches.
            if (request.WidthInches <= 0 || request.HeightInches <= 0)
            {
                widthHundredths = image.Width * 100f / image.HorizontalResolution;
                heightHundredths = image.Height * 100f / image.VerticalResolution;
            }

            e.Graphics.DrawImage(image, 0f, 0f, widthHundredths, heightHundredths);
            drawn = true;
            // Each submission is always exactly one page.
            e.HasMorePages = false;
        };

        _log.Info($"Submitting print job '{request.DocumentName}' to '{request.PrinterName}'");
        doc.Print();

        if (!drawn)
        {
            throw new InvalidOperationException(
                $"Windows did not process the print job for '{request.DocumentName}'. " +
                "Check that the printer is online and not paused.");
        }

        // The lookup runs right after Print returns. If the job is not listed at that moment, the
        // handle falls back to id 0 and is matched by name only.
        return FindJobByDocumentName(request.PrinterName, request.DocumentName);
    }

    public PrintJobStatus QueryStatus(PrintJobHandle handle)
    {
        // A job matches on either id or exact document name, so handles with id 0 can still find
        // their job.
        foreach (var job in EnumerateJobs(handle.PrinterName))
        {
            if (job.JobId == handle.JobId ||
                string.Equals(job.pDocument, handle.DocumentName, StringComparison.Ordinal))
            {
                // These flags are remembered so that a poll after the spooler purges the record
                // can still report a terminal state.
                _lastObservedStatus[handle.DocumentName] = job.Status;
                return MapFlags(job.Status);
            }
        }

        // The job record is gone; the spooler has finished with it. Reconstitute a
        // terminal state from the last flags we observed rather than reverting to
        // Unknown - callers poll QueryStatus and must be able to see a final state.
        if (_lastObservedStatus.TryGetValue(handle.DocumentName, out var lastFlags))
        {
            // JOB_STATUS_DELETED / JOB_STATUS_DELETING
            if ((lastFlags & 0x100) != 0 ||
                (lastFlags & 0x4) != 0)
            {
                return PrintJobStatus.Cancelled;
            }

            // ERROR | OFFLINE | PAPEROUT | BLOCKED_DEVQ | USER_INTERVENTION means it failed;
            // otherwise assume it printed.
            return (lastFlags & 0x662) != 0
                ? PrintJobStatus.Failed
                : PrintJobStatus.Completed;
        }

        // No prior observation - we never saw this job, so honestly report Unknown.
        return PrintJobStatus.Unknown;
    }

    /// <summary>
    /// Maps the Win32 JOB_STATUS_* bit field to a single convenient state.
    /// Error-class states win first, then deleting, then the normal progression.
    /// </summary>
    private static PrintJobStatus MapFlags(int status)
    {
        // Problem states take priority - a job carrying these bits has failed
        // regardless of whatever else is flagged.
        if ((status & 0x402) != 0) return PrintJobStatus.Failed;   // ERROR | USER_INTERVENTION
        if ((status & 0x240) != 0) return PrintJobStatus.Failed;   // PAPEROUT | BLOCKED_DEVQ
        if ((status & 0x20) != 0) return PrintJobStatus.Failed;    // OFFLINE

        // Deleting/deleted next.
        if ((status & 0x104) != 0) return PrintJobStatus.Cancelled;

        // Ordinary progression.
        if ((status & 0x10) != 0) return PrintJobStatus.Printing;  // PRINTING
        if ((status & 0x8) != 0) return PrintJobStatus.Spooling;   // SPOOLING
        if ((status & 0x3080) != 0) return PrintJobStatus.Completed; // PRINTED | COMPLETE | RETAINED

        return PrintJobStatus.Submitted;
    }

    /// <summary>
    /// Resolves a spooler job id for a just-submitted print, by scanning the
    /// printer's queue for the document we just sent. Falls back to 0 (document
    /// name only) if the queue momentarily shows nothing.
    /// </summary>
    internal PrintJobHandle FindJobByDocumentName(string printerName, string documentName)
    {
        // The first job whose exact name matches wins. If several queued jobs share a name,
        // whichever the spooler lists first is returned.
        foreach (var job in EnumerateJobs(printerName))
        {
            if (string.Equals(job.pDocument, documentName, StringComparison.Ordinal))
            {
                return new PrintJobHandle(job.JobId, printerName, documentName);
            }
        }

        return new PrintJobHandle(0, printerName, documentName);
    }

    private static List<WinspoolNative.JOB_INFO_1> EnumerateJobs(string printerName)
    {
        var results = new List<WinspoolNative.JOB_INFO_1>();

        // A printer that cannot be opened yields an empty list, so QueryStatus falls back to the
        // last observed flags.
        if (!WinspoolNative.OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
        {
            return results;
        }

        try
        {
            // This first call passes no buffer and only asks for the required size, covering at
            // most 128 jobs from the start of the queue.
            WinspoolNative.EnumJobs(
                hPrinter,
                firstJob: 0,
                numberOfJobs: 128,
                level: 1,
                pJob: IntPtr.Zero,
                bufferSize: 0,
                bytesNeeded: out var bytesNeeded,
                returned: out _);

            // Zero means either an empty queue or a failed call; both give an empty list.
            if (bytesNeeded <= 0)
            {
                return results;
            }

            var buffer = Marshal.AllocHGlobal(bytesNeeded);
            try
            {
                if (!WinspoolNative.EnumJobs(hPrinter, 0, 128, 1, buffer, bytesNeeded, out _, out var returned))
                {
                    return results;
                }

                // Level 1 returns the records inline, one after another.
                for (var i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<WinspoolNative.JOB_INFO_1>(
                        buffer + i * Marshal.SizeOf<WinspoolNative.JOB_INFO_1>());
                    results.Add(info);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            // The printer handle is closed on every path, including the early returns above.
            WinspoolNative.ClosePrinter(hPrinter);
        }

        return results;
    }
}
