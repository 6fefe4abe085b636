using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Torterix.Desktop.Tests;

// The program's start on a new, empty profile (HeadlessDesktop: Program.Main's steps, then NativeApp's window).
[Collection("Desktop")]
public sealed class FirstScreenTests
{
    [Fact]
    public void ANewProfileOpensOnTheWelcomeScreen()
    {
        var profile = HeadlessDesktop.NewProfile("first");
        var log = HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.Until(() => HeadlessDesktop.Shows(window, "Connect your email"));
            Assert.True(HeadlessDesktop.Shows(window, "Every great hello starts here."), "the welcome screen is not shown");
            Assert.True(HeadlessDesktop.Shows(window, "Connect your email"));
            // The menu bar and toolbar are built; the welcome page owns the full canvas, so they stand hidden (ShowWelcome).
            Assert.Contains(window.GetVisualDescendants(), v => v is Menu && !v.IsEffectivelyVisible);
            return HeadlessDesktop.Log(profile);
        });
        Assert.Contains("session.start", log);
        Assert.DoesNotContain("\"ErrorType\":\"", log);
    }
}
