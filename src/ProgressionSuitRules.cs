/*
 * Pure decision rules for restoring and syncing suits. They work on a plain catalog array and
 * dictionaries rather than live game objects. ResolveAutoRestoreSuitId combines the default pick,
 * a name lookup and the ownership test to choose what to wear when a save loads. IsValidSuitId and
 * the slot helpers screen network input. On null or out-of-range input, each method returns a
 * fallback (false, -1 or the default id) instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex;

internal static class ProgressionSuitRules
{
    internal static bool IsSuitOwned(
        bool                 alreadyUnlocked,
        bool                 hasBeenUnlockedByPlayer,
        IEnumerable<string>? personalOwnedSuits,
        string?              suitName)
    {
        // The game's own unlock flags win outright; the personal list is only checked for suits
        // the game does not already mark as owned.
        if (alreadyUnlocked || hasBeenUnlockedByPlayer) return true;
        if (personalOwnedSuits is null || string.IsNullOrWhiteSpace(suitName)) return false;

        // Both sides are trimmed and compared case-insensitively, so a stored " green " matches
        // "Green".
        string target = suitName!.Trim();
        foreach (string owned in personalOwnedSuits)
            if (!string.IsNullOrWhiteSpace(owned)
                && string.Equals(owned.Trim(), target, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    internal static bool IsValidSuitId(IReadOnlyList<SuitCatalogEntry>? catalog, int suitId)
    {
        // The id is used as a list position, so this only holds when each catalog entry sits at
        // the index equal to its UnlockableId.
        if (catalog is null || suitId < 0 || suitId >= catalog.Count) return false;
        SuitCatalogEntry entry = catalog[suitId];
        return entry.IsSuit && entry.HasMaterial;
    }

    internal static int ResolveDefaultSuitId(IReadOnlyList<SuitCatalogEntry>? catalog)
    {
        if (catalog is null || catalog.Count == 0) return 0;

        // Example: entries [non-suit, purchasable suit id 1, unlocked suit id 2] return 2, because
        // an already-unlocked suit anywhere beats the first purchasable one. With no unlocked suit
        // the result is 1, and with no usable suit it is 0.
        int firstPurchasable = -1;
        for (int i = 0; i < catalog.Count; i++)
        {
            SuitCatalogEntry entry = catalog[i];
            if (!entry.IsSuit || !entry.HasMaterial) continue;
            if (entry.AlreadyUnlocked) return entry.UnlockableId;
            if (firstPurchasable < 0) firstPurchasable = entry.UnlockableId;
        }

        return firstPurchasable >= 0 ? firstPurchasable : 0;
    }

    internal static int ResolveAutoRestoreSuitId(
        IReadOnlyList<SuitCatalogEntry>? catalog,
        IEnumerable<string>?             personalOwnedSuits,
        string?                          savedEquippedSuitName,
        int                              currentSuitId)
    {
        int defaultId = ResolveDefaultSuitId(catalog);
        if (catalog is null || catalog.Count == 0) return defaultId;

        // A saved name takes priority over the current suit: if it names a missing or unowned
        // suit, the result is the default, not currentSuitId.
        if (!string.IsNullOrWhiteSpace(savedEquippedSuitName))
        {
            string target = savedEquippedSuitName!.Trim();
            for (int i = 0; i < catalog.Count; i++)
            {
                SuitCatalogEntry entry = catalog[i];
                if (!entry.IsSuit || !entry.HasMaterial) continue;
                if (!string.Equals(entry.Name, target, StringComparison.OrdinalIgnoreCase)) continue;

                return IsSuitOwned(entry.AlreadyUnlocked, entry.HasBeenUnlockedByPlayer, personalOwnedSuits, entry.Name)
                    ? entry.UnlockableId
                    : defaultId;
            }

            return defaultId;
        }

        // Only when no name is saved does the current suit survive, and then only while it is
        // still owned.
        if (IsValidSuitId(catalog, currentSuitId))
        {
            SuitCatalogEntry current = catalog[currentSuitId];
            if (IsSuitOwned(current.AlreadyUnlocked, current.HasBeenUnlockedByPlayer, personalOwnedSuits, current.Name))
                return currentSuitId;
        }

        return defaultId;
    }

    internal static bool TryMapSenderToPlayerSlot(
        IReadOnlyDictionary<ulong, int>? clientPlayerList,
        int                              playerScriptCount,
        ulong                            senderClientId,
        out int                          playerSlot)
    {
        playerSlot = -1;
        if (clientPlayerList is null
            || playerScriptCount <= 0
            || !clientPlayerList.TryGetValue(senderClientId, out int slot)
            || slot < 0
            || slot >= playerScriptCount)
            return false;

        playerSlot = slot;
        return true;
    }

    internal static bool IsOccupiedSlot(
        IReadOnlyDictionary<ulong, int>? clientPlayerList,
        int                              playerSlot)
    {
        // This is a linear scan over the values, because the dictionary is keyed by client id, not
        // by slot.
        if (clientPlayerList is null || playerSlot < 0) return false;
        foreach (KeyValuePair<ulong, int> pair in clientPlayerList)
            if (pair.Value == playerSlot) return true;
        return false;
    }
}
