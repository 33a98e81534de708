using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dravario.Forky;
using Dravario.One.Kernel;
using Dravario.Runtime.Colors;
using Dravario.Runtime.Geometry;

namespace Dravario.One.Flim;

// Commands do not run on the loop: each commits a transaction, the loop applies it and runs the
// graph, the views read the new state.
public sealed class FlimCommands(Document document, FlimGraph graph, FlimType type)
{
    private FlimGraph _graph = graph;
    private FlimType _type = type;
    private readonly Document<FlimAnalysis> _document = (Document<FlimAnalysis>)document;
    private readonly DragPace<FrameDrag> _framePace = new(
		document.Loop,
		graph.DraggedFrame,
		bot => ReferenceEquals(bot, graph.Picture)
			|| ReferenceEquals(bot, graph.QuickPicture)
				&& graph.QuickPicture.Picture.Value is not null);
	private readonly DragPace<RegionDrag> _regionPace = new(
		document.Loop,
		graph.DraggedRegion,
		bot => ReferenceEquals(bot, graph.Root));

	public void SetPixelSize(int size)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);
		Update(analysis => analysis with { PixelSize = size });
	}

	// The TDC channel in picoseconds.
	public void SetTdcChannel(int picoseconds)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(picoseconds, 1);
		Update(analysis => analysis with { TdcChannel = picoseconds });
	}

	public void SetPreviewWindow(TimeWindow? window)
	{
		Check(FlimDisplay.Fault(window));

		Update(analysis => analysis with
		{
			Preview = analysis.Preview with { Window = window },
		});
	}

	public void SetEstimator(Estimator estimator)
	{
		Update(analysis => analysis with
		{
			Preview = analysis.Preview with { Estimator = estimator },
		});
	}

	// Display settings apply on commit; fits are untouched.
	public void SetMode(FlimMode mode)
	{
		Update(a => a with { Display = a.Display with { Mode = mode } });
	}

	public void SetEnhanceBrightness(bool on)
	{
		Update(a => a with { Display = a.Display with { EnhanceBrightness = on } });
	}

	public void SetEnhanceLifetime(bool on)
	{
		Update(a => a with { Display = a.Display with { EnhanceLifetime = on } });
	}

	public void SetAmplitudes(int mask)
	{
		Check(FlimDisplay.AmplitudesFault(mask));
		Update(a => a with { Display = a.Display with { Amplitudes = mask } });
	}

	// One channel's photon window, kept with the display only.
	public void SetAmplitudeWindow(int component, PhotonWindow? window)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(component);
		// Components run from 0 to 5.
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(component, 6);
		Check(FlimDisplay.Fault(window));

		Update(a =>
		{
			// Windows are stored by component, so the list is padded with nulls up to the edited
			// slot. For example, [a] with component 3 set to w becomes [a, null, null, w];
			// clearing component 3 again trims the list back to [a].
			List<PhotonWindow?> windows = [.. a.Display.AmplitudeWindows];
			while (windows.Count <= component) windows.Add(null);
			windows[component] = window;

			// Trailing defaults are the same trims, kept shorter.
			while (windows.Count > 0 && windows[^1] is null) windows.RemoveAt(windows.Count - 1);

			return a with { Display = a.Display with { AmplitudeWindows = [.. windows] } };
		});
	}

	// The photon window and the contrast exclude each other: setting one clears the other.
	public void SetPhotonWindow(PhotonWindow? window)
	{
		Check(FlimDisplay.Fault(window));

		Update(a => a with
		{
			Display = a.Display with { Photons = window, Contrast = null },
		});
	}

	public void SetContrast(double share)
	{
		Check(FlimDisplay.ContrastFault(share));

		Update(a => a with
		{
			Display = a.Display with { Contrast = share, Photons = null },
		});
	}

	public void SetLifetimeWindow(TimeWindow? window)
	{
		Check(FlimDisplay.Fault(window));
		Update(a => a with { Display = a.Display with { Lifetime = window } });
	}

	public void SetGamma(double gamma)
	{
		Check(FlimDisplay.Fault(gamma));
		Update(a => a with { Display = a.Display with { Gamma = gamma } });
	}

	public void SetLog(bool log)
	{
		Update(a => a with { Display = a.Display with { Log = log } });
	}

	// The image's orientation, kept with the display.
	public void SetOrientation(Orientation orientation)
		=> Turn(_ => orientation);

	// Turns the image by the given quarters.
	public void RotateOrientation(int quarters)
		=> Turn(way => way.Rotated(quarters));

	public void MirrorOrientation()
		=> Turn(way => way.Mirrored());

	public void StepPixelSize(int by)
	{
		Update(analysis => analysis with
		{
			PixelSize = Math.Max(1, analysis.PixelSize + by),
		});
	}

	private void Turn(Func<Orientation, Orientation> turn)
	{
		Update(a => a with
		{
			Display = a.Display with { Orientation = turn(a.Display.Orientation) },
		});
	}

	// Model commands change the picked region's model: the graph refits it and propagates down to
	// the image and the plots.
	public void SetBackgroundSpan(TimeWindow? span)
		=> Model(model => model with { Background = span });

	public void SetTailSpan(TimeWindow? span)
		=> Model(model => model with { Tail = span });

	public void SetLifetimes(IEnumerable<LifetimeGuess> lifetimes)
		=> Model(model => model with { Lifetimes = [.. lifetimes] });

	public void SetModelKind(ModelKind kind)
		=> Model(model => model with { Kind = kind });

	// Null clears the window.
	public void SetWindow(TimeWindow? window)
		=> Model(model => model with { Window = window });

	// The analysis range on dt; null clears it, the other range settings carry over.
	public void SetDtRange(TimeWindow? range)
	{
		Check(FlimDisplay.Fault(range));
		Update(
			analysis => analysis with
			{
				DtRange = range is TimeWindow window
					? new DtRange(
						window,
						analysis.DtRange?.Floor,
						analysis.DtRange?.BeforeRise,
						analysis.DtRange?.Period)
					: null,
			});
	}

	// Takes the response from a recording for the picked region's model; the same file leaves the
	// model as it is.
	public void SetResponse(string path)
	{
		Recording recording = Recording.Open(path);
		recording.Close();
		RecordingReference reference = recording.Reference;

		_document.Loop.Commit(tx =>
		{
			tx.Update(
				_document.Content,
				was =>
				{
					var (frame, region) = Picked(was);
					RecordingReference? previous = was.ModelOf(frame, region).Response;

					// The same path and file identity is a no-op on the model.
					if (previous?.Path == reference.Path
						&& previous.FileGuid == reference.FileGuid)
					{
						return was;
					}

					return was.WithModel(frame, region, m => m with { Response = reference });
				});
			// Attempts goes up even when the model is unchanged, so the graph tries the response
			// again.
			tx.Update(_graph.Attempts, n => n + 1);
		});
	}

	// The picked region keeps a model of its own: its fits use it instead of the owner's.
	public void SetOwnModel(bool own)
	{
		Update(analysis =>
		{
			var (frame, region) = Picked(analysis);
			return analysis.WithOwnModel(frame, region, own);
		});
	}

	// The picked region's model goes to every model in the analysis.
	public void ApplyModelToAll()
	{
		Update(analysis =>
		{
			var (frame, region) = Picked(analysis);
			return analysis.WithModelForAll(frame, region);
		});
	}

	// The active frame and the picked region in it, -1 when no region of the frame is picked.
	private (int Frame, int Region) Picked(FlimAnalysis analysis)
	{
		// The active frame is clamped into the frame list, so a stale index still picks a frame.
		int frame = Math.Clamp(_graph.ActiveFrame.Value, 0, analysis.Frames.Count - 1);
		int region = _graph.SelectedRegion.Value;
		// Region -1, the whole frame, passes through. An index at or past the frame's region count
		// also becomes -1.
		return (frame, region < analysis.Frames[frame].Regions.Count ? region : -1);
	}

	// Null clears the floor.
	public void SetResponseFloor(double? floor)
	{
		Model(model => model with { ResponseFloor = floor });
	}

	public void SetReference(double nanoseconds)
		=> Model(model => model with { Reference = nanoseconds });

	public void SetReferenceFree(bool free)
		=> Model(model => model with { ReferenceFree = free });

	// Null leaves the coefficient to the fitter.
	public void SetBeta(ParameterGuess? beta)
		=> Model(model => model with { Beta = beta });

	public void SetShift(ParameterGuess? shift)
		=> Model(model => model with { Shift = shift });

	// The spectrum grid: null turns the lifetime spectrum off.
	public void SetSpectrum(SpectrumGrid? grid)
		=> Model(model => model with { Spectrum = grid });

	public void SetSpectrumFirst(double nanoseconds)
	{
		Grid(grid =>
		{
			return grid with { First = nanoseconds };
		});
	}

	public void SetSpectrumLast(double nanoseconds)
	{
		Grid(grid =>
		{
			return grid with { Last = nanoseconds };
		});
	}

	public void SetSpectrumCount(int count)
	{
		Grid(grid =>
		{
			return grid with { Count = count };
		});
	}

	// Edits the grid, starting from the default grid when the spectrum is off.
	private void Grid(Func<SpectrumGrid, SpectrumGrid> change)
	{
		Model(model => model with
		{
			Spectrum = change(model.Spectrum ?? SpectrumGrid.Default),
		});
	}

	public void SetMapPhotons(int photons)
	{
		Check(FlimAnalysis.MapPhotonsFault(photons));
		Update(analysis => analysis with { MapPhotons = photons });
	}

	// The phasor settings of the analysis, checked before they are committed.
	public void SetPhasor(FlimPhasor settings)
		=> Phasor(_ => settings);

	public void SetPhasorHarmonic(int harmonic)
		=> Phasor(settings => settings with { Harmonic = harmonic });

	public void StepPhasorHarmonic(int by)
		=> Phasor(settings => settings with { Harmonic = Math.Clamp(settings.Harmonic + by, 1, FlimPhasor.MaxHarmonic) });

	public void SetPhasorPeriod(double? nanoseconds)
		=> Phasor(settings => settings with { Period = nanoseconds });

	public void SetPhasorMinimum(int photons)
		=> Phasor(settings => settings with { MinimumPhotons = photons });

	private void Phasor(Func<FlimPhasor, FlimPhasor> change)
	{
		// The change runs twice: once on the current settings to check them, then again inside the
		// transaction. It must give the same result both times.
		Check(FlimPhasor.Fault(change(_document.Content.Value.Phasor)));

		Update(analysis => analysis with
		{
			Phasor = change(analysis.Phasor),
		});
	}

	// A new cursor goes last, named after the cursors before it unless a name is given.
	public void AddPhasorCursor(RegionOutline outline, string? name = null)
	{
		Phasor(settings => settings with
		{
			Cursors = [
				.. settings.Cursors,
				new PhasorCursor(name
					?? NextName("Cursor", settings.Cursors.Select(c => c.Name)), outline),
			],
		});
	}

	public void SetPhasorCursor(int index, RegionOutline outline)
	{
		CheckCursor(index);
		Phasor(settings => settings with
		{
			Cursors = [.. settings.Cursors.Select((c, i) => i == index ? c with { Outline = outline } : c)],
		});
	}

	public void RenamePhasorCursor(int index, string name)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		CheckCursor(index);
		Phasor(settings => settings with
		{
			Cursors = [.. settings.Cursors.Select((c, i) => i == index ? c with { Name = name } : c)],
		});
	}

	// null clears back to the cursor's discrete colour.
	public void SetPhasorCursorColor(int index, ArgbColor? color)
	{
		CheckCursor(index);
		Phasor(settings => settings with
		{
			Cursors = [.. settings.Cursors.Select((c, i) => i == index
				? c with { Color = color is ArgbColor value ? (string)value : null }
				: c)],
		});
	}

	public void RemovePhasorCursor(int index)
	{
		CheckCursor(index);
		Phasor(settings => settings with
		{
			Cursors = [.. settings.Cursors.Where((_, i) => i != index)],
		});
	}

	// Replaces the whole list of cursors.
	public void SetPhasorCursors(IEnumerable<PhasorCursor> cursors)
		=> Phasor(settings => settings with { Cursors = [.. cursors] });

	// A cursor becomes a region of the active frame: a mask of the pixels the phasor map labels
	// with the cursor, named like the cursor.
	public void RegionFromPhasorCursor(int index)
	{
		CheckCursor(index);

		FlimAnalysis analysis = _document.Content.Value;
		PhasorMap map = _graph.PhasorMap.Map.Value
			?? throw new InvalidOperationException("no phasors: the recording has no period, or the model no reference");
		Recording recording = _graph.Recording.Recording.Value
			?? throw new InvalidOperationException("no recording read yet");

		PixelGrid cells = new(recording.Positions, analysis.PixelSize);

		// One row span per image row of each labelled cell.
		List<(int Row, int First, int Last)> rows = [];

		for (int row = 0; row < map.Height; row++)
		for (int column = 0; column < map.Width; column++)
		{
			// Labels count cursors from 1, so cursor index i is marked with i + 1.
			if (map.Labels[row * map.Width + column] != index + 1) continue;

			// Each map cell covers a square of Size pixels starting at First. For example, with
			// First 2 and Size 4, column 3 spans x from 14 to 17.
			int x = cells.First + column * cells.Size;
			int y = cells.First + row * cells.Size;

			for (int dy = y; dy < y + cells.Size; dy++)
			{
				rows.Add((dy, x, x + cells.Size - 1));
			}
		}

		BitMask outline = BitMask.FromRows(rows);
		string name = analysis.Phasor.Cursors[index].Name;

		// A cursor that labels no cell would give an empty mask, which is refused rather than
		// added as a region.
		if (outline.IsEmpty)
		{
			throw new InvalidOperationException($"{name} holds no pixel");
		}

		AddRegion(new RegionOutline.Mask(outline), name);
	}

	private void CheckCursor(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
			index, _document.Content.Value.Phasor.Cursors.Count);
	}

	// Two initial lifetimes picked from the line fitted through the phasor cloud: the model's
	// bounds hold them, the fitter refines.
	public void LifetimesFromLine()
	{
		PhasorLine line = _graph.PhasorLine.Line.Value;

		if (line is null || !double.IsFinite(line.Tau1) || !double.IsFinite(line.Tau2))
		{
			throw new InvalidOperationException("no line through the cloud: show the phasors of a frame with pixels enough");
		}

		PooledDecay decay = _graph.Decay.Decay.Value
			?? throw new InvalidOperationException("no decay read yet");
		FlimAnalysis analysis = _document.Content.Value;
		var (frame, region) = Picked(analysis);
		FlimModel model = analysis.ModelOf(frame, region);
		LifetimeGuess guess = GaussIrfFitter.Guessed(decay, model, analysis.DtRange);

		// Both line lifetimes are clamped into the bounds guessed from the decay, so the fitter
		// starts inside them.
		SetLifetimes([
			new LifetimeGuess(Math.Clamp(line.Tau1, guess.Min, guess.Max), guess.Min, guess.Max),
			new LifetimeGuess(Math.Clamp(line.Tau2, guess.Min, guess.Max), guess.Min, guess.Max),
		]);
	}

	// Initial lifetimes picked from the largest peaks of a fresh spectrum fit of the root:
	// each peak's span bounds its lifetime.
	public void LifetimesFromSpectrum()
	{
		ResultRow row = _graph.RootRow.Row.Value;
		// Only a result that is not stale counts; a stale row is treated as having no spectrum.
		FlimSpectrum spectrum = row is { Stale: false, Result: { } result } ? result.Spectrum : null;

		if (spectrum is null)
		{
			throw new InvalidOperationException("no fresh spectrum on the picked root: fit it with the grid on");
		}

		// At most six peaks, the largest, become lifetimes.
		SpectrumPeak[] peaks = [.. spectrum.Largest(FlimModel.MaxLifetimes)];

		if (peaks.Length == 0)
		{
			throw new InvalidOperationException("the spectrum shows no peak");
		}

		SetLifetimes(peaks.Select(p => new LifetimeGuess(p.Lifetime, p.From, p.To)));
	}

	// Edits the picked region's model and writes the result into the analysis: the graph sees the
	// new model, refits, and propagates down to the image and the plots.
	private void Model(Func<FlimModel, FlimModel> change)
	{
		FlimAnalysis analysis = _document.Content.Value;
		var (frame, region) = Picked(analysis);
		// As with the phasor settings, the change is checked on the current model and then applied
		// again at commit. The frame and region are fixed here, before the commit.
		Check(FlimModel.Fault(change(analysis.ModelOf(frame, region))));

		Update(a => a.WithModel(frame, region, change));
	}

	public void SelectFrame(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);

		// Selection is navigation, not an edit: the transaction interrupts the running work.
		_document.Loop.Commit(tx =>
		{
			// Interrupting drops the work running for the old frame, so the new frame's work
			// starts at once.
			tx.Interrupt = true;
			tx.Set(_graph.ActiveFrame, index);
		});
	}

	public void SplitFrames(long duration, long offset = 0, long gap = 0)
	{
		List<(long Start, long Stop)> spans = FrameSpans.Uniform(End(), duration, offset, gap);

		if (spans.Count == 0)
		{
			throw new ArgumentException($"no frame from {offset} ms: the recording ends at {End()} ms");
		}

		SetSpans(spans);
	}

	public void SetFrames(string typed)
	{
		SetSpans(FrameSpans.Typed(typed, End()));
	}

	public void WholeRecording()
	{
		SetSpans(null);
	}
	
	private void Frame(int index, Func<FlimFrame, FlimFrame> change)
	{
		CheckFrame(index);
		Update(a => a with { Frames = [.. a.Frames.Select((frame, k) => k == index ? change(frame) : frame)] });
	}
	public void RenameFrame(int index, string name)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		Frame(index, frame => frame with { Name = name });
	}
	public void MoveFrame(int index, long start, long stop)
	{
		CheckSpan(start, stop);
		Frame(index, frame => frame with { Start = start, Stop = stop });
	}
	public void CutFrame(int index, long at)
	{
		CheckFrame(index);

		long end = End();
		FlimFrame existing = _document.Content.Value.Frames[index];

		// The cut must fall strictly inside the frame. An open stop counts as the recording's end.
		if (at <= existing.Start || at >= (existing.Stop ?? end))
		{
			throw new ArgumentException(
				$"no cut at {at} ms in {existing.Name}, " +
				$"from {existing.Start} ms to {existing.Stop ?? end} ms");
		}

		Reframe((frames, active) =>
		{
			// The index and cut point are checked again at apply time, because the frames may have
			// changed since the check outside the transaction.
			if (index >= frames.Count || at <= frames[index].Start
				|| at >= (frames[index].Stop ?? end))
			{
				return null;
			}

			FlimFrame cut = frames[index];

			frames[index] = cut with { Stop = at };
			frames.Insert(index + 1, new FlimFrame(cut.Name + " b", at, cut.Stop)
			{
				Regions = Copies(cut.Regions),
			});

			// Frames after the cut move down one row, so an active index past the cut follows
			// them.
			return active > index ? active + 1 : active;
		});
	}
	
	public void AddFrame(long start, long stop, string? name = null)
	{
		CheckSpan(start, stop);

		if (name is not null)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(name);
		}

		Reframe((frames, _) =>
		{
			return Placed(frames, new FlimFrame(name ?? NextName(
				"Frame",
				frames.Select(frame => frame.Name)),
				start,
				stop));
		});
	}

	public void RemoveFrame(int index)
	{
		CheckFrame(index);

		// An analysis keeps at least one frame.
		if (_document.Content.Value.Frames.Count == 1)
		{
			throw new InvalidOperationException("an analysis keeps one frame at least");
		}

		Reframe((frames, active) =>
		{
			// Checked again at apply time: the last frame is never removed, even if the frames
			// changed after the first check.
			if (index >= frames.Count || frames.Count == 1)
			{
				return null;
			}

			frames.RemoveAt(index);

			// Removing a frame before the active one shifts it up by one. Removing the active or a
			// later frame keeps the index, clamped to the shorter list.
			return active > index ? active - 1 : Math.Min(active, frames.Count - 1);
		});
	}

	public void DuplicateFrame(int index, long start)
	{
		CheckFrame(index);

		long end = End();
		FlimFrame copied = _document.Content.Value.Frames[index];
		// The copy keeps the source's length. For example, a source from 100 ms to 400 ms
		// duplicated at 1000 ms stops at 1300 ms. An open stop stays open and runs to the
		// recording's end.
		long? stop = copied.Stop is long value ? start + value - copied.Start : null;

		CheckSpan(start, stop ?? end);

		Reframe((frames, _) =>
		{
			if (index >= frames.Count) return null;

			FlimFrame duplicate = frames[index];
			long? dupStop = duplicate.Stop is long ds ? start + ds - duplicate.Start : null;

			// The span is checked again against the frame read at apply time. An out-of-range span
			// leaves the frames as they are.
			if (start < 0 || (dupStop ?? end) > end || (dupStop ?? end) <= start)
			{
				return null;
			}

			return Placed(frames, new FlimFrame(duplicate.Name + " copy", start, dupStop)
			{
				Regions = Copies(duplicate.Regions),
			});
		});
	}

	// One transaction edits the frames and moves the active index with them; a change that
	// returns null leaves both as they are.
	private void Reframe(Func<List<FlimFrame>, int, int?> change)
	{
		_document.Loop.Commit(tx =>
		{
			tx.Interrupt = true;
			int? active = null;

			tx.Update(_document.Content, was =>
			{
				List<FlimFrame> frames = [.. was.Frames];

				// The active index is clamped to the copied list and handed to the change. The new
				// index is captured here and read by the ActiveFrame update below, which relies on
				// the content update running first inside the transaction.
				active = change(frames, Math.Clamp(_graph.ActiveFrame.Value, 0, frames.Count - 1));
				// A null result keeps the old analysis instance, so the frames stay untouched.
				return active is null ? was : was with { Frames = [.. frames] };
			});
			// Null keeps the current active frame as it is.
			tx.Update(_graph.ActiveFrame, was => active ?? was);
		});
	}

	// The row of a new frame by its start.
	private static int Placed(List<FlimFrame> frames, FlimFrame frame)
	{
		// A new frame goes before the first frame that starts later, so frames with an equal start
		// keep the older ones first. The returned row becomes the active frame.
		int at = frames.FindIndex(f => f.Start > frame.Start);
		at = at < 0 ? frames.Count : at;
		frames.Insert(at, frame);
		return at;
	}

	private static ValueList<FlimRegion> Copies(ValueList<FlimRegion> regions)
	{
		// Only the name and outline carry over, so the copies start without the source's other
		// region state.
		return [.. regions.Select(r => new FlimRegion(r.Name, r.Outline))];
	}

	// The drag passes arrive at pointer rate; the pace keeps up with them.
	public void DragFrame(int index, long start, long stop)
	{
		CheckFrame(index);
		CheckSpan(start, stop);
		_framePace.Step(new FrameDrag(index, start, stop));
	}

	// The drop commits the pass and reports whether the picked fit still holds.
	public bool DropFrame(int index, long start, long stop)
	{
		try
		{
			CheckFrame(index);
			CheckSpan(start, stop);
		}
		catch (ArgumentException)
		{
			// A stale drop: end the pace and clear the mark.
			_framePace.End();

			// A stale drop still ends the pace and clears the drag mark before the error goes on
			// to the caller.
			_document.Loop.Commit(tx => tx.Set<FrameDrag>(_graph.DraggedFrame, null));
			throw;
		}

		return Drop(
			index,
			frame => frame with { Start = start, Stop = stop },
			tx => tx.Set<FrameDrag>(_graph.DraggedFrame, null),
			_framePace.End);
	}

	public void DragRegion(int index, RegionOutline outline)
	{
		Check(RegionOutline.Fault(outline));
		CheckRegion(index);
		_regionPace.Step(new RegionDrag(Active(), index, outline));
	}

	public bool DropRegion(int index, RegionOutline outline)
	{
		try
		{
			Check(RegionOutline.Fault(outline));
			CheckRegion(index);
		}
		catch (ArgumentException)
		{
			_regionPace.End();

			// Same as for frames: the pace ends and the mark clears before the rethrow.
			_document.Loop.Commit(tx => tx.Set<RegionDrag>(_graph.DraggedRegion, null));
			throw;
		}

		return Drop(
			Active(),
			frame => frame with
			{
				Regions = [.. frame.Regions.Select((r, i) => i == index ? r with { Outline = outline } : r)],
			},
			tx => tx.Set<RegionDrag>(_graph.DraggedRegion, null),
			_regionPace.End);
	}
	
	// The live fit, the picked region and the index are read once before the pass: the edit is
	// tried on the current analysis for freshness, then committed with the mark cleared.
	private bool Drop(
		int index,
		Func<FlimFrame, FlimFrame> change,
		Action<Transaction> end,
		Action endPace)
	{
		ResultRow? live = _graph.LiveFit.Row.Value;
		int picked = _graph.SelectedRegion.Value;
		MsIndex? held = _graph.Index.Index.Value;

		// The edit runs once now on the current analysis only to learn freshness; its result is
		// dropped. The commit runs it again on whatever analysis the loop holds when it applies,
		// so Edit must stay free of side effects.
		Edit(_document.Content.Value, out bool fresh);
		// The pace ends before the commit, so no queued drag pass can land after the drop.
		endPace();

		_document.Loop.Commit(tx =>
		{
			end(tx);
			tx.Update(_document.Content, analysis => Edit(analysis, out _));
		});

		return fresh;

		FlimAnalysis Edit(FlimAnalysis analysis, out bool current)
		{
			current = false;
			// A frame index that no longer exists, or a recording without a millisecond index,
			// leaves the analysis unchanged and reports not fresh.
			if (index >= analysis.Frames.Count || held is not { } ms) return analysis;
			FlimFrame frame = change(analysis.Frames[index]);

			// A live fit of this frame that still holds for the edited frame carries over.
			if (live?.Result is { } result)
			{
				int region = live.Region;

				// The live fit carries over only when it belongs to this frame and is not stale
				// against the edited frame's model, outline, index and TDC channel.
				if (live.Frame == index && Holds(result, region))
				{
					// Region -1 means the fit is the frame's own, so it goes onto the frame rather
					// than onto a region.
					frame = region >= 0
						? frame with
						{
							Regions = [.. frame.Regions.Select(
								(r, i) => i == region ? r.With(result) : r)],
						}
						: frame.With(result);
				}
			}

			// Fresh when the picked region's fit, or the frame's, still holds.
			int own = picked < frame.Regions.Count ? picked : -1;
			ModelKind kind = ModelFor(own).Kind;
			current = Holds(own < 0 ? frame.ResultOf(kind) : frame.Regions[own].ResultOf(kind), own);

			return analysis with
			{
				Frames = [.. analysis.Frames.Select((f, k) => k == index ? frame : f)],
			};

			FlimModel ModelFor(int at)
				=> FlimAnalysis.ModelOf([frame], analysis.Model, 0, at);

			bool Holds(FlimResult? fit, int at)
				=> fit is not null
					&& at < frame.Regions.Count
					&& !ResultsBot.IsResultStale(
						fit,
						ModelFor(at),
						frame,
						at < 0 ? null : frame.Regions[at].Outline,
						ms,
						analysis.TdcChannel);
		}
	}

	private int Active()
	{
		return Math.Clamp(_graph.ActiveFrame.Value, 0, _document.Content.Value.Frames.Count - 1);
	}

	private void CheckFrame(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
			index, _document.Content.Value.Frames.Count);
	}

	private void CheckSpan(long start, long stop)
	{
		// A span must start at 0 or later, end after it starts, and stop no later than the
		// recording's end.
		if (start < 0 || stop <= start || stop > End())
		{
			throw new ArgumentException($"no frame from {start} ms to {stop} ms in {End()} ms");
		}
	}

	// The recording's end in ms, from its index.
	private long End()
	{
		MsIndex index = _graph.Index.Index.Value
			?? throw new InvalidOperationException("no recording read yet");

		// A recording without a millisecond index is one frame.
		if (index.End <= 0)
		{
			throw new InvalidOperationException(
				Path.GetFileName(index.Of.Path) + " keeps no /photons/ms: it is one frame");
		}

		return index.End;
	}

	// Null restores one whole-recording frame; otherwise the spans replace the frames.
	private void SetSpans(List<(long Start, long Stop)>? spans)
	{
		// A null span list never reads the recording's end, so a recording without a millisecond
		// index can still go back to one whole frame.
		long end = spans is null ? 0 : End();

		_document.Loop.Commit(tx =>
		{
			tx.Interrupt = true;

			int active = -1;

			tx.Update(_document.Content, analysis =>
			{
				ValueList<FlimFrame> previous = analysis.Frames;

				// The existing frames of matching spans keep their names; new spans are named
				// by their place.
				ValueList<FlimFrame> frames = spans is null ? FlimFrame.Whole : [..
					spans.Select((span, k) => previous.FirstOrDefault(
							f => f.Start == span.Start && (f.Stop ?? end) == span.Stop)
						?? new FlimFrame($"Frame {k + 1}", span.Start, span.Stop))];

				FlimFrame selected = previous[Math.Clamp(_graph.ActiveFrame.Value, 0, previous.Count - 1)];
				// The selected frame stays active if it survives the new spans; otherwise frame 0
				// becomes active.
				active = Math.Max(0, frames.ToList().IndexOf(selected));

				return analysis with { Frames = frames };
			});

			tx.Update(_graph.ActiveFrame, _ => active);
		});
	}

	public void AddRegion(RegionOutline outline, string? name = null)
	{
		Check(RegionOutline.Fault(outline));

		// Checked here for a clear error; the transaction checks the limit again.
		if (ActiveRegions().Count >= RegionMap.MaxRegions)
		{
			throw new ArgumentException($"a frame holds {RegionMap.MaxRegions} regions");
		}

		_document.Loop.Commit(tx =>
		{
			int added = -1;

			tx.Update(_document.Content, analysis => Regions(analysis, regions =>
			{
				// The limit of 64 is checked again at apply time; a full frame keeps its regions
				// and selects nothing new.
				if (regions.Count >= RegionMap.MaxRegions) return [.. regions];

				added = regions.Count;

				return [.. regions, new FlimRegion(name
					?? NextName("Region", regions.Select(r => r.Name)), outline)];
			}));

			// The new region becomes the picked one. If none was added, the selection stays.
			tx.Update(_graph.SelectedRegion, was => added >= 0 ? added : was);
		});
	}

	public void ReshapeRegion(int index, RegionOutline outline)
	{
		Check(RegionOutline.Fault(outline));
		Region(index, region => region with { Outline = outline });
	}

	public void RenameRegion(int index, string name)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		Region(index, region => region with { Name = name });
	}

	public void RemoveRegion(int index)
	{
		CheckRegion(index);

		_document.Loop.Commit(tx =>
		{
			tx.Update(_document.Content, analysis => Regions(
				analysis,
				regions => [.. regions.Where((_, i) => i != index)]));
			// Removing the picked region picks the whole frame. Picks after the removed region
			// shift down by one.
			tx.Update(_graph.SelectedRegion, picked => picked == index ? -1
				: picked > index ? picked - 1 : picked);
		});
	}

	// -1 selects the frame as a whole.
	public void SelectRegion(int index)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(index, -1);

		_document.Loop.Commit(tx => tx.Set(_graph.SelectedRegion, index));
	}

	public void AddRegionToEveryFrame(RegionOutline outline, string? name = null)
	{
		Check(RegionOutline.Fault(outline));

		_document.Loop.Commit(tx =>
		{
			int added = -1;

			tx.Update(_document.Content, analysis =>
			{
				ValueList<FlimFrame> frames = analysis.Frames;
				int active = Math.Clamp(_graph.ActiveFrame.Value, 0, frames.Count - 1);

				return analysis with
				{
					Frames = [..frames.Select((frame, k) =>
					{
						// A frame already holding 64 regions is skipped; the others each get their
						// own next name.
						if (frame.Regions.Count >= RegionMap.MaxRegions) return frame;
						// Only the active frame's new region is picked.
						if (k == active) added = frame.Regions.Count;

						return frame with
						{
							Regions = [
								.. frame.Regions,
								new FlimRegion(name
									?? NextName("Region", frame.Regions.Select(r => r.Name)), outline),
							],
						};
					})],
				};
			});

			tx.Update(_graph.SelectedRegion, was => added >= 0 ? added : was);
		});
	}

	// The active frame's regions replace the regions of every other frame.
	public void CopyRegions()
	{
		Update(analysis =>
		{
			ValueList<FlimFrame> frames = analysis.Frames;
			int active = Math.Clamp(_graph.ActiveFrame.Value, 0, frames.Count - 1);
			// The other frames all share one set of copies, which hold only names and outlines.
			ValueList<FlimRegion> copies = Copies(frames[active].Regions);

			return analysis with
			{
				Frames = [..frames.Select((frame, k) =>
					k != active ? frame with { Regions = copies } : frame)],
			};
		});
	}

	private static string NextName(string kind, IEnumerable<string> names)
	{
		// The next name is one past the highest number used with this kind. "Region 2" and "Region
		// 7" give "Region 8". Names that don't match, or that have signs, spaces or a number too
		// large for an int, count as 0, so an empty list gives "Region 1".
		int taken = names
			.Select(name => name.StartsWith(kind + " ")
				&& int.TryParse(
					name.AsSpan(kind.Length + 1),
					NumberStyles.None,
					CultureInfo.InvariantCulture,
					out int number)
				? number
				: 0)
			.DefaultIfEmpty(0)
			.Max();

		return $"{kind} {taken + 1}";
	}

	private void Region(int index, Func<FlimRegion, FlimRegion> change)
	{
		CheckRegion(index);

		Update(analysis => Regions(
			analysis,
			regions => [.. regions.Select((r, i) => i == index ? change(r) : r)]));
	}

	private void CheckRegion(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ActiveRegions().Count);
	}

	private ValueList<FlimRegion> ActiveRegions()
	{
		ValueList<FlimFrame> frames = _document.Content.Value.Frames;
		return frames[Math.Clamp(_graph.ActiveFrame.Value, 0, frames.Count - 1)].Regions;
	}

	// The regions ride on their frames: the active frame's are rebuilt, the rest carry over.
	private FlimAnalysis Regions(
		FlimAnalysis analysis,
		Func<ValueList<FlimRegion>, FlimRegion[]> change)
	{
		ValueList<FlimFrame> frames = analysis.Frames;
		int active = Math.Clamp(_graph.ActiveFrame.Value, 0, frames.Count - 1);

		return analysis with
		{
			Frames = [..frames.Select((frame, k) => k != active ? frame : frame with
			{
				Regions = [.. change(frame.Regions)],
			})],
		};
	}

	// Opens a recording for the analysis. A first recording also brings a guessed dt range, when
	// none is set, and its own first frames; the same file again leaves the analysis as it is.
	public void Locate(string path)
	{
		Recording recording = Recording.Open(path);
		FlimAnalysis analysis = _document.Content.Value;
		ValueList<FlimFrame>? first = null;
		DtRange? guessed;

		try
		{
			// The dt range is guessed only for a first recording in an analysis that has no range
			// yet.
			guessed = analysis is { Recording: null, DtRange: null }
				? DtRangeFinder.Guess(recording, analysis.TdcChannel)
				: null;

			if (analysis.Recording is null)
			{
				first = FlimFrame.First(recording, _type.Budget);
			}
		}
		finally
		{
			// The recording is closed before the commit. Only its reference and the values read
			// above go into the transaction.
			recording.Close();
		}

		// An untouched document takes the recording's name.
		if (analysis.Recording is null && _document.FullName is null)
		{
			_document.Retitle(Path.GetFileNameWithoutExtension(path));
		}

		RecordingReference reference = recording.Reference;

		_document.Loop.Commit(tx =>
		{
			tx.Interrupt = true;
			tx.Update(_document.Content, was =>
			{
				RecordingReference? held = was.Recording;

				// Reopening the same file leaves the analysis as it is. Attempts below still goes
				// up.
				if (held is not null
					&& held.Path == reference.Path
					&& held.FileGuid == reference.FileGuid)
				{
					return was;
				}

				return was with
				{
					Recording = reference,
					DtRange = was.DtRange ?? (was.Recording is null ? guessed : null),
					Frames = was.Recording is null && first is not null ? first : was.Frames,
				};
			});
			tx.Update(_graph.Attempts, n => n + 1);
		});
	}

	private void Update(Func<FlimAnalysis, FlimAnalysis> change)
	{
		_document.Loop.Commit(tx => tx.Update(_document.Content, change));
	}

	private static void Check(string? fault)
	{
		// A null fault means the value passed its check.
		if (fault is not null) throw new ArgumentException(fault);
	}
}
