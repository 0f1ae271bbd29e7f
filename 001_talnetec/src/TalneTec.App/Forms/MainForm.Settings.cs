using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.6 Settings and the parent-PIN dialog ----

    /// <summary>Create, enter, change or reset the parent PIN; true once it is confirmed or saved.</summary>
    public Task<bool> ShowUserPinDialog(bool forSelf) => Task.FromResult(false);
}
