#nullable enable
using Dravario.Forky;
using Dravario.License;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the license, checked: one <see cref="Current"/>, whichever module asks of a
/// feature it holds, under <see cref="Verifier"/>: whatever one's own file or paste holds
/// and checks out, and nothing otherwise: tampered (no valid signature), meant for
/// another application or a newer suite, or signed by another key.
/// <para>
/// Paste, never typing; an expired one does not grant. An unreadable file is not this
/// user's license, and remembers why in <see cref="LoadError"/>. <see cref="Current"/>
/// is which, as one Forky's values, and reckoned upon on its own (a test case wanting a
/// thing to grant something is one, not a license and a host it was taken through).
/// </para> <para>
/// In the Demo there is no license to keep or to read back, and <see cref="Current"/>
/// is the one thing the Demo grants: every feature for any device and any derivative,
/// whatever a file or a <c>--everything</c> wanted of it.
/// </para></summary>
/// <remarks>
/// <paramref name="everything"/>: a Dravario source copy, to try every feature without a
/// license; never the shipped parts, none of a demo build.
/// <paramref name="demo"/>: the Demo's build; the file is neither read nor written,
/// and changing the entitlement asks nothing of Forky.
/// </remarks>
public sealed class Entitlements
{
    /// <summary>The one holding the suite's public key it was built with.</summary>
    public static readonly LicenseVerifier Verifier = new(Convert.FromHexString(PublicKeyHex));

    /// <summary>The key, in the source.</summary>
    public const string PublicKeyHex = "8832a4a59b6bcdca6a700628148f0adcc20d8e990752dd5e3aa29e5e2df8d41f1117af29ece8b5259a32c847a275c887d83ca4cc19852aa2d32c5805323bc49f";

    /// <summary>
    /// Held only so Publish can commit to the kernel loop; the constructor publishes nothing
    /// through it.
    /// </summary>
    readonly AppKernel _kernel;
    /// <summary>
    /// Serialises Paste and Remove so the file on disk and the published entitlement move together;
    /// Current itself is read without the lock.
    /// </summary>
    readonly Lock _gate = new();
    readonly bool _everything;
    readonly bool _demo;
    readonly TimeProvider _time;
    /// <summary>
    /// Written only with Volatile.Write and read with Volatile.Read, so a reader on another thread
    /// sees a whole Entitlement, old or new.
    /// </summary>
    Entitlement _current;

    public Entitlements(AppKernel kernel, string file, bool everything, TimeProvider? time = null, bool demo = false)
    {
        _kernel = kernel;
        File = file;
        _everything = everything;
        _demo = demo;
        _time = time ?? TimeProvider.System;
        LicenseClaims? claims = null;
        // In the Demo a license is neither had nor asked of: the file is not read, and
        // whatever might be in it is not this user's.
        try
        {
            // A missing file is not an error and leaves LoadError null; only a file that exists
            // but fails to read or verify sets it.
            if (!demo && System.IO.File.Exists(file))
                claims = Verifier.Read(System.IO.File.ReadAllText(file));
        }
        catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException)
        {
            // The failure is remembered, not thrown, so a bad file starts the application
            // unlicensed instead of refusing to start.
            LoadError = ex.Message;
        }
        // Everything applies only when no valid license was read: a real license on a source copy
        // is reported as that license, not as everything.
        _current = new(claims, claims is null && everything);
        // Var starts with the same value as Current, so a response and the features agree from the
        // first read.
        Var = new Var<Entitlement>(_current);
    }

    /// <summary>The file the license is had at.</summary>
    public string File { get; }

    /// <summary>Why <see cref="File"/> read back is not this user's license; null when fine.</summary>
    public string? LoadError { get; }

    /// <summary>The <see cref="Current"/>, as a Forky's values: what a response asks.</summary>
    public Var<Entitlement> Var { get; }

    /// <summary>What is granted now.</summary>
    public Entitlement Current => Volatile.Read(ref _current);

    /// <summary>The date the license is checked against.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

    /// <summary>The license as kept in <see cref="File"/>; empty when there is none, and always in the Demo.</summary>
    public string Key =>
        _demo || !System.IO.File.Exists(File) ? "" : System.IO.File.ReadAllText(File).Trim();

    /// <summary>Whether to use this feature by this device now.</summary>
    public bool Allows(string feature, string? device) =>
        Current.Why(feature, device, Today) is null;

    /// <summary>Why not to use this feature by this device now (and how to have it); null when to.</summary>
    public string? Why(string feature, string? device) => Current.Why(feature, device, Today);

    /// <summary>Whether this is the Demo's: <see cref="Current"/> is then
    /// <see cref="Entitlement.Everything"/>, and saying that is the whole summary.</summary>
    public bool IsDemo => _demo;

    /// <summary>The whole license, and where a license is had; for the UI to show about itself.</summary>
    public string Summary =>
        _demo ? "The Demo: every feature for any device; nothing is saved." : Current.Summary(Today);

    /// <summary>
    /// Accepts a license (pasted into the UI, text or file), and has it from then on: the
    /// new entitlement reaches just as well as a load does.
    /// </summary>
    /// <exception cref="InvalidOperationException">This describes the Demo: no license is had of it.</exception>
    /// <exception cref="LicenseException">Malformed, tampered, or for someone else.</exception>
    public LicenseClaims Paste(string text)
    {
        // Checked before the text is even verified, so the Demo refuses a paste whether or not it
        // is valid.
        if (_demo)
            throw Edition.NotInDemo("A license");
        // Checked at the door, so a bad paste is refused rather than remembered: a file
        // with it in would refuse every start after.
        var claims = Verifier.Read(text);
        // Verification runs outside the lock; only the write and the publish are serialised.
        using var scope = _gate.EnterScope();
        // GetDirectoryName is asserted non-null; a bare file name with no folder part would fail
        // here.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
        // Just the code: a pasted message is not this license once it is at the door.
        System.IO.File.WriteAllText(File, LicenseKey.Filter(text) + "\n");
        // A pasted license replaces any everything grant: Everything is false even on a source
        // copy.
        Publish(new(claims, Everything: false));
        return claims;
    }

    /// <summary>Gives the license back: everything while people of the Demo exist, nothing otherwise.</summary>
    /// <exception cref="InvalidOperationException">This describes the Demo: nothing is here to give back.</exception>
    public void Remove()
    {
        // Same refusal as Paste, so the Demo never deletes a file it never reads.
        if (_demo)
            throw Edition.NotInDemo("A license");
        using var scope = _gate.EnterScope();
        // A file that is not there is the same answer to be given back to.
        System.IO.File.Delete(File);
        // Falls back to everything only when constructed with it (a source copy or the Demo),
        // otherwise to unlicensed.
        Publish(new(null, Everything: _everything));
    }

    /// <summary>
    /// Called only under _gate, so two publishes never interleave their two writes.
    /// </summary>
    void Publish(Entitlement entitlement)
    {
        // The value the features keep asking, and the one a response uses: together,
        // never one without the other.
        Volatile.Write(ref _current, entitlement);
        // Runs after the field is written, so a feature can briefly see the new value before a
        // response does, never the reverse.
        _kernel.Loop.Commit(tx => tx.Set(Var, entitlement));
    }
}
