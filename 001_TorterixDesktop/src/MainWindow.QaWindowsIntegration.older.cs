/*
 * Exposes test hooks that drive desktop dialogs for automated checks. The integration check
 * confirms the tray icon is registered, launches a second instance of the app on the same profile
 * with a mailto link and expects it to exit cleanly after handing off, so that this instance opens
 * a composer holding the link's recipient. The frame check captures screenshots of the notifier
 * chooser for three editions and of every character's stage, then resets the edition to classic.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Linq;
namespace Torterix.Desktop;

public sealed partial class MainWindow
{
    internal Task QaContacts() => ContactsDialog();
    internal Task QaRules() => RulesAndBlocked();
    internal async Task QaWindowsIntegration()
    {
        InitializeDesktop();
        // Fails unless the tray is visible, has a native menu exporter and is in the application's
        // registered tray icons.
        if (tray?.IsVisible != true || tray.NativeMenuExporter is null || TrayIcon.GetIcons(Avalonia.Application.Current!)?.Contains(tray) != true) throw new Exception("Native tray icon was not registered with the application.");
        await Task.Delay(100);
        ProcessStartInfo start = new(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        // When running under the dotnet host, the app's assembly path must come first so the host
        // launches this app.
        if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase)) start.ArgumentList.Add(typeof(MainWindow).Assembly.Location);
        foreach (string argument in new[] { "--qa", "--profile", profile, "mailto:handoff@example.invalid?subject=Native%20handoff&subject=Native%20handoff" }) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        // Throws TimeoutException if the second instance runs longer than 10 seconds.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        if (process.ExitCode != 0) throw new Exception("Second instance did not hand off successfully.");
        // Gives the handed-off link time to open the composer in this instance.
        await Task.Delay(200);
        Window? composer = OwnedWindows.LastOrDefault(w => w.Title == "Write a little joy");
        if (composer is null) throw new Exception("Mailto activation did not open the native composer.");
        // Passes only if some text box with the Recipient placeholder holds the address from the
        // link.
        if (!composer.GetVisualDescendants().OfType<TextBox>().Any(t => t.PlaceholderText == "Recipient" && t.Text == "handoff@example.invalid")) throw new Exception("Mailto recipient was lost.");
        composer.Close();
        DisposeTray();
    }
    internal async Task QaCreativeFrames(string directory)
    {
        foreach (string edition in new[] { "classic", "halloween", "characters" })
        {
            settings.NotifierEdition = edition;
            // Opened without awaiting so the gallery window can be captured and closed; the task
            // is awaited afterwards.
            Task gallery = ChooseNotifier();
            await Task.Delay(150);
            Window galleryWindow = OwnedWindows.Last();
            await NativeQa.Capture(galleryWindow, directory, "notifiers-" + edition);
            galleryWindow.Close();
            await gallery;
        }
        foreach (Character character in catalog.Characters)
        {
            using NotifierStage stage = new(character) { Width = 900, Height = 440, Time = 3500, Speaking = true, Pose = NotifierPose.At(character, 3500, 900, 440, false, true) };
            Window capture = new() { Width = 900, Height = 440, Background = Avalonia.Media.Brushes.Transparent, Content = stage };
            capture.Show(this);
            await Task.Delay(40);
            await NativeQa.Capture(capture, directory, "performance-" + character.Key);
            capture.Close();
        }
        // Restores the classic edition and saves the settings after the edition loop changed them.
        settings.NotifierEdition = "classic";
        store.Settings = settings;
    }
}
