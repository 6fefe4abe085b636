/*
 * Keeps the pictures pulled out of one design's HTML so the editable source stays small. Compact
 * passes this instance's dictionary to StationeryAssets.Extract. Expand swaps each reference back
 * and throws on an unknown one.
 */
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;

namespace Torterix.Core;

/// <summary>
/// Holds extracted design pictures, replacing them in the design source with
/// short references.
/// </summary>
public sealed class StationerySource
{
    private readonly Dictionary<string, string> pictures = new(StringComparer.Ordinal);
    private static readonly Regex Reference = new("cid:torterix-design-[0-9a-f]{64}",
        RegexOptions.CultureInvariant);
    public string Compact(string html) => StationeryAssets.Extract(html, pictures);

    public string Expand(string source) => Reference.Replace(source, match =>
        pictures.TryGetValue(match.Value, out string? picture) ? picture
            : throw new InvalidDataException("A design picture is missing. Import the original HTML again."));

    public void Clear() => pictures.Clear();

    /// <summary>
    /// Picks the entry with the longest data URI and decodes the base64 after its comma; with no
    /// pictures it returns null.
    /// </summary>
    public byte[] Thumbnail() => pictures
        .OrderByDescending(p => p.Value.Length)
        .Select(p => Convert.FromBase64String(p.Value[(p.Value.IndexOf(',') + 1)..])).FirstOrDefault();
}
