namespace Dravario.One.Flim;

using System.Buffers;
using System.Collections.Concurrent;
using Dravario.Forky;
using Dravario.One.Kernel;

/// <summary>
/// Which root and regions to fit, against what, drawing the result back: 
/// the surface's job, and the reason a measured decay is fitted here and 
/// not in the surface.
/// </summary>
public sealed class FlimFits : IDisposable
{
	/// <summary>
	/// Decay analysis: its key feature on every surface.
	/// </summary>
	public const string Feature = "flim";

	private readonly Document<FlimAnalysis> _document;
	private readonly FlimGraph _graph;
	private readonly Entitlements _entitlements;
	private readonly IFlimExport? _export;
	private readonly Lock _gate = new();
	private CancellationTokenSource? _stop;
	private Task<FitJob> _run = Task.FromResult(FitJob.Idle);
	private bool _disposed;


	public FlimFits(
		Document document,
		FlimGraph graph,
		Entitlements entitlements,
		IFlimExport? export = null)
	{
		_graph = graph;
		_entitlements = entitlements;
		_export = export;
		_document = (Document<FlimAnalysis>)document;
		Threads = Environment.ProcessorCount;
	}


	/// <summary>
	/// What is running and what it is drawing.
	/// </summary>
	public Var<FitJob> Job => _graph.Job;


	/// <summary>
	/// The current job, as one awaits it. <c>Idle</c> until a job has been 
	/// started.
	/// </summary>
	public Task<FitJob> Latest { get { lock (_gate) return _run; } }


	/// <summary>
	/// How many threads a job fans out to: the host's logical processors 
	/// unless set otherwise.
	/// </summary>
	public int Threads { get; set; }


	/// <summary>
	/// A single region's result landed, for the surface to follow it 
	/// without polling the analysis for it.
	/// </summary>
	public event Action<int, int, FlimResult>? Fitted;

	/// <summary>
	/// A batch's exports landed up to a count, for the surface to say so.
	/// </summary>
	public event Action<int>? Exported;


	/// <summary>
	/// Fit the active region's pooled decay: the right-panel view, and 
	/// which region a surface's fields speak of when there is more than 
	/// one.
	/// </summary>
	public Task<FitJob> FitActive() => Fit(active: true);


	/// <summary>
	/// Fit every region of every frame, the frames' roots included.
	/// </summary>
	public Task<FitJob> FitAll() => Fit(active: false);


	/// <summary>
	/// Fit an IRF sigma: to the shifted reference by default, to a measured 
	/// response when one is given, then fit the active region with it.
	/// </summary>
	public Task<FitJob> FindIrf(bool fromResponse = false) =>
		Fit(active: true, find: fromResponse);


	/// <summary>
	/// Find the lifetimes the pooled decay carries, take them with their 
	/// IRF into the active region's model and fit it.
	/// </summary>
	public Task<FitJob> FindLifetimes() => Start(new(0, FlimModel.MaxLifetimes, true)
		{ Lifetimes = true }, async ct =>
	{
		var said = default(string?);
		var decay = default(PooledDecay?);
		var choice = default(LifetimeChoice?);

		try
		{
			await _document.WhenSettled(ct);
			Gate();

			decay = _graph.Root.Decay.Value ??
				throw new InvalidOperationException(
					_graph.Recording.Problem.Value ?? "no decay to fit");

			var analysis = _document.Content.Value;
			var (frame, region) = Picked(analysis);
			var model = analysis.ModelOf(frame, region);

			// The progress callback reports each lifetime step out of a fixed six.
			var found = choice = new GaussIrfFitter().FindLifetimes(decay, model,
				_graph.RootRow.Row.Value?.Name ?? "the frame", analysis.DtRange, ct,
				k => Commit(new(k, FlimModel.MaxLifetimes, true) { Lifetimes = true }));

			Update(a => a.WithModel(frame, region, m => m with
			{
				Kind = ModelKind.GaussIrf,
				Irf = found.Irf,
				Lifetimes = found.Lifetimes,
			}));

			// The fit runs inside this job on the same token, so Stop cancels both the search and
			// the fit.
			said = (await Run(active: true, ct)).Said;

			// With no error recorded there is nothing to have fallen back 
			// from, so what is shown is the fit.
			if (said == null)
				Update(a => a with { Display = a.Display with { Mode = FlimMode.Fitted } });
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Only a cancellation we asked for counts as stopped; any other cancellation is
			// reported by its message.
			said = "stopped";
		}
		catch (Exception x)
		{
			said = x.Message;
		}

		var done = new FitJob(choice?.Lifetimes.Count ?? 0, FlimModel.MaxLifetimes, false, said)
			{ Lifetimes = true, Deviances = choice?.Deviances, Stopped = choice?.Stopped };
		Commit(done);
		return done;
	});


	/// <summary>
	/// Guess the analysed range of delay times from the recording; nothing 
	/// is fitted.
	/// </summary>
	public Task<FitJob> GuessDtRange() => Start(new(0, 0, true)
		{ Range = true }, async ct =>
	{
		var said = default(string?);

		try
		{
			await _document.WhenSettled(ct);
			Gate();

			var recording = _graph.Recording.Recording.Value ??
				throw new InvalidOperationException(
					_graph.Recording.Problem.Value ?? "no recording");
			// The last argument is passed through as a fixed limit to the guess.
			var range = DtRangeFinder.Guess(recording,
				_document.Content.Value.TdcChannel,
				new() { CancellationToken = ct, MaxDegreeOfParallelism = Threads },
				16_777_216);

			_document.Loop.Commit(tx => tx.Update(_document.Content,
				analysis => analysis with { DtRange = range }));
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			said = "stopped";
		}
		catch (Exception x)
		{
			said = x.Message;
		}

		var done = new FitJob(0, 0, false, said) { Range = true };
		Commit(done);
		return done;
	});


	/// <summary>
	/// Stop a running job at the end of the region in hand, leaving what 
	/// was fitted.
	/// </summary>
	public void Stop()
	{
		lock (_gate) _stop?.Cancel();
	}


	public void Dispose()
	{
		var run = default(Task<FitJob>);

		lock (_gate)
		{
			_disposed = true;
			_stop?.Cancel();
			run = _run;
		}

		// The wait is bounded, so disposing never hangs on a job that ignores its token; after two
		// seconds the job may still be finishing and committing.
		run.Wait(TimeSpan.FromSeconds(2));
	}


	private (int Frame, int Region) Picked(FlimAnalysis analysis)
	{
		// Clamped so a stale active frame past the end still picks the last frame; with no frames
		// at all the index is -1 and indexing throws.
		var frame = Math.Clamp(_graph.ActiveFrame.Value, 0, analysis.Frames.Count - 1);
		var wanted = _graph.SelectedRegion.Value;
		// A selected region beyond this frame's regions falls back to -1, the frame's root.
		var region = wanted < analysis.Frames[frame].Regions.Count ? wanted : -1;
		return (frame, region);
	}


	private Task<FitJob> Fit(bool active, bool? find = null)
	{
		var analysis = _document.Content.Value;
		var (frame, region) = Picked(analysis);
		var current = analysis.ModelOf(frame, region);

		// Checked before the job starts so the caller gets the error at once; a find skips it
		// because it supplies the IRF itself.
		if (find == null && current is { Kind: ModelKind.GaussIrf, Irf: null })
			throw new InvalidOperationException("no IRF: find one first");

		if (find == null && current is { Kind: ModelKind.MeasuredIrf,
			Response: null })
			throw new InvalidOperationException("no response: name one first");

		return Start(new(0, 0, true)
			{ Irf = find != null }, async stop =>
		{
			// A failed find ends the job with its own failed result; the region is fitted only
			// once a sigma was stored.
			if (find is { } fromResponse && await Find(fromResponse, stop) is { } failed)
				return failed;

			return await Run(active, stop);
		});
	}


	/// <summary>
	/// Export every frame of the document under the folder.
	/// </summary>
	public Task<FitJob> ExportAll(string folder)
	{
		ArgumentException.ThrowIfNullOrEmpty(folder);

		if (_export == null)
			throw Edition.NotInDemo("Export");

		return Start(new(0, 0, true) { Export = true }, async stop =>
		{
			var said = default(string?);
			var done = 0;
			var total = 0;

			try
			{
				await _document.WhenSettled(stop);

				_export.Frames(folder, Threads, (d, t) =>
				{
					(done, total) = (d, t);
					// Every progress step is committed, but only counts past zero are raised to
					// listeners.
					Commit(new(d, t, true) { Export = true });

					if (d > 0)
						Exported?.Invoke(d);
				}, stop);
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested)
			{
				said = "stopped";
			}
			catch (Exception x)
			{
				said = x.Message;
			}

			var finished = new FitJob(done, total, false, said) { Export = true };
			Commit(finished);
			return finished;
		});
	}


	/// <summary>
	/// Run one job: one at a time, on a task of its own so the surface 
	/// never waits on it.
	/// </summary>
	private Task<FitJob> Start(FitJob first,
		Func<CancellationToken, Task<FitJob>> work)
	{
		using (_gate.EnterScope())
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			// An export is not gated on the fitting feature.
			if (first.Export == false)
				Gate();

			// Only one job at a time: a second start while one runs throws rather than queueing,
			// and a finished or faulted run lets the next one in.
			if (_run.IsCompleted == false)
				throw new InvalidOperationException("a job is running: Stop it");

			// The token source is replaced before the run starts, so Stop always cancels the job
			// just started and not an earlier one.
			var stop = _stop = new();
			Commit(first);
			// Assigned under the lock, so Latest and the running check never see a started job
			// missing from the field.
			return _run = Task.Run(() => work(stop.Token));
		}
	}


	private void Gate()
	{
		var why = _entitlements.Why(Feature,
			_graph.Recording.Recording.Value?.Serial);

		if (why != null)
			throw new InvalidOperationException($"FLIM analysis {why}");
	}


	/// <summary>
	/// Find the sigma on the active region's pooled decay, against the 
	/// shifted reference or against a measured response: null once found, 
	/// the failed job otherwise.
	/// </summary>
	private async Task<FitJob?> Find(bool fromResponse, CancellationToken ct)
	{
		var total = 3;
		var said = default(string?);

		try
		{
			await _document.WhenSettled(ct);
			Gate();

			var decay = _graph.Root.Decay.Value ??
				throw new InvalidOperationException(
					_graph.Recording.Problem.Value ?? "no decay to find an IRF on");

			var analysis = _document.Content.Value;
			var (frame, region) = Picked(analysis);
			var model = analysis.ModelOf(frame, region);
			var dt = analysis.DtRange;
			var label = _graph.RootRow.Row.Value?.Name ?? "the frame";

			var irf = fromResponse
				? GaussIrfFitter.FindIrfInResponse(Response().Decay,
					GaussIrfFitter.Window(decay, model, dt),
					Response().Name, ct)
				: new GaussIrfFitter().FindIrf(decay, model, label, dt, ct,
					k => Commit(new(k, total, true) { Irf = true }));

			Update(a => a.WithModel(frame, region, m => m with { Irf = irf }));
			return null;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			said = "stopped";
		}
		catch (Exception x)
		{
			said = x.Message;
		}

		var failed = new FitJob(0, 0, false, said) { Irf = true };
		Commit(failed);
		return failed;
	}


	/// <summary>
	/// Run a fitting over the document: the active frame's active region, 
	/// or every region of every frame in a pool.
	/// </summary>
	private async Task<FitJob> Run(bool active, CancellationToken ct)
	{
		var done = 0;
		var total = 0;
		var said = default(string?);

		try
		{
			// Pull fresh what might be stale: the queries settle first.
			await _document.WhenSettled(ct);
			Gate();

			var analysis = _document.Content.Value;
			var recording = _graph.Recording.Recording.Value ??
				throw new InvalidOperationException(
					_graph.Recording.Problem.Value ?? "no recording");
			var index = _graph.Index.Index.Value;
			var frames = analysis.Frames;
			var dtRange = analysis.DtRange;

			(int, int[])[] which = active
				? [(Picked(analysis).Frame, new[] { Picked(analysis).Region })]
				: frames.Select((frame, f) =>
					(f, Enumerable.Range(-1, frame.Regions.Count + 1).ToArray())).ToArray();

			total = which.Sum(w => w.Item2.Length);
			Commit(new(0, total, true));

			var read = _graph.Photons.Photons.Value;
			var pooled = _graph.RegionDecays.Decays.Value;
			var maps = new ConcurrentDictionary<ValueList<RegionOutline>, Lazy<RegionMap>>();
			// With more than one frame, parallelism is spent across frames and each frame reads
			// and pools on one thread; a single frame instead spreads its own reading and pooling
			// over Threads.
			var each = which.Length > 1
				? null
				: new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Threads };

			// Starts at -1 so the first increment hands out frame 0; each worker takes the next
			// unclaimed frame.
			var next = -1;

			void Scout()
			{
				var fitter = new RootFitter
				{
					Threads = which.Length > 1 ? 1 : Threads,
				};

				// A fan, not a chunking: one frame's regions mostly hold 
				// few photons, more workers than regions would idle, and 
				// a costly region mustn't strand behind cheap ones.
				for (var w = Interlocked.Increment(ref next); w < which.Length;
					w = Interlocked.Increment(ref next))
				{
					ct.ThrowIfCancellationRequested();

					var (frame, ks) = which[w];
					var info = frames[frame];
					var (@from, stop) = ResultsBot.Span(info, index);
					var photons = Read(recording, index, analysis, info, read, each);
					var outlines = new ValueList<RegionOutline>(info.Regions.Select(r => r.Outline));
					var regions = default(PooledDecay[]?);

					// Pooled only when a region is actually fitted and at most once per frame, so
					// a root-only frame never builds a map.
					PooledDecay[] Regions()
					{
						if (regions == null)
						{
							// A held pool is trusted when it is on the same 
							// laid map and read photons; the lazy map is 
							// made only when a frame actually has to pool.
							regions = pooled is { Of: var of, Map.Outlines: var laid } &&
								of == photons && laid == outlines ? pooled.Decays :
							maps.GetOrAdd(outlines, o => new(() =>
								RegionMap.Build(o, recording.Positions)))
								.Value
								.Pool(photons, each);
						}

						return regions;
					}

					foreach (var k in ks)
					{
						ct.ThrowIfCancellationRequested();

						var root = k < 0 ? DecayBot.Pool(photons, each) :
							Regions()[k];
						var model = analysis.ModelOf(frame, k);
						var needed = model.Kind == ModelKind.MeasuredIrf ? Response() : null;
						var result = fitter.Fit(root, model, needed, @from, stop,
							recording.FileGuid, dtRange, k < 0 ? null : outlines[k], ct);

						Keep(info, k, result);
						Fitted?.Invoke(frame, k, result);
						// Progress counts regions done across all workers, so it rises in
						// completion order, not frame order.
						Commit(new(Interlocked.Increment(ref done), total, true));
					}
				}
			}

			// Never more workers than frames, and at least one: 8 threads over 3 frames start 3
			// workers.
			var workers = Enumerable.Range(0,
				Math.Clamp(Threads, 1, Math.Max(1, which.Length))).Select(_ => Task
				.Factory.StartNew(Scout, ct,
					TaskCreationOptions.LongRunning, TaskScheduler.Default));

			await Task.WhenAll(workers);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			said = "stopped";
		}
		catch (Exception x)
		{
			said = x.Message;
		}

		var finished = new FitJob(done, total, false, said);
		Commit(finished);
		return finished;
	}


	private ResponseDecay Response() =>
		_graph.Response.Response.Value ??
		throw new InvalidOperationException(
			_graph.Response.Problem.Value ?? "no response: name one first");


	private static double Channel(Recording recording, FlimAnalysis analysis) =>
		recording.Tdc ? analysis.TdcChannel : recording.ChannelPicoseconds;


	/// <summary>
	/// A frame's photons read out of the recording.
	/// </summary>
	public static Photons Read(Recording recording, MsIndex index,
		FlimAnalysis analysis, FlimFrame frame, Photons? held, ParallelOptions? each)
	{
		var (@from, stop) = ResultsBot.Span(frame, index);
		var start = index.PhotonsBefore(@from);
		// An index with no end reads the whole recording.
		var count = index.End == 0 ? recording.PhotonCount :
			index.PhotonsBefore(stop) - start;

		// The count must fit an array length because it is read into one, and the span must lie
		// inside the index.
		if (stop > index.End || count > Array.MaxLength)
			throw new InvalidOperationException($"{frame.Name} cannot be read: see the frames");

		// Held photons are reused only when they match recording, span and channel width exactly;
		// any difference rereads.
		if (held is { } p && p.Of == recording && p.From == start && p.Count == count &&
			p.ChannelPicoseconds == Channel(recording, analysis))
			return p;

		return recording.Read(start, (int)count, each, analysis.TdcChannel);
	}


	/// <summary>
	/// Draw one region's result back: by location, since the workers each 
	/// worked on their own copy of the frames and the frames may have 
	/// moved since.
	/// </summary>
	private void Keep(FlimFrame fitted, int root, FlimResult result) =>
		_document.Loop.Commit(tx => tx.Update(_document.Content, analysis =>
			analysis with
			{
				Frames = new(analysis.Frames.Select(frame =>
				{
					// Frames are matched by their span, not position, since the list may have been
					// reordered or changed while fitting.
					var here = frame.Start == fitted.Start && frame.Stop == fitted.Stop;

					return here switch
					{
						false => frame,

						// A region's result goes to that region, the 
						// root's to the frame.
						_ when root >= 0 => frame with
						{
							Regions = new(frame.Regions.Select((region, i) =>
								i == root && region.Outline == result.Region
									? region.With(result) : region)),
						},

						_ => frame.With(result),
					};
				})),
			}));


	private void Commit(FitJob job) =>
		_document.Loop.Commit(tx => tx.Set(Job, job));

	private void Update(Func<FlimAnalysis, FlimAnalysis> change) =>
		_document.Loop.Commit(tx => tx.Update(_document.Content, a => change(a)));
}
