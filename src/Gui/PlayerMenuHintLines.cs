/*
 * Adds one hint line to an array of control-tip rows and takes it out again, while other code may
 * rewrite the same rows. Each Sync call first re-reads every row it wrote to learn whether its
 * hint survived and what text now sits before and after it. It then picks the row the hint belongs
 * on, strips stale copies and writes the new one. The caller owns the State, passed by reference,
 * which carries one Record per row between calls. Row 0 is never written, and Release strips each
 * surviving hint and clears the State.
 */
using System;
using System.Linq;

namespace MelvoDex.Gui;

// Keeps one hint line appended to the control-tip lines. The hint joins the
// row after the last visible text; a leading newline separates it from any
// vanilla text already on that row.
internal static class PlayerMenuHintLines
{
    /// <summary>
    /// Number of calls in a row that must each find a hint clobbered, with no vanilla write between
    /// them, before the hint stops being re-added.
    /// </summary>
    private const int FightFrames = 8;

    internal static bool Sync(string[] lines, string hint, bool visible,
                              bool vanillaWrite, ref State state, bool[] writable = null)
    {
        // A different array means the records no longer describe these rows, so tracking starts
        // over; a null array returns false with nothing written.
        if (!ReferenceEquals(lines, state.Lines))
        {
            state = default;
            if (lines != null)
            {
                state.Lines = lines;
                state.Records = new Record[lines.Length];
            }
        }
        if (lines == null) return false;

        bool disturbed = false;
        for (int i = 1; i < lines.Length; i++)
        {
            ref Record record = ref state.Records[i];
            bool identity = record.Active;
            // A row keeps its record only if it is writable and Refresh still finds the hint; a
            // row that was active and now is not counts as clobbered.
            record.Active = CanWrite(writable, i) && Refresh(lines[i], ref record);
            disturbed |= identity && !record.Active;
        }
        // A vanilla write resets the backoff; repeated outside clobbering of
        // the suffix makes the hint back off after FightFrames in a row.
        if (vanillaWrite) { state.Streak = 0; state.BackedOff = false; }
        else if (disturbed)
        {
            if (++state.Streak >= FightFrames) state.BackedOff = true;
        }
        else state.Streak = 0;

        bool wanted = visible && !string.IsNullOrWhiteSpace(hint);
        // Ends as the index of the last row with text other than this hint, or -1 when every row
        // is blank.
        int tail = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            ref Record record = ref state.Records[i];
            string head = record.Active ? record.Base : lines[i];
            string end = record.Active ? record.Tail : null;
            if (!string.IsNullOrWhiteSpace(head)
                || !string.IsNullOrWhiteSpace(end))
                tail = i;
            // The hint already shown by other text is not repeated.
            if (wanted && (ContainsLine(head, hint) || ContainsLine(end, hint)))
                wanted = false;
        }
        int place = -1;
        if (wanted && !state.BackedOff)
        {
            // Prefer the first writable row after the last text row; fall back
            // to joining the last text row itself.
            int highest = Math.Max(1, tail + 1);
            while (highest < lines.Length && !CanWrite(writable, highest))
                highest++;
            // Example: with five rows and text ending on row 2, the hint goes to row 3, or to row
            // 4 if row 3 is not writable; if neither is, it joins row 2 when that row is writable.
            place = highest < lines.Length ? highest
                  : tail >= 1 && CanWrite(writable, tail) ? tail : -1;
        }

        bool changed = false;
        bool owner = false;
        for (int i = 1; i < lines.Length; i++)
        {
            ref Record record = ref state.Records[i];
            if (!record.Active) continue;
            // Only one row may keep the current hint: the chosen row, or any
            // row while backed off, and only without foreign text after it.
            bool current = wanted && !owner
                && string.Equals(record.Hint, hint, StringComparison.Ordinal)
                && (i == place || state.BackedOff)
                && (state.BackedOff || record.Tail == null);
            // Every other active row gets its text back without the hint and its record cleared. A
            // hint with foreign text appended after it is stripped here, and because that text
            // counted toward tail, the hint is placed below it.
            if (current) owner = true;
            else { lines[i] = WithoutHint(ref record); record = default; changed = true; }
        }
        // Nothing more to write when no row was chosen or when the chosen row already keeps the
        // current hint.
        if (place < 1 || state.Records[place].Active) return changed;
        if (!string.Equals(state.Hint, hint, StringComparison.Ordinal))
        { state.Hint = hint; state.Suffix = "\n" + hint; }
        ref Record target = ref state.Records[place];
        string body = lines[place];
        // A record that lost its hint keeps its old fields, so when the row text and hint are
        // unchanged its Written string is reused without a new concatenation.
        if (!string.Equals(target.Base, body, StringComparison.Ordinal)
            || !string.Equals(target.Hint, hint, StringComparison.Ordinal)
            || target.Tail != null)
        {
            target.Base = body;
            target.Hint = hint;
            // No separating line above a row with no base text.
            target.Suffix = string.IsNullOrWhiteSpace(body) ? null : state.Suffix;
            target.Tail = null;
            // Example: body "A" and hint "H" are written as "A", a newline, then "H"; an empty
            // body gives "H" alone.
            target.Written = body + (target.Suffix ?? hint);
        }
        target.Active = true;
        lines[place] = target.Written;
        return true;
    }

    /// <summary>
    /// Strips the hint from each row where Refresh still finds it, then clears the state; a
    /// different or null array changes no row but still clears the state.
    /// </summary>
    internal static bool Release(string[] lines, ref State state)
    {
        bool changed = false;
        if (lines != null && ReferenceEquals(lines, state.Lines))
            for (int i = 1; i < lines.Length; i++)
            {
                ref Record record = ref state.Records[i];
                if (!Refresh(lines[i], ref record)) continue;
                lines[i] = WithoutHint(ref record);
                changed = true;
            }
        state = default;
        return changed;
    }

    /// <summary>
    /// A null mask allows every row; indexes past the end of the mask are not writable.
    /// </summary>
    private static bool CanWrite(bool[] writable, int index)
        => writable == null || (index < writable.Length && writable[index]);

    // Checks whether the row still carries this record's hint and updates
    // the record to the row's current text.
    private static bool Refresh(string text, ref Record record)
    {
        if (record.Hint == null || text == null) return false;
        if (string.Equals(text, record.Written, StringComparison.Ordinal))
            return true;
        // The first path accepts text appended after the hint. With base "A" and hint "H", a row
        // of "A", newline, "H", newline, "B" still matches, and the newline plus "B" becomes the
        // tail.
        string displayedSuffix = record.Suffix ?? record.Hint;
        int baseLength = record.Base?.Length ?? 0;
        int suffixEnd = baseLength + displayedSuffix.Length;
        if (text.Length >= suffixEnd
            && (baseLength == 0 || string.CompareOrdinal(text, 0,
                record.Base, 0, baseLength) == 0)
            && string.CompareOrdinal(text, baseLength, displayedSuffix, 0,
                displayedSuffix.Length) == 0
            && (text.Length == suffixEnd || text[suffixEnd] == '\n'))
        { CaptureTail(text, suffixEnd, ref record); return true; }
        if (!record.Active) return false;
        // Otherwise the hint must stand as a whole line in the text.
        for (int start = text.Length - record.Hint.Length; start >= 0; start--)
        {
            int end = start + record.Hint.Length;
            if ((start != 0 && text[start - 1] != '\n')
                || (end != text.Length && text[end] != '\n')
                || string.CompareOrdinal(text, start, record.Hint, 0,
                    record.Hint.Length) != 0) continue;
            // The base is the text before the newline that precedes the hint; a hint on the first
            // line leaves an empty base and no separator.
            record.Base = text.Substring(0, Math.Max(0, start - 1));
            record.Suffix = start == 0 ? null : record.Suffix ?? "\n" + record.Hint;
            CaptureTail(text, end, ref record);
            return true;
        }
        return false;
    }

    private static void CaptureTail(string text, int start, ref Record record)
    {
        // An unchanged tail is kept without allocating a new string.
        int length = text.Length - start;
        if (length != (record.Tail?.Length ?? 0)
            || (length != 0 && string.CompareOrdinal(text, start,
                record.Tail, 0, length) != 0))
            record.Tail = length == 0 ? null : text.Substring(start);
        record.Written = text;
    }

    private static string WithoutHint(ref Record record)
    {
        string refreshedBase = record.Base;
        string refreshedTail = record.Tail;
        // Every captured tail starts at a newline, so base plus tail rejoins the row without the
        // hint and its separator, e.g. "A" and newline-"B" give "A", newline, "B".
        if (refreshedTail == null)
            return refreshedBase;
        if (string.IsNullOrWhiteSpace(refreshedBase)
            && refreshedTail[0] == '\n')
        {
            // Without base text, the tail's leading newline is dropped.
            return string.Create(
                (refreshedBase?.Length ?? 0) + refreshedTail.Length - 1,
                (refreshedBase, refreshedTail), (text, state) =>
                {
                    state.Item1.AsSpan().CopyTo(text);
                    state.Item2.AsSpan(1).CopyTo(text[(state.Item1?.Length ?? 0)..]);
                });
        }
        return refreshedBase + refreshedTail;
    }

    // Whole-line match only.
    static bool ContainsLine(string text, string hint)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int search = 0, found;
             (found = text.IndexOf(hint, search, StringComparison.Ordinal)) >= 0;
             search = found + hint.Length)
        {
            int end = found + hint.Length;
            if ((found == 0 || text[found - 1] == '\n')
                && (end == text.Length || text[end] == '\n')) return true;
        }
        return false;
    }

    /// <summary>
    /// Base is the text before the hint, and Suffix is the newline-led hint, or null when the hint
    /// stands alone. Tail is any text after it, starting with a newline, and Written is the full
    /// row last seen or written, compared first so that parsing can be skipped.
    /// </summary>
    internal struct Record
    {
        internal string Base, Hint, Suffix, Tail, Written;
        internal bool Active;
    }

    /// <summary>
    /// Lines identifies the array the records belong to; Streak and BackedOff drive the backoff,
    /// and Hint with Suffix cache the newline-prefixed hint.
    /// </summary>
    internal struct State
    {
        internal string[] Lines;
        internal Record[] Records;
        internal string Hint, Suffix;
        internal int Streak;
        internal bool BackedOff;
    }
}
