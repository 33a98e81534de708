using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dravario.Forky;

namespace Dravario.One.Kernel;

[JsonConverter ( typeof ( JsonStringEnumConverter <Theme> ) )]
public enum Theme { System, Light, Dark }

[JsonConverter ( typeof ( JsonStringEnumConverter <RemoteAccess> ) )]
public enum RemoteAccess { Off, Network }

public sealed class Settings : IDisposable
{
	public const long Gigabyte = 1024L * 1024 * 1024;
	private const string Format = "one-settings/1";

	/// <summary>The physical memory of the machine the app runs on.</summary>
	public static long MachineBytes { get; } = GC.GetGCMemoryInfo ().TotalAvailableMemoryBytes;

	/// <summary>A quarter of <see cref="MachineBytes"/>, the default memory the computations of suspended cells keep.</summary>
	public static long DefaultHeldBytes => MachineBytes / 4;

	/// <summary>
	/// The remote access argument, when given, pins the value so it cannot be changed through
	/// SetRemoteAccess.
	/// </summary>
	public Settings
	(
		AppKernel kernel, string file, RemoteAccess? remoteAccess = null )
	{
		_kernel = kernel;
		// A full path keeps the watched directory and file name well defined whatever the current
		// directory is later.
		_file = Path.GetFullPath ( file );
		_pinned = remoteAccess;

		// An unreadable file is set aside - the next change writes a good one.
		var (content, fault) = OneJsonFile.ReadOrSetAside <Content> ( _file, Format, Fault );
		(_content, LoadError) = (content ?? new Content (), fault);

		ThemeVar = new Var <Theme> ( _content.Theme );
		RemoteAccessVar = new Var <RemoteAccess> ( RemoteAccess );
		HeldBytesVar = new Var <long> ( HeldBytes );
		WorkspacesVar = new Var <ImmutableSortedDictionary <string, JsonElement>> ( _content.Workspaces );
		// Started last so a reload cannot publish to vars that do not exist yet.
		_watcher = Watch ();
	}

	/// <summary>Not a data source, a user preference.</summary>
	public Var <Theme> ThemeVar { get; }

	public Theme Theme => Volatile.Read ( in _content ).Theme;

	public Var <RemoteAccess> RemoteAccessVar { get; }

	/// <summary>The pinned remote access if there is one, else the saved one.</summary>
	public RemoteAccess RemoteAccess => _pinned ?? Volatile.Read ( in _content ).RemoteAccess;

	/// <summary>The build pins the remote access: SetRemoteAccess refuses.</summary>
	public bool RemoteAccessPinned => _pinned is not null;

	/// <summary>
	/// How much memory the computations of suspended cells keep. Until it is set,
	/// this is 1/4 of the memory the machine has.
	/// </summary>
	public Var <long> HeldBytesVar { get; }

	/// <summary>Null while the default is in effect.</summary>
	public double? HeldGigabytes => Volatile.Read ( in _content ).HeldGigabytes;

	public long HeldBytes => Bytes ( Volatile.Read ( in _content ).HeldGigabytes );

	/// <summary>The saved workspaces, by view.</summary>
	public Var <ImmutableSortedDictionary <string, JsonElement>> WorkspacesVar { get; }

	public JsonElement? GetWorkspaces ( string view )
		=> Volatile.Read ( in _content ).Workspaces.TryGetValue ( view, out var w ) ? w : null;

	/// <summary>The settings are in effect, but the file was unreadable at launch, its content is set aside.</summary>
	public string? LoadError { get; }

	public void SetTheme ( Theme theme )
		=> Change ( c => c with { Theme = theme } );

	public void SetRemoteAccess ( RemoteAccess access )
	{
		if ( _pinned is { } p )
			throw new InvalidOperationException ( $"Remote access is always {p} in this build" );

		Change ( c => c with { RemoteAccess = access } );
	}

	public void SetHeldGigabytes ( double? gigabytes )
	{
		// The negated form also rejects NaN, which fails every comparison.
		if ( gigabytes is { } g && !( g >= 0 && double.IsFinite ( g ) ) )
			throw new ArgumentOutOfRangeException ( nameof ( gigabytes ), $"a held memory of {g} GB" );

		Change ( c => c with { HeldGigabytes = gigabytes } );
	}

	/// <summary>Null removes the view's workspaces.</summary>
	public void SetWorkspaces ( string view, JsonElement? workspaces )
		=> Change ( c => c with
		{
			// A session is mutable, the saved one is not - store its own copy.
			Workspaces = workspaces is { } w ? c.Workspaces.SetItem ( view, w.Clone () ) : c.Workspaces.Remove ( view )
		} );

	/// <summary>
	/// Gigabytes are binary, 1.5 gives 1610612736 bytes; a value past the long range gives no
	/// exception.
	/// </summary>
	private static long Bytes ( double? gigabytes ) => gigabytes is { } g ? (long) ( g * Gigabyte ) : DefaultHeldBytes;

	/// <summary>The fault of an unreadable content, null if it is good.</summary>
	private static string? Fault ( Content c )
		=> !Enum.IsDefined ( c.Theme ) ? $"no theme {(int) c.Theme}"
		: !Enum.IsDefined ( c.RemoteAccess ) ? $"no remote access {(int) c.RemoteAccess}"
		: c.HeldGigabytes is { } g && !( g >= 0 && double.IsFinite ( g ) ) ? $"a held memory of {g} GB"
		: c.Workspaces is null ? "workspaces null" : null;

	/// <summary>The single write path, does nothing if nothing changed.</summary>
	private void Change ( Func <Content, Content> change )
	{
		using var _ = _gate.EnterScope ();
		var content = change ( _content );
		// Record equality here uses the custom Equals, so setting a value it already has writes
		// nothing and publishes nothing.
		if ( content == _content )
			return;

		try
		{
			// Off the event loop - the setting is in effect in memory even if the write fails.
			OneJsonFile.Write ( _file, Format, content );
		}
		catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
		{
		}

		Publish ( content );
	}

	/// <summary>Makes the settings current in memory and pushes them to the vars.</summary>
	private void Publish ( Content content )
	{
		// Written before the commit so thread readers see the new content no later than the vars
		// on the event loop.
		Volatile.Write ( ref _content, content );
		_kernel.Loop.Commit ( tx =>
		{
			tx.Set ( ThemeVar, content.Theme );
			// A pinned value always wins over the saved one, even if the file was edited from
			// outside.
			tx.Set ( RemoteAccessVar, _pinned ?? content.RemoteAccess );
			tx.Set ( HeldBytesVar, Bytes ( content.HeldGigabytes ) );
			tx.Set ( WorkspacesVar, content.Workspaces );
		} );
	}

	private FileSystemWatcher? Watch ()
	{
		try
		{
			var dir = Path.GetDirectoryName ( _file )!;
			Directory.CreateDirectory ( dir ); // Watcher throws for a directory that does not exist
			var watcher = new FileSystemWatcher ( dir, Path.GetFileName ( _file ) )
			{
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
			};
			watcher.Changed += ( _, _ ) => Reload ();
			watcher.Created += ( _, _ ) => Reload ();
			// Renamed covers writers that replace the file by renaming a temporary one over it.
			watcher.Renamed += ( _, _ ) => Reload ();
			watcher.EnableRaisingEvents = true;
			return watcher;
		}
		catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException or ArgumentException )
		{
			// Without a watcher the settings still work, but outside edits are no longer picked
			// up.
			return null;
		}
	}

	/// <summary>
	/// The file changed from the outside. Adopts only a content that is good and different.
	/// </summary>
	private void Reload ()
	{
		// Shares the gate with Change so a reload cannot interleave with a write.
		using var _ = _gate.EnterScope ();
		Content content;
		int attempt = 0;
		while ( true )
		{
			try
			{
				content = OneJsonFile.Read <Content> ( _file, Format );
				break;
			}
			catch ( IOException ) when ( attempt < 5 )
			{
				Thread.Sleep ( 20 ); // the writer is not done
			}
			catch ( Exception ex ) when ( ex is InvalidDataException or IOException or UnauthorizedAccessException )
			{
				return;
			}
			attempt++;
		}

		// Only good content is adopted, and only when it differs, so our own writes echoed back by
		// the watcher publish nothing new.
		if ( Fault ( content ) is null && content != _content )
			Publish ( content );
	}

	public void Dispose () => _watcher?.Dispose ();

	private readonly Lock _gate = new ();
	private readonly AppKernel _kernel;
	private readonly string _file;
	private readonly FileSystemWatcher? _watcher;
	/// <summary>Null when remote access is configurable.</summary>
	private readonly RemoteAccess? _pinned;
	private Content _content;

	private sealed record Content
	(
		Theme Theme = Theme.System,
		RemoteAccess RemoteAccess = RemoteAccess.Off,
		double? HeldGigabytes = null )
	{
		/// <summary>
		/// Workspaces are compared element by element with DeepEquals, since JsonElement has no
		/// value equality; otherwise a reload of identical content would count as a change and
		/// republish.
		/// </summary>
		public bool Equals ( Content? other )
			=> other is not null && Theme == other.Theme && RemoteAccess == other.RemoteAccess
			&& HeldGigabytes == other.HeldGigabytes && Workspaces.Count == other.Workspaces.Count
			&& Workspaces.All ( w => other.Workspaces.TryGetValue ( w.Key, out var o ) && JsonElement.DeepEquals ( w.Value, o ) );
		/// <summary>
		/// Hashes only the workspace count, which is consistent with Equals because equal contents
		/// always have equal counts.
		/// </summary>
		public override int GetHashCode () => HashCode.Combine ( Theme, RemoteAccess, HeldGigabytes, Workspaces.Count );
		public ImmutableSortedDictionary <string, JsonElement> Workspaces { get; init; } = ImmutableSortedDictionary < string, JsonElement >.Empty;
	}
}
