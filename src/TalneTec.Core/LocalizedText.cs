/*
 * Holds a translation key with arguments, resolved on each ToString call, or raw text that is
 * returned unchanged.
 */
using System;

namespace TalneTec.Core;

public sealed record LocalizedText(string Key, (string, object)[] Args, string? Raw = null)
{
    public static LocalizedText Of(string key, params (string, object)[] args) => new(key, args);
    public static LocalizedText Plain(string raw) => new("", Array.Empty<(string, object)>(), raw);
    public override string ToString() => Raw ?? DesktopText.T(Key, Args);
}
