/*
 * Runs a scripted self-test of the desktop window and ends the process with its result. It
 * replaces the settings and accounts with an offline fixture, then goes through tray and startup
 * behaviour, the options tab, the friend invitation, the notification sound library, the showtime
 * characters' poses and the notifier picker. Each outcome goes through Check into the shared
 * checks list, and screenshots go into profile. Short delays let each owned window open before
 * OwnedWindows.Last() picks it up. The run ends by writing showtime-report.json and exiting with
 * 0, or with 1 from the catch.
 */
namespace Torterix.Desktop;

using System;
using System.IO;
using System.Linq;
using Torterix.Core;
using Avalonia.Controls;
using Avalonia.VisualTree;

public sealed partial class MainWindow
{
    private async System.Threading.Tasks.Task RunShowtimeQa()
    {
        // Both reports include this list, so a failure report shows how far the run got.
        var checks = new System.Collections.Generic.List<string>();
        try
        {
            // Read before anything changes, so the comparison after the picker can show whether
            // the Run value moved; it stays null if the key or value is absent.
            object? startupBefore = null;
            if (OperatingSystem.IsWindows())
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    startupBefore = key?.GetValue("TORTERIX Native");
            // Turns on Offline, turns off automatic checks, live listening, updates and sound, and
            // saves one fixture account before the workspace is built.
            settings = new() { Offline = true, AutoCheck=false, CheckOnStartup=false, LiveListening=false, AutomaticUpdates=false, Sound=false };
            accounts = new() { new() { Id = "showtime-fixture", Name="Jamie", Email="jamie@example.invalid", LocalOnly=false } };
            vault.Save(accounts);
            store.Settings = settings;
            ShowWorkspace();
            // The one-second wait gives desktop initialization time before the tray is asserted:
            // the shell tray on Windows, otherwise the native menu exporter.
            InitializeDesktop(); await System.Threading.Tasks.Task.Delay(1000);
            if (OperatingSystem.IsWindows()) QaAssertShellTray();
            else Check(tray?.NativeMenuExporter != null, "Native menu-bar icon and commands attach", checks);

            var expectedStartup = OperatingSystem.IsMacOS() ? "/Applications/TORTERIX Development.app/Contents/MacOS/TORTERIX.Native" : @"C:\Program Files\TORTERIX\TORTERIX.Native.exe";
            // For the Windows path, the expected result is the path in double quotes followed by "
            // --background"; the space in "Program Files" is what makes the quoting matter.
            Check(WindowsDesktop.StartupCommand(expectedStartup, true)==$"\"{expectedStartup}\" --background", "Startup quotes executable paths with spaces and requests background launch", checks);
            Check(!WindowsDesktop.StartupCommand(expectedStartup, false).Contains("--background"), "Startup can open the inbox normally instead", checks);
            var rejectedStartup = false;
            // Only InvalidOperationException counts as a rejection; any other exception reaches
            // the outer catch and fails the whole run.
            try { WindowsDesktop.StartupCommand("other.exe", true); } catch (InvalidOperationException) { rejectedStartup=true; }
            Check(rejectedStartup, "Startup rejects other executables and relative paths", checks);
            // Each 150 ms wait lets the visibility change settle before IsVisible and
            // ShowInTaskbar are read.
            MinimizeToTray();
            await System.Threading.Tasks.Task.Delay(150);
            Check(!IsVisible && !ShowInTaskbar, "Background startup hides the taskbar window while retaining the tray icon", checks);
            if (OperatingSystem.IsWindows()) QaAssertShellTray();
            else Check(tray?.NativeMenuExporter != null, "Native menu-bar icon and commands attach", checks);
            Reveal();
            await System.Threading.Tasks.Task.Delay(150);
            Check(IsVisible && ShowInTaskbar, "Clicking the tray restores the inbox", checks);
            // The options task is awaited only after Save is clicked. Single() throws unless
            // exactly one TabControl is found, which sends the run to the catch.
            var optionsWindow = Options("Windows & tray"); await System.Threading.Tasks.Task.Delay(250);
            var optionsOwner = OwnedWindows.Last();
            var optionsTabs = optionsOwner.GetVisualDescendants().OfType<TabControl>().Single();
            var optionsSelection = optionsTabs.SelectedItem as TabItem;
            // The header is compared with the localized title, so the check holds under any UI
            // language.
            Check(optionsSelection is not null && Equals(optionsSelection.Header, Localization.T("Windows & tray")), "Windows startup and tray settings have a direct dedicated tab", checks);
            await NativeQa.Capture(optionsOwner, profile, "windows-and-tray");
            CreativeQa.Click(optionsOwner, "Save options");
            await optionsWindow;

            var invitation = FriendInvitation(accounts[0].Id);
            Check(invitation.AccountId == accounts[0].Id && invitation.To == "" && invitation.Body.Contains(InviteLink), "Friend invitation starts blank, uses the current mailbox and contains the public download link", checks);
            // The invite dialog is captured before "Write an invitation…" is clicked; the 220 ms
            // wait lets the composer open before it is read as the last owned window.
            var inviteTask=InviteFriend(); await System.Threading.Tasks.Task.Delay(200);
            var inviteOwner=OwnedWindows.Last(); await NativeQa.Capture(inviteOwner, profile, "invite-friend");
            CreativeQa.Click(inviteOwner, "Write an invitation…"); await inviteTask; await System.Threading.Tasks.Task.Delay(220);
            var draftWindow=OwnedWindows.Last();
            Check(draftWindow.GetVisualDescendants().OfType<TextBox>().Any(t=>t.Text==invitation.Subject), "Write invitation opens a real editable composer", checks);
            // The composer is closed unsent; an empty outbox shows that opening it queued nothing.
            Check(store.Outbox().Count==0, "Opening an invitation never sends or queues mail", checks);
            draftWindow.Close();

            Check(notificationSounds.Count==36 && notificationSounds.Select(s=>s.Id).Distinct().Count()==36, "The library contains 36 distinct notification sounds", checks);
            // Hashing file contents with SHA256 catches distinct ids that point at identical
            // audio.
            Check(notificationSounds.Select(s=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(MediaPath(s.File))))).Distinct().Count()==36, "All 36 cues have different actual audio samples", checks);
            // Each file must be over 48000 bytes and start with "RIFF". With --qa-sound-library,
            // each sound also plays at volume 65 for min(5, Duration) + 0.1 seconds: a 3.2 s cue
            // waits 3.3 s, an 8 s cue 5.1 s.
            foreach(var sound in notificationSounds){var wav=System.IO.File.ReadAllBytes(MediaPath(sound.File)); Check(wav.Length>48000&&System.Text.Encoding.ASCII.GetString(wav,0,4)=="RIFF",sound.Name+" has a bundled PCM WAV",checks);
                if(System.Linq.Enumerable.Contains(Program.Args,"--qa-sound-library")){using var audible=new WindowsAudio.Playback(wav,volume:65);await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(Math.Min(5,audible.Duration)+.1));}}
            var soundTask=SoundLibrary(); await System.Threading.Tasks.Task.Delay(200);
            var soundOwner=OwnedWindows.Last(); await NativeQa.Capture(soundOwner, profile, "notification-sounds");
            // Single throws unless exactly one radio button starts with that label.
            soundOwner.GetVisualDescendants().OfType<RadioButton>().Single(r=>r.Content?.ToString()?.StartsWith("Kiss sparkle ")==true).IsChecked=true;
            CreativeQa.Click(soundOwner, "Use this sound"); await soundTask;
            // The selected sound replaces the character file passed in; "missing" returns the
            // argument unchanged, and "random" must resolve to a file that exists.
            Check(store.Settings.NotificationSound == "kiss-sparkle" && NotificationAudioFile("original.wav").EndsWith("kiss-sparkle.wav"), "Sound selection persists and overrides the character sound", checks);
            settings.NotificationSound="missing"; Check(NotificationAudioFile("original.wav")=="original.wav", "An unknown sound falls back to the original performance", checks);
            settings.NotificationSound="random"; Check(System.IO.File.Exists(NotificationAudioFile("original.wav")), "Random mode resolves to an installed sound", checks);

            var showtime = catalog.Characters.Where(c=>c.Edition=="showtime").ToList();
            Check(showtime.Count==6 && showtime.Select(c=>c.Kind).Distinct().Count()==6, "Six new characters have six different choreography types", checks);
            foreach(var character in showtime){
                Check(System.IO.File.Exists(MediaPath(character.Poses)) && character.Anchors.Count==6, character.Name+" has six complete bundled poses", checks);
                // Poses are sampled at six times across a 1000×440 area, and at least five
                // distinct frames must appear. Each frame must be 0–5 with finite, non-negative
                // coordinates.
                var all=new double[]{200,650,2300,3400,8600,9600}.Select(t=>NotifierPose.At(character,t,1000,440,false,false)).ToList();
                Check(all.Select(p=>p.Frame).Distinct().Count()>=5, character.Name+" walks or flies, performs, delivers, reacts and leaves", checks);
                foreach(var p in all) Check(double.IsFinite(p.X)&&double.IsFinite(p.Y)&&p.Y>=0&&p.Frame is>=0 and <6, character.Name+" has valid on-screen animation coordinates", checks);
                // At 2500 ms with reduced motion on, the pose must carry no gag.
                Check(!NotifierPose.At(character,2500,1000,440,true,false).Gag, character.Name+" respects reduced motion", checks);
                var bob=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Background=Avalonia.Media.Brushes.White};
                // Three 350×350 stages at 2500, 3400 and 8600 ms sit side by side, which is why
                // the window is 1070 wide. They are disposed after the capture window closes.
                var stages=new System.Collections.Generic.List<NotifierStage>(); foreach(var t in new double[]{2500,3400,8600}){var pose=NotifierPose.At(character,t,350,350,false,false);var stage=new NotifierStage(character){Width=350,Height=350,Pose=pose,Time=t,PerformanceMilliseconds=t};stages.Add(stage);bob.Children.Add(stage);}
                var window=new Window{Title=character.Name+" choreography",Width=1070,Height=400,Content=bob}; window.Show(this); await System.Threading.Tasks.Task.Delay(100);
                await NativeQa.Capture(window, profile, "crew-"+character.Id); window.Close(); foreach(var stage in stages) stage.Dispose();
            }
            settings.NotifierEdition="showtime"; settings.Animal="odin-storm"; settings.NotificationSound="character"; settings.Sound=false;
            // The 2500 ms value is set only around this notifier capture and reset to null right
            // after.
            notifierQaMilliseconds=2500; ShowNotifier(1,true,null); await System.Threading.Tasks.Task.Delay(160);
            await NativeQa.Capture(notifier, profile, "odin-desktop-delivery"); notifier?.Close(); notifierQaMilliseconds=null;
            var chooserTask=ChooseNotifier(); await System.Threading.Tasks.Task.Delay(200); var chooser=OwnedWindows.Last();
            await NativeQa.Capture(chooser, profile, "showtime-picker");
            // Exactly six thumbnails must appear, matching the six showtime characters counted
            // earlier.
            Check(chooser.GetVisualDescendants().OfType<CharacterThumbnail>().Count()==6, "The notifier picker exposes all six new characters", checks);
            chooser.Close(); await chooserTask;
            // Equals also passes when both values are null, meaning no entry before or after.
            if(OperatingSystem.IsWindows()) using (var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Check(Equals(startupBefore,key?.GetValue("TORTERIX Native")),"Isolated UI tests leave Windows startup registration unchanged",checks);
            // Environment.Exit ends the process here, so the catch never sees a later step.
            System.IO.File.WriteAllText(System.IO.Path.Combine(profile,"showtime-report.json"),Json.Write(new{ok=true,checks,sent=false,queued=false,startupChanged=false,networkUsed=false}));
            Environment.Exit(0);
        }
        catch(Exception ex) {
            // Records the exception, window visibility, taskbar and state, plus the current
            // diagnostic log text or an empty string, then exits with 1.
            System.IO.File.WriteAllText(Path.Combine(profile,"showtime-report.json"),Json.Write(new{ok=false,checks,error=ex.ToString(),visible=IsVisible,taskbar=ShowInTaskbar,state=WindowState.ToString(),diagnostics=DiagnosticLog.Current==null?"":DiagnosticLog.ReadText(DiagnosticLog.Current.FilePath)}));Environment.Exit(1);
        }
    }
}
