/*
 * Holds the chosen UI language override and the tables linking language codes, region codes and
 * label keys. Apply parses a code into Override and returns the code to store, or "" for the
 * system option. The system region and culture are read when the class is initialised.
 */
using System.Globalization;
using System.Linq;

namespace TalneTec.Core;

public static class LanguagePreference
{
    public static DesktopLang? Override { get; private set; }
    /// <summary>
    /// Every code except "" is accepted by Parse; "" is the system option and parses to null.
    /// </summary>
    public static readonly (string Code, string Key)[] Options =
    {
        ("", "settings.language_system"), ("vi", "lang.vi"), ("en", "lang.en"),
        ("zh-Hans", "lang.zh_hans"), ("es", "lang.es"), ("pt-BR", "lang.pt_br"),
        ("fr", "lang.fr"), ("ko", "lang.ko"), ("id", "lang.id"), ("zh-Hant", "lang.zh_hant"), ("pl", "lang.pl"),
    };

    private static string SafeRegion()
    {
        // Reading the current region can throw; the empty result then maps to null in FromRegion.
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { return ""; }
    }

    public static string[] SystemPreferred { get; set; } = System.Array.Empty<string>();
    public static string SystemRegion { get; set; } = SafeRegion();
    public static readonly CultureInfo SystemUiCulture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Upper-cases first and treats null as empty, so "ca" gives Fr; an unlisted region gives null.
    /// </summary>
    public static DesktopLang? FromRegion(string region) => (region ?? "").ToUpperInvariant() switch
    {
        "VN" => DesktopLang.Vi,
        "BR" or "PT" or "AO" or "MZ" => DesktopLang.PtBr,
        "FR" or "BE" or "CH" or "LU" or "MC" or "CA" or "SN" or "CI" => DesktopLang.Fr,
        "KR" => DesktopLang.Ko,
        "ID" => DesktopLang.Id,
        "TW" or "HK" or "MO" => DesktopLang.ZhHant,
        "CN" or "SG" => DesktopLang.Zh,
        "PL" => DesktopLang.Pl,
        "ES" or "MX" or "AR" or "CO" or "CL" or "PE" or "VE" or "EC" or "GT" or "CU" or "BO" or "DO" or "HN" or "PY" or "SV" or "NI" or "CR" or "PA" or "UY" or "PR" => DesktopLang.Es,
        "US" or "GB" or "AU" or "NZ" or "IE" or "IN" or "PH" or "ZA" or "NG" or "KE" or "MY" => DesktopLang.En,
        _ => null,
    };

    /// <summary>
    /// Case-sensitive, so "EN" or "zh-hans" give null.
    /// </summary>
    public static DesktopLang? Parse(string code) => code switch
    {
        "vi" => DesktopLang.Vi, "en" => DesktopLang.En, "zh-Hans" => DesktopLang.Zh,
        "es" => DesktopLang.Es, "pt-BR" => DesktopLang.PtBr,
        "fr" => DesktopLang.Fr, "ko" => DesktopLang.Ko, "id" => DesktopLang.Id, "zh-Hant" => DesktopLang.ZhHant, "pl" => DesktopLang.Pl, _ => null,
    };

    public static string Apply(string code)
    {
        Override = Parse(code);
        // An unrecognised code clears the override and yields "", the system option.
        return Override is null ? "" : code;
    }

    /// <summary>
    /// First throws if the code is not in Options.
    /// </summary>
    public static string Label(string code) => DesktopText.T(Options.First(o => o.Code == code).Key);
    public static string Label(string code, DesktopLang ui) => DesktopText.T(ui, Options.First(o => o.Code == code).Key);
}
