/*
 * Handles the actions of the stationery design editor dialog: importing and exporting HTML,
 * installing and exporting packs, switching between HTML source and rich editing, loading starter
 * layouts, and duplicating, deleting, saving and closing. Most actions that replace content await
 * ConfirmDiscard and then call LoadTemplate, and change handlers call MarkDirtyIfChanged so the
 * dirty flag follows edits. Shared flags coordinate the handlers: loading mutes handlers while the
 * code itself writes to controls, busy blocks other actions during a save, and closed stops status
 * updates once the window is gone. PickStarter is the save path; it embeds pictures off the UI
 * thread, checks the name and count limits, and writes the list to the store, rolling back if that
 * write fails.
 */
namespace Torterix.Desktop;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics.CodeAnalysis;

public sealed partial class MainWindow : Window
{
    private sealed partial class DesignEditor
    {
        internal async Task ImportHtmlAsync()
{
    // Every action that replaces the editor content first awaits ConfirmDiscard; a false result leaves the
    // current design untouched.
    if (!await ConfirmDiscard())
    {
        return;
    }
    StationeryTemplate? imported;
    // In QA runs with a stationery picker set, that delegate supplies the path instead of the file
    // dialog; a null path from either means the user cancelled.
    var path = Program.IsQa && Owner.QaStationeryPicker is { } assetPath ? await assetPath() : await Ui.File(dialog, false, Localization.T("Import stationery"), "html");
    if (path is null)
    {
        statusText.Text = Localization.T("Import cancelled. Your design is unchanged.");
        return;
    }
    // The limit is 16 × 1024 × 1024 = 16777216 bytes, checked before the file is read.
    if (new FileInfo(path).Length > 16777216L)
    {
        throw new InvalidDataException(Localization.T("Choose stationery HTML under 16 MB."));
    }
    statusText.Text = Localization.T("Importing stationery and embedding pictures…");
    // Reading, picture embedding and parsing run on the thread pool with the window's lifetime
    // token, so closing the window cancels them; the controls are only written after the await
    // returns.
    imported = await Task.Run(async () =>
    {
        var id = Guid.NewGuid().ToString("N");
        var name = Path.GetFileNameWithoutExtension(path);
        var html = await StationeryImport.Embed(await File.ReadAllTextAsync(path, lifetime.Token), Owner.profile, Path.GetDirectoryName(path), lifetime.Token);
        return StationeryTemplates.Import(id, name, html);
    }, lifetime.Token);
    // The imported HTML is loaded with no saved template, then the name, font, size and ink
    // controls are filled from the parsed result.
    LoadTemplate(null, imported.Html);
    name.Text = imported.Name;
    // Font maps to the picker index: "serif" gives 1, "mono" gives 2, and any other value, null
    // included, gives 0.
    font.SelectedIndex = imported.Font == "serif" ? 1 : imported.Font == "mono" ? 2 : 0;
    size.Value = (decimal)imported.FontSize;
    ink.Text = imported.Ink;
    MarkDirtyIfChanged();
    statusText.Text = Localization.T("HTML imported. Review the preview, then Save design or Save & use.");
}

        internal void InstallPack()
{
    // The handler is cached in InstallPackAction on first use, so every later call hands RunBusy the same delegate.
    RunBusy(InstallPackAction ??= InstallPackAsync);
}

        internal async Task InstallPackAsync()
{
    if (!await ConfirmDiscard())
    {
        return;
    }
    var path = Program.IsQa && Owner.QaStationeryPicker is { } assetPath ? await assetPath() : await Ui.File(dialog, false, Localization.T("Install company stationery pack"), "torterixstationery");
    // Only when InstallStationeryPack reports success is the last entry of CustomStationery
    // loaded; LastOrDefault gives null if the list is empty.
    if (path is not null && await Owner.InstallStationeryPack(path, dialog))
    {
        LoadTemplate(Owner.settings.CustomStationery.LastOrDefault(), null);
        statusText.Text = Localization.T("Company stationery installed. Choose a design to use it.");
    }
}

        internal async void ExportPack()
{
    // PickStarter returns null when busy, closed, cancelled or failing, and then nothing is
    // exported.
    var item = await PickStarter();
    if (item is not null)
    {
        await Owner.ExportStationeryPack(dialog, item);
    }
}

        internal void ExportHtml()
{
    RunBusy(ExportHtmlAction ??= ExportHtmlAsync);
}

        internal async Task ExportHtmlAsync()
{
    // Validate runs before the save dialog, so an invalid design throws before any path is asked
    // for.
    var item = StationeryTemplates.Validate(BuildTemplate());
    var targetPath = await Ui.File(dialog, true, Localization.T("Export stationery"), "html");
    if (targetPath is not null)
    {
        await File.WriteAllTextAsync(targetPath, StationeryTemplates.Export(item), lifetime.Token);
        statusText.Text = Localization.T("Exported with embedded pictures. Ready to reuse or share.");
    }
}

        internal void OnModeChanged(object a, global::Avalonia.Controls.SelectionChangedEventArgs b)
{
    if (loading)
    {
        return;
    }
    try
    {
        // loading keeps the writes to source.Text below, and the mode reset in catch, from
        // re-entering this handler or OnSourceTextChanged.
        loading = true;
        // Index 1 is the rich editor and any other index is HTML source mode; pictures are
        // expanded from sourcePictures before rich loading and compacted again when switching
        // back.
        if (mode.SelectedIndex == 1)
        {
            // Designs with "torterix-bg-" markers are kept out of rich mode; the exception is
            // caught below and the previous mode is restored.
            if ((source.Text ?? "").Contains("torterix-bg-"))
            {
                throw new InvalidDataException(Localization.T("This design uses background artwork. Keep HTML source mode to preserve its layout; writing style controls remain available below."));
            }
            rich.LoadHtml(sourcePictures.Expand(source.Text ?? ""));
            source.IsVisible = false;
            toolbar.IsVisible = richBorder.IsVisible = true;
        }
        else
        {
            source.Text = sourcePictures.Compact(rich.Html);
            source.IsVisible = true;
            toolbar.IsVisible = richBorder.IsVisible = imageTools.IsVisible = false;
        }
        previousMode = mode.SelectedIndex;
    }
    catch (Exception ex)
    {
        // Resetting the index raises SelectionChanged again, which returns early because loading
        // is still true.
        mode.SelectedIndex = previousMode;
        statusText.Text = ex.Message;
    }
    finally
    {
        loading = false;
    }
    // Runs after finally, whether the switch succeeded or was rolled back.
    MarkDirtyIfChanged();
}

        internal void OnNameTextChanged(object a, global::Avalonia.Controls.TextChangedEventArgs b)
{
    MarkDirtyIfChanged();
}

        internal void OnSourceTextChanged(object a, global::Avalonia.Controls.TextChangedEventArgs b)
{
    if (loading)
    {
        return;
    }
    try
    {
        var text = source.Text ?? "";
        // Pasted data:image URIs are replaced at once by compact sourcePictures references; the
        // nested TextChanged returns early on loading, and finally clears it even if Compact
        // throws.
        if (text.Contains("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            loading = true;
            try
            {
                source.Text = sourcePictures.Compact(text);
            }
            finally
            {
                loading = false;
            }
        }
        MarkDirtyIfChanged();
    }
    catch (Exception ex)
    {
        statusText.Text = ex.Message;
    }
}

        internal void OnInkTextChanged(object a, global::Avalonia.Controls.TextChangedEventArgs b)
{
    MarkDirtyIfChanged();
}

        internal void OnFontSelectionChanged(object a, global::Avalonia.Controls.SelectionChangedEventArgs b)
{
    MarkDirtyIfChanged();
}

        internal void OnSizeValueChanged(object a, global::Avalonia.Controls.NumericUpDownValueChangedEventArgs b)
{
    MarkDirtyIfChanged();
}

        internal void OnTemplateSelectionChanged(object a, global::Avalonia.Controls.SelectionChangedEventArgs b)
{
    // busy also blocks switching designs while a save is running.
    if (loading || busy)
{
    return;
}
var item = (list.SelectedItem as ListBoxItem)?.Tag as StationeryTemplate;
// Picking the design that is already open does nothing, so ConfirmDiscard is not asked again.
if (item is null || item.Id == selected?.Id)
{
    return;
}
// The switch is posted to run after the selection event, because ConfirmDiscard is awaited and may show a
// prompt.
Dispatcher.UIThread.Post(async () =>
{
    if (await ConfirmDiscard())
    {
        LoadTemplate(item, null);
    }
    else
    {
        // When the user keeps the current design, the list selection goes back to the item whose
        // Tag is selected, or to none if no item matches, with loading set so this handler ignores
        // the change.
        loading = true;
        list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(i => ReferenceEquals(i.Tag, selected));
        loading = false;
    }
});
        }

        internal async void ApplyCompanyLetterhead()
{
    if (!busy && await ConfirmDiscard())
    {
        // Each starter layout is loaded as unsaved HTML with a {{message}} placeholder for the
        // letter body; the three starter methods differ only in their markup.
        LoadTemplate(null, "<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{{message}}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>");
    }
}

        internal async void ApplyNoteTemplate()
{
    if (!busy && await ConfirmDiscard())
    {
        LoadTemplate(null, "<div style=\"padding:24px;background-color:#fff6e8;border:2px solid #e7b481;border-radius:12px\"><h1 style=\"font-family:Georgia;color:#a85743;text-align:center\">A little note, just for you</h1><p style=\"text-align:center;font-size:24px\">✿ ♡ ✿</p><div style=\"padding:24px;background-color:#fffdf7\">{{message}}</div><p style=\"text-align:center;color:#a85743\">Sent with a smile ♡</p></div>");
    }
}

        internal async void ApplyPlainTemplate()
{
    if (!busy && await ConfirmDiscard())
    {
        LoadTemplate(null, "<div style=\"padding:28px\">{{message}}</div>");
    }
}

        internal void DuplicateDesign()
{
    if (busy)
    {
        return;
    }
    // The copy gets a fresh 32-hex-digit id ("N" format) and " — copy" after its name, so
    // "Invoice" becomes "Invoice — copy" and a null name gives "Design — copy".
    StationeryTemplate t = BuildTemplate() with
    {
        Id = System.Guid.NewGuid().ToString("N"),
        Name = (name.Text ?? "Design") + " — copy"
    };
    // Only the HTML goes through LoadTemplate, so the copy's name, font, size and ink are written
    // back into the controls afterwards.
    LoadTemplate(null, t.Html);
    name.Text = t.Name;
    font.SelectedIndex = t.Font == "serif" ? 1 : t.Font == "mono" ? 2 : 0;
    size.Value = (decimal)t.FontSize;
    ink.Text = t.Ink;
    MarkDirtyIfChanged();
}

        internal void OnDeleteClicked()
{
    RunBusy(DeleteAction ??= DeleteDesignAsync);
}

        internal async System.Threading.Tasks.Task DeleteDesignAsync()
{
    // Nothing happens unless a saved design is selected; its id is read before the confirmation
    // dialog is awaited.
    if (selected is not null)
{
    var id = selected.Id;
    if (!await ConfirmDiscardDialog("Delete this design?", "Existing drafts keep their own copy. This removes only the saved design from My stationery.", "Delete design"))
    {
        return;
    }
    // The design is removed by id, the settings are written to the store, the shelves are
    // refreshed, and LoadTemplate(null, null) clears the editor.
    Owner.settings.CustomStationery = Owner.settings.CustomStationery.Where(i => i.Id != id).ToList();
    Owner.store.Settings = Owner.settings;
    Owner.RefreshStationeryShelves();
    LoadTemplate(null, null);
}
        }

        internal void CloseDialog()
{
    dialog.Close();
}

        internal async void PickTemplate()
{
    await PickStarter();
}

        internal async void UseChosenTemplate()
{
    var saved = await PickStarter();
    if (saved is not null)
    {
        // The saved design is handed to use, and allowClose lets OnWindowClosing close without the
        // unsaved-changes prompt.
        use(saved);
        allowClose = true;
        dialog.Close();
    }
}

        internal async void OnWindowClosing(object a, global::Avalonia.Controls.WindowClosingEventArgs e)
{
    if (busy)
    {
        // While a save is running, closing is refused outright.
        e.Cancel = true;
        return;
    }
    // With unsaved changes, closing is cancelled first and only goes ahead after ConfirmDiscard confirms.
    if (dirty && !allowClose)
    {
        e.Cancel = true;
        if (await ConfirmDiscard())
        {
            allowClose = true;
            dialog.Close();
        }
    }
}

        internal void OnWindowClosed(object a, global::System.EventArgs e)
{
    // closed stops PickStarter from starting or writing status, cancelling lifetime stops
    // background imports and saves, and the preview and rich editor are detached from their hosts
    // before disposal.
    closed = true;
    lifetime.Cancel();
    debounce.Stop();
    preview.Child = null; previewView?.Dispose(); richBorder.Child = null; rich.Dispose();
}

        internal async Task<bool> ConfirmDiscardDialog(string title, string message, string action)
{
    // The prompt returns true only from the action button; Cancel closes it with false, the
    // default for bool.
    var prompt = Owner.Dialog(Localization.T(title), 460d, 240d, false);
    var content = Ui.Column(new Control[] { Ui.Text(Localization.T(title), 20d, null), Ui.Text(Localization.T(message), 13d, null) });
    foreach (var text in content.Children.OfType<TextBlock>())
    {
        text.TextWrapping = TextWrapping.Wrap;
    }
    content.Margin = new Thickness(22d);
    var buttons = new WrapPanel();
    buttons.Children.Add(Ui.Button(Localization.T("Cancel"), () => prompt.Close(false), false));
    buttons.Children.Add(Ui.Button(Localization.T(action), () => prompt.Close(true), true));
    content.Children.Add(buttons);
    prompt.Content = content;
    return await prompt.ShowDialog<bool>(dialog);
}

        public async System.Threading.Tasks.Task<StationeryTemplate?> PickStarter()
{
    if (busy || closed)
    {
        return null;
    }
    // A saved design with no edits is returned as it is, without writing anything.
    if (selected is not null && !dirty)
    {
        return selected;
    }
    // busy is set before the first await and cleared in finally, so other actions and closing stay
    // blocked for the whole save.
    busy = true;
    try { var item = BuildTemplate();
    statusText.Text = Localization.T("Preparing stationery and embedding pictures…");
    var captured = item;
    // Embedding, optimizing and validation run on the thread pool; the UI-thread checks below use
    // the validated result.
    item = await Task.Run(async () =>
    {
        captured = await Owner.EmbedAndOptimize(captured, lifetime.Token);
        return StationeryTemplates.Validate(captured);
    }, lifetime.Token);
    // Names must be unique ignoring case among designs with other ids, so "Letter" conflicts with
    // a saved "LETTER".
    if (Owner.settings.CustomStationery.Any(s => s.Id != item.Id && s.Name.Equals(item.Name, System.StringComparison.OrdinalIgnoreCase)))
    {
        throw new InvalidDataException(Localization.T("Choose a different name for this design."));
    }
    // The 100-design cap applies only when saving a new design; re-saving a selected one replaces
    // its entry.
    if (selected is null && Owner.settings.CustomStationery.Count >= 100)
    {
        throw new InvalidDataException(Localization.T("You can keep up to 100 personal designs. Export or delete one first."));
    }
    // Any entry with the same id is dropped and the design appended, so an updated design moves to
    // the end of the list.
    var next = Owner.settings.CustomStationery.Where(s => s.Id != item.Id).Append(item).ToList();
    var previous = Owner.settings.CustomStationery;
    Owner.settings.CustomStationery = next;
    // If writing to the store throws, the in-memory list is restored before rethrowing, keeping
    // settings and store in step.
    try { Owner.store.Settings = Owner.settings; }
    catch { Owner.settings.CustomStationery = previous; throw; }
    Owner.RefreshStationeryShelves();
    LoadTemplate(item, null);
    statusText.Text = Localization.T("Design saved. Ready for your next little hello.");
    return item; }
    catch (OperationCanceledException)
    {
        return null;
    }
    catch (Exception ex)
    {
        if (!closed)
        {
            statusText.Text = ex.Message;
        }
        return null;
    }
    finally
    {
        busy = false;
    }
        }

        internal bool IsSelectedTemplate(StationeryTemplate i)
{
    // Matches on selectedId, not on the selected template object.
    return i.Id == selectedId;
}
    }
}
