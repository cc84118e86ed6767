/*
 * Keeps per-enemy state so that a kill is credited only after a recent local hit, and at most once
 * for each enemy. RecordLocalHit stores the latest hit time for an enemy key, and TryClaimKill
 * checks that time against the claim time. The two collections are only ever added to.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace MelvoDex
{
    /// <summary>
    /// Single-fire kill derivation for a shared enemy.
    /// Hits are recorded as they are LANDED LOCALLY; a statistics delta then claims a kill only when this client hit the
    /// enemy within the window, and each enemy can be claimed at most once.
    /// </summary>
    internal sealed class EnemyKillLedger
    {
        /// <summary>
        /// Only the newest hit per enemy is kept, because each call overwrites the time.
        /// </summary>
        private readonly Dictionary<ulong, float> _lastLocalHit = new Dictionary<ulong, float>();
        private readonly HashSet<ulong> _killed = new HashSet<ulong>();

        internal void RecordLocalHit(ulong enemyKey, float now)
        {
            _lastLocalHit[enemyKey] = now;
        }

        internal bool TryClaimKill(ulong enemyKey, float now, float windowSeconds)
        {
            // Already counted once. Returning false here keeps a redundant statistics delta from crediting the same
            // enemy twice.
            if (!_killed.Add(enemyKey))
            {
                return false;
            }

            // The key is marked as claimed before the hit test runs, so a failed first claim also
            // blocks later ones. The window is at least one second: with window 0.2, a hit at 10.0
            // and a claim at 10.8 succeeds.
            return _lastLocalHit.TryGetValue(enemyKey, out float hitAt) && now - hitAt <= Math.Max(1f, windowSeconds);
        }
    }
}
