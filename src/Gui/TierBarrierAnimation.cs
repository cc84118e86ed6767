/*
 * Steps the tier-barrier opening from the caller's unscaled frame deltas and exposes each visual
 * part as a 0..1 value read from Elapsed. Begin arms it, Advance moves time forward and clears
 * Active at the end, and Snap jumps straight to the end. Over 0.94 s the parts run in phases:
 * shackle to 0.12, fall to 0.5, gold travel to 0.82, connectors from 0.68, and new lock or rail
 * fade from 0.82.
 */
using System;

namespace MelvoDex.Gui;

/// <summary>
/// The timeline of a tier barrier opening. Pure timeline: unscaled time,
/// reduced motion runs a short fixed duration and resolves its parts at once.
/// </summary>
internal sealed class TierBarrierAnimation
{
    internal const float Duration = 0.94f;
    internal const float ReducedDuration = 0.1f;
    internal const float LockedScale = 0.75f;
    internal const float LockedContrast = 0.42f;
    private bool skipFrame;

    internal float Elapsed { get; private set; }

    internal bool Active { get; private set; }

    internal bool Reduced { get; private set; }

    internal bool FinalTier { get; private set; }

    /// <summary>
    /// Calling Begin while active restarts the timeline from zero.
    /// </summary>
    internal void Begin(bool reduced, bool finalTier)
    {
        Elapsed = 0f;
        Reduced = reduced;
        FinalTier = finalTier;
        Active = true;
        skipFrame = true;
    }

    internal void Advance(float unscaledDelta)
    {
        if (!Active)
        {
            return;
        }
        // The frame Begin ran in does not advance the timeline.
        if (skipFrame)
        {
            skipFrame = false;
            return;
        }
        // Each delta is clamped to 0..1/30 s, so a long hitch advances at most 0.0333 s. The full
        // run then takes at least 29 advancing frames, and a negative delta adds nothing.
        Elapsed = Math.Min(
            Reduced ? ReducedDuration : Duration,
            Elapsed + Math.Max(0f, Math.Min(0.033333335f, unscaledDelta)));
        // Active drops once Elapsed reaches the cap, after which Advance does nothing.
        Active = Elapsed < (Reduced ? ReducedDuration : Duration);
    }

    internal void Snap()
    {
        Elapsed = Reduced ? ReducedDuration : Duration;
        Active = false;
    }

    /// <summary>Fade between the locked and cleared renders over the first <see cref="ReducedDuration"/> seconds.</summary>
    internal float Crossfade
    {
        // Under reduced motion this window is the whole run, so the fade ends exactly when the run
        // does.
        get { return Ramp(Elapsed, 0f, ReducedDuration); }
    }

    /// <summary>The chainwork alpha: none under reduced motion.</summary>
    internal float Shackle
    {
        get { return Reduced ? 0f : Ramp(Elapsed, 0f, 0.12f); }
    }

    /// <summary>The fall's progress, easing in: none under reduced motion.</summary>
    internal float Fall
    {
        // At Elapsed 0.31 the ramp is 0.5 and the fall is 0.25.
        get { return Reduced ? 0f : Square(Ramp(Elapsed, 0.12f, 0.5f)); }
    }

    /// <summary>The gold's progress: instant under reduced motion.</summary>
    internal float Travel
    {
        // At Elapsed 0.66 the ramp is 0.5 and smoothstep keeps it at 0.5, easing at both ends.
        get { return Reduced ? 1f : Smooth(Ramp(Elapsed, 0.5f, 0.82f)); }
    }

    /// <summary>The connectors' alpha: instant under reduced motion.</summary>
    internal float Connectors
    {
        get { return Reduced ? 1f : Ramp(Elapsed, 0.68f, 0.82f); }
    }

    /// <summary>The old lock: shown until the travel starts, none under reduced motion.</summary>
    internal float OldLock
    {
        // A hard switch, not a ramp.
        get { return Reduced || Elapsed >= 0.5f ? 0f : 1f; }
    }

    /// <summary>The new lock: fades in at the end, nothing on the final tier.</summary>
    internal float NewLock
    {
        get { return FinalTier ? 0f : Reduced ? 1f : Ramp(Elapsed, 0.82f, Duration); }
    }

    /// <summary>The rail: full, except on the final tier, where it fades out at the end (none under reduced motion).</summary>
    internal float Rail
    {
        get { return FinalTier ? Reduced ? 0f : 1f - Ramp(Elapsed, 0.82f, Duration) : 1f; }
    }

    internal static float Ramp(float time, float start, float end)
    {
        // A clamped linear map from start..end onto 0..1; start and end must differ.
        return Math.Max(0f, Math.Min(1f, (time - start) / (end - start)));
    }

    private static float Square(float x)
    {
        return x * x;
    }

    private static float Smooth(float x)
    {
        return x * x * (3f - 2f * x);
    }

    /// <summary>The contrast the locked look wants at a given gate scale: 42 % at the locked scale, full at 1.</summary>
    internal static float ContrastAtScale(float scale)
    {
        // At scale 0.875 the ramp is 0.5, giving 0.42 + 0.58 * 0.5 = 0.71.
        return LockedContrast + (1f - LockedContrast) * Ramp(scale, LockedScale, 1f);
    }

    /// <summary>
    /// The idle alpha: calm breathing, steady under reduced motion.
    /// </summary>
    internal static float IdleAlpha(float seconds, bool reduced)
    {
        if (reduced)
        {
            return 1f;
        }

        // A cosine with a 2-second period, ranging from 0.72 to 1.0; at 0 seconds it is 1.
        return 0.86f + 0.14f * (float)Math.Cos(seconds * Math.PI);
    }
}
