/*
 * Tests license reading and entitlement checks against a P-256 key pair made for each test
 * instance, not the one Entitlements.Verifier holds. A code is the base64 claims JSON, a dot, and
 * a base64 ECDSA SHA-256 signature over those same bytes. LicenseVerifier takes the public point
 * and reads either a bare code or a pasted message around one. Entitlement answers through Why
 * with null for granted or a reason, and Entitlements keeps one license file for the app in both
 * the licensed and the demo runs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dravario.License;
using Dravario.One.Kernel;
using Xunit;

namespace Dravario.Tests.Kernel;

public class LicenseTests : IDisposable
{
    /// The test's own key pair: the shop's private key is nowhere here.
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// A fixed day for the checks, before the claims' expiry.
    /// </summary>
    static readonly DateOnly Today = new(2027, 3, 1);

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// Only the public half is exported, and X then Y are joined with no prefix byte: 32 + 32 = 64
    /// bytes for P-256.
    /// </summary>
    LicenseVerifier Verifier(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        return new LicenseVerifier([.. q.X!, .. q.Y!]);
    }

    /// <summary>
    /// The defaults make a valid license, and product, format and to are the parameters the refusal
    /// tests vary. The anonymous object serialises with the lower-case property names as written.
    /// </summary>
    static byte[] Claims(string product = "Dravario.One", int format = 1, string to = "Lab 3") =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            product, format, to,
            features = new[] { "flim", "phasor" },
            devices = new[] { "SN-1" },
            expires = "2027-06-30",
            upto = 4,
            id = "L-0042",
        });

    /// <summary>
    /// SignData hashes the claim bytes with SHA-256 and signs them, and the signature follows the
    /// claims after a single dot.
    /// </summary>
    string Sign(byte[] claims) =>
        Convert.ToBase64String(claims) + "." + Convert.ToBase64String(_key.SignData(claims, HashAlgorithmName.SHA256));

    [Fact]
    public void APastedMessageAndItsCodeReadAlike()
    {
        var code = Sign(Claims());
        // As an e-mail brings it: prose around it, the code wrapped and quoted.
        var message = "Thank you for your order.\n\n> -----BEGIN DRAVARIO LICENSE-----\n> "
            + string.Join("\n> ", code.Chunk(60).Select(c => new string(c)))
            + "\n> -----END DRAVARIO LICENSE-----\n\nKind regards\n";
        // Filter drops the prose, the markers, the "> " quoting and the line breaks, leaving
        // exactly the signed code.
        Assert.Equal(code, LicenseKey.Filter(message));

        var claims = Verifier(_key).Read(message);
        // Reading the whole message gives the same claims as reading its filtered code.
        Assert.Equivalent(claims, Verifier(_key).Read(LicenseKey.Filter(message)), strict: true);
        Assert.Equal("Lab 3", claims.To);
        Assert.Equal(["flim", "phasor"], claims.Features);
        Assert.Equal(["SN-1"], claims.Devices);
        Assert.Equal(new DateOnly(2027, 6, 30), claims.Expires);
        Assert.Equal(4, claims.Upto);
        Assert.Equal("L-0042", claims.Id);
        // Why returns null when the feature, the device and the day are all covered.
        Assert.Null(new Entitlement(claims, false).Why("flim", "SN-1", Today));
    }

    [Fact]
    public void AChangedOrForeignOrNewerLicenseIsRefused()
    {
        var code = Sign(Claims());
        // The claims part is swapped for one naming another holder while the old signature is kept
        // (from the '.' on), so the signature no longer matches.
        var tampered = Convert.ToBase64String(Claims(to: "Lab 4")) + code[code.IndexOf('.')..];
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Each refusal is told apart by its message: changed claims, another key, another product,
        // or a newer format than this reader knows.
        Assert.Contains("changed", Assert.Throws<LicenseException>(() => Verifier(_key).Read(tampered)).Message);
        Assert.Contains("another key", Assert.Throws<LicenseException>(() => Verifier(other).Read(code)).Message);
        Assert.Contains("another application", Assert.Throws<LicenseException>(() => Verifier(_key).Read(Sign(Claims(product: "Other")))).Message);
        Assert.Contains("newer suite", Assert.Throws<LicenseException>(() => Verifier(_key).Read(Sign(Claims(format: 2)))).Message);
        Assert.Throws<LicenseException>(() => Verifier(_key).Read("Dear customer, hello."));
        // The shop's verifier takes only what the shop signed.
        Assert.Throws<LicenseException>(() => Entitlements.Verifier.Read(code));
    }

    [Fact]
    public void AnExpiredOtherFeatureOrOtherDeviceIsNotGrantedAndWhyTellsIt()
    {
        var entitlement = new Entitlement(Verifier(_key).Read(Sign(Claims())), false);

        // The expiry day itself is still granted and the next day is not, so expires is inclusive.
        Assert.Null(entitlement.Why("flim", "SN-1", new DateOnly(2027, 6, 30)));
        Assert.Equal("needs a license: this one expired on 2027-06-30", entitlement.Why("flim", "SN-1", new DateOnly(2027, 7, 1)));
        // For a feature the license does not list, the reason names the features it does cover.
        Assert.Equal("needs a license: this one covers flim, phasor", entitlement.Why("spectra", "SN-1", Today));
        Assert.Equal("needs a license for SN-2: this one names SN-1", entitlement.Why("flim", "SN-2", Today));
        // A null device skips the device check.
        Assert.Null(entitlement.Why("flim", null, Today));
        Assert.Contains("Until 2027-06-30", entitlement.Summary(Today));
    }

    [Fact]
    public void TheFullKeepsOnlyWhatTheShopSignedAndGivesItBack()
    {
        using var temp = new TempFolder();
        using var kernel = new AppKernel();
        var file = temp.File("license.txt");
        var code = Sign(Claims());
        File.WriteAllText(file, code);

        // The test's license, kept before the start, is not the shop's: the Full starts unlicensed.
        var entitlements = new Entitlements(kernel, file, everything: false);
        Assert.NotNull(entitlements.LoadError);
        Assert.Null(entitlements.Current.Claims);
        Assert.False(entitlements.Allows("flim", "SN-1"));
        // Without a license, the reason points to Entitlement.Shop.
        Assert.Equal($"needs a license ({Entitlement.Shop})", entitlements.Why("flim", "SN-1"));

        // Refused at the door: nothing is written over the file.
        Assert.Throws<LicenseException>(() => entitlements.Paste(Sign(Claims(to: "Lab 9"))));
        // The refused Paste left the kept code as it was.
        Assert.Equal(code, entitlements.Key);

        // Remove deletes the file and resets both Key and Current to an unlicensed entitlement.
        entitlements.Remove();
        Assert.False(File.Exists(file));
        Assert.Equal("", entitlements.Key);
        Assert.Equal(new Entitlement(null, false), entitlements.Current);
    }

    [Fact]
    public void TheDemoNeitherReadsNorKeepsALicense()
    {
        using var temp = new TempFolder();
        using var kernel = new AppKernel();
        var file = temp.File("license.txt");
        File.WriteAllText(file, "not a license");

        // In the demo with everything granted, the file is not read, so its junk raises no
        // LoadError. Paste and Remove both throw, and the file keeps its text.
        var entitlements = new Entitlements(kernel, file, everything: true, demo: true);
        Assert.Null(entitlements.LoadError);
        Assert.True(entitlements.Allows("flim", "SN-1"));
        Assert.Equal("", entitlements.Key);
        Assert.Throws<InvalidOperationException>(() => entitlements.Paste(Sign(Claims())));
        Assert.Throws<InvalidOperationException>(entitlements.Remove);
        Assert.Equal("not a license", File.ReadAllText(file));
    }
}
