using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The composer's formatting bar restyles the words selected in the letter, though its lists and buttons are outside it.
[Collection("Desktop")]
public sealed class ComposerFormatTests
{
    [Fact]
    public void AFontFromTheListAndBoldRestyleTheSelectedWords()
    {
        HeadlessDesktop.Run(() =>
        {
            var (composer, canvas) = HeadlessDesktop.Write("format");
            var words = canvas.GetVisualDescendants().OfType<LetterTextBox>().Single();
            words.Text = "Hello brave world";
            words.Focus();
            words.SelectionStart = 6; words.SelectionEnd = 11;
            // The list takes focus as a user opens it; then B is clicked with the mouse.
            var fonts = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont");
            fonts.Focus();
            fonts.SelectedItem = ComposerFonts.Animax;
            var bold = composer.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "B");
            var at = bold.TranslatePoint(new Point(bold.Bounds.Width / 2, bold.Bounds.Height / 2), composer)!.Value;
            composer.MouseDown(at, MouseButton.Left);
            composer.MouseUp(at, MouseButton.Left);
            HeadlessDesktop.Until(() => false, 1);
            var letter = canvas.Capture(new Draft("format", "acct-fay", "bob@example.invalid", "Format", canvas.Body, new()));
            var brave = Assert.Single(letter.TextStyles, s => s.Font != null || s.Bold != null);
            Assert.Equal((6, 5, "ANIMAX FONT", (bool?)true), (brave.Start, brave.Length, brave.Font, brave.Bold));
            composer.Close();
        });
    }
}
