/*
 * Packages HTML stationery designs as a JSON pack, and reads, validates, writes and merges such
 * packs. Build turns a definition file and its HTML files into a pack and saves it through Write.
 * ReadDelivery loads a pack file in one read, validates it and pairs it with a SHA-256 hash of the
 * raw bytes. Create, Read, Write, TryWrite and Merge all pass the pack through Validate, so their
 * designs have passed StationeryTemplates.Validate. Merge adds a pack's designs to an existing
 * list under pack-scoped IDs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torterix.Core;

/// <summary>Self-contained company stationery import/export package.</summary>
public sealed record StationeryPack(
    string Product, int SchemaVersion, string Id, string Name,
    string Publisher, string Version, string Description,
    List<StationeryTemplate> Designs);

/// <summary>A validated pack and the hash of the exact content that was consented to.</summary>
public sealed class StationeryDelivery
{
    /// <summary>
    /// The constructor is internal, so deliveries are created within this assembly, as ReadDelivery
    /// does from the bytes it hashed.
    /// </summary>
    internal StationeryDelivery(StationeryPack pack, string hash) { Pack = pack; Hash = hash; }
    public StationeryPack Pack { get; }
    public string Hash { get; }
}

/// <summary>Builds and imports local company stationery packs.</summary>
public static class StationeryPacks
{
    public const string Extension = "torterixstationery";
    /// <summary>
    /// 33,554,432 bytes is 32 MiB, the "32 MB" in the messages; the limit applies both to files
    /// read and to serialized packs written.
    /// </summary>
    public const int MaxBytes = 33_554_432;

    /// <summary>Developer-only generator. The client has no network or remote stationery fetch.</summary>
    public static void Build(string definition, string output)
    {
        var json = File.ReadAllText(definition);
        var source = JsonSerializer.Deserialize<Definition>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("The company pack definition is empty.");
        // A null list, an empty list and a list of 21 or more designs are all rejected before any
        // HTML file is opened.
        if (source.Designs is not ({ Count: >= 1 and <= 20 })) throw new InvalidDataException("Select 1–20 HTML stationery designs.");
        // HTML paths in the definition resolve against the definition's own folder, not the
        // current directory.
        var folder = Path.GetDirectoryName(Path.GetFullPath(definition))!;
        var designs = source.Designs.Select(d =>
        {
            var file = Path.GetFullPath(Path.Combine(folder, d.HtmlFile));
            // Each HTML file is limited to 16,777,216 bytes (16 MiB), checked by file length
            // before the text is read.
            if (new FileInfo(file).Length > 16_777_216) throw new InvalidDataException("Choose stationery HTML under 16 MB.");
            return StationeryTemplates.Import(d.Id, d.Name, File.ReadAllText(file));
        }).ToList();
        // The product tag and schema version 1 set here are the values Validate requires.
        Write(output, new StationeryPack("TORTERIX.StationeryPack", 1, source.Id, source.Name,
            source.Publisher, source.Version, source.Description, designs));
    }

    /// <summary>
    /// A sample company pack: one MERIDIAN INK STUDIO letterhead with its mark embedded as a
    /// picture, as the company workflow check installs it.
    /// </summary>
    public static StationeryPack Create() => Validate(new StationeryPack("TORTERIX.StationeryPack", 1, "meridian-ink-studio",
        "Meridian Ink Studio stationery", "MERIDIAN INK STUDIO", "1.0.0", "Company letterheads, prepared for your team.",
        [StationeryTemplates.Import("letterhead", "Meridian Ink Studio letterhead",
            "<div style=\"font-family:Georgia,serif;color:#1F4E79\"><p><img alt=\"Meridian Ink Studio\" width=\"48\" height=\"48\" src=\"data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEUlEQVR4nGOQ96vEihiGlgQAYZI5gapHhb8AAAAASUVORK5CYII=\"> MERIDIAN INK STUDIO</p><div>{{message}}</div></div>")]));

    /// <summary>Validates every field and design independently of what a user selects.</summary>
    public static StationeryPack Validate(StationeryPack pack)
    {
        // A wrong product tag, a wrong schema version and an ID that fails ValidId all give the
        // same message.
        if (pack.Product != "TORTERIX.StationeryPack" || pack.SchemaVersion != 1 || !ValidId(pack.Id))
            throw new InvalidDataException("This is not a supported TORTERIX stationery pack.");
        if (string.IsNullOrWhiteSpace(pack.Name) || pack.Name.Length > 100 || string.IsNullOrWhiteSpace(pack.Publisher) ||
            pack.Publisher.Length > 100 || pack.Description is null || pack.Description.Length > 1000 ||
            !System.Text.RegularExpressions.Regex.IsMatch(pack.Version ?? "", @"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z"))
            throw new InvalidDataException("The stationery pack needs a name, publisher and three-part version.");
        // Null designs are rejected first. Duplicate IDs are found by comparing the distinct-ID
        // count with the design count: IDs a, b, a give 2 against 3 and fail.
        if (pack.Designs is not ({ Count: >= 1 and <= 20 }) ||
            pack.Designs.Any(d => d is null || !ValidId(d.Id)) ||
            pack.Designs.Select(d => d.Id).Distinct().Count() != pack.Designs.Count)
            throw new InvalidDataException("A stationery pack must contain 1–20 uniquely named designs.");
        // Returns a copy whose design list is new and holds each design's validated form.
        return pack with { Designs = pack.Designs.Select(StationeryTemplates.Validate).ToList() };
    }

    /// <summary>Reads a local package offline. No credentials, customer data or attachments cross this boundary.</summary>
    public static StationeryPack Read(string file) => ReadDelivery(file).Pack;

    /// <summary>Reads the exact package content the user is about to consent to install.</summary>
    public static StationeryDelivery ReadDelivery(string file)
    {
        using var input = File.OpenRead(file);
        // The length is checked before the buffer is allocated, so at this limit the int cast on
        // the next line cannot overflow.
        if (input.Length > MaxBytes) throw new InvalidDataException("Choose a stationery pack under 32 MB.");
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        // Any byte beyond the first Length bytes means the file grew while it was open, and the
        // hash would not cover the full content.
        if (input.ReadByte() != -1) throw new IOException("The stationery file changed during installation.");
        // Text is decoded from the in-memory copy, so the parsed text and the hashed bytes are the
        // same. The detection flag lets a byte-order mark choose the encoding.
        using var reader = new StreamReader(new MemoryStream(bytes, false), Encoding.UTF8, true);
        try
        {
            var pack = JsonSerializer.Deserialize<StationeryPack>(reader.ReadToEnd(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 20 })
                ?? throw new InvalidDataException("The stationery pack is empty.");
            // The hash is lowercase hex SHA-256 of the raw file bytes, including any byte-order
            // mark, not of the re-serialized pack.
            return new(Validate(pack), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        }
        catch (JsonException e) { throw new InvalidDataException("This stationery pack is damaged or has an unsupported format.", e); }
    }

    /// <summary>Writes through a temporary file so exports/imports are replaced only on success.</summary>
    public static void Write(string file, StationeryPack pack) => TryWrite(file, pack, static () => true);

    /// <summary>
    /// Shares export/import persistence but lets the application lock close a parent settings file
    /// before replacement. It never overwrites another, concurrently changed pack.
    /// </summary>
    public static bool TryWrite(string file, StationeryPack pack, Func<bool> canWrite)
    {
        // Validation and the size check run before canWrite is asked, so an invalid or oversized
        // pack throws instead of returning false.
        var bytes = Encoding.UTF8.GetBytes(Json.Write(Validate(pack)));
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Keep the stationery pack under 32 MB.");
        // canWrite is asked before the temporary file is created and again just before the move.
        // False at either point returns false and leaves the target untouched.
        if (!canWrite()) return false;
        // The temporary file sits next to the target under a random name, so parallel writers do
        // not collide and the move stays within one directory.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally deletes the temporary file if the move did not happen, whether canWrite
        // refused or writing threw.
        try { File.WriteAllBytes(temp, bytes); if (!canWrite()) return false; File.Move(temp, file, overwrite: true); return true; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Installs company designs with pack-scoped IDs, preserving workspace and manual designs.</summary>
    public static List<StationeryTemplate> Merge(
        IReadOnlyList<StationeryTemplate> current, StationeryPack pack, bool replace)
    {
        // The pack is validated here, and the current list is copied, so the caller's list is not
        // modified even when the merge throws.
        pack = Validate(pack);
        var result = current.ToList();
        foreach (var design in pack.Designs)
        {
            // Pack "studio" with design "letterhead" gives the ID "pack-studio-letterhead", so
            // designs from different packs cannot share an ID.
            var incoming = design with
            {
                Id = "pack-" + pack.Id + "-" + design.Id,
                PackId = pack.Id,
                PackVersion = pack.Version,
                PackPublisher = pack.Publisher
            };
            var index = result.FindIndex(d => d.Id == incoming.Id);
            if (index >= 0)
            {
                // An installed copy with a higher PackVersion aborts the whole merge. An equal,
                // lower or unparseable version lets the merge continue, and the existing copy is
                // kept unless replace is true. Version.Parse cannot fail here because Validate
                // required three numeric parts.
                if (Version.TryParse(result[index].PackVersion, out var existing) &&
                    existing > Version.Parse(pack.Version))
                    throw new InvalidDataException("A newer version of this company pack is already installed.");
                if (replace) result[index] = incoming;
            }
            else
            {
                // On a case-insensitive name clash, the name is cut to 70 characters and suffixed
                // with up to 20 characters of the pack ID, so "Letterhead" from pack "studio"
                // becomes "Letterhead — studio".
                if (result.Any(d => d.Name.Equals(incoming.Name, StringComparison.OrdinalIgnoreCase)))
                    incoming = incoming with
                    {
                        Name = (incoming.Name.Length > 70 ? incoming.Name[..70] : incoming.Name) +
                               " — " + pack.Id[..Math.Min(pack.Id.Length, 20)]
                    };
                result.Add(incoming);
            }
        }
        // The limit is checked after every design has been added, so going over 100 throws and no
        // partial list is returned.
        if (result.Count > 100) throw new InvalidDataException("This pack would exceed 100 saved designs. Export or remove a design first.");
        return result;
    }

    /// <summary>
    /// An ID starts with a lowercase letter or digit, followed by up to 63 lowercase letters,
    /// digits or hyphens, giving 1–64 characters. "Letterhead" and "-a" both fail.
    /// </summary>
    internal static bool ValidId(string? value) =>
        value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[a-z0-9][a-z0-9-]{0,63}\z");

    /// <summary>Build-only descriptor consumed by <see cref="Build"/>.</summary>
    public sealed record Definition(
        string Id, string Name, string Publisher, string Version,
        string Description, List<SourceDesign> Designs);

    /// <summary>Build-only design entry.</summary>
    public sealed record SourceDesign(string Id, string Name, string HtmlFile);
}
