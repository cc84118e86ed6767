/*
 * Turns the six shared UiTheme colors into every color the player menu uses. Each property is
 * recomputed from UiTheme on every read, so a theme change shows on the next read; only
 * Transparent is fixed once. Most surfaces come from Tone, which blends the panel color a small,
 * capped amount toward the accent at a set alpha. Text, border and scroll colors are the accent or
 * dim color mixed toward white or black, or given a new alpha. Fingerprint packs the same six
 * colors into RGBA tuples for PlayerMenuPaletteFingerprint.
 */
using System;
using UnityEngine;
using MelvoDex.UITheme;

namespace MelvoDex.Gui;

//  Single source of state colors for the player menu; the shared accent/dim/danger/warning/muted
//  identity colors are read from UiTheme. The value ladder (BgOverlay ... Shell, BtnNormal ...
//  BtnDisabled) is derived from the UiTheme accent/panel ramp.
internal static class Palette
{
    //  Fingerprint of the UiTheme colors this palette is derived from.
    internal static string Fingerprint
        => PlayerMenuPaletteFingerprint.Create(
            Rgba( UiTheme.Panel ), Rgba( UiTheme.Accent ), Rgba( UiTheme.Dim ),
            Rgba( UiTheme.Danger ), Rgba( UiTheme.Warning ), Rgba( UiTheme.Muted ) );

    private static (float r, float g, float b, float a) Rgba( Color color ) => ( color.r, color.g, color.b, color.a );

    /// <summary>
    /// The value ladder rises with intensity: BgOverlay 0.42 is the darkest surface and BgHeader
    /// 0.92 the lightest.
    /// </summary>
    public static Color BgOverlay => Tone( 0.42f, 0.6f );
    public static Color Backframe => Tone( 0.5f, 0.86f );
    public static Color BgPanel => Tone( 0.74f, 0.72f );
    public static Color BgHeader => Tone( 0.92f, 0.78f );
    public static Color BgRow => Tone( 0.62f, 0.64f );
    public static Color BgRowHover => Tone( 0.86f, 0.78f );
    public static Color BgInput => Tone( 0.7f, 0.66f );
    public static Color BorderHot => WithAlpha( UiTheme.Accent, 0.88f );
    public static Color BorderDim => WithAlpha( UiTheme.Accent, 0.38f );

    public static Color Accent => UiTheme.Accent;
    /// <summary>
    /// Primary and Accent return the same color, as do Locked and Muted.
    /// </summary>
    public static Color Primary => UiTheme.Accent;
    public static Color Body => Color.Lerp( UiTheme.Dim, Color.white, 0.38f );
    public static Color Dim => UiTheme.Dim;
    public static Color RowButtonText => Color.Lerp( UiTheme.Accent, Color.white, 0.72f );
    public static Color NavText => WithAlpha( UiTheme.Accent, 0.92f );
    public static Color Neutral => Color.white;
    public static Color Danger => UiTheme.Danger;
    public static Color Warning => UiTheme.Warning;
    public static Color Muted => UiTheme.Muted;
    public static Color Locked => UiTheme.Muted;
    /// <summary>
    /// Gold is the accent mixed 44% toward white, the same color as Highlight.
    /// </summary>
    public static Color Gold => Highlight;
    public static Color Sale => SaleTint();
    public static Color ScrollTrack => WithAlpha( Color.Lerp( UiTheme.Panel, Color.black, 0.45f ), 0.85f );
    public static Color ScrollHandle => WithAlpha( UiTheme.Accent, 0.88f );
    public static Color Shell => WithAlpha( Color.Lerp( Color.black, UiTheme.Panel, 0.22f ), 0.98f );

    public static Color BtnNormal => Tone( 0.72f, 0.62f );
    public static Color BtnActive => WithAlpha( Color.Lerp( UiTheme.Panel, UiTheme.Accent, 0.30f ), 0.94f );
    public static Color BtnDisabled => Tone( 0.38f, 0.46f );

    private static Color Highlight => Color.Lerp( UiTheme.Accent, Color.white, 0.44f );

    //  Accent rotated ~40° around the hue wheel, then lightened 30% toward white.
    private static Color SaleTint()
    {
        Color.RGBToHSV( UiTheme.Accent, out float hue, out float saturation, out float value );
        // Mathf.Repeat wraps the hue back into 0 to 1: a hue of 0.95 becomes 0.06 rather than
        // 1.06.
        Color tinted = Color.HSVToRGB( Mathf.Repeat( hue + 0.11f, 1f ), saturation, value );
        // HSVToRGB returns a color with alpha 1, so the accent's alpha is copied back before the
        // blend.
        tinted.a = UiTheme.Accent.a;
        // Lerp also moves alpha 30% toward white's alpha of 1.
        return Color.Lerp( tinted, Color.white, 0.30f );
    }

    private static Color Tone( float intensity, float alpha )
    {
        Color dark = UiTheme.Panel;
        Color sourceTone = UiTheme.Accent;
        // Intensity is clamped to 0 to 1 and scaled by 0.22, so a surface is never more than 22%
        // accent: BgHeader, at 0.92, is 20.24% accent over the panel color, at alpha 0.78.
        return WithAlpha( Color.Lerp( dark, sourceTone, Mathf.Clamp01( intensity ) * 0.22f ), alpha );
    }

    private static Color WithAlpha( Color color, float alpha )
    {
        // Color is a struct, so this changes only the local copy, and the caller's color keeps its
        // alpha.
        color.a = alpha;
        return color;
    }

    //  The identity-shading step used at every surface site: interpolate black ->
    //  tint by `strength` (clamped) at the site's frozen alpha.
    public static Color Shade( Color tint, float strength, float alpha )
        => WithAlpha( Color.Lerp( Color.black, tint, Mathf.Clamp01( strength ) ), alpha );

    //  Sets the alpha, preserving rgb.
    public static Color Alpha( Color color, float alpha ) => WithAlpha( color, alpha );

    /// <summary>
    /// A readonly field, so unlike the properties above it is read once and never follows the
    /// theme.
    /// </summary>
    public static readonly Color Transparent = Color.clear;
}
