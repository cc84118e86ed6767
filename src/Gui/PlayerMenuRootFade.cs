/*
 * Fades the menu root's alpha from its current value to 1 when opening or to 0 when closing, over
 * 0.18 or 0.12 seconds on a smoothstep curve. Steps are capped at 1/30 s, so a long hitch moves
 * the fade forward only that much, and the frame Begin ran on is skipped. Reduced motion jumps
 * straight to the target.
 */
using System;

namespace MelvoDex.Gui;

internal sealed class PlayerMenuRootFade
{
    internal const float OpenSeconds = 0.18f, CloseSeconds = 0.12f,
                        MaxStepSeconds = 1f / 30f;
    float _from, _target, _elapsed, _duration;
    int _startedFrame;
    internal float Alpha { get; private set; }
    internal bool Running { get; private set; }

    internal void Begin(bool opening, float current, bool reduce, int frame)
    {
        _from = current; _target = opening ? 1f : 0f;
        _duration = opening ? OpenSeconds : CloseSeconds;
        _elapsed = 0f; _startedFrame = frame;
        Alpha = reduce ? _target : current; Running = !reduce;
    }

    internal void Advance(float delta, int frame, bool reduce)
    {
        if (!Running) return;
        if (reduce) { Alpha = _target; Running = false; return; }
        if (frame == _startedFrame) return;
        _elapsed += Math.Max(0f, Math.Min(delta, MaxStepSeconds));
        float progress = _duration - _elapsed <= 0.000001f
                       ? 1f : _elapsed / _duration;
        float smooth = progress * progress * (3f - 2f * progress);
        Alpha = progress == 1f ? _target : _from + (_target - _from) * smooth;
        Running = progress < 1f;
    }
}
