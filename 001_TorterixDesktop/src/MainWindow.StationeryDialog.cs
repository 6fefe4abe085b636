/*
 * Builds and shows the modal "My stationery" designer, and supplies the context menu and command
 * for emptying Trash or Junk folders. StationeryDialog sends users without subscription features
 * to PurchasedPaperChoices; for the rest it creates a DesignEditor that owns every control and
 * state flag, attaches the editor's handlers, lays the controls out, loads a first design and
 * waits for the window to close. All editing, saving and importing then run through the
 * DesignEditor handlers. The editor's cancellation source is disposed in a finally block once the
 * dialog has closed.
 */
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text.Json;
using EventArgs = System.EventArgs;
using Loc = Torterix.Core.Localization;

namespace Torterix.Desktop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The use callback is passed to the editor, and it also adds a "Save &amp; use" button.
        /// The selectedId value picks which stored design opens first.
        /// </summary>
        internal async Task StationeryDialog(Window owner = null, Action<StationeryTemplate> use = null, string selectedId = null)
        {
            // These are the starting values for the writing font size, which the control limits to
            // 10–32, and for the width of an inserted image, which is limited to 16–640.
            const int fontSize = 16, defaultImageWidth = 180;
            // The editor instance holds every control and flag as fields, so all its handlers
            // share one state for this dialog.
            var editor = new DesignEditor { Owner = this, use = use, selectedId = selectedId };
            // Without subscription features the purchased-paper picker opens instead, and none of
            // the designer below is built.
            if (!HasSubscriptionFeatures)
            {
                await PurchasedPaperChoices(owner, use);
                return;
            }
            // The window asks for 1140×890 with a floor of 850×650. FitCreativeWindow is given the
            // same preferred size.
            editor.dialog = Dialog(Loc.T("My stationery"), 1140, 890); editor.dialog.MinWidth = 850; editor.dialog.MinHeight = 650; FitCreativeWindow(editor.dialog, 1140, 890);
            // The dialog is pinned to the light theme whatever the application theme is, to match
            // the white background set below.
            editor.dialog.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
            // The grid has three rows: a 100 px header, a flexible body and a 64 px footer.
            var g = new Grid { RowDefinitions = new("100,*,64"), Background = Brushes.White };
            var header = new Grid { ColumnDefinitions = new("64,*,Auto"), Margin = new Thickness(24, 18) };
            header.Children.Add(new Border { Child = Ui.Icon("edit", 28, Ui.Blue), Background = Ui.Pale, CornerRadius = new CornerRadius(14), Width = 48, Height = 48 });
            var title = Ui.Column([Ui.Text(Loc.T("Your paper. Your personality."), 25, null), Ui.Text(Loc.T("Company letterheads, personal notes and designs worth keeping."), 12, Ui.Muted)]);
            title.Spacing = 5; Grid.SetColumn(title, 1); header.Children.Add(title);
            var badge = Ui.Text(Loc.T("MY STATIONERY"), 10, Ui.Blue); Grid.SetColumn(badge, 2); header.Children.Add(badge);
            g.Children.Add(Ui.LineBorder(header));
            editor.list = new ListBox { Name = "MyStationeryList", Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            editor.name = Ui.Input(Loc.T("Design name")); editor.name.Name = "StationeryName";
            // The HTML source box keeps tabs and line breaks, uses a monospaced font and has a
            // fixed 240 px height that scrolls vertically.
            editor.source = Ui.Input(Loc.T("Paste your HTML here")); editor.source.Name = "StationeryHtml"; editor.source.AcceptsReturn = true; editor.source.AcceptsTab = true; editor.source.FontFamily = new FontFamily("Consolas"); editor.source.TextWrapping = TextWrapping.Wrap; editor.source.Height = 240; editor.source.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            // The visual editor gets the same height. Its border starts hidden because the mode
            // box starts at index 0, which is HTML source.
            editor.rich = new SignatureRichEditor(profile) { Height = 240 };
            editor.richBorder = new Border { Child = editor.rich, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), IsVisible = false };
            // Index 0 means HTML source and index 1 means the visual editor. OnModeChanged reacts
            // to changes between them.
            editor.mode = new ComboBox { Name = "StationeryMode", ItemsSource = new[] { Loc.T("HTML source"), Loc.T("Visual editor") }, SelectedIndex = 0, Width = 155 };
            editor.font = new ComboBox { Name = "StationeryFont", ItemsSource = new[] { Loc.T("Modern"), Loc.T("Classic"), Loc.T("Typewriter") }, SelectedIndex = 0, Width = 130 };
            editor.size = new NumericUpDown { Name = "StationeryFontSize", Minimum = 10, Maximum = 32, Value = fontSize, Width = 120, FormatString = "0" };
            // The ink colour box starts with the same hex colour as both its text and its
            // placeholder.
            editor.InkBox = Ui.Input("#294D3E", "#294D3E"); editor.InkBox.Name = "StationeryInk"; editor.InkBox.Width = 110;
            editor.preview = new Border { Background = Ui.Pale, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), MinHeight = 170, MaxHeight = 310 };
            // There is no preview view until one is built for a loaded design.
            editor.previewView = null;
            editor.statusText = Ui.Text("", 12, Ui.Coral); editor.statusText.Name = "StationeryStatus"; editor.statusText.TextWrapping = TextWrapping.Wrap;
            var rich_guidance = Ui.Text(Loc.T("HTML preserves your original layout. The visual editor is for simpler formatting; switching back uses its edited layout."), 11, Ui.Muted); rich_guidance.TextWrapping = TextWrapping.Wrap;
            editor.toolbar = new WrapPanel { IsVisible = false }; editor.imageTools = new WrapPanel { IsVisible = false }; editor.imageWidth = new NumericUpDown { Minimum = 16, Maximum = 640, Value = defaultImageWidth, Width = 100 };
            // All editor flags, counters and the baseline are reset before any handler is
            // attached, so the first LoadTemplate starts from a known state.
            editor.selected = null; editor.loading = false; editor.busy = false; editor.closed = false; editor.dirty = false; editor.allowClose = false; editor.previousMode = 0; editor.previewRevision = 0; editor.baseline = "";
            editor.sourcePictures = new StationerySource();
            // This source lives only as long as this call, because it is disposed in the finally
            // block after the dialog closes.
            editor.lifetime = new CancellationTokenSource();
            try
            {
                // This 400 ms timer is created before any text or value handler is attached, so
                // those handlers can rely on it being there.
                editor.debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                editor.debounce.Tick += editor.OnDebounceTick;
                // The toolbar buttons call the visual editor's formatting and undo commands
                // directly.
                editor.AddToolbarButton("B", editor.rich.Bold); editor.AddToolbarButton("I", editor.rich.Italic); editor.AddToolbarButton("U", editor.rich.Underline);
                editor.AddToolbarButton("Paste", editor.PasteFromClipboard);
                editor.AddToolbarButton("Undo", editor.rich.Undo); editor.AddToolbarButton("Redo", editor.rich.Redo);
                // Selecting an image in the visual editor shows the image tools. Width changes are
                // passed back through OnImageWidthChanged.
                editor.rich.ImageSelected += editor.ShowImageTools;
                editor.imageWidth.ValueChanged += editor.OnImageWidthChanged;
                editor.imageTools.Children.Add(Ui.Text(Loc.T("Selected image width"), 11, Ui.Muted));
                editor.imageTools.Children.Add(editor.imageWidth);
                editor.imageTools.Children.Add(Ui.Button(Loc.T("Remove image"), editor.rich.RemoveImage));
                // Visual-editor changes go through MarkDirtyIfChanged, and the editor's problem
                // reports go to SetStatus.
                editor.rich.Changed += editor.MarkDirtyIfChanged; editor.rich.Problem += editor.SetStatus;
                var editorButtons = new WrapPanel();
                editorButtons.Children.Add(editor.mode);
                editorButtons.Children.Add(Ui.Button(Loc.T("Writing area"), editor.InsertPlaceholder));
                editorButtons.Children.Add(Ui.Button(Loc.T("Insert image…"), editor.InsertImage));
                editorButtons.Children.Add(Ui.Button(Loc.T("Import HTML…"), editor.ImportHtml));
                editorButtons.Children.Add(Ui.Button(Loc.T("Install pack…"), editor.InstallPack));
                editorButtons.Children.Add(Ui.Button(Loc.T("Export pack…"), editor.ExportPack));
                editorButtons.Children.Add(Ui.Button(Loc.T("Export HTML…"), editor.ExportHtml));
                // Change handlers are attached only after every control has its starting value.
                // Setting SelectedIndex or Value at construction therefore does not trigger them.
                editor.mode.SelectionChanged += editor.OnModeChanged;
                editor.name.TextChanged += editor.OnNameTextChanged; editor.source.TextChanged += editor.OnSourceTextChanged; editor.InkBox.TextChanged += editor.OnInkTextChanged; editor.font.SelectionChanged += editor.OnFontSelectionChanged; editor.size.ValueChanged += editor.OnSizeValueChanged; editor.list.SelectionChanged += editor.OnTemplateSelectionChanged;
                var sidebar = new StackPanel { Spacing = 7, Margin = new Thickness(10) };
                sidebar.Children.Add(Ui.Text(Loc.T("START SOMETHING YOURS"), 9, Ui.Muted));
                sidebar.Children.Add(Ui.Button(Loc.T("Company letterhead"), editor.ApplyCompanyLetterhead)); sidebar.Children.Add(Ui.Button(Loc.T("A personal note"), editor.ApplyNoteTemplate)); sidebar.Children.Add(Ui.Button(Loc.T("Blank HTML"), editor.ApplyPlainTemplate)); sidebar.Children.Add(Ui.Button(Loc.T("Duplicate design"), editor.DuplicateDesign)); sidebar.Children.Add(Ui.Button(Loc.T("Delete design…"), editor.OnDeleteClicked));
                var designs = new Grid { RowDefinitions = new("Auto,*,Auto"), Background = Ui.Pale };
                var designsLabel = Ui.Text(Loc.T("SAVED DESIGNS"), 10, Ui.Muted); designsLabel.Margin = new(14, 16);
                designs.Children.Add(designsLabel);
                Grid.SetRow(editor.list, 1); designs.Children.Add(editor.list);
                Grid.SetRow(sidebar, 2); designs.Children.Add(sidebar);
                // The guidance text explains where the writing area goes: the {{message}} marker,
                // or a writing area added below the design when the marker is left out.
                var guidance = Ui.Text(Loc.T("Put {{message}} on its own inside a div, paragraph or table cell. That is where you write. If omitted, a writing area is added below your design."), 12, Ui.Muted);
                guidance.TextWrapping = TextWrapping.Wrap;
                var controls = new WrapPanel { Orientation = Orientation.Horizontal };
                controls.Children.Add(Ui.Text(Loc.T("WRITING STYLE"), 10, Ui.Muted));
                controls.Children.Add(editor.font); controls.Children.Add(editor.size); controls.Children.Add(editor.InkBox);
                var editorTools = Ui.Column([
                    Ui.Text(Loc.T("DESIGN NAME"), 10, Ui.Muted), editor.name,
                    editorButtons, guidance,
                    editor.source, editor.toolbar, editor.richBorder, editor.imageTools,
                    rich_guidance, controls,
                    Ui.Text(Loc.T("LIVE EMAIL PREVIEW"), 10, Ui.Muted), editor.preview, editor.statusText
                ]);
                editorTools.Spacing = 9; editorTools.Margin = new Thickness(22, 15, 22, 10);
                // The body has a fixed 225 px left column for saved designs and sidebar actions.
                // The rest is the scrollable editor column.
                var grid = new Grid { ColumnDefinitions = new("225,*") };
                grid.Children.Add(designs);
                var scroller = new ScrollViewer { Content = editorTools }; Grid.SetColumn(scroller, 1); grid.Children.Add(scroller);
                Grid.SetRow(grid, 1);
                g.Children.Add(grid);
                var gFooter = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Thickness(24, 10) }; gFooter.ColumnSpacing = 12;
                gFooter.Children.Add(Ui.Text(Loc.T("Saved on this PC, with your pictures.\nIncluded in your encrypted backup."), 11, Ui.Muted));
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                buttons.Children.Add(Ui.Button(Loc.T("Done"), editor.CloseDialog));
                buttons.Children.Add(Ui.Button(Loc.T("Save design"), editor.PickTemplate, true));
                // "Save & use" appears only when the caller supplied a callback to receive the
                // chosen template.
                if (editor.use is not null) buttons.Children.Add(Ui.Button(Loc.T("Save & use"), editor.UseChosenTemplate, true));
                Grid.SetColumn(buttons, 1); gFooter.Children.Add(buttons);
                var border = Ui.LineBorder(gFooter); Grid.SetRow(border, 2); g.Children.Add(border);
                // Closing and closed handlers are attached before the window is shown, so every
                // way of closing the window goes through the editor.
                editor.dialog.Closing += editor.OnWindowClosing; editor.dialog.Closed += editor.OnWindowClosed;
                editor.dialog.Content = g;
                // The first design is the stored one that IsSelectedTemplate matches. Failing
                // that, it is the first by name in current-culture, case-insensitive order. With
                // no stored designs it is null.
                var first = settings.CustomStationery.FirstOrDefault(editor.IsSelectedTemplate) ?? settings.CustomStationery.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
                // The design is loaded after all handlers are wired, so loading fills the controls
                // and preview through the same paths used later.
                editor.LoadTemplate(first, null);
                // The method waits here until the dialog closes. The owner defaults to the main
                // window.
                await editor.dialog.ShowDialog(owner ?? this);
            }
            finally { editor.lifetime?.Dispose(); }
        }
        /// <summary>
        /// Only Trash or Junk folders get a menu. Every other folder gets null, meaning no context
        /// menu.
        /// </summary>
        ContextMenu TrashFolderMenu(MailFolder folder)
        {
            if (!IsTrashFolder(folder) && !IsJunkFolder(folder))
                return null;
            var empty = new MenuItem
            {
                Header = Loc.T(IsJunkFolder(folder) ? "Empty Junk Mail…" : "Empty Trash…")
            };
            // Clicking empties just this one folder, with the main window passed as the owner.
            empty.Click += (_, _) => EmptyFolderWork([folder], this);
            return new ContextMenu { ItemsSource = new[] { empty } };
        }

        /// <summary>
        /// This is null-safe and true only when Kind is exactly "junk".
        /// </summary>
        static bool IsJunkFolder(MailFolder folder) =>
            folder?.Kind == "junk";

        /// <summary>
        /// A folder counts as trash by its kind, by the exact local trash path, or by a whole path
        /// that matches one of the listed names after lowercasing. For example, "Deleted Items"
        /// becomes "deleted items" and matches, while "Archive/Trash" does not.
        /// </summary>
        static bool IsTrashFolder(MailFolder folder) =>
            folder is not null &&
            (folder.Kind == "trash" || folder.Path == "TORTERIX Local Trash" ||
             folder.Path.ToLowerInvariant() is "trash" or "deleted items" or
                 "deleted messages" or "bin" or "gmail:trash");

        /// <summary>
        /// With all accounts selected, every account id is used. Otherwise only the active account
        /// is used, or an empty list if there is none.
        /// </summary>
        async Task EmptyTrashFromMenu()
        {
            List<string> accountIds = AllAccountsSelected
                ? accounts.Select(account => account.Id).ToList()
                : Active is { } account ? [account.Id] : [];
            // After the cleanup, the callback reloads the message rows and refreshes the folder
            // list so the emptied folders show up.
            await EmptyCleanupTrash(accountIds, this, () =>
            {
                ReloadRows();
                RefreshFolders();
            });
        }
    }
}
