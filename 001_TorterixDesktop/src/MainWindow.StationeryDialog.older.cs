/*
 * Builds and runs a modal stationery editor inside the main window, and adds helpers for emptying
 * trash and junk folders. Picking a saved design or a starter calls StartNew, which fills the
 * name, HTML source, visual editor and writing-style controls. Edits mark the design dirty and
 * refresh the live preview either at once or after a 400 ms pause. SyncVisualToSource copies
 * visual-editor HTML back into the source text before a preview or save, and saving checks the
 * HTML, stores it through Stationery.Save and EditorPersistence, then reloads the list. Local
 * flags shared by every handler (loading, busy, closed, dirty, allowClose) stop handlers from
 * reacting to the dialog's own changes and control when it may close.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http.Json;
using MimeKit;
using MailKit; using MailKit.Net.Imap; using MailKit.Net.Pop3; using MailKit.Net.Smtp; using MailKit.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using MailFolder = Torterix.Core.MailFolder;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the dialog and returns once it has closed. A null owner means this window owns it. A
    /// non-null use callback adds "Save &amp; use" and receives each saved template. selectedId
    /// chooses the design shown first.
    /// </summary>
    internal async Task StationeryDialog(Window? owner = null, Action<StationeryTemplate>? use = null, string? selectedId = null)
    {
        // pad also serves as the font-size spinner's starting value of 16. defaultImage is the
        // starting width of the selected-image spinner.
        const int pad = 16, defaultImage = 180;
        var dialog = Dialog(Localization.T("My stationery"), 1140, 890, false);
        dialog.MinWidth = 850; dialog.MinHeight = 650;
        FitCreativeWindow(dialog, 1140, 890);
        dialog.RequestedThemeVariant = ThemeVariant.Light;
        // The rows are a 100-pixel banner, a stretching content area and a 64-pixel footer.
        var root = new Grid { RowDefinitions = new("100,*,64"), Background = Brushes.White };
        var banner = new Grid { ColumnDefinitions = new("64,*,Auto"), Margin = new(24, 18) };
        banner.Children.Add(new Border { Child = Ui.Icon("edit", 28, Ui.Blue), Background = Ui.Pale, CornerRadius = new(14), Width = 48, Height = 48 });
        var copy = Ui.Column(Ui.Text(Localization.T("Your paper. Your personality."), 25), Ui.Text(Localization.T("Company letterheads, personal notes and designs worth keeping."), 12, Ui.Muted));
        copy.Spacing = 5; Grid.SetColumn(copy, 1); banner.Children.Add(copy);
        var badge = Ui.Text(Localization.T("MY STATIONERY"), 10, Ui.Blue); Grid.SetColumn(badge, 2); banner.Children.Add(badge);
        root.Children.Add(Ui.LineBorder(banner));
        var list = new ListBox { Name = "MyStationeryList", Background = Brushes.Transparent, BorderThickness = new(0) };
        var name = Ui.Input(Localization.T("Design name")); name.Name = "StationeryName";
        var source = Ui.Input(Localization.T("Paste your HTML here")); source.Name = "StationeryHtml";
        source.AcceptsReturn = true; source.AcceptsTab = true; source.FontFamily = new("Consolas");
        source.TextWrapping = TextWrapping.Wrap; source.Height = 240;
        source.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        var rich = new SignatureRichEditor(profile) { Height = 240 };
        var richBorder = new Border { Child = rich, BorderBrush = Ui.Line, BorderThickness = new(1), CornerRadius = new(6), IsVisible = false };
        var mode = new ComboBox { Name = "StationeryMode", ItemsSource = new[] { Localization.T("HTML source"), Localization.T("Visual editor") }, SelectedIndex = 0, Width = 155 };
        var font = new ComboBox { Name = "StationeryFont", ItemsSource = new[] { Localization.T("Modern"), Localization.T("Classic"), Localization.T("Typewriter") }, SelectedIndex = 0, Width = 130 };
        var size = new NumericUpDown { Name = "StationeryFontSize", Minimum = 10, Maximum = 32, Value = pad, Width = 120, FormatString = "0" };
        var ink = Ui.Input("#294D3E", "#294D3E"); ink.Name = "StationeryInk"; ink.Width = 110;
        var preview = new Border { Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new(1), CornerRadius = new(8), MinHeight = 170, MaxHeight = 310 };
        WebView? previewView = null; var status = Ui.Text("", 12, Ui.Coral); status.Name = "StationeryStatus";
        status.TextWrapping = TextWrapping.Wrap;
        var mayor = Ui.Text(Localization.T("HTML preserves your original layout. The visual editor is for simpler formatting; switching back uses its edited layout."), 11, Ui.Muted);
        mayor.TextWrapping = TextWrapping.Wrap;
        var toolbar = new WrapPanel { IsVisible = false }; var imageTools = new WrapPanel { IsVisible = false };
        var imageWidth = new NumericUpDown { Minimum = 16, Maximum = 640, Value = defaultImage, Width = 100 };
        // loading makes the selection and sync handlers return early while fields are filled from
        // code. busy blocks a second save and blocks closing. closed stops pending timer ticks.
        // dirty marks unsaved edits. allowClose lets the confirmed second Close pass through
        // Closing.
        StationeryTemplate? selected = null; bool loading = false, busy = false, closed = false, dirty = false, allowClose = false;
        // sourcePictures holds the embedded pictures for the current HTML and is passed to the
        // import, insert, preview and save calls. It is replaced with an empty set after each
        // successful save.
        int previousMode = 0, previewRevision = 0; string baseline = ""; StationerySource sourcePictures = new();
        // lifetime is cancelled in Closed so that late preview and editor callbacks do nothing.
        // The using declaration disposes it after ShowDialog returns.
        using var lifetime = new CancellationTokenSource();
        // Every text change stops and restarts this timer, so the preview renders only after 400
        // ms without typing. The tick stops the timer, which makes it fire once per pause.
        var debounce = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        debounce.Tick += async (_, _) => { debounce.Stop(); if (!closed) await RefreshStationeryPreview(); };
        void AddAction(string text, Action run) { var button = Ui.Button(Localization.T(text), run); button.Width = 56; button.Padding = new(4, 5); toolbar.Children.Add(button); }
        AddAction("B", rich.Bold); AddAction("I", rich.Italic); AddAction("U", rich.Underline);
        // Reads plain text from the clipboard and hands it to the visual editor as HTML. When
        // there is no top-level or no clipboard, nothing happens.
        AddAction("Paste", async () =>
        {
            var clipboard = TopLevel.GetTopLevel(dialog)?.Clipboard;
            if (clipboard is null) return;
            if (await clipboard.GetTextAsync() is string text) rich.UseTextAsHtml(text);
        });
        AddAction("Undo", rich.Undo); AddAction("Redo", rich.Redo);
        // Selecting an image shows the image tools and seeds the spinner with that image's width.
        // Changing the spinner then writes the width back to the image.
        rich.ImageSelected += width => { imageTools.IsVisible = true; imageWidth.Value = (decimal)width; };
        imageWidth.ValueChanged += (_, _) => { if (imageWidth.Value is { } image) rich.SelectedImageWidth = (double)image; };
        imageTools.Children.Add(Ui.Text(Localization.T("Selected image width"), 11, Ui.Muted));
        imageTools.Children.Add(imageWidth); imageTools.Children.Add(Ui.Button(Localization.T("Remove image"), rich.RemoveImage));
        // ResetEditorHistory runs after SetHtml so the baseline is the editor's own rendering of
        // the markup and dirty starts false. Setting loading makes SyncVisualToSource and the mode
        // handler ignore the load.
        void LoadRich(string markup) { loading = true; rich.SetHtml(markup); ResetEditorHistory(rich.CurrentHtml()); loading = false; }
        void ResetEditorHistory(string? value) { baseline = value ?? ""; dirty = false; }
        // In visual mode (index 1) the visual HTML is first synced into source.Text, so the
        // preview always renders the source text. previewView and sourcePictures are passed by ref
        // so RefreshPreview can create the web view and update the picture set. Status messages go
        // to the status line.
        Task RefreshStationeryPreview()
        {
            if (lifetime.IsCancellationRequested) return Task.CompletedTask;
            if (mode.SelectedIndex != 1) return RefreshPreview(preview, source.Text ?? "", font.SelectedIndex, (int?)size.Value, ink.Text, ref previewView, s => status.Text = s, ref sourcePictures);
            SyncVisualToSource();
            return RefreshPreview(preview, source.Text ?? "", font.SelectedIndex, (int?)size.Value, ink.Text, ref previewView, s => status.Text = s, ref sourcePictures);
        }
        // An editor change marks the design dirty, shows the toolbars only in visual mode and
        // clears the status line. A reported problem shows its message and hides the image tools.
        rich.Changed += () => { if (lifetime.IsCancellationRequested) return; dirty = true; toolbar.IsVisible = imageTools.IsVisible = mode.SelectedIndex == 1; status.Text = ""; }; rich.Problem += message => { if (lifetime.IsCancellationRequested) return; status.Text = message; imageTools.IsVisible = false; };
        var sourceTools = new WrapPanel();
        sourceTools.Children.Add(mode);
        // Each tool reads mode.SelectedIndex when it is clicked, so it works on whichever editor
        // is active. Install pack reloads the list afterwards. Export pack uses the saved design
        // that is currently selected.
        sourceTools.Children.Add(Ui.Button(Localization.T("Writing area"), () => InsertStationeryWritingArea(source, rich, mode.SelectedIndex == 1), false));
        sourceTools.Children.Add(Ui.Button(Localization.T("Insert image…"), () => InsertStationeryImage(dialog, source, rich, mode.SelectedIndex == 1, sourcePictures), false));
        sourceTools.Children.Add(Ui.Button(Localization.T("Import HTML…"), () => ImportStationeryHtml(dialog, name, source, rich, mode, sourcePictures), false));
        sourceTools.Children.Add(Ui.Button(Localization.T("Install pack…"), () => InstallStationeryPack(dialog, () => Reload()), false));
        sourceTools.Children.Add(Ui.Button(Localization.T("Export pack…"), () => ExportStationeryPack(dialog, selected), false));
        sourceTools.Children.Add(Ui.Button(Localization.T("Export HTML…"), () => ExportStationeryHtml(dialog, name.Text ?? "", source.Text ?? ""), false));
        // Returns false only when the visual HTML was rejected and the dialog fell back to HTML
        // mode. It returns true without copying while loading, in HTML mode, or when the editor
        // has no last valid HTML. It also returns true when nothing changed. For example, with
        // dirty true and visual HTML that HtmlSafety accepts, source.Text is replaced and true is
        // returned.
        bool SyncVisualToSource()
        {
            if (loading || mode.SelectedIndex != 1 || rich.LastValidHtml is not { } preserved) return true;
            if (!dirty && preserved == (source.Text ?? "")) return true;
            var visual = rich.CurrentHtml();
            if (HtmlSafety.Problem(visual) is null) { source.Text = visual; return true; }
            if (EmailPreview.UrlSafetyProblem(visual) is null) { source.Text = visual; return true; }
            // Both checks failed. The editor is rebuilt from the last valid HTML, and HTML mode is
            // forced so the source text shown is the one being saved.
            LoadRich(HtmlSafety.VisualEditableHtml(preserved));
            mode.SelectedIndex = 0; status.Text = HtmlSafety.Problem(visual) is null
                ? Localization.T("The visual editor returned to HTML mode because this version could not be shown safely.")
                : Localization.T("This version has links, images, scripts or CSS that cannot safely be converted to visual editing.");
            return false;
        }
        // Switching to HTML copies the visual edits back into the source. Switching to visual
        // loads the source into the editor only when the two differ, which avoids resetting the
        // editor's history for nothing. The preview refreshes either way.
        mode.SelectionChanged += async (_, _) =>
        {
            if (loading) return;
            toolbar.IsVisible = imageTools.IsVisible = mode.SelectedIndex == 1;
            if (mode.SelectedIndex == 0) SyncVisualToSource();
            else if (rich.CurrentHtml() != (source.Text ?? "")) LoadRich(source.Text ?? "");
            await RefreshStationeryPreview();
        };
        name.TextChanged += (_, _) => dirty = true;
        // While in visual mode no timer restart happens here. In HTML mode each keystroke restarts
        // the 400 ms countdown.
        source.TextChanged += (_, _) => { dirty = true; if (mode.SelectedIndex == 1) return; debounce.Stop(); debounce.Start(); };
        // Ink changes use the same debounce but do not set dirty.
        ink.TextChanged += async (_, _) => { debounce.Stop(); debounce.Start(); await System.Threading.Tasks.Task.CompletedTask; };
        font.SelectionChanged += async (_, _) => await RefreshStationeryPreview(); size.ValueChanged += async (_, _) => await RefreshStationeryPreview(); list.SelectionChanged += async (_, _) => await UseSelection();
        // changed is true for the starter, blank and duplicate buttons, which clears selected so
        // the next save creates a design instead of overwriting one. A list pick passes false and
        // keeps the selection. Font and size are clamped and the ink is normalized. The final
        // ResetEditorHistory clears the dirty flag set by the name and source TextChanged handlers
        // during the load.
        void StartNew(StationeryTemplate template, bool changed = true) {
            selected = changed ? null : selected;
            loading = true;
            name.Text = Localization.T(template.Name);
            source.Text = template.Html; rich.SetHtml(template.Html); LoadRich(template.Html); mode.SelectedIndex = 0;
            font.SelectedIndex = SignatureTemplate.ClampFontFamily(template.FontFamily); size.Value = SignatureTemplate.ClampSize(template.FontSize);
            ink.Text = SignatureTemplate.NormalizeInk(template.Ink);
            ResetEditorHistory(template.Html);
            loading = false;
        }
        // Ignores selection changes made while loading and items that are not templates, such as
        // null after the list is cleared. selected is set first because StartNew with false keeps
        // it.
        Task UseSelection()
        {
            if (loading || list.SelectedItem is not StationeryTemplate item) return Task.CompletedTask;
            selected = item;
            StartNew(item, false);
            return RefreshStationeryPreview();
        }
        var actions = new StackPanel { Spacing = 7, Margin = new(10) };
        actions.Children.Add(Ui.Text(Localization.T("START SOMETHING YOURS"), 9, Ui.Muted));
        actions.Children.Add(Ui.Button(Localization.T("Company letterhead"), () => StartNew(StationeryTemplates.Blank)));
        actions.Children.Add(Ui.Button(Localization.T("A personal note"), () => StartNew(StationeryTemplates.PersonalNote)));
        // Duplicate copies the current fields under the name plus " copy". Font index 1 maps to
        // Georgia, 2 to Courier New and anything else to Segoe UI, and the size falls back to 15.
        // Because StartNew clears selected, saving creates a new design. HTML mode is forced while
        // loading is set, so the mode handler stays quiet.
        actions.Children.Add(Ui.Button(Localization.T("Blank HTML"), () => StartNew(new("", Localization.T("Blank HTML"), "", StationeryTemplates.Ink)))); actions.Children.Add(Ui.Button(Localization.T("Duplicate design"), () => { StartNew(new("", $"{name.Text} {Localization.T("copy")}", source.Text ?? "", ink.Text ?? StationeryTemplates.Ink, font.SelectedIndex == 1 ? "Georgia" : font.SelectedIndex == 2 ? "Courier New" : "Segoe UI", (int?)size.Value ?? 15)); loading = true; mode.SelectedIndex = 0; loading = false; }));
        // Needs a selected list item, a custom design with the same Name and a confirmed prompt.
        // It removes every custom entry with that name, saves the settings and reloads the list,
        // which selects the first design.
        actions.Children.Add(Ui.Button(Localization.T("Delete design…"), async () => { if (list.SelectedItem is not StationeryTemplate { Name: var key } || StationeryTemplates.Custom(settings).FirstOrDefault(item => item.Name == key) is not { } selectedItem || await Ui.Confirm(dialog, Localization.T("Delete design"), string.Format(Localization.T("Delete {0}?"), Localization.T(selectedItem.Name))) != true) return; settings.CustomStationery.RemoveAll(item => item.Name == selectedItem.Name); settings.Save(); selected = null; Reload(); }));
        var left = new Grid { RowDefinitions = new("Auto,*,Auto"), Background = Ui.Pale }; var title = Ui.Text(Localization.T("SAVED DESIGNS"), 10, Ui.Muted); title.Margin = new(14, 16); left.Children.Add(title); Grid.SetRow(list, 1); left.Children.Add(list); Grid.SetRow(actions, 2); left.Children.Add(actions);
        var placeholder = Ui.Text(Localization.T("Put {{message}} on its own inside a div, paragraph or table cell. That is where you write. If omitted, a writing area is added below your design."), 12, Ui.Muted);
        placeholder.TextWrapping = TextWrapping.Wrap;
        var typeRow = new WrapPanel { Orientation = Orientation.Horizontal };
        typeRow.Children.Add(Ui.Text(Localization.T("WRITING STYLE"), 10, Ui.Muted));
        typeRow.Children.Add(font);
        typeRow.Children.Add(size);
        typeRow.Children.Add(ink);
        var form = Ui.Column(Ui.Text(Localization.T("DESIGN NAME"), 10, Ui.Muted), name, sourceTools, placeholder, source, toolbar, richBorder, imageTools, mayor, typeRow, Ui.Text(Localization.T("LIVE EMAIL PREVIEW"), 10, Ui.Muted), preview, status);
        form.Spacing = 9; form.Margin = new(22, 15, 22, 10);
        var content = new Grid { ColumnDefinitions = new("225,*") }; content.Children.Add(left);
        var scroll = new ScrollViewer { Content = form }; Grid.SetColumn(scroll, 1); content.Children.Add(scroll);
        Grid.SetRow(content, 1); root.Children.Add(content);
        var foot = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(24, 10) }; foot.ColumnSpacing = 12;
        var footNote = Ui.Text(Localization.T("Saved on this PC, with your pictures.\nIncluded in your encrypted backup."), 11, Ui.Muted); foot.Children.Add(footNote);
        var footActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Close goes through the Closing handler, so unsaved work still asks for confirmation.
        footActions.Children.Add(Ui.Button(Localization.T("Done"), () => { dialog.Close(); }, false));
        footActions.Children.Add(Ui.Button(Localization.T("Save design"), async () =>
        {
            // The save aborts while another save runs, or when the visual HTML had to be rejected.
            if (busy) return;
            if (!SyncVisualToSource()) return;
            // Empty or whitespace HTML gets its own message. Otherwise the first problem reported
            // by the URL, HTML-safety or injection checks is used, in that order.
            string template = source.Text ?? "", problem = string.IsNullOrWhiteSpace(template) ? Localization.T("Write HTML or use the visual editor first.") : EmailPreview.UrlSafetyProblem(template) ?? HtmlSafety.Problem(template) ?? Signatures.InjectionProblem(template, pictures: sourcePictures);
            if (problem != null) { status.Text = problem; return; }
            // When some pictures cannot be kept, the user must confirm before the save goes on.
            if (!sourcePictures.LossSafe && problem == null && await Ui.Confirm(dialog, Localization.T("Save design"), Localization.T("Some embedded pictures cannot be kept safely, and senders will receive placeholders instead of them. Keep a backup of the references."), $"{Localization.T("Save")} · {Localization.T("Save design")}", Localization.T("Cancel")) != true) return;
            // Reload can reselect the saved design, and StartNew then forces HTML mode. The
            // finally block puts back the mode that was active before saving.
            var originalMode = mode.SelectedIndex;
            busy = true;
            foot.IsEnabled = false;
            try {
                var picked = (int?)size.Value;
                if (picked is int value) size.Value = (decimal)SignatureTemplate.ClampSize(value);
                // Pictures are remembered under the design name before Stationery.Save runs.
                TemplateImages.RememberByName(name.Text, sourcePictures);
                var saved = Stationery.Save(settings, selected, name.Text ?? "", template, ink.Text ?? "", font.SelectedIndex == 1 ? "Georgia" : font.SelectedIndex == 2 ? "Courier New" : "Segoe UI", (int?)size.Value ?? SignatureTemplate.DefaultSize, sourcePictures);
                // The settings instance this save produces is assigned back to this.settings on
                // the UI thread before the done callback runs.
                await EditorPersistence.SaveAfterEditAsync(settings, profile, TemplateImages.Clear, (settings, done) => Dispatcher.UIThread.InvokeAsync(() => { this.settings = settings; done(); }), true, TemplateImages.Persist);
                // After the save, the baseline becomes the saved source and a fresh picture set is
                // started. The list reloads with the saved design selected, and use receives it
                // while the dialog stays open.
                ResetEditorHistory(source.Text ?? ""); sourcePictures = new();
                selected = saved; Reload(saved); use?.Invoke(saved);
            } catch { status.Text = Localization.T("AUTOMAILBOX could not save that paper. Your stationery file was left safe; try saving again from a local folder with free disk space."); }
            finally { mode.SelectedIndex = originalMode; busy = false; foot.IsEnabled = true; }
        }, true));
        // Runs the same sync and safety checks as "Save design", saves with a size fallback of 15,
        // passes the saved template to use and closes the dialog.
        if (use is not null) footActions.Children.Add(Ui.Button(Localization.T("Save & use"), async () => {
            if (busy) return; if (!SyncVisualToSource()) return;
            var problem = EmailPreview.UrlSafetyProblem(source.Text ?? "") ?? HtmlSafety.Problem(source.Text ?? "") ?? Signatures.InjectionProblem(source.Text ?? "", pictures: sourcePictures); if (problem != null) { status.Text = problem; return; }
            try { TemplateImages.RememberByName(name.Text, sourcePictures); var template = Stationery.Save(settings, selected, name.Text ?? "", source.Text ?? "", ink.Text ?? "", font.SelectedIndex == 1 ? "Georgia" : font.SelectedIndex == 2 ? "Courier New" : "Segoe UI", (int?)size.Value ?? 15, sourcePictures); await EditorPersistence.SaveAfterEditAsync(settings, profile, TemplateImages.Clear, (settings, done) => Dispatcher.UIThread.InvokeAsync(() => { this.settings = settings; done(); }), true, TemplateImages.Persist); selected = template; ResetEditorHistory(source.Text ?? ""); sourcePictures = new(); Reload(); use(template); dialog.Close(); } catch { status.Text = Localization.T("AUTOMAILBOX could not save that paper. Your stationery file was left safe; try saving again from a local folder with free disk space."); }
        }, true));
        Grid.SetColumn(footActions, 1); foot.Children.Add(footActions);
        var footer = Ui.LineBorder(foot); Grid.SetRow(footer, 2); root.Children.Add(footer); dialog.Content = root;
        // The handler is async, so Cancel must be set before any await. Closing is refused while a
        // save runs; otherwise a confirmed leave sets allowClose and closes again, and the second
        // Close passes straight through.
        dialog.Closing += async (_, e) => { if (allowClose) return; e.Cancel = true; if (busy) { status.Text = Localization.T("Please wait until designs finish saving before closing."); return; } if (await Ui.Confirm(dialog, Localization.T("Leave stationery"), Localization.T("Import HTML and Export HTML use separate files; these do not."), Localization.T("Leave without saving"), Localization.T("Keep editing"), defaultNo: true) == true) { allowClose = true; dialog.Close(); } };
        // Setting busy and closed makes pending handlers stop. The editor and preview are
        // disposed, lifetime is cancelled and the timer is stopped.
        dialog.Closed += (_, _) => { busy = closed = true; ScrollImageEditor.DisposeEditorResources(rich); rich.Dispose(); previewView?.Dispose(); lifetime.Cancel(); debounce.Stop(); };
        // A null design list counts as empty. Designs are sorted by name, ignoring case, in the
        // current culture. item is selected if given, otherwise the first design, or null when the
        // list is empty.
        void Reload(StationeryTemplate? item = null)
        {
            var designs = (settings.CustomStationery ?? []).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            list.ItemsSource = designs.ToArray(); list.SelectedItem = item ?? designs.FirstOrDefault();
        }
        // The first design shown is the one whose Id equals selectedId, otherwise the first by
        // name.
        var primary = (settings.CustomStationery ?? []).FirstOrDefault(item => item.Id == selectedId) ?? (settings.CustomStationery ?? []).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
        Reload(primary);
        await dialog.ShowDialog(owner ?? this);
    }
    /// <summary>
    /// Returns null for any folder that is neither trash nor junk, null included, so folder is
    /// non-null inside the Click handler. The header names junk or trash, and the command empties
    /// only this folder.
    /// </summary>
    private ContextMenu? TrashFolderMenu(MailFolder? folder)
    {
        if (!IsTrashFolder(folder) && !IsJunkFolder(folder)) return null;
        MenuItem empty = new() { Header = Localization.T(IsJunkFolder(folder) ? "Empty Junk Mail…" : "Empty Trash…") };
        empty.Click += (_, _) => EmptyFolderWork([folder!], this);
        return new ContextMenu { ItemsSource = new[] { empty } };
    }

    private static bool IsJunkFolder(MailFolder? folder) =>
        folder?.Kind == "junk";
    /// <summary>
    /// A folder counts as trash when its Kind is "trash", its path is the local trash path, or its
    /// lower-cased path is one of the listed names. For example, "Deleted Items" becomes "deleted
    /// items" and matches.
    /// </summary>
    private static bool IsTrashFolder(MailFolder? folder) =>
        folder is not null && (folder.Kind == "trash" || folder.Path == "TORTERIX Local Trash" ||
         folder.Path.ToLowerInvariant() is "trash" or "deleted items" or "deleted messages" or "bin" or "gmail:trash");
    /// <summary>
    /// The scope is every account id when all accounts are selected, otherwise the active account,
    /// otherwise an empty list. Rows and folders are reloaded after emptying.
    /// </summary>
    private async Task EmptyTrashFromMenu()
    {
        List<string> scope = AllAccountsSelected ? accounts.Select(a => a.Id).ToList() : Active is { } active ? new() { active.Id } : new();
        await EmptyCleanupTrash(scope, this, () => { ReloadRows(); RefreshFolders(); });
    }
}
