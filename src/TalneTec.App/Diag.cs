namespace TalneTec.App;

/// <summary>
/// Append-only diagnostic log; once it passes 500 KB only its newest half is kept.
/// </summary>
public static class Diag
{
    static readonly object Gate = new();

    public static string PathName => Path.Combine(Store.Dir, "diagnostic.log");

    /// <summary>Truncate an id to its last eight characters for log display (pure).</summary>
    public static string ShortId(string id) => id.Length > 8 ? id[^8..] : id;

    public static void Log(string evt, string detail = "")
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Store.Dir);
                var fi = new FileInfo(PathName);
                // Past 500 KB (512000 bytes) the file is rewritten with only its last 256000
                // bytes, so the kept part may begin partway through a line. The new entry is
                // appended after that.
                if (fi.Exists && fi.Length > 500 * 1024)
                    File.WriteAllBytes(PathName, File.ReadAllBytes(PathName).AsSpan()[^(500 * 1024 / 2)..].ToArray());
                File.AppendAllText(PathName,
                    $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} {evt} {detail}{Environment.NewLine}");
            }
        }
        catch { /* logging must never affect protection */ }
    }
}
