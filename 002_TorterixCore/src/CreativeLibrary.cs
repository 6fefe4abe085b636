/*
 * Loads a catalogue of creative items from JSON, filters it by kind, category and text, and builds
 * card or letter content by reading each item's image files under a caller-given root folder.
 * EcardDesigns.Apply turns a chosen item into Draft settings, resolving its AnimationId and
 * PaperId against the same library. ValidateImage checks an image's bytes against its declared
 * media type and a size cap.
 */
namespace Torterix.Core;

public sealed record CreativeItem(string Id, string Kind, string Name, string Category, string Image,
	string Thumbnail, string Description)
{
	public string Background { get; init; } = "#ffffff";
	public string Ink { get; init; } = "#314651";
	public string Title { get; init; } = "";
	public string Message { get; init; } = "";
	public string Header { get; init; } = "";
	public string Footer { get; init; } = "";
	public string Center { get; init; } = "";
	public string LeftEdge { get; init; } = "";
	public string RightEdge { get; init; } = "";
	public int EdgeHeight { get; init; } = 404;
	public string HeaderMediaType { get; init; } = "image/jpeg";
	public string FooterMediaType { get; init; } = "image/jpeg";
	public string MediaType { get; init; } = "image/png";
	public int Width { get; init; } = 144;
	public string PaperId { get; init; } = "";
	public string AnimationId { get; init; } = "";
	public string Accent { get; init; } = "#8D9F74";
	public string Font { get; init; } = "serif";
	public List<string> Keywords { get; init; } = new();
	public string Edition { get; init; } = "";

	/// <summary>
	/// Each call rereads the file and takes a new id in Guid "N" form (32 hex digits), so two
	/// cartoons made from one item get different ids.
	/// </summary>
	public InlineCartoon Cartoon(string root) => new(Guid.NewGuid().ToString("N"), Name,
		File.ReadAllBytes(Path.Combine(root, Image))) { MediaType = MediaType, Width = Width };

	public LetterArtwork Paper(string root) => new(Id, Name, File.ReadAllBytes(Path.Combine(root, Image)),
		File.ReadAllBytes(Path.Combine(root, Header)), File.ReadAllBytes(Path.Combine(root, Footer)), Background, Ink)
	{
		// Center and both edges are optional, and an empty path gives null instead of a file read.
		// Image, Header and Footer are always read, so a missing file throws.
		Center = Center.Length > 0 ? File.ReadAllBytes(Path.Combine(root, Center)) : null,
		LeftEdge = LeftEdge.Length > 0 ? File.ReadAllBytes(Path.Combine(root, LeftEdge)) : null,
		RightEdge = RightEdge.Length > 0 ? File.ReadAllBytes(Path.Combine(root, RightEdge)) : null,
		EdgeHeight = EdgeHeight, HeaderMediaType = HeaderMediaType, FooterMediaType = FooterMediaType
	};
}

public static class EcardDesigns
{
	public static void Apply(Draft draft, CreativeItem item, CreativeLibrary library, string root)
	{
		draft.Card = item.Cartoon(root);
		draft.CardTitle = item.Title;
		// The Kind check keeps an id from matching an item of another kind. No match leaves
		// CardAnimation null.
		draft.CardAnimation = library.Items.FirstOrDefault(i => i.Id == item.AnimationId && i.Kind == "Animations")
			?.Cartoon(root);
		draft.CardDesign = new(item.Accent, item.Background, item.Font);
		var paper = library.Items.FirstOrDefault(i => i.Id == item.PaperId && i.Kind == "Letters");
		// If no paper matches, the draft keeps its current Letter.
		if (paper != null) draft.Letter = paper.Paper(root);
		draft.Font = item.Font;
		draft.FontSize = 18;
		draft.Paper = "plain";
	}
}

public sealed record CreativeLibrary(int SchemaVersion, List<CreativeItem> Items)
{
	public static CreativeLibrary Load(string path) => Json.Read<CreativeLibrary>(File.ReadAllText(path));

	/// <summary>
	/// The search is a case-insensitive substring test over name, description and keywords joined
	/// by spaces. An empty search matches every item, and "All" skips the category test.
	/// </summary>
	public IEnumerable<CreativeItem> Find(string kind, string category = "All", string search = "") =>
		Items.Where(i => i.Kind == kind && (category == "All" || i.Category == category)
			&& (i.Name + " " + i.Description + " " + string.Join(' ', i.Keywords))
				.Contains(search, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// "All" comes first, then each category once, in the order it first appears.
	/// </summary>
	public IEnumerable<string> Categories(string kind) =>
		new[] { "All" }.Concat(Items.Where(i => i.Kind == kind).Select(i => i.Category).Distinct());

	public static void ValidateImage(InlineCartoon image)
	{
		var b = image.Png;
		bool ok = image.MediaType == "image/png" && b.Length >= 8
				&& b.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
			|| image.MediaType == "image/gif" && b.Length >= 6
				&& (b.AsSpan(0, 6).SequenceEqual("GIF89a"u8)
					|| b.AsSpan(0, 6).SequenceEqual("GIF87a"u8))
			|| image.MediaType == "image/jpeg" && b.Length >= 3
				&& b[0] == 255 && b[1] == 216 && b[2] == 255;
		// 8 << 20 is 8,388,608 bytes, so a larger image is rejected even when its header matches.
		if (!ok || b.Length > 8 << 20)
			throw new InvalidDataException(Localization.T("An illustration is damaged or too large. Remove it and insert it again."));
	}
}
