#nullable enable
namespace Dravario.License;

/// <summary>
/// What this is: what a license says, once its signature checks out: whom it is for, the
/// features and devices it covers, until when, and which license it is.
/// </summary>
/// <remarks>An empty <see cref="Devices"/> is any device; a null <see cref="Expires"/> never expires.</remarks>
public sealed record LicenseClaims(string To, IReadOnlyList<string> Features, IReadOnlyList<string> Devices,
    DateOnly? Expires, int? Upto, string Id)
{
    /// <summary>Whether the license is past its last day on <paramref name="today"/>; the day itself still counts.</summary>
    public bool ExpiredOn(DateOnly today) => Expires is { } last && today > last;
}

/// <summary>A text that is no license this build takes; the message is said to the user as it is.</summary>
public sealed class LicenseException(string message) : Exception(message);
