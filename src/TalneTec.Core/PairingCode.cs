/*
 * Keeps only ASCII digits and prefixes "ST-" when exactly six remain, otherwise null.
 */
using System.Linq;

namespace TalneTec.Core {
public static class PairingCode {
    public static string? Normalize(string raw) {
        var digits = new string((raw ?? "").Where(ch => ch >= '0' && ch <= '9').ToArray());
        return digits.Length == 6 ? "ST-" + digits : null;
    }
}
}
