/*
 * Exercises the print service from the shared container against a PDF print queue: listing
 * printers and the default, printing a tile until a new file appears, and following job status by
 * document name or job id. Helpers run the lp and cancel commands to hold and remove jobs directly
 * in the spooler.
 */
using System.Diagnostics;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Tests;

/// <summary>
/// Runs against the stand-in printer (CUPS' PDF queue) and spooler that stubs/setup.sh sets up.
/// </summary>
public class PrintingTests
{
    /// <summary>
    /// Each printed job is expected to add a file here, so the tests compare file counts before and
    /// after.
    /// </summary>
    private static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    [Fact]
    public void PrintersListTheInstalledQueuesAndTheDefault()
    {
        var printers = TestSupport.Get<IPrintService>();

        Assert.Contains(new PrinterInfo("PDF", true), printers.GetInstalledPrinters());
        Assert.Equal("PDF", printers.GetDefaultPrinter()?.Name);
    }

    [Fact]
    public void SubmittingATilePrintsIt()
    {
        var tile = TestSupport.MakePng(TestSupport.NewFolder(), 300, 200, new double[] { 0, 90, 200 }, dpi: 100);
        var before = Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder).Length : 0;

        TestSupport.Get<IPrintService>().SubmitTile(tile, new PrintRequest("PDF", $"tile {Guid.NewGuid()}", true, 1, 3m, 2m));

        var clock = Stopwatch.StartNew();
        // Printing completes outside the call, so the loop polls every 200 ms for up to 30 s until
        // the file count rises.
        while ((Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder).Length : 0) <= before && clock.Elapsed.TotalSeconds < 30)
        {
            Thread.Sleep(200);
        }
        Assert.True(Directory.GetFiles(PdfFolder).Length > before);
    }

    [Fact]
    public void StatusFollowsTheSpoolerJobAndKeepsItsLastStateAfterItIsGone()
    {
        var printers = TestSupport.Get<IPrintService>();
        var document = $"held-{Guid.NewGuid():N}";
        var file = TestSupport.MakePng(TestSupport.NewFolder(), 50, 50, new double[] { 0, 0, 0 });
        // The job asked for is the second record in the spooler's answer.
        var other = Hold("another job", file);
        var id = Hold(document, file);

        // A handle with job id 0 is found by its document name; one with an id is found by that id
        // even though its name matches no job.
        var byName = printers.QueryStatus(new PrintJobHandle(0, "PDF", document));
        var byId = printers.QueryStatus(new PrintJobHandle(id, "PDF", "another name"));
        Run("cancel", $"PDF-{id} PDF-{other}");
        var afterCancel = printers.QueryStatus(new PrintJobHandle(0, "PDF", document));

        Assert.Equal((PrintJobStatus.Submitted, PrintJobStatus.Submitted), (byName, byId));
        // A held job carries no error bits, so once the spooler drops it, it counts as printed.
        Assert.Equal(PrintJobStatus.Completed, afterCancel);
    }

    [Fact]
    public void MissingFilesAndUnknownPrintersAreReported()
    {
        var printers = TestSupport.Get<IPrintService>();
        var missing = Path.Combine(TestSupport.NewFolder(), "gone.png");

        Assert.Throws<FileNotFoundException>(() => printers.SubmitTile(missing, new PrintRequest("PDF", "gone", false, 1, 1m, 1m)));
        // An unknown printer gives Unknown rather than an exception.
        Assert.Equal(PrintJobStatus.Unknown, printers.QueryStatus(new PrintJobHandle(7, "No Such Printer", "gone")));
    }

    /// <summary>
    /// lp prints the request as PDF-&lt;number&gt;; the digits after the first "PDF-" up to the
    /// next space are the job id, and -H hold keeps the job queued.
    /// </summary>
    private static int Hold(string title, string file)
        => int.Parse(Run("lp", $"-d PDF -t \"{title}\" -H hold {file}").Split("PDF-")[1].Split(' ')[0]);

    /// <summary>
    /// Fails the test on a non-zero exit code and returns the command's standard output.
    /// </summary>
    private static string Run(string command, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
