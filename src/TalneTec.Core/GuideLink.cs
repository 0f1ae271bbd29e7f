/*
 * Builds the guide page URL for a desktop language, putting a web locale code into the path.
 */
namespace TalneTec.Core;

public static class GuideLink
{
    public const string Base = "https://talnetec.com";
    public static string WebCode(DesktopLang lang) => lang switch
    {
        DesktopLang.En => "en",
        DesktopLang.Es => "es", DesktopLang.Zh => "zh-CN", DesktopLang.PtBr => "pt-BR",
        DesktopLang.Fr => "fr", DesktopLang.Ko => "ko", DesktopLang.Id => "id", DesktopLang.ZhHant => "zh-TW", DesktopLang.Pl => "pl",
        _ => "",
    };
    /// <summary>
    /// Languages without a code, such as Vi, get the bare /guide path; Fr gives Base + "/fr/guide".
    /// </summary>
    public static string Url(DesktopLang lang) => WebCode(lang) == "" ? Base + "/guide" : Base + "/" + WebCode(lang) + "/guide";
    public static string Url() => Url(UpgradeCopy.CurrentLang());
}
