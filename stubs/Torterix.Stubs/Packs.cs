// The characters of the paid packs, as the desktop's own pack files name them (--assets, the desktop's assets folder):
// Hollywood Scandals the acts of pack-previews/hollywood.json; Superheroes the characters of sounds/packs/recipes.json
// with a -performance pose sheet in pack-previews; After Dark the other characters of the recipes. Each has the pose
// count the desktop cuts that pack's artwork into (6, 12 and 4, as its pack previews do) and blank placeholder artwork:
// a PNG of that many plain opaque figures on a transparent ground, one to each cell of the grid AfterDarkSprite reads
// (rows of four, left to right; three columns and two rows for six).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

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

    /// <summary>An 8-bit RGBA PNG of `poses` grey 64 by 160 pixel figures, each centred in a 96 by 192 pixel cell.</summary>
    static byte[] Placeholder(int poses)
    {
        int columns = poses == 6 ? 3 : Math.Min(poses, 4), width = columns * 96, height = (poses + columns - 1) / columns * 192, stride = width * 4 + 1;
        var pixels = new byte[height * stride]; // each row starts with its filter byte, 0 (none)
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            if (x % 96 is >= 16 and < 80 && y % 192 is >= 16 and < 176 && y / 192 * columns + x / 96 < poses)
                new byte[] { 0xC8, 0xC8, 0xC8, 0xFF }.CopyTo(pixels, y * stride + 1 + x * 4);
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data], number = new byte[4];
            uint crc = ~0u;
            foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1))); }
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length); png.Write(number);
            png.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc); png.Write(number);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 6; // 8 bits a sample, RGBA; deflate, no filter, no interlace
        Chunk("IHDR", header);
        using (var packed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal)) zlib.Write(pixels);
            Chunk("IDAT", packed.ToArray());
        }
        Chunk("IEND", []);
        return png.ToArray();
    }
}
