#nullable enable
using System.Security.Cryptography;
using System.Text.Json;

namespace Dravario.License;

/// <summary>
/// What this is: the one check a license passes: its claims are signed (ECDSA, P-256,
/// SHA-256) by the key this verifier holds, and made for this product in a format it knows.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>The product a license names in its claims.</summary>
    public const string Product = "Dravario.One";

    /// <summary>The newest format of the claims this build reads.</summary>
    public const int Format = 1;

    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    readonly ECParameters _key;

    /// <summary>The public key as the uncompressed point X||Y, 32 bytes each.</summary>
    /// <exception cref="ArgumentException">Not 64 bytes.</exception>
    /// <exception cref="CryptographicException">Not a point on the curve.</exception>
    public LicenseVerifier(byte[] publicKey)
    {
        if (publicKey.Length != 64)
            throw new ArgumentException("A public key is 64 bytes", nameof(publicKey));
        _key = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKey[..32], Y = publicKey[32..] },
        };
        // Imported once here, so a key that is not on the curve is refused when built, not when used.
        using var check = ECDsa.Create(_key);
    }

    /// <summary>The claims of the license in <paramref name="text"/>, a pasted message or just its code.</summary>
    /// <exception cref="LicenseException">Malformed, tampered, signed by another key, or for another application or a newer suite.</exception>
    public LicenseClaims Read(string text)
    {
        var code = LicenseKey.Filter(text);
        var dot = code.IndexOf('.');
        byte[] payload, signature;
        try
        {
            if (dot < 0)
                throw new FormatException();
            payload = Convert.FromBase64String(code[..dot]);
            signature = Convert.FromBase64String(code[(dot + 1)..]);
        }
        catch (FormatException)
        {
            throw new LicenseException(code.Length == 0 ? "No license was given" : "This is not a license");
        }
        bool valid;
        using (var key = ECDsa.Create(_key))
            valid = signature.Length == 64 && key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        if (!valid)
            throw new LicenseException("This license does not check out: it was changed, or signed by another key");
        Claims? claims;
        try
        {
            claims = JsonSerializer.Deserialize<Claims>(payload, Options);
        }
        catch (JsonException)
        {
            claims = null;
        }
        if (claims is null || claims.Product is null || claims.To is null || claims.Id is null || claims.Features is null)
            throw new LicenseException("This license is not readable");
        if (claims.Product != Product)
            throw new LicenseException($"This license is meant for another application ({claims.Product})");
        if (claims.Format > Format)
            throw new LicenseException("This license is for a newer suite: update the application");
        return new(claims.To, claims.Features, claims.Devices ?? [], claims.Expires, claims.Upto, claims.Id);
    }

    /// <summary>The signed claims as they are written.</summary>
    sealed record Claims(string? Product, int Format, string? To, string[]? Features, string[]? Devices,
        DateOnly? Expires, int? Upto, string? Id);
}
