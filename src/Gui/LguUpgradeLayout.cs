/*
 * How the upgrades of the optional upgrades mod are laid out in the menu: on the class trees, in
 * the one Single tree, or apart in a flat catalog; and which menu tabs that leaves.
 */
namespace MelvoDex.Gui
{
    internal enum LguUpgradeLayout { ClassTrees, SingleTree, FlatCatalog }

    internal static class LguCatalogLayout
    {
        /// <summary>The bridged upgrades sit in a flat catalog when the layout says so or the native catalog is hidden.</summary>
        internal static bool UsesFlatCatalog(LguUpgradeLayout layout, bool nativeCatalogHidden) =>
            layout == LguUpgradeLayout.FlatCatalog || nativeCatalogHidden;

        /// <summary>The PERKS trees (the class trees, or the single tree under that layout) hold the native upgrades, so they are there unless those are hidden.</summary>
        internal static bool ClassTreesAvailable(bool nativeCatalogHidden, LguUpgradeLayout layout) =>
            !nativeCatalogHidden;

        internal static bool AugmentsAvailable(int flatCatalogNodes) => flatCatalogNodes > 0;
    }

    public enum SkillTreeLineKind { Stem, Bus, Drop, SameRow, Extra }
}

namespace MelvoDex.Gui
{
    /// <summary>The movement keys in the order of SkillTreeNav.Keys ("WASD"), then any other key.</summary>
    public enum SkillTreeNavKey { W, A, S, D, Other }

    /// <summary>Where a step lands: on a node, on the tab, on the tab row, or where it was.</summary>
    public enum SkillTreeNavStepKind { Node, Tab, TabRow, Stay }
}
