/*
 * Computes where a courier figure stands and how it bobs at a given time: it eases in, waits, then
 * runs off to the right.
 */
namespace Torterix.Desktop;

internal sealed record VerificationCourierPose(double X, double Bob, bool Running, bool Done)
{
    public static VerificationCourierPose At(double milliseconds, double width, double signWidth, bool reduced)
    {
        // The figure is centred beside the sign, for example (800 - 300 - 110) / 2 = 195 for width
        // 800 and sign width 300, and is never placed left of 2.
        var start = Math.Max(2, (width - signWidth - 110) / 2);
        if (reduced) return new(start, 0, false, milliseconds >= 18000);
        var enter = Math.Clamp(milliseconds / 1400, 0, 1);
        var leave = Math.Clamp((milliseconds - 16000) / 1700, 0, 1);
        var moving = enter < 1 || leave > 0;
        // Entry is an ease-out cubic over 1400 ms from -signWidth-180 to start; exit starts at
        // 16000 ms and reaches width+20 at 17700 ms, when Done turns true.
        return new(enter < 1 ? -signWidth - 180 + (start + signWidth + 180) * (1 - Math.Pow(1 - enter, 3)) : leave > 0 ? start + (width - start + 20) * leave : start,
                   Math.Sin(milliseconds / (moving ? 70 : 480)) * (moving ? 3.8 : 1.1), moving, milliseconds >= 17700);
    }
}
