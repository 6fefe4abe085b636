namespace Torterix.Core;

// Synthesised keystroke sounds: eight deterministic variants per kind of
// stroke, mixed from up to six overlapping voices through a soft clipper.
public sealed class TypingAudio
{
    public const int Rate = 24_000;
    /// <summary>
    /// All variants are built once when the type is first used; seeds are fixed, so every run
    /// produces the same sounds.
    /// </summary>
    private static readonly float[][][] sounds = Enum.GetValues<TypingStroke>().Select(kind => Enumerable.Range(0, 8).Select(v => Sound(kind, v)).ToArray()).ToArray();
    private readonly List<Voice> voices = [];
    private int variant;
    public int ActiveVoices => voices.Count;
    public void Press(TypingStroke stroke, int volume)
    {
        if (volume <= 0) return;
        // At most six voices play at once; the oldest gives way.
        if (voices.Count >= 6) voices.RemoveAt(0);
        // The variant counter cycles through the eight takes, so repeated keys do not sound
        // identical.
        voices.Add(new(sounds[(int)stroke][variant++ % 8], 0, Math.Clamp(volume, 0, 100) / 100.0));
    }

    public void Render(Span<short> output)
    {
        for (var i = 0; i < output.Length; i++)
        {
            var sum = 0d;
            // The loop runs backwards so that removing a finished voice does not skip the next
            // one.
            for (var v = voices.Count - 1; v >= 0; v--)
            {
                var voice = voices[v];
                sum += voice.Samples[voice.Position] * voice.Gain;
                if (voice.Position + 1 == voice.Samples.Length) voices.RemoveAt(v);
                else voices[v] = voice with { Position = voice.Position + 1 };
            }
            // A sum of 1.0 gives tanh(1.2) × 0.78 ≈ 0.65 of full scale; tanh keeps up to six
            // summed voices from clipping hard.
            output[i] = (short)(Math.Tanh(sum * 1.2) * .78 * short.MaxValue);
        }
    }

    // Each stroke is a sum of hits built from low-passed noise, a decaying
    // tone and a short high-passed click. Backspace adds a falling chirp;
    // Return adds a ringing bell and a quiet noise rush.
    private static float[] Sound(TypingStroke kind, int variation)
    {
        var seconds = kind switch { TypingStroke.Return => .48, TypingStroke.Space => .095, TypingStroke.Backspace => .105, _ => .055 };
        var samples = new float[(int)(Rate * seconds)];
        // The seed depends only on kind and variation, which makes each of the cached sounds
        // deterministic.
        var random = new Random(8307 + variation * 619 + (int)kind * 197);
        // Pitch spreads evenly around 1: variation 0 gives 0.958 and variation 7 gives 1.042.
        double low = 0, previous = 0, pitch = 1 + (variation - 3.5) * .012;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (double)Rate;
            var noise = random.NextDouble() * 2 - 1;
            // This one-pole low-pass keeps 78% of the previous value, softening raw noise into a
            // thud.
            low = .78 * low + .22 * noise;
            var high = noise - previous;
            previous = noise;
            // Each hit ramps in quickly to avoid a hard edge, then decays;
            // the variation detunes its pitch slightly.
            double Hit(double at, double weight, double frequency, double decay)
            {
                var n = t - at;
                if (n < 0) return 0;
                var env = 1 - Math.Exp(-n * 6500);
                return weight * env * (.50 * low * Math.Exp(-n * decay) + .22 * Math.Sin(2 * Math.PI * frequency * pitch * n) * Math.Exp(-n * (decay + 35)) + .12 * high * Math.Exp(-n * 700));
            }
            var x = kind switch
            {
                TypingStroke.Space => Hit(0, .9, 115, 95) + Hit(.021, .48, 205, 120) + Hit(.046, .2, 310, 155),
                TypingStroke.Backspace => Hit(0, .7, 630, 115) + Hit(.024, .55, 410, 105) + Hit(.055, .28, 225, 130),
                TypingStroke.Return => Hit(0, .45, 260, 120) + Hit(.055, .35, 180, 110) + Hit(.22, .55, 145, 100),
                _ => Hit(0, .68, 540, 145) + Hit(.014, .4, 260, 170)
            };
            if (kind == TypingStroke.Backspace && t < .055) x += .035 * Math.Sin(2 * Math.PI * (1250 * t - 6000 * t * t)) * Math.Sin(Math.PI * t / .055);
            if (kind == TypingStroke.Return && t >= .035)
            {
                var n = t - .035;
                x += .105 * (Math.Sin(2 * Math.PI * 2110 * n) + .22 * Math.Sin(2 * Math.PI * 3370 * n)) * Math.Exp(-n * 10) * (1 - Math.Exp(-n * 350));
                if (t is > .09 and < .22) x += low * .13 * Math.Sin(Math.PI * (t - .09) / .13);
            }
            // The last 144 samples, 6 ms at 24 kHz, fade linearly to zero so a sound never stops
            // on a click.
            samples[i] = (float)(x * Math.Min(1, (samples.Length - i) / 144.0));
        }
        return samples;
    }
    private readonly record struct Voice(float[] Samples, int Position, double Gain);
}
