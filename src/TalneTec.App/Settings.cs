namespace TalneTec.App;

/// <summary>The saved configuration of this install, kept as one JSON file by <see cref="Store"/>.</summary>
public sealed class Settings
{
    /// <summary>
    /// Empty until TrayContext assigns "dev_win_" plus a GUID on first run and saves it. It then
    /// stays fixed for this install.
    /// </summary>
    public string DeviceId { get; set; } = "";
    /// <summary>UI language chosen in the app ("" follows Windows).</summary>
    public string Language { get; set; } = "";
    /// <summary>"" (not chosen yet), "child", "parent", or the legacy "solo".</summary>
    public string Mode { get; set; } = "";
    public bool LendingActive { get; set; }
    public bool ChildPausedLocally { get; set; }
    public bool ParentLaunchAtLogin { get; set; } = true;

    // Pairing of this machine as a managed device.
    public bool IsPaired { get; set; }
    public string FamilyId { get; set; } = "";
    public string ChildName { get; set; } = "";
    public string PairedHost { get; set; } = "";
    /// <summary>
    /// The *Protected fields hold Base64 DPAPI blobs from Store.Protect. Empty means unset, and a
    /// blob that cannot be unprotected reads as empty.
    /// </summary>
    public string SecretProtected { get; set; } = "";
    public string PendingSecretProtected { get; set; } = "";
    /// <summary>
    /// Added to local UTC seconds to estimate server time, rounded to whole seconds when used.
    /// </summary>
    public double ServerOffsetSeconds { get; set; }
    public string UsageDate { get; set; } = "";
    public long UsageSeconds { get; set; }
    /// <summary>Legacy local PIN of the shared-device mode, "salt:hex" as ParentPin reads it.</summary>
    public string PinHash { get; set; } = "";

    // Offline parent-PIN verifiers and the family/device they were written for.
    public List<string> Verifiers { get; set; } = [];
    /// <summary>
    /// Stored verifiers count only while these equal the current FamilyId and DeviceId.
    /// </summary>
    public string VerifiersFamilyId { get; set; } = "";
    public string VerifiersDeviceId { get; set; } = "";

    // Parent sign-in on this install.
    public string ParentAccessProtected { get; set; } = "";
    public string ParentRefreshProtected { get; set; } = "";
    public string ParentRememberedEmail { get; set; } = "";
    public string ParentFamilyId { get; set; } = "";
    public string ParentFamilyName { get; set; } = "";
    public bool? RememberLogin { get; set; }
}
