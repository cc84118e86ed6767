/*
 * The upgrades as the running game has them. The catalog pass places the catalog by the active
 * settings (the host's once they arrived) and is rebuilt whenever those settings or the upgrades
 * change. Levels are the current save's (PlayerLevelStore). Purchase checks, in order, the guard's
 * refusals, the last rank, the tree gate and requirements, the quoted price and the balance, then
 * pays and applies the rank. When a save is loaded its stored ids are resolved to catalog ids, Field
 * Mechanic's unique rank is carried over and the ranks 2.0.0 removed are refunded once.
 */
using System;
using System.Collections.Generic;
using MelvoDex.Gui;

namespace MelvoDex.Upgrades
{
    /// <summary>
    /// Caches one catalog pass and the lists built from it: the purchasable nodes, the placed tree
    /// nodes and the tree pages. A null _pass marks the cache stale, and each reader goes through
    /// EnsurePass, which rebuilds everything from the active settings on its next use.
    /// RaiseUpgradesChanged clears the cache before it notifies, so Purchase and
    /// MigrateCurrentSave, which call it after writing levels, leave the next reader a fresh pass.
    /// Levels are not cached; GetLevel reads PlayerLevelStore on every call, so a new rank counts
    /// at once toward locks and prices.
    /// </summary>
    internal static class ZENRIRIXUpgradeManager
    {
        private static UpgradeTreePassResult _pass;
        private static List<ZENRIRIXUpgradeNode> _nodes = new List<ZENRIRIXUpgradeNode>();
        private static List<ZENRIRIXSkillTreeNodeDefinition> _treeNodes = new List<ZENRIRIXSkillTreeNodeDefinition>();
        private static List<ZENRIRIXSkillTreeDefinition> _trees = new List<ZENRIRIXSkillTreeDefinition>();
        /// <summary>
        /// Refilled by each EnsurePass. MigrateCurrentSave resolves stored keys against it, which
        /// is why it runs EnsurePass first.
        /// </summary>
        private static readonly Dictionary<string, ZENRIRIXUpgradeDefinition> Definitions = new Dictionary<string, ZENRIRIXUpgradeDefinition>(StringComparer.OrdinalIgnoreCase);

        internal static event Action UpgradesChanged;

        internal static NativeUpgradePolicy CurrentPolicy => NativeUpgradePolicy.Default;

        /// <summary>
        /// The cache is dropped before the event fires, so a handler that reads the getters gets a
        /// rebuilt pass rather than the old one.
        /// </summary>
        internal static void RaiseUpgradesChanged()
        {
            _pass = null;
            UpgradesChanged?.Invoke();
        }

        /// <summary>
        /// These return the cached list objects themselves. A rebuild assigns new lists rather than
        /// changing the old ones, so a reference kept across a rebuild keeps showing the old pass.
        /// </summary>
        internal static IReadOnlyList<ZENRIRIXUpgradeNode> GetUpgradeNodes() { EnsurePass(); return _nodes; }
        internal static List<ZENRIRIXSkillTreeDefinition> GetSkillTrees() { EnsurePass(); return _trees; }
        internal static IReadOnlyList<ZENRIRIXSkillTreeNodeDefinition> GetSkillTreeNodes() { EnsurePass(); return _treeNodes; }
        internal static List<ZENRIRIXSkillTreeNodeDefinition> GetFlatCatalogNodes() { EnsurePass(); return _treeNodes.FindAll(n => n.FlatCatalog); }
        internal static ZENRIRIXSkillTreeNodeDefinition GetSkillTreeNode(string upgradeId) { EnsurePass(); return _treeNodes.Find(n => string.Equals(n.UpgradeId, upgradeId, StringComparison.OrdinalIgnoreCase)); }

        internal static string GetUpgradeDisplayName(string upgradeId) =>
            UpgradeCatalogTable.TryGet(upgradeId, out UpgradeCatalogTable.Entry entry) ? entry.DisplayName : upgradeId;

        /// <summary>
        /// A null id or an id the save has never bought gives 0, the same as an unowned upgrade.
        /// </summary>
        internal static int GetLevel(string upgradeId) =>
            upgradeId != null && PlayerLevelStore.Get().levels.TryGetValue(upgradeId, out int level) ? level : 0;

        /// <summary>
        /// A node can be locked by its gate, by its requirements, or by both. The gate is checked
        /// against the ranks the node's tree already holds, which are summed through GetLevel.
        /// </summary>
        internal static UpgradeLock GetUpgradeLock(ZENRIRIXSkillTreeNodeDefinition node, int owned) =>
            UpgradeTreeRules.Evaluate(owned, node.GateRequirement, SingleUpgradeTree.GateInvestment(GetSkillTreeNodes(), node, GetLevel),
                node.PrerequisiteUpgradeIds, GetLevel);

        /// <summary>Buys the next rank; quotedPrice, when not -1, must equal the price asked now.</summary>
        internal static ZENRIRIXUpgradePurchaseResult Purchase(string upgradeId, int quotedPrice = -1)
        {
            EnsurePass();
            ZENRIRIXUpgradeNode node = _nodes.Find(n => string.Equals(n.Id, upgradeId, StringComparison.OrdinalIgnoreCase));
            // The lines below dereference node, so they rely on the guard returning a refusal
            // whenever node is null.
            ZENRIRIXUpgradePurchaseResult? refusal = UpgradePurchaseGuard.Refusal(node != null, upgradeId, _ => false,
                () => UpgradeTreeSettingsSource.PurchasesWaitingForHost, () => SaveKey.TryGetCurrent(out _));
            if (refusal != null) return refusal.Value;

            int owned = GetLevel(node.Id);
            // For a three-rank node, Prices has two entries. Owned 0 asks UnlockPrice, owned 1
            // asks Prices[0], owned 2 asks Prices[1], and owned 3 gives -1, which returns
            // MaxLevel.
            int price = node.NextRankPrice(owned);
            if (price < 0) return ZENRIRIXUpgradePurchaseResult.MaxLevel;
            ZENRIRIXSkillTreeNodeDefinition treeNode = GetSkillTreeNode(node.Id);
            // A node that has no placed tree node skips the gate and requirement check entirely.
            if (treeNode != null && GetUpgradeLock(treeNode, owned) != UpgradeLock.None) return ZENRIRIXUpgradePurchaseResult.Locked;
            // The quote is compared before any tokens are spent, so a stale price shown in the
            // menu costs nothing.
            if (quotedPrice != -1 && quotedPrice != price) return ZENRIRIXUpgradePurchaseResult.PriceChanged;
            // Tokens are taken before the rank is written. If TrySpend fails, the save is left
            // untouched.
            if (!CurrencyManager.Instance.TrySpend(price)) return ZENRIRIXUpgradePurchaseResult.NotEnoughTokens;

            PlayerLevelStore.Get().levels[node.Id] = owned + 1;
            PlayerLevelStore.Save();
            Plugin.Log?.LogInfo($"[Upgrades] {node.Name} rank {owned + 1} bought for {price} tokens.");
            RaiseUpgradesChanged();
            return ZENRIRIXUpgradePurchaseResult.Purchased;
        }

        /// <summary>Brings the current save's ranks up to this version: stored names and old ids become catalog ids, and removed ranks are refunded.</summary>
        internal static void MigrateCurrentSave()
        {
            // Without a current save there is nothing to migrate, and no pass is built.
            if (!SaveKey.TryGetCurrent(out _)) return;
            EnsurePass();
            PlayerLevelData data = PlayerLevelStore.Get();
            bool changed = false;
            var stored = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> level in data.levels)
            {
                // When two stored keys resolve to the same id, only the higher level is kept. For
                // example, levels 2 and 1 merge into 2.
                string id = UpgradeIdLookup.Resolve(level.Key, Definitions, _ => null, key => UpgradeCatalogTable.TryGet(key, out _));
                changed |= id != level.Key;
                if (!stored.TryGetValue(id, out int kept) || kept < level.Value) stored[id] = level.Value;
            }
            // This runs before the refund plan because the plan reads the merged levels, including
            // any carried-over rank.
            changed |= RemovedRankRefunds.CarryOverFieldMechanicUniqueRank(stored, data.uniqueLevels);
            foreach (RemovedRankRefunds.Grant grant in RemovedRankRefunds.Plan(stored, data.uniqueLevels))
            {
                // The refund is logged only when the grant is applied. Grants are made even when
                // no level ends up changing.
                if (ProgressionApi.TryApplyGrant(grant.GrantId, grant.Tokens))
                    Plugin.Log?.LogInfo($"[Upgrades] {grant.DisplayName} {grant.Detail} was removed; {grant.Tokens} tokens refunded.");
            }
            var resolved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> level in stored)
            {
                // Levels are capped at the catalog's rank count. A stored 3 for shadow_step, which
                // has one rank, becomes 1. Ids missing from the catalog become 0 and are dropped.
                int ranks = UpgradeCatalogTable.TryGet(level.Key, out UpgradeCatalogTable.Entry entry) ? Math.Min(level.Value, entry.MaxTier) : 0;
                changed |= ranks != level.Value;
                if (ranks > 0) resolved[level.Key] = ranks;
            }
            // The save is written and listeners are notified only when a key or a level actually
            // changed.
            if (!changed) return;
            data.levels = resolved;
            PlayerLevelStore.Save();
            RaiseUpgradesChanged();
        }

        /// <summary>
        /// _pass is assigned last, together with the lists. If a build stops partway, the getters
        /// keep retrying, but Definitions may already have been cleared.
        /// </summary>
        private static void EnsurePass()
        {
            if (_pass != null) return;
            // Only ids with the bridged prefix are treated as bridged rows, and no optional
            // provider is passed as installed.
            var facts = new UpgradeTreePassFacts(CurrentPolicy, OptionalUpgradeProvider.None, false, null,
                id => id.StartsWith(UpgradeCatalogTable.BridgedPrefix, StringComparison.Ordinal), null, null);
            // Settings are captured from the config on each rebuild; Select then returns the
            // host's snapshot instead whenever one is held.
            UpgradeTreePassResult pass = UpgradeTreePass.Run(facts, _ => UpgradeTreeSettingsSource.Select(ZENRIRIXUpgradeCatalog.Capture()));
            var nodes = new List<ZENRIRIXUpgradeNode>();
            var treeNodes = new List<ZENRIRIXSkillTreeNodeDefinition>();
            Definitions.Clear();
            foreach (UpgradeCatalogTable.Entry entry in pass.Rows.Registered)
            {
                UpgradeRowSettings row = UpgradeTreePass.RowFor(entry, pass.Settings);
                // The pass's level count minus one gives the number of later ranks. A row with one
                // level gets an empty array, so MaxUpgrade is 0.
                var prices = new int[Math.Max(0, pass.Rows.LevelsOf(entry.Id) - 1)];
                for (int i = 0; i < prices.Length; i++)
                    prices[i] = i < row.LevelPrices.Length ? row.LevelPrices[i] : SingleUpgradeTree.RankPrice(row.UnlockPrice, i + 1);
                var node = new ZENRIRIXUpgradeNode(entry.Id, entry.DisplayName, row.UnlockPrice, prices);
                nodes.Add(node);
                Definitions[entry.Id] = node;
                // Only rows the resolution placed get a tree node. A placed row that is off the
                // tree pages is marked as flat catalog.
                if (pass.Resolution.TryGet(entry.Id, out ResolvedUpgradeNode placed))
                    treeNodes.Add(new ZENRIRIXSkillTreeNodeDefinition(entry.Id, entry.DisplayName, placed.Tree, placed.Tier, placed.Row,
                        placed.Gate, placed.Requires, !placed.OnTreePage));
            }
            var trees = new List<ZENRIRIXSkillTreeDefinition>();
            // Pages follow the enum order, and a tree with no on-page nodes gets no page.
            foreach (UpgradeTree tree in (UpgradeTree[])Enum.GetValues(typeof(UpgradeTree)))
            {
                List<ZENRIRIXSkillTreeNodeDefinition> onTree = treeNodes.FindAll(n => n.Tree == tree && !n.FlatCatalog);
                if (onTree.Count > 0) trees.Add(new ZENRIRIXSkillTreeDefinition(tree, UpgradeTreeRules.FormatTree(tree), onTree));
            }
            // Resolution notes are logged again on every rebuild.
            foreach (string note in pass.Resolution.Notes) Plugin.Log?.LogInfo(note);
            (_nodes, _treeNodes, _trees, _pass) = (nodes, treeNodes, trees, pass);
        }
    }
}
