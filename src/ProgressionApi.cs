/*
 * The local player's progression tokens on the current save: the balance, a change to it, and a
 * grant that is paid once however often its id arrives.
 */
namespace MelvoDex
{
    internal static class ProgressionApi
    {
        internal static int AvailableTokens => PlayerLevelStore.Get().tokens;

        internal static void AddTokens(int amount)
        {
            if (!SaveKey.TryGetCurrent(out _)) return;
            PlayerLevelStore.Get().tokens += amount;
            PlayerLevelStore.Save();
        }

        /// <summary>Pays a grant once per save; false when it was paid before or there is no save to pay into.</summary>
        internal static bool TryApplyGrant(string grantId, int tokens)
        {
            if (string.IsNullOrEmpty(grantId) || !SaveKey.TryGetCurrent(out _)) return false;
            PlayerLevelData data = PlayerLevelStore.Get();
            if (data.grants.Contains(grantId)) return false;
            data.grants.Add(grantId);
            data.tokens += tokens;
            PlayerLevelStore.Save();
            Plugin.Log?.LogInfo($"[Progression] +{tokens} tokens ({grantId}); balance {data.tokens}.");
            return true;
        }
    }
}
