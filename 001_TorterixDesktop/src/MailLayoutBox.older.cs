/*
 * Two layout controls fit mail content into the width they are given. One is a border that narrows
 * its width by a percent and a cap. The other is a grid that scales fixed columns down and, if it
 * still overflows, turns auto columns into star columns.
 */
using Avalonia;
using Avalonia.Controls;

namespace Torterix.Desktop;

internal sealed class MailLayoutBox:Border {
 public double? PreferredWidth;
 public double? WidthPercent;
 public double? PaddingTopPercent;
 protected override Size MeasureOverride(Size available){var w=available.Width;
 // Example: with 800 available, WidthPercent 50 and PreferredWidth 300, the width becomes min(400,
 // 300) = 300. With infinite width, only PreferredWidth applies.
 if(double.IsFinite(w)){if(WidthPercent is{} p)w*=p/100;if(PreferredWidth is{} d)w=Math.Min(w,d);}else if(PreferredWidth is{} d)w=d;
 // MinHeight tracks the width: 300 wide at 50 percent gives 150, clamped to 0..1200. The measured
 // width is replaced only when a width rule is set.
 if(PaddingTopPercent is{} top&&double.IsFinite(w))MinHeight=Math.Clamp(w*top/100,0.0,1200.0);var measured=base.MeasureOverride(new(w,available.Height));return PreferredWidth is null&&WidthPercent is null?measured:new(double.IsFinite(w)?w:measured.Width,measured.Height);}}

/// <summary>
/// Columns are rebuilt from OriginalColumns on each pass, so ColumnDefinitions needs at least as
/// many entries. Absolute columns summing to 1000, against 1000 with a non-absolute column present,
/// scale by 850/1000. Overflow beyond 0.5 triggers one star remeasure, kept until the width
/// changes.
/// </summary>
internal sealed class MailTableGrid:Grid {private double lastWidth=double.NaN;private bool compressAuto;public readonly List<GridLength> OriginalColumns=[];protected override Size MeasureOverride(Size available){if(available.Width!=lastWidth){lastWidth=available.Width;compressAuto=false;}var fixedWidth=OriginalColumns.Where(c=>c.IsAbsolute).Sum(c=>c.Value);var target=available.Width*(OriginalColumns.Any(c=>!c.IsAbsolute)?.85:1);var shrink=double.IsFinite(target)&&fixedWidth>target?target/fixedWidth:1;for(var i=0;i<OriginalColumns.Count;i++){var c=OriginalColumns[i];ColumnDefinitions[i].Width=c.IsAbsolute?new(c.Value*shrink):compressAuto&&c.IsAuto?new(1,GridUnitType.Star):c;}var measured=base.MeasureOverride(available);if(!compressAuto&&double.IsFinite(available.Width)&&measured.Width>available.Width+0.5){compressAuto=true;for(var i=0;i<OriginalColumns.Count;i++)if(OriginalColumns[i].IsAuto)ColumnDefinitions[i].Width=new(1,GridUnitType.Star);measured=base.MeasureOverride(available);}return measured;}}
