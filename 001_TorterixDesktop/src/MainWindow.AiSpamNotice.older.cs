/*
 * Builds this window's pop-up notices: a character-pack delivery notice, an AI spam detection
 * notice, and the progress notice shown while the local spam model is corrected, plus styling
 * helpers for the spam UI. Backlog scanning, teaching and restoring all wait on the shared
 * `operation` lock. After acquiring it they recheck `profileGeneration` and `quiescing`, do store
 * work on a thread-pool task, then refresh folders. Each notice window lives in one field, is
 * closed before a new one replaces it, and is cleared by its Closed handler only if it is still
 * current.
 */
using Torterix.Core;

using Avalonia;using Avalonia.Automation;using Avalonia.Controls;using Avalonia.Controls.Primitives;using Avalonia.Input;using Avalonia.Layout;using Avalonia.Media;
using System;using System.Collections.Concurrent;using System.Collections.Generic;using System.ComponentModel;using System.Diagnostics;using System.IO;using System.Linq;using System.Net.Http;using System.Runtime.InteropServices;using System.Globalization;
using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;using Microsoft.Data.Sqlite;using Avalonia.Animation;using Avalonia.Animation.Easings;using Avalonia.Controls.Primitives.PopupPositioning;using Avalonia.Styling;using Avalonia.Threading;using MailKit;using MimeKit;
namespace Torterix.Desktop;
public sealed partial class MainWindow:Window{
    /// <summary>
    /// Returns false without showing anything when the chosen pack is disabled or not allowed, the
    /// app is offline or quiet or in quiet hours, private notifications can't be shown, or
    /// `codeCourierWindow` is open. `scandal` wins over `heroes`, so passing both picks Hollywood.
    /// </summary>
    private bool ShowAfterDark(int count,bool preview=false,bool heroes=false,IReadOnlyList<MailRow>? rows=null,bool scandal=false){
        var client=scandal?hollywood:heroes?superheroes:afterDark;
        var enabled=scandal?settings.HollywoodEnabled:heroes?settings.SuperheroesEnabled:settings.AfterDarkEnabled;
        var packName=scandal?"Hollywood Scandals":heroes?"Superheroes":"After Dark";
        if(codeCourierWindow!=null||!enabled||client?.Allowed!=true||settings.Offline||!WindowsDesktop.CanShowPrivateNotification||settings.Quiet||CreativeCatalog.QuietAt(settings,TimeOnly.FromDateTime(DateTime.Now)))return false;
        // Falls back to the pack's first character when the saved id matches none. It returns
        // false if the pack has no characters or no artwork for the chosen one.
        var character=client.Characters.FirstOrDefault(c=>c.Id==(scandal?settings.HollywoodCharacter:heroes?settings.SuperheroesCharacter:settings.AfterDarkCharacter))??client.Characters.FirstOrDefault();
        var artwork=character==null?null:client.Artwork(character.Id);
        if(character==null||artwork==null)return false;
        AfterDarkSprite sprite;
        // Superheroes read a performance webp with a fixed 12 frames at width 300, while the other
        // packs use the artwork bytes and the character's PoseCount. If building the sprite
        // throws, the catch clears the client's grant and `afterDarkNotice` and reports nothing
        // shown.
        try{sprite=new AfterDarkSprite(heroes?File.ReadAllBytes(MediaPath($"assets/pack-previews/{character.Id}-performance.webp")):artwork,heroes?12:character.PoseCount,PackFilmPath(character.Id)){Width=heroes?300:230,Height=420};}
        catch{client.ClearGrant();afterDarkNotice=null;return false;}
        FitFilmActor(sprite);
        // Only one pack notice or ordinary notifier is shown at a time. Closing the old notice
        // here runs its Closed handler while it is still current, so the field is nulled before
        // being reassigned below.
        afterDarkNotice?.Close();
        notifier?.Close();
        var screen=Screens.ScreenFromWindow(this)??Screens.Primary;var scale=screen?.Scaling??1;
        // Working-area pixels are divided by scaling to get DIPs, then capped at 780. For example,
        // 1280 px at 1.5 scaling gives about 853, capped to 780; at 2.0 it gives 640.
        var width=Math.Min(780,(screen?.WorkingArea.Width??1000)/scale);
        var window=new Window{Width=width,Height=450,WindowDecorations=WindowDecorations.None,CanResize=false,Background=Brushes.Transparent,TransparencyLevelHint=new[]{WindowTransparencyLevel.Transparent},ShowInTaskbar=false,ShowActivated=false,Topmost=settings.NotifierAlwaysOnTop,Title=Localization.Format("TORTERIX — {0}",new object[]{packName})};
        afterDarkNotice=window;
        var canvas=new Canvas{Width=width,Height=450};
        canvas.Children.Add(sprite);Canvas.SetTop(sprite,20);
        var card=new Border{Width=300,Padding=new Thickness(18),CornerRadius=new CornerRadius(14),Background=Brush.Parse("#241D35"),BorderBrush=Brush.Parse("#C292CA"),BorderThickness=new Thickness(1),Child=Ui.Column(
            Ui.Text($"{character.Name.ToUpperInvariant()} · {packName.ToUpperInvariant()}",10,Brush.Parse("#D8B3E5")),
            Ui.Text(preview?Localization.T("A private practice delivery."):count==1?Localization.T("A little something for you."):Localization.F($"{count:N0} new emails for you."),20,Brushes.White),
            new TextBlock{Text=DeliveryDetails(rows,preview),FontSize=12,Foreground=Brush.Parse("#D7C8E3"),TextWrapping=TextWrapping.Wrap},
            Ui.Button(Localization.T("Open mail"),()=>{Reveal();window.Close();},true),
            Ui.Button(Localization.T("Dismiss"),()=>window.Close(),false),
            Ui.Button(Localization.T("Ordinary notifiers"),()=>{DisableAfterDark();window.Close();},false))};
        // Puts the 300-wide card 325 from the right edge, leaving a 25 DIP margin.
        canvas.Children.Add(card);Canvas.SetLeft(card,width-325);Canvas.SetTop(card,90);
        window.Content=canvas;
        window.Show();
        // Set after Show, converting DIPs back to pixels so the window's bottom-right corner meets
        // the working area's bottom-right corner.
        if(screen!=null)window.Position=new PixelPoint(screen.WorkingArea.Right-(int)(width*scale),screen.WorkingArea.Bottom-(int)(450*scale));
        var act=PackAct.For(character.Id);
        var line=preview?0:packVoiceVersions.GetValueOrDefault(character.Id)%act.Lines.Length;
        if(!preview)packVoiceVersions[character.Id]=line+1;
        // With a film the card moves to the left, and the sprite's target x passed below becomes
        // width-335 instead of 90.
        if(sprite.Film!=null){Canvas.SetLeft(card,18);Canvas.SetTop(card,65);}
        var spoken=Ui.Text(act.Lines[line],14,Brushes.White);spoken.TextWrapping=TextWrapping.Wrap;
        // Puts the spoken line right after the name header, but only when the card's child is a
        // StackPanel.
        if(card.Child is StackPanel panel)panel.Children.Insert(1,spoken);
        // The last argument gives AnimatePack a fresh evaluation of the gating conditions each
        // time it is invoked, without the `codeCourierWindow` check.
        AnimatePack(window,canvas,sprite,card,character.Id,line,sprite.Film!=null?width-335:90,preview,()=>client.Allowed&&(scandal?settings.HollywoodEnabled:heroes?settings.SuperheroesEnabled:settings.AfterDarkEnabled)&&!settings.Offline&&!settings.Quiet&&!CreativeCatalog.QuietAt(settings,TimeOnly.FromDateTime(DateTime.Now))&&WindowsDesktop.CanShowPrivateNotification);
        // The field is nulled only if this window is still current, so a newer notice is never
        // cleared.
        window.Closed+=(_,_)=>{sprite.Dispose();if(afterDarkNotice==window)afterDarkNotice=null;};
        return true;
    }

    public void ShowAiSpamNotice(AiSpamRecord detected,bool preview=false){
        // Callable from any thread: off the UI thread it posts itself and returns at once.
        if(!Dispatcher.UIThread.CheckAccess()){Dispatcher.UIThread.Post(()=>ShowAiSpamNotice(detected,preview));return;}
        var options=store.AiSpamOptions;
        // Previews skip these checks. Real detections are dropped silently when the feature or
        // animations are off, during quiet hours, or during shutdown.
        if(!preview){if(!options.Enabled||!options.Animations||CreativeCatalog.QuietAt(settings,TimeOnly.FromDateTime(DateTime.Now))||lifetime.IsCancellationRequested)return;}
        // Detections coalesce: the open notice only updates its counted title, and its auto-close
        // timer is not restarted.
        if(!preview&&aiSpamNoticeWindow!=null){
            aiSpamNoticeCount++;
            if(aiSpamNoticeTitle!=null)aiSpamNoticeTitle.Text=Localization.F($"AI Detected Spam · {aiSpamNoticeCount:N0} messages");
            return;
        }
        // Reached for previews or when no notice is open, so a preview replaces an open notice and
        // resets the count.
        aiSpamNoticeWindow?.Close();
        aiSpamNoticeCount=1;
        var reduced=!settings.Animations||WindowsDesktop.ReducedMotion;
        var screen=Screens.ScreenFromWindow(this)??Screens.Primary;var scale=screen?.Scaling??1;
        // Caps at 448 DIPs, less 28 on narrow screens so the window keeps a margin, while MinWidth
        // holds it at 320 or more.
        var width=Math.Min(448,(screen?.WorkingArea.Width??1000)/scale-28);
        var mini=new Window{Title=preview?Localization.T("AI Spam Guardian — preview"):Localization.T("AI Detected Spam — TORTERIX"),Width=width,Height=336,MinWidth=320,CanResize=false,ShowInTaskbar=false,ShowActivated=false,WindowDecorations=WindowDecorations.None,Background=Brushes.Transparent,TransparencyLevelHint=new[]{WindowTransparencyLevel.Transparent},Topmost=settings.NotifierAlwaysOnTop,Icon=Icon};aiSpamNoticeWindow=mini;
        var stage=new AiSpamRobotStage{Height=116,ReducedMotion=reduced};
        var title=SpamText(Localization.T("AI Detected Spam"),23);aiSpamNoticeTitle=title;
        var body=SpamText(preview?Localization.T("A practice ‘shoo!’ No email was scanned, moved or sent."):Localization.T("Shoo, spam. Not today. Unwanted mail is parked in AI SPAM on this PC."),12,SpamMuted);
        // Without a reply job, the record's own status is used. Otherwise the job's current status
        // is used, falling back to the record's status when the job or its status is null.
        var jobStatus=detected.ReplyJobId.Length==0?detected.ReplyStatus:store.GetOutgoing(detected.ReplyJobId)?.Status??detected.ReplyStatus;
        var tag=SpamText(preview?Localization.T("PREVIEW ONLY"):AiSpamReplyCaption(jobStatus),10,SpamTeal);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        // Closes the notice, reveals the main window and preselects the "recent" section before
        // the dialog opens.
        actions.Children.Add(SpamButton(Localization.T("Review AI SPAM"),()=>{mini.Close();Reveal();aiSpamOpenSection="recent";AiSpamDialog();},true));
        actions.Children.Add(SpamButton(Localization.T("Dismiss"),mini.Close));
        var stack=Ui.Column(stage,title,body,tag,actions);stack.Spacing=9;
        var card=new Border{Background=Brushes.White,BorderBrush=SpamLine,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Padding=new Thickness(20,8,20,18),Margin=new Thickness(6),Child=stack};
        mini.Content=card;
        var watch=Stopwatch.StartNew();
        // 32 ms gives roughly 31 redraws a second, and 250 ms under reduced motion gives 4.
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(reduced?250:32)};
        // Feeds elapsed milliseconds to the stage and redraws. The 10- or 12-second limit is
        // checked per tick, so closing can lag by up to one interval.
        timer.Tick+=(_,_)=>{stage.Time=watch.Elapsed.TotalMilliseconds;stage.InvalidateVisual();if(watch.Elapsed>TimeSpan.FromSeconds(preview?10:12))mini.Close();};
        // Shutdown closes the notice; Post is used because cancellation may fire on any thread.
        var stopped=lifetime.Token.Register(()=>Dispatcher.UIThread.Post(mini.Close));
        // Stops the timer and drops the cancellation registration so a closed notice keeps neither
        // alive.
        mini.Closed+=(_,_)=>{timer.Stop();stopped.Dispose();if(aiSpamNoticeWindow==mini){aiSpamNoticeWindow=null;aiSpamNoticeTitle=null;}};
        // Positioned after Show, 12 DIPs in from the right; 348 is the 336 height plus a 12 DIP
        // bottom gap.
        mini.Show();if(screen!=null)mini.Position=new PixelPoint(screen.WorkingArea.Right-(int)((width+12)*scale),screen.WorkingArea.Bottom-(int)(348*scale));timer.Start();
    }

    private async Task ScanAiSpamBacklog(){
        if(interactiveMailActions>0||!store.AiSpamOptions.Enabled)return;
        // The generation snapshot detects a profile switch while waiting for the lock.
        var generation=profileGeneration;var detected=new List<AiSpamRecord>();
        await operation.WaitAsync(lifetime.Token,nameof(ScanAiSpamBacklog));
        try{
            // Rechecked after the wait, which may be long; this early return also skips the
            // notices and folder refresh below.
            if(interactiveMailActions>0||generation!=profileGeneration||quiescing)return;
            var current=accounts.ToList();
            // Runs each receiving account's workflow on the thread pool. The delegate lets it
            // read, while running, whether an interactive mail action has started, using
            // Volatile.Read because the counter changes on another thread.
            detected=await Task.Run(()=>AccountChecks.Receiving(current).SelectMany(account=>new AiSpamWorkflow(store).Process(account,current,lifetime.Token,()=>Volatile.Read(ref interactiveMailActions)>0).Detected).ToList(),lifetime.Token);
        }catch(OperationCanceledException){}
        catch(Exception ex){DiagnosticLog.Event("ai-spam.recovery.failed",default,default,default,ex);}
        finally{operation.Release();}
        // Runs after the lock is released. Since notices coalesce, N detections normally give one
        // notice counting N; after a caught failure the list is empty and only folders refresh.
        foreach(var item in detected)ShowAiSpamNotice(item);RefreshFolders();
    }

    /// <summary>
    /// Replaces any open learning notice; the field is cleared on close only if this notice is
    /// still current.
    /// </summary>
    private AiLearningNotice BeginAiLesson(){
        aiLearningNotice?.Close();
        var notice=new AiLearningNotice(this,WindowsDesktop.ReducedMotion||!settings.Animations,lifetime.Token);
        aiLearningNotice=notice;
        notice.Closed+=(_,_)=>{if(aiLearningNotice==notice)aiLearningNotice=null;};
        return notice;
    }

    private async Task TeachAiSpam(bool spam){
        var selected=SelectedRows().ToList();
        // `aiLessonBusy` is set before any await, so lessons and restores never overlap.
        if(selected.Count==0||aiLessonBusy)return;
        var generation=profileGeneration;
        aiLessonBusy=true;
        var notice=BeginAiLesson();
        var acquired=false;
        try{
            // Yields to the dispatcher at Render priority so the new notice can draw before the
            // lock wait and store work.
            await Dispatcher.UIThread.InvokeAsync(()=>{},DispatcherPriority.Render);
            // `acquired` ensures the lock is released only if this wait succeeded; cancellation
            // while waiting skips the release.
            await operation.WaitAsync(lifetime.Token,nameof(TeachAiSpam));acquired=true;
            if(generation!=profileGeneration||quiescing){notice.Close();return;}
            // Spam rows are marked. Rows in the AI spam folder are restored if an unrestored
            // record exists among the 1000 most recent, and are otherwise left untouched. Other
            // rows are learned as ordinary mail. Rows processed before a cancellation stay
            // applied.
            await Task.Run(()=>{
                foreach(var row in selected){
                    lifetime.Token.ThrowIfCancellationRequested();
                    if(spam)store.MarkAiSpam(row.Id);
                    else if(row.Folder=="__ai_spam"){var item=store.AiSpamRecent(1000).FirstOrDefault(x=>x.LocalMessageId==row.Id&&!x.IsRestored);if(item!=null)store.RestoreAiSpam(item.Key,true);}
                    else store.LearnAiSpam(row.Id,false);
                }
            },lifetime.Token);
            RefreshFolders();
            notice.Complete(spam,selected.Count);
            status.Text=spam?Localization.T("Moved to AI SPAM. The local AI learned your correction. No automatic reply was sent."):Localization.T("The local AI learned this example as ordinary mail.");
        }catch(OperationCanceledException){notice.Close();}
        catch(Exception ex){notice.Failed();await Info(Localization.T("AI learning"),ex.Message);}
        finally{if(acquired)operation.Release();aiLessonBusy=false;}
    }

    private async Task RestoreAiSpamSelected(MailRow? selected=null){
        // Uses the passed row or else the table selection, and returns if neither is a MailRow.
        if((selected??table.SelectedItem) is not MailRow row||aiLessonBusy)return;
        // Only the 1000 most recent records are searched. When no match is found, the user is
        // pointed to the Tools dialog instead of starting a lesson.
        var record=store.AiSpamRecent(1000).FirstOrDefault(x=>x.LocalMessageId==row.Id&&!x.IsRestored);
        if(record==null){await Info(Localization.T("AI Spam Guardian"),Localization.T("Open Tools → AI Spam Guardian to review detections and restore a message."));return;}
        aiLessonBusy=true;
        var notice=BeginAiLesson();
        var acquired=false;var generation=profileGeneration;
        try{
            await operation.WaitAsync(lifetime.Token,nameof(RestoreAiSpamSelected));acquired=true;
            if(generation!=profileGeneration||quiescing){notice.Close();return;}
            await Task.Run(()=>store.RestoreAiSpam(record.Key,true),lifetime.Token);
            RefreshFolders();notice.Complete(false,1);status.Text=Localization.T("Not spam. Message restored and sender trusted by your local AI.");
        }catch(OperationCanceledException){notice.Close();}
        catch(Exception ex){notice.Failed();await Info(Localization.T("Restore message"),ex.Message);}
        finally{if(acquired)operation.Release();aiLessonBusy=false;}
    }

    /// <summary>
    /// Sizes 19 and up are semibold, so the 20–23 titles stand out from the 10–13 body text.
    /// </summary>
    private static TextBlock SpamText(string text,double size=13,IBrush? color=null)=>new(){Text=text,FontSize=size,Foreground=color??SpamInk,FontWeight=size>=19?FontWeight.SemiBold:FontWeight.Normal,TextWrapping=TextWrapping.Wrap};
    private static Border SpamCard(Control content)=>new(){Background=Brushes.White,BorderBrush=SpamLine,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(20),Child=content};
    /// <summary>
    /// Restyles Ui.Button's result in the spam palette and names it for automation with its label
    /// so assistive tools announce it.
    /// </summary>
    private static Button SpamButton(string label,Action action,bool primary=false)=>Ui.Button(label,action,primary).Also(button=>{button.Background=primary?SpamTeal:Brushes.White;button.Foreground=primary?Brushes.White:SpamInk;button.BorderBrush=primary?SpamTeal:SpamLine;button.MinHeight=35;button.CornerRadius=new CornerRadius(7);AutomationProperties.SetName(button,label);});
    private static Border SpamTag(string label,IBrush? background=null)=>new(){Background=background??SpamPale,Padding=new Thickness(9,4),CornerRadius=new CornerRadius(5),HorizontalAlignment=HorizontalAlignment.Left,Child=SpamText(label,10,SpamTeal)};
    private static Control SpamHeader(string title,string caption)=>Ui.Column(SpamText(title,20),SpamText(caption,12,SpamMuted));
    private static Control SpamDivider()=>new Border{Height=1,Background=SpamLine,Margin=new Thickness(0,4)};
    private static Control SpamEmpty(string title,string detail)=>new Border{Padding=new Thickness(24),Child=Ui.Column(SpamTag(Localization.T("A LITTLE LESS NOISE")),SpamText(title,21),SpamText(detail,13,SpamMuted))};
    /// <summary>
    /// Unknown statuses fall through with underscores turned to spaces, so "rate_limited" becomes
    /// "rate limited"; "none" and the empty string both mean no automatic reply.
    /// </summary>
    private static string AiSpamReplyCaption(string value)=>Localization.T(value switch{"accepted"or"sent"=>"Reply accepted by outgoing server","prepared"or"queued"or"connecting"=>"Reply queued","submitting"=>"Reply delivery in progress","uncertain"=>"Reply needs review · delivery uncertain","held"=>"Reply held for review","failed"=>"Reply needs attention","cancelled"=>"Reply cancelled","disabled"or"off"=>"Automatic reply is off","none"or""=>"No automatic reply",_=>value.Replace('_',' ')});
}
