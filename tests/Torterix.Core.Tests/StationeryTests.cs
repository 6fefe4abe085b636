/*
 * Builds stationery packs in a temporary folder and checks reading, installing, refusing and
 * merging them, plus CSS inlining. BuildPack writes one HTML design and a JSON definition, and
 * StationeryPacks.Build turns them into a pack file named after the version, which the tests read
 * back through Read or ReadDelivery. Each test instance gets its own folder, which Dispose deletes
 * with everything in it.
 */
using System.Security.Cryptography;
using Torterix.Core;

namespace Torterix.Core.Tests;

public sealed class StationeryTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("torterix-stationery-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each call rewrites the same two source files, so two builds in one test give two pack files
    /// with the same id but different versions.
    /// </summary>
    string BuildPack(string version = "1.2.3")
    {
        File.WriteAllText(Path.Combine(folder, "letter.html"),
            "<div style=\"font-family:Georgia;color:#123456\"><h1>Acme</h1><p>{{message}}</p></div>");
        var definition = Path.Combine(folder, "acme.json");
        File.WriteAllText(definition, $$"""
            {"id":"acme","name":"Acme letters","publisher":"Acme Ltd","version":"{{version}}","description":"Company letters",
             "designs":[{"id":"letter","name":"Letter","htmlFile":"letter.html"}]}
            """);
        var output = Path.Combine(folder, $"acme-{version}.torterixstationery");
        StationeryPacks.Build(definition, output);
        return output;
    }

    [Fact]
    public void APackIsBuiltReadAndInstalled()
    {
        var file = BuildPack();
        var delivery = StationeryPacks.ReadDelivery(file);
        // The delivery hash is the lowercase hex SHA-256 of the whole pack file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(), delivery.Hash);
        var design = Assert.Single(delivery.Pack.Designs);
        // Font and ink come from the design's HTML: the Georgia font family is reported as serif,
        // and the color as the ink.
        Assert.Equal(("serif", "#123456"), (design.Font, design.Ink));
        var installed = Assert.Single(StationeryPacks.Merge([], delivery.Pack, false));
        // The installed id joins a pack prefix, the pack id and the design id.
        Assert.Equal("pack-acme-letter", installed.Id);
        var letter = StationeryTemplates.Render(installed, "Dear Ann");
        Assert.Contains("data-torterix-writing-slot=\"true\">Dear Ann</div>", letter);
    }

    [Fact]
    public void ABadPackIsRefusedAndNothingIsWritten()
    {
        var pack = StationeryPacks.Read(BuildPack());
        var target = Path.Combine(folder, "bad.torterixstationery");
        // Each write is refused before the target exists: a two-part version, an id with a space
        // and capitals, and a repeated design.
        Assert.Throws<InvalidDataException>(() => StationeryPacks.Write(target, pack with { Version = "1.2" }));
        Assert.Throws<InvalidDataException>(() => StationeryPacks.Write(target, pack with { Id = "Acme Letters" }));
        Assert.Throws<InvalidDataException>(() => StationeryPacks.Write(target, pack with { Designs = [.. pack.Designs, pack.Designs[0]] }));
        Assert.False(File.Exists(target));
        // A file written directly with another product name is refused on reading.
        File.WriteAllText(target, Json.Write(pack with { Product = "Other.Pack" }));
        Assert.Throws<InvalidDataException>(() => StationeryPacks.Read(target));
    }

    [Fact]
    public void AnOlderPackCannotReplaceANewerOneAndNameClashesGetThePackName()
    {
        var newer = StationeryPacks.Read(BuildPack("2.0.0"));
        var older = StationeryPacks.Read(BuildPack("1.9.9"));
        var installed = StationeryPacks.Merge([], newer, false);
        // Merging an older version over the installed newer one throws.
        Assert.Throws<InvalidDataException>(() => StationeryPacks.Merge(installed, older, true));
        var manual = new StationeryTemplate("mine", "Letter", StationeryTemplates.Personal);
        // The manual template stays first, and the pack design that shares its name Letter gets
        // the pack id appended.
        Assert.Equal("Letter — acme", StationeryPacks.Merge([manual], newer, false)[1].Name);
    }

    [Fact]
    public void ALaterStylesheetRuleOverridesAnEarlierOne()
    {
        using var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument("<style>p{color:red} .note{color:blue}</style><p class=\"note\" style=\"margin:0\">Hi</p>");
        StationeryAssets.InlineStyles(document);
        // Stylesheet rules are written in source order ahead of the element's own style, so the
        // later color follows the earlier one.
        Assert.Equal("color:red;color:blue;margin:0", document.QuerySelector("p")!.GetAttribute("style"));
    }
}
