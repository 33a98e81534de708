/*
 * Runs a single-channel image through an ONNX model loaded from an embedded resource and returns
 * an output of the input's size. Enhance mirrors the image out to a centred grid whose sides are
 * multiples of 32. It passes the grid as a five-dimensional tensor to a session that is built on
 * the first call. It then cuts the original region back out. The session and its input name are
 * shared state, guarded by one lock that also serialises runs and disposal.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Dravario.One.Flim;

/// <summary>
/// The single image model from the onnx resource. An input is reflect-padded to
/// a multiple of 32 and the interior is kept. DirectML on Windows or CoreML on macOS
/// is tried and the CPU execution provider is the fallback.
/// </summary>
public sealed class OnnxEnhancer : IEnhancer, System.IDisposable
{
    public const string Name = "SingleImageModel.onnx";
    private const string Resource = "Dravario.One.Flim.Assets.Model.SingleImageModel.onnx";
    private readonly Lock _gate = new();
    private readonly bool _cpu;
    private InferenceSession? _session;
    private string? _input;

    /// <summary>
    /// Passing true skips the accelerated providers, so the session is built for the CPU alone.
    /// </summary>
    public OnnxEnhancer(bool cpu = false) => _cpu = cpu;

    /// <summary>
    /// Whether the assembly ships a model.
    /// </summary>
    public static bool Available { get; } = typeof(OnnxEnhancer).Assembly
        .GetManifestResourceNames().Contains(Resource);

    /// <summary>
    /// Reports the model name only when the resource is embedded, otherwise null.
    /// </summary>
    public string? Model => Available ? Name : null;

    /// <summary>CoreML, DirectML or the CPU execution provider, as it came out.</summary>
    public string? Provider { get; private set; }

    public float[] Enhance(System.ReadOnlySpan<float> values, int width, int height,
        System.Threading.CancellationToken cancellationToken)
    {
        if (values.Length != width * height)
            throw new System.ArgumentException(
                $"{values.Length} values for {width} by {height}", nameof(values));
        const int factor = 32;
        // Rounds each side up to a multiple of 32; a width of 100 gives (100 + 31) / 32 * 32 =
        // 128.
        int w = (width + factor - 1) / factor * factor,
            h = (height + factor - 1) / factor * factor;
        // Splits the padding evenly, so 100 in 128 puts the image at offset 14 and leaves one
        // extra column on the right for odd totals.
        int ox = (w - width) / 2, oy = (h - height) / 2;
        var input = new DenseTensor<float>(
            new System.ReadOnlySpan<int>([1, 1, 1, h, w]));
        System.Span<float> buffer = input.Buffer.Span;
        for (int y = 0; y < h; y++)
        {
            // Each padded row and column maps back to a source index through Reflect, so the
            // border holds mirrored image content.
            var row = values.Slice(Reflect(y - oy, height) * width, width);
            var dst = buffer.Slice(y * w, w);
            for (int x = 0; x < w; x++) dst[x] = row[Reflect(x - ox, width)];
        }
        cancellationToken.ThrowIfCancellationRequested();
        float[] result;
        // Session() is called before the argument list is evaluated, so _input is already set when
        // it is read.
        lock (_gate)
        using (var run = Session().Run(
            [NamedOnnxValue.CreateFromTensor(_input!, input)]))
            result = run.First().AsTensor<float>().ToArray();
        if (w == width && h == height) return result;
        // Reflect-pad, not zero-pad: the interior is the image.
        var cropped = new float[width * height];
        for (int y = 0; y < height; y++)
            System.Array.Copy(result, (y + oy) * w + ox, cropped, y * width, width);
        return cropped;
    }

    private InferenceSession Session()
    {
        if (_session is not null) return _session;
        using var stream = typeof(OnnxEnhancer).Assembly
            .GetManifestResourceStream(Resource) ?? throw new System.InvalidOperationException(
                "no SingleImageModel.onnx in the build");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var options = new SessionOptions();
        // CPU is the default, and it is overwritten only when appending a provider succeeds.
        Provider = "CPU";
        if (!_cpu)
        {
            // DirectML needs the memory pattern off and sequential execution.
            if (OperatingSystem.IsWindows())
            {
                options.EnableMemoryPattern = false;
                options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
                try
                {
                    options.AppendExecutionProvider_DML();
                    Provider = "DirectML";
                }
                catch (System.Exception exception) when (
                    exception is OnnxRuntimeException
                        or System.EntryPointNotFoundException
                        or System.DllNotFoundException) { }
            }
            if (OperatingSystem.IsMacOS())
                try
                {
                    options.AppendExecutionProvider_CoreML();
                    Provider = "CoreML";
                }
                catch (System.Exception exception) when (
                    exception is OnnxRuntimeException
                        or System.EntryPointNotFoundException
                        or System.DllNotFoundException) { }
        }
        // Loads the model from the copied bytes and keeps the session for all later calls until
        // Dispose.
        _session = new InferenceSession(buffer.ToArray(), options);
        _input = _session.InputMetadata.Keys.First();
        return _session;
    }

    private static int Reflect(int i, int n)
    {
        // With one pixel the period would be zero and the modulo would divide by zero.
        if (n == 1) return 0;
        int period = 2 * (n - 1);
        i = ((i % period) + period) % period;
        // Mirrors without repeating the edge: for n = 5 the period is 8, so -1 maps to 1 and 5
        // maps to 3.
        return i < n ? i : period - i;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _session?.Dispose();
            // Clearing the field lets a later Enhance build a new session.
            _session = null;
        }
    }
}
