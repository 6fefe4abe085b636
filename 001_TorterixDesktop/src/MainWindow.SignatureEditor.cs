/*
 * Runs two dialogs nested in the main window: a signature editor and a stationery pack import. In
 * the editor, each edit calls Changed, which restarts a timer; when the timer fires, Debounce
 * calls RefreshPreview, which rebuilds the native HTML preview from Candidate. Select fills the
 * controls while the loading flag is set, so the change handlers stay quiet. Save validates the
 * draft and updates owner.settings before handing the settings back to owner.store. The busy flag
 * stops async operations from overlapping, and closed, set on disposal, stops later writes to the
 * UI. The stationery flow checks the right to import, merges the pack into the settings and rolls
 * back if the store rejects them.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MailKit.Net.Imap;
using MimeKit;
using MimeKit.Text;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SignatureEditor
    {
        public MainWindow owner;
        public string? accountId;
        public Action<EmailSignature>? insert;
        public Window dialog;
        public EmailSignature? selected;
        /// <summary>
        /// loading mutes the selection and text handlers while code sets controls, busy blocks a
        /// second operation while one is running, and closed is set once the dialog is disposed.
        /// </summary>
        public bool loading, busy, closed;
        /// <summary>
        /// Mode index the draft is currently in (0 rich editor, 1 HTML source, 2 plain text);
        /// ModeChanged reads SelectedIndex after it has already moved, so it needs this to know
        /// what to convert from.
        /// </summary>
        public int previousMode;
        public ListBox list;
        public TextBox name, text;
        public ComboBox mode, account, fonts, sizes, colours;
        public SignatureRichEditor rich;
        public Border editorBorder, preview;
        public CheckBox autoNew, autoReplies;
        public TextBlock error, imageHint;
        public NativeHtmlView? previewView;
        public WrapPanel toolbar, imageTools;
        public NumericUpDown width;
        public DispatcherTimer debounce;
        public IBrush ink, muted;
        /// <summary>
        /// ColourChanged indexes this by the colour box's SelectedIndex, so its order must match
        /// the box's items.
        /// </summary>
        public string[] palette;

        /// <summary>
        /// Matches the editor's own accountId or, when that is null, the owner's active account,
        /// and rejects local-only accounts.
        /// </summary>
        internal bool DefaultApplies(MailAccount a) => a.Id == (accountId ?? owner.Active?.Id) && !a.LocalOnly;

        internal void ShowError(Exception ex) { if (!closed) error.Text = ex.Message; }

        /// <summary>
        /// A call made while busy or closed is dropped, not queued; failures appear in the error
        /// line instead of propagating.
        /// </summary>
        internal async Task Run(Func<Task> action)
        {
            if (busy || closed) return;
            busy = true;
            try { await action(); }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; }
        }

        /// <summary>
        /// Modes 1 and 2 both read the text box, and a null text becomes an empty string.
        /// </summary>
        internal string CurrentMarkup() => mode.SelectedIndex == 0 ? rich.Html : text.Text ?? "";

        /// <summary>
        /// The id "preview" is only a placeholder for an unsaved draft; Save replaces it. Modes 0
        /// and 1 both produce "html" format.
        /// </summary>
        internal EmailSignature Candidate() => new(selected?.Id ?? "preview", name.Text ?? "",
            mode.SelectedIndex == 2 ? "text" : "html", CurrentMarkup());

        internal void RefreshPreview()
        {
            if (closed) return;
            try
            {
                var html = Signatures.Html(Candidate(), false, false);
                // Dispose any previous view before creating a new one.
                preview.Child = null;
                previewView?.Dispose();
                // The rendered markup is wrapped in an HTML MIME part because the view is built
                // from a message; empty output shows an encoded placeholder paragraph instead.
                previewView = new NativeHtmlView(new MimeMessage { Body = new TextPart("html") { Text =
                    html.Length > 0 ? html : $"<p>{System.Net.WebUtility.HtmlEncode(Localization.T("Your sign-off will appear here."))}</p>" } })
                { Padding = new Thickness(0), Background = Brushes.Transparent };
                // Caps the preview at 120 pixels tall; longer signatures scroll.
                preview.Child = new ScrollViewer { Content = previewView, MaxHeight = 120 };
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // Coalesce preview work so exactly one native view is created after editor events settle.
        internal void Debounce(object? sender, EventArgs e)
        {
            // Stopping here makes the timer fire once per burst of edits until Changed restarts
            // it.
            debounce.Stop();
            RefreshPreview();
        }

        internal void Changed()
        {
            if (loading || closed) return;
            // Stop then Start resets the interval, so typing five characters quickly gives one
            // refresh after the last one.
            debounce.Stop();
            debounce.Start();
        }

        internal void Defaults()
        {
            // The checkboxes reflect only an entry matching both the chosen account and this
            // signature; with no account or no match, both are cleared.
            var item = owner.settings.SignatureDefaults.FirstOrDefault(d => d.AccountId == (account.SelectedItem as MailAccount)?.Id && d.SignatureId == selected?.Id);
            autoNew.IsChecked = item?.NewMessages ?? false;
            autoReplies.IsChecked = item?.Replies ?? false;
        }

        internal void Mode()
        {
            text.IsVisible = mode.SelectedIndex != 0;
            // The rich editor and its toolbar appear only in mode 0, while modes 1 and 2 share the
            // text box.
            editorBorder.IsVisible = toolbar.IsVisible = mode.SelectedIndex == 0;
            // Image tools stay hidden until ImageWasSelected shows them.
            imageTools.IsVisible = false;
            imageHint.IsVisible = mode.SelectedIndex == 0;
            text.FontFamily = new FontFamily(mode.SelectedIndex == 1 ? "Consolas" : "Segoe UI");
        }

        internal void Select(EmailSignature? item)
        {
            // Setting the controls below would otherwise trigger Changed, ModeChanged and the font
            // handlers as if the user had edited.
            loading = true;
            try
            {
                selected = item;
                if (item == null) list.SelectedItem = null;
                name.Text = item?.Name ?? "";
                mode.SelectedIndex = item?.Format == "text" ? 2 : 0;   // New: rich editor; HTML: source; text: plain.
                // Keeps the next ModeChanged converting from the mode just loaded.
                previousMode = mode.SelectedIndex;
                text.Text = item?.Content ?? "";
                // The rich editor is loaded whatever the format, so rich.Html and rich.PlainText
                // are ready when the user switches modes.
                if (item?.Format == "text") rich.LoadText(item.Content);
                else rich.LoadHtml(item?.Content ?? "");
                Mode();
            }
            finally { loading = false; }
            // Runs after loading is cleared, and refreshes the preview at once rather than through
            // the timer.
            Defaults();
            RefreshPreview();
            error.Text = "";
        }

        internal void Refresh()
        {
            list.Items.Clear();
            foreach (var item in owner.settings.Signatures)
            {
                // Only format "html" is labelled as formatted; any other format counts as written.
                var panel = Ui.Column(Ui.Text(item.Name, 14, ink), Ui.Text(item.Format == "html" ? Localization.T("Formatted signature") : Localization.T("Written signature"), 11, muted));
                panel.Spacing = 4;
                list.Items.Add(new ListBoxItem { Content = panel, Tag = item, Padding = new Thickness(12) });
            }
            // Items are rebuilt, so the selection is restored by matching Id; Choose then sees the
            // same Id and does not reload the draft.
            if (selected != null) list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(i => (i.Tag as EmailSignature)?.Id == selected.Id);
            if (owner.settings.Signatures.Count == 0)
            {
                // When no signatures exist, a disabled, untagged placeholder item fills the list.
                var handwriting = Ui.Text(Localization.T("Every letter deserves\na lovely ending.\n\nCreate your first signature."), 13, muted);
                handwriting.TextWrapping = TextWrapping.Wrap;
                list.Items.Add(new ListBoxItem { IsEnabled = false, Content = handwriting, Padding = new Thickness(12, 20) });
            }
        }

        internal async Task<EmailSignature?> Save()
        {
            // Has its own busy guard instead of Run so that it can return the saved item; it
            // returns null when skipped or rejected.
            if (busy || closed) return null;
            busy = true;
            try
            {
                // HTML source goes through the visual editor's import, and the text box shows the
                // result, so the saved markup is the sanitised one.
                if (mode.SelectedIndex == 1)
                {
                    // For an imported HTML signature, only the visual editor
                    // performs sanitisation. Do this on explicit save, not on
                    // every keystroke.
                    await rich.ImportHtml(text.Text ?? "");
                    text.Text = rich.Html;
                }
                // A new signature gets a fresh GUID in 32-digit "N" form; an existing one keeps
                // its id. The name is trimmed.
                var item = Candidate() with { Id = selected?.Id ?? Guid.NewGuid().ToString("N"), Name = (name.Text ?? "").Trim() };
                // Rejects an empty name, or a render with no visible text and no image: content of
                // only "<br>" fails, while an image alone passes.
                if (item.Name.Length is 0 || (string.IsNullOrWhiteSpace(MailText.FromHtml(Signatures.Html(item, false, false))) && !Signatures.Html(item, false, false).Contains("<img")))
                { error.Text = Localization.T("Give your signature a name and add your words or an image."); return null; }
                // Names must be unique ignoring case, apart from the signature itself: "Work"
                // conflicts with an existing "work".
                if (owner.settings.Signatures.Any(s => s.Id != item.Id && s.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
                { error.Text = Localization.T("Choose a different name for this signature."); return null; }
                // HTML signatures are stored as rendered, so the saved content matches the
                // preview.
                if (item.Format == "html") item = item with { Content = Signatures.Html(item, false, false) };
                // Remove then add replaces an edited signature and moves it to the end of the
                // list.
                owner.settings.Signatures.RemoveAll(s => s.Id == item.Id);
                owner.settings.Signatures.Add(item);
                if (account.SelectedItem is MailAccount mailbox)
                {
                    // Read before any removal so the else branch can tell whether this account's
                    // default was this signature.
                    var existing = owner.settings.SignatureDefaults.FirstOrDefault(d => d.AccountId == mailbox.Id);
                    // With either box ticked, all of this account's default entries give way to
                    // one entry for this signature. With both unticked, the entry is removed only
                    // if it pointed here, so another signature's default survives.
                    if (autoNew.IsChecked == true || autoReplies.IsChecked == true)
                    {
                        owner.settings.SignatureDefaults.RemoveAll(d => d.AccountId == mailbox.Id);
                        owner.settings.SignatureDefaults.Add(new SignatureDefault(mailbox.Id, item.Id,
                            autoNew.IsChecked == true, autoReplies.IsChecked == true));
                    }
                    else if (existing?.SignatureId == item.Id) owner.settings.SignatureDefaults.RemoveAll(d => d.AccountId == mailbox.Id);
                }
                // The whole settings object goes back to the store only after every change above
                // is in place.
                owner.store.Settings = owner.settings;
                selected = item;
                Refresh(); error.Text = Localization.T("Signature saved. Ready for your next little hello."); return item;
            }
            catch (Exception ex) { ShowError(ex); return null; }
            finally { busy = false; }
        }

        internal void LinkButton(string caption, Action action)
        {
            // A failing toolbar action shows its message in the error line instead of escaping the
            // click handler.
            var button = Ui.Button(caption, () => { try { action(); } catch (Exception ex) { ShowError(ex); } });
            button.Margin = new Thickness(0, 0, 4, 4); button.Padding = new Thickness(9, 4);
            toolbar.Children.Add(button);
        }

        internal void FontChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Programmatic selections made while loading do not restyle the editor text.
            if (!loading && fonts.SelectedItem is string font) rich.Font(font);
        }
        internal void SizeChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!loading && sizes.SelectedItem is int size) rich.Size(size);
        }
        internal void ColourChanged(object? sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex -1 means no colour is chosen, which would be outside the palette.
            if (!loading && colours.SelectedIndex >= 0) rich.Colour(palette[colours.SelectedIndex]);
        }
        /// <summary>
        /// Going through Run means a paste is skipped while another operation is busy.
        /// </summary>
        internal void Paste() => _ = Run(rich.PasteClipboard);

        internal async void AddLink()
        {
            var prompt = owner.Dialog(Localization.T("Add a signature link"), 470, 200);
            var url = Ui.Input("https://example.com");
            // If Link throws, the message goes to the editor's error line and the prompt stays
            // open.
            var ok = Ui.Button(Localization.T("Insert link"), () => { try { rich.Link(url.Text ?? ""); prompt.Close(); } catch (Exception ex) { error.Text = ex.Message; } });
            prompt.Content = Ui.Column(Ui.Text(Localization.T("Where should this link go?"), 18), url, ok); ((StackPanel)prompt.Content!).Margin = new Thickness(20);
            // Modal over the editor dialog, not the main window.
            await prompt.ShowDialog(dialog);
        }

        internal void AddImage() => _ = Run(async () =>
        {
            var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localization.T("Insert a signature image"), AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif"] }]
            });
            var file = files.FirstOrDefault();
            // A cancelled picker ends the operation quietly.
            if (file == null) return;
            await using var stream = await file.OpenReadAsync();
            // The limit is 2,000,000 bytes, checked before reading; Run shows the message.
            if (stream.Length > 2_000_000) throw new InvalidDataException(Localization.T("Choose an image under 2 MB."));
            // The whole image is buffered so the editor receives one byte array.
            using var buffer = new MemoryStream(); await stream.CopyToAsync(buffer);
            rich.InsertImage(buffer.ToArray());
        });

        internal void RemoveImage() { rich.RemoveImage(); imageTools.IsVisible = false; }
        internal void ResizeImage(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // The decimal spinner value becomes a double; an empty spinner is ignored.
            if (!loading && width.Value is { } value) rich.ResizeImage((double)value);
        }
        internal void ImageWasSelected(double value)
        {
            // loading stops setting the spinner from echoing back into ResizeImage, and the tools
            // show only in rich mode.
            loading = true;
            try { width.Value = (decimal)value; imageTools.IsVisible = mode.SelectedIndex == 0; }
            finally { loading = false; }
        }
        internal void RichError(string message) => error.Text = message;

        internal void New() => Select(null);
        // The currently selected signature being deleted is no longer relevant.
        // Clearing the selected signature.
        internal void Delete()
        {
            // Does nothing with no selection or during a save, and asks no confirmation.
            if (selected == null || busy) return;
            var id = selected.Id;
            owner.settings.Signatures.RemoveAll(s => s.Id == id);
            // Account defaults that pointed at the deleted signature go with it.
            owner.settings.SignatureDefaults.RemoveAll(s => s.SignatureId == id);
            // Clearing the selection first keeps Refresh from trying to reselect the removed item.
            owner.store.Settings = owner.settings; Select(null); Refresh();
        }

        internal void Choose(object? sender, SelectionChangedEventArgs e)
        {
            if (busy) return;
            // The disabled placeholder has no Tag and is ignored; picking the already-open
            // signature keeps unsaved edits.
            if (list.SelectedItem is ListBoxItem item && item.Tag is EmailSignature editing && editing.Id != selected?.Id) Select(editing);
        }
        /// <summary>
        /// Changing the account only re-reads the default checkboxes.
        /// </summary>
        internal void Changed(object? sender, SelectionChangedEventArgs e) => Defaults();
        internal void TextChanged(object? sender, TextChangedEventArgs e) => Changed();

        // Switching modes converts the current draft in place. Save only persists
        // the selected mode, so text mode cannot retain HTML from an earlier mode.
        internal async void ModeChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Ignores index changes made by code, such as Select, Import or the revert below.
            if (loading) return;
            var next = mode.SelectedIndex;
            var previous = previousMode;
            await Run(async () =>
            {
                loading = true;
                try
                {
                    // Convert the already-open editor.
                    if (previous == 0)
                        text.Text = next == 2 ? rich.PlainText : rich.Html;
                    else if (next == 0)
                    {
                        if (previous == 1) await rich.ImportHtml(text.Text ?? "");
                        else rich.LoadText(text.Text ?? "");
                    }
                    else if (previous == 1 && next == 2)
                    {
                        await rich.ImportHtml(text.Text ?? "");
                        text.Text = rich.PlainText;
                    }
                    else if (previous == 2 && next == 1)
                    {
                        rich.LoadText(text.Text ?? "");
                        text.Text = rich.Html;
                    }
                    // The conversions above are: rich to source gives rich.Html, rich to text
                    // gives PlainText, source to rich imports, text to rich loads text, source to
                    // text imports and then flattens, text to source loads and then reads Html.
                    // previousMode then advances, and the layout and preview follow.
                    previousMode = next; Mode(); RefreshPreview();
                }
                catch
                {
                    // The combo is reverted while loading is still set, so it does not re-enter;
                    // rethrowing lets Run show the message.
                    mode.SelectedIndex = previous; Mode();
                    throw;
                }
                finally { loading = false; }
            });
        }

        internal void Import() => _ = Run(async () =>
        {
            var path = await Ui.File(dialog, false, Localization.T("Import HTML signature"), "html");
            if (path == null) return;
            // The limit is 4,000,000 bytes, checked from the file size before the text is read.
            if (new FileInfo(path).Length > 4_000_000) throw new InvalidDataException(Localization.T("Choose a signature file under 4 MB."));
            // The file's folder is passed along with the markup.
            await rich.ImportHtml(await File.ReadAllTextAsync(path), Path.GetDirectoryName(path));
            loading = true;
            // Forces rich mode under loading so ModeChanged does not convert the imported draft a
            // second time.
            try { mode.SelectedIndex = previousMode = 0; Mode(); }
            finally { loading = false; }
            // A blank name takes the file name: "work-sig.html" gives "work-sig".
            if (string.IsNullOrWhiteSpace(name.Text)) name.Text = Path.GetFileNameWithoutExtension(path);
            RefreshPreview();
        });

        internal void Cancel() => dialog.Close();
        internal async void SaveClicked() => await Save();
        internal async void UseClicked()
        {
            var item = await Save();
            // Inserts only after a successful save and while the dialog is still open.
            if (item != null && !closed) { insert(item); dialog.Close(); }
        }

        internal void Disposed(object? sender, EventArgs e)
        {
            // Set first so async continuations that finish later skip UI writes through the closed
            // checks.
            closed = true;
            debounce.Stop();
            // Detach the preview before releasing it.
            preview.Child = null;
            previewView?.Dispose();
            // The rich editor is detached from its border before it is disposed.
            editorBorder.Child = null;
            rich.Dispose();
        }
    }

    private sealed class StationeryImportFlow
    {
        public string path;
        public MainWindow root;
        public StationeryDelivery delivery;
        public StationeryPack pack;
        public Window dialog;
        public CheckBox replace;
        public TextBlock problem;

        internal StationeryDelivery Reload() => StationeryPacks.ReadDelivery(path);

        /// <summary>
        /// Allowed with subscription features, or when the paper receipts hold this delivery's
        /// hash; null receipts count as no right.
        /// </summary>
        internal bool HasRightToImport() => root.HasSubscriptionFeatures ||
            (root.PaperReceipts?.HasPackage(delivery.Hash) ?? false);

        internal bool IsFromThisPack(StationeryTemplate design) => design.PackId == pack.Id;

        internal void Cancel() => dialog.Close(false);

        internal void Import()
        {
            if (!HasRightToImport())
            {
                root.OfferCreativeUpgrade("Stationery");
                return;
            }
            try
            {
                // The delivery is recorded before the merge, so a later failure still leaves it
                // recorded.
                root.PaperReceipts?.RecordVerifiedDelivery(delivery);
                var previous = root.settings.CustomStationery;
                // The replace box picks between merge and replacement inside
                // StationeryPacks.Merge.
                var merged = StationeryPacks.Merge(previous, pack, replace.IsChecked == true);
                root.settings.CustomStationery = merged;
                // If the store rejects the settings, the previous stationery is restored in memory
                // and the error reaches the problem line.
                try { root.store.Settings = root.settings; }
                catch { root.settings.CustomStationery = previous; throw; }
                // Closes with true, while Cancel closes with false, so the caller can tell an
                // import from a cancel.
                root.RefreshStationeryShelves(); dialog.Close(true);
            }
            catch (Exception ex) { problem.Text = ex.Message; }
        }
    }
}
