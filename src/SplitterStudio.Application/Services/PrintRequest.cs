namespace SplitterStudio.Application.Services;

/// <summary>
/// Page size is in inches; requests with identical fields compare equal as values.
/// </summary>
public sealed record PrintRequest(
    string PrinterName,
    string DocumentName,
    bool Landscape,
    short Copies,
    decimal WidthInches,
    decimal HeightInches);

public sealed record PrintJobHandle(int JobId, string PrinterName, string DocumentName);

/// <summary>
/// An installed printer; IsDefault marks the system default.
/// </summary>
public sealed record PrinterInfo(string Name, bool IsDefault);
