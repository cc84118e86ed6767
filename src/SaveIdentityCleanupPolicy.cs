/*
 * Tells the game's own save slots, the keys a hosted save runs under, from the "HOST#" keys of
 * saves joined on another machine.
 */
using System;

namespace MelvoDex
{
    internal static class SaveIdentityCleanupPolicy
    {
        private const string SlotPrefix = "LCSaveFile";

        /// <summary>A managed slot is the prefix followed by a slot number, such as LCSaveFile1.</summary>
        internal static bool TryGetManagedSlotName(string key, out string slotName)
        {
            slotName = null;
            if (key == null || key.Length <= SlotPrefix.Length
                || !key.StartsWith(SlotPrefix, StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(key.Substring(SlotPrefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _))
                return false;
            slotName = key;
            return true;
        }
    }
}
