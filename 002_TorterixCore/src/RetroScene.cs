/*
 * Holds the timing and per-frame ground heights of a frame animation, and converts elapsed
 * milliseconds to a frame index and a foot height to a window position.
 */
namespace Torterix.Core;

public sealed record RetroScene(string Atlas, int Width, int Height, int Columns, int Frames, double Fps,
    string Sound, string Effects) {
    public List<double> Ground { get; init; } = [];
    public double Duration => Frames * 1000.0 / Fps;
    public int FrameAt(double milliseconds, bool reduced = false)
        => reduced ? 0 : Math.Clamp((int)(Math.Max(0, milliseconds) * Fps / 1000), 0, Frames - 1);

    public double FootAt(int frame)
        => Ground.Count == Frames ? Ground[Math.Clamp(frame, 0, Frames - 1)] : Height;

    public double FloorTop(int frame, double windowHeight, double displayedHeight)
        => windowHeight - FootAt(frame) * displayedHeight / Height;
}
