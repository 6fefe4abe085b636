using System.Text;
using System.Text.Json;
using Torterix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class FormattingBar
    {
    /// <summary>
    /// Passes the key with no value, so the document alone decides what the key does to the
    /// selection.
    /// </summary>
    private void Format(string key)
    {
        document.Format(key, null);
    }

    /// <summary>
    /// Opens a modal colour picker for either the text colour or the highlight. Every swatch, the
    /// "No highlight" button and a valid custom value go through Apply, which formats the selection
    /// and closes the dialog. After the dialog closes, by any path including Cancel, focus goes
    /// back to the document selection.
    /// </summary>
    private async void Colour(bool highlight)
    {
        var prompt = window.Dialog(Localization.T(highlight ? "Highlight colour" : "Text colour"), 430, 450, false);
        var error = Ui.Text("", 11, Brushes.Firebrick);
        var current = highlight ? document.CurrentStyle.Highlight : document.CurrentStyle.Ink;
        // Pre-fills the field with the current colour as returned by LetterFonts.Colour. If that
        // gives null, a default for the mode is used instead: #FFF2A8 for highlight, #25435A for
        // ink.
        var hex = Ui.Input("#137CB8", LetterFonts.Colour(current) ?? (highlight ? "#FFF2A8" : "#25435A"), false);
        var preview = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Brush.Parse(hex.Text!) };
        // Sends "highlight" or "ink" as the format key, so one helper serves both modes. Closing
        // here means one click on a swatch both applies the colour and dismisses the dialog.
        void Apply(string? value) { document.Format(highlight ? "highlight" : "ink", value); prompt.Close(); }
        var palette = new WrapPanel { Margin = new Thickness(0, 4) };
        foreach (var value in new[] { "#000000", "#25435A", "#FFFFFF", "#666666", "#C62828", "#EF5350", "#EA6549", "#FF9800", "#FFC107", "#FFF2A8", "#388E3C", "#80CBC4", "#00838F", "#137CB8", "#1565C0", "#7E57C2", "#8E24AA", "#D81B60", "#F8BBD0", "#C8E6C9", "#BBDEFB", "#D1C4E9", "#BCAAA4", "#ECEFF1" })
        {
            var swatch = Ui.Button("", () => Apply(value), false);
            swatch.Width = 36; swatch.Height = 30; swatch.Margin = new Thickness(3); swatch.Padding = new Thickness(3);
            swatch.Background = Brush.Parse(value);
            AutomationProperties.SetName(swatch, value); ToolTip.SetTip(swatch, value);
            palette.Children.Add(swatch);
        }
        // The preview changes only when LetterFonts.Colour accepts the text. While the user is
        // typing a half-finished value such as "#13", the bar keeps its last valid colour.
        hex.TextChanged += (_, _) => { var c = LetterFonts.Colour(hex.Text); if (c != null) preview.Background = Brush.Parse(c); };
        var actions = new WrapPanel();
        // Only highlight mode offers removal, and it sends the value "none". Text colour has no
        // matching button.
        if (highlight) actions.Children.Add(Ui.Button(Localization.T("No highlight"), () => Apply("none"), false));
        actions.Children.Add(Ui.Button(Localization.T("Cancel"), prompt.Close, false));
        actions.Children.Add(Ui.Button(Localization.T("Apply colour"), () =>
        {
            var colour = LetterFonts.Colour(hex.Text);
            // An unreadable value leaves the dialog open and shows the hint, so nothing is applied
            // until the value is corrected.
            if (colour == null) { error.Text = Localization.T("Use a six-digit colour, for example #137CB8."); return; }
            Apply(colour);
        }, true));
        prompt.Content = new StackPanel { Margin = new Thickness(20), Spacing = 9 }.Add(
            Ui.Text(Localization.T(highlight ? "A little highlight." : "Choose your ink."), 22),
            palette,
            Ui.Text(Localization.T("Custom colour"), 11),
            hex,
            preview,
            error,
            actions);
        // Awaits the modal dialog, so FocusSelection runs only after it has closed.
        await prompt.ShowDialog(owner);
        document.FocusSelection();
    }

    /// <summary>
    /// Opens a modal hyperlink dialog. The text field starts with the selected text and the address
    /// field with the current link, or empty if there is none. "Remove link" clears the link format
    /// with a null value.
    /// </summary>
    private async void AddLink()
    {
        var prompt = window.Dialog(Localization.T("Add a hyperlink"), 500, 400, false);
        var label = Ui.Input(Localization.T("Text to display"), document.SelectedText, false);
        var address = Ui.Input("https://example.com", document.CurrentStyle.Link ?? "", false);
        var error = Ui.Text("", 11, Brushes.Firebrick);
        var actions = new WrapPanel();
        actions.Children.Add(Ui.Button(Localization.T("Remove link"), () => { document.Format("link", null); prompt.Close(); }, false));
        actions.Children.Add(Ui.Button(Localization.T("Cancel"), prompt.Close, false));
        actions.Children.Add(Ui.Button(Localization.T("Insert link"), () =>
        {
            // The dialog closes only if document.Link returns without error. Any exception's
            // message is shown in the dialog, which stays open so the input can be corrected.
            try { document.Link(label.Text ?? "", address.Text ?? ""); prompt.Close(); }
            catch (Exception exception) { error.Text = exception.Message; }
        }, true));
        prompt.Content = new StackPanel { Margin = new Thickness(22), Spacing = 10 }.Add(
            Ui.Text(Localization.T("Make your words go somewhere."), 21),
            Ui.Text(Localization.T("Text to display"), 11), label,
            Ui.Text(Localization.T("Website or email address"), 11), address,
            error, actions);
        await prompt.ShowDialog(owner);
        document.FocusSelection();
    }
    }

    /// <summary>
    /// Collects check results for QA runs. Verify throws with the check's name as its message when
    /// the condition is false; otherwise it adds the name to checks, so the list holds the passed
    /// checks in the order they ran.
    /// </summary>
    private sealed class QaChecks
    {
        public List<string> checks;
        public MainWindow main;

        internal void Verify(bool condition, string name)
        {
            if (!condition) throw new Exception(name);
            checks.Add(name);
        }

        /// <summary>
        /// Confirms the button is enabled, recording that as its own check, then raises ClickEvent
        /// on it directly instead of simulating pointer input.
        /// </summary>
        internal void Click(Window window, string name)
        {
            var button = FindButton(window, name);
            Verify(button.IsEnabled, name + " enabled");
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        }

        /// <summary>
        /// A missing dialog (null) counts as not visible.
        /// </summary>
        internal bool CorporateDialogVisible() => main.corporateDialog?.IsVisible ?? false;

        internal bool CorporateDialogStillVisible() => main.corporateDialog?.IsVisible ?? false;
    }

    /// <summary>
    /// Answers CorporateClient requests in process for QA. Respond records each route and returns
    /// JSON built from fixed values. The remaining methods inspect the dialog, the opened URI, the
    /// download count and the installed stationery to report each step.
    /// </summary>
    private sealed class QaCorporateFixture
    {
        public List<string> requests;
        public CorporateOrder order;
        public CorporateBrief submitted;
        public Uri opened;
        public Window dialog;
        public int downloads;
        public StationeryPack pack;
        public QaChecks checks;

        internal CorporateClient CreateClient() => new CorporateClient(Respond);

        /// <summary>
        /// The offer route returns a ready offer, the orders route returns a list holding only the
        /// fixture's order, and any other route returns an object carrying a url. Bodies sent to
        /// routes ending in "checkout" are kept as the submitted CorporateBrief; the cast throws if
        /// the body is of another type. The value is serialised to UTF-8 JSON and returned as an
        /// already completed task.
        /// </summary>
        internal Task<byte[]> Respond(string route, object body, CancellationToken ct)
        {
            requests.Add(route);
            object value = route switch
            {
                "/v1/corporate/offer" => new CorporateOffer(true, 24900, "usd", true, 3, 5, 10),
                "/v1/corporate/orders" => new CorporateOrderList([order]),
                _ => new { url = "https://checkout.stripe.com/c/pay/corporate-fixture" }
            };
            if (route.EndsWith("checkout")) submitted = (CorporateBrief)body;
            return Task.FromResult(Encoding.UTF8.GetBytes(Json.Write<object>(value)));
        }

        internal void Open(Uri uri) => opened = uri;

        internal bool OrderLoaded() => Texts(dialog).Contains("Being designed");

        internal bool LinkOpened() => opened != null;

        internal bool NoteShown() => Texts(dialog).Contains(order.Note);

        internal void CountDownload() => downloads++;

        internal bool DownloadCompleted() => Texts(dialog).Contains("Your collection is ready");

        /// <summary>
        /// Looks for a window owned by the dialog with this exact title.
        /// </summary>
        internal bool InstallerOpened() => dialog.OwnedWindows.Any(w => w.Title == "Install company stationery");

        /// <summary>
        /// Reads the main window's stored settings and reports whether any custom stationery
        /// carries the fixture pack's id.
        /// </summary>
        internal bool StationeryInstalled() => checks.main.store.Settings.CustomStationery.Any(IsPack);

        internal bool IsPack(StationeryTemplate s) => s.PackId == pack.Id;

        internal bool MatchesPack(StationeryTemplate s) => s.PackId == pack.Id;
    }

    private sealed partial class CorporateDialogState
    {
        public MainWindow main;
        public StackPanel signIn;
        public Button purchase;
        public CorporateOffer offer;
        /// <summary>
        /// Set only by Run while an action is in progress. It blocks further Run calls, disables
        /// purchase and suppresses the refresh on activation.
        /// </summary>
        public bool busy;
        public TextBlock ready;
        /// <summary>
        /// Cancelled when the dialog closes; after that, Run returns immediately.
        /// </summary>
        public CancellationTokenSource cancel;
        public int generation;
        public StackPanel orders;
        public Window dialog;
        public TextBlock status;
        public bool chooseOrders;
        public TabControl tabs;
        public StackPanel controls;
        public TextBox email;
        public string challenge;
        public TextBox code;
        public TextBox business;
        public TextBox website;
        public TextBox brief;
        public DispatcherTimer timer;
        public Bitmap example;

        /// <summary>
        /// In QA mode a flag on the main window decides. Otherwise a null membership counts as
        /// signed out.
        /// </summary>
        internal bool SignedIn() => Program.IsQa ? main.corporateSignedInForQa : main.membership?.SignedIn == true;

        /// <summary>
        /// A QA client factory takes priority. If there is none, or it returns null, a client is
        /// built from the membership; with no membership the result is null.
        /// </summary>
        internal CorporateClient? Client() =>
            main.corporateClientForQa?.Invoke() ?? (main.membership == null ? null : new CorporateClient(main.membership));

        /// <summary>
        /// True on macOS, for an order with an empty DeliveryUrl, or when subscription features are
        /// absent and CorporateDelivery reports the order natively ready.
        /// </summary>
        internal bool OpenDelivery(CorporateOrder order) =>
            OperatingSystem.IsMacOS() || order.DeliveryUrl.Length == 0 ||
            (!main.HasSubscriptionFeatures && CorporateDelivery.NativeReady(order));

        /// <summary>
        /// Recomputes the sign-in panel, the purchase button and the ready text from current state,
        /// and Run calls it at each transition. Example: signed in, offer Ready, not busy, but
        /// offline outside QA, so purchase stays disabled.
        /// </summary>
        internal void Refresh()
        {
            signIn.IsVisible = !SignedIn();
            if (purchase != null) purchase.IsEnabled = SignedIn() && offer?.Ready == true && !busy &&
                (!main.settings.Offline || Program.IsQa);
            ready.Text = SignedIn()
                ? offer?.Ready == true ? Localization.T("Secure one-time checkout. Your TORTERIX app membership stays separate.") : Localization.T("You are signed in. Corporate ordering will be available when the service is enabled.")
                : Localization.T("Sign in with your TORTERIX account. Connecting a mailbox does not create an TORTERIX account.");
        }

        /// <summary>
        /// Runs one corporate action at a time. The call is ignored while another action is running
        /// or after the dialog has closed. Offline outside QA, the action is skipped and a message
        /// shown instead. Cancellation ends the action silently, and any other exception becomes a
        /// friendly status message. The finally block re-enables the controls even when the action
        /// fails.
        /// </summary>
        internal async Task Run(Func<Task> action)
        {
            if (busy || cancel.IsCancellationRequested) return;
            if (main.settings.Offline && !Program.IsQa)
            {
                status.Text = Localization.T("Go online to refresh corporate orders or use checkout. Your design brief remains on this PC.");
                Refresh();
                return;
            }
            busy = true;
            controls.IsEnabled = false;
            status.Text = "";
            Refresh();
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                status.Text = Friendly(exception);
            }
            finally
            {
                busy = false;
                controls.IsEnabled = true;
                Refresh();
            }
        }

        internal void StartSignIn()
        {
            // Run handles the action's exceptions itself, so the returned task is discarded.
            _ = Run(RequestSignIn);
        }

        internal void VerifyCode()
        {
            _ = Run(VerifySignIn);
        }

        internal void SubmitBrief()
        {
            _ = Run(CorporateCheckout);
        }

        internal void RefreshOrders()
        {
            _ = Run(RefreshCorporateDesign);
        }

        internal void OpenLetters()
        {
            main.OpenCreativeLibrary("Letters", dialog, null);
        }

        /// <summary>
        /// The method is async void, so every exception is caught here and shown in the status
        /// line. Picking nothing, or a file without a local path, returns quietly without
        /// installing.
        /// </summary>
        internal async void InstallDesignerStationery()
        {
            try
            {
                var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Localization.T("Install company stationery"),
                    AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType("TORTERIX stationery pack") { Patterns = ["*.torterixstationery"] }]
                });
                var file = files.FirstOrDefault();
                var path = file == null ? null : file.TryGetLocalPath();
                if (path != null) await main.InstallStationeryPack(path, dialog);
            }
            catch (Exception exception) { status.Text = Friendly(exception); }
        }

        internal void Close()
        {
            dialog.Close();
        }

        internal void OnActivated(object? sender, EventArgs e)
        {
            // The offline check is made here as well, so that activating the window while offline
            // does not set Run's offline message each time.
            if (SignedIn() && !busy && dialog.IsActive && !main.settings.Offline) _ = Run(RefreshCorporateDesign);
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            // Stops the timer and cancels, so pending Run calls return early. Clearing
            // corporateDialog makes the QA visibility checks report false, and the example bitmap,
            // if loaded, is released.
            timer.Stop();
            cancel.Cancel();
            main.corporateDialog = null;
            example?.Dispose();
        }
    }
}

internal static class PanelExtensions
{
    /// <summary>
    /// Adds the children in order and returns the panel, so a dialog's content can be built in one
    /// expression.
    /// </summary>
    public static T Add<T>(this T panel, params Control[] children) where T : Panel
    {
        foreach (var child in children) panel.Children.Add(child);
        // Returns the panel as its own type T, so a StackPanel built this way can still be
        // assigned and used as a StackPanel.
        return panel;
    }
}
