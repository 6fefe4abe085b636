/*
 * Builds and runs the modal corporate design commission dialog: a brief form, an email sign-in
 * with a one-time code, a list of the user's orders and a footer for installing delivered
 * letterheads. The two sign-in buttons and the order poll share a busy flag and a snapshot of the
 * profile generation, so at most one of them runs at a time and late results from another profile
 * are dropped. Verifying the code stores the account and access key, then starts an order from the
 * current brief; only that started order lets the purchase button begin payment. Closing the
 * dialog cancels pending requests, stops polling and releases the example image.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
namespace Torterix.Desktop;
public sealed partial class MainWindow
{
    internal async Task CorporateSettings()
    {
        // Only one corporate dialog exists at a time; a second call brings the open one forward
        // and returns at once.
        if (corporateDialog is not null) { corporateDialog.Activate(); return; }
        Window dialog = Dialog(Localization.T("Corporate Design Pack"), 950, 780, false);
        // The field is set before any await so a repeat call sees the open dialog; the Closed
        // handler clears it again.
        corporateDialog = dialog; dialog.MinWidth = 650; dialog.Background = Ui.Canvas;
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Polls the order list every 25 seconds while the dialog is open.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(25) };
        // Snapshot compared after each await; if the profile changed meanwhile, the result is
        // ignored.
        int generation = profileGeneration;
        var status = CorporateText("", 12, Ui.Coral); status.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        StackPanel orders = new() { Spacing = 12 }, controls = new() { Spacing = 13 }, signIn = new() { Spacing = 8 };
        // Prefills the form from the saved brief, or with empty fields when none is stored.
        CorporateBrief saved = store.GetState<CorporateBrief>("corporate:brief") ?? new("", "", "");
        TextBox business = Ui.Input(Localization.T("Your business name"), saved.Business, false); business.MaxLength = 160; business.Name = "CorporateBusiness";
        TextBox website = Ui.Input("https://yourbusiness.com", saved.Website, false); website.MaxLength = 300; website.Name = "CorporateWebsite";
        TextBox brief = Ui.Input(Localization.T("Your colours, your style and the occasions for your five e-cards…"), saved.Brief, false);
        brief.AcceptsReturn = true; brief.TextWrapping = Avalonia.Media.TextWrapping.Wrap; brief.MinHeight = 95; brief.MaxLength = 4000; brief.Name = "CorporateBrief";
        // Gives each brief field an accessible name equal to its control Name.
        foreach (TextBox field in new[] { business, website, brief }) Avalonia.Automation.AutomationProperties.SetName(field, field.Name);
        TextBox email = Ui.Input(Localization.T("Your TORTERIX account email"), "", false);
        TextBox code = Ui.Input(Localization.T("Six-digit sign-in code"), "", false); code.MaxLength = 6;
        // challenge receives the id from the code request; offer holds the order started after
        // verification and gates the purchase button.
        string challenge = null!; bool busy = false; Order? offer = null;
        var ready = CorporateText(Localization.T("Sign in to submit your brief and see your corporate orders."), 12, Ui.Muted); ready.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        Button purchase = null!;
        signIn.Children.Add(CorporateText(Localization.T("Your TORTERIX account"), 16));
        signIn.Children.Add(email);
        signIn.Children.Add(Ui.Button(Localization.T("Email me a sign-in code"), async () => {
            if (busy) return; busy = true; try {
                // An invalid address throws here and the catch below shows the message in the
                // status line.
                if (!Email(email.Text)) throw new InvalidOperationException(Localization.T("Please enter a valid email address."));
                CorporateChallenge value = await store.Catalog.RequestLoginChallenge(email.Text, cancel.Token);
                // Returning early still runs finally, so busy is cleared even when the result is
                // discarded.
                if (generation != profileGeneration) return; challenge = value.Id; status.Foreground = Ui.Green; status.Text = Localization.T("Code sent. Check your inbox.");
            } catch (Exception e) { status.Foreground = Ui.Coral; status.Text = e.Message; } finally { busy = false; }
        }));
        signIn.Children.Add(code);
        signIn.Children.Add(Ui.Button(Localization.T("Verify account"), async () => {
            // The address is captured before awaiting so later edits to the box cannot change
            // which account is saved.
            if (busy) return; busy = true; string mail = email.Text; try {
                VerifiedCorporateAccount account = await store.Catalog.VerifyCorporateLogin(mail, challenge, code.Text, cancel.Token);
                if (generation != profileGeneration) return;
                await store.SetState("corporate:account", new CorporateAccount(mail, account.CustomerId));
                // The returned access key becomes the app licence in both stored state and
                // settings; clearing the fields stops the used code from being sent again.
                await store.SetState("accessKey:licence", new AccessKey(account.AccessKey)); settings.Licence = account.AccessKey; store.Settings = settings; email.Text = challenge = code.Text = "";
                // Sent with whatever the brief fields hold now; if this throws, offer stays null
                // and the purchase button does nothing.
                offer = await store.Catalog.StartCorporateOrder(new CorporateOrderRequest(business.Text, website.Text, brief.Text), account.AccessKey);
                ready.Foreground = Ui.Blue; ready.Text = Localization.T("Your commission is ready. Begin secure payment when you are ready.");
            } catch (Exception e) { status.Foreground = Ui.Coral; status.Text = e.Message; } finally { busy = false; }
        }));
        Grid hero = new() { ColumnDefinitions = new("*,210"), ColumnSpacing = 25 };
        var text = Ui.Column(CorporateText(Localization.T("ASIA DESIGN LAB / CUSTOM BUSINESS DESIGN"), 9, Ui.Blue), CorporateText(Localization.T("Your brand. Beautifully sent."), 30), CorporateText(Localization.T("Three letterheads. Five complete e-cards. Ten matching stickers. Designed around your business."), 15), CorporateText(Localization.T("US$249 · one time"), 25, Ui.Coral), CorporateText(Localization.T("A custom design commission, with no annual pack renewal. Your TORTERIX app licence is separate."), 12, Ui.Muted));
        hero.Children.Add(text);
        Avalonia.Media.Imaging.Bitmap? example = null;
        try {
            // A missing or unreadable image is ignored and the hero shows text only.
            example = new(MediaPath("assets/corporate/adl-letterhead-example.webp"));
            var image = new Avalonia.Controls.Image { Source = example, Width = 180, Height = 245, Stretch = Avalonia.Media.Stretch.Uniform };
            Grid.SetColumn(image, 1); hero.Children.Add(image);
        } catch { }
        controls.Children.Add(hero);
        controls.Children.Add(Ui.Button(Localization.T("View the ASIA DESIGN LAB example"), () => { GalleryDialog dialog = new([new CorporateGalleryEntry(MediaPath("assets/corporate/adl-letterhead-example.webp"), ["ASIA DESIGN LAB / Letterhead", "ASIA DESIGN LAB", "Custom Business Design Studio", "Created for the ASIA DESIGN LAB brand concept", "Limited giveaway: first 5 customers receive this pack in the US$69 tier."])], 950, 700); dialog.ShowDialog(this); }));
        controls.Children.Add(ready);
        controls.Children.Add(signIn);
        StackPanel brandControls = Ui.Column(CorporateText(Localization.T("YOUR BUSINESS BRIEF"), 10, Ui.Muted), business, website, brief);
        // Clicks are ignored until verification has produced an order; payment gets a callback
        // that clears offer afterwards.
        purchase = Ui.Button(Localization.T("Order corporate design · US$249 one time"), () => { if (offer is not null) PayCorporateOrder(offer, status, () => offer = null); }, true);
        brandControls.Children.Add(purchase);
        brandControls.Children.Add(CorporateText(Localization.T("We agree the brief and delivery schedule with you. Your designs are not an instant stock-art download."), 11, Ui.Muted));
        StackPanel orderControls = Ui.Column(Ui.Button(Localization.T("Refresh orders"), () => { status.Text = ""; RefillCorporateOrders(orders); }), orders);
        TabControl tabs = new();
        tabs.Items.Add(new TabItem { Header = Localization.T("Start a commission"), Content = brandControls });
        tabs.Items.Add(new TabItem { Header = Localization.T("Your orders"), Content = orderControls });
        controls.Children.Add(tabs);
        controls.Children.Add(status);
        Grid root = new() { RowDefinitions = new("*,Auto") };
        // Horizontal scrolling is off so the wrapped text fits the dialog width.
        root.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = new Border { Padding = new(28), Child = controls } });
        WrapPanel footer = new() { Margin = new(22, 12) }; footer.Children.Add(Ui.Button(Localization.T("Your company letterheads"), () => TransparentSheetDialog.Show(this, "", 650, activeStationery: store.GetState<StationeryTemplate>("home:letterhead"))));
        footer.Children.Add(Ui.Button(Localization.T("Install delivered letterheads…"), async () => {
            await InstallCorporateItems(status, true);
        }));
        footer.Children.Add(Ui.Button(Localization.T("Close"), dialog.Close));
        Border bar = Ui.LineBorder(footer, null); Grid.SetRow(bar, 1); root.Children.Add(bar);
        dialog.Content = root;
        timer.Tick += async (_, _) => {
        // Skips a tick while the dialog is hidden, after a profile switch, or while a sign-in step
        // is running.
        if (!dialog.IsVisible || generation != profileGeneration || busy)
            return;
        try
        {
            await RefreshCorporate(orders);
        }
        catch (Exception ex)
        {
            status.Foreground = Ui.Coral;
            status.Text = ex.Message;
        }
    };
        // ShowDialog is started without awaiting so the refresh drain can run while the dialog is
        // up; the dialog task is awaited afterwards.
        dialog.Closed += (_, _) => { corporateDialog = null; cancel.Cancel(); timer.Stop(); (example as IDisposable)?.Dispose(); }; RefillCorporateOrders(orders); timer.Start(); Task showing = dialog.ShowDialog(this); await DrainCorporateRefreshes(() => RefreshCorporate(orders));
        await showing;
    }
}
