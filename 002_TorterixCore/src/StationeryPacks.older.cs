/*
 * Builds, reads, writes, validates and merges stationery pack files, which are JSON documents
 * holding 1–20 designs. Build reads a definition JSON and imports each HTML file it names,
 * resolved against the definition's folder. It then hands the pack to Write. Write, Read and Merge
 * all pass through Validate, which also runs every design through StationeryTemplates.Validate.
 * Merge folds a pack into an existing design list under pack-prefixed IDs, respecting version
 * order and a 100-design cap.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torterix.Core;

public static class StationeryPacks
{
    public const string Extension = "torterixstationery";
    public const int MaxBytes = 32 * 1024 * 1024;

    public sealed record Definition(string Id, string Name, string Publisher, string Version,
        string Description, List<SourceDesign> Designs);

    public sealed record SourceDesign(string Id, string Name, string HtmlFile);

    public static void Build(string definition, string output)
    {
        Definition pack = JsonSerializer.Deserialize<Definition>(
            File.ReadAllText(definition), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("The company pack definition is empty.");
        if (pack.Designs == null || pack.Designs.Count is < 1 or > 20)
            throw new InvalidDataException("Select 1–20 HTML stationery designs.");
        string folder = Path.GetDirectoryName(Path.GetFullPath(definition))!;
        List<StationeryTemplate> designs = pack.Designs.Select(d =>
        {
            string path = Path.GetFullPath(Path.Combine(folder, d.HtmlFile));
            // The size on disk is checked before File.ReadAllText, so an oversized HTML file is
            // never loaded.
            if (new FileInfo(path).Length > StationeryAssets.MaxHtmlBytes)
                throw new InvalidDataException("Choose stationery HTML under 16 MB.");
            return StationeryTemplates.Import(d.Id, d.Name, File.ReadAllText(path));
        }).ToList();
        Write(output, new StationeryPack("TORTERIX.StationeryPack", 1, pack.Id, pack.Name,
            pack.Publisher, pack.Version, pack.Description, designs));
    }

    public static StationeryPack Validate(StationeryPack pack)
    {
        if (pack.Product != "TORTERIX.StationeryPack" || pack.SchemaVersion != 1 || !Safe(pack.Id))
            throw new InvalidDataException("This is not a supported TORTERIX stationery pack.");
        // The version must be three dot-separated numbers of 1–4 digits, such as 1.2.3, which lets
        // Version.Parse in Merge succeed.
        if (string.IsNullOrWhiteSpace(pack.Name) || pack.Name.Length > 100
            || string.IsNullOrWhiteSpace(pack.Publisher) || pack.Publisher.Length > 100
            || pack.Description == null || pack.Description.Length > 1000
            || !Regex.IsMatch(pack.Version ?? "", @"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z"))
            throw new InvalidDataException("The stationery pack needs a name, publisher and three-part version.");
        if (pack.Designs == null || pack.Designs.Count is < 1 or > 20
            || pack.Designs.Any(d => d == null || !Safe(d.Id)) || pack.Designs.Select(d => d.Id).Distinct().Count() != pack.Designs.Count)
            throw new InvalidDataException("A stationery pack must contain 1–20 uniquely named designs.");
        // Validate returns a copy holding the validated designs, so callers use the returned pack
        // rather than the argument.
        return pack with { Designs = pack.Designs.Select(StationeryTemplates.Validate).ToList() };
    }

    public static StationeryPack Read(string file)
    {
        // Length is checked before reading. MaxDepth 20 limits JSON nesting, and any JSON error is
        // rethrown as InvalidDataException with the cause attached.
        if (new FileInfo(file).Length > MaxBytes)
            throw new InvalidDataException("Choose a stationery pack under 32 MB.");
        try
        {
            return Validate(JsonSerializer.Deserialize<StationeryPack>(File.ReadAllText(file, System.Text.Encoding.UTF8), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 20 })
                ?? throw new InvalidDataException("The stationery pack is empty."));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("This stationery pack is damaged or has an unsupported format.", exception);
        }
    }

    public static void Write(string file, StationeryPack pack)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json.Write(Validate(pack)));
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Keep the stationery pack under 32 MB.");
        // Writing to a uniquely named temp file and then moving it over the target leaves the old
        // pack intact if writing fails. The finally block deletes the temp file if the move never
        // happened.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, file, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static List<StationeryTemplate> Merge(
        IReadOnlyList<StationeryTemplate> current, StationeryPack pack, bool replace)
    {
        pack = Validate(pack);
        List<StationeryTemplate> result = [.. current];
        foreach (StationeryTemplate design in pack.Designs)
        {
            // Installed IDs combine the two IDs; pack acme with design letter becomes
            // pack-acme-letter, so reinstalling a pack finds its earlier designs.
            StationeryTemplate incoming = design with
            {
                Id = "pack-" + pack.Id + "-" + design.Id,
                PackId = pack.Id, PackVersion = pack.Version, PackPublisher = pack.Publisher,
            };
            int existing = result.FindIndex(candidate => candidate.Id == incoming.Id);
            if (existing >= 0)
            {
                // Versions compare numerically, so an installed 1.2.10 blocks 1.2.9; an unparsable
                // installed version never blocks. An equal or older install is overwritten only
                // when replace is true.
                if (Version.TryParse(result[existing].PackVersion, out Version? old)
                    && old > Version.Parse(pack.Version))
                    throw new InvalidDataException("A newer version of this company pack is already installed.");
                if (replace) result[existing] = incoming;
                continue;
            }
            // A case-insensitive name clash appends up to 20 characters of the pack ID after the
            // name, which is cut to 70 characters.
            if (result.Any(candidate => candidate.Name.Equals(incoming.Name, StringComparison.OrdinalIgnoreCase)))
                incoming = incoming with { Name = (incoming.Name.Length > 70 ? incoming.Name[..70] : incoming.Name)
                    + " — " + pack.Id[..Math.Min(pack.Id.Length, 20)] };
            result.Add(incoming);
        }
        // The cap applies after merging, so nothing partial is returned; current is never modified
        // because result is a copy.
        if (result.Count > 100) throw new InvalidDataException(
            "This pack would exceed 100 saved designs. Export or remove a design first.");
        return result;
    }

    /// <summary>
    /// An ID is 1–64 lowercase letters, digits or hyphens and may not start with a hyphen.
    /// </summary>
    internal static bool Safe(string? value) => value != null
        && Regex.IsMatch(value, @"\A[a-z0-9][a-z0-9-]{0,63}\z");
}
