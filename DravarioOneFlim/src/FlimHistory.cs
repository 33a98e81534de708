using System.Linq;
using System.Threading;
using Dravario.Forky;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>
/// The undo and redo history of a FLIM document. Every commit that changes the analysis adds a
/// snapshot, and undo and redo walk back and forth through the snapshots.
/// </summary>
public sealed class FlimHistory : IDisposable
{
    /// <summary>
    /// How many passes are kept for undo.
    /// </summary>
    public const int Depth = 100;

    private readonly Document<FlimAnalysis> _document;
    private readonly Lock _gate = new();
    private readonly List<(FlimAnalysis State, bool Display)> _undo = [];
    private readonly List<(FlimAnalysis State, bool Display)> _redo = [];
    private FlimAnalysis? _last;
    private bool _restoring;
    private bool _displayRun;

    /// <summary>
    /// Whether undo and redo are enabled, for the toolbar.
    /// </summary>
    public Var<(bool, bool)> Can { get; } = new((false, false));

    public FlimHistory(Document document)
    {
        _document = (Document<FlimAnalysis>) document;
        _last = _document.Content.Value;
        _document.Loop.TickCompleted += OnTick;
    }

    public bool CanUndo { get { lock (_gate) return _undo.Count > 0; } }
    public bool CanRedo { get { lock (_gate) return _redo.Count > 0; } }

    /// <summary>
    /// A commit has changed the document. A restored state is not recorded again; otherwise the
    /// previous state is pushed onto the undo stack and the redo stack is cleared.
    /// </summary>
    private void OnTick(ExecutionReport report)
    {
        var current = _document.Content.Value;

        lock (_gate)
        {
            var previous = _last;
            _last = current;
            // A null on either side, or the same instance, means nothing changed; _last still
            // advances so the next tick compares against this one.
            if (previous is null || current is null || ReferenceEquals(previous, current))
                return;

            // Move sets this flag before committing the restored state, so the first real change
            // afterwards is that restore and is consumed here without touching either stack.
            if (_restoring)
            {
                // The restored state itself is not recorded again.
                _restoring = false;
                _displayRun = false;
                return;
            }

            // Ticks that change nothing but fit results are not worth recording.
            var before = Stripped(previous);
            var after = Stripped(current);
            // Comparing with fit results removed means a fit finishing never adds an undo step and
            // never clears the redo stack.
            if (before == after)
            {
                _displayRun = false;
                return;
            }

            // A display-only change that follows another display-only change continues its run
            // and records none of its own, so one zoom gesture is one undo step.
            var display = before with { Display = after.Display } == after;
            // Only the first tick of a display-only run pushes; later ones extend it, so undo
            // jumps back to the state before the whole gesture.
            var coupled = display && _displayRun;
            if (!coupled)
            {
                _undo.Add((previous, display));
                // Past Depth entries the oldest is dropped, so at most 100 states can be undone.
                if (_undo.Count > Depth)
                    _undo.RemoveAt(0);
            }
            _displayRun = display;
            // Any recorded or coupled change invalidates redo, as in a linear history.
            _redo.Clear();
        }

        // Called outside the lock because Say commits and reads CanUndo and CanRedo, which take
        // the gate themselves.
        Say();
    }

    public void Undo() => Move(_undo, _redo);
    public void Redo() => Move(_redo, _undo);

    /// <summary>
    /// Restores the top state of one stack, pushing the current state onto the other and keeping
    /// the fit results measured since.
    /// </summary>
    private void Move(List<(FlimAnalysis State, bool Display)> from, List<(FlimAnalysis State, bool Display)> to)
    {
        FlimAnalysis restored;

        lock (_gate)
        {
            // With no current state there is nothing to push onto the other stack, so the move is
            // skipped rather than losing a step.
            if (from.Count == 0 || _last is not { } current)
                return;

            var (state, display) = from[^1];
            from.RemoveAt(from.Count - 1);
            // The display flag travels with the entry, so redoing a zoom lands back in the same
            // kind of step.
            to.Add((current, display));
            // Fit results computed after the snapshot was taken are kept, so undoing an edit does
            // not discard finished fits.
            restored = Carried(state, current);
            _restoring = true;
        }

        // The commit happens outside the lock; its tick reaches OnTick, which takes the gate and
        // sees _restoring.
        _document.Loop.Commit(tx => tx.Set(_document.Content, restored));
        Say();
    }

    private void Say()
    {
        var can = (CanUndo, CanRedo);
        _document.Loop.Commit(tx => tx.Set(Can, can));
    }

    /// <summary>
    /// The analysis without its fit results, as the comparison key for recording.
    /// </summary>
    private static FlimAnalysis Stripped(FlimAnalysis analysis) => analysis with
    {
        Frames = new ValueList<FlimFrame>(analysis.Frames.Select(frame => frame with
        {
            TailResult = null,
            GaussIrfResult = null,
            MeasuredIrfResult = null,
            Regions = new ValueList<FlimRegion>(frame.Regions.Select(region => region with
            {
                TailResult = null,
                GaussIrfResult = null,
                MeasuredIrfResult = null
            }))
        }))
    };

    /// <summary>
    /// A stored state with the current fit results carried over, matched per frame by its start
    /// and stop and per region by its outline; where no current result exists the stored one stays.
    /// </summary>
    private static FlimAnalysis Carried(FlimAnalysis record, FlimAnalysis now) => record with
    {
        Frames = new ValueList<FlimFrame>(record.Frames.Select(frame =>
        {
            // Frames are matched by start and stop, not by index, so reordered or inserted frames
            // still find their results.
            var since = now.Frames.FirstOrDefault(f => f.Start == frame.Start && f.Stop == frame.Stop);
            return since is null
                ? frame
                : frame with
                {
                    TailResult = since.TailResult ?? frame.TailResult,
                    GaussIrfResult = since.GaussIrfResult ?? frame.GaussIrfResult,
                    MeasuredIrfResult = since.MeasuredIrfResult ?? frame.MeasuredIrfResult,
                    Regions = new ValueList<FlimRegion>(frame.Regions.Select(region =>
                    {
                        // Regions are matched by outline only; a renamed region keeps its results,
                        // and of two with the same outline the first wins.
                        var sinceRegion = since.Regions.FirstOrDefault(r => r.Outline == region.Outline);
                        return sinceRegion is null
                            ? region
                            : region with
                            {
                                TailResult = sinceRegion.TailResult ?? region.TailResult,
                                GaussIrfResult = sinceRegion.GaussIrfResult ?? region.GaussIrfResult,
                                MeasuredIrfResult = sinceRegion.MeasuredIrfResult ?? region.MeasuredIrfResult
                            };
                    }))
                };
        }))
    };

    public void Dispose() => _document.Loop.TickCompleted -= OnTick;
}
