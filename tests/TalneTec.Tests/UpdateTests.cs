/*
 * Tests the signed update manifest with a P-256 key pair generated once per run. A manifest is
 * JSON holding a payload string and a base64 SHA-256 ECDSA signature over the payload's UTF-8
 * bytes. Check passes the test's public key to UpdateManifest.VerifyAndParse, so test manifests
 * verify. The last test serves a manifest through the fixture server to AppUpdater, which checks
 * with its own key, so the same manifest is refused there.
 */
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TalneTec.App;
using TalneTec.Core;

/// The signed update manifest: what is offered and every refusal, checked with a key the test makes.
[Collection("server")]
public class UpdateTests(ServerFixture server)
{
    /// <summary>
    /// The key is static, so every test in the class signs with the same pair.
    /// </summary>
    private static readonly Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair Key = MakeKey();
    /// <summary>
    /// The public key is passed as base64 of the DER-encoded SubjectPublicKeyInfo.
    /// </summary>
    private static readonly string PublicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Key.Public).GetDerEncoded());
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    private static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair MakeKey()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return gen.GenerateKeyPair();
    }

    /// <summary>
    /// minOS stays null unless given, so the payload carries an explicit null for it.
    /// </summary>
    private static string Payload(string version = "9.9.9", string channel = "stable", string url = "https://downloads.example/download/TalneTec-Windows-9.9.9-Setup.exe", string? minOS = null) =>
        new JsonObject
        {
            ["schema"] = 1, ["channel"] = channel,
            ["windows"] = new JsonObject { ["version"] = version, ["url"] = url, ["sha256"] = Sha, ["size"] = 1234, ["notes"] = "n", ["minOS"] = minOS },
        }.ToJsonString();

    /// <summary>
    /// signedPayload lets the signature cover different text from the payload that is sent, which
    /// the tampered case needs.
    /// </summary>
    private static byte[] Manifest(string payload, string? signedPayload = null)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, Key.Private);
        var bytes = Encoding.UTF8.GetBytes(signedPayload ?? payload);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Encoding.UTF8.GetBytes(new JsonObject { ["payload"] = payload, ["signature"] = Convert.ToBase64String(signer.GenerateSignature()) }.ToJsonString());
    }

    /// <summary>
    /// Checks as a Windows PC on the stable channel, running 1.1.4 on OS version 10.0.
    /// </summary>
    private static UpdateOffer? Check(byte[] manifest, string current = "1.1.4") =>
        UpdateManifest.VerifyAndParse(manifest, "windows", "stable", current, new Version(10, 0), PublicKey);

    [Fact]
    public void OffersOnlyANewerSignedVersion()
    {
        var offer = Check(Manifest(Payload()));
        Assert.Equal(("9.9.9", 1234L, Sha), (offer!.Version, offer.Size, offer.Sha256));
        // An equal version is not offered.
        Assert.Null(Check(Manifest(Payload("1.1.4"))));
        // Versions are compared part by part: 1.0.10 has 0 where 1.1.4 has 1, so it is older.
        Assert.Null(Check(Manifest(Payload("1.0.10"))));
        // Parts compare as numbers: 10 > 9, although "1.10" sorts before "1.9" as text.
        Assert.True(UpdateManifest.Compare("1.10.0", "1.9.9") > 0);
        // A missing part counts as smaller: 1.2 is older than 1.2.1.
        Assert.True(UpdateManifest.Compare("1.2", "1.2.1") < 0);
    }

    [Theory]
    [InlineData("tampered", UpdateError.BadSignature)]
    [InlineData("beta", UpdateError.WrongChannel)]
    [InlineData("host", UpdateError.UntrustedUrl)]
    [InlineData("path", UpdateError.UntrustedUrl)]
    [InlineData("os", UpdateError.NotSupportedOs)]
    [InlineData("json", UpdateError.BadFormat)]
    [InlineData("otherkey", UpdateError.BadSignature)]
    public void RefusesWhatIsNotSignedOrNotForThisPc(string fault, UpdateError expected)
    {
        // Each case changes one thing. tampered sends 9.9.9 but signs 9.9.8. host and path change
        // only the URL. os asks for 99.0 on a 10.0 PC. json signs broken text correctly, so only
        // parsing fails.
        byte[] manifest = fault switch
        {
            "tampered" => Manifest(Payload("9.9.9"), signedPayload: Payload("9.9.8")),
            "beta" => Manifest(Payload(channel: "beta")),
            "host" => Manifest(Payload(url: "https://evil.example/download/TalneTec-Windows-9.9.9-Setup.exe")),
            "path" => Manifest(Payload(url: "https://downloads.example/x/TalneTec-Windows-9.9.9-Setup.exe")),
            "os" => Manifest(Payload(minOS: "99.0")),
            "json" => Manifest("{broken"),
            _ => Manifest(Payload()),
        };
        // Without the public key argument, VerifyAndParse uses its own default key, which did not
        // sign this manifest.
        var e = Assert.Throws<UpdateException>(() => fault == "otherkey"
            ? UpdateManifest.VerifyAndParse(manifest, "windows", "stable", "1.1.4", new Version(10, 0))
            : Check(manifest));
        Assert.Equal(expected, e.Error);
    }

    // The tray's check against the server: no manifest, then one not signed by the product's key.
    [Fact]
    public void CheckForUpdatesSaysNoInfoThenInvalid()
    {
        TestData.Fresh();
        // With the file removed, the server has no manifest to give.
        File.Delete(server.ManifestPath);
        // Wait wraps the failure in an AggregateException, so the check reads its inner exception.
        var none = Assert.Throws<AggregateException>(() => AppUpdater.FetchOfferAsync().Wait()).InnerException!;
        Assert.Equal(DesktopText.T("update.no_info"), none.Message);

        // Signed with the test key, which AppUpdater does not use, so the check answers "invalid"
        // and writes the rejection code to the Diag log.
        File.WriteAllBytes(server.ManifestPath, Manifest(Payload()));
        var invalid = Assert.Throws<AggregateException>(() => AppUpdater.FetchOfferAsync().Wait()).InnerException!;
        Assert.Equal(DesktopText.T("update.invalid"), invalid.Message);
        Assert.Contains("UPDATE_MANIFEST_REJECTED BadSignature", File.ReadAllText(Diag.PathName));
        // The same failure makes the quiet check answer null instead of throwing.
        Assert.Null(AppUpdater.QuietCheckAsync().Result); // the daily check stays silent
    }
}
