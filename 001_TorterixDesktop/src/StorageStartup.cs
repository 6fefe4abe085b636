/*
 * Encrypts the local mail profile before the app starts. When MailDatabase.Plain reports that no
 * plain database is present, Protect runs directly. Otherwise a progress window that cannot be
 * closed is shown, Protect runs on a worker thread, and a nested dispatcher frame keeps the UI
 * responsive until the worker ends. A worker failure is rethrown afterwards as
 * InvalidOperationException with the original as its inner exception.
 */
using Torterix.Core;
using System.Windows;
using System.Windows.Controls;
using WPFMedia = System.Windows.Media;

namespace Torterix.Desktop;

internal static class StorageStartup
{
    public static void Prepare(string profile)
    {
        if (!MailDatabase.Plain(Path.Combine(profile, "TORTERIX-Mail.sqlite"))) { Protect(profile); return; }
        var window = new Window { Title = "TORTERIX — protecting your local mail", Width = 500, Height = 210, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = WPFMedia.Brushes.White };
        var panel = new StackPanel { Margin = new Thickness(25) };
        panel.Children.Add(new TextBlock { Text = "Your mail. A little more protected.", FontSize = 23, Foreground = WPFMedia.Brushes.DarkSlateGray, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "TORTERIX is encrypting your existing local mailbox. Your original data stays intact until verification finishes. Large mailboxes can take a few minutes.", FontSize = 13, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 5, Margin = new Thickness(0, 18, 0, 0) });
        // Closing is cancelled until done is set, so the user cannot dismiss the window while
        // encryption runs.
        window.Content = panel; var done = false; window.Closing += (_, e) => { if (!done) e.Cancel = true; }; window.Show();
        var frame = new System.Windows.Threading.DispatcherFrame(); Exception? failure = null; var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        Task.Run(() =>
        {
            try { Protect(profile); }
            catch (Exception ex) { failure = ex; }
            finally { dispatcher.BeginInvoke(() => { done = true; window.Close(); frame.Continue = false; }); }
        });
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        if (failure != null) throw new InvalidOperationException("Local mail protection could not finish. Your original mail is preserved.", failure);
    }

    private static void Protect(string profile)
    {
        // The MailStore instance is discarded; only constructing it matters, and it runs before
        // the image cache and attachment files are protected.
        _ = new MailStore(profile);
        MailImageCache.ProtectLegacy(profile);
        AttachmentFiles.ProtectLegacy(profile);
    }
}
