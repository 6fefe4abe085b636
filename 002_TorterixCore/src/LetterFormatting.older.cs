using System.Globalization;
using System.Net;
using System.Text;

namespace Torterix.Core;

/// <summary>
/// The formatting model: runs of <see cref="LetterTextStyle" /> over the draft's body text. This class is
/// pure: every transformation returns new, normalised ranges.
/// </summary>
public static class LetterFormatting
{
    /// <summary>Runs intersecting <paramref name="start"/>..<paramref name="start"/>+<paramref name="length"/>, clipped to it.</summary>
    public static List<LetterTextStyle> Slice(IEnumerable<LetterTextStyle> runs, int start, int length) =>
        runs.Where(r => r.Start < start + length && r.Start + r.Length > start).Select(r => r with { Start = Math.Max(r.Start, start) - start, Length = Math.Min(r.Start + r.Length, start + length) - Math.Max(r.Start, start) }).ToList();

    /// <summary>Validates (drops invalid/empty runs), orders by start, clips to <paramref name="length" />, cleans fonts, and merges runs that carry identical styles and touch — the canonical form every stored collection takes.</summary>
    public static List<LetterTextStyle> Normalize(IEnumerable<LetterTextStyle> runs, int length)
    {
        var output = new List<LetterTextStyle>();
        // Runs are ordered by start so that merging only has to compare each run with the last
        // output run. At most 10,000 runs are read and any beyond that are dropped.
        foreach (var run in runs.OrderBy(r => r.Start).Take(10_000))
        {
            var start = Math.Clamp(run.Start, 0, length);
            // The end is computed as a long so that a Start near int.MaxValue plus a Length cannot
            // overflow. Clamping to start turns a negative length into end == start, and such a
            // run is skipped.
            var end = Math.Clamp((long) run.Start + run.Length, start, length);
            // A run clipped to nothing is dropped rather than kept with zero length. For example,
            // Start 12 in a 10-character text clamps to 10..10.
            if (end <= start)
            {
                continue;
            }
            var value = run with
            {
                Start = start,
                Length = (int) end - start,
                Font = LetterFonts.Clean(run.Font),
                Size = run.Size is { } size && double.IsFinite(size) ? Math.Clamp(size, 8, 72) : null,
                Ink = LetterFonts.Colour(run.Ink),
                Highlight = run.Highlight == "none" ? "none" : LetterFonts.Colour(run.Highlight),
                Link = LetterFonts.Link(run.Link)
            };
            // Comparing copies with Start and Length zeroed compares only the style fields. Runs
            // merge only when they touch exactly, so 0+4 and 4+3 of one style become 0+7, while
            // 0+4 and 5+3 stay apart.
            if (output.Count > 0 && output[^1].Start + output[^1].Length == start && output[^1] with { Start = 0, Length = 0 } == value with { Start = 0, Length = 0 })
            {
                output[^1] = output[^1] with { Length = output[^1].Length + value.Length };
            }
            else
            {
                output.Add(value);
            }
        }
        return output;
    }

    /// <summary>The run governing a single character position (the run starting there wins over one ending there), or a fresh default for an empty document.</summary>
    public static LetterTextStyle At(IEnumerable<LetterTextStyle> runs, int position) =>
        runs.LastOrDefault(r => r.Start <= position && r.Start + r.Length > position) ?? new LetterTextStyle(position, 1);

    /// <summary>Re-styles runs wholly inside a range (splitting where the range cuts through a run) and leaves the rest untouched.</summary>
    public static List<LetterTextStyle> Apply(List<LetterTextStyle> runs, int total, int start, int length, Func<LetterTextStyle, LetterTextStyle> change)
    {
        start = Math.Clamp(start, 0, total);
        var end = Math.Clamp(start + length, start, total);
        // Every run edge, plus 0, total and the range ends, becomes a cut point. Each piece
        // between neighbouring points then lies wholly inside or outside the range. Example: run
        // 0..10 and range 3..5 give points 0, 3, 5, 10.
        var boundaries = runs.SelectMany(r => new[] { r.Start, r.Start + r.Length }).Append(0).Append(total).Append(start).Append(end).Where(n => n >= 0 && n <= total).Distinct().Order().ToArray();
        var output = new List<LetterTextStyle>();
        for (var index = 0; index + 1 < boundaries.Length; index++)
        {
            // Gaps covered by no run take At's default style, so the pieces cover the whole text.
            var piece = At(runs, boundaries[index]) with { Start = boundaries[index], Length = boundaries[index + 1] - boundaries[index] };
            // Only pieces wholly within start..end are changed, so an empty range changes nothing.
            if (boundaries[index] >= start && boundaries[index + 1] <= end)
            {
                piece = change(piece);
            }
            output.Add(piece);
        }
        // Normalize merges back pieces that the change left identical to their neighbours.
        return Normalize(output, total);
    }

    /// <summary>
    /// Reconciles a whole-text replacement (typing/pasting/undo) with the styles: the unchanged prefix and
    /// suffix keep their runs, and inserted text takes the pending style or that of the character before it.
    /// </summary>
    public static List<LetterTextStyle> Edit(List<LetterTextStyle> runs, string before, string after, LetterTextStyle? pending = null)
    {
        var prefix = 0;
        // Prefix and suffix are the longest common start and end, and the suffix scan stops at the
        // prefix so they never overlap. Example: "abc" to "abbc" gives prefix 2, suffix 1, removed
        // 0, inserted 1.
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix])
        {
            prefix++;
        }
        var suffix = 0;
        while (suffix < before.Length - prefix && suffix < after.Length - prefix && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix])
        {
            suffix++;
        }
        var removed = before.Length - prefix - suffix;
        var inserted = after.Length - prefix - suffix;
        var output = Slice(runs, 0, prefix);
        // Without a pending style, inserted text copies the character just before the edit, or
        // position 0 when the edit is at the start.
        var inherited = pending ?? At(runs, Math.Max(0, prefix - 1));
        if (inserted > 0)
        {
            output.Add(inherited with { Start = prefix, Length = inserted });
        }
        // Suffix runs are read at their old position after the removed text, then shifted by the
        // inserted length.
        output.AddRange(Slice(runs, prefix + removed, suffix).Select(r => r with { Start = r.Start + prefix + inserted }));
        return Normalize(output, after.Length);
    }

    /// <summary>
    /// The exported HTML rich part of a range: bold/italic/underline/strike, font, size, colours and links
    /// as cleaned by <see cref="LetterFonts" /> — everything HTML-encoded.
    /// </summary>
    public static string Html(Draft draft, int start, int length)
    {
        // start and length must lie within Body; Substring throws otherwise.
        var text = draft.Body.Substring(start, length);
        // Runs are rebased to 0 so that the boundaries index straight into text.
        var runs = Normalize(Slice(draft.TextStyles, start, length), length);
        var boundaries = runs.SelectMany(r => new[] { r.Start, r.Start + r.Length }).Append(0).Append(length).Distinct().Order().ToArray();
        var html = new StringBuilder();
        for (var index = 0; index + 1 < boundaries.Length; index++)
        {
            var begin = boundaries[index];
            var end = boundaries[index + 1];
            var run = At(runs, begin);
            var styles = new List<string>();
            if (run.Bold is { } bold) styles.Add("font-weight:" + (bold ? "bold" : "normal"));
            if (run.Italic is { } italic) styles.Add("font-style:" + (italic ? "italic" : "normal"));
            // Decoration is also written when underline or strike is set explicitly, so an
            // explicit false still emits "none".
            if ((run.Underline ?? draft.Underline) || run.Underline is not null || run.Strike is not null)
            {
                styles.Add("text-decoration:" + string.Join(' ', new[] { (run.Underline ?? draft.Underline) ? "underline" : "", run.Strike == true ? "line-through" : "" }.Where(v => v.Length > 0)).DefaultIfEmptyDecoration());
            }
            if (run.Font is not null) styles.Add("font-family:" + LetterFonts.Css(run.Font));
            if (run.Size is { } size) styles.Add("font-size:" + Math.Clamp(size, 8, 72).ToString(CultureInfo.InvariantCulture) + "px");
            if (LetterFonts.Colour(run.Ink) is { } ink) styles.Add("color:" + ink);
            // A highlight that does not clean to a colour, including "none", is written as
            // transparent.
            if (run.Highlight is not null) styles.Add("background-color:" + (LetterFonts.Colour(run.Highlight) ?? "transparent"));
            // Text is encoded before line breaks become <br>, so the only markup is the tags added
            // here. CRLF is folded first so it yields one break, not two.
            var content = WebUtility.HtmlEncode(text[begin..end]).Replace("\r\n", "\n").Replace("\n", "<br>");
            // The joined styles are encoded again because they sit inside a double-quoted
            // attribute.
            var span = styles.Count == 0 ? content : "<span style=\"" + WebUtility.HtmlEncode(string.Join(';', styles)) + "\">" + content + "</span>";
            // Only links accepted by LetterFonts.Link become anchors, and their href is
            // attribute-encoded.
            html.Append(LetterFonts.Link(run.Link) is { } link ? "<a href=\"" + WebUtility.HtmlEncode(link) + "\">" + span + "</a>" : span);
        }
        return html.ToString();
    }

    private static string DefaultIfEmptyDecoration(this string value) => value.Length == 0 ? "none" : value;
}
