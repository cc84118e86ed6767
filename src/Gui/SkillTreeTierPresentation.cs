/*
 * Supplies the tiered tree's display rules: clamping tiers to four bands, choosing which tab the
 * panel browses, and building the uppercase line shown under a locked node. Every method is static
 * and keeps no state.
 */
using System;
using System.Collections.Generic;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui;

/// <summary>
/// Tier bands, the active browse tab and the lock texts of the tiered tree.
/// </summary>
internal static class SkillTreeTierPresentation
{
    internal const int NoTier = -1;

    /// <summary>
    /// Maps any stamped tier (or none, -1) onto the four bands 1-4.
    /// </summary>
    internal static int BandTier(int tier)
    {
        // -1 maps to band 1 and tier 7 to band 4.
        return Math.Max(1, Math.Min(4, tier));
    }

    /// <summary>
    /// Which of the tree's browse tabs the panel shows. A selected node on a shown tab
    /// pins that tab; otherwise the remembered tab stays while it is shown. With
    /// <c>keepRemembered</c> the remembered tab wins over the selection as long as it
    /// still has nodes; failing all of that, the selection's tab or the first tab.
    /// </summary>
    internal static UpgradeTree ActiveTab(
        IReadOnlyList<UpgradeTree> tabs,
        UpgradeTree remembered,
        UpgradeTree? selectedNodeTree,
        bool keepRemembered = false,
        Func<UpgradeTree, bool> hasNodes = null)
    {
        // A selection on a tree with no tab here counts as no selection.
        bool selectionVisible = selectedNodeTree.HasValue && Contains(tabs, selectedNodeTree.Value);
        if (!keepRemembered && selectionVisible)
        {
            return selectedNodeTree.Value;
        }
        // A null hasNodes treats the remembered tab as populated. With keepRemembered, a shown
        // remembered tab whose hasNodes is false falls through to a visible selection's tab.
        if (Contains(tabs, remembered) && (!keepRemembered || hasNodes == null || hasNodes(remembered)))
        {
            return remembered;
        }
        // tabs must be non-empty whenever no earlier case applies, since this fallback reads
        // tabs[0].
        return selectionVisible ? selectedNodeTree.Value : tabs[0];
    }

    /// <summary>
    /// True when there is a selection and it lies on another tree than the focused one.
    /// </summary>
    internal static bool PinsSelectionTab(UpgradeTree? selectionTree, UpgradeTree focusedTree)
    {
        return selectionTree.HasValue && selectionTree.Value != focusedTree;
    }

    private static bool Contains(IReadOnlyList<UpgradeTree> tabs, UpgradeTree tree)
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            if (tabs[i] == tree)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The readout's line under a locked node: Gate before Requires.</summary>
    internal static string LockText(UpgradeLock locks, string className, int ranksNeeded, IReadOnlyList<string> missingRequirementNames)
    {
        // The flags are tested in order, so when both Gate and Requires are set only the gate text
        // comes back. With neither set the result is null.
        if ((locks & UpgradeLock.Gate) != 0)
        {
            return GateLockText(className, ranksNeeded);
        }
        if ((locks & UpgradeLock.Requires) != 0)
        {
            return RequiresLockText(missingRequirementNames);
        }
        return null;
    }

    /// <summary>REQUIRES names read UPPERCASE, joined with ' + '; null when there is nothing missing.</summary>
    internal static string RequiresLockText(IReadOnlyList<string> missingRequirementNames)
    {
        if (missingRequirementNames == null || missingRequirementNames.Count == 0)
        {
            return null;
        }
        string[] names = new string[missingRequirementNames.Count];
        for (int i = 0; i < names.Length; i++)
        {
            // A null name becomes an empty string rather than failing. Names "a" and "b" give
            // "REQUIRES A + B".
            names[i] = (missingRequirementNames[i] ?? string.Empty).ToUpperInvariant();
        }
        return "REQUIRES " + string.Join(" + ", names);
    }

    /// <summary>
    /// "NEEDS n MORE CLASS RANK(S)" for a rank gate; at least one rank is named.
    /// </summary>
    internal static string GateLockText(string className, int ranksNeeded)
    {
        // Zero or negative counts read as one. ("scout", 3) gives "NEEDS 3 MORE SCOUT RANKS", and
        // ("scout", 0) gives "NEEDS 1 MORE SCOUT RANK".
        int needed = Math.Max(1, ranksNeeded);
        string name = (className ?? string.Empty).ToUpperInvariant();
        string rank = needed == 1 ? " RANK" : " RANKS";
        return "NEEDS " + needed + " MORE " + name + rank;
    }
}
