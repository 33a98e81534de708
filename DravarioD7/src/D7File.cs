using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dravario.D7;

/// A D7 file that is open, for reading or writing.
public abstract class D7File : IDisposable
{
	private protected readonly Dictionary<string, string> _attributes = new();
	private protected readonly Dictionary<string, D7DatasetInfo> _datasets = new();

	private protected D7File() { }

	public IReadOnlyDictionary<string, string> Attributes => _attributes;
	public IReadOnlyDictionary<string, D7DatasetInfo> Datasets => _datasets;

	/// Closes the file. Same as <see cref="Dispose"/>.
	public void Close() => Dispose();

	/// Closes the file and finishes any pending I/O.
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing) { }
}

/// Reads the data sets a D7 file holds, through its trailing index. The file
/// can be many times the size of memory — the reader touches only the pages a
/// read aims at.
public sealed class D7FileReader : D7File
{
	// A run of up to 1 MiB, and the most work one worker keeps. A read decodes
	// run by run, so its memory stays here no matter how large the read is.
	private const int RunBytes = 1 << 20;

	private readonly string _path;
	private readonly Dictionary<string, Dataset> _byName = new(StringComparer.Ordinal);

	// One open handle per worker on Windows. On Unix the positional read
	// carries no state, so the one handle serves them all.
	private readonly SafeFileHandle _file;
	private readonly ConcurrentBag<SafeFileHandle> _handles = [];
	private readonly SevenIndex _index;
	private volatile bool _disposed;

	// The testing seam: fired after each run is decoded, so a test can cancel
	// at run boundaries rather than by timing.
	internal Action? RunDecoded;

	public D7FileReader(string filename)
	{
		_path = filename;
		_file = Open(filename);
		try
		{
			// If the index cannot be read, the handle is closed before the error propagates,
			// because no reader exists to dispose it.
			_index = SevenIndex.Open(_file, RandomAccess.GetLength(_file));
		}
		catch
		{
			_file.Dispose();
			throw;
		}

		// The index is ordered by id. Register the data sets in name order.
		foreach (var ds in _index.ById.OrderBy(d => d.Name, StringComparer.Ordinal))
		{
			_byName[ds.Name] = ds;
			_datasets[ds.Name] = ds.Info();
		}

		foreach (var (name, value) in _index.Attributes)
			_attributes[name] = value;
	}

	/// Set when the index was not found and the reader fell back to scanning
	/// the file — an archive that is not whole, or was never closed.
	public bool Recovered => _index.Recovered;

	/// The value of an attribute the file holds.
	/// Raises <see cref="KeyNotFoundException"/> when it has none.
	public string this[string attribute] => _attributes[attribute];

	/// <param name="options">How the reads run. <see langword="null"/> reads them
	/// on the calling thread, which lands in lock-step with the storage.</param>
	public void Read<T>(T[] buffer, string dataset, long offset, int items,
		ParallelOptions? options = null)
		where T : unmanaged => Read<T>(buffer.AsSpan(), dataset, offset, items, options);

	public void Read<T>(Memory<T> buffer, string dataset, long offset, int items,
		ParallelOptions? options = null)
		where T : unmanaged => Read<T>(buffer.Span, dataset, offset, items, options);

	public void Read<T>(Span<T> buffer, string dataset, long offset, int items,
		ParallelOptions? options = null) where T : unmanaged
	{
		var t = Aim(dataset, typeof(T), buffer.Length, offset, items);
		unsafe
		{
			// Pinning the span keeps its address fixed while the workers write through the raw
			// pointer.
			fixed (T* p = &buffer.GetPinnableReference())
				ReadTargets([t with { Dst = (nint)p }], options);
		}
	}

	public void Read(ReadOnlySpan<D7Column> columns, long offset, int items,
		ParallelOptions? options = null)
	{
		var targets = new Target[columns.Length];
		for (var i = 0; i < columns.Length; i++)
		{
			var c = columns[i];
			targets[i] = Aim(c.Dataset, c.ElementType, c.Length, offset, items);
		}

		unsafe
		{
			var pins = new MemoryHandle[columns.Length];
			try
			{
				// Each pin is stored before the pointer is taken, so the finally block releases
				// every pin that was made, even if a later one throws.
				for (var i = 0; i < columns.Length; i++)
					targets[i] = targets[i] with
					{
						Dst = (nint)(pins[i] = columns[i].Pin()).Pointer
					};
				ReadTargets(targets, options);
			}
			finally
			{
				// A slot that was never pinned holds a default handle, and disposing it does
				// nothing.
				foreach (var p in pins)
					p.Dispose();
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		// Disposing twice does nothing, and a finalizer call (disposing false) leaves the handles
		// to their own finalizers.
		if (!disposing || _disposed)
			return;
		_disposed = true;
		while (_handles.TryTake(out var h))
			h.Dispose();
		_file.Dispose();
	}

	// --- Targets: where a value run lands, and the pages the reads come from.

	private readonly record struct Target(Dataset Ds, nint Dst, long First, long Count);

	private readonly record struct Work(long Offset, int Target, long Page);

	// Consecutive pages, as few reads as may be.
	private readonly record struct Run(int From, int To, long Start, long End);

	private Target Aim(string dataset, Type type, long length, long offset, int items)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_byName.TryGetValue(dataset, out var ds))
			throw new ArgumentException($"No dataset '{dataset}' in {_path}.", nameof(dataset));
		if (type != ds.ClrType)
			throw new ArgumentException(
				$"Dataset '{dataset}' is of type '{ds.ClrType}', " +
				$"but the provided buffer is of type '{type}'.");
		ArgumentOutOfRangeException.ThrowIfNegative(offset);
		ArgumentOutOfRangeException.ThrowIfNegative(items);
		// Written as offset > Items - items rather than offset + items > Items, so a huge offset
		// cannot overflow the sum. Example: Items 100, items 30 allows offsets 0 to 70.
		if (offset > ds.Items - items)
			throw new ArgumentOutOfRangeException(nameof(items),
				$"Items [{offset}, {offset + items}) of '{dataset}', " +
				$"which has {ds.Items}.");

		var count = items * ds.ItemElems;
		if (length < count)
			throw new ArgumentException(
				$"A buffer of {length} for {count} values.", "buffer");
		return new Target(ds, 0, offset * ds.ItemElems, count);
	}

	/// Reads the runs the pages cut the reads into, <see cref="RunBytes"/> at a
	/// time, decodes each onto its targets, and takes each down as it goes — a
	/// worker's memory is a run of storage and a page's members, wherever the
	/// read starts.
	private void ReadTargets(Target[] targets, ParallelOptions? options)
	{
		var (work, runs) = Plan(targets);
		if (runs.Count == 0)
			return;

		// No options: the runs go down on the calling thread, one after another.
		if (options is null)
		{
			// One worker, and so one handle and one set of buffers, serves every run in turn.
			var w = Rent();
			try
			{
				foreach (var r in runs)
					ReadRun(w, r, work, targets);
			}
			finally
			{
				Return(w);
			}
			return;
		}

		// The runs, not the pages, are the unit: a worker reads one run in one
		// call.
		Parallel.For(0, runs.Count, options, Rent,
			(r, _, w) =>
			{
				// Each run writes to its own part of the destinations, so workers never share
				// output values.
				ReadRun(w, runs[r], work, targets);
				return w;
			},
			Return);
	}

	/// Sorts the page reads into ascending order by file offset, and cuts the
	/// order into runs that span at most <see cref="RunBytes"/> of the file.
	private (Work[] Work, List<Run> Runs) Plan(Target[] targets)
	{
		List<Work> work = [];
		for (var t = 0; t < targets.Length; t++)
		{
			var (ds, _, first, count) = targets[t];
			if (count == 0)
				continue;
			var p0 = first / ds.PerPage;
			// The last page holding a value of the range. Example: PerPage 1000, first 2500, count
			// 1000 gives pages 2 and 3.
			var p1 = (first + count - 1) / ds.PerPage;
			for (var p = p0; p <= p1; p++)
				work.Add(new Work(ds.Pages[p], t, p));
		}

		// Pages from every target are sorted by file offset, so pages that sit next to each other
		// on disk fall into one run even when they belong to different data sets.
		work.Sort((a, b) => a.Offset.CompareTo(b.Offset));

		List<Run> runs = [];
		for (var i = 0; i < work.Count;)
		{
			var from = i;
			var start = work[i].Offset;
			var end = _index.NextStart(start);
			for (; i + 1 < work.Count; i++)
			{
				// A run grows while the end of its next page stays within RunBytes of the run's
				// start. A single page longer than RunBytes still forms a run of its own.
				var next = _index.NextStart(work[i + 1].Offset);
				if (next - start > RunBytes)
					break;
				end = next;
			}

			runs.Add(new Run(from, i, start, end));
			// Steps past the last page taken into the run, which the inner loop left at i.
			i++;
		}

		return (work.ToArray(), runs);
	}

	/// Fetches a run with one read — the whole run, however many pages it holds —
	/// then hands each of its pages to the one reads were aimed at, so a page is
	/// fetched once and decoded once.
	private unsafe void ReadRun(Worker w, Run run, Work[] work, Target[] targets)
	{
		// A run fits in an int because only a lone page can push it past RunBytes.
		var n = (int)(run.End - run.Start);
		if (w.Io.Length < n)
		{
			// The pooled buffer is swapped for a larger one only when a run outgrows it, so later
			// runs reuse it.
			ArrayPool<byte>.Shared.Return(w.Io);
			w.Io = ArrayPool<byte>.Shared.Rent(n);
		}

		var got = Seven.ReadAt(w.Handle, w.Io.AsSpan(0, n), run.Start);

		fixed (byte* buf = w.Io)
		{
			for (var i = run.From; i <= run.To; i++)
			{
				var (offset, target, page) = work[i];
				var entryLength = Seven.ReadEntry(buf, got, run.Start,
					offset, ref w.Entry, out var p, out _, out _);
				// Cut never returns, so a negative length never reaches PageInto.
				if (entryLength < 0)
					Cut(targets[target].Ds, page);
				fixed (byte* entry = w.Entry)
					PageInto(targets[target], page, p != null ? p : entry, entryLength,
						w.Page);
			}
		}

		RunDecoded?.Invoke();
	}

	/// Whole pages decode straight into the caller's destination; a page the
	/// read covers only in part decodes to a scratch, and only the values asked
	/// for are copied.
	private static unsafe void PageInto(in Target t, long page, byte* data, int len,
		byte[] buffer)
	{
		var ds = t.Ds;
		var per = ds.PerPage;
		var start = page * per;
		var lo = Math.Max(t.First, start);
		var hi = Math.Min(t.First + t.Count, start + per);
		// The destination moves by how far lo sits past the target's first value. Example: First
		// 2500, page 3 of 1000 per page gives lo 3000, which lands 500 elements in.
		var dst = (byte*)(t.Dst + (nint)((lo - t.First) * ds.ElemBytes));

		// The page lies wholly inside the target, so every one of its PerPage values decodes
		// straight into the caller's memory without a copy.
		if (lo == start && hi == start + per)
		{
			var n = Decode.Page(ds, data, len, dst, per);
			if (n != per)
				Short(ds, page, n);
			return;
		}

		fixed (byte* p = buffer)
		{
			var n = Decode.Page(ds, data, len, p, per);
			var last = page == ds.Pages.Length - 1;
			// Only the file's last page may hold fewer than PerPage values, and even that page
			// must still reach hi.
			if ((n < per && !last) || start + n < hi)
				Short(ds, page, n);
			var bytes = (int)((hi - lo) * ds.ElemBytes);
			new ReadOnlySpan<byte>(p + (lo - start) * ds.ElemBytes, bytes)
				.CopyTo(new Span<byte>(dst, bytes));
		}
	}

	/// Everything one worker keeps: the file handle, and the buffers that hold
	/// a run's fetched span, a page's entry, and a page's uncompressed members.
	/// Allocated once and reused across reads — never once per page.
	private sealed class Worker(SafeFileHandle handle, int bytesPerPage)
	{
		public readonly SafeFileHandle Handle = handle;
		public byte[] Io = ArrayPool<byte>.Shared.Rent(RunBytes);
		/// <summary>
		/// It starts at 64 KiB; ReadEntry receives it by ref, so it may swap in a larger array.
		/// </summary>
		public byte[] Entry = new byte[65536];
		public readonly byte[] Page = new byte[bytesPerPage];
	}

	private Worker Rent() => new(TakeHandle(), _index.BytesPerPage);

	private void Return(Worker w)
	{
		ArrayPool<byte>.Shared.Return(w.Io);
		GiveHandle(w.Handle);
	}

	/// On POSIX a read names its own offset, so the one open handle serves every
	/// thread at once; on Windows each concurrent reader needs its own.
	private SafeFileHandle TakeHandle()
		=> OperatingSystem.IsWindows()
			? _handles.TryTake(out var h) ? h : Open(_path)
			: _file;

	private static SafeFileHandle Open(string path)
		=> File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

	private void GiveHandle(SafeFileHandle h)
	{
		// The shared handle is closed only by Dispose and is never pooled.
		if (h == _file)
			return;
		// A worker that finishes after Dispose closes its handle, since nothing would ever take it
		// from the pool again.
		if (_disposed)
			h.Dispose();
		else
			_handles.Add(h);
	}

	// A page or entry cut off by the read's end, or short for the data set's
	// element count: the file is damaged, not the caller's request wrong.

	[DoesNotReturn]
	private static void Cut(Dataset ds, long page)
		=> throw new InvalidDataException($"page {page} of {ds.Name} runs past the data");

	[DoesNotReturn]
	private static void Short(Dataset ds, long page, int n)
		=> throw new InvalidDataException(
			$"page {page} of {ds.Name} holds {n} values");
}
