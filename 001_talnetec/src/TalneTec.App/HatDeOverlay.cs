using TalneTec.Core;

namespace TalneTec.App;

/// <summary>Plays a Hạt Dẻ cue over the desktop. Until the overlay is built it declines.</summary>
public static class HatDeOverlay
{
    public static string LastError { get; private set; } = "";
    public static int FramesDrawn { get; private set; }
    public static int OpaquePixels { get; private set; }

    public static bool TryPlay(HatDeCue cue, bool demo)
    {
        LastError = "overlay unavailable";
        return false;
    }
}
