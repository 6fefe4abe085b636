/*
 * Shows a full-screen celebration window after a licence activation, with an animated stage, the
 * licence expiry, and a sound cue timed against a stopwatch. It also runs the lifecycle of three
 * pack clients: building them from embedded options, polling them on a timer, and disabling or
 * disposing them. A modal settings dialog lets the user sign in with an emailed code, check out,
 * activate a pack and switch it on or off, with the UI driven by each client's Allowed and
 * State.Eligible flags. The celebration and the dialog each keep one open instance in a field,
 * which is cleared when that window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
 internal Window ShowActivationCelebration(ActivationNotice notice, bool preview = false)
    {
        // If a celebration is already open, it is brought forward and returned, and the new notice
        // is not shown.
        if (activationWindow is { } existingCelebration) { existingCelebration.Activate(); return existingCelebration; }
        displayedActivation = notice; displayedActivationPreview = preview;
        // Falls back to the primary screen, and then to a scale of 1 when no screen is known.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary; var scale = screen?.Scaling ?? 1;
        // The size is in device-independent units: working-area pixels divided by scale, capped at
        // 1120×780. For example, a 1920×1040 area at scale 1.5 gives min(1120, 1280) = 1120 wide
        // and min(780, 693.3) = 693.3 high.
        var width = Math.Min(1120, (screen?.WorkingArea.Width ?? 1280) / scale); var height = Math.Min(780, (screen?.WorkingArea.Height ?? 900) / scale);
        var window = new Window
        {
            Title = Localization.T("A happy upgrade — TORTERIX"),
            Width = width, Height = height, CanResize = false, WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent, TransparencyLevelHint = [ WindowTransparencyLevel.Transparent ],
            Topmost = true, ShowInTaskbar = false
        };
        activationWindow = window;
        // Centering works in physical pixels, so the size is multiplied back by scale. With the
        // example above, X = left + (1920 − 1680) / 2 = left + 120.
        if (screen != null)
            window.Position = new PixelPoint(screen.WorkingArea.X + (int)((screen.WorkingArea.Width - width * scale) / 2), screen.WorkingArea.Y + (int)((screen.WorkingArea.Height - height * scale) / 2));
        // The stage draws a reduced animation when animations are off in settings or the system
        // asks for reduced motion.
        var stage = new CelebrationStage { Reduced = !settings.Animations || WindowsDesktop.ReducedMotion };
        var root = new Grid(); root.Children.Add(stage);
        var gold = Brush.Parse("#F7D57E"); var cream = Brush.Parse("#FFF7E6"); var mist = Brush.Parse("#B7C5D8");
        var content = new StackPanel { Spacing = 14, Margin = new Thickness(34, 26) };
        content.Children.Add(T("✦", 56, gold));
        var brand = T("TORTERIX", 10, gold); brand.LetterSpacing = 3; content.Children.Add(brand);
        // Preview wins over Extended, so a preview always says no licence changed.
        var caption = T(Localization.T(preview ? "PREVIEW · NO LICENCE CHANGED" : notice.Extended ? "A LITTLE MORE TIME. A LOT MORE JOY." : "YOUR UPGRADE HAS ARRIVED"), 10, gold);
        caption.LetterSpacing = 2; content.Children.Add(caption);
        var title = T(Localization.T(notice.Extended ? "The good times continue!" : "You're in. Let's celebrate!"), 31, null);
        title.FontWeight = FontWeight.SemiBold; content.Children.Add(title);
        var product = T(Localization.T(Torterix.Core.ActivationJournal.Name(notice.Product)), 27, gold); product.FontWeight = FontWeight.Bold; content.Children.Add(product);
        content.Children.Add(T(Localization.T(notice.Product == "vip"
            ? "Your app. Every character pack. One very happy inbox."
            : notice.Product == "standard" ? "Your membership is ready. Make every hello your own."
            : "Your new collection is ready to make an entrance."), 13, mist));
        // Until is Unix milliseconds, and 0 means no expiry. Otherwise it is shown as a local long
        // date in the localization culture.
        var expiry = notice.Until == 0 ? Localization.T("No expiry set") : DateTimeOffset.FromUnixTimeMilliseconds(notice.Until).ToLocalTime().ToString("D", Localization.Culture);
        var expiryValue = T(expiry, 23, Brush.Parse("#91EDD6")); expiryValue.FontWeight = FontWeight.SemiBold;
        Avalonia.Automation.AutomationProperties.SetName(expiryValue, Localization.T("Activation expiry") + ": " + expiry);
        var access = new StackPanel { Spacing = 5 };
        access.Children.Add(T(Localization.T(notice.Until == 0 ? "ONGOING ACCESS" : "ACTIVE UNTIL"), 10, mist));
        access.Children.Add(expiryValue);
        // The extra clock-time line appears only for a positive Until.
        if (notice.Until > 0) access.Children.Add(T(DateTimeOffset.FromUnixTimeMilliseconds(notice.Until).ToLocalTime().ToString("HH:mm zzz"), 11, mist));
        content.Children.Add(new Border { Background = Brush.Parse("#182D40"), BorderBrush = Brush.Parse("#355769"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(15), Padding = new Thickness(15), Margin = new Thickness(0,2), Child = access });
        content.Children.Add(T(Localization.T(notice.Product == "vip"
            ? "After Dark · Superheroes · Hollywood Scandals\nCorporate custom stationery is separate."
            : notice.Product == "standard" ? "Your saved mail and settings are right where you left them."
            : "Choose this collection in Tools whenever you're ready."), 11, mist));
        // These locals are captured by Dismiss, StopCue and Tick. They must be assigned here
        // because the next line turns Dismiss into a delegate, and C# needs captured variables
        // definitely assigned at that point.
        WindowsAudio.Playback? audio = null; bool mutedHere = false, played = false; int playGeneration = 0; Stopwatch watch = null!; DispatcherTimer timer = null!;
        var go = Ui.Button(Localization.T("Let's go!"), Dismiss, true); go.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; go.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center; go.Background = gold; go.Foreground = Brush.Parse("#172331"); go.FontWeight = FontWeight.Bold; go.MinHeight = 45; content.Children.Add(go);
        // The stopwatch starts here, so the animation time and the ~200 ms sound delay both count
        // from this point.
        audio = null; mutedHere = false; playGeneration = 0; watch = Stopwatch.StartNew(); played = false;
        // Replay restarts the clock, then sets Seconds to 0 and redraws at once rather than
        // waiting for the next tick.
        var replay = Ui.Flat(Localization.T("Celebrate again"), () => { TriggerCue(true); stage.Seconds = 0; stage.InvalidateVisual(); });
        // Mute is local to this window: mutedHere makes every later TriggerCue return before
        // playing.
        replay.Foreground = mist; var mute = Ui.Flat(Localization.T("Mute"), () => { mutedHere = true; StopCue(); }); mute.Foreground = mist;
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Spacing = 18 };
        row.Children.Add(replay); row.Children.Add(mute); content.Children.Add(row);

        // The card stays 40 units narrower and 30 shorter than the window. The ScrollViewer with
        // horizontal scrolling disabled keeps text wrapping and lets tall content scroll.
        var card = new Border
        {
            Width = Math.Min(590, width - 40), MaxHeight = height - 30, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(28),
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0,0,RelativeUnit.Relative), EndPoint = new RelativePoint(1,1,RelativeUnit.Relative), GradientStops = [ new GradientStop(Color.Parse("#182B43"),0), new GradientStop(Color.Parse("#111D30"),.65), new GradientStop(Color.Parse("#263548"),1) ] },
            BorderBrush = Brush.Parse("#B59B66"), BorderThickness = new Thickness(1.5),
            BoxShadow = new BoxShadows(new BoxShadow { Blur = 34, OffsetY = 13, Color = Color.FromArgb(70,0,0,0) }),
            Child = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        };
        root.Children.Add(card); window.Content = root;
        // Enter, Space and Escape all dismiss, the same as the button.
        window.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space or Key.Escape) Dismiss(); };
        // A 33 ms interval gives roughly 30 redraws a second. Closed also calls Dismiss, so a
        // close from Tick or from outside still stops the timer and the sound and clears the
        // fields.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) }; timer.Tick += Tick; window.Closed += (_, _) => Dismiss(); window.Show(); timer.Start(); return window;

        // Builds the centred, wrapping text used throughout the card, with cream as the default
        // colour.
        TextBlock T(string text, double size, IBrush? ink = null)
        {
            var block = Ui.Text(text, size, ink ?? cream);
            block.TextAlignment = TextAlignment.Center; block.TextWrapping = TextWrapping.Wrap; block.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            return block;
        }
        // Reached from the button, the keys and the Closed event, so it can run more than once for
        // the same window.
        void Dismiss()
        {
            timer.Stop(); StopCue();
            // A newer celebration may already be stored, so the fields are cleared only when they
            // still point at this window.
            if (ReferenceEquals(activationWindow, window)) { activationWindow = null; displayedActivation = null; }
            window.Close();
        }
        void StopCue()
        {
            // Bumping the generation makes a sound still being read drop its result instead of
            // starting playback.
            playGeneration++; audio?.Dispose(); audio = null;
        }
        // A replay restarts the animation clock before the sound starts again.
        async void TriggerCue(bool restart)
        {
            if (restart) watch.Restart();
            StopCue();
            // StopCue has already run, so an earlier sound stops even when the mute, sound-off or
            // quiet-hours check returns here.
            if (mutedHere || !settings.Sound || CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now))) return;
            var generation = playGeneration;
            // With Spoken on the product's welcome is played, otherwise its music.
            var file = MediaPath("assets/sounds/activation/" + notice.Product + (settings.Spoken ? "-welcome" : "-music") + ".wav");
            try
            {
                // The file is read off the UI thread; generation, visibility and quiescing are
                // checked again after the await because any of them may have changed.
                var bytes = await Task.Run(() => File.ReadAllBytes(file));
                if (generation != playGeneration || !window.IsVisible || quiescing) return;
                // The returned Playback is kept in audio so that StopCue can dispose it.
                audio = WindowsAudio.Play(bytes, settings.Volume, Program.IsQa);
            }
            catch (Exception error) { DiagnosticLog.Event("activation.audio-unavailable", exception: error); }
        }
        void Tick(object? sender, EventArgs e)
        {
            // The window closes when quiescing, when a private notification cannot be shown outside
            // QA, or, outside preview, once Until has passed. An Until of 0 or less never expires.
            if (quiescing || !WindowsDesktop.CanShowPrivateNotification && !Program.IsQa || !preview && notice.Until > 0 && notice.Until <= ActivationNow) { window.Close(); return; }
            // Quiet hours or sound being turned off stop audio that is already playing.
            if (CreativeCatalog.QuietAt(settings, TimeOnly.FromDateTime(DateTime.Now)) || !settings.Sound) StopCue();
            // The animation time comes from the stopwatch rather than a tick count, so late ticks
            // do not slow the animation.
            stage.Seconds = watch.Elapsed.TotalSeconds; stage.InvalidateVisual();
            // The sound starts once, about 200 ms after the animation clock starts.
            if (!played && watch.ElapsedMilliseconds > 200) { played = true; TriggerCue(false); }
        }
    }


    /// <summary>
    /// Skipped entirely in QA. The old cancellation source is disposed and a new one is linked to
    /// the lifetime token, so ending the lifetime also cancels pack work. The three clients share
    /// the profile and the embedded options, and two of them replace only Pack through a
    /// with-expression. If reading or parsing fails, afterDark is set to null.
    /// </summary>
    void PrepareAfterDark() { if (Program.IsQa) return; afterDarkCancel.Dispose(); afterDarkCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    try { using var stream=typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json"); using var reader=new StreamReader(stream!); var options=Json.Read<AfterDarkOptions>(reader.ReadToEnd()); afterDark=new(profile,options); superheroes=new(profile,options with { Pack = "superheroes-1" }); hollywood=new(profile,options with { Pack = "hollywood-scandals-1" }); } catch { afterDark=null; } }
    /// <summary>
    /// Checks once immediately, then every 25 seconds.
    /// </summary>
    void StartAfterDark() { afterDarkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) }; afterDarkTimer.Tick += (_, _) => CheckAfterDark(); afterDarkTimer.Start(); CheckAfterDark(); }
    /// <summary>
    /// Each client is checked in turn, only when it exists and its setting is on. An exception ends
    /// the remaining checks for that round and is dropped, so later ticks still run.
    /// </summary>
    async Task CheckAfterDark() { try { if (afterDark!=null && settings.AfterDarkEnabled) await afterDark.CheckAsync(); if (superheroes!=null && settings.SuperheroesEnabled) await superheroes.CheckAsync(); if (hollywood!=null && settings.HollywoodEnabled) await hollywood.CheckAsync(); } catch { } }
    /// <summary>
    /// Turns off all three packs, persists the change by assigning store.Settings, closes any
    /// notice and clears every client's grant, while keeping the clients alive.
    /// </summary>
    void DisableAfterDark() { settings.AfterDarkEnabled=false; settings.SuperheroesEnabled=false; settings.HollywoodEnabled=false; store.Settings=settings; afterDarkNotice?.Close(); afterDark?.ClearGrant(); superheroes?.ClearGrant(); hollywood?.ClearGrant(); }
    /// <summary>
    /// The clients are disposed and set to null, so CheckAfterDark then does nothing until
    /// PrepareAfterDark builds new ones.
    /// </summary>
    void StopAfterDark() { afterDarkTimer?.Stop(); packPreviewWindow?.Close(); afterDarkCancel.Cancel(); afterDarkNotice?.Close(); afterDark?.Dispose(); superheroes?.Dispose(); hollywood?.Dispose(); afterDark=superheroes=hollywood=null; }
    async Task AfterDarkSettings(bool heroes = false, bool scandal = false)
    {
        // Only one settings dialog exists at a time; a second request just activates the first.
        if (afterDarkDialog is { } existingAfterDark) { existingAfterDark.Activate(); return; }
        // Scandal takes precedence over heroes when both are passed; otherwise the dialog uses the
        // After Dark client. client can be null when preparation failed or the clients were
        // stopped.
        var client = scandal ? hollywood : heroes ? superheroes : afterDark; var label = scandal ? "Hollywood Scandals" : heroes ? "Superheroes" : "After Dark"; var generation=profileGeneration; var thumbnails=new List<AfterDarkSprite>(); var publicThumbnails=new List<Avalonia.Media.Imaging.Bitmap>(); var dialog = Dialog(scandal ? "Hollywood Scandals — comedy collection" : heroes ? Localization.T("Superheroes — original hero collection") : Localization.T("After Dark — cosplay collection"), 820, 750, true); afterDarkDialog=dialog;
        var panel = new StackPanel { Spacing = 14 }; var message = Ui.Text("", 12, Ui.Coral); message.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        // The checkbox starts from the chosen pack's own setting.
        var enabled = new CheckBox { Content = Localization.Format("Use {0} for new-mail notifications on this computer", label), IsChecked = scandal ? settings.HollywoodEnabled : heroes ? settings.SuperheroesEnabled : settings.AfterDarkEnabled }; Avalonia.Automation.AutomationProperties.SetName(enabled, Localization.T("Enable After Dark"));
        var consent = new CheckBox { Content = Localization.T("I want to activate this private collection on this computer.") }; Avalonia.Automation.AutomationProperties.SetName(consent, Localization.T("After Dark activation consent"));
        var status = Ui.Text("", 13); status.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
        var cards=new WrapPanel();
        var accountPanel=new StackPanel { Spacing=12 }; var controls=new StackPanel { Spacing=12 }; var billingPanel=new StackPanel { Spacing=12 }; bool busy=false;
        Button? activate=null; string? offer=null;
        var price=Ui.Text(label+" · USD "+(heroes?"4.49":"9.95")+"/year",15);
        var email=Ui.Input(Localization.T("Your TORTERIX account email"),""); var code=Ui.Input(Localization.T("Six-digit sign-in code"),""); var transfer=new CheckBox { Content=Localization.T("Transfer this licence from another computer if needed") };
        string? challenge=null;
        void ApplyControlState()
        {
            // Activation needs all three: not busy, Eligible, and consent ticked; the grant (Allowed) follows the consent.
            bool eligible=client?.Allowed==true&&client.State.Eligible;
            // The account inputs are locked while any request is in flight.
            email.IsEnabled=code.IsEnabled=transfer.IsEnabled=!busy;
            if(activate!=null)activate.IsEnabled=!busy&&client?.State.Eligible==true&&consent.IsChecked==true;
            // The status is replaced only while the pack is switched on but not eligible or not
            // available. The client's UnavailableAnswer picks the wording, and any other answer
            // gets the generic text.
            if(enabled.IsChecked==true&&(!eligible||client?.Available!=true))status.Text=client?.UnavailableAnswer switch
            {
                "OFFLINE_DENIED"=>Localization.T("Account inactive and the offline period has ended. Normal mail remains ready."),
                "LOCKED_AFTER_DARK_DENIED"=>Localization.T("This computer is locked by Windows, so the collection is not displayed."),
                "PENDING"=>Localization.T("Checking this pack account… normal mail remains ready."),
                "SERVICE_UNAVAILABLE"=>Localization.T("Checking eligibility… normal mail remains ready."),
                _=>Localization.T("Outgoing mail stays on ordinary animal notifiers. This collection is optional."),
            };
        }
        // The challenge returned here is kept for the verify step. Only CODE_SENT is shown in
        // green.
        var sendCode=Ui.Button(Localization.T("Send sign-in code"),async()=>{busy=true;ApplyControlState();var response=await(client!.RequestPaidCodeAsync(email.Text??""));challenge=response.Challenge;busy=false;ApplyControlState();message.Text=response.Answer=="CODE_SENT"?Localization.T("A fresh verification code has been sent."):Localization.T(response.Answer=="RATE_LIMITED"?"Too many requests. Please wait and try again.":response.Answer=="OFFLINE"?"Service offline. Please try again shortly.":"Enter a valid TORTERIX account email.")! ;status.Text=message.Text;status.Foreground=response.Answer=="CODE_SENT"?Ui.Green:Ui.Coral;});
        // Verify sends the stored challenge and the transfer choice, then refreshes membership.
        // Only a VERIFIED answer that carries an access token goes on to link the device. Green is
        // chosen by comparing the status against the exact linked text.
        var verify=Ui.Button(Localization.T("Verify account sign-in"),async()=>{busy=true;ApplyControlState();var response=await(client!.VerifyPaidCustomerAsync(email.Text??"",code.Text??"",challenge,transfer.IsChecked==true));await RefreshMembership(true);busy=false;status.Text=response.Answer=="VERIFIED"&&response.AccessToken!=null?(await(client.ConnectPaidAccountAsync(response.AccessToken,response.User!))).Answer switch { "LINKED" => "Account verified and device key linked.", "CODE_USED" => "That sign-in code was already used.", "HARDWARE_LIMIT" => "That account is already linked to another computer. Confirm transfer or ask an administrator.", _ => "Connection pending — please try again." } : response.Answer=="VERIFIED"?"Connection pending — please try again.":response.Answer=="TRANSFER_REQUIRED"?"This account is linked to another computer. Tick Transfer this licence, then verify with a fresh code.":response.Answer=="OFFLINE"?"Service offline. Please try again shortly.":"That code is incorrect or expired.";status.Foreground=status.Text=="Account verified and device key linked."?Ui.Green:Ui.Coral;ApplyControlState();});
        // On OPENED with a session id, the message shows that id so the user can match the payment
        // later.
        var purchase=Ui.Button(Localization.T("Subscribe to this pack…"),async()=>{busy=true;ApplyControlState();status.Text="Opening the separately priced checkout…";var response=await(client!.StartStripeCheckoutAsync());busy=false;ApplyControlState();message.Text=response.Answer=="OPENED"&&!string.IsNullOrWhiteSpace(response.SessionId)?Localization.Format("Stripe opened. After payment, return here and check entitlements with session {0}.", response.SessionId):Localization.T("Checkout is unavailable right now. Normal mail remains available.");status.Text=message.Text;status.Foreground=response.Answer=="OPENED"?Ui.Green:Ui.Coral;},false);
        // Only the portal result is reported; the Opened or not-connected text depends on the
        // Answer.
        var portal=Ui.Button(Localization.T("Manage subscriptions…"),async()=>{busy=true;var response=await(client!.BillingPortalAsync());busy=false;ApplyControlState();status.Text=response.Answer=="OPENED"?Localization.T("The secure Stripe portal has been opened."):Localization.T("No paid account is connected to this computer yet.");status.Foreground=response.Answer=="OPENED"?Ui.Green:Ui.Coral;},false);
        billingPanel.Children.Add(Ui.Column(price,Ui.Text(Localization.T("Each pack is purchased separately. Owner grants do not create a paid subscription."),12),purchase,portal));
        // Activation sends the consent state with the request, and the result is mapped to a
        // status.
        activate=Ui.Button(Localization.T("Activate private collection"),async()=>{
            if(client is null)return;
            busy=true;ApplyControlState();
            var response=await client.SubscribeAsync(offer,consent.IsChecked==true);
            busy=false;
            status.Text=Localization.T(response.Answer=="ACTIVE"?"Collection active. Clear each catalogue line or sign out before uninstalling to fully remove it.":response.Answer=="OFFLINE"?"Service offline. The notifier could not be activated.":response.Answer=="NOT_CONFIRMED"||response.Answer=="UNAUTHORIZED"?"Please confirm that you want to activate this service.":response.Answer=="TRANSFER_REQUIRED"?"This account is linked to another computer. Tick transfer and verify again with a fresh code.":"Account is not active.");
            status.Foreground=response.Answer=="ACTIVE"?Ui.Green:Ui.Coral;
            // Ticking enabled runs its handler, which saves the pack setting as on.
            if (response.Answer=="ACTIVE") enabled.IsChecked=true;
            else if (response.Answer is "UNAUTHORIZED" or "TRANSFER_REQUIRED") { challenge=null;transfer.IsChecked=false; }
            ApplyControlState();
        },true);
        Avalonia.Automation.AutomationProperties.SetName(activate,Localization.T("Activate private collection"));
        // Does nothing while busy. The status changes only when the (Allowed, Eligible) pair
        // differs after the refresh; for example, (true, false) becoming (true, true) shows the
        // available text.
        async void RefreshConnectionAsync()
        {
            if(busy)return;
            var before=(client?.Allowed==true,client?.State.Eligible==true);
            await(client?.RefreshAsync()??Task.CompletedTask);
            var after=(client?.Allowed==true,client?.State.Eligible==true);
            if(before!=after)status.Text=after.Item1&&after.Item2?Localization.T("Collection available. The response is verified locally and can still expire safely."):after.Item1?Localization.T("Collection unavailable for this account. Ordinary animal notifiers stay available."):Localization.T("Connection pending. The last confirmed collection reply stays primary for one protected grace period.");
        }
        var refresh=Ui.Button(Localization.T("Refresh eligibility"),RefreshConnectionAsync);
        consent.IsCheckedChanged+=(_,_)=>ApplyControlState();
        // Writes only the chosen pack's flag and persists it. Switching off also resets the status
        // to muted text.
        enabled.IsCheckedChanged+=(_,_)=>{var on=enabled.IsChecked==true;if(scandal)settings.HollywoodEnabled=on;else if(heroes)settings.SuperheroesEnabled=on;else settings.AfterDarkEnabled=on;store.Settings=settings;if(!on){status.Text=Localization.T("Outgoing mail stays on ordinary animal notifiers.");status.Foreground=Ui.Muted;}ApplyControlState();};
        accountPanel.Children.Add(Ui.Column(Ui.Text(Localization.T("ACCOUNT"),10,Ui.Muted),email,sendCode,code,transfer,verify));
        controls.Children.Add(accountPanel); controls.Children.Add(Ui.Column(refresh,consent,activate));
        // With no client, or one that is not Configured, all account and activation controls stay
        // disabled.
        controls.IsEnabled=client?.Configured==true;
        var info=Ui.Text(scandal?"A separate Hollywood Scandals subscription or Admin grant unlocks this comedy collection. It does not unlock After Dark or Superheroes.":heroes?Localization.T("Original superheroes with their own subscription or an owner grant. Ordinary animal notifiers stay available."):Localization.T("Original anime cosplay with its own subscription or an owner grant. Off by default; activate it when you choose."),13,Ui.Muted); info.TextWrapping=Avalonia.Media.TextWrapping.Wrap;
        // The local test banner appears only when the app was started with the packs-workspace
        // argument.
        if (Program.Args.Contains("--qa-packs-workspace")) panel.Children.Add(Ui.Text(Localization.T("LOCAL TEST · Fictional account. Grant this customer access in the local Admin window, then Refresh eligibility here. No real purchase can run in this workspace."),12,Ui.Coral));
        panel.Children.Add(PackPreviewGallery(heroes,publicThumbnails,scandal));
        panel.Children.Add(info); panel.Children.Add(Ui.Text(Localization.T("Your collection & activation"),20));
        panel.Children.Add(new Border { Background=Ui.Pale,CornerRadius=new CornerRadius(10),Padding=new Thickness(16),Child=status });
        panel.Children.Add(enabled); panel.Children.Add(cards); panel.Children.Add(controls); panel.Children.Add(billingPanel); panel.Children.Add(message);
        var note=Ui.Text(Localization.T("This collection never appears inside outgoing emails. Normal animal notifiers stay separate. Access is checked online and falls back to ordinary notifiers if eligibility expires, checks fail, the app goes offline or Windows is locked."),11,Ui.Muted);
        note.TextWrapping=Avalonia.Media.TextWrapping.Wrap; panel.Children.Add(note);
        // Switching to ordinary notifiers cancels pack work and turns off only this pack's flag,
        // but clears the grants of all three clients before saving and closing. Sign out drops the
        // stored challenge before asking the client to sign out.
        var footer=new WrapPanel 
        { Children= {
            Ui.Button(Localization.T("Switch to ordinary notifiers"),()=>{afterDarkCancel?.Cancel();if(scandal)settings.HollywoodEnabled=false;else if(heroes)settings.SuperheroesEnabled=false;else settings.AfterDarkEnabled=false;afterDark?.ClearGrant();superheroes?.ClearGrant();hollywood?.ClearGrant();store.Settings=settings;dialog.Close();}),
            Ui.Button(Localization.T("Sign out of paid account"),async()=>{challenge=null;await(client!.SignOutPaidAsync());ApplyControlState();status.Text=Localization.T("If the network is unavailable, use Switch to ordinary notifiers above to stop this computer immediately. Other installations and the licence record are not changed here.");status.Foreground=Ui.Muted;}),
            Ui.Button(Localization.T("Close"),()=>dialog.Close())
            }
        };
        // The scrolling panel takes the star row and the footer the auto row, so the footer
        // buttons stay visible however long the panel grows.
        var content=new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        content.Children.Add(new ScrollViewer { Content=panel }); footer.SetValue(Grid.RowProperty,1); content.Children.Add(footer);
        dialog.Content=content;
        // This baseline lets the monitor react only to changes that happen after the dialog opens.
        bool lastAllowed=client?.Allowed==true, lastEligible=client?.State.Eligible==true;
        DispatcherTimer monitor=new() { Interval = TimeSpan.FromMilliseconds(400) };
        // Polls every 400 ms and skips while busy. When the pair falls from both true to either
        // false, enabled is unticked, and its handler then saves the pack as off.
        monitor.Tick+=(_,_)=>{if(busy)return;bool allowed=client?.Allowed==true,eligible=client?.State.Eligible==true;if(allowed==lastAllowed&&eligible==lastEligible)return;if(lastAllowed&&lastEligible&&(!allowed||!eligible)){status.Text=Localization.T("Account no longer active. Ordinary animal notifiers remain ready.");status.Foreground=Ui.Coral;enabled.IsChecked=false;}lastAllowed=allowed;lastEligible=eligible;ApplyControlState();};
        monitor.Start();
        // Clearing afterDarkDialog here lets the next call open a new dialog.
        dialog.Closed+=(_,_)=>{monitor.Stop();afterDarkDialog=null;};
        ApplyControlState();
        // The dialog is modal, and the returned task completes only when it closes.
        await dialog.ShowDialog(this);
    }
}
