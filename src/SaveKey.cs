/*
 * Names the save that per-save data belongs to. A host, or a game without a lobby, uses its own
 * save slot (LCSaveFile1...). A client joined to another machine uses "HOST#" plus the identity the
 * host sent, once that identity has been promoted from pending; while it is pending the client has
 * no key, unless the host never answered and the exchange fell back to the local save. A change of
 * key raises SaveIdentityApi.StoresRepointed.
 */
using System;
using Unity.Netcode;

namespace MelvoDex
{
    internal static class SaveKey
    {
        private static string _pendingIdentity;
        private static string _appliedHostKey;
        private static string _current;

        /// <summary>The identity the host sent; it becomes the key on the next TryGetCurrent.</summary>
        internal static void OfferHostIdentity(string identity) => _pendingIdentity = identity;

        internal static string AppliedHostKey => _appliedHostKey;

        internal static bool TryGetCurrent(out string key)
        {
            if (_pendingIdentity != null)
            {
                _appliedHostKey = "HOST#" + _pendingIdentity;
                _pendingIdentity = null;
            }

            key = Resolve();
            if (!string.Equals(key, _current, StringComparison.OrdinalIgnoreCase))
            {
                _current = key;
                SaveIdentityApi.RaiseStoresRepointed();
            }
            return key != null;
        }

        internal static void ClearPendingIdentities()
        {
            _pendingIdentity = null;
            _appliedHostKey = null;
        }

        private static string Resolve()
        {
            if (HostSaveIdentity.IsJoinedRemoteClient(NetworkManager.Singleton) && !HostSaveIdentity.UsingLocalSave) return _appliedHostKey;
            string slot = GameNetworkManager.Instance?.currentSaveFileName;
            return SaveIdentityCleanupPolicy.TryGetManagedSlotName(slot, out string name) ? name : null;
        }
    }
}
