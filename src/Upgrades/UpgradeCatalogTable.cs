/*
 * The fixed upgrade catalog: every upgrade the trees can place, in the order of the Single pool's
 * table, with its shipped tree, requirement, unlock price, later rank prices and rank count. The
 * "lgu_" rows are the optional upgrades mod's, bridged in only when that mod is installed; the
 * others are this plug-in's own. Ranks follow the tier-plus-owned-ranks price rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelvoDex.Upgrades
{
    /// <summary>The optional mods that bring upgrades of their own.</summary>
    [Flags]
    internal enum OptionalUpgradeProvider { None = 0, LateGameUpgrades = 1 }

    /// <summary>The level count a bridge reports for one of its upgrades.</summary>
    internal delegate bool UpgradeTreePassLevels(string upgradeId, out int levels);

    internal static class UpgradeCatalogTable
    {
        internal const string BridgedPrefix = "lgu_";

        internal sealed class Entry
        {
            internal Entry(string id, string displayName, UpgradeTree defaultTree, string[] defaultRequires, int tier, int maxTier,
                OptionalUpgradeProvider provider)
            {
                Id = id;
                DisplayName = displayName;
                DefaultTree = defaultTree;
                DefaultRequires = defaultRequires;
                DefaultCost = tier;
                MaxTier = maxTier;
                Provider = provider;
                TierPrices = new int[Math.Max(0, maxTier - 1)];
                for (int i = 0; i < TierPrices.Length; i++) TierPrices[i] = SingleUpgradeTree.RankPrice(tier, i + 1);
            }

            internal string Id { get; }
            internal string DisplayName { get; }
            internal UpgradeTree DefaultTree { get; }
            internal string[] DefaultRequires { get; }
            internal int DefaultCost { get; }
            /// <summary>The price of each rank after the first.</summary>
            internal int[] TierPrices { get; }
            /// <summary>The number of ranks.</summary>
            internal int MaxTier { get; }
            internal OptionalUpgradeProvider Provider { get; }

            internal bool IsAvailable(OptionalUpgradeProvider installed) => (installed & Provider) == Provider;
        }

        /// <summary>Shipped trees of this plug-in's own upgrades; the bridged ones start in General.</summary>
        private static readonly Dictionary<string, UpgradeTree> ShippedTrees = new Dictionary<string, UpgradeTree>(StringComparer.OrdinalIgnoreCase)
        {
            { "lethal_hands_training", UpgradeTree.Enforcer }, { "adrenaline_rush", UpgradeTree.Enforcer }, { "deathbound", UpgradeTree.Enforcer },
            { "pallbearer", UpgradeTree.Enforcer }, { "extra_inventory_slot", UpgradeTree.Enforcer },
            { "sixth_sense", UpgradeTree.Ghost }, { "lone_wolf", UpgradeTree.Ghost }, { "shadow_step", UpgradeTree.Ghost },
            { "light_feet", UpgradeTree.Ghost }, { "panic_slide", UpgradeTree.Ghost }, { "chameleon", UpgradeTree.Ghost },
            { "turret_hacker", UpgradeTree.Technician }, { "field_operations", UpgradeTree.Technician }, { "courier_drone", UpgradeTree.Technician },
            { "worklight_beacon", UpgradeTree.Technician }, { "scavenger", UpgradeTree.Technician },
            { "buddy_system", UpgradeTree.Foreman }, { "ping", UpgradeTree.Foreman }, { "command_net", UpgradeTree.Foreman },
            { "inspire", UpgradeTree.Foreman }, { "veteran", UpgradeTree.Foreman },
        };

        /// <summary>Rank counts that differ from three, as left by the ranks 2.0.0 removed.</summary>
        private static readonly Dictionary<string, int> RankCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "shadow_step", 1 }, { "ping", 2 }, { "turret_hacker", 2 },
        };

        private static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "turret_hacker", "Field Mechanic" },
        };

        internal static readonly IReadOnlyList<Entry> All = Build();

        private static readonly Dictionary<string, Entry> ById = Index();

        internal static bool TryGet(string id, out Entry entry)
        {
            entry = null;
            return id != null && ById.TryGetValue(id, out entry);
        }

        /// <summary>What a row supplies towards its tree's gates: its ranks while it sits on the trees.</summary>
        internal static int GateSupply(Entry entry, NativeFamilyMode mode, bool fieldMechanicProviders, bool onTrees, int levels) =>
            onTrees && mode != NativeFamilyMode.Hidden ? Math.Max(0, levels) : 0;

        private static List<Entry> Build()
        {
            var entries = new List<Entry>(SingleUpgradeTree.All.Length);
            foreach (SingleUpgradeTree.Entry placed in SingleUpgradeTree.All)
            {
                bool bridged = placed.Id.StartsWith(BridgedPrefix, StringComparison.Ordinal);
                UpgradeTree tree = ShippedTrees.TryGetValue(placed.Id, out UpgradeTree t) ? t : UpgradeTree.General;
                // A shipped requirement is kept only where both rows start on the same class tree.
                string[] requires = placed.Requires != null && ShippedTrees.TryGetValue(placed.Requires, out UpgradeTree other) && other == tree
                    ? new[] { placed.Requires } : Array.Empty<string>();
                entries.Add(new Entry(placed.Id, DisplayNames.TryGetValue(placed.Id, out string name) ? name : TitleCase(placed.Id, bridged),
                    tree, requires, placed.Tier, RankCounts.TryGetValue(placed.Id, out int ranks) ? ranks : 3,
                    bridged ? OptionalUpgradeProvider.LateGameUpgrades : OptionalUpgradeProvider.None));
            }
            return entries;
        }

        private static Dictionary<string, Entry> Index()
        {
            var index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry entry in All) index.Add(entry.Id, entry);
            return index;
        }

        private static string TitleCase(string id, bool bridged) =>
            CultureInfo.InvariantCulture.TextInfo.ToTitleCase((bridged ? id.Substring(BridgedPrefix.Length) : id).Replace('_', ' '));
    }
}
