/*
 * Keeps character styling as runs of LetterTextStyle (Start and Length over a body string) and
 * turns a styled range into inline HTML. Slice cuts runs to a window. Normalize clamps runs to the
 * text, cleans each field through LetterFonts and merges neighbours. Apply and Edit rebuild the
 * run list after a style change or a text edit, and both end in Normalize, so callers get sorted,
 * cleaned, merged runs back. Html runs Slice and Normalize and then emits one span per segment
 * between run edges.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Torterix.Core;

public static class LetterFormatting
{
    /// <summary>
    /// Keeps runs that overlap [start, start+length), clips them to that window and makes Start
    /// relative to it; for example a run Start 3 Length 5 sliced at start 5, length 10 becomes
    /// Start 0, Length 3.
    /// </summary>
    public static List<LetterTextStyle> Slice(
        IEnumerable<LetterTextStyle> runs, int start, int length)
        => runs.Where(r => r.Start < start + length && r.Start + r.Length > start)
            .Select(r => r with {
                Start = Math.Max(r.Start, start) - start,
                Length = Math.Min(r.Start + r.Length, start + length) - Math.Max(r.Start, start)
            }).ToList();

    /// <summary>
    /// Sorts by Start and handles at most 10000 runs; each run is clamped to [0, length] and
    /// dropped if empty. Size outside 8 to 72 is pulled into range, a non-finite Size becomes null,
    /// and a Highlight of exactly "none" is kept as it is.
    /// </summary>
    public static List<LetterTextStyle> Normalize(
        IEnumerable<LetterTextStyle> runs, int length)
    {
        var ordered = new List<LetterTextStyle>();
        foreach (var value in runs.OrderBy(r => r.Start).Take(10000))
        {
            var start = Math.Clamp(value.Start, 0, length);
            // The sum is done as long so a Start plus Length above int.MaxValue clamps to length
            // and does not wrap negative.
            var end = Math.Clamp((long)value.Start + value.Length, start, length);
            if (end <= start) continue;
            var run = value with
            {
                Start = start, Length = (int)end - start,
                Font = LetterFonts.Clean(value.Font),
                Size = value.Size is double d && double.IsFinite(d) ? Math.Clamp(d, 8, 72) : null,
                Ink = LetterFonts.Colour(value.Ink),
                Highlight = value.Highlight == "none" ? "none" : LetterFonts.Colour(value.Highlight),
                Link = LetterFonts.Link(value.Link)
            };
            // A run merges into the previous one only when it starts exactly where that one ends
            // and the two are equal as records once Start and Length are zeroed; overlapping runs
            // are kept separate.
            if (ordered.Count > 0 && ordered[^1].Start + ordered[^1].Length == start &&
                ordered[^1] with { Start = 0, Length = 0 } == run with { Start = 0, Length = 0 })
                ordered[^1] = ordered[^1] with { Length = ordered[^1].Length + run.Length };
            else ordered.Add(run);
        }
        return ordered;
    }

    /// <summary>
    /// LastOrDefault makes the later run win where runs overlap; an uncovered position gets a
    /// length-1 run with every style field null.
    /// </summary>
    public static LetterTextStyle At(IEnumerable<LetterTextStyle> runs, int position)
        => runs.LastOrDefault(r => r.Start <= position && r.Start + r.Length > position) ??
            new(position, 1, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Example: runs [0,10), total 10, start 3, length 4 give boundaries 0,3,7,10, and only the
    /// segment [3,7) goes through change. Because start and end are themselves boundaries, no
    /// segment ever straddles the range. With length 0 nothing is changed, and the list is only
    /// normalized.
    /// </summary>
    public static List<LetterTextStyle> Apply(
        List<LetterTextStyle> runs, int total, int start, int length,
        Func<LetterTextStyle, LetterTextStyle> change)
    {
        start = Math.Clamp(start, 0, total);
        var end = Math.Clamp(start + length, start, total);
        var boundaries = runs.SelectMany(r => new[] { r.Start, r.Start + r.Length })
            .Append(0).Append(total).Append(start).Append(end).Where(n => n >= 0 && n <= total)
            .Distinct().Order().ToArray();
        var next = new List<LetterTextStyle>();
        for (var i = 0; i + 1 < boundaries.Length; i++)
        {
            var from = boundaries[i]; var to = boundaries[i + 1];
            var run = At(runs, from) with { Start = from, Length = to - from };
            if (from >= start && to <= end) run = change(run);
            next.Add(run);
        }
        return Normalize(next, total);
    }

    /// <summary>
    /// Finds the common prefix and suffix of the two strings and treats the middle as one
    /// replacement. For example "abcd" to "abXcd" gives prefix 2, suffix 2, removed 0 and inserted
    /// 1, so runs after the prefix move right by one.
    /// </summary>
    public static List<LetterTextStyle> Edit(
        List<LetterTextStyle> runs, string before, string after,
        LetterTextStyle? pending = null)
    {
        var prefix = 0;
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix])
            prefix++;
        var suffix = 0;
        // The suffix is limited to the characters left after the prefix, so prefix and suffix
        // never overlap, even for repeated text such as "aa" to "aaa".
        while (suffix < before.Length - prefix && suffix < after.Length - prefix &&
               before[^(suffix + 1)] == after[^(suffix + 1)])
            suffix++;
        var removed = before.Length - prefix - suffix;
        var inserted = after.Length - prefix - suffix;
        var next = Slice(runs, 0, prefix);
        // Inserted text takes the pending style if one is given; otherwise it takes the style of
        // the character before it, or of position 0 when text is inserted at the start.
        var style = pending ?? At(runs, Math.Max(0, prefix - 1));
        if (inserted > 0) next.Add(style with { Start = prefix, Length = inserted });
        next.AddRange(Slice(runs, prefix + removed, suffix).Select(r => r with
        { Start = r.Start + prefix + inserted }));
        return Normalize(next, after.Length);
    }

    public static string Html(Draft draft, int start, int length)
    {
        // Substring throws if the range lies outside the body, so callers must pass an in-range
        // start and length.
        var body = draft.Body.Substring(start, length);
        var runs = Normalize(Slice(draft.TextStyles, start, length), length);
        var boundaries = runs.SelectMany(r => new[] { r.Start, r.Start + r.Length })
            .Append(0).Append(length).Distinct().Order().ToArray();
        var html = new StringBuilder();
        for (var i = 0; i + 1 < boundaries.Length; i++)
        {
            var from = boundaries[i]; var to = boundaries[i + 1];
            var style = At(runs, from);
            var styles = new List<string>();
            if (style.Bold is bool bold) styles.Add("font-weight:" + (bold ? "bold" : "normal"));
            if (style.Italic is bool italic) styles.Add("font-style:" + (italic ? "italic" : "normal"));
            // The draft-wide Underline fills in for runs that leave it unset. A declaration is
            // written whenever underline is in effect or either flag is set explicitly, and it
            // falls back to "none" when both end up off.
            if ((style.Underline ?? draft.Underline) ||
                style.Underline is not null || style.Strike is not null)
                styles.Add("text-decoration:" + string.Join(' ',
                    new[] { (style.Underline ?? draft.Underline) ? "underline" : "",
                        style.Strike is true ? "line-through" : "" }.Where(v => v.Length > 0))
                    .DefaultIfEmptyDecoration());
            if (style.Font is { } font) styles.Add("font-family:" + LetterFonts.Css(font));
            if (style.Size is double size) styles.Add("font-size:" +
                Math.Clamp(size, 8, 72).ToString(CultureInfo.InvariantCulture) + "px");
            if (LetterFonts.Colour(style.Ink) is { } c) styles.Add("color:" + c);
            // A highlight that LetterFonts.Colour cannot read, including "none", is written as
            // transparent.
            if (style.Highlight is { } h)
                styles.Add("background-color:" + (LetterFonts.Colour(h) ?? "transparent"));
            // Text is encoded first, then CRLF and LF become <br>, so the inserted tags are not
            // escaped.
            var text = WebUtility.HtmlEncode(body[from..to])
                .Replace("\r\n", "\n").Replace("\n", "<br>");
            // The joined declarations are HTML-encoded because they sit inside a quoted attribute.
            var inline = styles.Count == 0 ? text : "<span style=\"" +
                WebUtility.HtmlEncode(string.Join(';', styles)) + "\">" + text + "</span>";
            html.Append(LetterFonts.Link(style.Link) is { } link
                ? "<a href=\"" + WebUtility.HtmlEncode(link) + "\">" + inline + "</a>"
                : inline);
        }
        return html.ToString();
    }

    private static string DefaultIfEmptyDecoration(this string value)
        => value.Length == 0 ? "none" : value;
}
