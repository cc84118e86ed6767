/*
 * Decides which upgrade tabs appear and which upgrades each tab lists. Each node is reduced to a
 * classified tree and an owned level through caller-supplied delegates. Matches is the single rule
 * tying a tab to a node, and both AvailableTabs and FilterNodes apply it. ResolveActiveTab takes
 * the list AvailableTabs builds plus a remembered tab, and FilterNodes then lists the nodes for
 * the chosen tab.
 */
using System;
using System.Collections.Generic;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui;

internal static class UpgradesCatalogTabs
{
    /// <summary>
    /// Fixed display order of the tabs, with Owned last; AvailableTabs keeps this order.
    /// </summary>
    private static readonly UpgradesSubTab[] OrderedCandidates =
    {
        UpgradesSubTab.Enforcer,
        UpgradesSubTab.Ghost,
        UpgradesSubTab.Technician,
        UpgradesSubTab.Foreman,
        UpgradesSubTab.Owned
    };

    /// <summary>
    /// A tab outside the five named ones shows its enum name upper-cased.
    /// </summary>
    internal static string DisplayName(UpgradesSubTab tab) => tab switch
    {
        UpgradesSubTab.Enforcer => "ENFORCER",
        UpgradesSubTab.Ghost => "GHOST",
        UpgradesSubTab.Technician => "TECHNICIAN",
        UpgradesSubTab.Foreman => "FOREMAN",
        UpgradesSubTab.Owned => "OWNED",
        _ => tab.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// A configured General, Enforcer, Ghost or Technician value wins. Any other configured value,
    /// Foreman included, falls back to the authored home tree, so a node lands under Foreman only
    /// when its home tree is Foreman.
    /// </summary>
    internal static UpgradeTree ClassifyTree(UpgradeTree configuredTree, UpgradeTree authoredHomeTree)
    {
        return configuredTree switch
        {
            UpgradeTree.General => UpgradeTree.General,
            UpgradeTree.Enforcer => UpgradeTree.Enforcer,
            UpgradeTree.Ghost => UpgradeTree.Ghost,
            UpgradeTree.Technician => UpgradeTree.Technician,
            _ => authoredHomeTree
        };
    }

    /// <summary>
    /// A node classified General matches none of the class tabs, so it shows only under Owned, once
    /// its owned level is above zero.
    /// </summary>
    internal static bool Matches(UpgradesSubTab tab, UpgradeTree classifiedTree, int ownedLevel)
    {
        return tab switch
        {
            UpgradesSubTab.Enforcer => classifiedTree == UpgradeTree.Enforcer,
            UpgradesSubTab.Ghost => classifiedTree == UpgradeTree.Ghost,
            UpgradesSubTab.Technician => classifiedTree == UpgradeTree.Technician,
            UpgradesSubTab.Foreman => classifiedTree == UpgradeTree.Foreman,
            UpgradesSubTab.Owned => ownedLevel > 0,
            _ => false
        };
    }

    /// <summary>
    /// The outer loop runs over the candidates, so the result keeps OrderedCandidates order. The
    /// inner break stops at the first matching node, so each tab appears at most once. Null or
    /// empty input gives an empty list.
    /// </summary>
    internal static List<UpgradesSubTab> AvailableTabs<T>(
        IReadOnlyList<T> nodes,
        Func<T, UpgradeTree> classifiedTreeOf,
        Func<T, int> ownedLevelOf)
    {
        var available = new List<UpgradesSubTab>(OrderedCandidates.Length);
        if (nodes == null || nodes.Count == 0 || classifiedTreeOf == null || ownedLevelOf == null)
            return available;

        for (var ci = 0; ci < OrderedCandidates.Length; ci++)
        {
            var candidate = OrderedCandidates[ci];
            for (var ni = 0; ni < nodes.Count; ni++)
            {
                var node = nodes[ni];
                if (!Matches(candidate, classifiedTreeOf(node), ownedLevelOf(node)))
                    continue;
                available.Add(candidate);
                break;
            }
        }
        return available;
    }

    internal static UpgradesSubTab ResolveActiveTab(IReadOnlyList<UpgradesSubTab> availableTabs, UpgradesSubTab rememberedTab)
    {
        // With no tabs, Enforcer is returned even though it is not in the list. Example: with
        // Ghost and Owned available and Enforcer remembered, the result is Ghost.
        if (availableTabs == null || availableTabs.Count == 0)
            return UpgradesSubTab.Enforcer;
        for (var i = 0; i < availableTabs.Count; i++)
        {
            if (availableTabs[i] == rememberedTab)
                return rememberedTab;
        }
        return availableTabs[0];
    }

    internal static List<T> FilterNodes<T>(
        IReadOnlyList<T> nodes,
        UpgradesSubTab activeTab,
        Func<T, UpgradeTree> classifiedTreeOf,
        Func<T, int> ownedLevelOf)
    {
        var filtered = new List<T>(nodes?.Count ?? 0);
        if (nodes == null || nodes.Count == 0 || classifiedTreeOf == null || ownedLevelOf == null)
            return filtered;

        // Matching nodes keep their input order.
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            if (Matches(activeTab, classifiedTreeOf(node), ownedLevelOf(node)))
                filtered.Add(node);
        }
        return filtered;
    }
}
