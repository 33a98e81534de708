/*
 * Builds CSV text from the graph's last computed result rows, naming frames from the document's
 * frame list. The header is fixed by the widest result, so each component group has six columns of
 * value and error, and cells are quoted only when they must be.
 */
using System.Globalization;
using System.Text;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>
/// The results table: one line per frame and per region of it, as the graph last computed them,
/// with a column group per lifetime component.
/// </summary>
public static class FlimTables
{
    public static string ResultsCsv(Document<FlimAnalysis> document, FlimGraph graph)
    {
        var frames = document.Content.Value.Frames;
        var rows = graph.Results.Rows.Value ?? new ValueList<ResultRow>([]);
        // As many component groups as the widest result, so every line has the same columns.
        var components = rows.Max(r => r.Result?.Components.Count) ?? 0;
        // Rows without a result give null and are skipped by Max; with no rows Max gives null and
        // the table has no component columns.
        var csv = new StringBuilder();
        // With two components, for example, the header holds tau1_ns through fraction1_error and
        // then tau2_ns through fraction2_error between background_error and shift.
        Line(csv, ["frame", "region", "name", "model", "start_ms", "stop_ms", "photons",
            "background", "background_error", .. Enumerable.Range(1, components).SelectMany(k =>
                new[] { $"tau{k}_ns", $"tau{k}_error", $"amplitude{k}", $"amplitude{k}_error",
                    $"fraction{k}", $"fraction{k}_error" }),
            "shift", "shift_error", "deviance_per_degree", "verdict", "stale"]);
        foreach (var row in rows)
        {
            // A row whose frame index is past the document's frames shows its one-based number
            // instead of a name.
            var frame = row.Frame < frames.Count ? frames[row.Frame].Name : $"{row.Frame + 1}";
            // A negative region leaves the cell blank; regions are shown one-based.
            var region = row.Region < 0 ? "" : Number(row.Region + 1);
            // A row without a result gets only its frame, region and name cells.
            if (row.Result is not { } r)
            {
                Line(csv, [frame, region, row.Name]);
                continue;
            }
            // Components this result lacks are padded with six blank cells so its later columns
            // line up with the header.
            Line(csv, [frame, region, row.Name, r.Model.Kind.ToString(), Number(r.Start),
                Number(r.Stop), r.Photons is { } photons ? Number(photons) : "", Number(r.Background),
                Number(r.BackgroundError), .. Enumerable.Range(0, components).SelectMany(k =>
                    k < r.Components.Count
                        ? new[] { r.Components[k].Lifetime, r.Components[k].LifetimeError,
                            r.Components[k].Amplitude, r.Components[k].AmplitudeError,
                            r.Components[k].Fraction, r.Components[k].FractionError }.Select(Number)
                        : Enumerable.Repeat("", 6)),
                Number(r.Shift), Number(r.ShiftError), Number(r.DeviancePerDegree), r.Verdict,
                row.Stale ? "stale" : ""]);
        }
        return csv.ToString();
    }

    /// <summary>
    /// Round-trip format in the invariant culture always uses a dot and writes NaN as the text NaN.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static void Line(StringBuilder csv, string[] cells)
    {
        // A cell holding a comma, quote or line break is quoted with inner quotes doubled: a"b,c
        // becomes "a""b,c".
        csv.AppendJoin(',', cells.Select(c => c.AsSpan().IndexOfAny(",\"\r\n") < 0 ? c
            : "\"" + c.Replace("\"", "\"\"") + "\""));
        csv.Append('\n');
    }
}
