/*
 * Event handlers and commands for a stationery design editor nested inside the main window. Field
 * and selection changes go through MarkDirtyIfChanged, while the starter-template buttons replace
 * the editor contents once the user agrees to discard edits. Save, delete, install and export keep
 * the owner's CustomStationery list and the settings store in step. The shared flags busy, closed,
 * loading, dirty and allowClose coordinate this: busy blocks overlapping async work in PickStarter
 * and RunBusy, loading stops handlers reacting to programmatic edits, and allowClose lets the
 * dialog close without a second prompt. PickStarter also serves as the save routine and returns
 * the design that was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Torterix.Core;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class DesignEditor
    {
        internal void OnNameTextChanged(object a, TextChangedEventArgs b)
        {
            MarkDirtyIfChanged();
        }

        internal void OnSourceTextChanged(object a, TextChangedEventArgs b)
        {
            // Returning while loading is set stops this handler from re-entering when the block
            // below assigns source.Text itself.
            if (loading) return;
            try
            {
                string changedText = source.Text ?? "";
                // Only text containing an inline data:image URI is rewritten through
                // sourcePictures.Compact. The finally block clears loading even if Compact throws,
                // and any exception is shown in the status bar instead of propagating out of the
                // event.
                if (changedText.Contains("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    loading = true;
                    try
                    {
                        source.Text = sourcePictures.Compact(changedText);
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

        internal void OnInkTextChanged(object a, TextChangedEventArgs b)
        {
            MarkDirtyIfChanged();
        }

        internal void OnFontSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            MarkDirtyIfChanged();
        }

        internal void OnSizeValueChanged(object a, NumericUpDownValueChangedEventArgs b)
        {
            MarkDirtyIfChanged();
        }

        internal void OnTemplateSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            var context = new SelectionContext();
            context.Prompt = this;
            // The handler ignores the event during loading or busy work, when the selection is not
            // a ListBoxItem, when its Tag is not a template, or when it has the same Id as the
            // current design.
            if (loading || busy || list.SelectedItem is not ListBoxItem selectedItem) return;
            context.item = selectedItem.Tag as StationeryTemplate;
            if (context.item == null || context.item.Id == selected?.Id) return;
            // Posting to the UI dispatcher defers the pick until the current selection-change
            // event has finished.
            Dispatcher.UIThread.Post(context.HandleTemplatePick);
        }

        internal async void ApplyCompanyLetterhead()
        {
            // LoadTemplate receives null as the saved template, so the markup below starts a new
            // unsaved design. Nothing changes if busy is set or the user keeps their edits.
            if (busy || !await ConfirmDiscard()) return;
            LoadTemplate(null, "<table style=\"width:100%;border-collapse:collapse;background-color:#ffffff\"><tr><td style=\"padding:28px;border-bottom:4px solid #198499\"><h1 style=\"font-family:Arial;color:#174454\">Your company</h1><p style=\"color:#647784\">A little more personal. A lot more professional.</p></td></tr><tr><td style=\"padding:32px\">{{message}}</td></tr><tr><td style=\"padding:20px 28px;background-color:#eef6f8;color:#647784;font-size:12px\">Your company · Your website · Your contact details</td></tr></table>");
        }

        internal async void ApplyNoteTemplate()
        {
            if (busy || !await ConfirmDiscard()) return;
            LoadTemplate(null, "<div style=\"padding:24px;background-color:#fff6e8;border:2px solid #e7b481;border-radius:12px\"><h1 style=\"font-family:Georgia;color:#a85743;text-align:center\">A little note, just for you</h1><p style=\"text-align:center;font-size:24px\">✿ ♡ ✿</p><div style=\"padding:24px;background-color:#fffdf7\">{{message}}</div><p style=\"text-align:center;color:#a85743\">Sent with a smile ♡</p></div>");
        }

        internal async void ApplyPlainTemplate()
        {
            if (busy || !await ConfirmDiscard()) return;
            LoadTemplate(null, "<div style=\"padding:28px\">{{message}}</div>");
        }

        internal void DuplicateDesign()
        {
            if (busy) return;
            // The copy gets a fresh 32-hex-digit Id, and its name gets a suffix. A null name
            // becomes "Design — copy".
            var copy = BuildTemplate() with { Id = Guid.NewGuid().ToString("N"), Name = (name.Text ?? "Design") + " — copy" };
            LoadTemplate(null, copy.Html);
            name.Text = copy.Name;
            // The copy's values are written back after LoadTemplate. Font maps "serif" to index 1,
            // "mono" to 2 and anything else to 0.
            font.SelectedIndex = copy.Font == "serif" ? 1 : copy.Font == "mono" ? 2 : 0;
            size.Value = copy.FontSize;
            InkBox.Text = copy.Ink;
            MarkDirtyIfChanged();
        }

        internal void OnDeleteClicked()
        {
            // The delete delegate is created once and cached in DeleteAction. RunBusy drops the
            // call if another operation is running.
            _ = RunBusy(DeleteAction ??= DeleteDesignAsync);
        }

        internal async Task DeleteDesignAsync()
        {
            var target = new DeleteTarget();
            // With no saved design selected there is nothing to delete.
            if (selected == null) return;
            target.TemplateId = selected.Id;
            if (!await ConfirmDiscardDialog("Delete this design?", "Existing drafts keep their own copy. This removes only the saved design from My stationery.", "Delete design") || !Owner.AllowCreative(null)) return;
            // The filtered list is stored in settings before the shelves refresh, and the editor
            // is then cleared to a blank design.
            Owner.settings.CustomStationery = Owner.settings.CustomStationery.Where(target.MatchesId).ToList();
            Owner.store.Settings = Owner.settings;
            Owner.RefreshStationeryShelves();
            LoadTemplate(null, null);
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
            var item = await PickStarter();
            if (item != null)
            {
                // The design is saved first if needed. allowClose is set so OnWindowClosing lets
                // this close through without asking again.
                use(item);
                allowClose = true;
                dialog.Close();
            }
        }

        internal async void OnWindowClosing(object a, WindowClosingEventArgs e)
        {
            if (busy)
            {
                // Closing is refused outright while an async operation holds busy.
                e.Cancel = true;
                return;
            }
            if (!dirty || allowClose) return;
            // Cancel has to be set before the await because the close is decided as soon as this
            // async void handler yields. If the user confirms, a second Close runs with allowClose
            // already set.
            e.Cancel = true;
            if (await ConfirmDiscard())
            {
                allowClose = true;
                dialog.Close();
            }
        }

        internal void OnWindowClosed(object a, EventArgs b)
        {
            // closed stops later status updates, and cancelling lifetime aborts pending file
            // writes and embedding work. The preview and rich views are detached from their
            // borders before being disposed.
            closed = true;
            lifetime.Cancel();
            debounce.Stop();
            preview.Child = null;
            previewView?.Dispose();
            richBorder.Child = null;
            rich.Dispose();
        }

        internal bool IsSelectedTemplate(StationeryTemplate i)
        {
            return i.Id == selectedId;
        }

        internal async void ExportPack()
        {
            var template = await PickStarter();
            if (template != null)
            {
                await Owner.ExportStationeryPack(dialog, template);
            }
        }

        internal async Task InstallPackAsync()
        {
            if (!await ConfirmDiscard()) return;
            string? path;
            // In QA runs an injected picker replaces the file dialog when one is provided.
            if (Program.IsQa && Owner.QaStationeryPicker != null)
            {
                path = await Owner.QaStationeryPicker();
            }
            else
            {
                path = await Ui.File(dialog, false, Localization.T("Install company stationery pack"), "torterixstationery");
            }
            if (path != null && await Owner.InstallStationeryPack(path, dialog))
            {
                // After a successful install, the editor loads the last entry of the custom list.
                LoadTemplate(Owner.settings.CustomStationery.LastOrDefault(), null);
                statusText.Text = Localization.T("Company stationery installed. Choose a design to use it.");
            }
        }

        internal async Task ExportHtmlAsync()
        {
            // Validation runs before the save dialog, so an invalid design fails before a path is
            // asked for.
            var validated = StationeryTemplates.Validate(BuildTemplate());
            string? path = await Ui.File(dialog, true, Localization.T("Export stationery"), "html");
            if (path == null || !Owner.AllowCreative(null)) return;
            string contents = StationeryTemplates.Export(validated);
            // AllowCreative is checked again after the export is built, and the write uses the
            // lifetime token.
            if (!Owner.AllowCreative(null)) return;
            await File.WriteAllTextAsync(path, contents, lifetime.Token);
            statusText.Text = Localization.T("Exported with embedded pictures. Ready to reuse or share.");
        }

        internal async Task<bool> ConfirmDiscardDialog(string title, string message, string action)
        {
            Window prompt = Owner.Dialog(Localization.T(title), 460.0, 240.0, false);
            StackPanel stackPanel = Ui.Column(Ui.Text(Localization.T(title), 20.0), Ui.Text(Localization.T(message), 13.0));
            foreach (TextBlock item in stackPanel.Children.OfType<TextBlock>())
            {
                item.TextWrapping = TextWrapping.Wrap;
            }
            stackPanel.Margin = new Thickness(22.0);
            WrapPanel wrapPanel = new WrapPanel();
            // Cancel closes the prompt with false and the action button closes it with true. That
            // value becomes the awaited result.
            wrapPanel.Children.Add(Ui.Button(Localization.T("Cancel"), delegate { prompt.Close(false); }, false));
            wrapPanel.Children.Add(Ui.Button(Localization.T(action), delegate { prompt.Close(true); }, true));
            stackPanel.Children.Add(wrapPanel);
            prompt.Content = stackPanel;
            return await prompt.ShowDialog<bool>(dialog);
        }

        internal async Task<StationeryTemplate?> PickStarter()
        {
            if (busy || closed || !Owner.AllowCreative(null)) return null;
            // A saved design with no pending edits is returned without writing anything.
            if (selected != null && !dirty) return selected;
            busy = true;
            try
            {
                var saveContext = new SaveContext();
                saveContext.Editor = this;
                saveContext.item = BuildTemplate();
                statusText.Text = Localization.T("Preparing stationery and embedding pictures…");
                // captured keeps the template as built, before picture embedding replaces item.
                saveContext.captured = saveContext.item;
                // Embedding runs on a worker thread and is cancelled with the editor's lifetime.
                saveContext.item = await Task.Run<StationeryTemplate>(saveContext.RequireEmbeddedImages, lifetime.Token);
                if (!Owner.AllowCreative(null)) return null;
                // A name clash is any other Id with the same name ignoring case, so "Hello"
                // conflicts with "hello".
                if (Owner.settings.CustomStationery.Any(saveContext.IsNameTaken))
                {
                    throw new InvalidDataException(Localization.T("Choose a different name for this design."));
                }
                // The cap of 100 applies only to new designs. Re-saving a selected design replaces
                // its entry and so does not grow the list.
                if (selected == null && Owner.settings.CustomStationery.Count >= 100)
                {
                    throw new InvalidDataException(Localization.T("You can keep up to 100 personal designs. Export or delete one first."));
                }
                // Any entry with the same Id is removed and the new version is appended at the
                // end.
                List<StationeryTemplate> list = Owner.settings.CustomStationery.Where(saveContext.IsOtherDesign).Append(saveContext.item).ToList();
                List<StationeryTemplate> customStationery = Owner.settings.CustomStationery;
                Owner.settings.CustomStationery = list;
                try
                {
                    Owner.store.Settings = Owner.settings;
                }
                catch
                {
                    Owner.settings.CustomStationery = customStationery;
                    throw;
                }
                Owner.RefreshStationeryShelves();
                LoadTemplate(saveContext.item, null);
                statusText.Text = Localization.T("Design saved. Ready for your next little hello.");
                return saveContext.item;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns null silently, and finally clears busy on every path.
                return null;
            }
            catch (Exception ex)
            {
                if (!closed) statusText.Text = ex.Message;
                return null;
            }
            finally
            {
                busy = false;
            }
        }

        internal async Task RunBusy(Func<Task> action)
        {
            // The action is skipped while busy, after close, or when AllowCreative refuses.
            // Cancellation is swallowed, and other errors appear in the status bar only while the
            // window is open.
            if (busy || closed || !Owner.AllowCreative(null)) return;
            busy = true;
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!closed) statusText.Text = ex.Message;
            }
            finally
            {
                busy = false;
            }
        }
    }

    private sealed partial class SaveContext
    {
        /// <summary>
        /// The template as first built by PickStarter, before embedding replaced item.
        /// </summary>
        public StationeryTemplate captured;
        public StationeryTemplate item;
        public DesignEditor Editor;

        /// <summary>
        /// Matches entries with a different Id whose name equals item's name ignoring case.
        /// </summary>
        internal bool IsNameTaken(StationeryTemplate s)
        {
            return s.Id != item.Id && s.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for every entry except the one sharing item's Id. PickStarter uses it to drop the
        /// stale copy before appending.
        /// </summary>
        internal bool IsOtherDesign(StationeryTemplate s)
        {
            return s.Id != item.Id;
        }
    }
}
