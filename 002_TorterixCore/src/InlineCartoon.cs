/*
 * Immutable image record that is 144 wide, left-aligned, unpinned and typed image/png unless
 * initializers override these.
 */
namespace Torterix.Core;

public sealed record InlineCartoon(string Id, string Name, byte[] Png, int Offset = 0)
{
    public string MediaType { get; init; } = "image/png";
    public int Width { get; init; } = 144;
    public string Alignment { get; init; } = "left";
    public bool Pinned { get; init; }
}
