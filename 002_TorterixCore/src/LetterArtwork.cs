/*
 * Immutable letter artwork with required image, header and footer bytes; the optional center and
 * edge images stay null unless set.
 */
namespace Torterix.Core;

public sealed record LetterArtwork(string Id, string Name, byte[] Image, byte[] Header, byte[] Footer, string Background, string Ink)
{
    public byte[]? Center { get; init; }
    public byte[]? LeftEdge { get; init; }
    public byte[]? RightEdge { get; init; }
    public int EdgeHeight { get; init; } = 404;
    public string HeaderMediaType { get; init; } = "image/jpeg";
    public string FooterMediaType { get; init; } = "image/jpeg";
}
