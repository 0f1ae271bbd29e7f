/*
 * Verifies a signed update manifest and turns it into an offer for one platform. The outer JSON
 * holds a string payload and a Base64 ECDSA P-256/SHA-256 signature over its UTF-8 bytes, checked
 * before the payload is parsed. The payload then needs schema 1, the expected channel, a
 * well-formed platform entry and a download URL matching a fixed HTTPS path. Failures surface as
 * UpdateException; a version that isn't newer yields null.
 */
using System;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalneTec.Core {

// "update is available" claim.
public sealed record UpdateOffer(string Version, Uri Url, string Sha256, long Size, string Notes);

/// <summary>
/// Exposes the UpdateError so callers can branch on it rather than on the message.
/// </summary>
public sealed class UpdateException(UpdateError e) : Exception(e.ToString()) { public UpdateError Error { get; } = e; }

public static class UpdateManifest {
    // P-256 public key (SubjectPublicKeyInfo, Base64) used to verify the signed manifest.
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEH37qsSkVsKFdO2R0gqBm4q5rsGeMJVU3QIMra1VYU/pttacFNe3b7Q6I3PLkp9VsPYL+ffUtievUTgzVUmMZfw==";

    public static UpdateOffer VerifyAndParse(byte[] data, string platform, string channel,
                                             string currentVersion, Version osVersion,
                                             string? publicKeyBase64 = null) {
        string payload;
        byte[] sig;
        // Invalid JSON, missing fields and bad Base64 all become BadFormat; UpdateException is
        // rethrown first so errors thrown inside pass through unchanged.
        try {
            var doc = JsonNode.Parse(data);
            payload = doc?["payload"]?.GetValue<string>() ?? throw new UpdateException(UpdateError.BadFormat);
            sig = Convert.FromBase64String(doc?["signature"]?.GetValue<string>() ?? throw new UpdateException(UpdateError.BadFormat));
        } catch (UpdateException) { throw; } catch { throw new UpdateException(UpdateError.BadFormat); }

        bool ok;
        try {
            using var ecdsa = ECDsa.Create();
            // An optional key overrides the built-in one; any exception from key import or
            // verification is reported as BadFormat.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64 ?? PublicKeyBase64), out _);
            ok = ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(payload), sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        } catch { throw new UpdateException(UpdateError.BadFormat); }

        // The payload is parsed only after this check, so unsigned data never decides the channel,
        // URL or version.
        if (!ok) throw new UpdateException(UpdateError.BadSignature); // FIRST: tampered signature → BadSignature

        JsonNode? root;
        try { root = JsonNode.Parse(payload); } catch { throw new UpdateException(UpdateError.BadFormat); }
        // A missing schema reads as null, which is not 1, so it is rejected.
        if (root == null || root["schema"]?.GetValue<int>() != 1) throw new UpdateException(UpdateError.BadFormat);
        var signedChannel = root["channel"]?.GetValue<string>() ?? throw new UpdateException(UpdateError.BadFormat);
        if (signedChannel != channel) throw new UpdateException(UpdateError.WrongChannel);
        if (root[platform] is not JsonObject entry) throw new UpdateException(UpdateError.BadFormat);
        var ver = entry["version"]?.GetValue<string>();
        var url = entry["url"]?.GetValue<string>();
        var sha = entry["sha256"]?.GetValue<string>();
        var size = entry["size"]?.GetValue<long>() ?? 0;
        // The hash must be exactly 64 lowercase hex characters; uppercase is rejected.
        if (ver == null || url == null || sha == null || !IsValidVersion(ver) ||
            sha.Length != 64 || !sha.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
            throw new UpdateException(UpdateError.BadFormat);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsTrustedDownload(uri, platform)) throw new UpdateException(UpdateError.UntrustedUrl);
        var minOS = entry["minOS"]?.GetValue<string>();
        // An unparseable minOS is ignored; for example, minOS "12.0" with osVersion 11.6 throws
        // NotSupportedOs.
        if (minOS != null && Version.TryParse(minOS, out var min) && osVersion < min) throw new UpdateException(UpdateError.NotSupportedOs);
        // For example, "1.10.0" against "1.9.3" compares 10 > 9 and returns an offer; equal
        // versions return none.
        if (Compare(ver, currentVersion) <= 0) return null; // no offer
        return new UpdateOffer(ver, uri, sha, size, entry["notes"]?.GetValue<string>() ?? "");
    }

    // MAJOR.MINOR.PATCH: exactly three parts, each parsing as an integer.
    static bool IsValidVersion(string v) {
        var parts = v.Split('.');
        return parts.Length == 3 && parts.All(x => int.TryParse(x, out _));
    }

    public static int Compare(string a, string b) {
        // Unparseable parts count as 0 and shorter inputs are padded with 0, so "1.2" equals
        // "1.2.0"; the result is -1, 0 or 1.
        var pa = a.Split('.').Select(t => int.TryParse(t, out var n) ? n : 0).ToArray();
        var pb = b.Split('.').Select(t => int.TryParse(t, out var n) ? n : 0).ToArray();
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++) {
            var x = i < pa.Length ? pa[i] : 0; var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    // Trusted signed proof must derive the exact platform download path before the OS opens it.
    static bool IsTrustedDownload(Uri url, string platform) {
        // The path is examined only for HTTPS on one fixed host with no user info and the default
        // port.
        if (url.Scheme != "https" || url.Host != "downloads.example" || !string.IsNullOrEmpty(url.UserInfo) || !url.IsDefaultPort) return false;
        var path = url.AbsolutePath;
        // Platforms other than macos and windows are never trusted.
        return platform switch {
            "macos" => Regex.IsMatch(path, @"^/download/TalneTec-macOS-\d+\.\d+\.\d+\.dmg$"),
            "windows" => Regex.IsMatch(path, @"^/download/TalneTec-Windows-\d+\.\d+\.\d+-Setup\.exe$"),
            _ => false,
        };
    }
}

}
