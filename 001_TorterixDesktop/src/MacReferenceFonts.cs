using Avalonia;

namespace Torterix.Desktop;

/// <summary>
/// The private overlay of Windows reference faces (segoeui.ttf, arial.ttf, …) that the Mac app carries in
/// its reference-fonts folder, so letters keep their Windows typefaces and metrics there. It is registered
/// through the macOS bridge library; on other systems the system fonts are used as they are.
/// </summary>
internal static class MacReferenceFonts
{
    private static string Folder => Path.Combine(AppContext.BaseDirectory, "reference-fonts");

    /// <summary>True on macOS when the reference-fonts folder is present beside the app.</summary>
    internal static bool Available => OperatingSystem.IsMacOS() && Directory.Exists(Folder);

    /// <summary>Font set-up of the Avalonia builder for the overlay; nothing to do without it.</summary>
    internal static void Configure(AppBuilder builder)
    {
        if (!Available) return;
        // On macOS the overlay's set-up comes with the bridge library, which is not in this tree.
    }

    /// <summary>Registers the overlay's faces with the system font manager; nothing to do without it.</summary>
    internal static void RegisterNative()
    {
        if (!Available) return;
        // On macOS the registration is made by the bridge library, which is not in this tree.
    }
}
