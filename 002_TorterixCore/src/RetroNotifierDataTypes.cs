/*
 * Loads and checks a JSON collection of retro mail notifiers, turns the playable ones into catalog
 * characters, and works out which animation frame to show at a given time. Load reads the file and
 * drops retired ids. It then rejects the whole collection on any bad schema, duplicate id, asset
 * path, size, timing or foot anchor. A costume must copy its source notifier's scene timing and
 * audio. RetroTimeline.At plays GotMail or MoreMail, then loops HaveMail until the mail is opened,
 * then plays ReadMail.
 */
namespace Torterix.Core;

public sealed record RetroNotifier(
    string Id,
    string Name,
    string Portrait,
    int Width,
    int Height,
    string Package,
    string Description,
    Dictionary<string, RetroScene> Scenes)
{
    public string? Costume { get; init; }
    public string? SourceId { get; init; }
    /// <summary>
    /// A notifier missing any of these four scene keys is only a preview, and Character() throws
    /// for it.
    /// </summary>
    public bool Playable => new[] {"GotMail","HaveMail","MoreMail","ReadMail"}.All(Scenes.ContainsKey);
    public Character Character()
    {
        if(!Playable) throw new InvalidOperationException("This retro notifier contains a preview only.");
        var scene=Scenes["GotMail"];
        return new Character(
            Id,
            Name,
            Costume==null?"Original IncrediMail animation":"Butler Bob costume edition",
            "incredimail-retro",
            Portrait,
            Portrait,
            "retro",
            "",
            "Original Butler Bob greeting",
            "Retro delivery",
            1,
            0,
            Enumerable.Range(0,6).Select(_=>new SpriteAnchor(0,0,0,512)).ToList(),
            [new NotifierSound(scene.Sound,scene.Effects,"Original Butler Bob greeting",0,scene.Duration/1000d,scene.Duration/1000d)])
        {
            Retro=this,
            SpriteWidth=Width,
            SpriteHeight=Height,
            Color="#FFF6E7",
            Trait=Description};
    }
}

public sealed record RetroCollection(int SchemaVersion,List<RetroNotifier> Notifiers)
{
    public const string Edition="incredimail-retro";
    public const string Name="IncrediMail Retro Notifiers";
    public static bool IsRetired(string id)=>id is "butler-bob-summer-borat" or "butler-bob-ladyboy-cabaret" or "butler-bob-james-bond" or "butler-bob-beer-belly";
    public static RetroCollection Load(string file)
    {
        // Retired ids are removed before validation, so they don't count toward the uniqueness or
        // empty-collection checks and can't serve as costume sources.
        var value=Json.Read<RetroCollection>(File.ReadAllText(file));value.Notifiers.RemoveAll(n=>IsRetired(n.Id));
        if(value.SchemaVersion!=1||value.Notifiers.Count==0||value.Notifiers.Select(n=>n.Id).Distinct().Count()!=value.Notifiers.Count)
            throw new InvalidDataException("Invalid retro notifier collection.");
        foreach(var item in value.Notifiers)
        {
            Asset(item.Portrait);
            if(item.Width<1||item.Height<1||item.Width>2048||item.Height>2048)
                throw new InvalidDataException("Invalid retro portrait dimensions.");
            foreach(var scene in item.Scenes.Values)
            {
                Asset(scene.Atlas);Asset(scene.Sound);Asset(scene.Effects);
                if(scene.Width<1||scene.Height<1||scene.Width>1024||scene.Height>1024||scene.Columns<1||scene.Columns>16||scene.Frames<1||scene.Frames>1000||!double.IsFinite(scene.Fps)||scene.Fps<1||scene.Fps>60)
                    throw new InvalidDataException("Invalid retro animation dimensions or timing.");
                // Each frame needs exactly one ground value in the bottom quarter of the frame:
                // for Height 200, every y must lie from 150 to 200.
                if(scene.Ground.Count!=scene.Frames||scene.Ground.Any(y=>!double.IsFinite(y)||y<scene.Height*.75||y>scene.Height))
                    throw new InvalidDataException("Invalid retro foot anchors.");
            }
            // A notifier with no scenes at all passes here and stays a preview; a partial scene
            // set is rejected.
            if(item.Scenes.Count>0&&!item.Playable)throw new InvalidDataException("A selectable retro notifier must contain all four scenes.");
            if(item.Costume!=null)
            {
                // Ids were checked as distinct above, so at most one notifier can match and
                // SingleOrDefault won't throw for duplicates.
                var source=value.Notifiers.SingleOrDefault(n=>n.Id==item.SourceId&&n.Costume==null&&n.Playable)??throw new InvalidDataException("A costume must reference a complete original notifier.");
                if(!item.Playable)throw new InvalidDataException("A costume must include every delivery scene.");
                // Atlas may differ from the source scene, but every other compared field must
                // match, and the costume may not add scene names the source lacks.
                foreach(var (scene,raw) in item.Scenes)if(!source.Scenes.TryGetValue(scene,out var baseline)||raw.Width!=baseline.Width||raw.Height!=baseline.Height||raw.Frames!=baseline.Frames||raw.Fps!=baseline.Fps||raw.Sound!=baseline.Sound||raw.Effects!=baseline.Effects)
                    throw new InvalidDataException("A costume must preserve the original scene timing and audio.");
            }
        }
        return value;
    }
    static void Asset(string value)
    {
        // A double slash or trailing slash yields an empty segment, which is rejected along with
        // "." and "..".
        if(!value.StartsWith("assets/notifiers/incredimail-retro/",StringComparison.Ordinal)||value.Contains('\\')||value.Split('/').Any(p=>p is ".."or "."or ""))
            throw new InvalidDataException("Invalid retro asset path.");
    }
    public CreativeCatalog AddTo(CreativeCatalog catalog)=>catalog with{Characters=catalog.Characters.Concat(Notifiers.Where(n=>n.Playable).Select(n=>n.Character())).ToList()};
}
public sealed record RetroFrame(string Scene,int Frame,double Milliseconds,bool Bubble,bool Finished);
public static class RetroTimeline
{
    public static RetroFrame At(RetroNotifier item,double elapsed,bool moreMail,bool autoHide,double holdMilliseconds,bool reduced,double? openedAt=null)
    {
        // In reduced mode start is 0, so the greeting is skipped and timing goes straight to
        // HaveMail or ReadMail.
        elapsed=Math.Max(0,elapsed);var name=moreMail?"MoreMail":"GotMail";var start=reduced?0:item.Scenes[name].Duration;
        // An explicit openedAt wins; otherwise autoHide opens after greeting plus hold (Duration
        // 3000, hold 2000 gives ReadMail from 5000), and without either the mail never opens.
        var opened=openedAt is {} value?Math.Max(0,value):autoHide?start+Math.Max(0,holdMilliseconds):double.PositiveInfinity;
        if(elapsed>=opened)
        {
            // Reduced mode reports ReadMail as finished at once; otherwise it finishes once the
            // offset reaches the scene duration.
            var offset=elapsed-opened;var sceneValue=item.Scenes["ReadMail"];return new("ReadMail",sceneValue.FrameAt(offset,reduced),offset,false,reduced||offset>=sceneValue.Duration);
        }
        if(elapsed<start)return new(name,item.Scenes[name].FrameAt(elapsed,false),elapsed,false,false);
        // HaveMail loops by modulo, and only this phase shows the bubble: start 3000, loop
        // Duration 1000, elapsed 4500 gives offset 500.
        var loop=item.Scenes["HaveMail"];var loopOffset=reduced?0:(elapsed-start)%loop.Duration;return new("HaveMail",loop.FrameAt(loopOffset,reduced),loopOffset,true,false);
    }
}
