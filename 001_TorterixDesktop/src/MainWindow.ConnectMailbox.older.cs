/*
 * Runs the connect-mailbox dialog's main button as a small state machine over two captured locals.
 * While `manual` is set, a click goes back to automatic setup. While `found` is set, a click
 * finishes the account from that result. Otherwise a click tries a known provider profile, then
 * network detection plus a mailbox probe, and finally shows a manual server panel. A cancellation
 * source linked to the window lifetime is published in accountSetupCancellation and cancelled when
 * the dialog closes. The password box is cleared after each attempt unless a FinishAccount call on
 * an automatic path returned normally.
 */
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.Media;

namespace Torterix.Desktop;

// The first-commit handlers of ConnectMailbox (MainWindow.DesktopShell.cs) for "Find settings" and "Enter server
// settings manually…": provider profiles, an inline manual-server control and a probing detector
// that no file defines (ProviderProfile and its Result/ServerDescription, ManualServersControl,
// AutoConfigCancellation, MailEngine.ProviderDetector/Transport, HighConfidenceMailboxProbe,
// SecuritySecret, AccountSecurityMode, FinishAccount, ReturnToAutomatic,
// IsCurrentMailboxCredentialSetup, clearSensitiveText). The built ConnectMailbox runs the same
// dialog through its LoginFlow (MainWindow.FiltersAndLoginFlow.cs): Autoconfig discovery, the "Secure server settings"
// form (ManualServerForm), then the secure sign-in, verification and save.
public sealed partial class MainWindow : Window
{
    private async Task ConnectMailboxOlder(MailAccount? reconnect, Window dialog, TextBox name, TextBox email, TextBox password, TextBlock explanation, StackPanel panel, TextBlock error)
    {
        ProviderProfile.Result? found = null;
        ManualServersControl? manual = null;
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        accountSetupCancellation = cancel;
        // The catch lets closing the dialog proceed when the using-declared source has already
        // been disposed.
        dialog.Closed += (_, _) => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } };
        // Declared as null first so the click lambda can refer to its own button.
        Button? next = null;
        next = Ui.Button(Localization.T("Find settings"), async () =>
        {
            if (manual is not null)
            {
                await ReturnToAutomatic();
                return;
            }
            if (found is not null)
            {
                // Re-checks that the dialog and password box still belong to the current setup
                // before their text is used.
                if (!IsCurrentMailboxCredentialSetup(dialog, password))
                {
                    return;
                }
                string emailAddress = email.Text!.Trim();
                string mailboxPassword = password.Text ?? "";
                try
                {
                    await FinishAccount(dialog, found.Profile, name.Text ?? "", emailAddress, mailboxPassword, reconnect, found.Incoming, found.Outgoing, found.AutoConfigured);
                }
                finally
                {
                    // Runs even when FinishAccount throws, so the typed password does not stay in
                    // the box.
                    clearSensitiveText(password);
                }
                return;
            }
            if (next is null) { return; }
            // Hiding and disabling the button and password box blocks a second click while
            // detection is in progress.
            next.IsVisible = false;
            error.Text = "";
            password.IsEnabled = false;
            next.IsEnabled = false;
            string? automaticPassword = null;
            bool deferAutomaticStart = false;
            try
            {
                if (!IsCurrentMailboxCredentialSetup(dialog, password))
                {
                    return;
                }
                string mailbox = email.Text!.Trim();
                automaticPassword = password.Text ?? "";
                // The provider is looked up locally from the address and display name, before any
                // network lookup is tried.
                ProviderProfile? provider = ProviderProfile.Detect(mailbox, name.Text ?? "");
                if (provider is not null)
                {
                    if (!IsCurrentMailboxCredentialSetup(dialog, password))
                    {
                        automaticPassword = null;
                        return;
                    }
                    // Both the profile and the servers are patched with the reconnect account;
                    // PatchServer gets true for the incoming server and false for the outgoing
                    // one.
                    await FinishAccount(dialog, ProviderProfile.Patch(provider, reconnect), name.Text ?? "", mailbox, automaticPassword, reconnect, ProviderProfile.PatchServer(provider.Incoming, reconnect, true), ProviderProfile.PatchServer(provider.Outgoing, reconnect, false));
                    // Set only after FinishAccount returns, so the finally block leaves the
                    // password in place for the started account. If FinishAccount throws, it still
                    // clears it.
                    deferAutomaticStart = true;
                    return;
                }
                AutoConfigCancellation.Link lookupLink = new(cancel.Token);
                ProviderProfile.ServerDescription? probabilistic = null;
                try
                {
                    ProviderProfile.Result automatic = await engine.ProviderDetector.Detect(mailbox);
                    // The extra mailbox probe runs only when the detected result is marked
                    // Probabilistic; otherwise `probabilistic` stays null and the manual panel is
                    // offered.
                    probabilistic = automatic.Probabilistic ? await HighConfidenceMailboxProbe.Probe(engine.Transport, mailbox, lookupLink.Token) : null;
                    // Turns a cancellation that arrived after both awaits into an
                    // OperationCanceledException, which the catch below handles as a silent
                    // return.
                    lookupLink.ThrowIfCancelled();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    lookupLink.Dispose();
                }
                // If the dialog stopped being the current setup during the lookup, the password
                // reference is dropped and nothing is saved.
                if (!IsCurrentMailboxCredentialSetup(dialog, password)) { automaticPassword = null; }
                else if (probabilistic is not null)
                {
                    // The probed server becomes the incoming side, and a fallback server built
                    // from the address supplies the outgoing side.
                    await FinishAccount(dialog, ProviderProfile.Patch(ProviderProfile.FallbackProfile(mailbox), reconnect), name.Text ?? "", mailbox, automaticPassword, reconnect, ProviderProfile.PatchServer(probabilistic, reconnect, true), ProviderProfile.FallbackServer(mailbox, "", true, SecuritySecret.None, "993", AccountSecurityMode.Ssl), true);
                    deferAutomaticStart = true;
                }
                else
                {
                    error.Text = Localization.T("We could not discover your mail settings. Manual setup may also help with custom or corporate servers.");
                    // Once `manual` is set, the next click of this button calls ReturnToAutomatic
                    // instead of detecting again.
                    manual = new ManualServersControl(mailbox, AddStationeryPack);
                    panel.Children.Add(manual);
                    next.Content = Localization.T("Try settings automatically again");
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
            }
            finally
            {
                if (!deferAutomaticStart) { clearSensitiveText(password); }
                // When the manual panel was added, the button and password box keep the hidden and
                // disabled state set at the start of the attempt.
                if (manual is null)
                {
                    next.IsVisible = true;
                    password.IsEnabled = true;
                    next.IsEnabled = true;
                }
            }
        });
        Button manualButton = Ui.Button(Localization.T("Enter server settings manually…"), async () =>
        {
            if (manual is null)
            {
                error.Text = "";
                manual = new ManualServersControl(email.Text ?? "", AddStationeryPack);
                panel.Children.Add(manual);
                // Relies on `next` having been assigned above; the main button's label is changed
                // to match the manual mode.
                next!.Content = Localization.T("Back to automatic setup");
            }
            else
            {
                await ReturnToAutomatic();
            }
        }, false);
    }
}
