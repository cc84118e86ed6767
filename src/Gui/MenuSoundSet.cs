/*
 * Holds the six bundled menu clips, each paired by index with the UI event it plays for, its file
 * name and its measured loudness, and derives from that loudness a linear gain per clip. All the
 * arrays share one index, so a clip number from 0 to ClipCount - 1 reads matching entries from
 * each; any other number throws IndexOutOfRangeException. Gains is filled once, when the type is
 * first used, from Loudness and TargetLoudness.
 */
using System;

namespace MelvoDex.Gui;

//  Source of truth for the replacement click set. The id order matters: clip 0 and 1 are Move, 2 is Click,
//  3 is Close, 4 Buy, and 5 is Refused; an entry reordered here would detach a clip from its UI event.
internal static class MenuSoundSet
{
    internal const string Folder = "MenuSfx";

    //  Mix loudness this set sits at. Every click is played at a per-click trim that lifts or lowers it onto
    //  this number, so recording level never decides how loud the menu is.
    internal const float TargetLoudness = -35.6f;

    //  One entry per MenuSound so a clip can never be wired to the wrong event.
    private static readonly MenuSound[] Sounds = [ MenuSound.Move, MenuSound.Move, MenuSound.Click,
                                                   MenuSound.Close, MenuSound.Buy, MenuSound.Refused ];
    private static readonly string[] Files = [ "menu01.wav", "menu02.wav", "click.wav",
                                               "exit.wav", "buy.wav", "refused.wav" ];
    //  Measured LUFS-I of each bundled clip.
    private static readonly float[] Loudness = [ -23.48f, -23.40f, -27.55f, -16.10f, -17.20f, -16.45f ];
    /// <summary>
    /// Static field initializers run in textual order, so this must stay below Loudness; placed
    /// above it, ComputeGains would read a null array and the type initializer would fail.
    /// </summary>
    private static readonly float[] Gains = ComputeGains();

    //  Computed rather than hardcoded so a changed clip or target cannot leave a gain stale.
    private static float[] ComputeGains()
    {
        float[] gains = new float[ Loudness.Length ];
        for ( int i = 0; i < gains.Length; i++ )
            gains[ i ] = (float)Math.Pow( 10.0, ( TargetLoudness - Loudness[ i ] ) / 20.0 );
        return gains;
    }

    internal static int ClipCount => Files.Length;
    internal static MenuSound SoundOf( int clip ) => Sounds[ clip ];
    internal static string File( int clip ) => Files[ clip ];
    internal static float ClipLoudness( int clip ) => Loudness[ clip ];
    internal static float Gain( int clip ) => Gains[ clip ];
}
