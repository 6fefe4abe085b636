/*
 * Shows verification codes found in new mail as a short-lived animated desktop window, and holds
 * back the ordinary new-mail notifier while that window is open. QueueVerificationCode puts codes
 * in waitingCodes, and ShowNextVerificationCode hands the first unexpired one to
 * ShowVerificationCourier. Only one courier window exists at a time, tracked by codeCourierWindow
 * and visibleCode. Its Closed handler calls ShowNextVerificationCode again, which empties the
 * queue first and then shows any mail count collected by ShowArrivalNotifier.
 * ClearVerificationCodes and StopVerificationCourier empty this shared state, and
 * VerificationCourierDialog turns the feature on or off and can play a preview.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Torterix.Core;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Diagnostics;
using Encoding = System.Text.Encoding;
using Microsoft.Win32;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Codes that are already expired, or that arrive while notices are suppressed, are dropped
    /// before they touch any state.
    /// </summary>
    void QueueVerificationCode(VerificationCodeNotice code)
    {
        if (!CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow) return;
        courierArrivalMessages.Add(code.MessageId);
        // Removes expired entries and any older code from the same account and sender, so only the
        // newest code per sender waits.
        waitingCodes.RemoveAll(x => x.ExpiresAt <= DateTimeOffset.UtcNow ||
            (x.AccountId == code.AccountId && x.Sender == code.Sender));
        var current = visibleCode;
        // A new code from the sender already on screen goes to the front of the queue. The window
        // is then closed, and its Closed handler brings the new code up at once.
        if (current is not null && current.AccountId == code.AccountId && current.Sender == code.Sender) {
            waitingCodes.Insert(0, code);
            codeCourierWindow?.Close();
            return;
        }
        // Keeps at most three waiting codes by dropping the oldest, so a fourth arrival pushes out
        // the first.
        if (waitingCodes.Count >= 3) waitingCodes.RemoveAt(0);
        waitingCodes.Add(code);
        // Returns without showing anything if a courier window is already open; the code then
        // waits for that window to close.
        ShowNextVerificationCode();
    }

    void ShowNextVerificationCode()
    {
        // Called again from each courier window's Closed handler, so this guard keeps a second
        // window from opening while one is visible.
        if (codeCourierWindow is not null) return;
        while (waitingCodes.Count > 0) {
            var code = waitingCodes[0];
            waitingCodes.RemoveAt(0);
            // Entries that expired while queued, or that became disallowed, are thrown away and
            // the loop tries the next one.
            if (!CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow) continue;
            ShowVerificationCourier(code);
            return;
        }
        // Runs only once the code queue is empty. It shows the deferred mail total in one
        // notifier, and the counter and rows are reset even when the notifier stays hidden.
        var count = ordinaryMailWaiting;
        ordinaryMailWaiting = 0;
        var rows = ordinaryArrivalRows.ToList();
        ordinaryArrivalRows.Clear();
        if (count > 0 && settings.Notifier && !quiescing && !lifetime.IsCancellationRequested) ShowNotifier(count, rows: rows);
    }

    void ShowArrivalNotifier(int count, IReadOnlyList<MailRow>? rows = null)
    {
        if (count <= 0 || !settings.Notifier) return;
        if (codeCourierWindow is not null) {
            // While a courier is visible, counts add up to at most 9999. Rows are capped at 100 in
            // total, so with 95 already held only 5 of 10 new rows are kept.
            ordinaryMailWaiting = Math.Min(9999, ordinaryMailWaiting + count);
            if (rows is not null) ordinaryArrivalRows.AddRange(rows.Take(Math.Max(0, 100 - ordinaryArrivalRows.Count)));
            return;
        }
        ShowNotifier(count, rows: rows);
    }

    void ClearVerificationCodes()
    {
        codeEpoch++;
        ordinaryMailWaiting = 0;
        ordinaryArrivalRows.Clear();
        waitingCodes.Clear();
        codeArrivals.Clear();
        // Everything is cleared before Close, so the Closed handler's call to
        // ShowNextVerificationCode finds no code and no mail count to show.
        codeCourierWindow?.Close();
    }

    async Task StopVerificationCourier()
    {
        codeCancellation?.Cancel();
        ClearVerificationCodes();
        // Waits for the worker to finish after cancellation, and only then disposes the token
        // source it was using.
        try { await codeWorker; } catch (OperationCanceledException) { }
        codeCancellation?.Dispose();
        codeCancellation = null;
    }

    internal void ShowVerificationCourier(VerificationCodeNotice code, bool preview=false)
    {
        // A preview skips the allowed and expiry checks and leaves an open notifier in place.
        if (!preview && (!CodeNoticesAllowed || code.ExpiresAt <= DateTimeOffset.UtcNow)) return;
        if (!preview) notifier?.Close();
        afterDarkNotice?.Close();
        // The queue is emptied before the old window closes, so its Closed handler cannot bring up
        // a queued code in place of this one.
        if (codeCourierWindow is not null) { waitingCodes.Clear(); codeCourierWindow.Close(); }
        var reduced = !settings.Animations || WindowsDesktop.ReducedMotion;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var scale = screen?.Scaling ?? 1;
        // The working-area width is converted from pixels to device-independent units and clamped.
        // For example, 1920 px at 1.5 scaling gives 1280, which clamps to 1100.
        var width = Math.Clamp((screen?.WorkingArea.Width ?? 1100) / scale, 360, 1100);
        var compact = width < 540;
        // On narrow screens the sign leaves 116 units of room, with a minimum of 230. A 400-wide
        // window gives a 284-wide sign.
        var signWidth = compact ? Math.Max(230, width - 116) : 334;
        var window = new Window { Title = preview ? Localization.T("Verification courier — preview") : Localization.T("Verification courier — TORTERIX"), Width = width, Height = 320, CanResize = false, ShowInTaskbar = false, ShowActivated = false, Topmost = settings.NotifierAlwaysOnTop, WindowDecorations = Avalonia.Controls.WindowDecorations.None, Background=Brushes.Transparent, TransparencyLevelHint=[WindowTransparencyLevel.Transparent], Icon=Icon };
        codeCourierWindow = window; visibleCode = code;
        var canvas = new Canvas { ClipToBounds = true };
        var stage = new VerificationCourierStage { Width = width, Height = 320, ReducedMotion = reduced, SignWidth = signWidth }; canvas.Children.Add(stage);
        var ink = Brush.Parse("#284F48"); var muted = Brush.Parse("#6D8072"); var teal = Brush.Parse("#236B61"); var line = Brush.Parse("#D8DFCB");
        TextBlock Text(string value,double size,IBrush color)=>new(){Text=value,FontSize=size,Foreground=color};
        var header=Text(preview?Localization.T("PRACTICE DELIVERY"):Localization.T("YOUR SIGN-IN CODE"),10,teal); header.LetterSpacing=1.4; header.FontWeight=FontWeight.Bold;
        // Codes longer than eight characters get a smaller font and tighter spacing so they still
        // fit on the sign.
        var digits=Text(code.Code,code.Code.Length>8?30:38,ink); digits.FontFamily=new FontFamily("Consolas"); digits.FontWeight=FontWeight.Bold; digits.LetterSpacing=code.Code.Length>8?1:3;
        AutomationProperties.SetName(digits,preview?Localization.T("Example verification code"):Localization.T("Detected verification code"));
        var sender=Text(preview?Localization.T("A demo code. No email scanned."):code.Sender,11,muted); sender.MaxWidth=signWidth-40;
        var mailbox=Text(preview?Localization.T("NOT A REAL SIGN-IN"):MailboxLabel(code.AccountId),10,muted); mailbox.MaxWidth=signWidth-40;
        Button CourierButton(string label,Action action,bool primary)=>new(){Content=label,Command=SystemCommand(action),CornerRadius=new(10),Height=34,Padding=new(13,0),FontWeight=FontWeight.SemiBold,Background=primary?teal:Brushes.White,Foreground=primary?Brushes.White:ink,BorderBrush=primary?teal:line};
        // copy is declared before it is assigned so the click action can refer to its own button.
        // After 2.5 seconds the label changes back from "Copied".
        Button? copy=null; copy=CourierButton("Copy code",()=>{Clipboard?.SetTextAsync(code.Code); if(copy is not null) { var s = copy; s.Content = Localization.T("Copied"); DispatcherTimer.RunOnce(() => s.Content = Localization.T("Copy code"), TimeSpan.FromSeconds(2.5)); }},true);
        var actions=new StackPanel { Orientation=Avalonia.Layout.Orientation.Horizontal, Spacing=8, Children={copy,CourierButton("Dismiss",window.Close,false)} };
        var textPanel=new StackPanel { Spacing=5, Children={header,digits,sender,mailbox,actions} };
        var sign=new Border { Width=signWidth, Padding=new(19,13,19,14), CornerRadius=new(14), Background=Brush.Parse("#FFFDF1"), BorderBrush=Brush.Parse("#C2CCA8"), BorderThickness=new(2), BoxShadow=BoxShadows.Parse("0 6 18 0 #260E423B"), Child=textPanel };
        canvas.Children.Add(sign);
        window.Content=canvas;
        var clock=Stopwatch.StartNew(); var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(reduced?200:25)};
        // The sign fades in over 360 ms and fades out from 9200 to 10000 ms; with reduced motion
        // these are 240 ms and 10000 to 10600 ms. At 9600 ms the sign is at 0.5 opacity and the
        // window at 0.96. A real delivery closes at 15 s or as soon as notices are no longer
        // allowed, but a preview stays until dismissed.
        void Frame(double elapsed){var fadeIn=Math.Clamp(elapsed/(reduced?240:360),0,1);var fadeOut=Math.Clamp((elapsed-(reduced?10000:9200))/(reduced?600:800),0,1);sign.Opacity=(1-fadeOut)*fadeIn;stage?.Advance(elapsed);window.Opacity=0.92+sign.Opacity*0.08;if(!preview&&(elapsed>=15000 || !CodeNoticesAllowed))window.Close();}
        timer.Tick+=(_,_)=>Frame(clock.Elapsed.TotalMilliseconds);
        // The cancellation callback may run off the UI thread, so the close is posted to the
        // dispatcher.
        var cancelled=lifetime.Token.Register(()=>Dispatcher.UIThread.Post(window.Close));
        window.Closed+=(_,_)=>{
            cancelled.Dispose();timer.Stop();
            // The references are cleared only if they still point to this window and code, because
            // a newer courier may already have replaced them.
            if(codeCourierWindow==window)codeCourierWindow=null;if(ReferenceEquals(visibleCode,code))visibleCode=null;
            ShowNextVerificationCode();
        };
        window.Show();
        // Placed after Show at the bottom-right of the working area. The width and the 320 height
        // are scaled back to pixels for positioning.
        if(screen!=null) window.Position=new(screen.WorkingArea.Right-(int)(width*scale),screen.WorkingArea.Bottom-(int)(320*scale));
        // Drawing frame zero before the timer starts makes the sign begin fully transparent and
        // the window at 0.92 opacity.
        Frame(0);timer.Start();
    }

    internal async Task VerificationCourierDialog()
    {
        // Only one settings dialog is open at a time; a second request brings the existing one to
        // the front.
        if (codeCourierSettings != null) { codeCourierSettings.Activate(); return; }
        var dialog=Dialog(Localization.T("Verification code courier"),780,630,true);
        codeCourierSettings = dialog;
        dialog.Closed += (_, _) => codeCourierSettings = null;
        var ink=Brush.Parse("#284F48"); var teal=Brush.Parse("#236B61");
        var enabled=new CheckBox{Content=Localization.T("Let the courier bring my verification codes"),IsChecked=settings.VerificationCodeCourier};
        AutomationProperties.SetName(enabled,Localization.T("Enable verification code courier"));
        var stage=new VerificationCourierStage{Height=320,Width=640,ReducedMotion=true,SignWidth=290,Pose=new(100,0,false,false)};
        var preview=new Canvas{Height=320,Width=640,ClipToBounds=true}; preview.Children.Add(stage);
        var previewDigits=new TextBlock{Text="482 619",FontSize=34,FontWeight=FontWeight.Bold,FontFamily=new FontFamily("Consolas"),Foreground=ink};
        var previewSign=new Border { Width=290,Height=164,Background=Brush.Parse("#FFFDF1"),BorderBrush=Brush.Parse("#C2CCA8"),BorderThickness=new(2),CornerRadius=new(12),Padding=new(17,20),Child=new StackPanel { Spacing=9,Children={ new TextBlock{Text=Localization.T("SPECIAL DELIVERY · EXAMPLE"),FontSize=9,Foreground=teal,LetterSpacing=1.2 }, previewDigits, new TextBlock{Text=Localization.T("A little sprint. A simpler sign-in."),FontSize=11,Foreground=ink}}}};
        Canvas.SetLeft(previewSign,202);Canvas.SetTop(previewSign,24);preview.Children.Add(previewSign);
        var title=Ui.Text(Localization.T("A fox with a very important delivery."),25,ink);
        var body=Ui.Text(Localization.T("New email. Tiny footsteps. Your code on a sign, ready to copy."),13,teal);
        var privacy=Ui.Text(Localization.T("Works with your receiving Gmail, Microsoft and IMAP accounts. Codes are detected locally in fresh Inbox mail. The sign shows the sender and mailbox, then the courier runs away. Older mail, replies, ambiguous codes and junk folders do not trigger it."),12,Ui.Muted); privacy.TextWrapping=TextWrapping.Wrap;
        var sensitive=Ui.Text(Localization.T("Verification codes will be visible on your desktop. Nothing is copied until you click Copy code. Quiet mode, quiet hours and the Windows lock screen suppress deliveries. Reduced motion keeps the courier still. No code is spoken or included in installation reports or diagnostic logs."),12,Ui.Muted);sensitive.TextWrapping=TextWrapping.Wrap;
        // The preview uses a made-up notice that expires in five minutes and passes preview as
        // true, so no real mail is involved.
        var demo=Ui.Button(Localization.T("Preview the courier"),()=>ShowVerificationCourier(new VerificationCodeNotice("482619","courier@example.invalid","preview","preview",DateTimeOffset.UtcNow.AddMinutes(5)),true));
        AutomationProperties.SetName(demo,Localization.T("Preview verification courier"));
        // Saving with the courier turned off also clears any waiting codes and closes a visible
        // courier.
        var save=Ui.Button(Localization.T("Save courier settings"),()=>{settings.VerificationCodeCourier=enabled.IsChecked==true;store.Settings=settings;if(!settings.VerificationCodeCourier)ClearVerificationCodes();dialog.Close();},true);
        AutomationProperties.SetName(save,Localization.T("Save courier settings"));
        var actions=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=8,Children={demo,save}};
        var content=new StackPanel{Spacing=15,Children={title,body,new Border{Background=Brush.Parse("#EDF3E5"),CornerRadius=new(16),Child=new Viewbox{Height=224,Stretch=Avalonia.Media.Stretch.Uniform,Child=preview}},enabled,privacy,sensitive}};
        // The explanatory content scrolls in the star row, while the action buttons stay in the
        // auto-sized row below it.
        var root=new Grid{RowDefinitions=new("*,Auto"),RowSpacing=14,Children={new ScrollViewer{Content=content}}}; Grid.SetRow(actions,1);root.Children.Add(actions);dialog.Content=root;await dialog.ShowDialog(this);
    }
}
