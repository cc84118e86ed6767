/*
 * Holds the data the tree rules read and produce: one input per configured row, the node each
 * placed row ends on, requirements that were dropped with their reason, rows that overflow moved
 * to another tree, and the resolution that gathers them all. The resolution formats its notes once
 * from the moves and ignored requirements, and hands out each tree's gate array as a copy.
 */
namespace MelvoDex.Upgrades;

using System;
using System.Collections.Generic;

/// <summary>One configured upgrade row, named by its identity rather than a line number.</summary>
internal readonly struct UpgradeRuleInput
{
    internal UpgradeRuleInput(
        string id,
        string displayName,
        UpgradeTree settingTree,
        bool onTreePage,
        string[] requires,
        int firstRankPrice,
        int rankSupply)
    {
        // A null id becomes empty, a blank display name falls back to the id, and null
        // requirements become an empty array, so later code can read these without null checks.
        Id = id ?? string.Empty;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Id : displayName;
        SettingTree = settingTree;
        OnTreePage = onTreePage;
        Requires = requires ?? Array.Empty<string>();
        FirstRankPrice = firstRankPrice;
        RankSupply = rankSupply;
    }

    internal string Id { get; }
    internal string DisplayName { get; }

    /// <summary>The tree the file names, before any move.</summary>
    internal UpgradeTree SettingTree { get; }

    internal bool OnTreePage { get; }
    internal string[] Requires { get; }
    internal int FirstRankPrice { get; }

    /// <summary>What this row supplies towards the gates; <c>0</c> when it supplies nothing.</summary>
    internal int RankSupply { get; }
}

/// <summary>Where a configured upgrade finished.</summary>
internal sealed class ResolvedUpgradeNode
{
    internal ResolvedUpgradeNode(
        string id,
        UpgradeTree tree,
        bool onTreePage,
        int tier,
        int row,
        int gate,
        string[] requires)
    {
        Id = id;
        Tree = tree;
        OnTreePage = onTreePage;
        Tier = tier;
        Row = row;
        Gate = gate;
        // Null requirements become an empty array here too.
        Requires = requires ?? Array.Empty<string>();
    }

    internal string Id { get; }

    /// <summary>The tree the row sits on after any move.</summary>
    internal UpgradeTree Tree { get; }

    internal bool OnTreePage { get; }
    internal int Tier { get; }
    internal int Row { get; }
    internal int Gate { get; }
    internal string[] Requires { get; }
}

internal readonly struct IgnoredRequirement
{
    internal IgnoredRequirement(
        string rowId,
        UpgradeTree rowTree,
        string requirementId,
        UpgradeTree requirementTree,
        IgnoredRequirementReason reason)
    {
        RowId = rowId;
        RowTree = rowTree;
        RequirementId = requirementId;
        RequirementTree = requirementTree;
        Reason = reason;
    }

    internal string RowId { get; }
    internal UpgradeTree RowTree { get; }
    internal string RequirementId { get; }
    internal UpgradeTree RequirementTree { get; }
    internal IgnoredRequirementReason Reason { get; }
}

/// <summary>One row that left its configured tree and the capacity that moved it.</summary>
internal readonly struct UpgradeOverflowMove
{
    internal UpgradeOverflowMove(
        string upgradeId,
        UpgradeTree fromTree,
        string displayName,
        double need)
    {
        UpgradeId = upgradeId;
        FromTree = fromTree;
        DisplayName = displayName;
        Need = need;
    }

    internal string UpgradeId { get; }
    internal UpgradeTree FromTree { get; }
    internal string DisplayName { get; }
    internal double Need { get; }

    /// <summary>
    /// Builds the log line from the source tree's name, the capacity needed and the display name
    /// each time it is read.
    /// </summary>
    internal string Line =>
        Gui.SkillTreeLayout.FormatOverflowLog(UpgradeTreeRules.FormatTree(FromTree), Need, DisplayName);
}

/// <summary>
/// The resolved placement: the node of every placed row, each tree's gates, the requirements that were
/// ignored, the rows moved by overflow, and the notes made from them.
/// </summary>
internal sealed class UpgradeTreeResolution
{
    /// <summary>
    /// Shared fallback of four zero gates for a tree with no entry; callers only ever receive a
    /// clone of it.
    /// </summary>
    private static readonly int[] NoGates = new int[4];

    private readonly Dictionary<string, ResolvedUpgradeNode> _nodes;
    private readonly int[][] _classGates;

    internal UpgradeTreeResolution(
        Dictionary<string, ResolvedUpgradeNode> nodes,
        int[][] classGates,
        bool hasGeneral,
        IReadOnlyList<IgnoredRequirement> ignored,
        IReadOnlyList<UpgradeOverflowMove> moved)
    {
        _nodes = nodes;
        _classGates = classGates;
        HasGeneral = hasGeneral;
        Ignored = ignored;
        Moved = moved;
        // Notes are formatted once, at construction, from the moves and the ignored requirements.
        Notes = UpgradeTreeRules.FormatNotes(moved, ignored);
    }

    internal bool HasGeneral { get; }
    internal IReadOnlyList<IgnoredRequirement> Ignored { get; }
    internal IReadOnlyList<UpgradeOverflowMove> Moved { get; }
    internal IReadOnlyList<string> Notes { get; }

    internal bool TryGet(string id, out ResolvedUpgradeNode node)
    {
        node = null;
        // A null id returns false without reaching the dictionary, which would throw on a null
        // key.
        return id != null && _nodes.TryGetValue(id, out node);
    }

    internal int[] GatesFor(UpgradeTree tree)
    {
        int index = (int)tree;
        // The tree's enum value indexes the gate table, and an index outside the table gets the
        // zero array. Either way a clone is returned, so callers cannot alter the stored gates.
        return (int[])(index >= 0 && index < _classGates.Length ? _classGates[index] : NoGates).Clone();
    }
}
