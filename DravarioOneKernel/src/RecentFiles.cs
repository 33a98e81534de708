using System.Linq;
using System.Runtime.InteropServices;
using Dravario.Forky;

namespace Dravario.One.Kernel;

public sealed class RecentFiles
{
	private sealed record Content( string[] Files );
	private const string Format = "one-recent/1";

	/// <summary>The most entries the list keeps.</summary>
	public const int Capacity = 10;

	private readonly AppKernel _kernel;
	private readonly string _file;
	private string[] _files;
	private readonly Lock _gate = new ();

	public RecentFiles( AppKernel kernel, string file )
	{
		_kernel = kernel;
		_file = file;
		(_files, LoadError) = Load( file );
		ListVar = new Var <IReadOnlyList <string>> (_files);
	}

	/// <summary>The Files menu content in MRU order, from the event loop.</summary>
	public Var <IReadOnlyList <string>> ListVar { get; }

	/// <summary>The same content in any thread, gets stale as soon as another thread updates the list.</summary>
	public IReadOnlyList <string> Files => Volatile.Read ( in _files );

	/// <summary>The file was unreadable at launch, its content is set aside.</summary>
	public string? LoadError { get; }

	/// <summary>Moves <paramref name="path"/> to the front of the list, removes the oldest entry over the capacity.</summary>
	public void Add ( string path )
	{
		// One Add at a time, so two concurrent adds cannot each build from the same old list and
		// lose an entry.
		using var _ = _gate.EnterScope ();

		var files = new List <string> { path };
		// Drops any earlier entry for the same path, so a re-added file moves to the front and
		// never appears twice; keeps at most nine others, making ten in all.
		files.AddRange ( _files.Where ( f => !DocumentList.PathComparer.Equals ( f, path ) ).Take ( Capacity - 1 ) );
		var recent = files.ToArray ();

		try
		{
			// Off the event loop - the list is good in memory even if the write fails.
			OneJsonFile.Write ( _file, Format, new Content ( recent ) );
		}
		catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
		{
		}

		// Published only after the write attempt, so other threads never see a list the file write
		// could still be working on.
		Volatile.Write ( ref _files, recent );

		_kernel.Loop.Commit ( tx => tx.Set ( ListVar, recent ) );
	}

	private static (string[] Files, string? Fault) Load ( string file )
	{
		var (content, fault) = OneJsonFile.ReadOrSetAside <Content> ( file, Format, c =>
			c.Files is null || c.Files.Any ( string.IsNullOrEmpty ) ? "a list of files is expected" : null );

		// A longer file is cut to the capacity; an unreadable or absent one gives an empty list.
		return ((content?.Files ?? Array.Empty <string> ()).Take ( Capacity ).ToArray (), fault);
	}
}
