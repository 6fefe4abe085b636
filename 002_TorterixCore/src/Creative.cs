/*
 * Defines the stationery, greeting and character catalog loaded from JSON, and turns a draft
 * letter into a complete HTML email body. Html walks the body text, splicing inline cartoon images
 * at their offsets, then adds an optional card header, animation, signature and sticker line. The
 * colours come from the chosen paper, letter artwork, custom stationery and card design, with
 * later sources overriding earlier ones. The result is wrapped in one of four outer layouts, and
 * every image is referenced by a cid: content ID built by CartoonContentId or PaperContentId,
 * which must match the IDs given to the attached images.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Torterix.Core;

public sealed record Paper(string Id, string Name, string Bg, string Ink, string Motif, string Accent);
public sealed record Greeting(string Id, string Title, string Occasion, string Paper, string Subject, string Body, List<string> Stickers);

public sealed record CreativeCatalog(int SchemaVersion, List<Character> Characters, List<Paper> Stationery, List<Greeting> GreetingCards, List<string> Stickers) {
 /// <summary>
 /// Reads the whole file and deserializes it in one step.
 /// </summary>
 public static CreativeCatalog Load(string file) => Json.Read<CreativeCatalog>(File.ReadAllText(file));

 /// <summary>
 /// Prefers the character matching both edition and animal, then falls back to the first character
 /// of that edition; First throws if the edition has no characters at all.
 /// </summary>
 public Character Select(UserSettings settings) => Characters.FirstOrDefault(c => c.Edition == settings.NotifierEdition && c.Id == settings.Animal) ?? Characters.First(c => c.Edition == settings.NotifierEdition);

 public static bool QuietAt(UserSettings settings, TimeOnly now) {
  // The manual quiet switch wins over any schedule.
  if (settings.Quiet) return true;
  // A disabled schedule or an unparsable start or end time means not quiet.
  if (!settings.QuietHours || !TimeOnly.TryParse(settings.QuietStart, out var start) || !TimeOnly.TryParse(settings.QuietEnd, out var end)) return false;
  // Start is inclusive and end exclusive; when start is after end the window wraps midnight, so
  // 22:00–07:00 is quiet at 23:30 and 06:59 but not at 07:00. Equal times give an empty window.
  return start <= end ? now >= start && now < end : now >= start || now < end;
 }

 public string Html(Draft draft) {
  var html = new StringBuilder();
  var position = 0;
  // Sorting by clamped offset puts out-of-range cartoons at the start or end of the body.
  foreach (var cartoon in draft.Cartoons.OrderBy(c => Math.Clamp(c.Offset, 0, draft.Body.Length))) {
   // Clamping to position keeps each slice length non-negative: with a body of 10 characters,
   // offsets 4 and 15 give slices 0–4 and 4–10.
   var offset = Math.Clamp(cartoon.Offset, position, draft.Body.Length);
   html.Append(LetterFormatting.Html(draft, position, offset - position));
   // Width is kept between 48 and 640 pixels; the name is HTML-encoded for the alt text.
   html.Append($"<div style=\"margin:12px 0;text-align:{LetterFonts.Align(cartoon.Alignment)}\"><img src=\"cid:{CartoonContentId(cartoon)}\" alt=\"{WebUtility.HtmlEncode(cartoon.Name)}\" width=\"{Math.Clamp(cartoon.Width, 48, 640)}\" style=\"max-width:100%;height:auto\"></div>");
   position = offset;
  }
  // Emits the text after the last cartoon, or the whole body if there are none.
  html.Append(LetterFormatting.Html(draft, position, draft.Body.Length - position));
  var card = Stationery.FirstOrDefault(p => p.Id == draft.Paper);
  // An unknown or missing paper ID falls back to white paper with the default ink.
  var background = card?.Bg ?? "#ffffff";
  var ink = card?.Ink ?? "#283b49";
  var font = LetterFonts.Css(draft.Font);
  // Letter artwork overrides both paper colours, and custom stationery then overrides the ink
  // only.
  if (draft.Letter is { } artwork) {
   background = artwork.Background;
   ink = artwork.Ink;
  }
  if (draft.CustomStationery is { } custom) ink = custom.Ink;
  // Card design colours fall back to the resolved ink and background.
  var accent = draft.CardDesign?.Accent ?? ink;
  var frameBackground = draft.CardDesign?.Background ?? background;
  var cardTag = draft.Card is null
   ? ""
   : $"<div data-torterix-ecard=\"true\" style=\"text-align:center\"><img src=\"cid:{CartoonContentId(draft.Card)}\" width=\"560\" alt=\"{WebUtility.HtmlEncode(draft.Card.Name)}\" style=\"display:block;margin:0 auto;max-width:100%;height:auto\"><h1 style=\"font-family:{font};font-size:28px;line-height:1.25;color:{accent};margin:24px 0\">{WebUtility.HtmlEncode(draft.CardTitle)}</h1></div>";
  var cardAnimation = draft.CardAnimation is null ? "" : $"<div style=\"text-align:center;margin:18px 0\"><img src=\"cid:{CartoonContentId(draft.CardAnimation)}\" width=\"112\" height=\"112\" alt=\"{WebUtility.HtmlEncode(draft.CardAnimation.Name)}\" style=\"max-width:100%;height:auto\"></div>";
  var signature = draft.SignatureHtml.Length > 0 ? "<div data-torterix-signature=\"true\" style=\"margin-top:24px\">" + Signatures.Html(new EmailSignature("draft", "Signature", "html", draft.SignatureHtml), false) + "</div>" : "";
  // Font size is limited to 8–72 px; stickers are joined with spaces and encoded into their own
  // paragraph below the writing.
  var writing = $"{cardTag}<div style=\"font-family:{font};font-size:{Math.Clamp(draft.FontSize, 8d, 72d)}px;font-weight:{(draft.Bold ? "bold" : "normal")};font-style:{(draft.Italic ? "italic" : "normal")};text-decoration:none;line-height:1.6;color:{ink};text-align:{LetterFonts.Align(draft.Alignment)}\">{html}{cardAnimation}{signature}</div><p style=\"font-size:28px\">{WebUtility.HtmlEncode(string.Join(' ', draft.Stickers))}</p>";
  if (draft.CardDesign is not null) writing = $"<div data-torterix-card-frame=\"true\" style=\"border:2px solid {accent};background:{frameBackground};padding:22px 24px\">{writing}</div>";
  // Custom stationery takes precedence over every letter layout below.
  if (draft.CustomStationery is { } stationery) return StationeryTemplates.Render(stationery, writing, false);
  var layout = LetterLayout.For(draft.Letter?.Id ?? "");
  // Letters with separate illustrated edges use one table cell per
  // illustration instead of a CSS background.
  if (draft.Letter is { LeftEdge: not null, RightEdge: not null } icloudArtwork) {
   // The writing column gets whatever the edges leave: 680 − 90 − 90 = 500 px for 90 px edges.
   var center = 680d - layout.Left - layout.Right;
   // Both edge images are stretched to this height, limited to 100–1600 px.
   var middle = Math.Clamp(icloudArtwork.EdgeHeight, 100, 1600);
   return $"<!doctype html><html><body style=\"margin:0;padding:16px;background:#eef2f6\"><table role=\"presentation\" align=\"center\" width=\"680\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:680px;max-width:100%;margin:0 auto;background:{background};border-collapse:collapse\"><tr><td colspan=\"3\" style=\"padding:0\"><img src=\"cid:{PaperContentId(draft, "header")}\" width=\"680\" alt=\"\" style=\"display:block;width:100%;height:auto;border:0\"></td></tr><tr><td width=\"{layout.Left}\" valign=\"top\" style=\"width:{layout.Left}px;padding:0;vertical-align:top\"><img src=\"cid:{PaperContentId(draft, "left")}\" width=\"{layout.Left}\" height=\"{middle}\" alt=\"\" style=\"display:block;max-width:100%;border:0\"></td><td data-torterix-writing=\"true\" width=\"{center}\" valign=\"top\" style=\"width:{center}px;padding:{layout.Top}px 0 30px;vertical-align:top;background:{background};overflow-wrap:anywhere\">{writing}</td><td width=\"{layout.Right}\" valign=\"top\" style=\"width:{layout.Right}px;padding:0;vertical-align:top\"><img src=\"cid:{PaperContentId(draft, "right")}\" width=\"{layout.Right}\" height=\"{middle}\" alt=\"\" style=\"display:block;max-width:100%;border:0\"></td></tr><tr><td colspan=\"3\" style=\"padding:0\"><img src=\"cid:{PaperContentId(draft, "footer")}\" width=\"680\" alt=\"\" style=\"display:block;width:100%;height:auto;border:0\"></td></tr></table></body></html>";
  }
  // A single paper image is tiled vertically behind the writing between a header and a footer
  // image with fixed content IDs.
  if (draft.Letter is not null) return $"<!doctype html><html><body style=\"margin:0;padding:16px;background:#eef2f6\"><table role=\"presentation\" align=\"center\" width=\"680\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:100%;background:{background}\"><tr><td><img src=\"cid:paper-header@torterix.local\" width=\"680\" alt=\"\" style=\"display:block;max-width:100%;height:auto\"></td></tr><tr><td height=\"404\" background=\"cid:paper-image@torterix.local\" style=\"background-image:url('cid:paper-image@torterix.local');background-size:100% auto;background-repeat:repeat-y;min-height:404px;padding:{layout.Top}px {layout.Right}px 30px {layout.Left}px;vertical-align:top\">{writing}</td></tr><tr><td><img src=\"cid:paper-footer@torterix.local\" width=\"680\" alt=\"\" style=\"display:block;max-width:100%;height:auto\"></td></tr></table></body></html>";
  // Without letter artwork, a plain centred block on the background colour is used.
  return $"<!doctype html><html><body style=\"margin:0;padding:28px;background:{background};color:{ink}\"><main style=\"max-width:680px;margin:auto;padding:28px;background:{background}\">{writing}</main></body></html>";
 }

 /// <summary>
 /// The same cartoon ID always hashes to the same content ID, so Html and the code attaching images
 /// can compute it independently.
 /// </summary>
 public static string CartoonContentId(InlineCartoon cartoon) => "cartoon-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cartoon.Id))).ToLowerInvariant() + "@torterix.local";

 /// <summary>
 /// Keeps the first 24 hex characters of the draft ID hash, so each draft and part gets its own
 /// content ID.
 /// </summary>
 public static string PaperContentId(Draft draft, string part) => "paper-" + part + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(draft.Id))).ToLowerInvariant()[..24] + "@torterix.app";
}
