using System;
using System.Threading;
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// Gates a drag frame's catch-up cut on whether its preview actually reached the screen, so a
/// drag streams close behind the pointer instead of holding the last completed frame until input
/// goes idle.
/// </summary>
internal sealed class DragPace<T> where T : class
{
    private readonly TickLoop _loop;
    private readonly Var<T> _dragged;
    private readonly Func<Bot, bool> _draws;
    private readonly Lock _gate = new();
    private T? _last;
    private T? _drawn;
    private bool _owed;

    /// <param name="draws">Tells whether a completed bot paints the dragged image; only such
    /// completions count as drawn or carry a cut.</param>
    public DragPace(TickLoop loop, Var<T> dragged, Func<Bot, bool> draws)
    {
        _loop = loop;
        _dragged = dragged;
        _draws = draws;
        loop.BotCompleted += Completed;
    }

    /// <summary>Commits the frame whose drag value is <paramref name="drag"/>. The frame cuts the
    /// in-flight preview when it is the drag's first frame or the previous frame's preview has
    /// already drawn; otherwise the cut is owed and issued once a drawing preview completes.</summary>
    public void Step(T drag)
    {
        bool cut;
        using (_gate.EnterScope())
        {
            // Null _last means no frame yet this drag, so the first frame always cuts; later
            // frames cut only if the last completed drawing preview showed the previous frame's
            // value.
            cut = _last is null || Equals(_drawn, _last);
            _last = drag;
            // A frame that does not cut leaves one cut owed; a newer frame replaces rather than
            // adds to it.
            _owed = !cut;
        }
        _loop.Commit(tx =>
        {
            tx.Interrupt = cut;
            tx.Set(_dragged, drag);
        });
    }

    /// <summary>The drag settled: forget its frames so the next drag's first frame cuts
    /// straight away.</summary>
    public void End()
    {
        using (_gate.EnterScope())
        {
            _last = null;
            _drawn = null;
            _owed = false;
        }
    }

    private void Completed(Bot bot, BotStatus status)
    {
        // Failed, cancelled or non-drawing completions neither mark a frame drawn nor release an
        // owed cut.
        if (status != BotStatus.Ran || !_draws(bot)) return;
        bool cut;
        using (_gate.EnterScope())
        {
            _drawn = _dragged.Value;
            // If the drawn value already equals the latest frame, the display has caught up and
            // the owed cut is dropped.
            cut = _owed && !Equals(_drawn, _last);
            _owed = false;
        }
        // Committed outside the lock so the loop never runs while _gate is held.
        if (cut) _loop.Commit(static tx => tx.Interrupt = true);
    }
}
