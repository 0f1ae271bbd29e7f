/*
 * Builds the reminder for a milestone band. Bands 0 and 1 get fixed text, bands 2 to 5 share a
 * "few" text, and all other values get a "many" text; those last two insert the remaining minutes.
 * Each band is paired with a fixed animation sequence.
 */
namespace TalneTec.Core;

/// <summary>One reminder cue: title, message and animation sequence for a milestone.</summary>
public sealed record HatDeCue(int Milestone, string Title, string Message, string[] Sequence)
{
    /// <summary>Cue text + body sequence for each band.</summary>
    public static HatDeCue Make(int milestone, long secondsLeft)
    {
        // Rounds the remaining seconds up to whole minutes, never below 1, so 61 s gives 2 and 0
        // or negative seconds give 1.
        int mins = Math.Max(1, (int)Math.Ceiling(Math.Max(0, secondsLeft) / 60.0));
        // Negative milestones also fall through to the "many" case.
        return milestone switch
        {
            0 => new HatDeCue(0, DesktopText.T("hatde.zero_title"), DesktopText.T("hatde.zero_body"),
                ["peek", "wave", "goodbye"]),
            1 => new HatDeCue(1, DesktopText.T("hatde.one_title"), DesktopText.T("hatde.one_body"),
                ["peek", "sleepy", "idle", "goodbye"]),
            2 or 3 or 4 or 5 => new HatDeCue(milestone, DesktopText.T("hatde.few_title", ("m", mins)), DesktopText.T("hatde.few_body"),
                ["peek", "wave", "idle", "goodbye"]),
            _ => new HatDeCue(milestone, DesktopText.T("hatde.many_title", ("m", mins)), DesktopText.T("hatde.many_body"),
                ["peek", "reminder", "idle", "goodbye"]),
        };
    }
}
