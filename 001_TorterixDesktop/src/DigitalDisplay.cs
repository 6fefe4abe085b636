/*
 * Draws a fixed 234×70 status panel that a background-priority timer repaints every second until
 * the control leaves the visual tree. Render paints a gradient face with scan lines and a glare
 * triangle, then branches on Progress. While a sync is active it shows the localized stage, a
 * percentage, a bar and a detail line. Otherwise it shows a segmented HH:mm clock with weekday and
 * date. Label fits each string to its slot, and Digit draws each clock digit from a segment bit
 * mask.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System.Globalization;

namespace Torterix.Desktop;

// The large folder display is meant to evoke the OS clock stage in the bitmap
// reference, with account and transfer status kept readable at application scale.
public sealed class DigitalDisplay:Control
{
    private readonly DispatcherTimer timer;
    public Torterix.Core.SyncProgress? Progress{get;set;}
    public DigitalDisplay()
    {
        Width=234;Height=70;
        timer=new DispatcherTimer(TimeSpan.FromSeconds(1),DispatcherPriority.Background,(_,_)=>InvalidateVisual());
        timer.Start();DetachedFromVisualTree+=(_,_)=>timer.Stop();
    }
    public override void Render(DrawingContext dc)
    {
        Rect bounds=new(Bounds.Size);
        dc.DrawRectangle(new LinearGradientBrush{StartPoint=new RelativePoint(0,0,RelativeUnit.Relative),EndPoint=new RelativePoint(0,1,RelativeUnit.Relative),GradientStops={new GradientStop(Color.Parse("#1B91AE"),0),new GradientStop(Color.Parse("#043A53"),1)}},new Pen(Brush.Parse("#93C0D0"),2),bounds,5,5);
        for(int y=4;y<Bounds.Height;y+=3)dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(16,255,255,255),1),1),new Point(3,y),new Point(Bounds.Width-3,y));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(25,255,255,255),1),null,Geometry.Parse(string.Create(CultureInfo.InvariantCulture,$"M3 3 H{Bounds.Width-3} L3 49 Z")));
        // Progress is read once, so every check in this render uses the same object even if the
        // property is replaced meanwhile.
        var p=Progress;
        Label(dc,"● "+Torterix.Core.Localization.T(p is{Active:true}?"YOUR MAILBOX":"TORTERIX · LOCAL TIME"),9,9,8,Brush.Parse("#B8E9F2"));
        if(p is{Active:true})
        {
            Label(dc,Torterix.Core.Localization.Stage(p.Stage).ToUpper(Torterix.Core.Localization.Culture),10,26,15,Brushes.White);
            // A Total of zero or less means the count is unknown, so an ellipsis replaces the
            // percentage.
            Label(dc,p.Total<=0?"…":$"{p.Percent}%",190,27,13,Brushes.White);
            // The bar fill is 212 times the fraction, so 40% gives 84.8; an unknown total shows a
            // fixed 17% stub.
            dc.DrawRectangle(Brush.Parse("#174E66"),null,new Rect(10,47,212,5));dc.DrawRectangle(Brush.Parse("#83E5EF"),null,new Rect(10,47,212*(p.Total>0?p.Percent/100.0:.17),5));
            // A detail longer than 22 characters becomes its first 21 plus an ellipsis; the return
            // skips the clock.
            Label(dc,p.Detail.Length>22?p.Detail[..21]+"…":p.Detail,10,56,8,Brush.Parse("#B8E9F2"));return;
        }
        // x advances 23 per digit and 9 per colon, so "09:41" puts digits at 13 and 36, the colon
        // dots at 61, and digits at 68 and 91.
        string time=DateTime.Now.ToString("HH:mm",CultureInfo.InvariantCulture);double x=13;
        foreach(char ch in time)if(ch==':'){dc.DrawEllipse(Brush.Parse("#C7F9FF"),null,new Point(x+2,32),2,2);dc.DrawEllipse(Brush.Parse("#C7F9FF"),null,new Point(x+2,44),2,2);x+=9;}else{Digit(dc,ch-'0',x,24);x+=23;}
        Label(dc,DateTime.Now.ToString("dddd",Torterix.Core.Localization.Culture),155,24,10,Brushes.White);Label(dc,DateTime.Now.ToString("dd MMM",Torterix.Core.Localization.Culture),155,39,10,Brushes.White);Label(dc,Torterix.Core.Localization.Stage(p?.Stage??"YOUR MAIL, ON THIS PC").ToUpper(Torterix.Core.Localization.Culture),10,57,8,Brush.Parse("#B8E9F2"));
    }
    // Shrinks a label until it fits its slot, and clips whatever still does not fit
    // the fixed display geometry.
    private void Label(DrawingContext dc,string text,double x,double y,double size,IBrush color)
    {
        // The stage label at y 26 stops at 179 to leave room for the percentage; other labels run
        // to 8 short of the right edge. The width never drops below 20.
        double width=Math.Max(20,(y==26?179:Bounds.Width-8)-x);
        var face=new Typeface("Segoe UI");
        // The size drops in half-point steps until the text fits or reaches 6; the clip below cuts
        // whatever still overflows.
        for(;new FormattedText(text,Torterix.Core.Localization.Culture,FlowDirection.LeftToRight,face,size,color).Width>width&&size>6;size-=.5){}
        var value=new FormattedText(text,Torterix.Core.Localization.Culture,FlowDirection.LeftToRight,face,size,color);
        using var _=dc.PushClip(new Rect(x,y,width,20));dc.DrawText(value,new Point(x,y));
    }
    private void Digit(DrawingContext dc,int n,double x,double y)
    {
        // A segmented LCD digit.
        int[] mask={63,6,91,79,102,109,125,7,127,111};(double dx,double dy,double w,double h)[] seg={(3,0,12,3),(16,3,3,11),(16,18,3,11),(3,29,12,3),(0,18,3,11),(0,3,3,11),(3,14,12,3)};
        // Bit i of mask[n] lights segment i, and unlit segments are drawn dim. For example, mask 7
        // lights the top and both right segments, and n must be 0–9.
        for(int i=0;i<7;i++)dc.DrawRectangle(Brush.Parse((mask[n]&(1<<i))!=0?"#D5FBFF":"#185971"),null,new Rect(x+seg[i].dx,y+seg[i].dy,seg[i].w,seg[i].h),1,1);
    }
}
