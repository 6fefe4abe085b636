/*
 * Draws a contact avatar on a 32-unit grid scaled to the control's smaller side. It starts with a
 * shadow ellipse, then draws a figure chosen by the icon's shape string, filled with a vertical
 * gradient from a lightened icon colour down to the colour itself. With no icon, a default colour
 * and the initials shape apply. Person and star draw their own outlines. Every other shape first
 * gets a ringed circle with a highlight, then either nothing, a face, a white line glyph, or
 * centred text built from the name's initials.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class BuddyDrawing : Control {
  /// <summary>
  /// Shared static brush for face features such as eyes, mouth and glasses.
  /// </summary>
  static IBrush Ink = Brush.Parse("#344B60");
  private readonly BuddyIcon? icon;
  private readonly string name;
  public BuddyDrawing(BuddyIcon? icon, string name) { this.icon = icon; this.name = name; }
  public override void Render(DrawingContext dc) {
    var s = Math.Min(Bounds.Width, Bounds.Height);
    using var _ = dc.PushTransform(Matrix.CreateScale(s / 32, s / 32));
    var c = Color.Parse(icon?.Color ?? "#94ADC0");
    // The top stop averages each channel with 255. Example: the default red 0x94 = 148 becomes
    // (148 + 255) / 2 = 201.
    var circleBrush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new(Color.FromRgb((byte)((c.R + 255) / 2), (byte)((c.G + 255) / 2), (byte)((c.B + 255) / 2)), 0), new(c, 1) } };
    var ring = new Pen(new SolidColorBrush(c), .8);
    var shape = icon?.Shape ?? "initials";
    // The shadow is drawn first, so every figure drawn after it covers it.
    dc.DrawEllipse(Brush.Parse("#180D2233"), null, new Point(16, 29), 11, 2);
    if (shape == "person") {
      dc.DrawGeometry(circleBrush, ring, Geometry.Parse("M4 29C4 20 9 18 16 18C23 18 28 20 28 29Z"));
      dc.DrawEllipse(Brush.Parse("#F2C9A3"), new Pen(Brush.Parse("#D2A47E"), .7), new Point(16, 11), 7, 8);
      dc.DrawGeometry(Brush.Parse("#6B5147"), null, Geometry.Parse("M9 11C7 1 20-2 23 7L22 12 20 7C16 10 14 7 10 9Z"));
      dc.DrawGeometry(Brushes.White, null, Geometry.Parse("M11 19L16 23 21 19 19 27 16 24 13 27Z"));
      return;
    }
    if (shape == "star") {
      dc.DrawGeometry(circleBrush, ring, Geometry.Parse("M16 2L20 11 30 12 23 19 25 29 16 24 7 29 9 19 2 12 12 11Z"));
      dc.DrawGeometry(Brush.Parse("#70FFFFFF"), null, Geometry.Parse("M16 4L18 12 5 12 13 11Z"));
      return;
    }
    dc.DrawEllipse(circleBrush, ring, new Point(16, 15), 13, 13);
    dc.DrawEllipse(Brush.Parse("#60FFFFFF"), null, new Point(12, 7), 7, 3);
    // "dot" stops at the bare circle and highlight.
    if (shape == "dot") return;
    if (new[] {"happy", "wink", "love", "cool", "surprised", "sad"}.Contains(shape)) {
      var line = new Pen(Ink, 1.5, lineCap: PenLineCap.Round);
      if (shape == "cool") {
        dc.DrawRectangle(Ink, null, new Rect(6, 9, 9, 7), 2, 2);
        dc.DrawRectangle(Ink, null, new Rect(17, 9, 9, 7), 2, 2);
        dc.DrawLine(line, new Point(14, 11), new Point(18, 11));
      } else if (shape == "love") {
        // The scale applies before the translation, so each 32-unit heart shrinks to about 11
        // units and then moves to x 7 or 19, y 8.
        foreach (double x in new[] {7d, 19d})
          using (dc.PushTransform(Matrix.CreateScale(.35, .35) * Matrix.CreateTranslation(x, 8)))
            dc.DrawGeometry(Brush.Parse("#CF4F6A"), null, Geometry.Parse("M16 28L3 15C-7 2 12-3 16 6C20-3 39 2 29 15Z"));
      } else {
        // The left eye is always an ellipse. The right eye becomes a slanted line only for "wink".
        dc.DrawEllipse(Ink, null, new Point(11, 12), 1.3, 2.1);
        if (shape == "wink") dc.DrawLine(line, new Point(19, 13), new Point(24, 11));
        else dc.DrawEllipse(Ink, null, new Point(22, 12), 1.3, 2.1);
      }
      // "surprised" gets an open mouth, "sad" a downward curve, and every other face a smile.
      if (shape == "surprised") dc.DrawEllipse(Ink, null, new Point(16, 21), 3, 4);
      else dc.DrawGeometry(null, line, Geometry.Parse(shape == "sad" ? "M10 24Q16 16 23 24" : "M9 19Q16 28 24 19"));
      return;
    }
    // Shared by the outline glyphs below. Round caps and joins keep short strokes from looking
    // square at small sizes.
    var glyphPen = new Pen(Brushes.White, 1.7, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
    if (shape == "heart") dc.DrawGeometry(Brushes.White, null, Geometry.Parse("M16 25L7 16C0 6 13 3 16 10C19 3 32 6 25 16Z"));
    else if (shape == "camera") {
      dc.DrawRectangle(null, glyphPen, new Rect(6, 10, 21, 15), 3, 3);
      dc.DrawGeometry(null, glyphPen, Geometry.Parse("M10 10L12 6H20L22 10"));
      dc.DrawEllipse(null, glyphPen, new Point(16.5, 17.5), 5, 5);
      dc.DrawEllipse(Brushes.White, null, new Point(23, 13), 1, 1);
    } else if (shape == "gift") {
      dc.DrawRectangle(null, glyphPen, new Rect(7, 13, 19, 13), 1, 1);
      dc.DrawRectangle(null, glyphPen, new Rect(5, 9, 23, 5), 1, 1);
      dc.DrawLine(glyphPen, new Point(16.5, 9), new Point(16.5, 26));
      dc.DrawGeometry(null, glyphPen, Geometry.Parse("M16 9C4 11 7-1 16 9C26-1 29 11 16 9"));
    } else if (shape == "work") { dc.DrawRectangle(null, glyphPen, new Rect(5, 11, 23, 15), 2, 2); dc.DrawGeometry(null, glyphPen, Geometry.Parse("M11 11V7H22V11M5 17Q16 23 28 17M16 19V22")); }
    else if (shape == "home") dc.DrawGeometry(null, glyphPen, Geometry.Parse("M5 15L16 5L28 15M9 12V27H24V12M14 27V19H20V27"));
    else if (shape == "coffee") { dc.DrawGeometry(Brushes.White, null, Geometry.Parse("M7 12H23V20Q22 25 15 25Q8 25 7 20Z")); dc.DrawGeometry(null, glyphPen, Geometry.Parse("M23 14Q33 15 23 21M6 28H25M11 9Q8 6 12 3M18 9Q15 6 19 3")); }
    else if (shape == "music") {
      dc.DrawGeometry(null, new Pen(Brushes.White, 2.5, lineJoin: PenLineJoin.Round), Geometry.Parse("M12 24V9L24 6V21M12 13L24 10"));
      dc.DrawEllipse(Brushes.White, null, new Point(8, 24), 4, 3);
      dc.DrawEllipse(Brushes.White, null, new Point(20, 21), 4, 3);
    } else if (shape == "flower") {
      // Six petals at 60-degree steps on a radius-7 ring around (16, 15). For example, i = 1 gives
      // angle π/3 and a centre near (19.5, 21.06). A disc in the icon colour then covers the
      // middle.
      for (var i = 0; i < 6; i++) { var a = i * Math.PI / 3; dc.DrawEllipse(Brushes.White, null, new Point(16 + Math.Cos(a) * 7, 15 + Math.Sin(a) * 7), 4, 4); }
      dc.DrawEllipse(new SolidColorBrush(c), null, new Point(16, 15), 4, 4);
    } else if (shape == "sun") {
      dc.DrawEllipse(Brushes.White, null, new Point(16, 15), 5, 5);
      // Eight rays at 45-degree steps, each running from radius 8 out to radius 11 around the
      // sun's centre.
      for (var i = 0; i < 8; i++) { var a = i * Math.PI / 4; dc.DrawLine(glyphPen, new Point(16 + Math.Cos(a) * 8, 15 + Math.Sin(a) * 8), new Point(16 + Math.Cos(a) * 11, 15 + Math.Sin(a) * 11)); }
    } else if (shape == "moon") dc.DrawGeometry(Brushes.White, null, Geometry.Parse("M22 5C7 1 2 25 19 26C24 26 28 22 28 18C17 23 11 11 22 5Z"));
    else if (shape == "leaf") dc.DrawGeometry(null, glyphPen, Geometry.Parse("M7 25C2 10 18 9 25 5C29 19 16 28 7 25ZM7 25L21 12"));
    else if (shape == "ball") { dc.DrawEllipse(null, glyphPen, new Point(16, 15), 10, 10); dc.DrawGeometry(null, glyphPen, Geometry.Parse("M16 10L21 14L19 20H13L11 14ZM16 5V10M6 14H11M21 14H26M19 20L23 23M13 20L9 23")); }
    else {
      // For initials, the code takes the first letter of each of up to two space-separated words,
      // upper-cased. Example: "sam lee jones" gives "SL", and a blank name gives an empty string.
      var emoji = shape switch { "heart" => "♥", "flower" => "✿", "coffee" => "☕", "music" => "♪", "gift" => "✦", "camera" => "▣", "work" => "▤", "home" => "⌂", "sun" => "☀", "moon" => "☾", "leaf" => "❧", "ball" => "◈", _ => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(s => char.ToUpperInvariant(s[0]))) };
      // Initials use 12 points so two letters fit the circle; any other text here uses 22.
      var text = new FormattedText(emoji, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Symbol"), shape == "initials" ? 12 : 22, Brushes.White);
      // Centres horizontally across 32 units and vertically across 30, which lines up with the
      // circle centre at y 15.
      dc.DrawText(text, new Point((32 - text.Width) / 2, (30 - text.Height) / 2));
    }
  }
}
