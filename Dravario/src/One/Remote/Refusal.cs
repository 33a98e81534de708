using System.IO;
using Dravario.One.Kernel;

namespace Dravario.One.Remote;

/// <summary>
/// The app's failures, in the words a wire's callers receive: every failure becomes a
/// refusal of a kind with its message as the reason. A refusal sent as words on the
/// wire keeps its kind and its reason, and a host makes the same refusal back from them.
/// </summary>
public static class Refusal
{
    /// <summary>A refusal of an invalid request, to be caught around a call and given to the caller.</summary>
    public static RefusalException Invalid(string message) => new(RefusalKind.Invalid, message);

    /// <summary>A refusal of a request the state of something it takes refuses, to be caught around a call and given to the caller.</summary>
    public static RefusalException State(string message) => new(RefusalKind.State, message);

    /// <summary>A refusal of a request for something the app does not have, to be caught around a call and given to the caller.</summary>
    public static RefusalException Missing(string message) => new(RefusalKind.Missing, message);

    /// <summary>The refusal a failure is to be given as, its kind told by the failure's type.</summary>
    public static RefusalException Of(Exception e)
    {
        // The first matching arm wins. FileNotFoundException and DirectoryNotFoundException derive
        // from IOException, and ObjectDisposedException from InvalidOperationException, so below
        // those arms they would become state refusals.
        RefusalKind kind = e switch
        {
            FileNotFoundException or DirectoryNotFoundException or ObjectDisposedException => RefusalKind.Missing,
            ArgumentException or NotSupportedException or FormatException or InvalidDataException => RefusalKind.Invalid,
            InvalidOperationException or IOException or UnauthorizedAccessException => RefusalKind.State,
            _ => RefusalKind.Internal
        };
        // Only the message travels; the failure's type and stack trace are dropped.
        return new RefusalException(kind, e.Message);
    }

    /// <summary>The wire's own name for a kind of refusal: its own name, lowercased.</summary>
    public static string Word(RefusalKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The refusal words from the wire mean, its kind and its reason; words that name no kind are an internal refusal.</summary>
    public static RefusalException Parse(string words)
    {
        foreach (RefusalKind kind in Enum.GetValues<RefusalKind>())
        {
            // The colon and space belong to the prefix, so Words round-trips: a missing refusal
            // with reason "No open document 7" goes out as "missing: No open document 7" and
            // parses back to the same kind and reason.
            string prefix = Word(kind) + ": ";
            // Ordinal and case-sensitive: "Missing: x" names no kind and becomes an internal
            // refusal with the whole text as its reason.
            if (words.StartsWith(prefix, StringComparison.Ordinal))
            {
                return new RefusalException(kind, words[prefix.Length..]);
            }
        }

        return new RefusalException(RefusalKind.Internal, words);
    }

    /// <summary>
    /// Runs the call, letting a refusal and a cancellation pass as themselves and giving
    /// any other failure as its refusal.
    /// </summary>
    public static T Guard<T>(Func<T> call)
    {
        try
        {
            return call();
        }
        catch (Exception e) when (e is not RefusalException and not OperationCanceledException)
        {
            throw Of(e);
        }
    }

    /// <summary>The void form of <see cref="Guard{T}(Func{T})"/>.</summary>
    public static void Guard(Action call) => Guard<int>(() => { call(); return 0; });

    /// <summary>Waits for the task's own answer on the calling thread, giving its failure the same refusal <see cref="Guard{T}(Func{T})"/> would.</summary>
    public static T Wait<T>(Func<Task<T>> call) => Guard(() => call().GetAwaiter().GetResult());

    /// <summary>The void form of <see cref="Wait{T}(Func{Task{T}})"/>.</summary>
    public static void Wait(Func<Task> call) => Guard(() => call().GetAwaiter().GetResult());
}
