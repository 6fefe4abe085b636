/*
 * Draws a service brand mark on a rounded white tile. A 32-unit grid is scaled to the control's
 * smaller side, and the mark is shifted 4 units in, so a 24-unit path sits centred. Each brand's
 * path text is parsed once per id into a static cache shared by every instance. Three ids take
 * special branches: one draws four fixed squares, one fills the path with a diagonal gradient, and
 * one paints coloured wedges clipped to the path; all other ids fill the path with the brand
 * colour.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class BrandDrawing : Control {
  /// <summary>
  /// Keyed by brand id, so two brands with the same id share the first parsed geometry.
  /// </summary>
  static readonly Dictionary<string, Geometry> paths = new();
  private readonly ServiceBrand brand;
  public BrandDrawing(ServiceBrand brand) => this.brand = brand;
  public override void Render(DrawingContext dc) {
    var s = Math.Min(Bounds.Width, Bounds.Height);
    using var _ = dc.PushTransform(Matrix.CreateScale(s / 32, s / 32));
    dc.DrawRectangle(Brushes.White, new Pen(Brush.Parse("#DCE5EC"), .6), new Rect(.5, .5, 31, 31), 6, 6);
    using var __ = dc.PushTransform(Matrix.CreateTranslation(4, 4));
    // Filling the cache before the special cases lets the clipped branch below reuse the parsed
    // path as its clip.
    if (!paths.TryGetValue(brand.Id, out var g)) paths[brand.Id] = g = Geometry.Parse(brand.Path);
    if (brand.Id == "microsoft") {
      (double X, double Y, string Color)[] squares = [(0, 0, "#F25022"), (12.594, 0, "#7FBA00"), (0, 12.594, "#00A4EF"), (12.594, 12.594, "#FFB900")];
      foreach (var (x, y, col) in squares) dc.DrawRectangle(Brush.Parse(col), null, new Rect(x, y, 11.408, 11.408));
      return;
    }
    IBrush brush = Brush.Parse(brand.Color);
    // The gradient runs from the bottom-left corner to the top-right corner of the path's bounds.
    if (brand.Id == "instagram") brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative), GradientStops = { new(Color.Parse("#FCAF45"), 0), new(Color.Parse("#E1306C"), .45), new(Color.Parse("#833AB4"), 1) } };
    if (brand.Id == "google") {
      // Everything drawn while the clip is pushed shows only inside the brand path, so the wedges
      // take on its outline.
      using var clip = dc.PushGeometryClip(g);
      dc.DrawRectangle(Brush.Parse("#4285F4"), null, new Rect(0, 0, 24, 24));
      dc.DrawGeometry(Brush.Parse("#EA4335"), null, Geometry.Parse("M0 0H24L12 12L0 8Z"));
      dc.DrawGeometry(Brush.Parse("#FBBC05"), null, Geometry.Parse("M0 8L12 12L0 20Z"));
      dc.DrawGeometry(Brush.Parse("#34A853"), null, Geometry.Parse("M0 20L12 12L24 24H0Z"));
      return;
    }
    dc.DrawGeometry(brush, null, g);
  }
}
