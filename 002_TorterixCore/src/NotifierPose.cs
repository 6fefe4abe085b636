using System;

namespace Torterix.Core;

/// <summary>
/// Snapshot of a notifier character's pose at one instant: phase name, position, size, sprite
/// frame, facing direction, flags for the speech bubble, gag and letter, and shadow scale.
/// </summary>
public sealed record NotifierPose(string Phase, double X, double Y, double Size, int Frame, int Facing, bool Bubble, bool Gag, bool Letter, double Shadow)
{
    /// <summary>
    /// Picks the phase from fixed time thresholds (enter before 1850, gag before 2900, announce
    /// before 8200, reaction before 9200, exit before 11700, then done), applies per-kind motion on
    /// top, and finally shifts y by the chosen frame's anchor.
    /// </summary>
    public static NotifierPose At(Character character, double time, double width, double height, bool reduced, bool speaking)
    {
        if (character.Edition == "showtime") return ShowtimeMotion.At(character, time, width, height, reduced);
        // Width times 0.16, clamped to 185..260, then scaled; for example width 1000 gives 160,
        // which rises to 185.
        var size = Math.Min(260, Math.Max(185, width * 0.16)) * (character.Scale > 0 ? character.Scale : 1);
        // Lowers the sprite by the part of its 512-high frame below the anchor's Bottom, so a
        // Bottom of 448 moves it down by size * 0.125; Anchors needs entries up to index 5.
        double Align(double value, int t) => value + size * (1 - character.Anchors[t].Bottom / 512.0);
        var target = Math.Max(0, width - size - 24);
        var anchor = height - size;
        var x = target; var y = anchor; var shadow = 1.0; var frame = 0; var facing = 1; var phase = "enter"; var letter = false;
        var classic = character.Edition == "characters"; var kind = character.Kind;
        // Reduced motion skips every animation and shows frame 3 at the target, with the bubble up
        // until 6200.
        if (reduced) return new(time >= 6200 ? "done" : "announce", target, Align(anchor, 3), size, 3, 1, time < 6200, false, false, 1);
        if (time < 1850)
        {
            // Ease-out cubic slide in from beyond the right edge, with frames 0 and 1 alternating
            // every 120.
            var p = Math.Clamp(time / 1850, 0, 1); x = Lerp(width + size * 0.2, target, 1 - Math.Pow(1 - p, 3)); frame = (int)(time / 120) % 2;
            // Three hops over the entry, with the shadow shrinking at each peak.
            if (kind == "hop") { var hop = (p * 3) % 1; y -= Math.Sin(hop * Math.PI) * 110; frame = hop < .16 ? 0 : hop > .82 ? 2 : 1; shadow = 1 - Math.Sin(hop * Math.PI) * .55; }
            else if (kind == "fly") { y -= 35 + Math.Sin(p * Math.PI) * 35; frame = (int)(time / 95) % 2; shadow = .4; }
            if (classic)
            {
                frame = (int)(time / Pace(kind, false)) % 2;
                if (kind == "butler") x = Lerp(width + size * .12, target, p * .8 + .2 * (1 - Math.Pow(1 - p, 3)));
                // Piecewise linear: reaches .312 at p = .48, then the slope of 1.3230769 carries
                // the remaining .688 to exactly 1 at p = 1.
                if (kind == "slow") x = Lerp(width + size * .07, target, p < .48 ? p * .65 : .312 + (p - .48) * 1.323076923);
                if (kind == "detective") x = Lerp(width + size * .08, target, p < .45 ? (1 - Math.Pow(1 - p / .45, 3)) * .65 : .65 + (p - .45) / .55 * .35);
                if (kind == "strongman") x = Lerp(width + size * .12, target, p) + Math.Sin(p * Math.PI * 6) * 4;
                if (kind == "pilot") { y -= Math.Sin((1 - p) * Math.PI / 2) * 45; shadow = .7 + .3 * p; }
                if (kind == "crier") y -= Math.Sin(p * Math.PI) * 18;
            }
        }
        else if (time < 2900)
        {
            // Steps up to 60 left and back over the gag window.
            phase = "gag"; var p = Math.Clamp((time - 1850) / 1050, 0, 1); x = target - Math.Sin(p * Math.PI) * 60; frame = 2; letter = true;
            if (kind == "pounce") { y -= Math.Sin(p * Math.PI) * 95; frame = p < .73 ? 2 : 3; }
            if (kind == "fly") y -= Lerp(35, 0, 1 - Math.Pow(1 - p, 3));
            if (classic)
            {
                // Classic edition shows the letter only for "magic" and swaps the 60 swing for a
                // per-kind amplitude.
                letter = kind == "magic"; var amp = kind switch { "butler" => 9, "slow" => 0, "crier" => 23, "magic" => 13, "detective" => 7, "chef" => 35, "pilot" => 40, "strongman" => 15, _ => 0 };
                x = target - Math.Sin(p * Math.PI) * amp; if (kind == "pilot") { y -= Math.Sin(p * Math.PI) * 7; shadow = .9; }
            }
        }
        else if (time < 8200) { phase = "announce"; frame = speaking ? ((int)(time / 160) % 2 == 0 ? 4 : 3) : 3; }
        else if (time < 9200) { phase = "reaction"; frame = 4; }
        else if (time < 11700)
        {
            // Quadratic ease-in toward the right edge; for the first 15% it keeps frame 5 facing
            // forward, then turns around.
            phase = "exit"; var p = (time - 9200) / 2500.0; x = Lerp(target, width + size * .2, p * p); frame = p < .15 ? 5 : (int)(time / 110) % 2; facing = p < .15 ? 1 : -1;
            if (kind == "hop") { var hop = (p * 4) % 1; y -= Math.Sin(hop * Math.PI) * 120; frame = hop < .16 ? 0 : hop > .82 ? 2 : 1; shadow = 1 - Math.Sin(hop * Math.PI) * .55; }
            if (kind == "fly") { y -= Math.Sin(p * Math.PI / 2) * 70; frame = (int)(time / 90) % 2; shadow = .4; }
            if (classic) { frame = p < .17 ? 5 : (int)(time / Pace(kind, true)) % 2; if (kind == "slow") x = Lerp(target, width + size * .2, p); if (kind == "pilot") { y -= Math.Sin(p * Math.PI / 2) * 45; shadow = 1 - p * .6; } }
        }
        else { phase = "done"; frame = 5; x = width + size * .2; }
        // The bubble stays on until 8800, through the reaction phase; the gag flag covers
        // 2000..2900.
        return new(phase, x, Align(y, frame), size, frame, facing, time >= 2900 && time < 8800, time >= 2000 && time < 2900, letter, shadow);
    }
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Milliseconds per walk frame for classic kinds, with some kinds using a different pace on
    /// exit.
    /// </summary>
    private static int Pace(string kind, bool exit) => kind switch
    {
        "butler" => 220,
        "slow" => exit ? 350 : 400,
        "crier" => exit ? 140 : 130,
        "magic" => 155,
        "detective" => exit ? 245 : 260,
        "chef" => exit ? 120 : 115,
        "pilot" => 100,
        "strongman" => exit ? 250 : 270,
        _ => 180
    };
}
