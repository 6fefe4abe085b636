/*
 * Maps Avalonia keys to typing strokes and, for recognized keys, raises Pressed and then plays a
 * typing sound unless silent is set.
 */
using System;
using Torterix.Core;
using Avalonia.Input;

namespace Torterix.Desktop;

internal static class Typewriter
{
    internal static TypingStroke? Stroke(Key key)
    {
        // Back and Delete both count as Backspace; letters, top-row and numpad digits and keys
        // whose names start with "Oem" count as Character; other keys give null, so Play does
        // nothing.
        return key is Key.Return ? TypingStroke.Return :
            key is Key.Space ? TypingStroke.Space :
            key is Key.Back or Key.Delete ? TypingStroke.Backspace :
            key is >= Key.A and <= Key.Z || key is >= Key.D0 and <= Key.D9 || key is >= Key.NumPad0 and <= Key.NumPad9 || key.ToString().StartsWith("Oem", StringComparison.Ordinal) ? TypingStroke.Character : null;
    }
    internal static event Action<TypingStroke>? Pressed;
    public static void Play(string directory, Key key, int volume = 35, bool silent = false)
    {
        var stroke = Stroke(key);
        if (stroke is { } value)
        {
            // Listeners are notified even when silent suppresses the sound.
            Pressed?.Invoke(value);
            if (!silent) WindowsAudio.Type(value, volume);
        }
    }
}
