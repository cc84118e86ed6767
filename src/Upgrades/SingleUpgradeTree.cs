/*
 * Fixes where each node of the Single tree sits by tier, row and column, and which node it hangs
 * off. It then derives per-rank costs and the investment that gates count. The All table is
 * indexed once into ById by case-insensitive id, and TryGet reads that index. Settings turns one
 * Entry plus a rank count into UpgradeRowSettings. GateInvestment has InvestmentBelowTier sum the
 * tiers below a Single node, or the node's whole tree when it is in any other tree.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Upgrades;

/// <summary>
/// The Single pool as 2.0.0 places it. Columns are fixed rather than spilled evenly.
/// </summary>
internal static class SingleUpgradeTree
{
    /// <summary>
    /// One placed node; <see cref="Requires"/> names the node it hangs off, or is null.
    /// </summary>
    internal readonly struct Entry
    {
        internal Entry(string id, int tier, int row, int column, string requires = null)
        {
            Id = id;
            Tier = tier;
            Row = row;
            Column = column;
            Requires = requires;
        }

        internal string Id { get; }
        internal int Tier { get; }
        internal int Row { get; }
        internal int Column { get; }
        internal string Requires { get; }
    }

    /// <summary>
    /// Rows run from tier 4 at row 0 down to tier 1 at rows 4 and 5, in columns 0 to 6. Each
    /// Requires names another id in this table whose tier is lower than that of the node requiring
    /// it.
    /// </summary>
    internal static readonly Entry[] All =
    {
        // Row 0: tier 4.
        new("shadow_step",          tier: 4, row: 0, column: 0, requires: "lone_wolf"),
        new("courier_drone",        tier: 4, row: 0, column: 3, requires: "field_operations"),
        new("adrenaline_rush",      tier: 4, row: 0, column: 4, requires: "lethal_hands_training"),
        new("inspire",              tier: 4, row: 0, column: 5, requires: "ping"),

        // Row 1: tier 3.
        new("lone_wolf",            tier: 3, row: 1, column: 0, requires: "sixth_sense"),
        new("panic_slide",          tier: 3, row: 1, column: 1, requires: "light_feet"),
        new("deathbound",           tier: 3, row: 1, column: 2, requires: "turret_hacker"),
        new("field_operations",     tier: 3, row: 1, column: 3),
        new("veteran",              tier: 3, row: 1, column: 6, requires: "command_net"),

        // Row 2: tier 2.
        new("lgu_mechanical_arms",  tier: 2, row: 2, column: 0),
        new("lgu_running_shoes",    tier: 2, row: 2, column: 3),
        new("lethal_hands_training", tier: 2, row: 2, column: 4),
        new("ping",                 tier: 2, row: 2, column: 5, requires: "buddy_system"),
        new("command_net",          tier: 2, row: 2, column: 6, requires: "buddy_system"),

        // Row 3: tier 2.
        new("worklight_beacon",     tier: 2, row: 3, column: 0),
        new("lgu_protein_powder",   tier: 2, row: 3, column: 3, requires: "lgu_back_muscles"),
        new("extra_inventory_slot", tier: 2, row: 3, column: 4, requires: "pallbearer"),
        new("lgu_stimpack",         tier: 2, row: 3, column: 5),
        new("lgu_effective_bandaids", tier: 2, row: 3, column: 6),

        // Row 4: tier 1.
        new("sixth_sense",          tier: 1, row: 4, column: 0),
        new("light_feet",           tier: 1, row: 4, column: 1),
        new("turret_hacker",        tier: 1, row: 4, column: 2),
        new("lgu_back_muscles",     tier: 1, row: 4, column: 3),
        new("pallbearer",           tier: 1, row: 4, column: 4),
        new("chameleon",            tier: 1, row: 4, column: 5),
        new("buddy_system",         tier: 1, row: 4, column: 6),

        // Row 5: tier 1.
        new("lgu_strong_legs",      tier: 1, row: 5, column: 0),
        new("lgu_reinforced_boots", tier: 1, row: 5, column: 1),
        new("lgu_bigger_lungs",     tier: 1, row: 5, column: 2),
        new("lgu_better_scanner",   tier: 1, row: 5, column: 3),
        new("lgu_medical_nanobots", tier: 1, row: 5, column: 4),
        new("scavenger",            tier: 1, row: 5, column: 5),
        new("lgu_lithium_batteries", tier: 1, row: 5, column: 6),
    };

    private static Dictionary<string, Entry> Index()
    {
        // Ids match case-insensitively, so Add throws for entries differing only in case as well
        // as for exact duplicates, and the type then fails to initialize.
        var index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry entry in All)
        {
            index.Add(entry.Id, entry);
        }
        return index;
    }

    /// <summary>
    /// This field must stay declared after All, because static initializers run in textual order
    /// and Index would otherwise read a null array.
    /// </summary>
    private static readonly Dictionary<string, Entry> ById = Index();

    /// <summary>
    /// A null id throws from the dictionary lookup rather than returning false.
    /// </summary>
    internal static bool TryGet(string id, out Entry entry) => ById.TryGetValue(id, out entry);

    /// <summary>
    /// One rank: the tree's own tier, then one more token per rank already owned.
    /// </summary>
    internal static int RankPrice(int tier, int ownedRanks) => tier + ownedRanks;

    /// <summary>A node's row settings: the Single tree, its requirement, its tier and each further rank's cost.</summary>
    internal static UpgradeRowSettings Settings(Entry entry, int ranks)
    {
        // The array holds costs from the second rank on, each RankPrice(tier, i + 1); a rank count
        // of 1 or less gives an empty array. For example, tier 2 with 4 ranks gives costs 3, 4 and
        // 5.
        var costs = new int[Math.Max(0, ranks - 1)];
        for (int i = 0; i < costs.Length; i++)
        {
            costs[i] = RankPrice(entry.Tier, i + 1);
        }

        return new UpgradeRowSettings(
            UpgradeTree.Single,
            entry.Requires == null ? Array.Empty<string>() : new[] { entry.Requires },
            entry.Tier,
            costs);
    }

    /// <summary>
    /// Ranks invested in a tree's nodes below a tier; flat-catalog nodes do not count.
    /// </summary>
    internal static int InvestmentBelowTier(
        IEnumerable<ZENRIRIXSkillTreeNodeDefinition> nodes,
        UpgradeTree tree,
        int tier,
        Func<string, int> level)
    {
        int invested = 0;
        foreach (ZENRIRIXSkillTreeNodeDefinition node in nodes)
        {
            // Null entries, flat-catalog nodes, nodes of other trees and nodes at or above the
            // tier are skipped, and negative levels add nothing. With tier 3, levels 2 on a tier-1
            // node and 1 on a tier-2 node sum to 3, and a tier-3 node's ranks are left out.
            if (node != null && !node.FlatCatalog && node.Tree == tree && node.Tier < tier)
            {
                invested += Math.Max(0, level(node.UpgradeId));
            }
        }
        return invested;
    }

    /// <summary>What a node's own gate counts: lower tiers in Single, the whole tree elsewhere.</summary>
    internal static int GateInvestment(
        IEnumerable<ZENRIRIXSkillTreeNodeDefinition> nodes,
        ZENRIRIXSkillTreeNodeDefinition node,
        Func<string, int> level) =>
        InvestmentBelowTier(nodes, node.Tree, node.Tree == UpgradeTree.Single ? node.Tier : int.MaxValue, level);
}
