/*
 * Lists the settings menu keys in order and maps each key to an icon name.
 */
namespace TalneTec.Core;

public static class SettingsMenu
{
    /// <summary>
    /// Each key here has its own icon below; any other key gets the generic "settings" icon.
    /// </summary>
    public static readonly string[] Items =
    {
        "settings.add_device", "settings.pick_apps", "settings.pin", "settings.sessions",
        "settings.rename_family", "settings.language", "settings.remember", "settings.logout", "settings.delete_account",
    };

    public static string Icon(string key) => key switch
    {
        "settings.add_device" => "add_circle_outline",
        "settings.pick_apps" => "apps",
        "settings.pin" => "vpn_key",
        "settings.sessions" => "devices",
        "settings.rename_family" => "edit",
        "settings.language" => "language",
        "settings.remember" => "verified_user",
        "settings.logout" => "logout",
        "settings.delete_account" => "delete_outline",
        _ => "settings",
    };
}
