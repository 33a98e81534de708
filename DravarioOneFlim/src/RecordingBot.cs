using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// Opens the reference's recording, or tells why it could not be opened: the problem is
/// nothing when the recording opened.
/// </summary>
public sealed class RecordingBot : Bot
{
    private readonly RecordingFile _file;

    /// <summary>The reference the recording is opened at, or nothing when none is audited.</summary>
    public readonly Input<RecordingReference> Reference;

    /// <summary>The attempt the recording is read from; changing it opens the recording again.</summary>
    public readonly Input<int> Attempt;

    /// <summary>The recording; nothing when none is audited or it could not be opened.</summary>
    public readonly Output<Recording> Recording;

    /// <summary>The problem with the recording; nothing when it opened.</summary>
    public readonly Output<string> Problem;

    public RecordingBot(RecordingFile file)
    {
        _file = file;
        Reference = AddInput<RecordingReference>("reference");
        Attempt = AddInput<int>("attempt");
        Recording = AddOutput<Recording>("recording");
        Problem = AddOutput<string>("problem");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Recording recording = null;
        string problem = null;

        // Without a reference, both outputs are cleared.
        if (Reference.Value is { } reference)
        {
            try
            {
                recording = _file.Open(reference);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                problem = ex.Message;
            }
        }

        // Both outputs are always set together, so an old recording or problem never outlives a
        // new attempt.
        Recording.Set(recording);
        Problem.Set(problem);
        return Task.CompletedTask;
    }
}
