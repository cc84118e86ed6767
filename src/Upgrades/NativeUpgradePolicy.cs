/*
 * How this plug-in's own upgrade families are offered beside the optional upgrades mod: each
 * family's mode and whether the native catalog is hidden. The families that once had a unique
 * variant lost it in 2.0.0 (RemovedRankRefunds), so no family carries one and every family is shown.
 */
namespace MelvoDex.Upgrades
{
    internal sealed class NativeUpgradePolicy
    {
        internal static readonly NativeUpgradePolicy Default = new NativeUpgradePolicy(false);

        internal NativeUpgradePolicy(bool nativeCatalogHidden) => NativeCatalogHidden = nativeCatalogHidden;

        internal bool NativeCatalogHidden { get; }

        internal NativeFamilyMode ModeOf(string upgradeId) => NativeFamilyMode.Shown;
    }

    internal sealed class NativeUpgradeVariant
    {
        internal NativeUpgradeVariant(int rankCount) => RankCount = rankCount;
        internal int RankCount { get; }
    }

    internal sealed class NativeUpgradeFamily
    {
        internal NativeUpgradeFamily(NativeUpgradeVariant uniqueVariant) => UniqueVariant = uniqueVariant;
        internal NativeUpgradeVariant UniqueVariant { get; }
    }

    internal static class NativeUpgradeFamilies
    {
        internal static bool TryGet(string upgradeId, out NativeUpgradeFamily family)
        {
            family = null;
            return false;
        }
    }
}
