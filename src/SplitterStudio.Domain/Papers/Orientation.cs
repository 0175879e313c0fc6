namespace SplitterStudio.Domain.Papers;

/// <summary>
/// Auto is resolved from the source image size when the plan is built.
/// </summary>
public enum Orientation
{
    /// <summary>Derived from the source image: landscape image -> landscape sheets.</summary>
    Auto,
    Portrait,
    Landscape
}
