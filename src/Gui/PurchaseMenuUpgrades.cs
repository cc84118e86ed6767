/*
 * The purchase menu's two upgrade views. PERKS (showUpgrades) shows one class tree at a time under
 * a tab per tree: its nodes laid out by tier (TierBarrierLayout), the lines between them lit where
 * the requirement is owned, the barrier across the first locked tier, and key moves along the tree
 * (SkillTreeNav). UPGRADES (showAugments) shows the flat catalog as a grid of tiles under its
 * sub-tabs. Both draw the selected node in the inspector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        private static void ReturnUpgradeViews()
        {
            _treeTabPool.ReturnUnder(_shell.TreeTabs);
            _treeNodeLargePool.ReturnUnder(_shell.TreeArea);
            _treeNodeLargePool.ReturnUnder(_shell.UpgradesContent);
            _treeNodeSmallPool.ReturnUnder(_shell.TreeArea);
            _dimLines.Show(0, t => new TreeLineView(t, null));
            _litLines.Show(0, t => new TreeLineView(t, null));
            if (_barrier != null) UnityEngine.Object.Destroy(_barrier.Root.gameObject);
            _barrier = null;
        }

        private static void BeginUpgradeView(bool augments, string name, Action redraw)
        {
            _augmentsActive = augments;
            location = name;
            _activeView = redraw;
            ShowView(_listView);
            ClearFocusTargets();
            ReturnUpgradeViews();
            _shell.TreeArea.gameObject.SetActive(!augments);
            _shell.UpgradesPage.gameObject.SetActive(augments);
            UpdateNavTabs(_listView);
        }

        private static void EndUpgradeView(List<string> shownIds, PlayerMenuFooterPage page)
        {
            ZENRIRIXSkillTreeNodeDefinition selected = _selectedSkillTreeNodeId != null && shownIds.Contains(_selectedSkillTreeNodeId)
                ? ZENRIRIXUpgradeManager.GetSkillTreeNode(_selectedSkillTreeNodeId) : null;
            if (selected != null)
                RenderSkillTreeSelection(selected, ZENRIRIXUpgradeManager.GetUpgradeNodes().FirstOrDefault(u => u.Id == selected.UpgradeId));
            else
                RenderInspectorPlaceholder(page == PlayerMenuFooterPage.Perks ? "PERKS" : "UPGRADES", "Select an upgrade to inspect it.");
            if (shownIds.Count > 0) RetargetVanishedFocus(shownIds[0]);
            CommitFocusTargets();
            SetFooterPage(page, null);
        }

        private static Dictionary<string, ZENRIRIXUpgradeNode> UpgradesById() =>
            ZENRIRIXUpgradeManager.GetUpgradeNodes().ToDictionary(u => u.Id, StringComparer.OrdinalIgnoreCase);

        private static void showUpgrades(bool shared, bool resetScroll)
        {
            if (_shell == null) return;
            BeginUpgradeView(false, "showUpgrades", () => showUpgrades(false, false));
            List<ZENRIRIXSkillTreeDefinition> trees = ZENRIRIXUpgradeManager.GetSkillTrees().Where(t => t.Nodes.Any(n => !n.FlatCatalog)).ToList();
            var shownIds = new List<string>();
            if (trees.Count == 0)
            {
                EndUpgradeView(shownIds, PlayerMenuFooterPage.Perks);
                return;
            }
            if (!trees.Exists(t => t.Tree == _activeSkillTreeClass)) _activeSkillTreeClass = trees[0].Tree;
            ZENRIRIXSkillTreeNodeDefinition focused = RedrawFocusedNode(trees);
            if (focused != null) _activeSkillTreeClass = focused.Tree;

            for (int i = 0; i < trees.Count; i++)
            {
                UpgradeTree captured = trees[i].Tree;
                bool active = captured == _activeSkillTreeClass;
                TreeTabView tab = BindSegmentTab(_shell.TreeTabs, "TreeTab_" + captured, SkillTreeDisplayName(captured).ToUpperInvariant(), active, () =>
                {
                    MenuAudio.PlayClick();
                    _activeSkillTreeClass = captured;
                    _selectedSkillTreeNodeId = null;
                    currentSelection = null;
                    showUpgrades(false, true);
                });
                string key = ClassFocusPrefix + captured;
                if (active) _activeClassFocusKey = key;
                RegisterFocusTarget(key, tab.Rect, tab.RootButton, -1, i);
            }

            ZENRIRIXSkillTreeDefinition tree = trees.Find(t => t.Tree == _activeSkillTreeClass);
            List<ZENRIRIXSkillTreeNodeDefinition> nodes = tree.Nodes.Where(n => !n.FlatCatalog).ToList();
            var inputs = new List<SkillTreeLayoutNode>(nodes.Count);
            for (int i = 0; i < nodes.Count; i++)
                inputs.Add(new SkillTreeLayoutNode(nodes[i].UpgradeId, nodes[i].DisplayName, i, nodes[i].Tier, nodes[i].Row, nodes[i].PrerequisiteUpgradeIds));
            IReadOnlyList<ZENRIRIXSkillTreeNodeDefinition> allNodes = ZENRIRIXUpgradeManager.GetSkillTreeNodes();
            bool single = tree.Tree == UpgradeTree.Single;
            int Gate(int tier) => nodes.Where(n => n.Tier == tier).Select(n => n.GateRequirement).DefaultIfEmpty(0).Max();
            int Have(int tier) => SingleUpgradeTree.InvestmentBelowTier(allNodes, tree.Tree, single ? tier : int.MaxValue, ZENRIRIXUpgradeManager.GetLevel);
            _barrierLayout = new TierBarrierLayout(inputs, single, 1.0, Have, Gate);
            _treeNav = new SkillTreeNav(_barrierLayout.Layout.NavPoints);
            _treeKeyRule = TreeKeyRule.Cone;

            Dictionary<string, ZENRIRIXUpgradeNode> upgradesById = UpgradesById();
            int wallet = SafeCurrency();
            Transform nodeParent = _shell.TreeArea.Find("Nodes") ?? _shell.TreeArea;
            for (int i = 0; i < nodes.Count; i++)
            {
                ZENRIRIXSkillTreeNodeDefinition node = nodes[i];
                SkillTreeNodeBox box = _barrierLayout.Layout.Nodes[i];
                upgradesById.TryGetValue(node.UpgradeId, out ZENRIRIXUpgradeNode upgrade);
                SkillTreeNodeLook look = DescribeTreeNode(node, upgrade, wallet, node.Row, true, false);
                TreeNodeLargeView view = _treeNodeLargePool.Rent(nodeParent);
                float scale = (float)_barrierLayout.Scale(i);
                Vector2 topLeft = TreeAreaPoint(box.X - box.Width * scale / 2, box.Y - box.Height * scale / 2);
                BindTreeNode(view, node, upgrade, look, topLeft, (float)box.Width, (float)box.Height, true);
                view.Rect.localScale = new Vector3(scale, scale, 1f);
                BindTierTreeMarks(view, look, box.NameLines.Length > 0 ? box.NameLines : new[] { node.DisplayName.ToUpperInvariant() }, single);
                RegisterFocusTarget(NodeFocusKey(node.UpgradeId), view.Rect, view.RootButton, node.Tier * 10 + node.Row, (int)box.X);
                shownIds.Add(node.UpgradeId);
            }

            LineLayers lines = SkillTreeLayout.LineRects(_barrierLayout.Layout, id => ZENRIRIXUpgradeManager.GetLevel(id) > 0);
            BindLines(_litLines, lines.Lit);
            BindLines(_dimLines, lines.Dim);
            if (_barrierLayout.Frontier != 0)
            {
                _barrier = new TierBarrierView(_shell.TreeArea, Palette.Locked, 1f);
                _barrier.Place(_barrierLayout.RailY);
            }
            EndUpgradeView(shownIds, PlayerMenuFooterPage.Perks);
        }

        private static void BindLines(TemplateList<TreeLineView> list, IReadOnlyList<TagRect> rects)
        {
            IReadOnlyList<TreeLineView> shown = list.Show(rects.Count, t => new TreeLineView(t, null));
            for (int i = 0; i < shown.Count; i++)
            {
                list.Name(i, (i + 1).ToString());
                TagRect rect = rects[i];
                SetTreePart(shown[i].Rect, (float)rect.Left - 430f, (float)rect.Top - 236f, (float)rect.Width, (float)rect.Height);
            }
        }

        private static void showAugments(bool resetScroll)
        {
            if (_shell == null) return;
            BeginUpgradeView(true, "showAugments", () => showAugments(false));
            List<ZENRIRIXSkillTreeNodeDefinition> flat = ZENRIRIXUpgradeManager.GetFlatCatalogNodes();
            UpgradeTree TreeOf(ZENRIRIXSkillTreeNodeDefinition n) => UpgradesCatalogTabs.ClassifyTree(n.Tree, UpgradeCatalogTable.TryGet(n.UpgradeId, out var entry) ? entry.DefaultTree : n.Tree);
            int LevelOf(ZENRIRIXSkillTreeNodeDefinition n) => ZENRIRIXUpgradeManager.GetLevel(n.UpgradeId);
            List<UpgradesSubTab> tabs = UpgradesCatalogTabs.AvailableTabs(flat, TreeOf, LevelOf);
            _activeUpgradesSubTab = UpgradesCatalogTabs.ResolveActiveTab(tabs, _activeUpgradesSubTab);
            if (tabs.Count > 1) BuildUpgradesSubTabs(tabs, _activeUpgradesSubTab);
            List<ZENRIRIXSkillTreeNodeDefinition> shown = tabs.Count > 1 ? UpgradesCatalogTabs.FilterNodes(flat, _activeUpgradesSubTab, TreeOf, LevelOf) : flat;
            Dictionary<string, ZENRIRIXUpgradeNode> upgradesById = UpgradesById();
            List<ZENRIRIXSkillTreeNodeDefinition> ordered = OrderTiles(shown, upgradesById, out float width);
            if (resetScroll) _tileGridOffset = 0f;
            RenderTileGrid(ordered, upgradesById, width, tabs.Count > 1, tabs.Count == 0);
            EndUpgradeView(ordered.Select(n => n.UpgradeId).ToList(), PlayerMenuFooterPage.Upgrades);
        }
    }
}
