/*
 * Server-side checks on the client-to-player-slot map. They confirm that a sender's claimed slot
 * is the one its client id maps to, and that a given slot is held by some client at all.
 */
using System.Collections.Generic;

namespace MelvoDex
{
    /// <summary>
    /// Server-side validation helpers for rank orbit-HUD envelopes.
    /// </summary>
    internal static class ProgressionRankSlotRules
    {
        internal static bool TryResolveSenderSlot(
            IReadOnlyDictionary<ulong, int> clientPlayerList,
            ulong senderClientId,
            ulong payloadSlot,
            out ulong authoritativeSlot)
        {
            // Zero is only a placeholder, and slot 0 is also a real slot, so callers must rely on
            // the return value.
            authoritativeSlot = 0UL;
            if (clientPlayerList == null ||
                !clientPlayerList.TryGetValue(senderClientId, out int mappedSlot) ||
                mappedSlot < 0)
            {
                return false;
            }

            authoritativeSlot = (ulong)mappedSlot;
            // A mismatch still outputs the mapped slot. Example: a sender mapped to 2 that claims
            // 3 gets false with authoritativeSlot 2.
            return payloadSlot == authoritativeSlot;
        }

        /// <summary>
        /// False during spawn-order races where rank state exists before
        /// StartOfRound assigns this client's player index.
        /// </summary>
        internal static bool IsOccupiedPlayerSlot(
            IReadOnlyDictionary<ulong, int> clientPlayerList,
            ulong playerSlot)
        {
            // Slots above int.MaxValue cannot equal any int map value, and without this guard the
            // cast below would wrap.
            if (clientPlayerList == null || playerSlot > int.MaxValue)
            {
                return false;
            }

            int targetSlot = (int)playerSlot;
            // A linear scan over values, since the map is keyed by client id rather than slot.
            foreach (KeyValuePair<ulong, int> mapping in clientPlayerList)
            {
                if (mapping.Value == targetSlot)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
