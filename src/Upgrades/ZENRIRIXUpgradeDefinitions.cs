/*
 * What the menu and other mods see of the upgrades: each upgrade's definition and purchasable node,
 * each placed skill-tree node, and each tree page. They are snapshots built by
 * ZENRIRIXUpgradeManager from the catalog pass; a node's level is read live from the current save.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelvoDex.Upgrades
{
    public class ZENRIRIXUpgradeDefinition
    {
        internal ZENRIRIXUpgradeDefinition(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        /// <summary>The id form of an id or name: trimmed, lower case, with spaces and dashes as underscores.</summary>
        public static string NormalizeId(string idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName)) return string.Empty;
            var id = new StringBuilder(idOrName.Length);
            foreach (char c in idOrName.Trim().ToLowerInvariant())
                id.Append(c == ' ' || c == '-' ? '_' : c);
            return id.ToString();
        }
    }

    /// <summary>One purchasable upgrade: its ranks and their prices.</summary>
    public sealed class ZENRIRIXUpgradeNode : ZENRIRIXUpgradeDefinition
    {
        internal ZENRIRIXUpgradeNode(string id, string name, int unlockPrice, int[] prices) : base(id, name)
        {
            UnlockPrice = unlockPrice;
            Prices = prices;
        }

        public int UnlockPrice { get; }
        /// <summary>The price of each rank after the first.</summary>
        public int[] Prices { get; }
        /// <summary>The ranks after the first; the node has MaxUpgrade + 1 ranks.</summary>
        public int MaxUpgrade => Prices.Length;

        public int GetCurrentLevel() => ZENRIRIXUpgradeManager.GetLevel(Id);

        /// <summary>The price of the next rank, or -1 when every rank is owned.</summary>
        public int NextRankPrice(int owned) =>
            owned <= 0 ? UnlockPrice : owned <= Prices.Length ? Prices[owned - 1] : -1;
    }

    /// <summary>Where one upgrade sits on the skill trees, or in the flat catalog.</summary>
    public sealed class ZENRIRIXSkillTreeNodeDefinition
    {
        internal ZENRIRIXSkillTreeNodeDefinition(string upgradeId, string displayName, UpgradeTree tree, int tier, int row, int gate,
            IReadOnlyList<string> prerequisites, bool flatCatalog)
        {
            UpgradeId = upgradeId;
            DisplayName = displayName;
            Tree = tree;
            Tier = tier;
            Row = row;
            GateRequirement = gate;
            PrerequisiteUpgradeIds = prerequisites;
            FlatCatalog = flatCatalog;
        }

        public string UpgradeId { get; }
        public string DisplayName { get; }
        internal UpgradeTree Tree { get; }
        public int Tier { get; }
        public int Row { get; }
        /// <summary>Ranks the tree must hold before this node's first rank can be bought.</summary>
        public int GateRequirement { get; }
        public IReadOnlyList<string> PrerequisiteUpgradeIds { get; }
        public bool FlatCatalog { get; }
        public string IconKey => UpgradeId;
    }

    public sealed class ZENRIRIXSkillTreeDefinition
    {
        internal ZENRIRIXSkillTreeDefinition(UpgradeTree tree, string displayName, IReadOnlyList<ZENRIRIXSkillTreeNodeDefinition> nodes)
        {
            Tree = tree;
            DisplayName = displayName;
            Nodes = nodes;
        }

        internal UpgradeTree Tree { get; }
        public string DisplayName { get; }
        public IReadOnlyList<ZENRIRIXSkillTreeNodeDefinition> Nodes { get; }
    }
}
