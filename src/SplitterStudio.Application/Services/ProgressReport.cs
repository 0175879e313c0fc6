namespace SplitterStudio.Application.Services;

/// <summary>Progress information that use cases report while they work. GUI/CLI decides presentation.</summary>
public sealed record ProgressReport(string Phase, int Current, int Total, string? Detail = null)
{
    /// <summary>0–100 percentage, or 0 when the total is unknown (marquee state).</summary>
    public double Percent => Total > 0 ? 100.0 * Current / Total : 0;
}
