/*
 * Wires macOS application events into the main window. It starts the window's system event
 * handling and, once the window opens, posts a request to show the update outcome. Mailto links,
 * opened files and reopen activations are forwarded to the window on the UI thread.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Linq;

namespace Torterix.Desktop;

internal static class MacApplicationHooks
{
    public static void Install(NativeApp application, MainWindow main)
    {
        main.StartMacSystemEvents();

        main.Opened += (_, _) => Dispatcher.UIThread.Post(() => _ = main.ShowMacUpdateOutcome());

        if (application.TryGetFeature<IActivatableLifetime>() is { } lifetime)
            lifetime.Activated += (_, args) =>
            {
                // Only mailto URIs are passed on. File activations keep at most 32 entries that
                // have a local path.
                var values = args switch
                {
                    ProtocolActivatedEventArgs { Uri.Scheme: "mailto" } open => [open.Uri.AbsoluteUri],
                    FileActivatedEventArgs files => files.Files.Select(file => file.TryGetLocalPath()).OfType<string>().Take(32).Cast<string>().ToArray(),
                    _ => Array.Empty<string>()
                };
                // A reopen is forwarded even with no values, so clicking the dock icon still
                // reaches the window.
                if (values.Length > 0 || args.Kind == ActivationKind.Reopen)
                    Dispatcher.UIThread.Post(() => _ = main.HandleMacActivation(values, args.Kind.ToString()));
            };
    }
}
