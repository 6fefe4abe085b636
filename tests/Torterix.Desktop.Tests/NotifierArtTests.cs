using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace Torterix.Desktop.Tests;

// The shipped character catalogue and its placeholder art, through the menu's Animate notifier.
[Collection("Desktop")]
public sealed class NotifierArtTests
{
    [Fact]
    public void AnimateNotifierShowsTheSavedCharacter()
    {
        var profile = HeadlessDesktop.NewProfile("animate");
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            static IEnumerable<MenuItem> Entries(IEnumerable<object?>? items) =>
                items?.OfType<MenuItem>().SelectMany(m => Entries(m.ItemsSource?.Cast<object?>()).Prepend(m)) ?? [];
            var menu = window.GetLogicalDescendants().OfType<Menu>().First();
            var animate = Entries(menu.ItemsSource?.Cast<object?>()).Single(m => (m.Header as string) == "Animate notifier");
            animate.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // A new profile's notifier is Pip of the classic edition (UserSettings).
            Assert.True(HeadlessDesktop.Until(() => HeadlessDesktop.Windows().Any(w => w.Title == "Pip — TORTERIX")), "no notifier shows");
            foreach (var w in HeadlessDesktop.Windows().ToList()) w.Close();
        });
    }
}
