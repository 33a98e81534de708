#nullable enable
namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the distribution, as opposed to the license.
/// The Full is licensed and refuses to run without one.
/// The Demo is the same built once more, under another stamp; it is unlicensed and
/// grants everything, and the difference asked of it is that nothing it does is kept.
/// <para>
/// This is not piracy protection.
/// There is nothing in an assembly that cannot be opened somewhere else, and the
/// Demo's grant happens inside the open source.
/// What makes it worth nothing is that there is nothing private about it: both halves
/// are this repository, so building the Demo costs nothing and needs no stolen code.
/// The check that the Full is licensed is not any better placed (its public key is in
/// the same open source), and that is not a reason for the Full to ship unlicensed.
/// </para></summary>
public sealed record Edition(bool IsDemo)
{
    /// <summary>
    /// What a Full is: one verifier, one public key, the one the shop signs with; not
    /// two reasons to believe a license (<see cref="Entitlements"/> completes the door).
    /// </summary>
    public static readonly Edition Full = new(IsDemo: false);

    /// <summary>What this distribution is stamped with, for whatever would rather name it than check it.</summary>
    public const string Mark = "Dravario.One.Demo";

    /// <summary>Has a change the Demo keeps nothing refused, and answered when it is.</summary>
    public static InvalidOperationException NotInDemo(string what) =>
        new($"{what} is not in the Demo");

    /// <summary>
    /// Refuses, when this is the Demo, a change whose being shown back after a restart
    /// is not the point: the license is handled in <see cref="Entitlements"/>; the
    /// settings in <see cref="Settings"/>; the recent documents in
    /// <see cref="RecentFiles"/>.
    /// </summary>
    public void Refuse(string what)
    {
        // Throws rather than returning a flag, so a caller cannot carry on and half-save in the
        // Demo; in the Full this never throws, whatever is passed.
        if (IsDemo)
            throw NotInDemo(what);
    }
}
