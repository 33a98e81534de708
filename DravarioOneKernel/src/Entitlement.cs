#nullable enable
using Dravario.License;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: what this license is granted to (<see cref="Claims"/>), or everything
/// in the Demo (<see cref="Everything"/>): the Full's statement about the Demo, when there is none.
/// </summary>
public sealed record Entitlement(LicenseClaims? Claims, bool Everything)
{
    /// <summary>Where a license is had.</summary>
    public const string Shop = "www.vendor.example/support";

    /// <summary>
    /// Why this license grants neither this feature nor this device (or has no say about
    /// it); null when it does.
    /// </summary>
    /// <remarks><paramref name="device"/> is asked only of a feature one is in hand of.</remarks>
    public string? Why(string feature, string? device, DateOnly today)
    {
        // The Demo and a source copy with no license answer before the claims are looked at, so
        // neither expiry nor device ever refuses them.
        if (Everything) return null;
        var claims = Claims;
        // Order matters: expiry is told before coverage, so an expired license that lacks the
        // feature is reported as expired.
        if (claims is null) return $"needs a license ({Shop})";
        if (claims.ExpiredOn(today))
            return $"needs a license: this one expired on {claims.Expires:yyyy-MM-dd}";
        if (!claims.Features.Contains(feature))
            return $"needs a license: this one covers {Join(claims.Features)}";
        // An empty device list means any device; a null device skips the device check entirely, so
        // a feature asked without one is granted on features alone.
        if (claims.Devices.Count > 0 && device is not null && !claims.Devices.Contains(device))
            return $"needs a license for {device}: this one names {Join(claims.Devices)}";
        return null;
    }

    /// <summary>What this is, for reading: the licensee, what it covers until when, which license it is.</summary>
    public string Summary(DateOnly today)
    {
        var claims = Claims;
        // Everything with no claims is the Demo or a source copy; claims present always win the
        // summary even when Everything is also set.
        if (claims is null) return Everything
            ? "Everything granted in this build."
            : $"Unlicensed. A license is had at {Shop}.";
        List<string> lines = ["Licensed to " + claims.To];
        lines.Add("Features: " + Join(claims.Features));
        lines.Add(claims.Devices.Count > 0
            ? "Devices: " + Join(claims.Devices)
            : "Devices: any");
        // A null Expires reads as perpetual; the expired wording depends on today, so the same
        // license summarises differently across its last day.
        lines.Add(claims.Expires is { } expires
            ? claims.ExpiredOn(today) ? $"Expired on {expires:yyyy-MM-dd}" : $"Until {expires:yyyy-MM-dd}"
            : "Perpetual");
        if (claims.Upto is { } upto)
            lines.Add($"Suite versions up to {upto}");
        lines.Add("License " + claims.Id);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Items are joined in the collection's own order, so the wording follows how the claims hold
    /// them.
    /// </summary>
    static string Join(IEnumerable<string> items) => string.Join(", ", items);
}
