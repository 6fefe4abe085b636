/*
 * Renders a character portrait cut from a pose sheet. The catalog is loaded lazily, once, from the
 * app's assets folder. The classic edition of the character with this id supplies a sheet and an
 * anchor that picks the crop. Each id's image is built on first render as a 96 by 96 PNG and
 * cached statically, so later renders and other instances reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class BuddyAnimalArt : Control
{
  static readonly Dictionary<string, Bitmap> pictures = [];
  static readonly Lazy<CreativeCatalog> catalog = new(
    () => CreativeCatalog.Load(Path.Combine(AppContext.BaseDirectory, "assets/catalog.json")));
  private readonly string iso;
  public BuddyAnimalArt(string id) => iso = id;
  private Bitmap Picture()
  {
    if (pictures.TryGetValue(iso, out var bitmap)) return bitmap;
    // First throws when no classic character has this id. The fourth anchor is the one used for
    // the crop.
    var character = catalog.Value.Characters.First(c => c.Id == iso && c.Edition == "classic");
    var face = character.Anchors[3];
    using var sheet = SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, character.Poses));
    using var picture = new SKBitmap(96, 96, false);
    using var canvas = new SKCanvas(picture);
    canvas.Clear(SKColors.Transparent);
    // The source is a 512-wide square shortened by ClipBottom. Example: anchor (100, 40) with
    // ClipBottom 64 reads 100..612 by 40..488 and stretches it to 96 square.
    canvas.DrawBitmap(sheet,
      new SKRect((float)face.SourceX, (float)face.SourceY, (float)(face.SourceX + 512), (float)(face.SourceY + 512 - face.ClipBottom)),
      new SKRect(0, 0, 96, 96));
    using var data = picture.Encode(SKEncodedImageFormat.Png, 100);
    bitmap = new Bitmap(new MemoryStream(data.ToArray()));
    pictures[iso] = bitmap;
    return bitmap;
  }
  public override void Render(DrawingContext dc)
  {
    var picture = Picture();
    dc.DrawImage(picture, new Rect(picture.Size), new Rect(Bounds.Size));
  }
}
