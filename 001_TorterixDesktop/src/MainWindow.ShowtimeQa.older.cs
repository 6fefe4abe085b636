/*
 * Runs a scripted self-test of the desktop window against a throwaway fixture. It swaps in offline
 * settings and a single account, then drives startup-command building, hiding to and restoring
 * from the tray, and the options, invitation, sound-library and notifier-picker windows, capturing
 * a screenshot of each. Every assertion goes through the local Check helper, which records the
 * description on success and throws on failure, so the first failing check ends the run. Either
 * way the recorded checks are written to showtime-report.json in the profile folder, and the
 * process exits with code 0 on success or 1 on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.VisualTree;
using CoreAnimal = Torterix.Core.Animal;
using Control = Avalonia.Controls.Control;
using Size = Avalonia.Size;
namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Never returns normally: both the success and failure paths end in Environment.Exit, so code
    /// awaiting this task does not continue.
    /// </summary>
    async Task RunShowtimeQa()
    {
        // Holds passed check names in order, so a failure report lists everything that passed
        // before the throwing check.
        var checks=new List<string>();
        void Check(bool ok,string name)
        {
            // The exception message is the check's own description, so the error in the report
            // names the expectation that broke.
            if(!ok)throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            object? startupBefore;
            // Snapshots the current user's Run value (null if the key or value is absent), which
            // is compared at the end to prove the run neither added nor removed startup
            // registration.
            using(var run=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))startupBefore=run?.GetValue("TORTERIX Native");
            settings=new UserSettings{Offline=true,AutoCheck=false,CheckOnStartup=false,LiveListening=false,AutomaticUpdates=false,Sound=false};
            accounts=[new MailAccount{Id="showtime-fixture",Name="Jamie",Email="jamie@example.invalid",LocalOnly=false}];
            // The fixture account and settings are saved before ShowWorkspace and
            // InitializeDesktop, so the UI is built from them; the delay lets the window render
            // before the tray is inspected.
            vault.Save(accounts);store.Settings=settings;ShowWorkspace();InitializeDesktop();await Task.Delay(150);
            QaAssertShellTray();
            // The expected command wraps the path in double quotes because it contains spaces, and
            // appends --background because the second argument is true.
            Check(WindowsDesktop.StartupCommand(@"C:\Program Files\TORTERIX\TORTERIX.Native.exe",true)==@"""C:\Program Files\TORTERIX\TORTERIX.Native.exe"" --background","Startup quotes executable paths with spaces and requests background launch");
            Check(!WindowsDesktop.StartupCommand(@"C:\TORTERIX\TORTERIX.Native.exe",false).Contains("--background"),"Startup can open the inbox normally instead");
            // A bare relative name must make StartupCommand throw InvalidOperationException; any
            // other exception type escapes to the outer catch and fails the run.
            var rejectedStartup=false;try{WindowsDesktop.StartupCommand("other.exe",true);}catch(InvalidOperationException){rejectedStartup=true;}
            Check(rejectedStartup,"Startup rejects other executables and relative paths");
            MinimizeToTray();await Task.Delay(150);
            Check(!IsVisible&&!ShowInTaskbar,"Background startup hides the taskbar window while retaining the tray icon");
            QaAssertShellTray();
            Reveal();await Task.Delay(150);Check(IsVisible&&ShowInTaskbar,"Clicking the tray restores the inbox");
            // Options is not awaited yet, because its task only completes once the dialog is
            // dismissed. The test first inspects the newest owned window, then clicks Save options
            // and awaits the task.
            var optionsTask=Options("Windows & tray");await Task.Delay(250);
            var optionsWindow=OwnedWindows.Last();
            var ui=optionsWindow.GetVisualDescendants().OfType<TabControl>().Single().SelectedItem as TabItem;
            Check(ui!=null&&Equals(ui.Header,"Windows & tray"),"Windows startup and tray settings have a direct dedicated tab");
            await NativeQa.Capture(optionsWindow,profile,"windows-and-tray");
            CreativeQa.Click(optionsWindow,"Save options");await optionsTask;
            var invitation=FriendInvitation(accounts[0].Id);
            // The invitation must have an empty recipient, carry the current account id, and
            // include InviteLink in its body.
            Check(invitation.AccountId==accounts[0].Id&&invitation.To==""&&invitation.Body.Contains(InviteLink),"Friend invitation starts blank, uses the current mailbox and contains the public download link");
            var inviteTask=InviteFriend();await Task.Delay(200);
            var inviteWindow=OwnedWindows.Last();
            await NativeQa.Capture(inviteWindow,profile,"invite-friend");
            // Clicking this button lets inviteTask complete; the composer it opens is then the
            // newest owned window.
            CreativeQa.Click(inviteWindow,"Write an invitation…");
            await inviteTask;await Task.Delay(220);
            var editor=OwnedWindows.Last();
            Check(editor.GetVisualDescendants().OfType<TextBox>().Any(t=>t.Text==invitation.Subject),"Write invitation opens a real editable composer");
            // Merely opening the composer must leave the outbox empty.
            Check(store.Outbox().Count==0,"Opening an invitation never sends or queues mail");
            editor.Close();
            Check(notificationSounds.Count==36&&notificationSounds.Select(s=>s.Id).Distinct().Count()==36,"The library contains 36 distinct notification sounds");
            // Distinctness is judged by the SHA-256 of each file's bytes, so two cues with
            // different ids but identical audio would fail.
            Check(notificationSounds.Select(s=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(MediaPath(s.File))))).Distinct().Count()==36,
                "All 36 cues have different actual audio samples");
            foreach(var sound in notificationSounds)
            {
                var audio=File.ReadAllBytes(MediaPath(sound.File));
                // Each file must be larger than 48000 bytes and begin with the four ASCII bytes
                // RIFF.
                Check(audio.Length>48000&&System.Text.Encoding.ASCII.GetString(audio,0,4)=="RIFF",sound.Name+" has a bundled PCM WAV");
            }
            var soundTask=SoundLibrary();await Task.Delay(200);
            var soundWindow=OwnedWindows.Last();
            await NativeQa.Capture(soundWindow,profile,"notification-sounds");
            // Single throws unless exactly one radio button's label starts with this name, which
            // would also fail the run.
            soundWindow.GetVisualDescendants().OfType<RadioButton>().Single(r=>r.Content?.ToString()?.StartsWith("Kiss sparkle ")==true).IsChecked=true;
            CreativeQa.Click(soundWindow,"Use this sound");await soundTask;
            Check(store.Settings.NotificationSound=="kiss-sparkle"&&NotificationAudioFile("original.wav").EndsWith("kiss-sparkle.wav"),
                "Sound selection persists and overrides the character sound");
            // An unknown id must make NotificationAudioFile return its argument unchanged, and
            // random must resolve to a file that exists.
            settings.NotificationSound="missing";
            Check(NotificationAudioFile("original.wav")=="original.wav","An unknown sound falls back to the original performance");
            settings.NotificationSound="random";
            Check(File.Exists(NotificationAudioFile("original.wav")),"Random mode resolves to an installed sound");
            var crew=catalog.Characters.Where(c=>c.Edition=="showtime").ToList();
            Check(crew.Count==6&&crew.Select(c=>c.Kind).Distinct().Count()==6,"Six new characters have six different choreography types");
            foreach(var character in crew)
            {
                Check(File.Exists(MediaPath(character.Poses))&&character.Anchors.Count==6,character.Name+" has six complete bundled poses");
                // Samples six times, in milliseconds, across a 1000 by 440 area. At least five
                // distinct frames are required, and every pose needs finite coordinates, Y of at
                // least 0, and a frame from 0 to 5.
                var act=new[]{200d,650d,2300d,3400d,8600d,9600d}.Select(t=>NotifierPose.At(character,t,1000,440,false,false)).ToList();
                Check(act.Select(p=>p.Frame).Distinct().Count()>=5,character.Name+" walks or flies, performs, delivers, reacts and leaves");
                foreach(var pose in act)Check(double.IsFinite(pose.X)&&double.IsFinite(pose.Y)&&pose.Y>=0&&pose.Frame is >=0 and <6,
                    character.Name+" has valid on-screen animation coordinates");
                // With the reduced-motion argument set to true, no gag may play at 2500 ms.
                Check(!NotifierPose.At(character,2500,1000,440,true,false).Gag,character.Name+" respects reduced motion");
                var board=new StackPanel{Orientation=Orientation.Horizontal,Background=Brushes.White};
                var stages=new List<NotifierStage>();
                // Three 350 px stages side by side (1050 px) fit the 1070 px window, giving a
                // still strip of the performance at three moments.
                foreach(var t in new[]{2500d,3400d,8600d})
                {
                    var pose=NotifierPose.At(character,t,350,350,false,false);
                    var stage=new NotifierStage(character){Width=350,Height=350,Pose=pose,Time=t,PerformanceMilliseconds=t};
                    stages.Add(stage);board.Children.Add(stage);
                }
                var window=new Window{Title=character.Name+" choreography",Width=1070,Height=400,Content=board};
                window.Show(this);await Task.Delay(100);
                await NativeQa.Capture(window,profile,"crew-"+character.Id);
                window.Close();
                // Each stage is disposed only after its window has closed.
                foreach(var stage in stages)stage.Dispose();
            }
            settings.NotifierEdition="showtime";settings.Animal="odin-storm";settings.NotificationSound="character";
            // notifierQaMilliseconds pins the notifier at 2500 ms so the capture shows a fixed
            // moment; it is cleared after the capture.
            settings.Sound=false;notifierQaMilliseconds=2500;
            ShowNotifier(1,true);await Task.Delay(160);
            await NativeQa.Capture(notifier!,profile,"odin-desktop-delivery");
            notifier?.Close();notifierQaMilliseconds=null;
            var chooseTask=ChooseNotifier();await Task.Delay(200);
            var picker=OwnedWindows.Last();
            await NativeQa.Capture(picker,profile,"showtime-picker");
            Check(picker.GetVisualDescendants().OfType<CharacterThumbnail>().Count()==6,"The notifier picker exposes all six new characters");
            // Closing the picker directly is what lets chooseTask finish.
            picker.Close();await chooseTask;
            using(var run=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Check(Equals(startupBefore,run?.GetValue("TORTERIX Native")),"Isolated UI tests leave Windows startup registration unchanged");
            // In the success report, the four asset flags are the literal value false, not results
            // computed by this method.
            File.WriteAllText(Path.Combine(profile,"showtime-report.json"),Json.Write(new{ok=true,checks,assetsDistinct=false,soundAssetsDistinct=false,desktopAssetsDistinct=false,visualQa=false}));
            Environment.Exit(0);
        }
        catch(Exception error)
        {
            // The failure report keeps the checks that passed plus the full exception text before
            // exiting with code 1.
            File.WriteAllText(Path.Combine(profile,"showtime-report.json"),Json.Write(new{ok=false,checks,error=error.ToString()}));
            Environment.Exit(1);
        }
    }
}
