/*
 * Nested helpers inside MainWindow export a company stationery pack, back QA checks, and hold the
 * state of the stationery design editor. The editor keeps an HTML source box and a rich editor in
 * step through a mode combo. A `loading` flag silences change handlers while the code itself sets
 * controls. Edits are compared against a JSON snapshot taken at load to set `dirty`, and they
 * restart a debounce timer whose tick rebuilds the preview off the UI thread. Long actions are
 * created once, cached in delegate fields and handed to RunBusy.
 */
using System.Net;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class ExportStationeryHandler
    {
        /// <summary>
        /// These fields are assigned by whoever creates the handler; `default!` means they must be
        /// set before ExportCompanyStationery runs.
        /// </summary>
        public MainWindow Owner = default!;
        public Window dialog = default!;
        public TextBox title = default!;
        public TextBox publisher = default!;
        public TextBox version = default!;
        public TextBlock problem = default!;
        /// <summary>
        /// Each template is paired with its checkbox, and only templates whose box is checked go
        /// into the pack.
        /// </summary>
        public List<(StationeryTemplate, CheckBox)> rows = default!;

        /// <summary>
        /// Export flow: check the creative allowance, build and validate the pack, pick a path,
        /// check the allowance again, then write on a worker thread. Any exception is shown in
        /// `problem` and leaves the dialog open.
        /// </summary>
        internal async void ExportCompanyStationery()
        {
            if (!Owner.AllowCreative(null)) return;

            try
            {
                var name = (publisher.Text ?? "").Trim();
                // The pack id is the SHA-256 of the trimmed, lowercased publisher, a newline and
                // the trimmed, lowercased title, as lowercase hex cut to 20 chars. "Acme" with
                // "Letters" and "ACME" with " letters " give the same id. The newline keeps
                // "ab"+"c" apart from "a"+"bc".
                var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding
                    .UTF8.GetBytes(name.ToLowerInvariant() + "\n" + (title.Text ?? "").Trim().ToLowerInvariant())))
                    .ToLowerInvariant()[..20];
                // Each exported template gets an id hashed from its old id in the same way, so
                // exporting the same template again yields the same id. Its pack fields are
                // emptied so the copy carries no earlier pack membership.
                var items = rows.Where(r => r.Item2.IsChecked == true).Select(r => r.Item1 with
                {
                    Id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8
                        .GetBytes(r.Item1.Id))).ToLowerInvariant()[..20],
                    PackId = "",
                    PackVersion = "",
                    PackPublisher = ""
                }).ToList();
                // Anything thrown while building or validating the pack is caught below and shown
                // to the user.
                var pack = StationeryPacks.Validate(new StationeryPack("TORTERIX.StationeryPack", 1,
                    "company-" + id, (title.Text ?? "").Trim(), name, (version.Text ?? "").Trim(),
                    "Reusable company stationery with embedded artwork.", items));
                // In QA runs with a picker hook set, the hook supplies the path instead of the
                // file dialog.
                var path = Program.IsQa && (Owner.QaStationeryPicker is not null)
                    ? await Owner.QaStationeryPicker()
                    : await Ui.File(dialog, true, Localization.T("Export company stationery pack"),
                        "torterixstationery");
                // A null path means the picker was cancelled. The allowance is checked again
                // because the await lets other UI work run while the picker is open.
                if (path is null || !Owner.AllowCreative(null)) return;
                // TryWrite receives IsSubscribed as a callback. A false result offers the upgrade
                // and keeps the dialog open.
                if (!await Task.Run(() => StationeryPacks.TryWrite(path, pack, IsSubscribed)))
                {
                    Owner.OfferCreativeUpgrade("Stationery");
                    return;
                }
                dialog.Close();
            }
            catch (Exception ex)
            {
                problem.Text = ex.Message;
            }
        }

        /// <summary>
        /// Gives TryWrite a way to ask for the owner's subscription state.
        /// </summary>
        internal bool IsSubscribed()
        {
            return Owner.HasSubscriptionFeatures;
        }
    }

    /// <summary>
    /// Check throws with the check's name on the first false value, so `checks` holds, in order,
    /// only the names that passed.
    /// </summary>
    private sealed class QaRun
    {
        public List<string> checks = default!;
        public MainWindow Owner = default!;

        internal void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            checks.Add(name);
        }

        internal bool HasTwoRows()
        {
            return Owner.rows.Count == 2;
        }

        internal bool HasOneRow()
        {
            return Owner.rows.Count == 1;
        }
    }

    /// <summary>
    /// Predicates tie a specific account and draft to the owner's live rows and account picker for
    /// QA assertions.
    /// </summary>
    private sealed class WorkMailboxDraftChecks
    {
        public MailAccount work = default!;
        public Draft white = default!;
        public QaRun Checks = default!;

        internal bool IsSingleRowForAccount()
        {
            // True only when there is exactly one row and it belongs to the work account.
            return Checks.Owner.rows.Count == 1 && Checks.Owner.rows[0].AccountId == work.Id;
        }

        internal bool IsAccountSelected()
        {
            // False when nothing is selected or the selection is not a MailAccount.
            return Checks.Owner.accountPicker.SelectedItem is MailAccount a && a.Id == work.Id;
        }

        internal bool IsSameDraft(Draft d)
        {
            return d.Id == white.Id;
        }

        internal bool IsRowForAccount(MailRow r)
        {
            return r.AccountId == work.Id;
        }
    }

    private sealed partial class DesignEditor
    {
        /// <summary>
        /// Mode index 0 is HTML source and index 1 is the rich editor; every mode test below relies
        /// on this.
        /// </summary>
        public ComboBox mode = default!;
        public SignatureRichEditor rich = default!;
        public StationerySource sourcePictures = default!;
        public TextBox source = default!;
        public StationeryTemplate? selected;
        public TextBox name = default!;
        public ComboBox font = default!;
        public NumericUpDown size = default!;
        public TextBox InkBox = default!;
        /// <summary>
        /// While true, change handlers and MarkDirtyIfChanged ignore control changes made by the
        /// code itself.
        /// </summary>
        public bool loading;
        public bool closed;
        public bool dirty;
        /// <summary>
        /// Snapshot of the editor as last loaded; `dirty` is true when the current snapshot differs
        /// from it.
        /// </summary>
        public string baseline = "";
        public DispatcherTimer debounce = default!;
        public int previewRevision;
        /// <summary>
        /// Cancelling this token stops background preview, import and image copying.
        /// </summary>
        public CancellationTokenSource lifetime = default!;
        public Border preview = default!;
        public NativeHtmlView? previewView;
        public TextBlock statusText = default!;
        public bool busy;
        public MainWindow Owner = default!;
        public Window dialog = default!;
        public ListBox list = default!;
        /// <summary>
        /// Restored when a mode switch fails, so the combo shows the mode actually in use.
        /// </summary>
        public int previousMode;
        public WrapPanel toolbar = default!;
        public Border richBorder = default!;
        public WrapPanel imageTools = default!;
        public NumericUpDown imageWidth = default!;
        public Action<StationeryTemplate> use = default!;
        public bool allowClose;
        public string? selectedId;
        /// <summary>
        /// Each delegate is filled by `??=` on first use, so RunBusy receives the same instance on
        /// every call.
        /// </summary>
        public Func<Task>? InsertImageAction;
        public Func<Task>? ImportAction;
        public Func<Task>? InstallPackAction;
        public Func<Task>? ExportHtmlAction;
        public Func<Task>? DeleteAction;

        internal string GetSourceHtml()
        {
            // Source text is kept in the compact form from sourcePictures.Compact and is expanded
            // back before use; rich mode's HTML is used as it is.
            return mode.SelectedIndex == 1 ? rich.Html : sourcePictures.Expand(source.Text ?? "");
        }

        internal StationeryTemplate BuildTemplate()
        {
            // An edited template keeps its id and pack metadata; a new design gets a 32-char hex
            // Guid and empty pack fields.
            var id = selected?.Id ?? Guid.NewGuid().ToString("N");
            // Font index 1 maps to serif, 2 to mono and anything else to sans. A null size becomes
            // 16, and the int cast truncates, so 14.9 becomes 14.
            return new StationeryTemplate(id, (name.Text ?? "").Trim(), GetSourceHtml(),
                font.SelectedIndex == 1 ? "serif" : font.SelectedIndex == 2 ? "mono" : "sans",
                (int)(size.Value ?? 16), InkBox.Text ?? "#294D3E")
            {
                PackId = selected?.PackId ?? "",
                PackVersion = selected?.PackVersion ?? "",
                PackPublisher = selected?.PackPublisher ?? ""
            };
        }

        internal string Snapshot()
        {
            // Uses the raw, unexpanded source text and the font index, so any visible edit changes
            // the JSON string.
            return Json.Write(new { name = name.Text, content = mode.SelectedIndex == 1 ? rich.Html : source.Text, font = font.SelectedIndex, size = size.Value, ink = InkBox.Text });
        }

        internal void MarkDirtyIfChanged()
        {
            // Changes made during loading or after close are not counted as edits.
            if (loading || closed) return;
            dirty = Snapshot() != baseline;
            // Stop then Start restarts the wait, so a burst of keystrokes produces one preview
            // once typing pauses.
            debounce.Stop();
            debounce.Start();
        }

        internal async void RefreshPreview()
        {
            if (closed) return;
            using var timing = DiagnosticLog.Measure("stationery.preview");
            // Each call takes a fresh revision. A result or error from an older call is dropped by
            // the checks below, so a slow render never replaces a newer one.
            var revision = ++previewRevision;
            try
            {
                // A blank name is replaced only in the preview copy.
                var item = BuildTemplate() with { Name = string.IsNullOrWhiteSpace(name.Text) ? "Untitled design" : name.Text.Trim() };
                var font = item.Font == "serif" ? "Georgia,serif" : item.Font == "mono" ? "Consolas,monospace" : "Arial,sans-serif";
                var sample = $"<div style=\"font-family:{font};font-size:{item.FontSize}px;color:{item.Ink};line-height:1.6\"><p>Hello there,</p><p>Your own words will appear here. The design stays around them, ready for your next message.</p><p>Warm wishes,</p></div>";
                // The preview is built on a worker thread. Cancellation through `lifetime` ends up
                // in the empty catch below.
                var message = await Task.Run(() => StationeryTemplates.Preview(item, sample), lifetime.Token);
                if (closed || revision != previewRevision) return;
                // The old view is detached before it is disposed, then replaced inside a scroll
                // viewer capped at 300 px.
                preview.Child = null;
                previewView?.Dispose();
                previewView = new NativeHtmlView(message) { Padding = new Thickness(0) };
                preview.Child = new ScrollViewer { Content = previewView, MaxHeight = 300 };
                statusText.Text = "";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (closed || revision != previewRevision) return;
                statusText.Text = ex.Message;
                preview.Child = null;
                previewView?.Dispose();
                previewView = null;
            }
        }

        internal void OnDebounceTick(object? sender, EventArgs e)
        {
            debounce.Stop();
            // A tick that lands while busy is dropped, and the timer is already stopped, so it is
            // not retried here.
            if (!busy) RefreshPreview();
        }

        internal async Task<bool> ConfirmDiscard()
        {
            // No prompt is shown when nothing changed; otherwise the dialog's answer decides.
            return !dirty || await ConfirmDiscardDialog("Unsaved design", "Discard the changes to this design? Your saved designs will stay unchanged.", "Discard changes");
        }

        internal void RefreshTemplateList()
        {
            // `loading` stays true while items and selection are replaced, so handlers that check
            // it ignore these changes.
            loading = true;
            try
            {
                var items = new List<ListBoxItem>();
                // Sorted by name with current-culture, case-insensitive comparison.
                foreach (var item in Owner.settings.CustomStationery.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    var body = Ui.Column(Ui.Text(item.Name, 14), Ui.Text(Localization.T("Your reusable HTML design"), 10, Ui.Muted));
                    body.Spacing = 4;
                    items.Add(new ListBoxItem { Tag = item, Content = body, Padding = new Thickness(12) });
                }
                // With no designs, a disabled hint row is shown instead of an empty list.
                if (items.Count == 0) items.Add(new ListBoxItem { IsEnabled = false, Content = Ui.Text(Localization.T("Your designs will live here.\nChoose a starter below."), 12, Ui.Muted), Padding = new Thickness(12) });
                list.ItemsSource = items;
                // Reselects the current template by id. When `selected` is null, the hint row's
                // null tag also compares equal, since both sides are null.
                list.SelectedItem = items.FirstOrDefault(r => (r.Tag as StationeryTemplate)?.Id == selected?.Id);
            }
            finally
            {
                loading = false;
            }
        }

        internal void LoadTemplate(StationeryTemplate? item, string? starter = null)
        {
            using (DiagnosticLog.Measure("stationery.source.load"))
            {
                loading = true;
                try
                {
                    selected = item;
                    name.Text = item?.Name ?? "";
                    sourcePictures.Clear();
                    // HTML comes from the item, then the starter, then the built-in table whose
                    // middle cell holds {{message}}. Pictures are cleared first so compacting
                    // starts from an empty picture set.
                    source.Text = sourcePictures.Compact(item?.Html ?? starter ?? "<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{{message}}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>");
                    // Loading always opens in source mode and hides the rich editor, its toolbar
                    // and the image tools.
                    mode.SelectedIndex = previousMode = 0;
                    source.IsVisible = true;
                    richBorder.IsVisible = imageTools.IsVisible = toolbar.IsVisible = false;
                    font.SelectedIndex = item?.Font == "serif" ? 1 : item?.Font == "mono" ? 2 : 0;
                    size.Value = item?.FontSize ?? 16;
                    InkBox.Text = item?.Ink ?? "#294D3E";
                }
                finally
                {
                    loading = false;
                }
                // The baseline is taken after all fields are set, so the just-loaded state counts
                // as unchanged.
                baseline = Snapshot();
                dirty = false;
                RefreshTemplateList();
                RefreshPreview();
            }
        }

        internal void InsertAtCaret(string value)
        {
            // The selection may run backwards, so its ends are ordered. For "abcd" with selection
            // 3 to 1, the result is "a"+value+"d" with the caret at 1+value.Length; with no
            // selection the value goes in at the caret.
            var start = Math.Min(source.SelectionStart, source.SelectionEnd);
            var end = Math.Max(source.SelectionStart, source.SelectionEnd);
            var text = source.Text ?? "";
            source.Text = text[..start] + value + text[end..];
            source.CaretIndex = start + value.Length;
            source.Focus();
        }

        internal void AddToolbarButton(string label, Action click)
        {
            // An exception from a toolbar action is shown in the status line instead of escaping
            // the click handler.
            var button = Ui.Button(Localization.T(label), () => { try { click(); } catch (Exception ex) { statusText.Text = ex.Message; } });
            button.Padding = new Thickness(8, 4);
            button.Margin = new Thickness(0, 0, 4, 4);
            toolbar.Children.Add(button);
        }

        internal void PasteFromClipboard()
        {
            RunBusy(rich.PasteClipboard);
        }

        internal void ShowImageTools(double value)
        {
            // Setting the width under `loading` stops OnImageWidthChanged from resizing the image
            // back.
            loading = true;
            try
            {
                imageWidth.Value = (decimal)value;
                imageTools.IsVisible = true;
            }
            finally
            {
                loading = false;
            }
        }

        internal void OnImageWidthChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // Only user changes to the width box resize the selected image.
            if (!loading && imageWidth.Value is { } value) rich.ResizeImage((double)value);
        }

        internal void SetStatus(string message)
        {
            statusText.Text = message;
        }

        internal void InsertPlaceholder()
        {
            // Rich mode inserts the placeholder as text on its own line; source mode wraps it in a
            // padded div at the caret.
            if (mode.SelectedIndex == 1) rich.InsertText("\n{{message}}\n");
            else InsertAtCaret("<div style=\"padding:24px\">{{message}}</div>");
        }

        internal void InsertImage()
        {
            RunBusy(InsertImageAction ??= PickAndInsertImage);
        }

        internal async Task PickAndInsertImage()
        {
            var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localization.T("Insert an image"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif"] }]
            });
            var file = files.FirstOrDefault();
            if (file is null) return;
            await using var stream = await file.OpenReadAsync();
            // Streams over 2,000,000 bytes are refused before any bytes are read.
            if (stream.Length > 2_000_000)
                throw new InvalidDataException(Localization.T("Choose an image under 2 MB."));
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, lifetime.Token);
            var bytes = buffer.ToArray();
            SignatureRichDocument.Image(bytes);
            if (mode.SelectedIndex == 1)
            {
                rich.InsertImage(bytes);
                return;
            }
            // The MIME type comes from the first three bytes: "GIF" maps to gif, the listed
            // sequence to jpeg, and anything else is labelled png. The tag gets width 180 and an
            // HTML-encoded file name as alt text.
            var type = bytes.AsSpan(0, 3).SequenceEqual("GIF"u8) ? "image/gif"
                : bytes.AsSpan(0, 3).SequenceEqual(new byte[] { 255, 216, 255 }) ? "image/jpeg" : "image/png";
            InsertAtCaret("<img src=\"data:" + type + ";base64," + Convert.ToBase64String(bytes) + "\" width=\"180\" alt=\"" + WebUtility.HtmlEncode(file.Name) + "\" style=\"max-width:100%;height:auto\">");
        }

        internal void ImportHtml()
        {
            RunBusy(ImportAction ??= ImportHtmlAsync);
        }

        internal async Task ImportHtmlAsync()
        {
            // Declining to discard unsaved changes leaves the editor untouched.
            if (!await ConfirmDiscard()) return;
            string? path;
            if (Program.IsQa && Owner.QaStationeryPicker != null)
                path = await Owner.QaStationeryPicker();
            else
                path = await Ui.File(dialog, false, Localization.T("Import stationery"), "html");
            if (path == null)
            {
                statusText.Text = Localization.T("Import cancelled. Your design is unchanged.");
                return;
            }
            // The limit is 16 MiB, which is 16,777,216 bytes.
            if (new FileInfo(path).Length > 16L * 1024 * 1024)
                throw new InvalidDataException(Localization.T("Choose stationery HTML under 16 MB."));
            statusText.Text = Localization.T("Importing stationery and embedding pictures…");
            // Reading, picture embedding and parsing run on a worker thread, relative to the
            // file's folder, and can be cancelled through `lifetime`.
            var item = await Task.Run(async () =>
            {
                var id = Guid.NewGuid().ToString("N");
                var fallbackName = Path.GetFileNameWithoutExtension(path);
                var imported = await StationeryImport.Embed(await File.ReadAllTextAsync(path, lifetime.Token), Owner.profile, Path.GetDirectoryName(path)!, lifetime.Token);
                return StationeryTemplates.Import(id, fallbackName, imported);
            }, lifetime.Token);
            // LoadTemplate resets to a new design and takes a clean baseline. The fields set next
            // differ from it, so MarkDirtyIfChanged marks the import as unsaved.
            LoadTemplate(null, item.Html);
            name.Text = item.Name;
            font.SelectedIndex = item.Font == "serif" ? 1 : item.Font == "mono" ? 2 : 0;
            size.Value = item.FontSize;
            InkBox.Text = item.Ink;
            MarkDirtyIfChanged();
            statusText.Text = Localization.T("HTML imported. Review the preview, then Save design or Save & use.");
        }

        internal void InstallPack()
        {
            RunBusy(InstallPackAction ??= InstallPackAsync);
        }

        internal void ExportHtml()
        {
            RunBusy(ExportHtmlAction ??= ExportHtmlAsync);
        }

        internal void OnModeChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Reverting SelectedIndex in the catch fires this handler again; `loading` makes that
            // second call return at once.
            if (loading) return;
            try
            {
                loading = true;
                if (mode.SelectedIndex == 1)
                {
                    // Designs carrying background artwork markers are refused in rich mode, and
                    // the combo is reset to the previous mode.
                    if ((source.Text ?? "").Contains("torterix-bg-"))
                        throw new InvalidDataException(Localization.T("This design uses background artwork. Keep HTML source mode to preserve its layout; writing style controls remain available below."));
                    rich.LoadHtml(sourcePictures.Expand(source.Text ?? ""));
                    source.IsVisible = false;
                    toolbar.IsVisible = richBorder.IsVisible = true;
                }
                else
                {
                    // Switching back compacts the rich editor's HTML into the source box.
                    source.Text = sourcePictures.Compact(rich.Html);
                    source.IsVisible = true;
                    toolbar.IsVisible = richBorder.IsVisible = imageTools.IsVisible = false;
                }
                previousMode = mode.SelectedIndex;
            }
            catch (Exception ex)
            {
                mode.SelectedIndex = previousMode;
                statusText.Text = ex.Message;
            }
            finally
            {
                loading = false;
            }
            // Runs outside `loading` so the switch is compared against the baseline; Snapshot
            // reads content from whichever mode is now active.
            MarkDirtyIfChanged();
        }
    }
}
