using Avalonia.Controls;

namespace Torterix.Core.Windows;

/// <summary>
/// Small helpers shared by the app's windows.
/// </summary>
internal static class Windows
{
    /// <summary>
    /// The application icon that every TORTERIX window shows, read from the shipped assets.
    /// </summary>
    public static WindowIcon AppIcon() => new(Path.Combine(AppContext.BaseDirectory, "assets", "app.ico"));
}
