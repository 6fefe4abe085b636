/*
 * Nested helper objects for MainWindow keep the state for backup, restore and UI self-checks in
 * fields instead of closures. BackupDialog writes an encrypted backup after flushing open drafts
 * and taking the window's operation lock. Restoring goes through RestoreSource.Inspect on a worker
 * thread, then a RestoreReview dialog that applies the prepared restore only once its checkbox is
 * ticked. RestoreReview.Restore stops background work, waits for the same lock and swaps in the
 * restored profile, and its finally block releases the lock and restarts listening, sender cleanup
 * and AfterDark on success or failure. DraftChecks and AfterDarkChecks poll window state until a
 * condition holds or a timeout passes, and PackFixtureCalls posts JSON to a local pack fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Torterix.Core;
namespace Torterix.Desktop;

public sealed partial class MainWindow : Window {
  private sealed partial class LoginAttempt {
    /// <summary>
    /// Emails are compared ordinally and ignoring case, so "A@x" and "a@x" count as the same
    /// account.
    /// </summary>
    internal bool IsAccount(MailAccount a)=>a.Email.Equals(account.Email,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The login's cancellation token is passed through, so cancelling the login also cancels this
    /// verification.
    /// </summary>
    internal Task Verify()=>login.owner.engine.Verify(account,login.cancel.Token);
    internal bool MatchesAccount(MailAccount a)=>a.Email.Equals(account.Email,StringComparison.OrdinalIgnoreCase);
  }

  private sealed class BackupDialog {
    public TextBox password;
    public TextBox confirm;
    public TextBlock result;
    public Window dialog;
    public MainWindow window;
    public StackPanel buttons;
    /// <summary>
    /// Validation runs before the file picker opens: mismatched passwords, or fewer than 12
    /// characters (a null text counts as 0), stop with a message and nothing is written.
    /// </summary>
    internal async void CreateBackup(){
      if(password.Text!=confirm.Text){result.Text=Localization.T("Backup passwords do not match.");return;}
      if((password.Text?.Length??0)<12){result.Text=Localization.T("Use at least 12 characters.");return;}
      string path=await Ui.File(dialog,true,Localization.T("Save encrypted complete backup"),"torterixbackup");
      if(path==null)return;
      // Open drafts are flushed first so the backup holds unsaved editor text; a failing flush
      // aborts before sync is cancelled or the lock is taken.
      try{foreach(Action flush in window.draftFlushers.Values.ToArray())flush();}
      catch(Exception e){result.Text=e.Message;return;}
      // Sync is cancelled before waiting on the operation lock, so a running sync can release it;
      // the lock is released again in the finally block.
      window.syncCancel?.Cancel();
      await window.operation.WaitAsync(default,"BackupDialog");
      buttons.IsEnabled=false;
      try{
        result.Text=Localization.T("Creating encrypted backup…");
        // The store and accounts are read on a thread-pool thread, and cancelling the window's
        // lifetime token cancels the backup.
        await Task.Run(()=>BackupService.Create(window.store,window.accounts,path,password.Text,window.lifetime.Token));
        result.Text=Localization.T("Backup complete. Store the password separately; it cannot be recovered.");
      }catch(Exception e){result.Text=Friendly(e);}
      finally{buttons.IsEnabled=true;window.operation.Release();}
    }
    /// <summary>
    /// No password length check is made here; Inspect reads whatever is in the password box when it
    /// runs.
    /// </summary>
    internal async void RestoreBackup(){
      var source=new RestoreSource{backup=this};
      source.path=await Ui.File(dialog,false,Localization.T("Open complete backup"),"torterixbackup");
      if(source.path==null)return;
      buttons.IsEnabled=false;
      try{
        try{
          var restore=new RestoreReview{source=source};
          result.Text=Localization.T("Authenticating and checking backup…");
          restore.prepared=await Task.Run(source.Inspect);
          // The prepared restore is disposed when the review dialog closes, so
          // RestoreReview.Restore can use it only while ShowDialog is still awaited.
          using(restore.prepared){
            restore.review=window.Dialog(Localization.T("Review restore"),550,440,true);
            restore.r=restore.prepared.Review;
            restore.approved=new CheckBox{Content=Localization.T("Replace this native profile with the backup")};
            var confirmButton=Ui.Button(Localization.T("Restore on this PC"),restore.Restore,true);
            // Counts come from the backup's review data, and the Legacy flag appends the note
            // about converting an older backup.
            var summary=Ui.Text($"{restore.r.Messages:N0} complete messages\n{restore.r.Accounts} accounts · {restore.r.Drafts} native drafts\nCreated {restore.r.Created.LocalDateTime:g}\n\nAccounts are encrypted again for this Windows user.\nRestored outgoing mail is held for review.\nThe current profile is kept as a recovery copy."+(restore.r.Legacy?"\n\nThis older backup is converted to native mail, drafts, creative settings, contacts and rules.":""),13,null);
            summary.TextWrapping=TextWrapping.Wrap;
            restore.review.Content=new ScrollViewer{Content=Ui.Column(summary,restore.approved,confirmButton,Ui.Button(Localization.T("Cancel"),restore.Close,false))};
            await restore.review.ShowDialog(dialog);
            result.Text="";
          }
        }catch(Exception e){result.Text=Friendly(e);}
      }finally{buttons.IsEnabled=true;}
    }
    internal void Close(){dialog.Close();}
  }

  private sealed class RestoreSource {
    public string path;
    public BackupDialog backup;
    /// <summary>
    /// A null password box text is passed as an empty string.
    /// </summary>
    internal PreparedRestore Inspect()=>BackupService.Inspect(path,backup.password.Text??"",backup.window.profile,backup.window.lifetime.Token);
  }

  private sealed class RestoreReview {
    public CheckBox approved;
    public Window review;
    public PreparedRestore prepared;
    public BackupReview r;
    public RestoreSource source;
    internal async void Restore(){
      // IsChecked can be null as well as false, and both leave the click without effect.
      if(approved.IsChecked!=true)return;
      var window=source.backup.window;
      // Drafts are flushed before anything is stopped; a failure shows the message and leaves
      // every service running.
      try{foreach(Action flush in window.draftFlushers.Values.ToArray())flush();}
      catch(Exception e){await window.Info(Localization.T("Draft needs attention"),e.Message);return;}
      // quiescing stays set while services stop and the profile is swapped, and is cleared in the
      // finally block.
      window.quiescing=true;
      window.StopAfterDark();
      await window.StopSenderCleanup();
      await window.StopAttachmentIndex();
      await window.StopVerificationCourier();
      window.syncCancel?.Cancel();
      await window.StopListening();
      // The lock is awaited only after every background service has been stopped and sync
      // cancelled.
      await window.operation.WaitAsync(default,"BackupDialog");
      review.IsEnabled=false;
      try{
        try{
          // Other owned windows are closed now, but the review and backup dialogs stay open until
          // the restore succeeds.
          foreach(Window owned in window.OwnedWindows.ToArray())
            if(owned!=review&&owned!=source.backup.dialog)owned.Close();
          window.profileGeneration++;
          window.readerVersion++;
          window.engine.CloseConnections();
          // RunRestore returns the path where the previous profile was kept, which the final
          // message shows.
          string previous=await Task.Run(RunRestore);
          window.accounts=window.vault.Load();
          // Settings are reloaded from the restored store, then AfterDarkEnabled and
          // SuperheroesEnabled are switched off and written back.
          window.settings=window.store.Settings;
          window.settings.AfterDarkEnabled=false;
          window.settings.SuperheroesEnabled=false;
          window.store.Settings=window.settings;
          string premium=Path.Combine(window.profile,"premium-customer.dpapi");
          if(File.Exists(premium))File.Delete(premium);
          window.PrepareAfterDark();
          window.ApplyAppearance();
          // CheckMinutes is clamped to 1–60, so a stored 0 polls every minute and 90 polls every
          // hour.
          window.poll.Interval=TimeSpan.FromMinutes(Math.Clamp(window.settings.CheckMinutes,1,60));
          window.selectedFolder=null;
          review.Close();
          source.backup.dialog.Close();
          window.ShowWorkspace();
          window.WarmAttachmentIndex();
          await window.Info(Localization.T("Restore complete"),Localization.F($"{r.Messages:N0} messages restored. TORTERIX starts offline.\n\nPrevious profile kept at:\n{previous}\n\nReview your accounts before going online. Providers may ask you to sign in again."));
        }catch(Exception e){
          // On failure the review dialog is enabled again so the user can retry or cancel; the
          // finally block still restarts services.
          review.IsEnabled=true;
          await window.Info(Localization.T("Restore failed"),Friendly(e));
        }
      }finally{
        window.quiescing=false;
        window.watchPaused=false;
        window.operation.Release();
        window.StartListening();
        window.StartSenderCleanup();
        window.StartAfterDark();
      }
    }
    internal string RunRestore()=>BackupService.Restore(prepared,source.backup.window.profile);
    internal void Close(){review.Close();}
  }

  private sealed class DraftChecks {
    public List<string> checks;
    public MainWindow window;
    /// <summary>
    /// A failed check throws with its label as the message, so the checks list holds only passed
    /// labels, in order.
    /// </summary>
    internal void Check(bool ok,string text){
      if(!ok)throw new Exception(text);
      checks.Add(text);
    }
    /// <summary>
    /// The condition is polled every 40 ms for about 6 seconds, then checked once more so a late
    /// success still passes.
    /// </summary>
    internal async Task WaitFor(Func<bool> ok,string text){
      var timer=System.Diagnostics.Stopwatch.StartNew();
      while(!ok()&&timer.ElapsedMilliseconds<6000)await Task.Delay(40);
      Check(ok(),text);
    }
    /// <summary>
    /// A missing table or item source gives an empty list instead of null.
    /// </summary>
    internal List<LocalMailEntry> Rows()=>window.localMailTable?.ItemsSource?.Cast<LocalMailEntry>().ToList()??new List<LocalMailEntry>();
    /// <summary>
    /// The header must match exactly, and N0 uses the current culture, so 1234 becomes "Saved
    /// drafts (1,234)…" under an English culture.
    /// </summary>
    internal bool MenuShows(int count)=>object.Equals(window.savedDraftsMenu?.Header,$"Saved drafts ({count:N0})…");
    internal bool ThreeListed()=>Rows().Count==3&&window.ScopedDraftCount==3&&MenuShows(3);
    internal bool TwoListed()=>Rows().Count==2&&MenuShows(2);
    internal bool OneListedTwoScoped()=>Rows().Count==1&&window.ScopedDraftCount==2;
    internal bool EditorsClosed()=>window.draftEditors.Count==0;
    internal bool TwoStoredOneScoped()=>window.store.Drafts().Count==2&&window.ScopedDraftCount==1&&MenuShows(1);
    internal bool OnlyLaterListed()=>Rows().Count==1&&Rows()[0].Id=="later";
    internal bool NoneListed()=>window.ScopedDraftCount==0&&Rows().Count==0&&MenuShows(0);
    internal bool OneScoped()=>window.ScopedDraftCount==1&&MenuShows(1);
    internal bool NoneScoped()=>window.ScopedDraftCount==0&&MenuShows(0);
    internal bool OnlyCListed()=>Rows().Count==1&&Rows()[0].Id=="c"&&MenuShows(1);
    /// <summary>
    /// Every per-scope draft count must sum to zero, not just the visible rows.
    /// </summary>
    internal bool AllCleared()=>Rows().Count==0&&window.draftCounts.Values.Sum()==0&&MenuShows(0);
  }

  private sealed class ReopenedTableCheck {
    public DataGrid beforeClose;
    public DraftChecks checks;
    /// <summary>
    /// Passes only when the table is a new DataGrid instance, which shows it was rebuilt rather
    /// than reused.
    /// </summary>
    internal bool Reopened()=>checks.Rows().Count==1&&beforeClose!=checks.window.localMailTable;
  }

  private sealed class AfterDarkChecks {
    public List<string> checks;
    public MainWindow window;
    internal void Check(bool value,string label){
      if(!value)throw new Exception(label);
      checks.Add(label);
    }
    internal async Task WaitFor(Func<bool> done,string label){
      // Up to 100 polls 50 ms apart, about 5 seconds, before the final check.
      for(int i=0;i<100&&!done();i++)await Task.Delay(50);
      Check(done(),label);
    }
    internal bool DialogShown()=>window.afterDarkDialog!=null;
    internal bool DialogShownAgain()=>window.afterDarkDialog!=null;
    /// <summary>
    /// Requires exactly 10 loaded characters along with the setting and the Allowed flag.
    /// </summary>
    internal bool HollywoodReady()=>window.settings.HollywoodEnabled&&window.hollywood.Allowed&&window.hollywood.Characters.Count==10;
  }

  private sealed class PackFixtureCalls {
    public HttpClient helper;
    public Torterix.Testing.LocalPackFixture fixture;
    public HttpClient admin;
    public PackAct act;
    internal async Task PostFixture(string route,object value){
      // EnsureSuccessStatusCode throws on any non-2xx reply, and the response is disposed either
      // way.
      using var response=await helper.PostAsJsonAsync(fixture.Endpoint+"/fixture/"+route,value);
      response.EnsureSuccessStatusCode();
    }
    internal async Task PostScandals(object value){
      // Scandal data goes through the admin client to the fixture's separate admin endpoint.
      using var response=await admin.PostAsJsonAsync(fixture.AdminEndpoint+"/v1/admin/hollywood-scandals",value);
      response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// The second argument of act.Pose is fixed at 6 for every call.
    /// </summary>
    internal int Pose(double t)=>act.Pose(t,6);
  }

  private sealed partial class BuddyChooser {
    public string address;
    public string chosen;
    public Border preview;
    public TextBlock caption;
    public WrapPanel wrap;
    public ComboBox categories;
    public Window dialog;
    public string result;
  }
}
