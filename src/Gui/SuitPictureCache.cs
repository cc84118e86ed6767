/*
 * Keeps one rendered picture per suit id, keyed by the gear signature and backdrop colour it was
 * drawn with, and hands out render work one slot per frame. Callers register slots, call
 * TryTakeDue each frame, render the offered slot and pass the result to Store. Once an offer finds
 * nothing due, TryTakeFinishedRun reports that run's render count, frame span and worst frame
 * time. ReleaseAll hands every stored picture to a release callback and resets.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Gui;

/// <summary>
/// One suit picture's identity: its gear signature and the cell backdrop it was
/// rendered against. The backdrop quantizes to 8 bits per channel.
/// </summary>
internal readonly struct SuitPictureKey : IEquatable<SuitPictureKey>
{
    internal readonly string Signature;
    internal readonly int Backdrop;

    internal SuitPictureKey(string signature, float r, float g, float b)
    {
        // A null signature becomes empty, so null and empty signatures make equal keys.
        Signature = signature ?? string.Empty;
        // Packs the three channels into 24 bits: (1, 0.5, 0) gives 255 << 16 | 128 << 8 | 0.
        Backdrop = (Channel(r) << 16) | (Channel(g) << 8) | Channel(b);
    }

    public bool Equals(SuitPictureKey other)
    {
        return Backdrop == other.Backdrop
            && string.Equals(Signature, other.Signature, StringComparison.Ordinal);
    }

    public override bool Equals(object obj)
    {
        return obj is SuitPictureKey key && Equals(key);
    }

    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(Signature ?? string.Empty) * 31 + Backdrop;
    }

    private static int Channel(float value)
    {
        // Also catches NaN, since NaN > 0 is false. Out-of-range values clamp to 0 or 255.
        if (!(value > 0f))
        {
            return 0;
        }
        if (value >= 1f)
        {
            return 255;
        }
        // 0.5 * 255 = 127.5 rounds away from zero to 128.
        return (int)Math.Round(value * 255f, MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// One picture per suit, rendered at most one per frame, with the timing of
/// each run of renders kept for a report.
/// </summary>
internal sealed class SuitPictureCache<TPicture, TSlot> where TPicture : class
{
    private sealed class Entry
    {
        internal TPicture Picture;
        internal SuitPictureKey Key;
    }

    /// <summary>
    /// Pictures by suit id. A suit's entry is reused, not replaced, when it is rendered again.
    /// </summary>
    private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
    /// <summary>
    /// Several slots may name the same suit. Once one is stored, the others stop being due while
    /// they share its key.
    /// </summary>
    private readonly List<(int Suit, TSlot Slot)> _slots = new List<(int Suit, TSlot Slot)>();
    /// <summary>
    /// int.MinValue, so the first real frame number never matches.
    /// </summary>
    private int _lastTakenFrame = int.MinValue;
    /// <summary>
    /// True after an offer finds nothing due; TryTakeFinishedRun waits for it.
    /// </summary>
    private bool _idle = true;
    private int _runRenders;
    private int _runFirstFrame;
    private int _runLastFrame;
    private double _runFrameMs;
    private double _runMaxFrameMs;

    /// <summary>Registered slots.</summary>
    internal int SlotCount => _slots.Count;

    /// <summary>
    /// Registers a slot showing <paramref name="suitId"/>. Slots are offered in
    /// the order they were registered.
    /// </summary>
    internal void Register(int suitId, TSlot slot)
    {
        _slots.Add((suitId, slot));
    }

    /// <summary>Drops every slot; rendered pictures and the run's timing stay.</summary>
    internal void ClearSlots()
    {
        _slots.Clear();
    }

    /// <summary>The shown texture for <paramref name="suitId"/>, if one exists.</summary>
    internal bool TryGetShown(int suitId, out TPicture picture)
    {
        picture = _entries.TryGetValue(suitId, out Entry entry) ? entry.Picture : null;
        // A stored null picture counts as missing.
        return picture != null;
    }

    /// <summary>True when <paramref name="suitId"/> is unrendered or under a different key.</summary>
    internal bool IsDue(int suitId, in SuitPictureKey key)
    {
        return !_entries.TryGetValue(suitId, out Entry entry) || !entry.Key.Equals(key);
    }

    /// <summary>
    /// Offers the next due slot, at most one per frame. <c>isLive</c> drops slots
    /// that are no longer shown; <c>keyOf</c> reads the candidate's current key.
    /// </summary>
    internal bool TryTakeDue(
        int frame,
        Func<TSlot, bool> isLive,
        Func<TSlot, SuitPictureKey> keyOf,
        out int suitId,
        out TSlot slot,
        out SuitPictureKey key)
    {
        suitId = -1;
        slot = default;
        key = default;
        // Only one offer per frame number. A second call in the same frame returns false without
        // touching _idle.
        if (frame == _lastTakenFrame)
        {
            return false;
        }
        for (int i = 0; i < _slots.Count; i++)
        {
            // Slots that are not live are skipped but stay registered.
            if (!isLive(_slots[i].Slot))
            {
                continue;
            }
            SuitPictureKey candidateKey = keyOf(_slots[i].Slot);
            if (!IsDue(_slots[i].Suit, candidateKey))
            {
                continue;
            }
            // Taking a slot only records the frame. Until Store records its key, the slot stays
            // due and is offered again on a later frame.
            _lastTakenFrame = frame;
            _idle = false;
            suitId = _slots[i].Suit;
            slot = _slots[i].Slot;
            key = candidateKey;
            return true;
        }
        _idle = true;
        return false;
    }

    /// <summary>Swaps the shown texture in and adds the render to the run's timing.</summary>
    internal void Store(int suitId, TPicture picture, in SuitPictureKey key, double milliseconds, int frame)
    {
        // Store does not release a picture it replaces; that picture stays with the caller.
        if (!_entries.TryGetValue(suitId, out Entry entry))
        {
            entry = new Entry();
            _entries[suitId] = entry;
        }
        entry.Picture = picture;
        entry.Key = key;

        // The first render of a run resets the run's frame span and timings.
        if (_runRenders == 0)
        {
            _runFirstFrame = frame;
            _runLastFrame = frame;
            _runFrameMs = 0d;
            _runMaxFrameMs = 0d;
        }
        // _runFrameMs sums the renders stored in one frame and restarts on a new frame; the max
        // keeps the worst frame's sum. Stores of 4 ms at frame 10, then 6 ms and 3 ms at frame 11,
        // give a max of 9 ms over 2 frames.
        if (frame != _runLastFrame)
        {
            _runFrameMs = 0d;
        }
        _runRenders++;
        _runLastFrame = frame;
        _runFrameMs += milliseconds;
        _runMaxFrameMs = Math.Max(_runMaxFrameMs, _runFrameMs);
    }

    /// <summary>
    /// Hands over a finished run's totals, once, when the last offer found
    /// nothing due.
    /// </summary>
    internal bool TryTakeFinishedRun(out int renders, out int frames, out double maxFrameMs)
    {
        // The outputs are filled even when nothing is handed over.
        renders = _runRenders;
        frames = _runRenders > 0 ? _runLastFrame - _runFirstFrame + 1 : 0;
        maxFrameMs = _runMaxFrameMs;
        if (!_idle || _runRenders == 0)
        {
            return false;
        }
        // Zeroing the count makes the report one-shot and lets the next Store start a new run.
        _runRenders = 0;
        return true;
    }

    /// <summary>Releases every picture and empties the slots and the run.</summary>
    internal void ReleaseAll(Action<TPicture> release)
    {
        // Null pictures are not passed to release.
        foreach (Entry entry in _entries.Values)
        {
            if (entry.Picture != null)
            {
                release(entry.Picture);
            }
        }
        _entries.Clear();
        _slots.Clear();
        _lastTakenFrame = int.MinValue;
        _idle = true;
        _runRenders = 0;
    }
}
