/*
 * Immutable records for characters, their sprite anchors and notifier sounds, with init-only
 * display defaults.
 */
namespace Torterix.Core;

public sealed record SpriteAnchor(double SourceX, double SourceY, double ClipBottom, double Bottom);
public sealed record NotifierSound(string File, string EffectsFile, string Line, double SpeechStart, double SpeechEnd, double Duration);
public sealed record Character(string Id, string Name, string Species, string Edition, string Portrait,
    string Poses, string Kind, string Gag, string Line, string Headline, double Scale,
    int SoundStartMs, List<SpriteAnchor> Anchors, List<NotifierSound> Sounds)
{
    /// <summary>
    /// Joins Edition and Id with a colon, so Edition "x" and Id "y" give "x:y".
    /// </summary>
    public string Key => Edition + ":" + Id;
    /// <summary>
    /// These defaults apply unless an object initializer sets them.
    /// </summary>
    public string Color { get; init; } = "#F5F7F1";
    public string Trait { get; init; } = "";
    public RetroNotifier? Retro { get; init; }
    public double SpriteWidth { get; init; } = 512;
    public double SpriteHeight { get; init; } = 512;
}
