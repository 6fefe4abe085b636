using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The Mac guide, opened from Help and from About's Help &amp; support. It opens above the
    /// window that is active (About, when it is open), and the task completes once it is closed.
    /// </summary>
    internal async Task MacHelpDialog()
    {
        var dialog = Dialog(Localization.T("Mac help…"), 560, 520);
        var steps = Ui.Column(
            Ui.Text(Localization.T("Shortcuts use the Command key: Command-N writes a new message, Command-R replies and Command-K finds downloaded mail.")),
            Ui.Text(Localization.T("Notifiers appear only while macOS allows TORTERIX notifications. Allow them in System Settings › Notifications.")),
            Ui.Text(Localization.T("Allow TORTERIX microphone access in System Settings to record a voice attachment.")));
        foreach (var step in steps.Children.OfType<TextBlock>()) step.TextWrapping = TextWrapping.Wrap;
        // The instructions scroll in the first row, so the Close button in the second row stays
        // visible however long they are.
        var close = Ui.Button(Localization.T("Close"), () => dialog.Close(), true);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        root.Children.Add(new ScrollViewer { Content = steps });
        Grid.SetRow(close, 1); root.Children.Add(close);
        dialog.Content = root;
        await dialog.ShowDialog(OwnedWindows.LastOrDefault(w => w.IsActive) ?? this);
    }
}
