/*
 * One reading of the local player's cosmetics: which are owned and which are worn, and a signature
 * that changes whenever either set does, so the menu redraws only on a real change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoDex
{
    internal sealed class CosmeticStateSnapshot
    {
        private readonly HashSet<string> _owned;
        private readonly HashSet<string> _equipped;

        internal CosmeticStateSnapshot(IEnumerable<string> owned, IEnumerable<string> equipped)
        {
            _owned = new HashSet<string>(owned ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _equipped = new HashSet<string>(equipped ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            Signature = string.Join(",", _owned.OrderBy(id => id, StringComparer.OrdinalIgnoreCase)) + "|"
                + string.Join(",", _equipped.OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
        }

        internal string Signature { get; }

        internal bool IsOwned(string cosmeticId) => cosmeticId != null && _owned.Contains(cosmeticId);

        internal bool IsEquipped(string cosmeticId) => cosmeticId != null && _equipped.Contains(cosmeticId);
    }
}
