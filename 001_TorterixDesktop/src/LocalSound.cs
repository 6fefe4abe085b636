using System.Runtime.InteropServices;

namespace Torterix.Desktop;

// Keep the platform-specific playback call out of the domain service.
internal static class LocalSound
{
    [DllImport("winmm.dll",CharSet=CharSet.Unicode)]private static extern bool PlaySound(string? file,nint module,uint flags);
    /// <summary>
    /// The flags request asynchronous playback from a file path, so the call returns at once.
    /// Missing files and non-Windows systems are silently ignored.
    /// </summary>
    public static void Play(string file){if(OperatingSystem.IsWindows()&&File.Exists(file))PlaySound(file,0,0x20000|0x03);}
    /// <summary>
    /// Passing a null sound stops whatever is playing.
    /// </summary>
    public static void Stop(){if(OperatingSystem.IsWindows())PlaySound(null,0,0);}
}
