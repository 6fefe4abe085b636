/*
 * Replaces embedded pictures in design HTML with cid references and restores them, keeping the
 * pictures in a per-instance dictionary. Compact hands that dictionary to
 * StationeryAssets.Extract. Expand throws for any reference without an entry, including after
 * Clear.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Torterix.Core;

/// <summary>Keeps exact editor HTML compact by holding embedded design pictures aside.</summary>
public sealed class StationerySource
{
    readonly Dictionary<string, string> pictures = new(StringComparer.Ordinal);
    static readonly Regex Reference = new(@"cid:torterix-design-[0-9a-f]{64}", RegexOptions.CultureInvariant);

    public string Compact(string html) => StationeryAssets.Extract(html, pictures);

    public string Expand(string source) => Reference.Replace(source, m =>
        pictures.TryGetValue(m.Value, out var value)
            ? value
            : throw new InvalidDataException("A design picture is missing. Import the original HTML again."));

    public void Clear() => pictures.Clear();

    /// <summary>
    /// Decodes the longest stored value after its first comma, and returns null when nothing is
    /// stored.
    /// </summary>
    public byte[] Thumbnail() => pictures.Values.OrderByDescending(p => p.Length)
        .Select(p => Convert.FromBase64String(p[(p.IndexOf(',') + 1)..])).FirstOrDefault();
}
