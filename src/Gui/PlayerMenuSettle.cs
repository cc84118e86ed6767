/*
 * Begin starts from the current Scale, so reversing mid-animation continues from where it is; only
 * an opening from rest jumps to SmallScale first. Opening eases out cubically, closing uses
 * smoothstep, and Rest snaps back to full size. Pivot scales a pivot's offset from the panel
 * centre, e.g. rest 100, centre 50 and scale 0.98 give 99.
 */
using System;

namespace MelvoDex.Gui;

// Scale animation of the menu root: opening grows from SmallScale to 1,
// closing shrinks back to SmallScale.
internal sealed class PlayerMenuSettle
{
    internal const float OpenSeconds = 0.18f, CloseSeconds = 0.12f, SmallScale = 0.98f;
    bool _opening;
    float _from, _time;
    internal float Scale { get; private set; } = 1f;
    internal bool Running { get; private set; }
    /// <summary>
    /// Animation is off under reduced motion or when a theme is in use.
    /// </summary>
    internal static bool Enabled(bool reduceMotion, bool themed)
        => !reduceMotion && !themed;

    internal void Begin(bool opening)
    {
        if (opening && !Running) Scale = SmallScale;
        _from = Scale; _time = 0f; _opening = opening; Running = true;
    }

    internal void Advance(float unscaledDeltaTime)
    {
        if (!Running) return;
        _time += Math.Max(0f, unscaledDeltaTime);
        float progress = Math.Min(1f, _time / (_opening ? OpenSeconds : CloseSeconds));
        float remaining = 1f - progress;
        float eased = _opening ? 1f - remaining * remaining * remaining
                               : progress * progress * (3f - 2f * progress);
        float target = _opening ? 1f : SmallScale;
        Scale = progress == 1f ? target : _from + (target - _from) * eased;
        Running = progress < 1f;
    }

    internal void Rest() { Running = false; Scale = 1f; }

    internal static float Pivot(float restPivot, float panelCentre, float scale)
        => panelCentre + (restPivot - panelCentre) * scale;
}
