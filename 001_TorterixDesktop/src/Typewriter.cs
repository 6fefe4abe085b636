/*
 * Maps Avalonia keys to typing stroke kinds. For each mapped key it raises the static Pressed
 * event and plays the stroke sound unless silenced.
 */
using Torterix.Core;
using Avalonia.Input;

namespace Torterix.Desktop;

internal static class Typewriter
{
    /// <summary>
    /// Digits, letters, numpad digits and keys whose names start with "Oem" are ordinary keys. Any
    /// other key maps to null and is ignored.
    /// </summary>
    internal static TypingStroke? Stroke(Key key) => key switch
    {
        Key.Return => TypingStroke.Return,
        Key.Space => TypingStroke.Space,
        Key.Back or Key.Delete => TypingStroke.Backspace,
        >= Key.D0 and <= Key.Z or >= Key.NumPad0 and <= Key.NumPad9 => TypingStroke.Key,
        _ when key.ToString().StartsWith("Oem") => TypingStroke.Key,
        _ => null
    };
    internal static event Action<TypingStroke>? Pressed;
    public static void Play(string directory, Key key, int volume = 35, bool silent = false)
    {
        if (Stroke(key) is not { } type) return;
        Pressed?.Invoke(type);
        // On macOS, the --qa-audible argument plays sound even when silent is set.
        if (!silent || OperatingSystem.IsMacOS() && Program.Args.Contains("--qa-audible")) WindowsAudio.Type(type, volume);
    }
}
