/*
 * Loads per-character delivery recipes from a JSON asset and turns elapsed seconds into a voice
 * file path, a pose frame index and an on-screen offset for each character. PackAct holds one
 * recipe plus the timing math, and its static table is built on the first call to For. PackEffects
 * is an Avalonia control that takes a PackAct and draws that character's particles for its Seconds
 * value. Pose, Position and PackEffects each read time in seconds from the start of the entrance,
 * so the sprite and its effects stay in step only when they get the same value.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Torterix.Core;

namespace Torterix.Desktop;

/// Recipe data for the Mail Delivery characters.
internal sealed record PackAct(string Id, string Action, string Color, string[] Lines,
    bool EffectsOnly = false, bool HideSignDuringEntrance = false)
{
    /// <summary>
    /// The table is built on the first access. Lazy caches a factory exception, so a missing file,
    /// a missing action, color or lines property, or a duplicate character name makes every later
    /// call rethrow the same error.
    /// </summary>
    static readonly Lazy<Dictionary<string, PackAct>> All = new(() =>
    {
        // The JsonDocument is disposed when the factory returns, which is safe because every value
        // is copied out with GetString or GetBoolean first.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
            "assets/sounds/packs/recipes.json")));
        return doc.RootElement.GetProperty("characters").EnumerateObject().ToDictionary(p => p.Name, p =>
        {
            var action = p.Value.GetProperty("action").GetString()!;
            var color = p.Value.GetProperty("color").GetString()!;
            var lines = p.Value.GetProperty("lines").EnumerateArray().Select(l => l.GetString()!).ToArray();
            // effectsOnly is true only when audioType is present and exactly "effects".
            // hideSignDuringEntrance defaults to false when absent, and GetBoolean throws if it is
            // not a JSON boolean.
            var effectsOnly = p.Value.TryGetProperty("audioType", out var audio) && audio.GetString() == "effects";
            return new PackAct(p.Name, action, color, lines, effectsOnly,
                p.Value.TryGetProperty("hideSignDuringEntrance", out var sign) && sign.GetBoolean());
        });
    });
    /// <summary>
    /// An unknown id throws KeyNotFoundException.
    /// </summary>
    public static PackAct For(string id) => All.Value[id];
    /// <summary>
    /// Wraps variation onto 1-based file numbers. With three lines, variation 4 gives 4 % 3 + 1 =
    /// 2, so the path ends in "{Id}-2.wav". An empty Lines array throws DivideByZeroException.
    /// </summary>
    public string Voice(int variation) => Path.Combine(AppContext.BaseDirectory, "assets/sounds/packs", $"{Id}-{variation % Lines.Length + 1}.wav");
    public int Pose(double t, int count = 4)
    {
        // The six-frame set maps eight time bands to per-character frames. For example, t = 4
        // falls in the t < 5.5 band, which is index 3, so "fan-mail" shows frame 1.
        if (count == 6) return (Id switch
        {
            "studio-mail" => new[] { 0, 1, 5, 3, 2, 4, 2, 5 },
            "fan-mail" => new[] { 5, 0, 3, 1, 2, 4, 2, 5 },
            "swag-mail" => new[] { 0, 1, 2, 1, 3, 4, 2, 5 },
            "the-ham" => new[] { 0, 5, 1, 2, 3, 4, 2, 5 },
            "court-mail" => new[] { 5, 2, 0, 3, 1, 4, 2, 5 },
            "office-mail" => new[] { 4, 0, 1, 2, 3, 0, 2, 5 },
            "tape-mail" => new[] { 1, 0, 3, 2, 1, 4, 3, 5 },
            _ => new[] { 5, 0, 2, 1, 3, 4, 3, 5 },
        })[t < .8 ? 0 : t < 2 ? 1 : t < 3.4 ? 2 : t < 5.5 ? 3 : t < 7 ? 4 : t < 9 ? 5 : t < 10.2 ? 6 : 7];
        // The twelve-frame set ignores Id and returns the index of the first stop above t. At t =
        // 1.2 that is index 3, and from t = 6 onward it is 11.
        if (count == 12) { double[] stop = { .32, .64, 1, 1.45, 1.85, 2.35, 2.85, 3.6, 4.4, 5.1, 6 }; for (int i = 0; i < stop.Length; i++) if (t < stop[i]) return i; return 11; }
        // Any count other than 6 or 12 uses four frames. Every character holds frame 0 before 1.15
        // s and frame 1 after 10 s.
        if (t < 1.15) return 0; if (t > 10) return 1;
        return Id switch
        {
            "ruby" => t < 2.7 ? 1 : t < 6 ? 2 : t < 8.5 ? 3 : 1,
            "nova" => t < 2 ? 1 : t < 5 ? 2 : t < 7 ? 1 : 3,
            "vega" => t < 2 ? 0 : t < 4 ? 1 : t < 7 ? 2 : 3,
            "mara" => t < 2.2 ? 1 : t < 5 ? 2 : t < 7.5 ? 3 : 1,
            "lyra" => t < 2 ? 1 : t < 6.5 ? 2 : t < 8 ? 3 : 1,
            "vela" => t < 2 ? 0 : t < 4 ? 1 : t < 7 ? 2 : 3,
            _ => t < 2 ? 1 : t < 5.5 ? 2 : t < 8 ? 3 : 1,
        };
    }
    /// <summary>
    /// When reduced is true, the entrance is skipped and the result is pinned to the target and the
    /// resting Y of 18.
    /// </summary>
    public (double X, double Y) Position(double t, double target, bool reduced)
    {
        if (reduced) return (target, 18);
        // p is progress over 1.25 s and e is a cubic ease-out. At t = 0.625, p = .5 and e = .875,
        // so "office-mail" is still 0.125 × 320 = 40 past the target. From t = 1.25 on, the slide
        // term is zero.
        double p = System.Math.Clamp(t / 1.25, 0, 1), e = 1 - System.Math.Pow(1 - p, 3);
        // The sign of the (1 - e) term sets which side of the target the character enters from.
        // "vela" and "aster" also start offset in Y. Lyra's sway fades out linearly between 8 s
        // and 10 s.
        return Id switch
        {
            "oil-mail" => (target + (1 - e) * 440 - (t > 1 && t < 2.6 ? System.Math.Sin((t - 1) / 1.6 * System.Math.PI) * 75 : 0), 18 + (t > 1 && t < 2.6 ? System.Math.Abs(System.Math.Sin(t * 8)) * 8 : 0)),
            "studio-mail" => (target - (1 - e) * 300, 18 - (t > 1.25 && t < 6 ? System.Math.Abs(System.Math.Sin(t * 3.8)) * 12 : 0)),
            "fan-mail" => (target + (1 - e) * 330, 18 - (t > 1.25 && t < 4 ? System.Math.Abs(System.Math.Sin(t * 4.4)) * 24 : 0)),
            "swag-mail" => (target - (1 - e) * 330, 18 + System.Math.Sin(t * 7) * 5 * (1 - p)),
            "special-delivery" => (target + (1 - e) * 350, 18 + (t > 1 && t < 2.5 ? System.Math.Sin(t * 6) * 7 : 0)),
            "heart-mail" => (target - (1 - e) * 290, 18 - (t > 1.25 && t < 3.4 ? System.Math.Abs(System.Math.Sin(t * 3)) * 13 : 0)),
            "the-ham" => (target + (1 - e) * 360, 18 + (t > 1 && t < 2.6 ? System.Math.Sin(t * 9) * 6 : 0)),
            "court-mail" => (target - (1 - e) * 320, 18 - (t > 1.25 && t < 3.4 ? System.Math.Abs(System.Math.Sin(t * 3.1)) * 18 : 0)),
            "office-mail" => (target + (1 - e) * 320, 18),
            "tape-mail" => (target - (1 - e) * 320, 18 - (t > 1.25 && t < 3.4 ? System.Math.Abs(System.Math.Sin(t * 3.7)) * 15 : 0)),
            "vega" => (target + (1 - e) * 600, 18 + System.Math.Sin(t * 12) * System.Math.Max(0, 1 - p) * 5),
            "vela" => (target, 18 - (1 - e) * 470 + (t > 1 && t < 2 ? System.Math.Sin((t - 1) * System.Math.PI) * 11 : 0)),
            "aster" => (target + (1 - e) * 220, 18 - (1 - e) * 280),
            "lyra" => (target + (1 - e) * 100, 18 + System.Math.Sin(t * 2.2) * 4 * System.Math.Clamp((10 - t) / 2, 0, 1)),
            _ => (target - (1 - e) * 340, 18 + System.Math.Sin(t * 8) * 4 * (1 - p))
        };
    }
}

/// <summary>
/// Drawing coordinates are fixed numbers in control space and are not scaled to the control's
/// Bounds.
/// </summary>
internal sealed class PackEffects(PackAct act) : Control
{
    /// <summary>
    /// Heart and Spark are drawn about the origin and placed with transforms. Spark spans -1 to 1
    /// so that Star can scale it straight to a radius.
    /// </summary>
    static readonly Geometry Heart = Geometry.Parse("M 0,3 C -10,-5 -14,2 -11,7 L 0,17 L 11,7 C 14,2 10,-5 0,3 Z");
    static readonly Geometry Spark = Geometry.Parse("M 0,-1 L .2,-.2 L 1,0 L .2,.2 L 0,1 L -.2,.2 L -1,0 L -.2,-.2 Z");
    /// <summary>
    /// The brush is parsed once, so an invalid Color string throws when the control is constructed.
    /// </summary>
    readonly IBrush color = Brush.Parse(act.Color);
    /// <summary>
    /// Seconds and ReducedMotion are plain properties that do not trigger a redraw, so a new value
    /// shows only after InvalidateVisual or another redraw.
    /// </summary>
    public double Seconds { get; set; }
    public bool ReducedMotion { get; set; }
    public override void Render(DrawingContext dc)
    {
        double t = Seconds;
        // Nothing is drawn before 1 s or after 10.5 s, or at any time when reduced motion is on.
        if (ReducedMotion || t < 1 || t > 10.5) return;
        // pulse swings between .2 and 1.
        double pulse = .6 + .4 * System.Math.Sin(t * 5);
        // Ids without their own branch use the generic falling-star loop at the end.
        if (act.Id == "oil-mail")
        {
            // Each droplet's phase c cycles from 0 to 1. Its height follows the arc 360c(1 - c),
            // which peaks 90 above 335 at c = .5, and its opacity peaks at .7.
            if (t < 3.5)
                for (int i = 0; i < 9; i++) { double c = (t * .9 + i * .13) % 1; using var _ = dc.PushOpacity(System.Math.Sin(c * System.Math.PI) * .7); dc.DrawEllipse(color, null, new Point(75 + i * 21, 335 - 360 * c * (1 - c)), 3 + i % 3, 5 + i % 2); }
            // Each envelope is a white rectangle with two lines meeting at its center to form the
            // flap.
            if (t is > 2 and < 5)
                for (int i = 0; i < 5; i++) { double c = (t - 2 + i * .2) % 1; double x = 85 + i * 35, y = 95 - 55 * System.Math.Sin(c * System.Math.PI); dc.DrawRectangle(Brushes.White, new Pen(color, 1), new Rect(x, y, 23, 16), 2, 2); dc.DrawLine(new Pen(color, 1), new Point(x, y), new Point(x + 11, y + 9)); dc.DrawLine(new Pen(color, 1), new Point(x + 23, y), new Point(x + 11, y + 9)); }
        }
        else if (act.Id == "ruby")
            for (int i = 0; i < 6; i++) { double c = System.Math.Clamp((t - 2.8 - i * .26) / 2.5, 0, 1), s = .45 + c * .5; if (c is > 0 and < 1) { using var _ = dc.PushOpacity(System.Math.Sin(c * System.Math.PI)); using (dc.PushTransform(Matrix.CreateScale(s, s) * Matrix.CreateTranslation(170 + c * 130, 112 - c * 88 - 15 * System.Math.Sin(c * System.Math.PI)))) dc.DrawGeometry(color, null, Heart); } }
        else if (act.Id == "nova") { using (var _ = dc.PushOpacity(.17 + .12 * pulse)) { dc.DrawEllipse(Brush.Parse("#538FFF"), null, new Rect(35, 370, 115, 16)); dc.DrawEllipse(Brush.Parse("#FF7588"), null, new Rect(155, 370, 115, 16)); } if (t < 7) Star(dc, new Point(268, 120 + System.Math.Sin(t * 3) * 8), 14, color); }
        else if (act.Id == "vega") { using (var _ = dc.PushOpacity(System.Math.Max(0, 1 - t / 5) * .6)) for (int i = 0; i < 8; i++) dc.DrawLine(new Pen(color, 2 + i % 3), new Point(5, 80 + i * 34), new Point(105 + i % 3 * 20, 80 + i * 34)); if (t is > 2 and < 7) for (int y = 0; y < 4; y++) for (int x = 0; x < 5; x++) dc.DrawRectangle((x + y) % 2 != 0 ? Brush.Parse("#24394C") : Brushes.White, null, new Rect(244 + x * 9, 75 + y * 9, 9, 9)); }
        else if (act.Id == "mara") for (int i = 0; i < 7; i++) { double c = (t * .38 + i * .17) % 1, x = 190 + System.Math.Cos(i * 1.8) * 65, y = 215 - c * 620 * (1 - c); if (t >= 2) { using var _ = dc.PushOpacity(System.Math.Sin(c * System.Math.PI)); dc.DrawEllipse(color, new Pen(Brush.Parse("#FFF0AA")), new Rect(x, y, 12, 17)); } }
        else if (act.Id == "lyra") for (int i = 0; i < 16; i++) { double a = t * 1.5 + i * System.Math.PI / 8; Star(dc, new Point(160 + System.Math.Cos(a) * 100, 180 + System.Math.Sin(a) * 95), 3 + i % 3, color); }
        else if (act.Id == "vela") { using (var _ = dc.PushOpacity(.25 + .2 * pulse)) for (int i = 0; i < 3; i++) { double r = 28 + (t * 45 + i * 35) % 100; dc.DrawEllipse(null, new Pen(color, 2), new Rect(160 - r, 353 - r * .14, r * 2, r * .28)); } if (t < 5) for (int i = 0; i < 5; i++) Star(dc, new Point(65 + i * 42, 60 + System.Math.Sin(t * 4 + i) * 30), 5, color); }
        else for (int i = 0; i < 12; i++) { double c = (t * .25 + i * .13) % 1; using var _ = dc.PushOpacity(System.Math.Sin(c * System.Math.PI)); Star(dc, new Point(40 + i * 23, 35 + c * 300), 4 + i % 3, color); }
    }
    /// <summary>
    /// Scales Spark by radius and then moves it to center, so radius 14 gives a star 28 across. The
    /// pushed transform is popped when the draw ends.
    /// </summary>
    static void Star(DrawingContext dc, Point center, double radius, IBrush brush)
    { using var _ = dc.PushTransform(Matrix.CreateScale(radius, radius) * Matrix.CreateTranslation(center.X, center.Y)); dc.DrawGeometry(brush, null, Spark); }
}
