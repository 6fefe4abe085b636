/*
 * Plan turns settings, reduced motion and time of day into a send-feedback plan; Wave synthesises
 * a WAV sound clip whose pitch sweep depends on the chosen effect.
 */
namespace Torterix.Core;

public sealed record SendFeedbackPlan(bool Animate, bool Sound, string Effect, int Duration);
public static class SendEffects
{
    /// <summary>
    /// Sound plays only when enabled and the time is not quiet; any effect other than "envelope"
    /// becomes "airplane".
    /// </summary>
    public static SendFeedbackPlan Plan(UserSettings settings, bool reducedMotion, TimeOnly time) => new(settings.SendAnimation, settings.SendSound && !CreativeCatalog.QuietAt(settings, time), settings.SendEffect == "envelope" ? "envelope" : "airplane", reducedMotion ? 650 : 2300);
    /// <summary>
    /// Writes a mono 16-bit PCM WAV at 22,050 Hz; 50,714 samples last about 2.3 s, and the fixed
    /// seed makes every call return identical bytes.
    /// </summary>
    public static byte[] Wave(string effect) { const int samples = 50_714; using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream); writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVEfmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(22_050); writer.Write(44_100); writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(samples * 2); var random = new Random(14_731); double noise = 0, twinkle = 0; for (var index = 0; index < samples; index++) { var time = index / 22_050.0; var white = random.NextDouble() * 2 - 1; noise = 0.83 * noise + 0.17 * white; var envelope = Math.Exp(-Math.Pow((time - 0.35) / 0.10, 2)) * .20 + Math.Exp(-Math.Pow((time - 0.67) / 0.10, 2)) * .15; var tail = Math.Exp(-Math.Pow((time - 1.35) / .34, 2)); twinkle += 2 * Math.PI * ((effect == "envelope" ? 520 - 190 * Math.Min(time, 2) / 2 : 720 - 390 * Math.Min(time, 2) / 2) / 22_050.0); var fade = Math.Min(1, time / .025) * Math.Clamp((2.30 - time) / .08, 0, 1); var value = ((white - noise) * envelope + noise * tail * 1.7 + Math.Sin(twinkle) * tail * .045) * fade; writer.Write((short)(Math.Clamp(value, -.8, .8) * short.MaxValue)); } return stream.ToArray(); }
}
