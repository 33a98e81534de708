namespace Dravario.One.Flim;

/// <summary>Spans of a recording, in milliseconds, to cut frames by.</summary>
public static class FrameSpans
{
    private static readonly char[] Separators = ['\n', '\r', ',', ';'];
    private static readonly char[] Joins = ['-', '+', ':'];

    /// <summary>
    /// Spans of <paramref name="duration"/> from <paramref name="offset"/> up to <paramref name="end"/>, each
    /// <paramref name="gap"/> after the last; the final one is cut at <paramref name="end"/>.
    /// </summary>
    public static List<(long, long)> Uniform(long end, long duration, long offset = 0, long gap = 0)
    {
        // A duration of at least 1 makes each step move forward, so the loop always ends.
        ArgumentOutOfRangeException.ThrowIfLessThan(duration, 1L);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(gap);

        var spans = new List<(long, long)>();
        // If end is at or before offset, no spans are made. For example, end 25, duration 10 and
        // gap 5 give (0,10) and (15,25), and end 22 cuts the second span to (15,22).
        for (long from = offset; from < end; from += duration + gap)
            spans.Add((from, Math.Min(from + duration, end)));
        return spans;
    }

    /// <summary>
    /// The spans typed in <paramref name="typed"/>, one per line, comma or semicolon: <c>start-stop</c>, or
    /// <c>start+length</c> / <c>start:length</c>, none past <paramref name="end"/>.
    /// </summary>
    public static List<(long, long)> Typed(string typed, long end)
    {
        var spans = new List<(long, long)>();
        foreach (string part in typed.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The search starts at index 1, so a first character is never taken as the join.
            // NumberStyles.None then rejects signs, so negative starts fail to parse.
            int join = part.IndexOfAny(Joins, 1);
            if (join < 0
                || !long.TryParse(part[..join].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long start)
                || !long.TryParse(part[(join + 1)..].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long second))
                throw new FormatException($"'{part}' is no span of milliseconds");

            // With '+' or ':', the second number is a length, so "100+50" and "100:50" both give
            // (100,150).
            long stop = part[join] == '-' ? second : start + second;
            if (stop <= start)
                throw new FormatException($"'{part}' ends where it starts or before");
            if (stop > end)
                throw new FormatException($"'{part}' ends past the recording's {end} ms");
            spans.Add((start, stop));
        }

        // Text made only of separators or blanks leaves no entries and is refused here.
        if (spans.Count == 0)
            throw new FormatException("no span typed");
        return spans;
    }
}
