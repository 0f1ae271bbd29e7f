using System.Runtime.InteropServices;
using System.Text;

namespace TalneTec.App;

/// <summary>
/// Microsoft Store packaging facts for the desktop guard: whether this process runs from a package.
/// </summary>
public static class StorePackage
{
    // Cache the package answer only.
    static bool? _packaged;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

    public static bool IsPackaged
    {
        get
        {
            if (_packaged.HasValue) return _packaged.Value;
            try
            {
                int length = 0;
                // With a zero length and no buffer this only probes. Any result other than the
                // no-package code 15700 counts as packaged.
                _packaged = GetCurrentPackageFullName(ref length, null) != 15700;
            }
            catch { _packaged = false; }
            return _packaged.Value;
        }
    }

    /// <summary>
    /// Whether the package startup task launched this process. Task starts carry no marker,
    /// so this currently always reports false.
    /// </summary>
    public static bool LaunchedByStartupTask()
    {
        // Warms the package cache and ignores its result.
        _ = IsPackaged;
        return false;
    }
}
