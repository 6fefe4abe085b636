/*
 * Drives the membership dialog inside the main window: it switches between a plain sign-in path
 * and a purchase path for a standard or VIP tier, relabels the dialog to match, and hands
 * signed-in members to hosted checkout. The fields purchasing, purchaseTier, vipIntroductory and
 * challenge carry state between calls. AccountMenu redraws every label from that state, so each
 * entry point sets it first. Sign-in runs in order: SendMembershipCode stores a challenge,
 * VerifyMembershipAccount redeems it, then either checkout or a licence refresh follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    private sealed partial class MembershipDialogHandler
    {
    /// <summary>
    /// Rebuilds the visible dialog from the Host membership view and the purchase fields; it
    /// changes only control properties, so it can run again after any state change.
    /// </summary>
    void AccountMenu()
    {
        var look = Host.MembershipView;
        // Only a signed-out purchase gets a locally built pass; otherwise the Host view is shown.
        // For example, VIP with vipIntroductory gives "US$65" and "FIRST YEAR", VIP without it
        // gives "US$99" and "PER YEAR", and standard gives "US$45".
        pass.Child = Host.MembershipPass(purchasing && !look.SignedIn ? new MembershipLook("purchase", Localization.T(purchaseTier == "vip" ? "PREMIUM VIP" : "ANNUAL MEMBERSHIP"), Localization.T("Activate membership"), Localization.T("Your next year. A little happier."), Localization.T("Your TORTERIX account connects your membership to you. Verify your email, then choose your subscription in secure checkout."), purchaseTier == "vip" ? vipIntroductory ? "US$65" : "US$99" : "US$45", Localization.T(purchaseTier == "vip" && vipIntroductory ? "FIRST YEAR" : "PER YEAR"), "#287FA6", "#EFF7FC", null, false, "") : look);
        var signedIn = look.SignedIn;
        var licensed = look.Mode == "licensed";
        // A licensed or verifying view gets a 500 height and every other mode gets 820, both
        // capped by the dialog's MaxHeight.
        dialog.Height = Math.Min(dialog.MaxHeight, licensed || look.Mode == "verify" ? 500 : 820);
        accountExpander.IsVisible = !signedIn;
        accountCard.IsVisible = signedIn;
        accountLabel.Text = look.Email.Length > 0 ? look.Email : Localization.T("Signed in on this computer");
        // While purchasing, the offer stays hidden until the account is signed in, so checkout
        // cannot start before verification.
        offer.IsVisible = !licensed && look.Mode != "verify" && (!purchasing || signedIn);
        accountExpander.Header = purchasing ? Localization.T("Start your annual membership") : look.Mode == "expired" ? Localization.T("Create an account or sign in") : Localization.T("Already have a licence? Sign in");
        if (look.Mode == "expired" && !signedIn) accountExpander.IsExpanded = true;
        // Because && binds tighter than ||, this shows billing when a signed-in client's status
        // isn't "none", or when the design preview is in licensed mode.
        billing.IsVisible = client?.SignedIn == true && client.State.BillingStatus != "none" || Host.membershipDesignPreview?.Mode == "licensed";
        accountHelp.Text = purchasing
            ? Localization.T("1. Verify your email.  2. Continue to secure checkout.\nUse an email you can open. We’ll create your TORTERIX account if needed. You don’t need an existing licence. No charge until checkout.") + "\n" + Localization.T(purchaseTier == "vip" ? vipIntroductory ? "Premium VIP: US$65 first year, then US$99/year automatically until canceled." : "Premium VIP: US$99/year automatically until canceled." : "Standard: US$45/year. Character packs are separate.")
            : Localization.T("Your email. One simple sign-in code.");
        requestCode.Content = purchasing ? Localization.T("Email me a verification code") : Localization.T("Email me a sign-in code");
        verifyAccount.Content = purchasing ? Localization.T("Verify & continue to checkout") : Localization.T("Verify account");
        code.PlaceholderText = purchasing ? Localization.T("Six-digit verification code") : Localization.T("Six-digit sign-in code");
        transfer.IsVisible = !purchasing;
        existingLicence.IsVisible = purchasing;
        // The button reads as a checkout step only in standard purchase mode; in every other case
        // it keeps the activation wording.
        activate.Content = purchasing && purchaseTier == "standard" ? Localization.T("Continue to secure checkout · US$45/year") : Localization.T("Activate annual membership · US$45/year");
        vipActivate.Content = purchasing && purchaseTier == "vip" ? Localization.T(vipIntroductory ? "Continue to VIP checkout · US$65 first year" : "Continue to VIP checkout · US$99/year") : Localization.T(vipIntroductory ? "Choose Premium VIP · US$65 first year" : "Choose Premium VIP · US$99/year");
        vipAmount.Text = vipIntroductory ? "US$65" : "US$99";
        vipRegular.IsVisible = vipIntroductory;
        vipYear.Text = Localization.T(vipIntroductory ? "FIRST YEAR" : "PER YEAR");
        vipTerms.Text = Localization.T(vipIntroductory ? "US$65 first year, then US$99/year automatically until canceled. Manage renewal anytime." : "US$99/year automatically until canceled. Your signup offer has already been used. Manage renewal anytime.");
        Host.UpdateMembershipBadge();
    }

    /// <summary>
    /// The tier and purchasing flag are set before AccountMenu or checkout reads them.
    /// </summary>
    async Task StartStandardPurchase()
    {
        purchaseTier = "standard";
        purchasing = true;
        // A signed-out user has any earlier challenge and code cleared, so a fresh email code is
        // needed before VerifyMembershipAccount can continue to checkout.
        if (client?.SignedIn != true)
        {
            challenge = null;
            code.Text = "";
            transfer.IsChecked = false;
            AccountMenu();
            accountExpander.IsExpanded = true;
            email.Focus();
            feedback.Text = Localization.T("Start with your email above. We’ll verify it, then open secure checkout.");
            return;
        }

        await CheckoutSignedInMember();
    }

    async Task StartVipPurchase()
    {
        purchaseTier = "vip";
        purchasing = true;
        if (client?.SignedIn != true)
        {
            challenge = null;
            code.Text = "";
            transfer.IsChecked = false;
            AccountMenu();
            accountExpander.IsExpanded = true;
            email.Focus();
            feedback.Text = Localization.T("Verify your email to start Premium VIP. US$65 first year, then US$99/year automatically until canceled.");
            return;
        }

        await CheckoutSignedInMember();
    }

    /// <summary>
    /// Checks the live billing offer against the advertised prices before opening any checkout
    /// page. Every mismatch throws before OpenBilling, so no payment page opens.
    /// </summary>
    async Task CheckoutSignedInMember()
    {
        if (client?.SignedIn != true) throw new InvalidOperationException(Localization.T("Verify your email to continue to checkout."));
        if (client.Paid) { feedback.Text = Localization.T("Your licence is already active. No new subscription is needed."); return; }
        // Refreshing first means the offer reflects the current licence, and AccountMenu redraws
        // the dialog.
        await PrepareMembershipClient();
        var offer = await client.Billing(Host.lifetime.Token);
        if (purchaseTier == "vip")
        {
            var vip = offer.Vip;
            // Each VIP field must match: regular and renewal amounts of 9900, usd, yearly, and an
            // amount of 6500 when introductory or 9900 otherwise. These are the figures the labels
            // show as US$65 and US$99.
            if (vip is null || !vip.Ready || vip.RegularAmount != 9900 || vip.RenewalAmount != 9900 || vip.Currency != "usd" || vip.Interval != "year" || vip.Amount != (vip.Introductory ? 6500 : 9900))
                throw new InvalidOperationException(Localization.T("Premium VIP checkout is not available. You have not been charged."));
            // If the dialog promised the first-year price but the account can't get it, it returns
            // without checkout. Clearing the flag lets the next call accept the regular price and
            // pass this check.
            if (vipIntroductory && !vip.Introductory)
            {
                vipIntroductory = false;
                feedback.Text = Localization.T("This account has already used its signup offer. Premium VIP is US$99/year. Choose Continue to VIP checkout to accept this price.");
                return;
            }
            vipIntroductory = vip.Introductory;
            var uri = await client.OpenBilling(false, Host.lifetime.Token, "vip");
            // The returned address is opened first, then the Host starts waiting for the payment
            // to be confirmed.
            Host.OpenMembershipBilling(uri); Host.AwaitMembershipPayment();
            feedback.Text = Localization.T(vipIntroductory
                ? "Complete the US$65 first-year checkout. Renewal is US$99/year automatically until canceled. Your app and all character packs activate after verified payment."
                : "Complete the US$99/year checkout. Your app and all character packs activate after verified payment.");
        }
        else
        {
            // The standard offer must be ready, 4500, usd and yearly, which are the figures the
            // labels show as US$45.
            if (!offer.Ready || offer.Amount != 4500 || offer.Currency != "usd" || offer.Interval != "year") throw new InvalidOperationException(Localization.T($"Annual membership checkout is not available. You have not been charged."));
            var uri = await client.OpenBilling(false, Host.lifetime.Token, "standard");
            Host.OpenMembershipBilling(uri); Host.AwaitMembershipPayment();
            feedback.Text = Localization.T("Your account is ready. Complete the US$45/year checkout securely, then return here. Your licence refreshes automatically, or choose Refresh licence.");
        }
    }

    /// <summary>
    /// The membership is refreshed before the installation check, so the message is chosen from the
    /// updated Paid state.
    /// </summary>
    async Task RefreshMembershipAfterPurchase()
    {
        await Host.RefreshMembership(true);
        await Host.CheckInstallation(true);
        feedback.Text = client?.Paid == true ? Localization.T("Licence activated. Your inbox is ready.") : Localization.T("TORTERIX Free is ready. You can use one mailbox for as long as you like.");
    }

    async Task ManageMembershipBilling()
    {
        if (client?.SignedIn != true) throw new InvalidOperationException(Localization.T("Sign in first."));
        // Unlike checkout, this call passes true as the first argument and always names the
        // standard tier.
        var uri = await client.OpenBilling(true, Host.lifetime.Token, "standard");
        Host.OpenMembershipBilling(uri);
    }

    async Task VerifyMembershipAccount()
    {
        // A challenge exists only after SendMembershipCode has finished.
        if (client is null || challenge is null) throw new InvalidOperationException(Localization.T("Request your email code first."));
        // A null code becomes an empty string. Transfer is requested only outside purchase mode,
        // where its checkbox is visible.
        await client.VerifyCode(challenge, code.Text ?? "", !purchasing && transfer.IsChecked == true, Host.lifetime.Token);
        Host.AccountIdentityChanged();
        feedback.Text = client.Paid ? Localization.T("Your licence is active.") : Localization.T("Account verified. Subscribe below, or refresh if you already paid.");
        Host.ObserveMembershipActivation();
        await Host.CheckInstallation(true);
        // A purchase continues straight into checkout; otherwise the licence is refreshed and the
        // dialog redrawn.
        if (purchasing) await CheckoutSignedInMember(); else await PrepareMembershipClient();
    }

    async Task SendMembershipCode()
    {
        if (client is null) throw new InvalidOperationException(Localization.T("Membership is not configured."));
        // The request task is started before the Host is told the identity changed, and only then
        // awaited. A failed request leaves the old challenge in place.
        var request = client.RequestCode(email.Text ?? "", Host.lifetime.Token);
        Host.AccountIdentityChanged();
        challenge = await request;
        feedback.Text = purchasing ? Localization.T("Check your email for the TORTERIX code. Enter it below to continue to secure checkout.") : Localization.T("Check your email for the TORTERIX code. No password is needed.");
    }

    /// <summary>
    /// Ignored while busy. Otherwise it leaves purchase mode and clears the code state so that
    /// sign-in cannot lead to checkout.
    /// </summary>
    void ReadyMembershipAccount()
    {
        if (busy) return;
        purchasing = false;
        challenge = null;
        code.Text = "";
        transfer.IsChecked = false;
        feedback.Text = Localization.T("Sign in to check your existing licence. This does not open checkout.");
        AccountMenu();
        accountExpander.IsExpanded = true;
        email.Focus();
    }

    /// <summary>
    /// The celebration uses a VIP notice whose expiry is one year from now, in Unix milliseconds.
    /// </summary>
    void ClaimRewarded() => Host.ShowActivationCelebration(new ActivationNotice("vip", DateTimeOffset.Now.AddYears(1).ToUnixTimeMilliseconds(), false), true);
    void CloseMembership() => dialog.Close();
    /// <summary>
    /// Redraws the dialog without clearing the challenge, and does nothing while busy.
    /// </summary>
    void CancelAccountRequest() { if (!busy) AccountMenu(); }
    /// <summary>
    /// Drops the Host's references to this dialog and its change callback.
    /// </summary>
    void ClearMemberDialog(object? sender, EventArgs e) { Host.membershipChanged = null; Host.membershipDialog = null; }
    /// <summary>
    /// Brings the verified client's licence up to date and shows the signed-in state in the
    /// dialog.
    /// </summary>
    async Task PrepareMembershipClient()
    {
        await Host.RefreshMembership(true);
        AccountMenu();
    }
    }

    /// <summary>
    /// Descriptions of passed Expect checks, in the order they passed.
    /// </summary>
    List<string> checks = new();
    /// <summary>
    /// Counts calls to DisabledExternalMail. It is changed with Interlocked so that concurrent
    /// calls are not lost.
    /// </summary>
    int networkAttempts;

    /// <summary>
    /// A false condition throws with the description, and that check is not recorded in checks.
    /// </summary>
    void Expect(bool ok, string description)
    {
        if (!ok) throw new Exception(description);
        checks.Add(description);
    }

    /// <summary>
    /// Counts the attempt and returns a fixed message in place of sending mail.
    /// </summary>
    string DisabledExternalMail()
    {
        Interlocked.Increment(ref networkAttempts);
        return "External mail disabled during menu QA.";
    }
}
