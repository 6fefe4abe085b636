/*
 * Runs the pack account dialog, the popup that delivers verification codes, and the QA checks for
 * that popup and for the notifier picker. Most sm handlers pass an async action to fie, which lets
 * one action run at a time, disables the controls, shows any failure as message text and always
 * redraws through fig. The scandal and heroes flags pick which pack's settings are read or
 * written: Hollywood first, then Superheroes, otherwise After Dark. CopyCodeScope moves the
 * courier on each timer frame, closes it once notices are disallowed or the code expires, and on
 * close queues the next waiting code. The check classes poll window state with a time limit and
 * throw on the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Torterix.Core;
using Torterix.Testing;
using static Torterix.Desktop.Ui;

namespace Torterix.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class sm
    {
        /// <summary>
        /// The delegate is cached in fhy the first time, so later clicks pass the same instance to
        /// fie.
        /// </summary>
        public void fih()
        {
            fie(fhy ?? (fhy = new Func<Task>(fii)));
        }

        /// <summary>
        /// Asks for a sign-in code for the typed email, using an empty string when the box holds
        /// null, and stores the returned challenge for fik to use. A missing client throws here,
        /// and fie shows the exception as message text.
        /// </summary>
        public async Task fii()
        {
            if (client == null)
            {
                throw new InvalidOperationException(Localization.T("After Dark is not configured."));
            }

            string issued = await client.RequestCode(email.Text ?? "", fhx.afterDarkCancel.Token);
            challenge = issued;
            message.Text = Localization.T("Check your account email for the sign-in code.");
        }

        public void fij()
        {
            fie(fhz ?? (fhz = new Func<Task>(fik)));
        }

        /// <summary>
        /// Checks the typed code against the stored challenge and then loads billing for the price
        /// line. If fii has not run successfully first, the challenge is null and this throws.
        /// </summary>
        public async Task fik()
        {
            if (challenge == null || client == null)
            {
                throw new InvalidOperationException(Localization.T("Request a sign-in code first."));
            }

            // An unset transfer checkbox counts as false.
            await client.VerifyCode(challenge, code.Text ?? "", transfer.IsChecked.GetValueOrDefault(), fhx.afterDarkCancel.Token, true);
            offer = await client.Billing(fhx.afterDarkCancel.Token);
            // For example, label "After Dark" with price "4.99" and an offer that is not ready
            // gives "After Dark · 4.99 · purchases not configured".
            price.Text = label + " · " + offer.Price + (offer.Ready ? "" : " · purchases not configured");
        }

        public void fil()
        {
            fie(fia ?? (fia = new Func<Task>(fim)));
        }

        /// <summary>
        /// Reloads the offer before opening checkout, so the price text is updated even when the
        /// not-ready check then throws.
        /// </summary>
        public async Task fim()
        {
            // Comparing with true covers both a null client and a client that is signed out.
            if (client?.SignedIn != true)
            {
                throw new InvalidOperationException(Localization.T("Sign in to your TORTERIX account first."));
            }

            offer = await client.Billing(fhx.afterDarkCancel.Token);
            price.Text = label + " · " + offer.Price;
            if (!offer.Ready)
            {
                throw new InvalidOperationException(Localization.T("Purchases are not configured yet. Admin can grant complimentary access."));
            }

            // OpenBilling is called with false here and true in fio; both open the returned
            // address in the desktop browser.
            WindowsDesktop.Open((await client.OpenBilling(false, fhx.afterDarkCancel.Token)).AbsoluteUri);
            message.Text = Localization.T("Complete the purchase securely, then return and Refresh access. Opening checkout does not activate a pack.");
        }

        public void fin()
        {
            fie(fib ?? (fib = new Func<Task>(fio)));
        }

        public async Task fio()
        {
            if (client?.SignedIn != true)
            {
                throw new InvalidOperationException(Localization.T("Sign in first."));
            }

            WindowsDesktop.Open((await client.OpenBilling(true, fhx.afterDarkCancel.Token)).AbsoluteUri);
        }

        public void fip()
        {
            fie(fic ?? (fic = new Func<Task>(fiq)));
        }

        /// <summary>
        /// Activation needs a client, a ticked consent box and the Offline setting turned off. It
        /// records consent, stops if the client reports an activation problem, downloads the pack,
        /// and only then enables it.
        /// </summary>
        public async Task fiq()
        {
            if (client == null || (!consent.IsChecked.GetValueOrDefault() || fhx.settings.Offline))
            {
                throw new InvalidOperationException(Localization.T("Go online and confirm activation on this computer first."));
            }

            await client.Consent(true, fhx.afterDarkCancel.Token);
            if (!client.Allowed)
            {
                throw new InvalidOperationException(client.ActivationProblem);
            }

            await client.Download(fhx.afterDarkCancel.Token);
            // The download awaits, so the profile can change or the window can start quiescing in
            // the meantime. Throwing cancellation drops the result instead of enabling a pack for
            // a stale profile.
            if (generation != fhx.profileGeneration || fhx.quiescing)
            {
                throw new OperationCanceledException();
            }

            // Allowed is tested again after the download, and the message names the subscription
            // for the current pack.
            if (!client.Allowed)
            {
                throw new InvalidOperationException(heroes ? Localization.T("A Superheroes subscription or owner grant is required.") : Localization.T("An After Dark subscription or owner grant is required."));
            }

            await fif();
            // The box is ticked only after fif returns without throwing, so a failed enable leaves
            // it clear.
            enabled.IsChecked = true;
        }

        public void fir()
        {
            fie(fid ?? (fid = new Func<Task>(fis)));
        }

        /// <summary>
        /// Refreshes access. If the current pack is enabled and allowed but has no characters
        /// loaded, it also downloads them.
        /// </summary>
        public async Task fis()
        {
            if (client == null)
            {
                throw new InvalidOperationException(Localization.T("After Dark is not configured."));
            }

            await client.Refresh(fhx.afterDarkCancel.Token);
            // The nested conditional picks the current pack's Enabled setting. The same check
            // appears again in fiu.
            if ((scandal ? fhx.settings.HollywoodEnabled : heroes ? fhx.settings.SuperheroesEnabled : fhx.settings.AfterDarkEnabled) && client.Allowed && client.Characters.Count == 0)
            {
                await client.Download(fhx.afterDarkCancel.Token);
            }
        }

        /// <summary>
        /// Ignores events raised for an older profile generation. Each branch acts only when the
        /// checkbox and the stored setting disagree, so a change that already matches the setting
        /// does nothing.
        /// </summary>
        public void fiu(object sender, RoutedEventArgs e)
        {
            if (generation != fhx.profileGeneration)
            {
                return;
            }

            if (!enabled.IsChecked.GetValueOrDefault() && (scandal ? fhx.settings.HollywoodEnabled : heroes ? fhx.settings.SuperheroesEnabled : fhx.settings.AfterDarkEnabled))
            {
                fhx.DisableAfterDark();
            }

            if (enabled.IsChecked.GetValueOrDefault() && !(scandal ? fhx.settings.HollywoodEnabled : heroes ? fhx.settings.SuperheroesEnabled : fhx.settings.AfterDarkEnabled))
            {
                // Enabling goes through fie so it gets the same busy guard and error display as
                // the buttons.
                fie(new Func<Task>(fif));
            }
        }

        public void fiv()
        {
            fhx.DisableAfterDark();
            fig();
        }

        /// <summary>
        /// Same as fiv, and also signs the client out.
        /// </summary>
        public void fiw()
        {
            fhx.DisableAfterDark();
            client?.SignOut();
            fig();
        }

        public void fix()
        {
            dialog.Close();
        }

        /// <summary>
        /// Monitor tick: redraws only when Allowed or Eligible has changed since the last tick. A
        /// null client counts as false for both.
        /// </summary>
        public void fiy(object sender, EventArgs e)
        {
            bool allowed = client?.Allowed ?? false;
            bool eligible = client?.State.Eligible ?? false;
            if (allowed != lastAllowed || eligible != lastEligible)
            {
                lastAllowed = allowed;
                lastEligible = eligible;
                fig();
            }
        }

        /// <summary>
        /// On dialog close, stops the monitor and clears the window's dialog reference. It then
        /// closes any preview, detaches the content and disposes every thumbnail bitmap and sprite.
        /// </summary>
        public void fiz(object sender, EventArgs e)
        {
            monitor.Stop();
            fhx.afterDarkDialog = null;
            fhx.packPreviewWindow?.Close();
            dialog.Content = null;
            foreach (Bitmap bitmap in publicThumbnails)
            {
                bitmap.Dispose();
            }

            foreach (AfterDarkSprite sprite in thumbnails)
            {
                sprite.Dispose();
            }
        }

        /// <summary>
        /// async void, so callers do not wait. A call made while busy returns at once and its
        /// action is dropped, not queued. Errors are caught here and shown through Friendly.
        /// </summary>
        public async void fie(Func<Task> action)
        {
            if (busy)
            {
                return;
            }

            busy = true;
            controls.IsEnabled = false;
            // Clears the previous message, so a stale error is not left beside a new attempt.
            message.Text = "";
            try
            {
                await action();
                if (client?.SignedIn ?? false)
                {
                    // The pack key follows the same order as the flags: "hollywood", then
                    // "superheroes", otherwise "after-dark".
                    fhx.ObservePackActivation(client, scandal ? "hollywood" : heroes ? "superheroes" : "after-dark");
                }
            }
            catch (Exception e)
            {
                message.Text = Friendly(e);
            }
            finally
            {
                busy = false;
                controls.IsEnabled = true;
                // Runs in finally, so the controls are re-enabled and redrawn after both success
                // and failure.
                fig();
            }
        }
    }

    private sealed class AfterDarkCharacterChoice
    {
        public AfterDarkCharacter item;
        public sm dialog;

        public AfterDarkCharacterChoice()
        {
        }

        /// <summary>
        /// Stores the item's Id in the current pack's character setting, saves the settings, then
        /// reopens the pack view with the new choice.
        /// </summary>
        public void Choose()
        {
            if (dialog.scandal)
            {
                dialog.fhx.settings.HollywoodCharacter = item.Id;
            }
            else if (dialog.heroes)
            {
                dialog.fhx.settings.SuperheroesCharacter = item.Id;
            }
            else
            {
                dialog.fhx.settings.AfterDarkCharacter = item.Id;
            }

            // Assigns the whole settings object back to the store so the changed character is
            // saved.
            dialog.fhx.store.Settings = dialog.fhx.settings;
            dialog.message.Text = Localization.Format("Selected {0}", item.Name);
            dialog.fhx.ShowAfterDark(1, true, dialog.heroes, null, dialog.scandal);
        }
    }

    private sealed class CopyCodeScope
    {
        public IBrush ink;
        public IBrush teal;
        public IBrush line;
        public bool preview;
        public MainWindow Host;
        public VerificationCodeNotice code;
        public Window window;
        public Button copy;
        public double width;
        public double signWidth;
        public bool reduced;
        public VerificationCourierStage stage;
        public Border sign;
        public Stopwatch clock;
        public DispatcherTimer timer;
        public CancellationTokenRegistration cancelled;
        public TextBlock digits;
        public TextBlock sender;
        public TextBlock mailbox;

        public CopyCodeScope()
        {
        }

        /// <summary>
        /// With no brush given, text uses ink. Long values are cut with an ellipsis and do not
        /// wrap.
        /// </summary>
        public TextBlock CreateText(string value, double size, IBrush brush = null)
        {
            return new TextBlock
            {
                Text = value,
                FontSize = size,
                Foreground = brush ?? ink,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// A primary button is filled teal with white text; any other button is transparent with a
        /// teal label and a line border. The automation name is set to the visible text.
        /// </summary>
        public Button CreateButton(string text, Action action, bool primary = false)
        {
            Button button = Ui.Button(text, action, false);
            button.Background = (primary ? teal : Brushes.Transparent);
            button.Foreground = (primary ? Brushes.White : teal);
            button.BorderBrush = (primary ? teal : line);
            button.CornerRadius = new CornerRadius(8.0);
            AutomationProperties.SetName(button, text);
            return button;
        }

        /// <summary>
        /// Outside preview, a click after notices are turned off or after the code has expired
        /// closes the window and copies nothing. When codeClipboardWriter is set it is used in
        /// place of the system clipboard. A missing clipboard throws into the catch, which shows
        /// the retry label.
        /// </summary>
        public async void CopyCode()
        {
            if (!preview)
            {
                if (!Host.CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    window.Close();
                    return;
                }
            }

            try
            {
                if (Host.codeClipboardWriter != null)
                {
                    await Host.codeClipboardWriter(code.Code);
                }
                else
                {
                    IClipboard clipboard = window.Clipboard;
                    if (clipboard == null)
                    {
                        throw new InvalidOperationException();
                    }

                    await clipboard.SetTextAsync(code.Code);
                }

                copy.Content = Localization.T("Copied ✓");
                AutomationProperties.SetName(copy, Localization.T("Code copied"));
            }
            catch
            {
                copy.Content = Localization.T("Try copying again");
            }
        }

        /// <summary>
        /// The sign sits 102 px to the right of the courier and bobs by 0.28 of its motion. For
        /// example, pose X 40 and Bob 10 put the sign at left 142 and top 26.8. The window closes
        /// once the pose reports Done.
        /// </summary>
        public void PositionSign(double elapsed)
        {
            VerificationCourierPose pose = VerificationCourierPose.At(elapsed, width, signWidth, reduced);
            stage.Time = elapsed;
            stage.Pose = pose;
            stage.InvalidateVisual();
            Canvas.SetLeft(sign, pose.X + 102.0);
            Canvas.SetTop(sign, 24.0 + pose.Bob * 0.28);
            if (!Program.IsQa)
            {
                // Outside QA, limits hit testing to the courier body and the sign rectangle.
                WindowsDesktop.SetNotifierHitTest(window, new Rect(pose.X, 92.0, 160.0, 218.0), new Rect(pose.X + 102.0, Canvas.GetTop(sign), signWidth, sign.Bounds.Height));
            }

            if (pose.Done)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Runs on each timer frame and applies the same expiry and permission check as CopyCode
        /// before moving the sign.
        /// </summary>
        public void OnFrame(object source, EventArgs e)
        {
            if (!preview)
            {
                if (!Host.CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    window.Close();
                    return;
                }
            }

            // A fixed QA time replaces the stopwatch only in QA runs, and only when a value is
            // set.
            double elapsed = ((!Program.IsQa || !Host.codeCourierQaTime.HasValue) ? clock.Elapsed.TotalMilliseconds : Host.codeCourierQaTime.Value);
            PositionSign(elapsed);
        }

        /// <summary>
        /// Posts the close to the UI thread instead of closing inline.
        /// </summary>
        public void CloseLater()
        {
            Dispatcher.UIThread.Post(window.Close);
        }

        /// <summary>
        /// Stops the timer, releases the cancellation registration, blanks the code text and
        /// disables copying.
        /// </summary>
        public void OnClosed(object source, EventArgs e)
        {
            timer.Stop();
            cancelled.Dispose();
            digits.Text = "";
            sender.Text = "";
            mailbox.Text = "";
            copy.IsEnabled = false;
            // Only the window that is still current clears the host state and queues the next
            // waiting code, so an older window closing late does not clear a newer one.
            if (Host.codeCourierWindow == window)
            {
                Host.codeCourierWindow = null;
                Host.visibleCode = null;
                Dispatcher.UIThread.Post(Host.ShowNextVerificationCode);
            }
        }
    }

    private sealed class CourierQaChecks
    {
        public List<string> checks;
        public MainWindow Owner;
        public List<string> images;
        public List<string> copied;

        public CourierQaChecks()
        {
        }

        /// <summary>
        /// A failed check throws with its name. A passed check is added to checks, so that list
        /// holds every check passed so far.
        /// </summary>
        public void Verify(bool pass, string name)
        {
            if (!pass)
            {
                throw new InvalidOperationException(name);
            }

            checks.Add(name);
        }

        /// <summary>
        /// Polls every 25 ms for up to the limit, 6000 ms by default. done is called once more
        /// after the loop, so the result of that last call decides the check.
        /// </summary>
        public async Task WaitUntil(Func<bool> done, string name, int milliseconds = 6000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                await Task.Delay(25);
            }

            Verify(done(), name);
        }

        /// <summary>
        /// Waits 100 ms before the capture and records the file name only after the capture has
        /// finished.
        /// </summary>
        public async Task CaptureShot(Window window, string name)
        {
            await Task.Delay(100);
            await NativeQa.Capture(window, Owner.profile, name, 1.0);
            images.Add(name + ".png");
        }

        /// <summary>
        /// Builds a two-part fixture message dated 20 seconds ago. A subject containing "6-digit"
        /// selects the second HTML body. The MessageId is built from the account Id and the uid.
        /// </summary>
        public string BuildCodeMessage(MailAccount account, uint uid, string code = "482619", string subject = "Your verification code")
        {
            string html = (subject.Contains("6-digit", StringComparison.Ordinal) ? ("<h1>TikTok 6-digit code</h1><p>Your 6-digit code is: <strong>" + code + "</strong></p><p>Use this code to log in to your TikTok account.</p>") : ("<h1>Your sign-in code</h1><p>Your verification code is <strong>" + code + "</strong>.</p><p>This code expires in 10 minutes.</p>"));
            using var message = new MimeKit.MimeMessage
            {
                Subject = subject,
                MessageId = $"courier-ui-{account.Id}-{uid}@fixture.invalid",
                Date = DateTimeOffset.UtcNow.AddSeconds(-20.0),
                Body = new MimeKit.Multipart("alternative")
                {
                    new MimeKit.TextPart("plain")
                    {
                        Text = "View this message using an HTML email reader."
                    },
                    new MimeKit.TextPart("html")
                    {
                        Text = html
                    }
                }
            };
            message.From.Add(new MimeKit.MailboxAddress("Example service", "signin@service.example"));
            message.To.Add(new MimeKit.MailboxAddress("Fictional recipient", account.Email));
            using var stream = new MemoryStream();
            message.WriteTo(stream);
            // The provider string selects the store method. The first branch formats the uid as
            // hex, so 255 becomes "ff"; the second prefixes it with "remote-"; any other provider
            // saves the number itself.
            return (account.Provider == "google") ? Owner.store.GmailSave(account, "INBOX", uid.ToString("x"), message, stream.ToArray(), false, false) : ((account.Provider == "microsoft") ? Owner.store.SaveGraph(account, "fixture-inbox", "remote-" + uid, message, stream.ToArray(), false, false) : Owner.store.SaveMessage(account, "INBOX", uid, "fixture-1", message, stream.ToArray(), false, false));
        }

        /// <summary>
        /// Adds the value and returns a task that has already completed.
        /// </summary>
        public Task RecordCopy(string value)
        {
            copied.Add(value);
            return Task.CompletedTask;
        }

        public bool CourierWindowExists()
        {
            return Owner.codeCourierWindow != null;
        }

        public bool HasOneCopy()
        {
            return copied.Count == 1;
        }

        public bool HasTwoWaitingCodes()
        {
            return Owner.waitingCodes.Count == 2;
        }

        /// <summary>
        /// Indexes 1 and 2 refer to fixed positions in accounts, so these two checks depend on the
        /// fixture's account order.
        /// </summary>
        public bool VisibleForAccountOne()
        {
            return Owner.visibleCode?.AccountId == Owner.accounts[1].Id;
        }

        public bool VisibleForAccountTwo()
        {
            return Owner.visibleCode?.AccountId == Owner.accounts[2].Id;
        }

        public bool VisibleCodeIs123789()
        {
            return Owner.visibleCode?.Code == "123789";
        }

        public bool VisibleCodeIs654321()
        {
            return Owner.visibleCode?.Code == "654321";
        }

        public bool CourierWindowIsOpen()
        {
            return Owner.codeCourierWindow != null;
        }

        public bool CourierWindowIsClosed()
        {
            return Owner.codeCourierWindow == null;
        }

        public bool HasCourierSettings()
        {
            return Owner.codeCourierSettings != null;
        }

        public bool CourierWindowStillOpen()
        {
            return Owner.codeCourierWindow != null;
        }
    }

    private sealed class PickerChecks
    {
        public List<string> checks;
        public MainWindow Owner;
        public Func<bool> IsDone;

        public PickerChecks()
        {
        }

        public void Verify(bool value, string text)
        {
            if (!value)
            {
                throw new InvalidOperationException(text);
            }

            checks.Add(text);
        }

        /// <summary>
        /// Polls at most 600 times, 30 ms apart, which comes to about 18 seconds before the final
        /// check.
        /// </summary>
        public async Task WaitUntil(Func<bool> done, string text)
        {
            for (int i = 0; i < 600 && !done(); i++)
            {
                await Task.Delay(30);
            }

            Verify(done(), text);
        }

        public ComboBox FindNotifierCombo()
        {
            // Single throws unless exactly one combo box has this automation name.
            return Owner.notifierPicker.GetVisualDescendants().OfType<ComboBox>().Single((ComboBox x) => AutomationProperties.GetName(x) == "Notifier collection");
        }

        /// <summary>
        /// Paid pack buttons are found by a string Tag that starts with "paid:".
        /// </summary>
        public List<Button> PaidPackButtons()
        {
            return (from b in Owner.notifierPicker.GetVisualDescendants().OfType<Button>()
                    where b.Tag is string text && text.StartsWith("paid:")
                    select b).ToList();
        }

        /// <summary>
        /// Any key other than "after-dark" or "superheroes" falls through to the Hollywood
        /// character.
        /// </summary>
        public string CharacterForPack(string pack)
        {
            if (!(pack == "after-dark"))
            {
                if (!(pack == "superheroes"))
                {
                    return Owner.settings.HollywoodCharacter;
                }

                return Owner.settings.SuperheroesCharacter;
            }

            return Owner.settings.AfterDarkCharacter;
        }

        public bool PickerIsOpen()
        {
            return Owner.notifierPicker != null;
        }

        /// <summary>
        /// Requires that the server time has been reported and that exactly five paid buttons are
        /// shown.
        /// </summary>
        public bool HasServerTimeAndFiveButtons()
        {
            return Owner.afterDark.State.ServerTime > 0 && PaidPackButtons().Count == 5;
        }

        public bool PickerIsOpenAgain()
        {
            return Owner.notifierPicker != null;
        }

        public bool PickerIsOpenOnceMore()
        {
            return Owner.notifierPicker != null;
        }
    }

    private sealed class TestHarness
    {
        public long clockOffset;
        public HttpClient admin;
        public LocalPackFixture local;
        public PickerChecks Picker;

        public TestHarness()
        {
        }

        /// <summary>
        /// The offset is added to real UTC milliseconds; an offset of 60000 puts the clock one
        /// minute ahead.
        /// </summary>
        public long NowMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
        }

        public long NowMillisecondsAgain()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
        }

        public long NowMillisecondsOnceMore()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffset;
        }

        /// <summary>
        /// Posts the value as JSON to the admin endpoint plus the route. A status other than
        /// success throws.
        /// </summary>
        public async Task PostAdminRoute(string route, object value)
        {
            using HttpResponseMessage response = await admin.PostAsJsonAsync(local.AdminEndpoint + route, value);
            response.EnsureSuccessStatusCode();
        }
    }

    private sealed class CharacterCountChecks
    {
        public string expected;
        public Character first;
        public TestHarness Harness;
        public Func<Character, bool> EditionPredicate;

        public CharacterCountChecks()
        {
        }

        /// <summary>
        /// Compares the thumbnails shown in the picker with the catalog characters of the expected
        /// edition. The predicate is cached on first use.
        /// </summary>
        public bool CountsMatchEdition()
        {
            return Harness.Picker.Owner.notifierPicker.GetVisualDescendants().OfType<CharacterThumbnail>().Count() == Harness.Picker.Owner.catalog.Characters.Count(EditionPredicate ?? (EditionPredicate = new Func<Character, bool>(IsExpectedEdition)));
        }

        public bool IsExpectedEdition(Character c)
        {
            return c.Edition == expected;
        }

        public bool IsExpectedEditionAgain(Character c)
        {
            return c.Edition == expected;
        }

        public bool TagMatchesFirst(Button b)
        {
            return b.Tag?.ToString() == first.Id;
        }
    }

    private sealed class PackPreviewChecks
    {
        public PackPreview[] previews;
        public string pack;
        public AfterDarkClient client;
        public TestHarness Harness;

        public PackPreviewChecks()
        {
        }

        /// <summary>
        /// False unless VIP is included and there is one paid button per preview. When both hold,
        /// every paid button must be enabled.
        /// </summary>
        public bool IsEverythingEnabled()
        {
            if (client.State.VipIncluded && Harness.Picker.PaidPackButtons().Count == previews.Length)
            {
                return Harness.Picker.PaidPackButtons().All((Button b) => b.IsEffectivelyEnabled);
            }

            return false;
        }
    }

    private sealed class PackItemChecks
    {
        public PackPreview item;
        public PackPreviewChecks Previews;

        public PackItemChecks()
        {
        }

        /// <summary>
        /// True when this pack is active, its selected character is this item, and the picker shows
        /// an enabled "Done" button.
        /// </summary>
        public bool IsSelectedDone()
        {
            if (Previews.Harness.Picker.Owner.ActiveNotifierPack == Previews.pack && Previews.Harness.Picker.CharacterForPack(Previews.pack) == item.Id)
            {
                return Previews.Harness.Picker.Owner.notifierPicker.GetVisualDescendants().OfType<Button>().Any((Button b) => b.Content?.ToString() == "Done" && b.IsEffectivelyEnabled);
            }

            return false;
        }

        public bool MatchesItem(AfterDarkCharacter c)
        {
            return c.Id == item.Id;
        }
    }

    private sealed class tm
    {
        public bool scandal;
        public MainWindow fnq;
        public bool heroes;
        public Window window;
        public AfterDarkClient client;
        public AfterDarkSprite sprite;

        public tm()
        {
        }

        /// <summary>
        /// Matches the character selected for the current pack.
        /// </summary>
        public bool fnr(AfterDarkCharacter c)
        {
            return c.Id == (scandal ? fnq.settings.HollywoodCharacter : heroes ? fnq.settings.SuperheroesCharacter : fnq.settings.AfterDarkCharacter);
        }

        public void fns()
        {
            fnq.Reveal();
            window.Close();
        }

        public void fnt()
        {
            window.Close();
        }

        public void fnu()
        {
            fnq.DisableAfterDark();
            window.Close();
        }

        /// <summary>
        /// False when access is not allowed, the pack is off, Offline or Quiet is set, or local
        /// time falls in quiet hours. Otherwise the answer depends on whether the desktop can show
        /// a private notification.
        /// </summary>
        public bool fnv()
        {
            if (!client.Allowed || !(scandal ? fnq.settings.HollywoodEnabled : heroes ? fnq.settings.SuperheroesEnabled : fnq.settings.AfterDarkEnabled) || fnq.settings.Offline || fnq.settings.Quiet || CreativeCatalog.QuietAt(fnq.settings, TimeOnly.FromDateTime(DateTime.Now)))
            {
                return false;
            }

            return WindowsDesktop.CanShowPrivateNotification;
        }

        /// <summary>
        /// Disposes the sprite, and clears afterDarkNotice only if it still refers to this window.
        /// </summary>
        public void fnw(object source, EventArgs e)
        {
            sprite.Dispose();
            if (fnq.afterDarkNotice == window)
            {
                fnq.afterDarkNotice = null;
            }
        }
    }

    private sealed partial class SearchDialogScope
    {
        public MainWindow Owner;
        public TextBox from;
        public TextBox subject;
        public DatePicker since;
        public DatePicker until;
        public CheckBox all;
        public TextBox words;
        public Window dialog;
    }
}
