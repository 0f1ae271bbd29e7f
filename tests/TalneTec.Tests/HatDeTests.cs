using System.Text.Json.Nodes;
using TalneTec.App;
using TalneTec.Core;

public class HatDeTests
{
    // A reminder cue plays in the overlay, is drawn frame by frame, is replaced by a new cue and closes itself.
    [Fact]
    public void CuePlaysInTheOverlayAndClosesItself()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            // The second cue replaces the first, so only one overlay stays open.
            Assert.True(HatDeOverlay.TryPlay(HatDeCue.Make(10, 600), false), HatDeOverlay.LastError);
            Assert.True(HatDeOverlay.TryPlay(HatDeCue.Make(5, 300), false), HatDeOverlay.LastError);
            Assert.Equal(1, Playing());
            await Ui.Until(() => HatDeOverlay.FramesDrawn > 5, what: "frames");
            Assert.Equal("", HatDeOverlay.LastError);
            // Frames being counted is not enough; they must also have put visible pixels on
            // screen.
            Assert.True(HatDeOverlay.OpaquePixels > 1000, HatDeOverlay.OpaquePixels + " opaque pixels");
            await Ui.Until(() => Playing() == 0, what: "the overlay to close");
        });
    }

    /// <summary>
    /// The overlay's form class is nested in HatDeOverlay, so forms are matched by their declaring
    /// type.
    /// </summary>
    private static int Playing() => Application.OpenForms.Cast<Form>().Count(f => f.GetType().DeclaringType == typeof(HatDeOverlay));

    // The reminder path: a lock 5 minutes ahead speaks the 5-minute cue once; the mascot switched off speaks nothing.
    [Theory]
    [InlineData(null, 5)]
    [InlineData("{\"mascotEnabled\": false}", null)]
    public void LockFiveMinutesAheadFiresTheFiveMinuteCueOnce(string? reminderSettings, int? expected)
    {
        TestData.Fresh();
        // Saved before the ChildService is built, so the service reads it at start.
        if (reminderSettings is not null) HatDeStore.SaveSettings(JsonNode.Parse(reminderSettings)!);
        Store.Save(new ChildState { ManualLock = true, TempAllowedUntil = DateTime.Now.AddMinutes(5) });
        Ui.Run(async () =>
        {
            var cues = new List<HatDeCue?>();
            using var child = new ChildService(new Settings());
            child.Mascot += cues.Add;
            child.StartLending(); // no device secret: runs on its own
            await Task.Delay(300);
            // The second evaluation must add no cue, so the list stays at one entry.
            child.Evaluate(); // the fired key keeps the cue from repeating
            await Task.Delay(300);
            Assert.Equal(expected is null ? Array.Empty<int?>() : new int?[] { expected }, cues.Select(c => (int?)c!.Milestone));
        });
    }
}
