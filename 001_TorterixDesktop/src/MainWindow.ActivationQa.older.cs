/*
 * Scripts a capture of the activation celebration window for three products in turn, handshaking
 * through files in Program.QaFolder. For each product it opens the window on the UI thread and
 * waits up to about one second for activationWindow to be set. It then writes a request file
 * naming the product and polls up to about five seconds for that file to disappear. At the end it
 * closes the window and writes a done marker.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;

namespace Torterix.Desktop;

// Older copy moved out of MainWindow.AfterDark.cs: RunActivationQa (MainWindow.ActivationQa.cs holds the built one). Kept out of the build.
public sealed partial class MainWindow
{
    async Task RunActivationQa()
    {
        var folder = Program.QaFolder!;
        var screenshot = Path.Combine(folder, "activation-screenshot.json");
        var done = Path.Combine(folder, "activation-qa.done");

        async Task Capture(string product)
        {
            await Dispatcher.UIThread.InvokeAsync(() => ShowActivationCelebration(new ActivationNotice(product, product == ActivationCatalog.StandardProduct ? 0 : 1_830_000_000_000, ownerGrant:true)));
            for (var i = 0; i < 20 && activationWindow == null; i++) await Task.Delay(50);
            Write(screenshot, new { product });
            for (var i = 0; i < 100 && File.Exists(screenshot); i++) await Task.Delay(50);
        }

        await Capture(ActivationCatalog.StandardProduct);
        await Capture(ActivationCatalog.PrintingProduct);
        await Capture(ActivationCatalog.VipProduct);
        await Dispatcher.UIThread.InvokeAsync(() => activationWindow?.Close());
        Write(done, new { ok = true });
    }
}
