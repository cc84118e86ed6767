/*
 * Decides when a joined client must wipe its save because the host's crew-run counter moved
 * forward, and keeps the state that decision needs. Decide compares the host's run against the
 * last run this client saw for the same host key. CrewRunLedger persists that last-seen value as
 * key|run rows. TryRaiseRun advances the counter stored under Es3RunKey through caller-supplied
 * read and write delegates. CrewRunStash, FiredCrewNotice and CrewRunHostCache hold per-lobby
 * hand-off state, and CrewRunLobby clears them together. HostSaveHandshakeState paces save
 * requests to the host and decides when to fall back to the local save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelvoDex
{
    internal static class FiredCrewResetPolicy
    {
        /// <summary>
        /// TryRaiseRun and CrewRunHostCache both read and write the counter under this one key.
        /// </summary>
        internal const string Es3RunKey = "MelvoDex_CrewRun";
        internal const string LedgerFileName = "crew_runs.txt";
        /// <summary>
        /// When a write pushes the ledger past 128 host keys, the oldest rows are dropped.
        /// </summary>
        internal const int LedgerMaxRows = 128;

        /// <summary>
        /// An identity is 32 hex characters, so a full host key ("HOST#" plus identity) is 37
        /// characters long.
        /// </summary>
        private const int IdentityLength = 32;

        // Rejects any other prefix and malformed values.
        internal static bool IsJoinedHostKey(string key)
        {
            const string prefix = "HOST#";
            // The length check runs first, so StartsWith and IsHex never index past the end. Hex
            // digits of either case pass.
            return key != null
                && key.Length == prefix.Length + IdentityLength
                && key.StartsWith(prefix, StringComparison.Ordinal)
                && IsHex(key, prefix.Length, IdentityLength);
        }

        // Rewind is deliberately not a wipe trigger. A wipe needs the host's counter to move forward and the
        // local counter to have been adopted before.
        internal static CrewRunDecision Decide(
            bool fromHost,
            string resolvedHostKey,
            string snapshotIdentity,
            int hostRun,
            bool hasLastSeen,
            int lastSeenRun)
        {
            // A snapshot that did not come from the host is never evidence, whatever it contains.
            if (!fromHost)
            {
                return CrewRunDecision.Ignore;
            }

            // Unresolvable lobby is not evidence of a foreign save; the conservative action is also the safe one.
            if (!IsJoinedHostKey(resolvedHostKey))
            {
                return CrewRunDecision.Ignore;
            }

            // The snapshot must carry a bare 32-hex identity that names the same host key the
            // lobby resolved to, compared case-insensitively. A snapshot for another save is
            // therefore ignored.
            if (!IsIdentity(snapshotIdentity)
                || !string.Equals("HOST#" + snapshotIdentity, resolvedHostKey, StringComparison.OrdinalIgnoreCase))
            {
                return CrewRunDecision.Ignore;
            }

            // A negative host run is neither adopted nor treated as a wipe.
            if (hostRun < 0)
            {
                return CrewRunDecision.Ignore;
            }

            // The first sighting of a host key only records its run, so a fresh joiner is never
            // wiped.
            if (!hasLastSeen)
            {
                return CrewRunDecision.Adopt;
            }

            // For example, with last seen 3, a host run of 4 gives Wipe, while 3 or 2 gives Adopt;
            // in the rewind case the lower value is adopted.
            return hostRun > lastSeenRun ? CrewRunDecision.Wipe : CrewRunDecision.Adopt;
        }

        internal static bool IsForAppliedSave(string appliedHostKey, string identity)
        {
            // The result is false for a null key or an empty identity; otherwise the key and
            // identity are compared case-insensitively.
            return appliedHostKey != null
                && !string.IsNullOrEmpty(identity)
                && string.Equals(appliedHostKey, "HOST#" + identity, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Capture the host's slot while it still names our save.
        /// </summary>
        internal static bool TryGetHostResetKey(bool isHostingGame, bool runOriginal, string currentKey, out string key)
        {
            // The key is handed out only while hosting, when runOriginal is true and the current
            // key is a managed slot name; otherwise it stays null.
            key = null;
            if (!isHostingGame || !runOriginal || !SaveIdentityCleanupPolicy.TryGetManagedSlotName(currentKey, out _))
            {
                return false;
            }

            key = currentKey;
            return true;
        }

        internal static int NextRun(int current)
        {
            // Examples: -1 becomes 1, 0 becomes 1, 5 becomes 6, and int.MaxValue stays at
            // int.MaxValue instead of overflowing.
            return current < 0 ? 1 : current == int.MaxValue ? current : current + 1;
        }

        /// <summary>
        /// Read, increment, write as one unit. Only a readable current value advances; a failed read never becomes zero.
        /// </summary>
        internal static bool TryRaiseRun(
            TryReadRunDelegate read,
            Func<string, int, bool> write,
            out int run,
            out string failedStep)
        {
            run = 0;
            // When the read fails, write is never called, so an unknown value is never replaced.
            if (!read(Es3RunKey, out int current))
            {
                failedStep = "read";
                return false;
            }

            int next = NextRun(current);
            // failedStep names the delegate that failed, and run stays 0 on either failure.
            if (!write(Es3RunKey, next))
            {
                failedStep = "write";
                return false;
            }

            failedStep = null;
            run = next;
            return true;
        }

        /// <summary>
        /// This is a named delegate because Func cannot express the out parameter.
        /// </summary>
        internal delegate bool TryReadRunDelegate(string es3Key, out int value);

        private static bool IsIdentity(string value)
        {
            // This checks a bare identity without the HOST# prefix.
            return value != null && value.Length == IdentityLength && IsHex(value, 0, IdentityLength);
        }

        private static bool IsHex(string value, int start, int length)
        {
            // Callers must ensure that start plus length fits inside value; this loop does no
            // bounds check of its own.
            for (int i = start; i < start + length; i++)
            {
                char c = value[i];
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F'))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Single-slot hand-off of a run keyed by save identity.</summary>
    internal sealed class CrewRunStash
    {
        /// <summary>
        /// A null _identity marks the slot as empty.
        /// </summary>
        private string _identity;
        private int _run;

        internal void Stash(string identity, int run)
        {
            // Each stash replaces any earlier one, since there is only one slot.
            _identity = identity;
            _run = run;
        }

        // A different save's identity claims nothing; the slot is cleared and the other identity reported.
        internal bool TryTake(string identity, out int run, out string otherIdentity)
        {
            run = 0;
            otherIdentity = null;
            if (_identity == null)
            {
                return false;
            }

            // On a mismatch the slot is still emptied, so the stale run cannot be taken by a later
            // call.
            if (!string.Equals(_identity, identity, StringComparison.OrdinalIgnoreCase))
            {
                otherIdentity = _identity;
                Clear();
                return false;
            }

            // A successful take also empties the slot, so a stashed run is handed off at most
            // once.
            run = _run;
            Clear();
            return true;
        }

        internal void Clear()
        {
            _identity = null;
            _run = 0;
        }
    }

    /// <summary>Pending notice flag; no time window by design.</summary>
    internal sealed class FiredCrewNotice
    {
        private bool _pending;

        internal bool IsPending => _pending;

        internal void Raise()
        {
            _pending = true;
        }

        /// <summary>
        /// The notice is taken only when it can be shown.
        /// </summary>
        internal bool TryTake(bool canShow)
        {
            // While canShow is false the notice stays pending; each Raise yields at most one
            // successful take.
            if (!_pending || !canShow)
            {
                return false;
            }

            _pending = false;
            return true;
        }

        internal void Clear()
        {
            _pending = false;
        }
    }

    /// <summary>Memoizes the host's run for one save identity until cleared.</summary>
    internal sealed class CrewRunHostCache
    {
        private string _identity;
        private int _run;

        internal bool TryGet(string identity, FiredCrewResetPolicy.TryReadRunDelegate read, out int run)
        {
            // On a cache miss the value is read through the delegate and cached, and only a
            // successful read is cached.
            if (_identity != null && string.Equals(_identity, identity, StringComparison.OrdinalIgnoreCase))
            {
                run = _run;
                return true;
            }

            if (!read(FiredCrewResetPolicy.Es3RunKey, out run))
            {
                // A failed read leaves the cached identity and run untouched.
                run = 0;
                return false;
            }

            Set(identity, run);
            return true;
        }

        internal void Set(string identity, int run)
        {
            // An empty identity is stored as null. TryGet with an empty identity therefore never
            // hits the cache and always reads again.
            _identity = string.IsNullOrEmpty(identity) ? null : identity;
            _run = run;
        }

        internal void Clear()
        {
            _identity = null;
            _run = 0;
        }
    }

    /// <summary>All crew-run hand-off state bundled so lifecycle invalidation resets it as one unit.</summary>
    internal sealed class CrewRunLobby
    {
        internal readonly CrewRunStash Stash = new CrewRunStash();
        internal readonly FiredCrewNotice Notice = new FiredCrewNotice();
        internal readonly CrewRunHostCache HostCache = new CrewRunHostCache();

        /// <summary>
        /// The stash, notice and host cache are cleared together, so no part of one lobby's
        /// hand-off carries over into the next.
        /// </summary>
        internal void Reset()
        {
            Stash.Clear();
            Notice.Clear();
            HostCache.Clear();
        }
    }

    /// <summary>One CRLF/LF text file keyed by host identity; append-or-update and trim to the newest rows.</summary>
    internal static class CrewRunLedger
    {
        /// <summary>
        /// Invalid rows are skipped, and null input gives an empty list. A repeated key replaces
        /// its earlier row and moves to the end, so order runs oldest to newest by last appearance;
        /// keys differing only in case are merged.
        /// </summary>
        internal static List<KeyValuePair<string, int>> ParseLedger(IEnumerable<string> lines)
        {
            List<KeyValuePair<string, int>> rows = new List<KeyValuePair<string, int>>();
            if (lines == null)
            {
                return rows;
            }

            foreach (string raw in lines)
            {
                if (TryParseRow(raw, out string key, out int run))
                {
                    int existing = IndexOf(rows, key);
                    if (existing >= 0)
                    {
                        rows.RemoveAt(existing);
                    }
                    rows.Add(new KeyValuePair<string, int>(key, run));
                }
            }
            return rows;
        }

        /// <summary>Succeeds only with a readable ledger; a missing file is an unwitnessed joiner, never a fire record.</summary>
        internal static bool TryRead(string path, string key, out bool found, out int run)
        {
            found = false;
            run = 0;
            // Unreadable gives false. A readable ledger without the key gives true with found
            // false and run 0.
            if (!TryReadRows(path, out List<KeyValuePair<string, int>> rows))
            {
                return false;
            }
            int index = IndexOf(rows, key);
            if (index < 0)
            {
                return true;
            }
            found = true;
            run = rows[index].Value;
            return true;
        }

        internal static bool TryWriteRun(string path, string key, int run)
        {
            // A blank path, a malformed host key or a negative run is refused before the file is
            // touched.
            if (string.IsNullOrWhiteSpace(path) || !FiredCrewResetPolicy.IsJoinedHostKey(key) || run < 0)
            {
                return false;
            }
            // The write aborts when the read fails, because writing then would replace every
            // existing row with this single one.
            if (!TryReadRows(path, out List<KeyValuePair<string, int>> rows))
            {
                return false;
            }

            int existing = IndexOf(rows, key);
            if (existing >= 0)
            {
                if (rows[existing].Value == run)
                {
                    return true; // idempotent replay, not a regression attempt
                }
                // A changed value is removed and re-added at the end, marking this key as the
                // newest.
                rows.RemoveAt(existing);
            }
            rows.Add(new KeyValuePair<string, int>(key, run));
            if (rows.Count > FiredCrewResetPolicy.LedgerMaxRows)
            {
                // Trimming drops rows from the front, which hold the oldest keys; with 129 rows,
                // the first one goes.
                rows.RemoveRange(0, rows.Count - FiredCrewResetPolicy.LedgerMaxRows);
            }

            string[] output = new string[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                // The "key|run" form with invariant digits is exactly what TryParseRow accepts on
                // the next read.
                output[i] = rows[i].Key + "|" + rows[i].Value.ToString(CultureInfo.InvariantCulture);
            }

            try
            {
                SaveDataFile.WriteAllLinesAtomic(path, output);
                return true;
            }
            catch (Exception)
            {
                // Any exception from the write is reported as false instead of propagating.
                return false;
            }
        }

        private static bool TryReadRows(string path, out List<KeyValuePair<string, int>> rows)
        {
            rows = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            try
            {
                // File.ReadAllLines splits on both CRLF and LF.
                rows = ParseLedger(File.ReadAllLines(path));
                return true;
            }
            catch (FileNotFoundException)
            {
                rows = new List<KeyValuePair<string, int>>(); // genuinely never fired: a true empty, not a failure
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing directory means the same as a missing file: nothing has been recorded
                // yet.
                rows = new List<KeyValuePair<string, int>>();
                return true;
            }
            catch (Exception)
            {
                // Other failures, such as access or IO errors, return false so callers never
                // mistake an unreadable ledger for an empty one.
                return false;
            }
        }

        private static bool TryParseRow(string raw, out string key, out int run)
        {
            key = null;
            run = 0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            // Trimming first tolerates surrounding whitespace and a stray CR.
            string row = raw.Trim();
            int separator = row.IndexOf('|');
            // Exactly one '|' is allowed, and not as the first character; "|3" and "a|b|3" are
            // both rejected.
            if (separator <= 0 || separator != row.LastIndexOf('|'))
            {
                return false;
            }
            string candidate = row.Substring(0, separator);
            if (!FiredCrewResetPolicy.IsJoinedHostKey(candidate)
                || !int.TryParse(row.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out run))
            {
                run = 0;
                return false;
            }
            key = candidate;
            return true;
        }

        private static int IndexOf(List<KeyValuePair<string, int>> rows, string key)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // The search is linear and case-insensitive, and returns the first match.
                if (string.Equals(rows[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>Reloadable client request/response state for the host save exchange.</summary>
    internal sealed class HostSaveHandshakeState
    {
        // Back-off for requests the host has not yet answered.
        internal const float RequestRetrySeconds = 1.5f;
        // Total silence allowed before falling back to the local save.
        internal const float NoReplyGraceSeconds = 12f;
        // Four round trips at the retry cadence is ~6s, so fallback cannot trip on a blip.
        internal const int MinRequestsBeforeFallback = 4;

        /// <summary>
        /// Once this is true, EvaluatePending can no longer return UseLocalSave.
        /// </summary>
        internal bool HostSpeaksProtocol { get; private set; }
        internal float NextRequestAt { get; private set; }
        internal float GraceExpiresAt { get; private set; }
        /// <summary>
        /// This counts requests sent since the last Reset and never decreases otherwise.
        /// </summary>
        internal int RequestAttempts { get; private set; }
        internal bool FallbackLogged { get; private set; }
        internal bool ReverifyRequested { get; private set; }

        internal static bool IsJoinedRemoteClient(
            bool hasNetwork,
            bool isListening,
            bool shutdownInProgress,
            bool isClient,
            bool isServer)
        {
            // A host is both client and server, so it is excluded, as is any peer that is shutting
            // down or not listening.
            return hasNetwork && isListening && !shutdownInProgress && isClient && !isServer;
        }

        internal void Reset()
        {
            HostSpeaksProtocol = false;
            // With NextRequestAt at 0, the first ready EvaluatePending tick sends at once.
            NextRequestAt = 0f;
            GraceExpiresAt = 0f;
            RequestAttempts = 0;
            FallbackLogged = false;
            ReverifyRequested = false;
        }

        internal void ForceNextRequestDue()
        {
            // Due now rather than after a retry interval.
            NextRequestAt = 0f;
        }

        internal void RequestReverify()
        {
            // Also due now.
            NextRequestAt = 0f;
            ReverifyRequested = true;
        }

        internal bool ConsumeReverifyIfReady(bool readyToExchange)
        {
            // When the exchange is not ready, the flag is kept for a later tick.
            if (!ReverifyRequested || !readyToExchange)
            {
                return false;
            }
            ReverifyRequested = false;
            return true;
        }

        internal void MarkHostSpokeProtocol()
        {
            HostSpeaksProtocol = true;
        }

        internal void MarkIdentityApplied()
        {
            HostSpeaksProtocol = true;
            // Clearing FallbackLogged lets a later fallback be signalled again.
            FallbackLogged = false;
            // The applied save now satisfies this client, so a reverify request that was never consumed must not
            // fire against the next lobby.
            ReverifyRequested = false;
        }

        /// <summary>
        /// One tick of the exchange.
        /// </summary>
        internal HostSaveScope EvaluatePending(
            float now,
            bool readyToExchange,
            out bool shouldSendRequest,
            out bool shouldTriggerFallback)
        {
            shouldSendRequest = false;
            shouldTriggerFallback = false;

            // Example: ready from t=10 sends at 10, 11.5, 13 and 14.5, and grace ends at 22. If
            // the host stays silent, the first tick at or after 22 falls back.
            if (readyToExchange && now >= NextRequestAt)
            {
                shouldSendRequest = true;
                ReverifyRequested = false; // a due request is itself a proof attempt; the reverify need is satisfied
                NextRequestAt = now + RequestRetrySeconds;
                RequestAttempts++;

                // Grace starts at the first send and is not pushed out by later requests: the window measures total silence.
                if (GraceExpiresAt <= 0f)
                {
                    GraceExpiresAt = now + NoReplyGraceSeconds;
                }
            }

            // Fallback needs both total silence past the grace time and at least four sends. While
            // the exchange is not ready, no sends are counted, so fallback waits.
            if (!HostSpeaksProtocol && GraceExpiresAt > 0f && RequestAttempts >= MinRequestsBeforeFallback && now >= GraceExpiresAt)
            {
                // shouldTriggerFallback fires once until Reset or MarkIdentityApplied, but
                // UseLocalSave is returned on every qualifying tick.
                if (!FallbackLogged)
                {
                    FallbackLogged = true;
                    shouldTriggerFallback = true;
                }
                return HostSaveScope.UseLocalSave;
            }

            // Pending is also returned once the host has spoken, since this tick then has nothing
            // else to decide.
            return HostSaveScope.Pending;
        }
    }
}
