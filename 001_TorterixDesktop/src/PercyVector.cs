/*
 * Loads an SVG drawing of a character into a tree of nodes and draws it on an Avalonia
 * DrawingContext with per-part animation. The constructor first collects linear gradients by id,
 * then Read walks the elements, resolving inherited fill, stroke and stroke width through Brush
 * and Number. Draw derives walking, gag and bow motion from the pose phase and time, and its
 * nested DrawNode pushes each node's transform and opacity around its children. The reduced flag
 * stops the motion and leaves the transfer complete.
 */
using System.Globalization;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Torterix.Core;

namespace Torterix.Desktop;

internal sealed class PercyVector
{
    /// <summary>
    /// Shared mouth shapes that replace a mouth part's own geometry while drawing; the open one is
    /// filled, the closed one is stroke only.
    /// </summary>
    private static readonly Geometry OpenMouth = Geometry.Parse("M239 183q20 5 44-1-10 25-27 18-10-4-17-17Z");
    private static readonly Geometry ClosedMouth = Geometry.Parse("M235 183q26 7 49-2");
    private readonly Node root;
    /// <summary>
    /// Filled before the tree is read, so url(#id) references in Brush can resolve; a later
    /// duplicate id replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, IBrush> gradients = new();

    public PercyVector(string file)
    {
        var doc = XDocument.Load(file);
        var ns = (XNamespace)"http://www.w3.org/2000/svg";
        foreach (var g in doc.Descendants(ns + "linearGradient"))
        {
            // Coordinates are relative to the shape's bounds; x1 and y1 default to 0 and x2 and y2
            // to 1.
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(Number(g, "x1"), Number(g, "y1"), RelativeUnit.Relative),
                EndPoint = new RelativePoint(Number(g, "x2", 1), Number(g, "y2", 1), RelativeUnit.Relative)
            };
            foreach (var s in g.Elements(ns + "stop"))
                brush.GradientStops.Add(new GradientStop(Color.Parse((string?)s.Attribute("stop-color") ?? "black"), Number(s, "offset")));
            gradients[(string)g.Attribute("id")!] = brush;
        }
        // The root starts with a black fill, no stroke and width 1, which descendants inherit
        // unless they override them.
        root = Read(doc.Root!, Brushes.Black, null, 1);
    }

    /// <summary>
    /// Circles and ellipses become bounding rects from centre and radius, e.g. cx 10, cy 20, r 4
    /// gives Rect(6, 16, 8, 8). Only g, path, circle, ellipse and rect children are read, so defs
    /// and other elements are skipped.
    /// </summary>
    private Node Read(XElement element, IBrush? inheritedFill, IBrush? inheritedStroke, double inheritedWidth)
    {
        var tag = element.Name.LocalName;
        var fill = Brush(element, "fill", inheritedFill);
        var stroke = Brush(element, "stroke", inheritedStroke);
        var width = Number(element, "stroke-width", inheritedWidth);
        Geometry? geometry = tag == "path" ? Geometry.Parse((string?)element.Attribute("d") ?? "") : null;
        var rect = tag is "circle" or "ellipse"
            ? new Rect(
                Number(element, "cx") - Number(element, tag == "circle" ? "r" : "rx"),
                Number(element, "cy") - Number(element, tag == "circle" ? "r" : "ry"),
                2 * Number(element, tag == "circle" ? "r" : "rx"),
                2 * Number(element, tag == "circle" ? "r" : "ry"))
            : new Rect(Number(element, "x"), Number(element, "y"), Number(element, "width"), Number(element, "height"));
        // Elements without data-percy-part get an empty part and are drawn unchanged; rx becomes
        // the corner radius for rects.
        return new Node(tag, (string?)element.Attribute("data-percy-part") ?? "", geometry, rect, Number(element, "rx"), fill, stroke,
            width, Number(element, "opacity", 1),
            element.Elements().Where(e => e.Name.LocalName is "g" or "path" or "circle" or "ellipse" or "rect").Select(e => Read(e, fill, stroke, width)).ToList());
    }

    /// <summary>
    /// A missing attribute inherits the fallback, and "none" gives null, which children then
    /// inherit. For url(#id), "url(#" and ")" are sliced off to look up a gradient, and an unknown
    /// id uses the fallback.
    /// </summary>
    private IBrush? Brush(XElement e, string name, IBrush? fallback)
    {
        var value = (string?)e.Attribute(name);
        if (value is null) return fallback;
        if (value == "none") return null;
        if (value.StartsWith("url(#")) return gradients.TryGetValue(value[5..^1], out var g) ? g : fallback;
        return Avalonia.Media.Brush.Parse(value);
    }

    /// <summary>
    /// A trailing percent sign is stripped and the value divided by 100, so "50%" gives 0.5;
    /// missing or unparseable values give the fallback.
    /// </summary>
    private static double Number(XElement e, string name, double fallback = 0)
    {
        var value = (string?)e.Attribute(name);
        return value is null || !double.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? fallback
            : value.EndsWith('%') ? v / 100.0 : v;
    }

    public void Draw(DrawingContext dc, NotifierPose pose, double time, bool reduced, bool speaking, double anchorBottom)
    {
        var walking = !reduced && pose.Phase is "enter" or "exit";
        var gag = !reduced && pose.Phase == "gag";
        // Ramps from 0 at time 1850 to 1 at 2900; time 2375 gives 0.5.
        var envAction = Math.Clamp((time - 1850) / 1050.0, 0, 1);
        // 0 on enter, follows envAction during gag, and 1 otherwise or when reduced, so the lid,
        // arm and envelope rest in their moved state.
        var transfer = reduced || pose.Phase is not ("enter" or "gag")
            ? 1.0
            : gag ? envAction : 0.0;
        var bob = walking ? Math.Sin(time / 100) * 2 : 0;
        // Five half swings over the gag, amplitude 9 shrinking to about 3.15 at the end.
        var wobble = gag ? Math.Sin(envAction * Math.PI * 5) * 9 * (1 - envAction * .65) : 0;
        // Peaks at 15 degrees at time 9420 and returns to 0 at 9640.
        var bow = pose.Phase == "exit" && time < 9640 ? Math.Sin((time - 9200) / 440 * Math.PI) * 15 : 0;
        void DrawNode(Node node)
        {
            var op = node.Opacity;
            var tr = Matrix.Identity;
            var fill = node.Fill;
            var geometry = node.Geometry;
            switch (node.Part)
            {
                case "body": tr = Matrix.CreateTranslation(0, bob); break;
                case "head": tr = Rotate(gag ? -wobble * .6 : bow, 225, 220) * Matrix.CreateTranslation(0, bob); break;
                case "tray-arm": tr = Rotate(wobble, 300, 290) * Matrix.CreateTranslation(0, bob); break;
                // With transfer 0.5 the lid shifts 119 left and 74 up (-10 - 64) and tilts 14
                // degrees extra, so it travels an arc peaking midway.
                case "lid": tr = Rotate(wobble + Math.Sin(transfer * Math.PI) * 14, 371, 250) * Matrix.CreateTranslation(-238 * transfer, -20 * transfer - Math.Sin(transfer * Math.PI) * 64 + bob); break;
                case "left-arm": op = transfer; break;
                // Full opacity once transfer reaches 0.5, while the left arm fades in linearly.
                case "envelope": op = Math.Min(1, transfer * 2); break;
                // Feet alternate: the left lifts while the sine is positive, the right while it is
                // negative, each up to 9.
                case "left-foot": if (walking) tr = Matrix.CreateTranslation(-2, -Math.Max(0, Math.Sin(time / 105)) * 9); break;
                case "right-foot": if (walking) tr = Matrix.CreateTranslation(2, -Math.Max(0, -Math.Sin(time / 105)) * 9); break;
                case "eyes":
                    // Blinks in the last 180 of each 3900 cycle; scale 0.08 plus offset 141
                    // squashes the eyes toward y ≈ 153.3 (141 / 0.92), which stays fixed.
                    if (!reduced && time % 3900 > 3720) tr = Matrix.CreateScale(1, .08) * Matrix.CreateTranslation(0, 141);
                    break;
                case "mouth":
                {
                    var talking = !reduced && speaking && Math.Sin(time / 64) > -.2;
                    geometry = talking ? OpenMouth : ClosedMouth;
                    fill = talking ? Avalonia.Media.Brush.Parse("#513346") : null;
                    break;
                }
            }
            // Pushed around the children, so each part's motion and fade carries over to the nodes
            // inside it.
            using (dc.PushTransform(tr))
            using (dc.PushOpacity(op))
            {
                // Groups and the svg root have no geometry or shape tag, so they draw nothing and
                // only host children.
                var pen = node.Stroke is null ? null : new Pen(node.Stroke, node.StrokeWidth, null, PenLineCap.Round, PenLineJoin.Round);
                if (geometry is not null)
                    dc.DrawGeometry(fill, pen, geometry);
                else if (node.Tag is "circle" or "ellipse")
                    dc.DrawEllipse(fill, pen, node.Rect);
                else if (node.Tag == "rect")
                    dc.DrawRectangle(fill, pen, node.Rect, node.Radius, node.Radius);
                foreach (var child in node.Children) DrawNode(child);
            }
        }
        // Scales the 512 grid to pose.Size; a negative Facing mirrors horizontally, and adding
        // Size to X returns the mirror to the same box. Source y 464 lands at pose.Y +
        // anchorBottom * Size / 512.
        using (dc.PushTransform(Matrix.CreateScale(pose.Size / 512 * pose.Facing, pose.Size / 512) *
                                Matrix.CreateTranslation(pose.X + (pose.Facing < 0 ? pose.Size : 0), pose.Y + (anchorBottom - 464) * pose.Size / 512)))
            DrawNode(root);
    }

    /// <summary>
    /// Translating the pivot to the origin, rotating and translating back turns about (x, y); the
    /// product applies left to right.
    /// </summary>
    private static Matrix Rotate(double degrees, double x, double y) =>
        Matrix.CreateTranslation(-x, -y) * Matrix.CreateRotation(degrees * Math.PI / 180) * Matrix.CreateTranslation(x, y);

    private sealed record Node(string Tag, string Part, Geometry? Geometry, Rect Rect, double Radius, IBrush? Fill, IBrush? Stroke,
        double StrokeWidth, double Opacity, List<Node> Children);
}
