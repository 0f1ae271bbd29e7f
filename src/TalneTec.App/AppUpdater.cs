/*
 * Checks a release manifest over HTTP and, when a newer build is offered, can download and install
 * it. FetchOfferAsync reads the manifest bytes and hands them to UpdateManifest.VerifyAndParse
 * along with this build's version and the OS version. Any rejection becomes an
 * InvalidOperationException with localized text. CheckInteractivelyAsync and QuietCheckAsync both
 * call it, but only the interactive path asks the user and calls InstallAsync. InstallAsync checks
 * the installer's size and SHA-256, passes it to an elevated PowerShell step and ends this
 * process. The static _busy flag makes a second interactive check return at once while one is
 * running.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace TalneTec.App;

/// <summary>
/// Stable-channel updates: fetch the signed manifest, verify it (UpdateManifest.VerifyAndParse),
/// then download the installer, check its size and SHA-256, and run it with elevation.
/// </summary>
public static class AppUpdater
{
    /// <summary>
    /// One client serves both the manifest request and the installer download.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// A non-empty environment variable replaces the built-in manifest address; an unset or empty
    /// one falls back to it.
    /// </summary>
    static string ManifestUrl => Environment.GetEnvironmentVariable("TALNETEC_UPDATE_URL") is { Length: > 0 } url ? url : "https://updates.example/download/update-stable.json";
    /// <summary>
    /// Set and cleared around the whole of CheckInteractivelyAsync, in its finally block.
    /// </summary>
    static bool _busy;

    /// <summary>This build's semver core, e.g. "1.1.4" (from the assembly version).</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = typeof(AppUpdater).Assembly.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Fetch + verify the release-channel manifest. Every rejection carries a user-facing message.</summary>
    public static async Task<TalneTec.Core.UpdateOffer> FetchOfferAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // Asks caches along the way not to serve a stored copy, so a just-published manifest is
        // seen.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var res = await Http.SendAsync(req);
        // On a non-success status verification never runs; the caller gets the no_info message.
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(TalneTec.Core.DesktopText.T("update.no_info"));
        var bytes = await res.Content.ReadAsByteArrayAsync();
        try
        {
            // The raw bytes are verified as a whole before anything is parsed. Callers treat a
            // null result as "no newer version".
            return TalneTec.Core.UpdateManifest.VerifyAndParse(bytes,
                "windows", "stable", CurrentVersion, Environment.OSVersion.Version, null);
        }
        catch (TalneTec.Core.UpdateException e)
        {
            // Log the rejection reason only — no device identity.
            Diag.Log("UPDATE_MANIFEST_REJECTED", e.Error.ToString());
            // Only NotSupportedOs has its own message; every other UpdateError maps to the generic
            // invalid text.
            throw new InvalidOperationException(e.Error == TalneTec.Core.UpdateError.NotSupportedOs
                ? TalneTec.Core.DesktopText.T("update.os_too_old")
                : TalneTec.Core.DesktopText.T("update.invalid"));
        }
    }

    /// <summary>Check for updates; prompts yes/no before applying. Safe to spam (reentrancy-guarded).</summary>
    public static async Task CheckInteractivelyAsync(IWin32Window owner)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var offer = await FetchOfferAsync();
            // A null offer means this build is current, so the user sees a confirmation and
            // nothing is downloaded.
            if (offer == null)
            {
                Diag.Log("UPDATE_CHECK", "đã là bản mới nhất " + CurrentVersion);
                MessageBox.Show(owner, TalneTec.Core.DesktopText.T("update.latest", ("version", CurrentVersion)),
                    "TalneTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Diag.Log("UPDATE_OFFER", "có bản " + offer.Version);
            var answer = MessageBox.Show(owner,
                TalneTec.Core.DesktopText.T("update.ask",
                    ("version", offer.Version),
                    ("current", CurrentVersion),
                    ("notes", offer.Notes.Length > 0 ? offer.Notes + "\n" : "")),
                "TalneTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes returns without downloading; the finally block still
            // clears _busy.
            if (answer != DialogResult.Yes) return;
            await InstallAsync(offer);
        }
        catch (Exception ex)
        {
            // Catches every failure, including download and hash errors from InstallAsync, and
            // shows ex.Message to the user.
            Diag.Log("UPDATE_ERROR", ex.GetType().Name + ": " + ex.Message);
            MessageBox.Show(owner, ex.Message, TalneTec.Core.DesktopText.T("update.failed_title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _busy = false; }
    }

    /// <summary>Background check: logs any offer and returns it; any failure yields null.</summary>
    public static async Task<TalneTec.Core.UpdateOffer> QuietCheckAsync()
    {
        // Swallows every exception, so a null result can mean either "up to date" or "check
        // failed".
        try
        {
            var offer = await FetchOfferAsync();
            if (offer != null) Diag.Log("UPDATE_OFFER", "có bản " + offer.Version + " (kiểm tra nền)");
            return offer;
        }
        catch { return null; }
    }

    /// <summary>
    /// Download the installer, verify size and SHA-256, run it silently with elevation,
    /// relaunch in the background and exit.
    /// </summary>
    static async Task InstallAsync(TalneTec.Core.UpdateOffer offer)
    {
        // A fresh GUID-named folder per install keeps earlier downloads from colliding with this
        // one.
        var dir = Path.Combine(Path.GetTempPath(), "TalneTec-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The local file name is the last segment of the download URL's path.
        var file = Path.Combine(dir, Path.GetFileName(offer.Url.AbsolutePath));

        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using (var res = await Http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException(TalneTec.Core.DesktopText.T("update.download_failed"));
            using var src = await res.Content.ReadAsStreamAsync();
            using var dst = File.Create(file);
            await src.CopyToAsync(dst);
        }
        // Size is checked before the more costly hash. On a mismatch the file stays in the temp
        // folder.
        if (new FileInfo(file).Length != offer.Size) throw new InvalidOperationException(TalneTec.Core.DesktopText.T("update.size_mismatch"));
        // The string comparison is ordinal, so it matches only when offer.Sha256 is lowercase hex,
        // the form HashOf returns.
        if (HashOf(file) != offer.Sha256) throw new InvalidOperationException(TalneTec.Core.DesktopText.T("update.hash_mismatch"));
        Diag.Log("UPDATE_DOWNLOADED", offer.Version + " sha256 khớp");

        // The running executable's path is needed so the outer script can relaunch the app
        // afterwards.
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException(TalneTec.Core.DesktopText.T("update.no_path"));
        // Elevated step: copy the verified installer under Program Files, re-check its SHA-256 there,
        // then run it silently and remove the copy.
        var staged = $@"$ErrorActionPreference='Stop';$d=Join-Path $env:ProgramFiles 'TalneTec\update';New-Item -ItemType Directory -Force -Path $d|Out-Null;" +
            $"$t=Join-Path $d '{Ps(Path.GetFileName(file))}';Copy-Item -LiteralPath '{Ps(file)}' -Destination $t -Force;" +
            "if((Get-FileHash -Algorithm SHA256 -LiteralPath $t).Hash.ToLower() -ne '" + offer.Sha256 + "'){exit 2};Start-Process -FilePath $t -ArgumentList '/S' -Wait;Remove-Item -LiteralPath $t -Force -ErrorAction SilentlyContinue";
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces; this
        // keeps the staged script out of the quoting of the outer command.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(staged));
        // The outer script waits for the elevated step to finish, then starts this executable
        // again with --background.
        string launch = $"Start-Process -FilePath powershell -Verb RunAs -Wait -WindowStyle Hidden -ArgumentList '-NoProfile','-ExecutionPolicy','Bypass','-EncodedCommand','{encoded}';" +
            $"Start-Process -FilePath '{Ps(exe)}' -ArgumentList '--background'";

        Diag.Log("UPDATE_INSTALLING", CurrentVersion + " -> " + offer.Version);
        // With UseShellExecute off, ArgumentList passes the whole launch script as one -Command
        // argument.
        Process.Start(new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", launch },
        });
        // The short pause gives PowerShell time to start before this process exits with code 0.
        await Task.Delay(500);
        Environment.Exit(0);
    }

    static string HashOf(string path)
    {
        using var fs = File.OpenRead(path);
        // Streams the file through SHA-256 and returns 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Doubling single quotes lets a value sit inside a PowerShell single-quoted literal, e.g. it's
    /// becomes it''s.
    /// </summary>
    internal static string Ps(string s) => s.Replace("'", "''");
}
