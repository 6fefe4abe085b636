/*
 * Records that hold sprite placement values, and a notifier sound's files, line and timings.
 */
using System.Text.Json;

namespace Torterix.Core;

public sealed record SpriteAnchor(double SourceX,double SourceY,double ClipBottom,double Bottom);
public sealed record NotifierSound(string File,string EffectsFile,string Line,double SpeechStart,double SpeechEnd,double Duration);
