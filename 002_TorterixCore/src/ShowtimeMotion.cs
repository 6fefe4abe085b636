/*
 * Maps elapsed milliseconds to a character pose on a fixed timeline: enter until 1850 ms, gag
 * until 2900, announce until 8200, reaction until 9200, exit until 11700, then done. The rest spot
 * is the scaled size plus 30 in from the right edge and 12 above the bottom.
 */
namespace Torterix.Core;
public static class ShowtimeMotion
{
    public static NotifierPose At(Character c,double ms,double width,double height,bool reduced)
    {
        double scale=210.0*c.Scale;
        double rest=Math.Max(0,width-scale-30);
        double y=height-scale-12;
        // With reduced motion the character stays at rest with no movement, then switches to done
        // at 11700 ms.
        if(reduced)return new(ms>=11700?"done":"announce",rest,y,scale,3,1,ms<11700,false,false,1);
        double x=rest,dy=y;
        int f=3,dir=1;
        string phase="announce";
        if(ms<1850)
        {
            phase="enter";
            double p=Math.Clamp(ms/1850,0,1);
            // Ease-out cubic: at p=0.5 the character has covered 1−0.5³=0.875 of the way from
            // off-screen to rest.
            x=(width+scale*0.1)-((width+scale*0.1-rest)*(1-Math.Pow(1-p,3))); f=(int)(ms/(c.Kind=="sailor"?270:140))%2;
            dy+=c.Kind=="cupid"?(-45-14*Math.Sin(ms/210)):c.Kind=="odin"?(-22-8*Math.Sin(ms/240)):c.Kind=="cheer"?-Math.Abs(Math.Sin(ms/160))*23:c.Kind=="sailor"?Math.Sin(ms/210)*7:-Math.Abs(Math.Sin(ms/170))*7;
        }
        else if(ms<2900)
        {
            phase="gag";f=2;double p=(ms-1850)/1050;
            if(c.Kind=="cheer")dy-=Math.Sin(Math.PI*p)*58;if(c.Kind=="sailor")x-=Math.Sin(Math.PI*p)*28;if(c.Kind is "odin" or "cupid")dy-=20+Math.Sin(Math.PI*p)*15;
        }
        else if(ms<8200){f=(c.Kind is "kiss"or"cheer")&&ms<3700?4:3;if(c.Kind is "odin" or "cupid")dy-=20;}
        else if(ms<9200){phase="reaction";f=4;}
        else if(ms<11700)
        {
            // Exit accelerates quadratically; for the first 24% the character keeps facing with
            // frame 5, then turns and alternates frames.
            phase="exit";double p=(ms-9200)/2500; f=p<.24?5:(int)(ms/160)%2;dir=p<.24?1:-1;x=rest+((width+scale*.15-rest)*p*p);if(c.Kind is "odin" or "cupid")dy-=20+p*65;
        }
        else {phase="done";f=5;x=width+scale;}
        return new(phase,x,dy,scale,f,dir,ms>=2900&&ms<8800,ms>=2000&&ms<2900,false,1);
    }
    public static double Tilt(string kind,double ms,string phase)=>kind==(   "sailor")? Math.Sin(ms/270)*(phase=="gag"?.16:.07):kind=="cupid"?Math.Sin(ms/420)*.035:kind=="odin"?Math.Sin(ms/500)*.018:kind=="cheer"&&phase=="announce"?Math.Sin(ms/400)*.025:0;
}
public sealed record SenderRuleArrival(string MessageId,string AccountId,MailRule Rule,bool Ambiguous,string Status,string RemoteId);
