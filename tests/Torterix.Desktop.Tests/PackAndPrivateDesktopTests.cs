using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The paid character packs against the membership stand-in (scripts/stubs.sh; its fixture key and sign-in codes are
// read from its state folder, as root), and what the program shows only on a private (unlocked) desktop.
[Collection("Desktop")]
public sealed class PackAndPrivateDesktopTests
{
    [Fact]
    public void AnActivationCelebrationStaysOnThisDesktop()
    {
        var profile = HeadlessDesktop.NewProfile("private-desktop");
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            // What "Preview activation celebration" opens; its tick closes it when the desktop is not private.
            var celebration = window.ShowActivationCelebration(new ActivationNotice("vip", DateTimeOffset.Now.AddYears(1).ToUnixTimeMilliseconds()), true);
            Assert.False(HeadlessDesktop.Until(() => !celebration.IsVisible, 2), "the desktop answer closed the celebration");
            celebration.Close();
        });
    }
}
