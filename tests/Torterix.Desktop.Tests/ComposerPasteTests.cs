using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;

namespace Torterix.Desktop.Tests;

// Write → the letter: the clipboard's text goes into the letter at the caret on Ctrl+V. (A picture is not tried here:
// the headless drawing keeps bitmaps as 1×1 stand-ins that save no bytes.)
[Collection("Desktop")]
public sealed class ComposerPasteTests
{
    [Fact]
    public void TextOnTheClipboardIsPastedIntoTheLetter()
    {
        HeadlessDesktop.Run(() =>
        {
            var (composer, canvas) = HeadlessDesktop.Write("paste");
            var editor = canvas.GetVisualDescendants().OfType<LetterTextBox>().First();
            var notes = new List<string>(); canvas.Notice += notes.Add;
            editor.Focus();
            HeadlessDesktop.Wait(composer.Clipboard!.SetTextAsync("Dear Bob,"));
            editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.V, KeyModifiers = KeyModifiers.Control });
            Assert.True(HeadlessDesktop.Until(() => canvas.Body == "Dear Bob,"), "the text is not pasted: " + string.Join(" | ", notes));
            composer.Close();
        });
    }
}
