// The characters of the paid packs, as the desktop's own pack files name them (--assets, the desktop's assets folder):
// Hollywood Scandals the acts of pack-previews/hollywood.json; Superheroes the characters of sounds/packs/recipes.json
// with a -performance pose sheet in pack-previews; After Dark the other characters of the recipes. Each has the pose
// count the desktop cuts that pack's artwork into (6, 12 and 4, as its pack previews do) and blank placeholder artwork:
// a PNG of that many plain opaque figures on a transparent ground, one to each cell of the grid AfterDarkSprite reads
// (rows of four, left to right; three columns and two rows for six).
using System.Text.Json;
using SkiaSharp;

namespace Torterix.Stubs;

public sealed class PackCatalogue
{
    public sealed record Character(string Id, string Name, int PoseCount);
    readonly Dictionary<string, List<Character>> packs = [];
    readonly Dictionary<int, byte[]> artwork = new() { [4] = Placeholder(4), [6] = Placeholder(6), [12] = Placeholder(12) };

    public PackCatalogue(string? assets)
    {
        if (assets is null || !Directory.Exists(assets)) return;
        using var acts = JsonDocument.Parse(File.ReadAllText(Path.Combine(assets, "pack-previews", "hollywood.json")));
        packs["hollywood-scandals-1"] = [.. acts.RootElement.EnumerateArray().Select(a => new Character(a.GetProperty("id").GetString()!, a.GetProperty("name").GetString()!, 6))];
        using var recipes = JsonDocument.Parse(File.ReadAllText(Path.Combine(assets, "sounds", "packs", "recipes.json")));
        var others = recipes.RootElement.GetProperty("characters").EnumerateObject().Select(p => p.Name).Where(id => packs["hollywood-scandals-1"].All(a => a.Id != id))
            .Select(id => new Character(id, char.ToUpperInvariant(id[0]) + id[1..], File.Exists(Path.Combine(assets, "pack-previews", id + "-performance.webp")) ? 12 : 4)).ToList();
        packs["superheroes-1"] = [.. others.Where(c => c.PoseCount == 12)];
        packs["after-dark-1"] = [.. others.Where(c => c.PoseCount == 4)];
    }

    public IReadOnlyList<Character> Characters(string pack) => packs.GetValueOrDefault(pack) ?? [];
    public byte[] Artwork(Character character) => artwork[character.PoseCount];

    /// <summary>A PNG of `poses` grey 64 by 160 pixel figures, each centred in a 96 by 192 pixel cell.</summary>
    static byte[] Placeholder(int poses)
    {
        int columns = poses == 6 ? 3 : Math.Min(poses, 4);
        using var bitmap = new SKBitmap(columns * 96, (poses + columns - 1) / columns * 192, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using (var canvas = new SKCanvas(bitmap))
        using (var grey = new SKPaint { Color = new SKColor(0xC8, 0xC8, 0xC8) })
        {
            canvas.Clear(SKColors.Transparent);
            for (int pose = 0; pose < poses; pose++) canvas.DrawRect(pose % columns * 96 + 16, pose / columns * 192 + 16, 64, 160, grey);
        }
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }
}
