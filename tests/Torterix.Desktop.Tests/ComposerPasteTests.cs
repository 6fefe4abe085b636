using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using Torterix.Core;

namespace Torterix.Desktop.Tests;

// Write → the letter: the clipboard's text goes into the letter at the caret on Ctrl+V. (A picture is not tried here:
// the headless drawing keeps bitmaps as 1×1 stand-ins that save no bytes.)
[Collection("Desktop")]
public sealed class ComposerPasteTests
{
    [Fact]
    public void TextOnTheClipboardIsPastedIntoTheLetter()
    {
        var profile = HeadlessDesktop.NewProfile("paste");
        Directory.CreateDirectory(profile);
        new AccountVault(profile).Save([new MailAccount { Id = "pia", Name = "Pia", Email = "pia@example.invalid", Username = "pia", Password = "-", ImapHost = "imap.example.invalid", SmtpHost = "smtp.example.invalid" }]);
        HeadlessDesktop.Run(() =>
        {
            var window = HeadlessDesktop.Open(profile);
            HeadlessDesktop.BehindTheCheck(window);
            window.ComposeNewMail();
            var composer = HeadlessDesktop.Dialog("Write a little joy");
            var canvas = composer.GetVisualDescendants().OfType<LetterCanvas>().Single();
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
