/*
 * Drives the corporate-design part of the account dialog: email-code sign-in, checkout of a
 * corporate brief, and a rebuilt list of design orders with download buttons. Sign-in runs in two
 * steps: RequestSignIn stores the challenge that VerifySignIn needs, and a successful verification
 * goes through UpdateMembership into RefreshCorporateDesign. Every step shares the dialog's
 * cancellation token, its status text and the owning window's membership and profile state. The
 * order list is rebuilt only while the profile generation, the paper owner and the token still
 * match the values taken when the refresh began.
 */
using System;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class CorporateDialogState
    {
    // --- corporate document design ---------------------------------------
    private async Task RequestSignIn()
    {
        if (main.membership == null) throw new InvalidOperationException(Localization.T("Account sign-in is unavailable."));
        // The code request is started first and awaited after the identity change is announced, so
        // the returned challenge is stored only once the request completes.
        var request = main.membership.RequestCode(email.Text ?? "", cancel.Token);
        main.AccountIdentityChanged();
        challenge = await request;
        status.Text = Localization.T("Check your email for the TORTERIX sign-in code. Signing in does not purchase anything.");
    }
    private async Task VerifySignIn()
    {
        // Without a stored challenge from RequestSignIn, verification fails before anything is
        // sent.
        if (main.membership == null || challenge == null) throw new InvalidOperationException(Localization.T("Request a sign-in code first."));
        await main.membership.VerifyCode(challenge, code.Text ?? "", false, cancel.Token);
        main.AccountIdentityChanged();
        await UpdateMembership();
    }
    private async Task CorporateCheckout()
    {
        var client = Client() ?? throw new InvalidOperationException(Localization.T("Account sign-in is unavailable."));
        var request = new CorporateBrief(business.Text ?? "", website.Text ?? "", brief.Text ?? "");
        var url = await client.Checkout(request, cancel.Token);
        // The brief is saved only after a checkout URL comes back, so a failed checkout leaves the
        // stored brief unchanged.
        main.store.SetState("corporate:brief", request);
        main.OpenMembershipBilling(url);
        status.Text = Localization.T("Secure checkout is open. Your order appears here once payment is confirmed. Return here to follow the design progress.");
    }
    private async Task RefreshCorporateDesign()
    {
        // The paper owner is captured before the network calls so that a change of owner during
        // them can be detected below.
        var corporate = Client(); var owner = main.PaperOwner;
        if (corporate == null || !SignedIn()) { Refresh(); return; }
        offer = await corporate.Offer(cancel.Token);
        var items = await corporate.Orders(cancel.Token);
        // Results are dropped if the profile changed, the dialog was cancelled or the owner
        // changed while the orders were loading.
        if (generation != main.profileGeneration || cancel.IsCancellationRequested || owner != main.PaperOwner) return;
        await main.ApplyPurchasedPaperOrders(items, cancel.Token);
        if (generation != main.profileGeneration || cancel.IsCancellationRequested) return;
        // The old entries are cleared only after both fetches and the purchase step succeed, so an
        // exception leaves the previous list on screen.
        orders.Children.Clear();
        if (items.Count == 0) orders.Children.Add(CorporateText(Localization.T("Your corporate design orders will appear here after checkout is confirmed, or after an owner grant."), 12, Ui.Muted));
        foreach (var order in items)
        {
            var column = Ui.Column(
                CorporateText(order.Business, 19, brush: null), CorporateText($"{Localization.T(order.Progress)} · {Localization.T(order.Payment)}", 12, Ui.Blue),
                CorporateText($"{DateTimeOffset.FromUnixTimeMilliseconds(order.CreatedAt).ToLocalTime():dd MMM yyyy HH:mm} · {order.Email}", 11, Ui.Muted));
            if (order.Note.Length > 0) column.Children.Add(CorporateText(order.Note, 12, null));
            if (order.CanDownload)
            {
                var download = Ui.Button(Localization.T("Download your finished pack"), async () => {
                    try {
                        // OpenDelivery picks between downloading and installing the native pack,
                        // or opening the delivery address externally; any failure is shown in the
                        // status line.
                        if (OpenDelivery(order)) await main.InstallStationeryPack(await CorporateDelivery.Download(order, main.profile, cancel.Token, main.corporateDeliveryForQa), dialog);
                        else WindowsDesktop.Open(CorporateClient.Delivery(order).AbsoluteUri);
                    } catch (Exception e) { status.Text = Friendly(e); }
                }, true);
                // The button is enabled only when the chosen delivery route is ready: a native
                // pack or a non-empty delivery URL.
                download.IsEnabled = OpenDelivery(order) ? CorporateDelivery.NativeReady(order) : order.DeliveryUrl.Length > 0;
                if (System.OperatingSystem.IsMacOS() && !download.IsEnabled) column.Children.Add(CorporateText(Localization.T("A Mac-compatible stationery delivery is being prepared."), 12, Ui.Muted));
                column.Children.Add(download);
                // The hash shown belongs to the same delivery the button uses.
                var hash = CorporateText($"SHA-256: {(OpenDelivery(order) ? order.NativePackSha256 : order.DeliverySha256)}", 9, Ui.Muted);
                hash.TextWrapping = TextWrapping.Wrap;
                column.Children.Add(hash);
            }
            orders.Children.Add(new Border { Background = Brushes.White, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(16), Child = column });
        }
        // Switches to the orders tab once, and only when orders exist.
        if (chooseOrders && items.Count > 0) { tabs.SelectedIndex = 1; chooseOrders = false; }
        Refresh();
    }

    internal async void OpenCorporateDesignExample()
    {
        var letterhead = main.Dialog(Localization.T("HARBORLINE STUDIO — letterhead example"), 660, 760, false);
        // The bitmap stays alive until the dialog closes, because the await sits inside the using
        // scope.
        using var bitmap = new Bitmap(MediaPath("assets/corporate/adl-letterhead-example.webp"));
        letterhead.Content = new ScrollViewer { Content = new Image { Source = bitmap, MaxWidth = 620, Stretch = Avalonia.Media.Stretch.Uniform } };
        await letterhead.ShowDialog(dialog);
    }

    /// <summary>
    /// After a verified sign-in the licence and the corporate orders are read again.
    /// </summary>
    private async Task UpdateMembership()
    {
        await main.RefreshMembership(true);
        await RefreshCorporateDesign();
    }
    }
}
