/*
 * Helpers for scripted UI checks: one clicks a button chosen by its automation name, and two
 * overloads poll a condition until it holds or a time limit is reached. Both waits yield between
 * polls with Task.Delay, so UI work can continue while they wait.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.VisualTree;
using Torterix.Core;
using SkiaSharp;
using static Torterix.Core.Localization;

namespace Torterix.Desktop;

// Copies moved out of MainWindow.QaSupport.cs: ClickButton and both WaitUntil overloads (MainWindow.QaLookups.cs / MainWindow.QaFindersAndRecords.cs hold the built ones). Kept out of the build.
public sealed partial class MainWindow
{
    internal static void ClickButton(Control root, string name)
    {
        // Single throws when no button, or more than one button, carries that automation name.
        var button = root.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == name);
        // Raises the routed Click event directly, so no pointer input is needed.
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    internal static async Task WaitUntil(Func<bool> ready)
    {
        // Up to 240 polls 50 ms apart, about 12 seconds, before the generic exception is thrown.
        for (int i = 0; i < 240; i++)
        {
            if (ready()) return;
            await Task.Delay(50);
        }
        throw new Exception("Company workflow timed out.");
    }

    internal static async Task WaitUntil(Func<bool> ready, string label)
    {
        // Up to 100 polls 30 ms apart, about 3 seconds.
        for (int i = 0; i < 100 && !ready(); i++) await Task.Delay(30);
        // The condition is checked once more after the loop, so a condition that becomes true on
        // the last delay still succeeds.
        if (!ready()) throw new TimeoutException(label);
    }
}
