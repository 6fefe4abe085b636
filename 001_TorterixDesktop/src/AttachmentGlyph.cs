/*
 * Draws a small file-type badge for an attachment: a shadowed page with a folded corner and a
 * coloured label band. The band colour and its short text both come from the kind string. Drawing
 * uses a 32-unit grid scaled to the control's smaller side, and measuring always asks for a square
 * of the given size.
 */
using Avalonia;
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;

namespace Torterix.Desktop;

internal sealed class AttachmentGlyph(string kind, double size = 22) : Control
{
  public string Kind => kind;
  protected override Size MeasureOverride(Size availableSize) => new(size, size);
  public override void Render(DrawingContext dc)
  {
    // Example: a 22 by 22 control gives scale 22/32 = 0.6875, so the 32-unit design fits the box.
    var scale = Math.Min(Bounds.Width, Bounds.Height) / 32;
    using var _ = dc.PushTransform(Matrix.CreateScale(scale, scale));
    var color = kind switch { "pdf" => "#D26462", "word" => "#5185BC", "sheet" => "#62A278", "slides" => "#D69B57",
      "image" => "#88A66A", "video" => "#9782B5", "audio" => "#B680A4", "archive" => "#BAA167", _ => "#809CAC" };
    var stroke = Brush.Parse(color);
    dc.DrawGeometry(Brush.Parse("#170D2233"), null, Geometry.Parse("M7 5H23L29 11V31H7Z"));
    dc.DrawGeometry(Brushes.White, new Pen(stroke, 1.1, lineJoin: PenLineJoin.Round), Geometry.Parse("M5 2H20L27 9V29H5Z"));
    dc.DrawGeometry(Brush.Parse("#DBE6ED"), new Pen(stroke, .7), Geometry.Parse("M20 2V9H27Z"));
    dc.DrawRectangle(stroke, null, new Rect(3, 12, 25, 13), 2, 2);
    // Kinds "mail" and "text" get their own label but the fallback colour; any other unknown kind
    // gets both fallbacks.
    var label = kind switch { "pdf" => "PDF", "word" => "W", "sheet" => "X", "slides" => "P", "image" => "▧",
      "video" => "▶", "audio" => "♪", "archive" => "ZIP", "mail" => "@", "text" => "TXT", _ => "FILE" };
    // Labels longer than two characters use 8 points instead of 12 so they fit inside the 25-unit
    // band.
    var text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
      new Typeface("Segoe UI", weight: FontWeight.Bold), label.Length > 2 ? 8 : 12, Brushes.White);
    // Centres the text on the point (15.5, 18.5), which is the middle of the band.
    dc.DrawText(text, new Point(15.5 - text.Width / 2, 18.5 - text.Height / 2));
  }
}
