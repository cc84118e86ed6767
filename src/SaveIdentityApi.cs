/*
 * Tells the per-save stores that the current save key now names another save, so that anything
 * kept for the previous save (a pending request, a restored preference) is dropped.
 */
using System;

namespace MelvoDex
{
    internal static class SaveIdentityApi
    {
        internal static event Action StoresRepointed;

        internal static void RaiseStoresRepointed() => StoresRepointed?.Invoke();
    }
}
