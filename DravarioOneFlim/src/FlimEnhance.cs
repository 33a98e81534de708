/*
 * Runs image enhancement in the background in two independent slots. One turns a photon image into
 * an enhanced count image, and the other enhances every amplitude plane of a fit map. The
 * constructor wires the graph's two start hooks to Start, which cancels the slot's previous job
 * and queues Run on the thread pool. Run keeps a result only if its key is still the slot's
 * running key. Every Slot field is read and written under one lock, and kept results go into the
 * graph's held store, with the Enhancing flag and an arrival counter committed through the
 * document loop.
 */
using Dravario.Forky;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>Enhancement is one latest-wins worker per slot: a new request stops whatever runs in its slot.
/// <see cref="Latest"/> is the single task a script waits on.</summary>
public sealed class FlimEnhance : IDisposable
{
    private readonly Document _document;
    private readonly FlimGraph _graph;
    private readonly IEnhancer _enhancer;
    /// <summary>
    /// Guards every Slot field of both slots. Run takes it only after the enhancer returns, so a
    /// long enhancement never blocks a new Start.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Slot _counts = new();
    private readonly Slot _map = new();
    public System.Threading.Tasks.Task Latest
    {
        get
        {
            // Read under the lock so the two tasks form one consistent pair while Start may be
            // replacing either of them.
            using var hold = _gate.EnterScope(); return System.Threading.Tasks.Task.WhenAll(_counts.Latest, _map.Latest);
        }
    }
    public FlimEnhance(Document document, FlimGraph graph, IEnhancer enhancer)
    {
        _document = document; _graph = graph; _enhancer = enhancer;
        graph.Enhance.Model = graph.EnhanceMap.Model = enhancer.Model;
        // The hooks capture the image or map, but only the key decides in Start whether a new job
        // begins; the payload is used only once a job runs.
        graph.Enhance.Start = (key, image) => Start(_counts, key, ct => Counts(image, ct));
        graph.EnhanceMap.Start = (key, map) => Start(_map, key, ct => Map(map, ct));
    }

    /// <summary>Whatever occupies the slot is stopped first: a superseded image must not outlast its request.</summary>
    private void Start(Slot slot, object key, Func<System.Threading.CancellationToken, object> make)
    {
        using var hold = _gate.EnterScope();
        // A repeat of the key already running, or of the last key that raised, is ignored.
        // Re-requesting the same input therefore neither restarts nor retries it, while any other
        // key supersedes the current job.
        if (key.Equals(slot.Running) || key.Equals(slot.Failed))
            return;
        // Cancelling the old source stops its enhancer if it honours the token. Its Run also finds
        // a changed Running key and drops whatever it made.
        slot.Stop?.Cancel(); slot.Stop?.Dispose();
        var stop = slot.Stop = new System.Threading.CancellationTokenSource();
        slot.Running = key;
        _document.Loop.Commit(t => t.Set(_graph.Enhancing, true));
        // Passing the token to Task.Run means a job cancelled before it starts never runs at all.
        slot.Latest = System.Threading.Tasks.Task.Run(() => Run(slot, key, make, stop.Token), stop.Token);
    }

    private void Run(Slot slot, object key, Func<System.Threading.CancellationToken, object> make, System.Threading.CancellationToken ct)
    {
        // a request that raised is recorded as failed, so the same key is not started again
        object? made = null;
        var failed = false;
        // Cancellation is swallowed rather than recorded as failure. Whether the output is kept is
        // decided below by the key check: only Start and Dispose cancel, and both change Running.
        try { made = make(ct); ct.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException) { }
        catch (Exception) { failed = true; }

        using var hold = _gate.EnterScope();
        // Dispose sets Running to null, so a job finishing after Dispose also returns here without
        // storing anything.
        if (!key.Equals(slot.Running))
            return;                                                      // superseded while running
        slot.Running = null;
        if (failed) slot.Failed = key;                                   // wanted still, recorded not-to-retry
        if (made is not null) _graph.Held.Put(key, made);
        // Read after this slot was cleared, so the flag stays true only while the other slot still
        // has a job. For example, a finished count image commits true while a map job is still
        // running.
        var busy = _counts.Running is not null || _map.Running is not null;
        _document.Loop.Commit(t =>
        {
            t.Set(_graph.Enhancing, busy);
            // The counter rises once per stored result, so watchers see new held output even when
            // the Enhancing flag does not change.
            if (made is not null) t.Update(_graph.EnhanceArrived, arrived => arrived + 1);
        });
    }

    private EnhancedImage Counts(PhotonImage image, System.Threading.CancellationToken ct)
    {
        // The enhancer works on floats, so the photon counts are copied into a new array of the
        // same length.
        var counts = new float[image.Photons.Length];
        for (var i = 0; i < counts.Length; i++)
            counts[i] = image.Photons[i];
        // The clamp loop runs over the enhancer's output length, and the result keeps the source
        // image's width and height.
        var output = _enhancer.Enhance(counts, image.Width, image.Height, ct);
        for (var i = 0; i < output.Length; i++)   // a visible value is a photon count, never negative
            output[i] = MathF.Max(0f, output[i]);
        return new EnhancedImage(image.Width, image.Height, output);
    }

    private FitMap Map(FitMap map, System.Threading.CancellationToken ct)
    {
        // count is the number of pixels per plane, taken from the per-pixel lifetime plane;
        // lifetimes is the number of components, each with one amplitude plane.
        var count = map.Lifetime.Length;
        var lifetimes = map.Lifetimes.Length;
        var amplitudes = new float[lifetimes][];
        for (var i = 0; i < lifetimes; i++)
        {
            var planar = map.Amplitudes[i];
            var photons = new float[count];
            for (var j = 0; j < count; j++)
                photons[j] = float.IsNaN(planar[j]) ? 0f : planar[j];
            var output = _enhancer.Enhance(photons, map.Width, map.Height, ct);
            for (var j = 0; j < count; j++)
                output[j] = float.IsNaN(planar[j]) ? float.NaN : MathF.Max(0f, output[j]);

            amplitudes[i] = output;
        }

        // shares are amplitude over the summed amplitude, per pixel; the amplitude-weighted lifetime
        // comes out of the same two sums.
        var planes = Enumerable.Range(0, lifetimes).Select(_ => new float[count]).ToArray();
        var mean = new float[count];
        for (var j = 0; j < count; j++)
        {
            // Only the first amplitude plane is checked for NaN. Such a pixel keeps its original
            // mean lifetime and gets NaN shares.
            if (float.IsNaN(map.Amplitudes[0][j]))
            {
                mean[j] = map.Lifetime[j]; for (var i = 0; i < lifetimes; i++) planes[i][j] = float.NaN; continue;
            }
            var total = 0d; var weighted = 0d;
            for (var i = 0; i < lifetimes; i++) { total += amplitudes[i][j]; weighted += amplitudes[i][j] * map.Lifetimes[i]; }
            // Example with component lifetimes 1 and 4 and enhanced amplitudes 3 and 1: total 4,
            // weighted 7, mean 1.75, shares 0.75 and 0.25. A zero total or an original NaN
            // lifetime gives a NaN mean and NaN shares instead of a division by zero.
            var positive = !float.IsNaN(map.Lifetime[j]) && total > 0;
            mean[j] = positive ? (float)(weighted / total) : float.NaN;
            for (var i = 0; i < lifetimes; i++) planes[i][j] = positive ? (float)(amplitudes[i][j] / total) : float.NaN;
        }
        // Every other field of the input map, such as width, height and component lifetimes, is
        // kept; only amplitudes, shares and mean lifetime are replaced.
        return map with { Amplitudes = amplitudes, Shares = planes, Lifetime = mean };
    }
    public void Dispose()
    {
        System.Threading.Tasks.Task latest;
        using (_gate.EnterScope())
        {
            // Setting Running to null makes any job still in flight drop its result at Run's key
            // check.
            foreach (var slot in new[] { _counts, _map })
            { slot.Stop?.Cancel(); slot.Stop?.Dispose(); slot.Stop = null; slot.Running = null; }
            latest = System.Threading.Tasks.Task.WhenAll(_counts.Latest, _map.Latest);
        }
        // The wait happens outside the lock because a finishing Run needs the lock, and holding it
        // here would stall the wait until the timeout. After 30 seconds Dispose returns anyway,
        // and any AggregateException from the wait is ignored.
        try { latest.Wait(TimeSpan.FromSeconds(30)); } catch (AggregateException) { }
    }
    private sealed class Slot
    {
        /// <summary>
        /// Key of the job whose result is still wanted; null when idle or disposed.
        /// </summary>
        public object? Running;
        /// <summary>
        /// Key of the most recent job that raised. Start skips that key until a later failure
        /// replaces it.
        /// </summary>
        public object? Failed;
        public System.Threading.CancellationTokenSource? Stop;
        /// <summary>
        /// Starts as a completed task so Latest and Dispose can wait before any job has run.
        /// </summary>
        public System.Threading.Tasks.Task Latest = System.Threading.Tasks.Task.CompletedTask;
    }
}
