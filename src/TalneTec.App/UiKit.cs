namespace TalneTec.App;

/// <summary>Tone of an inline notice banner.</summary>
public enum UiBannerKind
{
    /// <summary>
    /// Info is first, so it is the default value.
    /// </summary>
    Info,
    Success,
    Error,
}
