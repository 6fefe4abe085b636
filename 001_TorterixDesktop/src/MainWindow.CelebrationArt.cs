/*
 * Draws two decorative overlays and declares two sequential-layout interop structs on MainWindow.
 * CelebrationStage keeps no particle state: each Render recomputes every confetti piece, balloon
 * and sparkle from Seconds, so a frame depends only on elapsed time and size. AfterDarkSprite does
 * its costly work once in the constructor, where SplitPoses (or SplitGrid for twelve poses) cuts
 * the PNG atlas into pose bitmaps by searching for connected opaque pixels. Render then either
 * lets the optional PackFilm draw or shows the pose chosen by Frame. Dispose releases the film and
 * bitmaps, after which Render draws nothing.
 */
using System.Runtime.InteropServices;
using Torterix;
using Torterix.Core;
using MimeKit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
 using Avalonia.Threading;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, which matters when these structs are
    /// marshalled to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct QaNotifyIdentity
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public Guid Guid;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct QaIconRectangle { public int Left, Top, Right, Bottom; }
}
/// <summary>Celebration overlay: confetti bursts, balloons rising along both margins and twinkling sparkles.</summary>
internal sealed class CelebrationStage : Control
{
    public double Seconds { get; set; }
    public bool Reduced { get; set; }
    private static readonly Color[] Colors = [Color.Parse("#F7D57E"), Color.Parse("#FF867C"), Color.Parse("#85E7D2"), Color.Parse("#9DBAFF"), Color.Parse("#D8B0F6")];

    public CelebrationStage() => IsHitTestVisible = false;
    public override void Render(DrawingContext dc)
    {
        // Reduced pins time at 1.8 seconds, so balloons and sparkles are drawn as one still frame
        // and confetti is skipped.
        var w = Bounds.Width; var h = Bounds.Height; var t = Reduced ? 1.8 : Seconds;
        double cx = w / 2, cy = h / 2;
        if (!Reduced && t < 8)
        {
            for (int i = 0; i < 150; i++)
            {
                // Confetti leaves in three waves: i % 3 gives start delays of 0, 0.37 and 0.74
                // seconds, and a piece stays hidden until its wave starts.
                double age = t - (i % 3) * 0.37; if (age < 0) continue;
                // Even pieces fly left and odd pieces fly right, tilted 0.12 to about 1.22 radians
                // from straight up, at speeds from 160 to 499. For i = 1: side 1, angle ≈ -1.42,
                // speed = 160 + 37 = 197.
                int side = i % 2 == 0 ? -1 : 1; double angle = -Math.PI / 2 + side * (0.12 + i % 37 / 37.0 * 1.1); double speed = 160 + i * 37 % 340;
                // Launch points sit 280 px either side of centre and 170 px below it; the 56·age²
                // term is gravity, because y grows downward.
                double x = cx + side * 280 + Math.Cos(angle) * speed * age, y = cy + 170 + Math.Sin(angle) * speed * age + 56 * age * age;
                if (x < 0 || x > w || y < 0 || y > h) continue;
                // The rectangle is rotated about its own centre and then moved into place, and it
                // spins faster as it ages; disposing the pushed state restores the transform.
                using var st = dc.PushTransform(Matrix.CreateRotation(angle + age * 2) * Matrix.CreateTranslation(x, y));
                dc.DrawRectangle(new SolidColorBrush(Colors[i % 5]), null, new Rect(-3, -5, 6, 10));
            }
        }
         // Balloons rise along both margins, alternating between the left and right edge.
        for (int i = 0; i < 10; i++)
        {
            // Even i uses the left edge and odd i the right, and each pair shares a lane 31 px
            // further in. i = 0 sits at x 34, i = 1 at w - 34 and i = 9 at w - 158.
            bool left = i % 2 == 0; int lane = i / 2; double laneX = left ? 34 + lane * 31 : w - 34 - lane * 31;
            // The modulo makes each balloon loop, with y running from h + 80 down to -100 before
            // it wraps. Lanes start 105 px apart so the balloons are staggered.
            double travel = Reduced ? lane * 24 : (t * 42 + lane * 105) % (h + 180), y = h + 80 - travel;
             double x = laneX + Math.Sin(t * 1.3 + i) * 13; var c = Colors[i % 5];
            var gradient = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
            // The far corner of the gradient scales each channel to 62 %, which gives the balloon
            // shading.
            gradient.GradientStops.Add(new GradientStop(c, 0)); gradient.GradientStops.Add(new GradientStop(Color.FromRgb((byte)(c.R * .62), (byte)(c.G * .62), (byte)(c.B * .62)), 1));
            dc.DrawEllipse(gradient, null, new(x, y), 23, 30);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), null, new(x - 8, y - 11), 5, 9);
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255))), new(x, y + 30), new(x + Math.Sin(t + i) * 9, y + 110));
        }
         // Golden sparkles twinkle at fixed positions across the frame.
        for (int i = 0; i < 18; i++)
        {
            // These pseudo-random positions are fixed by i alone, inside a 22 px side and 18 px
            // top margin. Math.Max keeps the modulo from dividing by zero on tiny bounds. With w =
            // 800 and i = 1, bx = 22 + 157 = 179.
            int bx = 22 + i * 157 % Math.Max(1, (int)w - 44), by = 18 + i * 131 % Math.Max(1, (int)h - 36);
            // Alpha swings between 0.15·180 = 27 and 0.85·180 = 153; under Reduced it stays at
            // 126.
            var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)((Reduced ? .7 : .5 + .35 * Math.Sin(t * 2 + i)) * 180), 247, 213, 126)), 1.5);
            dc.DrawLine(pen, new(bx - 4, by), new(bx + 4, by)); dc.DrawLine(pen, new(bx, by - 4), new(bx, by + 4));
        }
    }
}
/// <summary>Character sprite drawn from poses cut out of a transparent atlas, or from an optional pack film.</summary>
internal sealed class AfterDarkSprite : Control, IDisposable
{
    private readonly List<Bitmap> poses;
    /// <summary>
    /// These hold the largest pose width and height, so Render scales every pose by one factor and
    /// poses keep their relative size.
    /// </summary>
    private readonly double sourceHeight, sourceWidth; private bool disposed;
    public int Frame { get; set; }

    public PackFilm? Film { get; }
    public string Character { get; set; } = "ruby";
    public double Seconds { get; set; }
    public bool ReducedMotion { get; set; }
    public int PoseCount => poses.Count;

    public AfterDarkSprite(byte[] png, int poseCount = 4, string? filmPath = null)
    {
        // Nearest-neighbour interpolation keeps scaled pixel art sharp.
        poses = SplitPoses(png, poseCount); sourceHeight = poses.Max(p => p.PixelSize.Height); sourceWidth = poses.Max(p => p.PixelSize.Width); RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
        if (filmPath != null) {
            // If the film fails to load, the error is logged and the sprite falls back to its
            // atlas poses.
            try { Film = new PackFilm(filmPath, InvalidateVisual); } catch (Exception ex) { DiagnosticLog.Event("pack.film-unavailable", exception: ex); }
        }
    }
 // Splits a transparent atlas into exactly `poseCount` cropped bitmaps, ordered left to right and row by row.
    private static List<Bitmap> SplitPoses(byte[] png, int poseCount)
    {
        using var source = SKBitmap.Decode(png) ?? throw new InvalidDataException(Core.Localization.T("Invalid sprite atlas."));
        // The Bgra8888 copy puts alpha at byte 3 of each pixel. Rows can be padded, so all
        // indexing uses RowBytes rather than sw * 4.
        using var sk = source.Copy(SKColorType.Bgra8888); int sw = sk.Width, sh = sk.Height, rs = sk.RowBytes, total = sw * sh;
        var sources = new byte[rs * sh]; Marshal.Copy(sk.GetPixels(), sources, 0, sources.Length);
        if (poseCount == 12) return SplitGrid(sk);
        // Six-scene atlases count only nearly opaque pixels (alpha ≥ 192); other layouts accept
        // alpha ≥ 24.
        int cutoff = poseCount == 6 ? 192 : 24;
        var seen = new bool[total]; var queue = new int[total]; var components = new List<List<int>>();
        // An 8-connected breadth-first fill gathers each opaque region. The queue array holds the
        // finished component in its first count slots, and seen also marks transparent pixels so
        // each pixel is visited once.
        for (int start = 0; start < total; start++)
        {
            if (seen[start]) continue; seen[start] = true;
            if (sources[start / sw * rs + start % sw * 4 + 3] < cutoff) continue;
            int q = 0, count = 1; queue[0] = start;
            while (q < count)
            {
                int p = queue[q++], px = p % sw, py = p / sw;
                for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                {
                    int x = px + ox, y = py + oy;
                    if (x < 0 || x >= sw || y < 0 || y >= sh) continue;
                    int n = y * sw + x; if (seen[n]) continue; seen[n] = true;
                    if (sources[y * rs + x * 4 + 3] >= cutoff) queue[count++] = n;
                }
            }
             // Specks are dropped: components must exceed total/4000 pixels for scenes or
             // total/200 otherwise. A 1000×1000 atlas needs 250 or 5000 pixels.
             if (count > total / (poseCount==6?4000:200)) { var pixels = new List<int>(count); for (int i = 0; i < count; i++) pixels.Add(queue[i]); components.Add(pixels); }
        }
        // Layouts other than six keep only the poseCount largest components.
        var ordered = poseCount == 6 ? Enumerable.Range(0, 6).Select(_ => new List<int>()).ToList() : components.OrderByDescending(r => r.Count).Take(poseCount).ToList();
        if (poseCount == 6)
        {
            // Scene artwork may consist of several separate pieces, so every piece goes
            // to one of six fixed cells (three columns, two rows) by its centre.
            foreach (var item in components)
            {
                // A piece with mean x 500 in a 1200 px atlas falls in column 500·3/1200 = 1.25, so
                // column 1.
                int column = Math.Clamp((int)(item.Average(i => i % sw) * 3 / sw), 0, 2);
                int row = Math.Clamp((int)(item.Average(i => i / sw) * 2 / sh), 0, 1);
                ordered[row * 3 + column].AddRange(item);
            }
        }
        // Every pose or cell needs at least total/300 pixels.
        if (ordered.Any(r => r.Count < total / 300)) throw new InvalidDataException("Every comedy scene must contain complete artwork.");
          if (ordered.Count != poseCount) throw new InvalidDataException(Core.Localization.T("Use clearly separated complete character poses."));
        // Four poses are sorted left to right. Other counts are sorted by mean height, cut into
        // rows of four and sorted left to right within each row.
        ordered = poseCount == 6 ? ordered : poseCount == 4 ? ordered.OrderBy(r => r.Average(i => i % sw)).ToList() : ordered.OrderBy(r => r.Average(i => i / sw)).Chunk(poseCount == 6 ? 3 : 4).SelectMany(row => row.OrderBy(r => r.Average(i => i % sw))).ToList();
        var results = new List<Bitmap>();
        try
        {
            foreach (var pixels in ordered)
            {
                // The box is padded by 2 px on each side; the maximum uses +3 because x2 and y2
                // are exclusive.
                int x1 = Math.Max(0, pixels.Min(i => i % sw) - 2), y1 = Math.Max(0, pixels.Min(i => i / sw) - 2);
                int x2 = Math.Min(sw, pixels.Max(i => i % sw) + 3), y2 = Math.Min(sh, pixels.Max(i => i / sw) + 3);
                int width = x2 - x1, height = y2 - y1; var mask = new bool[width * height];
                foreach (int p in pixels)
                {
                    int px = p % sw - x1, py = p / sw - y1;
                    // Growing the mask 2 px around each pixel keeps soft edges below the cutoff,
                    // while pixels of other components outside that margin stay transparent.
                    for (int oy = -2; oy <= 2; oy++) for (int ox = -2; ox <= 2; ox++)
                    {
                        int nx = px + ox, ny = py + oy;
                        if (nx >= 0 && nx < width && ny >= 0 && ny < height) mask[ny * width + nx] = true;
                    }
                }
                var cel = new byte[width * height * 4];
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                    if (mask[y * width + x]) Array.Copy(sources, (y1 + y) * rs + (x1 + x) * 4, cel, (y * width + x) * 4, 4);
                var frame = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                // Copying row by row allows for the locked buffer having a different stride from
                // the packed cel array.
                using (var fb = frame.Lock()) for (int y = 0; y < height; y++) Marshal.Copy(cel, y * width * 4, fb.Address + y * fb.RowBytes, width * 4);
                results.Add(frame);
            }
            return results;
        }
        catch { foreach (var frame in results) frame.Dispose(); throw; }
    }

    /// <summary>
    /// Cuts the atlas into a 4×3 grid using integer boundaries, so leftover pixels spread across
    /// cells. A width of 1030 gives cells 257, 258, 257 and 258 wide.
    /// </summary>
    private static List<Bitmap> SplitGrid(SKBitmap source)
    {
        var results = new List<Bitmap>();
        try
        {
            for (int gy = 0; gy < 3; gy++) for (int gx = 0; gx < 4; gx++)
            {
                int left = gx * source.Width / 4, top = gy * source.Height / 3;
                int width = (gx + 1) * source.Width / 4 - left, height = (gy + 1) * source.Height / 3 - top;
                using var cell = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var c = new SKCanvas(cell)) { c.Clear(SKColors.Transparent); c.DrawBitmap(source, new SKRect(left, top, left + width, top + height), new SKRect(0, 0, width, height)); }
                var pixels = new byte[cell.RowBytes * height]; Marshal.Copy(cell.GetPixels(), pixels, 0, pixels.Length);
                var seen = new bool[width * height]; var queue = new int[width * height]; var largest = new List<int>();
                for (int start = 0; start < width * height; start++)
                {
                    if (seen[start]) continue; seen[start] = true;
                    if (pixels[start / width * cell.RowBytes + start % width * 4 + 3] < 24) continue;
                    int head = 0, tail = 1; queue[0] = start;
                    while (head < tail)
                    {
                        int p = queue[head++], px = p % width, py = p / width;
                        for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                        {
                            int x = px + ox, y = py + oy; if (x < 0 || x >= width || y < 0 || y >= height) continue;
                            int n = y * width + x; if (seen[n]) continue; seen[n] = true;
                            if (pixels[y * cell.RowBytes + x * 4 + 3] >= 24) queue[tail++] = n;
                        }
                    }
                    // Only the largest component per cell is kept; on a tie the first one found
                    // wins.
                    if (tail > largest.Count) { largest.Clear(); for (int i = 0; i < tail; i++) largest.Add(queue[i]); }
                }
                // A cell whose main figure covers under 1/40 of its area counts as empty.
                if (largest.Count < width * height / 40) throw new InvalidDataException(Core.Localization.T("An animation frame is empty."));
                var keep = new bool[width * height]; foreach (int p in largest) keep[p] = true;
                // Clearing everything outside the kept component removes stray marks and pieces of
                // neighbouring cells.
                for (int i = 0; i < width * height; i++) if (!keep[i]) Array.Clear(pixels, i / width * cell.RowBytes + i % width * 4, 4);
                var frame = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                using (var fb = frame.Lock()) for (int y = 0; y < height; y++) Marshal.Copy(pixels, y * cell.RowBytes, fb.Address + y * fb.RowBytes, width * 4);
                results.Add(frame);
            }
            return results;
        }
        catch { foreach (var frame in results) frame.Dispose(); throw; }
    }
    public override void Render(DrawingContext dc)
    {
        if (disposed) return;
        // A film that reports it drew replaces the pose for this frame.
        if (Film?.Draw(dc, new Rect(Bounds.Size)) == true) return;
        var image = poses[Math.Clamp(Frame, 0, poses.Count - 1)]; var size = image.PixelSize;
        // The pose is centred horizontally and rests on the bottom edge. With bounds 200×300 and
        // largest pose 100×150, scale = 2, so an 80×150 pose becomes 160×300 at x = 20, y = 0.
        double scale = Math.Min(Bounds.Height / sourceHeight, Bounds.Width / sourceWidth), width = size.Width * scale, height = size.Height * scale, x = (Bounds.Width - width) / 2, y = Bounds.Height - height;
        dc.DrawImage(image, new Rect(0, 0, size.Width, size.Height), new Rect(x, y, width, height));
    }
     // Releases the film and the pose bitmaps exactly once.
    public void Dispose()
    {
        if (disposed) return; disposed = true; Film?.Dispose(); foreach (var pose in poses) pose.Dispose(); poses.Clear();
    }
}
