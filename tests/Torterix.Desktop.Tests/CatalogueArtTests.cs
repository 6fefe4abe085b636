/*
 * Opens the program on a new profile on the UI thread, picks About TORTERIX from the menu bar and
 * waits until a window with that title holds at least three images. Then it closes every open
 * window.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace Torterix.Desktop.Tests;

// The shipped character catalogue and its placeholder art, through Help → About (its three mascots).
[Collection("Desktop")]
public sealed class CatalogueArtTests
{
    [Fact]
    public void AboutShowsTheCataloguesMascots()
    {
        var profile = HeadlessDesktop.NewProfile("about");
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            HeadlessDesktop.Pick(window, "About TORTERIX");
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Windows().Any(w => w.Title == "About TORTERIX" && w.GetLogicalDescendants().OfType<Image>().Count() >= 3)), "About does not open");
            // Windows() lists the main window too, so this closes everything this test opened
            // before the next test in the collection runs.
            foreach (var w in HeadlessDesktop.Windows().ToList()) w.Close();
        });
    }
}
