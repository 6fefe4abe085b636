/*
 * Builds and runs a modal window for choosing the new-mail notifier character. Render clears and
 * rebuilds the tile grid each time. With no paid pack it shows the included characters, plus
 * view-only recovered tiles for the retro edition. With a paid pack it shows preview cards whose
 * Use button depends on account state. Local closures share the busy, loading and closed flags, a
 * request counter and one cancellation source. A one-second timer re-renders only when account or
 * settings values change, and changing the edition starts an access refresh. Closing the window
 * cancels pending work and clears the tiles.
 */
namespace Torterix.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Torterix.Core;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The returned task completes only when the window closes, because the method ends by awaiting
    /// ShowDialog.
    /// </summary>
    internal async Task ChooseNotifier()
    {
        if (!ApiBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { Error("Signed-in pack preview requires an HTTPS account API.", null); return; }
        var wrap = new WrapPanel(); var thumbs = new List<CharacterThumbnail>(); var bitmaps = new List<Bitmap>();
        // Renders and the paid-selection continuation compare this snapshot with profileGeneration
        // and do nothing once it has changed.
        int generation = profileGeneration; 
        var editions = new ComboBox();
        foreach(var e in CreativeCatalog.Editions(catalog)) editions.Items.Add(EditionLabel(e));
        // IndexOf gives -1 when the current edition is not in the list, so Math.Max falls back to
        // the first entry. The index lines up with the items only because both come from the same
        // ordered Editions list.
        editions.SelectedIndex=Math.Max(0,CreativeCatalog.Editions(catalog).ToList().IndexOf(CurrentEdition()));
        var access=Ui.Text(""); var selected=Ui.Text(""); var feedback=Ui.Text("",12,Ui.Coral);
        // It stays hidden until Render shows it, which happens only for included collections when
        // subscription features are on.
        var random=Ui.Check("Pick a random built-in notifier each time new mail arrives");random.IsVisible=false;
        // The picker's state object answers which collection the list shows (PackName for an
        // included edition, PremiumPackName for a paid pack), which character a pack has chosen,
        // clears the tiles and saves a user's random-notifier toggle.
        var state=new NotifierPicker{window=this,editions=editions,random=random,wrap=wrap,thumbnails=thumbs,bitmaps=bitmaps};random.IsCheckedChanged+=state.RandomChanged;
        string EditionKey()=>state.PackName();
        string GetNotifierPack()=>state.PremiumPackName();
        string GetNotifierCharacterId(string pack)=>state.SelectedCharacter(pack);
        // busy covers a paid selection in progress and loading covers an access refresh. request
        // numbers each refresh so only the newest one can clear loading.
        bool busy=false,loading=false,closed=false;int request=0;
        var cancel=new CancellationTokenSource();
        // These start as null! because the button lambdas capture dialog before it is assigned;
        // both are set before anything can run.
        Window dialog=null!;Button refresh=null!;
        // For an included collection, subscribers get the character matching settings.Animal and
        // others get the fixed id, falling back to the edition's first character. If there is
        // none, or ChooseBuiltInNotifier returns false, the window stays open.
        var done=Ui.Button(null,()=>{if(busy)return;if(GetNotifierPack().Length==0){var builtIn=catalog.Characters.Where(c=>c.Edition==EditionKey()).ToList();string id=HasSubscriptionFeatures?settings.Animal:"butler-bob";var character=builtIn.FirstOrDefault(c=>c.Id==id)??builtIn.FirstOrDefault();if(character==null||!ChooseBuiltInNotifier(character))return;}dialog.Close();});
        // The picker closes first, then settings open with flags telling which paid pack was
        // shown.
        var manage=Ui.Button("Manage my notifier characters",()=>{string pack=GetNotifierPack();dialog.Close();AfterDarkSettings(pack=="superheroes",pack=="hollywood");});
        // Without subscription features an empty Button with no handler is used, so Render can
        // still set its visibility and enabled state.
        refresh=HasSubscriptionFeatures?Ui.Button("Refresh access",()=>_=RefreshAccess()):new Button();
        dialog=new Window{Title="TORTERIX Notifier Character",Width=860,Height=620,MinHeight=500,Background=Ui.Paper,CanResize=true,Content=new Border{Padding=new Thickness(24),Child=new ScrollViewer{Content=Ui.Column(Ui.Text(HasSubscriptionFeatures?"Choose your notifier character":"Choose the character in Notifiers",18,Ui.Ink,FontWeight.SemiBold),Ui.Text("Move the mouse over a character to watch its notifier-sized sprite animation.",11,Ui.Muted),Ui.Row(Ui.Text(HasSubscriptionFeatures?"Premium character edition":"Character edition",12,Ui.Ink),editions,Ui.IconButton(ApiUri.Combine(ApiBase,"account").ToString(),15),refresh,done,manage),access,feedback,random,selected,wrap)}}};
        // closed is set before cancelling, so continuations that resume after the close skip their
        // UI writes. The timer then stops and the tiles are released.
        var monitor=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};dialog.Opened+=(_,_)=>monitor.Start();dialog.Closed+=(_,_)=>{closed=true; cancel.Cancel(); monitor.Stop(); packPreviewWindow?.Close(); notifierPicker=null; dialog.Content=null; state.ClearThumbnails();};
        string stamp="";
        // The stamp joins account and settings values; for example, a change of settings.Offline
        // alters it and triggers one render. Nothing renders while busy or loading, since those
        // paths render themselves.
        monitor.Tick+=(_,_)=>{var account=NotifierPackClient(GetNotifierPack());string next=$"{account?.Allowed}:{account?.State.Eligible}:{account?.State.VipIncluded}:{settings.Offline}:{ActiveNotifierPack}:{HasSubscriptionFeatures}"; if(stamp==next)return;stamp=next;if(!busy&&!loading)Render();};
        void Render()
        {
            // Old tiles, thumbnails and bitmaps are cleared before tiles are rebuilt on every render.
            if(closed||generation!=profileGeneration)return;state.ClearThumbnails();
            // updatingRandom marks the programmatic IsChecked write so RandomChanged can tell it
            // apart from a user toggle.
            string pack=GetNotifierPack();random.IsVisible=pack.Length==0&&HasSubscriptionFeatures;state.updatingRandom=true;random.IsChecked=HasSubscriptionFeatures&&settings.RandomNotifiers;state.updatingRandom=false;done.Content=Localization.T(pack.Length==0?"Use this notifier":"Done");done.IsEnabled=!busy;manage.IsVisible=pack.Length>0;manage.IsEnabled=!busy;refresh.IsVisible=pack.Length>0;refresh.IsEnabled=!busy&&!loading;editions.IsEnabled=!busy;
            // An empty pack name means an included edition; that branch returns before the
            // paid-pack code.
            if(pack.Length==0)
            {
                access.Text=HasSubscriptionFeatures
                    ? EditionKey()=="incredimail-retro"&&retroCollection.Notifiers.Any(c=>c.PreviewOnly)
                        ? Localization.T("Original Butler Bob movement and voices. Other recovered artwork previews need their full animation files. TORTERIX is an independent app by Brightwater Studio.")
                        : Localization.T("Included delivery characters. Choose your favourite.")
                    : Localization.Format("Selected: {0}",catalog.Characters.First(CreativeAccess.IsOriginalButlerBob).Name);
                foreach(var c in catalog.Characters.Where(item=>item.Edition==EditionKey()))
                {
                    var view=new CharacterThumbnail(c){Width=135,Height=140};thumbs.Add(view);
                    var note=Ui.Text(CreativeAccess.CanUseNotifier(c,HasSubscriptionFeatures)?Localization.T(c.Species):Localization.T("Subscription"),11,Ui.Muted);note.TextWrapping=TextWrapping.Wrap;
                    // Subscribers see their saved edition and Animal highlighted. Others see only
                    // the original character, and only while no paid pack is active.
                    bool current=HasSubscriptionFeatures?settings.NotifierEdition==c.Edition&&settings.Animal==c.Id:ActiveNotifierPack.Length==0&&CreativeAccess.IsOriginalButlerBob(c);
                    // A false result from ChooseBuiltInNotifier leaves the text untouched. On
                    // success the re-render moves the coral border to this tile before the
                    // notifier plays.
                    var btn=Ui.Button("",()=>{if(!ChooseBuiltInNotifier(c))return;selected.Text=Localization.Format("Selected: {0}",c.Name);Render();ShowNotifier(1,true,null);});
                    btn.Content=Ui.Column(view,Ui.Text(c.Name,14,Ui.Ink),note);btn.Background=Brush.Parse(c.Color);btn.CornerRadius=new CornerRadius(12);btn.BorderBrush=current?Ui.Coral:Ui.Line;btn.BorderThickness=new Thickness(current?2:1);btn.Tag=c.Id;btn.Width=205;btn.Height=218;btn.Margin=new Thickness(5);wrap.Children.Add(btn);
                }
                // These tiles are Borders, not buttons, so they cannot be chosen; the
                // retro-preview: tag marks them apart from character ids.
                if(EditionKey()=="incredimail-retro")foreach(var c in retroCollection.Notifiers.Where(item=>item.PreviewOnly))
                {
                    // The bitmap goes into the shared list the picker state was given, so it is
                    // cleared along with the tiles.
                    var image=new Bitmap(MediaPath(c.Portrait));bitmaps.Add(image);
                    var note=Ui.Text(Localization.T("Preview only · animation missing"),11,Ui.Muted);note.TextWrapping=TextWrapping.Wrap;
                    var tile=new Border{Width=205,Height=218,Margin=new Thickness(5),Padding=new Thickness(12),CornerRadius=new CornerRadius(12),Background=Brushes.White,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),Tag=$"retro-preview:{c.Id}",Child=Ui.Column(new Image{Source=image,Width=135,Height=130,Stretch=Stretch.Uniform},Ui.Text(c.Name,14),note)};
                    AutomationProperties.SetName(tile,$"{c.Name} — {Localization.T("Preview only · animation missing")}");ToolTip.SetTip(tile,Localization.T(c.Description));wrap.Children.Add(tile);
                }
                return;
            }
            var client=NotifierPackClient(pack);
            // The first match wins: checking, VIP, admin grant, eligible, the client's
            // ActivationProblem, then the not-configured text, which also covers a null client.
            access.Text=loading?Localization.T("Checking your character pack access…"):client?.State.VipIncluded==true?Localization.T("Included with Premium VIP. Choose any character as your notifier."):client?.State.AdminGranted==true?Localization.T("Activated by Admin. Choose a character as your notifier."):client?.State.Eligible==true?Localization.T("Your collection is ready. Choose a character as your notifier."):client?.ActivationProblem??Localization.T("Character pack access is not configured.");
            // Any pack other than hollywood or superheroes, after-dark included, lists
            // CosplayPreviews.
            foreach(var item in pack=="hollywood"?HollywoodPreviews:pack=="superheroes"?HeroPreviews:CosplayPreviews)
            {
                // The file name comes from the item id; an id of x loads
                // assets/pack-previews/x-preview.webp.
                var image=new Bitmap(MediaPath($"assets/pack-previews/{item.Id}-preview.webp"));bitmaps.Add(image);
                var role=Ui.Text(Localization.T(item.Role),11,Ui.Muted);role.TextWrapping=TextWrapping.Wrap;
                var portrait=new Border{Height=165,Background=Brush.Parse(item.Color),CornerRadius=new CornerRadius(10),Padding=new Thickness(8),Child=new Image{Source=image,Stretch=Stretch.Uniform}};
                var preview=Ui.Button(Localization.T("Preview"),()=>ShowPackPreview(item,pack=="superheroes",pack=="hollywood"));AutomationProperties.SetName(preview,Localization.Format("Preview {0}",item.Name));
                var use=Ui.Button(Localization.T("Use as notifier"),async() =>
                {
                    // The check stops a second click during a selection, or a click after close,
                    // from starting another request.
                    if (busy || closed)
                        return;

                    // Users without subscription features and without an eligible pack get the
                    // upgrade offer instead of a selection.
                    if (!HasSubscriptionFeatures && client?.State.Eligible != true)
                    {
                        await OfferUpgrade("Notifiers");
                        return;
                    }

                    // busy is set and the grid re-rendered before the await, so every button is
                    // already disabled during the request.
                    busy=true;
                    feedback.Text="";
                    Render();

                    try
                    {
                        // After the await the window may be closed or the profile changed; in that
                        // case no text or animation follows.
                        await SelectPaidNotifier(pack,item.Id,cancel.Token);if(closed||generation!=profileGeneration)return;
                        selected.Text=Localization.Format("{0} is now your new-mail notifier.",item.Name);
                        ShowAfterDark(1,true,pack=="superheroes",null,pack=="hollywood");
                    }
                    catch(OperationCanceledException) when(cancel.IsCancellationRequested){} catch(Exception exception){if(!closed)feedback.Text=Friendly(exception);}
                    finally{busy=false;Render();}
                    },true);
                // Without subscription features the button stays enabled whatever the account
                // state, because the handler turns ineligible clicks into an upgrade offer. With
                // them it needs online mode, a signed-in client and eligibility.
                use.IsEnabled=!busy&&!loading&&(!HasSubscriptionFeatures||!settings.Offline&&client?.SignedIn==true&&client.State.Eligible);use.Tag=$"paid:{pack}:{item.Id}";AutomationProperties.SetName(use,Localization.Format("Use {0} as notifier",item.Name));
                // The coral border marks the tile only when this pack is the active one and its
                // saved character is this item.
                var tile=new Border{Width=245,Margin=new Thickness(5),Padding=new Thickness(12),CornerRadius=new CornerRadius(12),Background=Brushes.White,BorderBrush=ActiveNotifierPack==pack&&GetNotifierCharacterId(pack)==item.Id?Ui.Coral:Ui.Line,BorderThickness=new Thickness(ActiveNotifierPack==pack&&GetNotifierCharacterId(pack)==item.Id?2:1),Child=Ui.Column(portrait,Ui.Text(item.Name,18),role,preview,use)};
                wrap.Children.Add(tile);
            }
        }
        async Task RefreshAccess()
        {
            // If refresh 1 is still running when refresh 2 starts, request becomes 2. When refresh
            // 1 finishes, its current of 1 no longer matches, so only refresh 2 writes feedback or
            // clears loading.
            string pack=GetNotifierPack();int current=++request;
            // Included collections need no account check, so loading is cleared and the grid
            // redrawn at once.
            if(pack.Length==0){loading=false;Render();return;}
            loading=true;feedback.Text="";Render();
            // A cancellation caused by closing the window is swallowed; other failures become
            // friendly feedback.
            try{await RefreshNotifierPack(pack,cancel.Token);}
            catch(OperationCanceledException) when(cancel.IsCancellationRequested){}
            catch(Exception exception){if(!closed&&current==request)feedback.Text=Friendly(exception);}
            finally{if(!closed&&current==request){loading=false;Render();}}
        }

        // The handler is attached after the first render, so setting SelectedIndex earlier starts
        // no refresh. notifierPicker holds the window until Closed clears it.
        Render();editions.SelectionChanged+=(_,_)=>{ if(!closed){selected.Text="";_=RefreshAccess();}};notifierPicker=dialog;await dialog.ShowDialog(this);
    }

    /// <summary>
    /// The account service's base address, as the embedded client configuration
    /// (after-dark-client.json) names it; empty when the configuration is missing.
    /// </summary>
    static string ApiBase => accountApiBase.Value;
    /// <summary>
    /// The resource is read once, on first use; if it is missing, the value is an empty string.
    /// </summary>
    static readonly Lazy<string> accountApiBase = new(() =>
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Torterix.Desktop.after-dark-client.json");
        if (stream is null) return "";
        using var reader = new System.IO.StreamReader(stream);
        // Endpoint is the only field of the parsed options used here.
        return Json.Read<AfterDarkOptions>(reader.ReadToEnd()).Endpoint;
    });

    /// <summary>Tells the user why something cannot go ahead; an exception behind it goes to the log.</summary>
    void Error(string message, Exception? exception)
    {
        // Only calls with an exception write to the diagnostic log; the message is shown either
        // way.
        if (exception is not null) DiagnosticLog.Event("notifier.picker", exception: exception);
        // The dialog task is discarded, so Error returns without waiting for the user.
        _ = Info(Localization.T("Notifiers"), Localization.T(message));
    }

    /// <summary>The collection the notifier comes from: the active paid pack, else the saved edition.</summary>
    string CurrentEdition() => ActiveNotifierPack.Length > 0 ? ActiveNotifierPack : settings.NotifierEdition;

    /// <summary>The name a collection is listed under: a paid pack's own name, else the included edition's.</summary>
    static string EditionLabel(string edition) => edition is "after-dark" or "superheroes" or "hollywood" ? NotifierPackName(edition) : BuiltInCollectionName(edition);

}

/// <summary>Addresses on the account service.</summary>
internal static class ApiUri
{
    /// <summary>The path under the service's base address, for example "account".</summary>
    public static Uri Combine(string server, string path) => new(new Uri(server.TrimEnd('/') + "/"), path);
}

/// <summary>
/// Uses C# extension blocks to attach picker helpers to types defined elsewhere.
/// </summary>
internal static class NotifierCollections
{
    /// <summary>
    /// Adds a static Editions member, so callers write CreativeCatalog.Editions(catalog).
    /// </summary>
    extension(CreativeCatalog)
    {
        /// <summary>
        /// The picker's collections in the order of its list (the order its state object reads
        /// back): the four included editions, the three paid packs, then the IncrediMail Retro
        /// notifiers.
        /// </summary>
        public static IEnumerable<string> Editions(CreativeCatalog catalog) => ["classic", "halloween", "characters", "showtime", "after-dark", "superheroes", "hollywood", "incredimail-retro"];
    }

    /// <summary>
    /// Adds an instance property that every RetroNotifier exposes.
    /// </summary>
    extension(RetroNotifier notifier)
    {
        /// <summary>A recovered notifier whose animation files are missing: it can be shown, not played.</summary>
        public bool PreviewOnly => !notifier.Playable;
    }
}
