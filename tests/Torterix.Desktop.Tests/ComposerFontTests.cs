using Avalonia.Controls;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// The composer's Font list, whose first entry is the face the program bundles (ComposerFonts: avares://TORTERIX.Native/Fonts).
[Collection("Desktop")]
public sealed class ComposerFontTests
{
    [Fact]
    public void TheFontListOpensAndTheBundledFaceIsChosenForTheLetter()
    {
        HeadlessDesktop.Run(() =>
        {
            var (composer, canvas) = HeadlessDesktop.Write("font");
            var words = canvas.GetVisualDescendants().OfType<LetterTextBox>().Single();
            words.Text = "Hello Bob";
            // The list shows each name in its own face; then the bundled face is chosen for the selected words.
            var fonts = composer.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "ComposerFont");
            fonts.IsDropDownOpen = true;
            HeadlessDesktop.Until(() => false, 1);
            fonts.IsDropDownOpen = false;
            words.Focus();
            words.SelectAll();
            fonts.SelectedItem = ComposerFonts.Animax;
            HeadlessDesktop.Until(() => false, 1);
            var letter = canvas.Capture(new Draft("font", "acct-fay", "bob@example.invalid", "Font", canvas.Body, new()));
            Assert.All(letter.TextStyles, s => Assert.Equal("ANIMAX FONT", s.Font));
            Assert.NotEmpty(letter.TextStyles);
            composer.Close();
        });
    }
}
