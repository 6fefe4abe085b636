/*
 * Puts desktop helpers in front of macOS native calls. These cover microphone permission and
 * recording to a WAV attachment, notification and motion queries, and a notifier hit-test region.
 * They also cover URL opening, a launch-agent login item, profile storage preparation, and text
 * wrapping and printing. VoiceRecorder holds one native recorder handle from construction until
 * Dispose, and Save can succeed once because it sets the finished flag. The startup methods share
 * one plist path: Startup validates the process path through StartupCommand before writing, and
 * StartupEnabled reads that file back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Torterix.Desktop;

internal sealed class VoiceRecorder : IDisposable
{
    private IntPtr recorder; private bool finished;
    /// <summary>
    /// Each callback passed to native code stays referenced here so the garbage collector cannot
    /// reclaim it during a request; the callback removes itself when it fires.
    /// </summary>
    private static readonly System.Collections.Generic.List<MacNative.Callback> pendingPermissions = new();

    internal static async System.Threading.Tasks.Task<bool> RequestPermission()
    {
        // The microphone bridge is macOS's; elsewhere no permission can be granted.
        if (!OperatingSystem.IsMacOS()) return false;
        var status = MacNative.torterix_microphone_status();
        // Status 3 returns true at once, any other nonzero status returns false, and only 0 goes
        // on to ask.
        if (status == 3) return true;
        if (status != 0) return false;
        // Continuations run asynchronously, so the awaiting code does not resume inside
        // TrySetResult on the native callback's thread.
        var done = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Starts as null so the lambda can refer to itself when removing itself from the list.
        MacNative.Callback callback = null!;
        callback = granted => { done.TrySetResult(granted == 1); lock (pendingPermissions) pendingPermissions.Remove(callback); };
        lock (pendingPermissions) pendingPermissions.Add(callback);
        MacNative.torterix_microphone_request(callback);
        var result = await done.Task;
        GC.KeepAlive(callback);
        return result;
    }

    internal VoiceRecorder(double fixtureSeconds)
    {
        // Fixture recordings are allowed only when Program.IsQa is set.
        if (!Program.IsQa) throw new InvalidOperationException("Synthetic recording is restricted to isolated QA.");
        recorder = MacNative.torterix_record_fixture(fixtureSeconds);
        if (recorder == 0) throw new InvalidOperationException("The synthetic converter could not start.");
    }

    public VoiceRecorder() { recorder = MacNative.torterix_record_start(); if (recorder == 0) throw new InvalidOperationException("The Mac microphone is unavailable. Allow TORTERIX microphone access in System Settings."); }
    public void Save(string file)
    {
        if (recorder == 0 || finished) throw new ObjectDisposedException(nameof(VoiceRecorder));
        var native = MacNative.torterix_record_finish(recorder, out int length); finished = true; var audio = MacNative.Bytes(native, length);
        // Audio under 4800 bytes is refused; finished is already set, so this recorder cannot be
        // saved again.
        if (audio.Length < 4800) throw new InvalidOperationException(Torterix.Core.Localization.T("Record a little longer before saving."));
        // The writer leaves the stream open and is disposed before ToArray, so the header and
        // samples are flushed into the array.
        using var wav = new MemoryStream(); using (var writer = new BinaryWriter(wav, System.Text.Encoding.UTF8, true)) { WindowsAudio.WriteHeader(writer, audio.Length); writer.Write(audio); }
        Torterix.Core.AttachmentFiles.Write(file, wav.ToArray());
    }

    public void Dispose()
    {
        // An unsaved recording is still finished, and its returned bytes are zeroed before the
        // native handle is released.
        if (recorder != 0) { if (!finished) CryptographicOperations.ZeroMemory(MacNative.Bytes(MacNative.torterix_record_finish(recorder, out int length), length)); MacNative.torterix_record_release(recorder); recorder = 0; }
    }
}
internal static class WindowsDesktop
{
    // The native bridge is macOS's; Linux, with no session-lock query, counts as unlocked; other systems answer false and skip the hit test, as the Windows copy does off Windows.
    public static bool CanShowPrivateNotification => OperatingSystem.IsMacOS() ? MacNative.torterix_can_notify() != 0 : OperatingSystem.IsLinux();
    public static bool ReducedMotion => OperatingSystem.IsMacOS() && MacNative.torterix_reduced_motion() != 0;

    public static void SetNotifierHitTest(Window window, Rect character, Rect balloon)
    {
        // A window with no platform handle yields 0 and is skipped.
        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
        if (handle == 0 || !OperatingSystem.IsMacOS()) return;
        MacNative.torterix_notifier_hit_test(handle, character.X, character.Y, character.Width, character.Height,
            balloon.X, balloon.Y, balloon.Width, balloon.Height, window.ContextMenu?.IsOpen == true ? 1 : 0);
    }

    public static void Open(string url)
    {
        // Only these schemes are opened through the shell; other URLs, apart from the ms-settings
        // case below, are ignored.
        var supported = Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http" or "mailto" or "x-apple.systempreferences";
        // On macOS an ms-settings link calls the native default-mail routine instead, and a
        // nonzero result raises an error.
        if (supported) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        else if (url.StartsWith("ms-settings:", StringComparison.Ordinal) && OperatingSystem.IsMacOS() && MacNative.torterix_default_mail() != 0)
            throw new InvalidOperationException("macOS could not change the default email app. Choose TORTERIX in your default email settings.");
    }

    private static string StartupFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", "com.cymedex.torterix.plist");
    internal static string StartupCommand(string executable, bool inTray)
    {
        // For example, an absolute path ending in TORTERIX.Native with inTray true returns the
        // quoted path followed by " --background".
        if (!Path.IsPathFullyQualified(executable) || !Path.GetFileName(executable).Equals("TORTERIX.Native", StringComparison.Ordinal) || executable.Contains('"'))
            throw new InvalidOperationException("Startup requires the installed TORTERIX application.");
        return $"\"{executable}\"" + (inTray ? " --background" : "");
    }
    public static bool StartupEnabled()
    {
        if (!File.Exists(StartupFile)) return false;
        // Enabled only when the plist has a string element equal to the label; a missing or
        // unparsable file counts as disabled.
        try { return System.Xml.Linq.XDocument.Load(StartupFile).Descendants("string").Any(s => s.Value == "com.cymedex.torterix"); }
        catch { return false; }
    }
    public static void Startup(bool enabled, bool inTray = true)
    {
        var path = StartupFile; if (!enabled) { if (StartupEnabled()) File.Delete(path); return; }
        // The returned command is discarded; the call is made only so an unsuitable process path
        // throws before anything is written.
        var executable = Environment.ProcessPath!; StartupCommand(executable, inTray);
        var document = MacStartup.LaunchAgent(executable, inTray, "com.cymedex.torterix", null);
        Torterix.Core.Profile.AtomicWrite(path, System.Text.Encoding.UTF8.GetBytes(document.ToString()));
    }
}
internal static class StorageStartup
{
    public static void Prepare(string profile)
    {
        // The MailStore is constructed only for what its constructor does with the profile; the
        // instance is discarded.
        _ = new Torterix.Core.MailStore(profile);
        Torterix.Core.MailImageCache.ProtectLegacy(profile);
        Torterix.Core.AttachmentFiles.ProtectLegacy(profile);
    }
}
internal static class NativePrinting
{
    public static System.Collections.Generic.IEnumerable<string> Wrap(string text, int columns)
    {
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var value = paragraph;
            // Breaks at the last space at or before columns, or cuts hard at columns if that space
            // falls in the first half. With 10 columns, "hello world again" yields "hello",
            // "world" and "again".
            while (value.Length > columns) { var at = value.LastIndexOf(' ', Math.Min(columns, value.Length - 1)); if (at < columns / 2) at = columns; yield return value[..at]; value = value[at..].TrimStart(); }
            yield return value;
        }
    }
    public static void Print(Window owner, string title, string text)
    {
        MacNative.torterix_print(title, text);
    }
}
