/*
 * Builds a short chime in memory as a complete mono 16-bit PCM WAV file at 22050 Hz; Create picks
 * one of two three-note sets, a length and a decay rate from its flag and returns the file bytes.
 */
namespace Torterix.Desktop
{
    internal static class PackChime
    {
        public static byte[] Create(bool superhero)
        {
            // A valid upload-free chime without external media or DSP dependencies: two soft
            // 16-bit partials rather than pure sine beeps, with a bounded sample buffer.
            var scale = superhero ? 1.0 : .8;
            // 22050 samples is one second at the written rate, so the flagged chime lasts 1 s and
            // the other 0.8 s, or 17640 samples.
            var total = (int)(22050 * scale);
            double[] notes = superhero ? new[] { 261.63, 392, 523.25 } : new[] { 659.25, 830.61, 987.77 };
            var samples = new short[total];
            for (var index = 0; index < total; index++)
            {
                var time = index / 22050d;
                double value = 0;
                for (var note = 0; note < notes.Length; note++)
                {
                    // Each note starts 0.14 s after the one before, so the third begins at 0.28 s,
                    // sample 6174; samples before a note's start skip it.
                    var local = time - note * .14;
                    if (local < 0)
                    {
                        continue;
                    }
                    // The envelope rises linearly over the first 12 ms, then decays as e to the
                    // minus 5 or minus 8 times the note's elapsed seconds.
                    var envelope = System.Math.Min(1, local / .012) * System.Math.Exp(-local * (superhero ? 5 : 8));
                    // Each note adds its frequency plus the doubled frequency at 0.18 of its
                    // strength, all scaled by 0.14 and the envelope.
                    value += (System.Math.Sin(System.Math.PI * 2 * notes[note] * local)
                              + .18 * System.Math.Sin(System.Math.PI * 4 * notes[note] * local)) * envelope * .14;
                }
                // Clamping to ±0.8 before scaling by short.MaxValue caps samples at 26213 and
                // keeps the cast from overflowing.
                samples[index] = (short)(System.Math.Clamp(value, -.8, .8) * short.MaxValue);
            }
            using (var stream = new System.IO.MemoryStream())
            {
                using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.ASCII, true))
                {
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    // The RIFF size counts everything after this field: 4 bytes of WAVE, the
                    // 24-byte fmt chunk, the 8-byte data header and 2 bytes per sample, so one
                    // second gives 36 + 44100 = 44136.
                    writer.Write(36 + total * 2);
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                    // fmt chunk: 16-byte body, format 1 (PCM), 1 channel, 22050 samples per
                    // second, 44100 bytes per second, 2-byte blocks and 16 bits per sample.
                    writer.Write(16);
                    writer.Write((short)1);
                    writer.Write((short)1);
                    writer.Write(22050);
                    writer.Write(44100);
                    writer.Write((short)2);
                    writer.Write((short)16);
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    writer.Write(total * 2);
                    foreach (var sample in samples)
                    {
                        writer.Write(sample);
                    }
                    // Flush pushes any buffered bytes into the stream before ToArray reads it.
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }
    }
}
