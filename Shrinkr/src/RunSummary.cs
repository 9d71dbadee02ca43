/*
 * Turns the per-file results of a finished run into the display strings of the done screen. From
 * counts failures, missed targets and kept originals, and sums byte sizes over successful files
 * only. It then picks one headline and joins the applicable facts into a single detail line.
 * FormatElapsed renders both the total time and the per-image average.
 */
using Shrinkr.Core;

namespace Shrinkr;

/// <summary>
/// What a finished run amounted to — the human sentence(s) shown on the done screen, and the line
/// that goes to the log. Computed once from the finished results; the window just displays it.
/// </summary>
public sealed record RunSummary(
    string Headline,
    string SavedText,
    string PercentText,
    string ImagesText,
    string TimeText,
    string Detail,
    string Where,
    bool NeedsAttention)
{
    /// <summary>Headline/detail derived from a completed run.</summary>
    public static RunSummary From(IReadOnlyCollection<ShrinkResult> results, int total, string outputFolder, TimeSpan elapsed, bool cancelled)
    {
        // Byte totals use only successful results, so failed files never affect the saved size or
        // the percentage.
        var ok = results.Where(r => r.Success).ToList();
        int failed = results.Count - ok.Count;
        int missed = ok.Count(r => r.MissedTarget);
        int kept = ok.Count(r => r.KeptOriginal);
        long before = ok.Sum(r => r.OriginalBytes);
        long after = ok.Sum(r => r.NewBytes);
        long saved = before - after;

        // The first matching case wins: cancellation outranks everything, then having no
        // successes, then failures, then growth.
        string headline = cancelled ? "Shrink cancelled"
                        : ok.Count == 0 ? "Nothing was shrunk"
                        : failed > 0 ? "Finished, with some problems"
                        : saved < 0 ? "Finished, but the files got bigger"
                        : "All done";

        var facts = new List<string>();
        if (ok.Count > 0)
        {
            facts.Add($"{Format.Bytes(before)} → {Format.Bytes(after)}");
        }
        if (failed > 0)
        {
            facts.Add($"{failed} failed (marked in the list)");
        }
        if (missed > 0)
        {
            facts.Add($"{missed} couldn't reach the size limit");
        }
        if (kept > 0)
        {
            facts.Add($"{kept} kept as the original (already smaller)");
        }
        if (results.Count > 1)
        {
            // The average divides by all results, failed ones included; for example, 30 s over 4
            // results gives 7.5 s.
            facts.Add($"about {FormatElapsed(elapsed / results.Count)} per image");
        }

        // When files grew, SavedText gets a leading plus and the percentage uses the absolute
        // value, so 100 to 120 bytes reads as plus 20 bytes and 20 percent.
        return new RunSummary(
            Headline: headline,
            SavedText: saved >= 0 ? Format.Bytes(saved) : "+" + Format.Bytes(-saved),
            PercentText: before == 0 ? "–" : $"{Math.Abs((double)saved / before):P0}",
            ImagesText: $"{ok.Count} of {total}",
            TimeText: FormatElapsed(elapsed),
            Detail: string.Join("  ·  ", facts),
            Where: outputFolder,
            NeedsAttention: cancelled || failed > 0 || missed > 0 || saved < 0);
    }

    // “12 s … 4 min 12 s … over an hour”
    private static string FormatElapsed(TimeSpan t)
    {
        // The larger unit is truncated and the smaller one is padded to two digits, so 252 s gives
        // "4 min 12 s". Under ten seconds, one decimal is kept.
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} min {t.Seconds:00} s";
        return t.TotalSeconds >= 10 ? $"{t.TotalSeconds:0} s" : $"{t.TotalSeconds:0.0} s";
    }
}
