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
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        /// <summary>Where tree nodes are placed: the tree area's Nodes layer, above its lines and barrier.</summary>
        private static Transform TreeNodeParent => _shell.TreeArea.Find("Nodes") ?? _shell.TreeArea;

        /// <summary>
        /// Draws the two upgrade pages inside the menu's shared list view. Each redraw follows the
        /// same order. BeginUpgradeView switches the body view, clears focus targets and sends
        /// pooled tree and tile views back through ReturnUpgradeViews. The page then rents views
        /// and registers its focus targets. Finally EndUpgradeView redraws the inspector for any
        /// kept selection, commits focus and sets the footer. On the PERKS page, a
        /// _pendingBarrierBefore layout left over from a purchase can become _barrierBefore.
        /// StepTierBarrier then calls ApplyTierBarrierFrame every frame, moving nodes, lines and
        /// the barrier from that old layout to the new one until BarrierTime stops.
        /// </summary>
        private static void ReturnUpgradeViews()
        {
            // Tree tabs are returned first, since the page rents a fresh tab for each tree on
            // every redraw.
            _treeTabPool.ReturnUnder(_shell.TreeTabs);
            // A node goes back to the pool without the tier opening's ink, so its next use draws plain.
            foreach (TierNodeInk ink in TreeNodeParent.GetComponentsInChildren<TierNodeInk>(true)) UnityEngine.Object.Destroy(ink);
            // Large nodes are taken back from both the tree's node layer and the upgrades content.
            _treeNodeLargePool.ReturnUnder(TreeNodeParent);
            _treeNodeLargePool.ReturnUnder(_shell.UpgradesContent);
            // Showing zero lines hides every pooled connector in both lists.
            _dimLines.Show(0, t => new TreeLineView(t, null));
            _litLines.Show(0, t => new TreeLineView(t, null));
            // The barrier is destroyed rather than pooled; showUpgrades makes a new one when a
            // tier is locked.
            if (_barrier != null) UnityEngine.Object.Destroy(_barrier.Root.gameObject);
            _barrier = null;
            // BindPerkEmphasis fills this list again while each node is drawn.
            PerkMarks.Clear();
            HideTrace();
        }

        /// <summary>
        /// Lights the Required bars of the selected tree node's prerequisites (and its connector when
        /// both have side labels), clearing the previous selection's.
        /// </summary>
        private static void EmphasizeRequirements(string selectedId)
        {
            HideTrace();
            // Every Required bar is turned off first, so only the new selection's prerequisites
            // stay lit. An id that is not drawn in the current tree just clears them.
            foreach (PerkEmphasis mark in PerkMarks) mark.Required.gameObject.SetActive(false);
            PerkEmphasis selected = PerkMarks.Find(m => m.Node.UpgradeId == selectedId);
            if (selected != null) HighlightRequirements(selected);
        }

        private static void BeginUpgradeView(bool augments, string name, Action redraw)
        {
            _augmentsActive = augments;
            location = name;
            _activeView = redraw;
            ShowView(_listView);
            // Focus targets are cleared before the views go back to their pools, and the page
            // registers them again from scratch.
            ClearFocusTargets();
            ReturnUpgradeViews();
            // ShowView has just turned on both the tree area and the upgrades page for the list
            // view; these two lines leave on only the one this page needs.
            _shell.TreeArea.gameObject.SetActive(!augments);
            _shell.UpgradesPage.gameObject.SetActive(augments);
            UpdateNavTabs(_listView);
        }

        private static void EndUpgradeView(List<string> shownIds, PlayerMenuFooterPage page)
        {
            // The selection survives only if its node was drawn this time; otherwise the inspector
            // shows a placeholder titled after the page.
            ZENRIRIXSkillTreeNodeDefinition selected = _selectedSkillTreeNodeId != null && shownIds.Contains(_selectedSkillTreeNodeId)
                ? ZENRIRIXUpgradeManager.GetSkillTreeNode(_selectedSkillTreeNodeId) : null;
            if (selected != null)
                RenderSkillTreeSelection(selected, ZENRIRIXUpgradeManager.GetUpgradeNodes().FirstOrDefault(u => u.Id == selected.UpgradeId));
            else
                RenderInspectorPlaceholder(page == PlayerMenuFooterPage.Perks ? "PERKS" : "UPGRADES", "Select an upgrade to inspect it.");
            // With nothing shown, the refocus step is skipped.
            if (shownIds.Count > 0) RetargetVanishedFocus(shownIds[0]);
            CommitFocusTargets();
            SetFooterPage(page, null);
        }

        private static Dictionary<string, ZENRIRIXUpgradeNode> UpgradesById() =>
            ZENRIRIXUpgradeManager.GetUpgradeNodes().ToDictionary(u => u.Id, StringComparer.OrdinalIgnoreCase);

        private static void showUpgrades(bool shared, bool resetScroll)
        {
            // Nothing is drawn before the shell is built.
            if (_shell == null) return;
            BeginUpgradeView(false, "showUpgrades", () => showUpgrades(false, false));
            // Only trees with at least one node outside the flat catalog get a tab; flat-catalog
            // nodes are drawn on the UPGRADES page instead.
            List<ZENRIRIXSkillTreeDefinition> trees = ZENRIRIXUpgradeManager.GetSkillTrees().Where(t => t.Nodes.Any(n => !n.FlatCatalog)).ToList();
            var shownIds = new List<string>();
            // With no such tree, the page ends empty and shows the PERKS placeholder.
            if (trees.Count == 0)
            {
                EndUpgradeView(shownIds, PlayerMenuFooterPage.Perks);
                return;
            }
            // If the active tree no longer qualifies, the first tree takes its place.
            if (!trees.Exists(t => t.Tree == _activeSkillTreeClass)) _activeSkillTreeClass = trees[0].Tree;
            ZENRIRIXSkillTreeNodeDefinition focused = RedrawFocusedNode(trees);
            // When RedrawFocusedNode returns a node, that node's tree becomes the active tab.
            if (focused != null) _activeSkillTreeClass = focused.Tree;

            for (int i = 0; i < trees.Count; i++)
            {
                UpgradeTree captured = trees[i].Tree;
                bool active = captured == _activeSkillTreeClass;
                TreeTabView tab = BindSegmentTab(_shell.TreeTabs, "TreeTab_" + captured, SkillTreeDisplayName(captured).ToUpperInvariant(), active, () =>
                {
                    MenuAudio.PlayClick();
                    _activeSkillTreeClass = captured;
                    // Switching trees drops the node selection, so the new tree opens without an
                    // inspector selection.
                    _selectedSkillTreeNodeId = null;
                    currentSelection = null;
                    showUpgrades(false, true);
                });
                string key = ClassFocusPrefix + captured;
                if (active) _activeClassFocusKey = key;
                // Tabs register at row -1 with column i. Nodes use tier*10+row as their row, so
                // the tab row comes before every node of tier 0 or higher.
                RegisterFocusTarget(key, tab.Rect, tab.RootButton, -1, i);
            }

            ZENRIRIXSkillTreeDefinition tree = trees.Find(t => t.Tree == _activeSkillTreeClass);
            // The list index of each node here is also its box index in the layout, which the
            // drawing loop below relies on.
            List<ZENRIRIXSkillTreeNodeDefinition> nodes = tree.Nodes.Where(n => !n.FlatCatalog).ToList();
            var inputs = new List<SkillTreeLayoutNode>(nodes.Count);
            for (int i = 0; i < nodes.Count; i++)
                inputs.Add(new SkillTreeLayoutNode(nodes[i].UpgradeId, nodes[i].DisplayName, i, nodes[i].Tier, nodes[i].Row, nodes[i].PrerequisiteUpgradeIds));
            IReadOnlyList<ZENRIRIXSkillTreeNodeDefinition> allNodes = ZENRIRIXUpgradeManager.GetSkillTreeNodes();
            bool single = tree.Tree == UpgradeTree.Single;
            // The gate of a tier is the largest GateRequirement among its nodes, or 0 when the
            // tier has none.
            int Gate(int tier) => nodes.Where(n => n.Tier == tier).Select(n => n.GateRequirement).DefaultIfEmpty(0).Max();
            // A single tree counts investment below the given tier. Any other tree passes
            // int.MaxValue, so investment across the whole tree counts.
            int Have(int tier) => SingleUpgradeTree.InvestmentBelowTier(allNodes, tree.Tree, single ? tier : int.MaxValue, ZENRIRIXUpgradeManager.GetLevel);
            _barrierLayout = new TierBarrierLayout(inputs, single, 1.0, Have, Gate);
            // A purchase that opened the barrier's tier on this same tree plays the opening from
            // the layout before it; any other redraw ends a running one.
            TierBarrierLayout before = _pendingBarrierBefore;
            // The pending layout is used once and then cleared.
            _pendingBarrierBefore = null;
            BarrierNodes.Clear();
            // The old layout is kept only if it had a barrier (Frontier not 0), its frontier
            // differs from the new one, and it lists the same node ids in the same order, so box i
            // is the same node in both.
            _barrierBefore = before != null && before.Frontier != 0 && before.Frontier != _barrierLayout.Frontier &&
                before.Layout.Nodes.Select(n => n.Id).SequenceEqual(nodes.Select(n => n.UpgradeId)) ? before : null;
            // Begin is told the reduce-motion setting and whether the new layout has no locked
            // tier left.
            if (_barrierBefore != null) BarrierTime.Begin(Plugin.ReduceMenuMotion?.Value == true, _barrierLayout.Frontier == 0);
            else BarrierTime.Snap();
            _treeNav = new SkillTreeNav(_barrierLayout.Layout.NavPoints);
            _treeKeyRule = TreeKeyRule.Cone;

            Dictionary<string, ZENRIRIXUpgradeNode> upgradesById = UpgradesById();
            // The wallet is read once and used for every node's look.
            int wallet = SafeCurrency();
            Transform nodeParent = TreeNodeParent;
            for (int i = 0; i < nodes.Count; i++)
            {
                ZENRIRIXSkillTreeNodeDefinition node = nodes[i];
                SkillTreeNodeBox box = _barrierLayout.Layout.Nodes[i];
                // A node with no matching upgrade passes a null upgrade on.
                upgradesById.TryGetValue(node.UpgradeId, out ZENRIRIXUpgradeNode upgrade);
                SkillTreeNodeLook look = DescribeTreeNode(node, upgrade, wallet, node.Row, true, false);
                TreeNodeLargeView view = _treeNodeLargePool.Rent(nodeParent);
                float scale = (float)_barrierLayout.Scale(i);
                // The box centre stays fixed while the scaled size is centred on it: a box 100
                // wide at X 300 with scale 0.8 gets its left edge at 300 - 40 = 260.
                Vector2 topLeft = TreeAreaPoint(box.X - box.Width * scale / 2, box.Y - box.Height * scale / 2);
                BindTreeNode(view, node, upgrade, look, topLeft, (float)box.Width, (float)box.Height, true);
                view.Rect.localScale = new Vector3(scale, scale, 1f);
                // Falls back to the upper-cased display name when the layout gives no name lines.
                string[] names = box.NameLines.Length > 0 ? box.NameLines : new[] { node.DisplayName.ToUpperInvariant() };
                int price = NextRankPrice(upgrade);
                BindLargeMarks(view, look, names, (float)box.Width, price);
                BindTierTreeMarks(view, look, names, single);
                BindPerkEmphasis(view, node, _barrierLayout, i, price);
                // The mark used for focus changes is the last entry in PerkMarks after
                // BindPerkEmphasis has run.
                PerkEmphasis mark = PerkMarks[PerkMarks.Count - 1];
                // Tier 2, row 3 gives focus row 23; the column is the box's X truncated to an int.
                RegisterFocusTarget(NodeFocusKey(node.UpgradeId), view.Rect, view.RootButton, node.Tier * 10 + node.Row, (int)box.X,
                    onFocusChanged: on => SetPerkFocus(mark, on));
                // Nodes whose scale changes between the two layouts are the ones the opening
                // grows. They get locked ink and are recorded with their graphics and texts so
                // that each frame can rebuild their meshes.
                if (_barrierBefore != null && _barrierBefore.Scale(i) != _barrierLayout.Scale(i))
                {
                    TierNodeInk.Bind(view, Palette.Locked);
                    BarrierNodes.Add((view, view.Root.GetComponentsInChildren<Graphic>(true), view.Root.GetComponentsInChildren<TMP_Text>(true)));
                }
                shownIds.Add(node.UpgradeId);
            }

            // A line is lit when its requirement's level is above 0.
            LineLayers lines = SkillTreeLayout.LineRects(_barrierLayout.Layout, id => ZENRIRIXUpgradeManager.GetLevel(id) > 0);
            BindLines(_litLines, lines.Lit, lines.LitExtra);
            BindLines(_dimLines, lines.Dim, lines.DimExtra);
            // During an opening, the barrier starts from the old layout's count and rail. A
            // counted layout with Frontier 0 draws no barrier. The count reads Have/Gate, for
            // example 4/6.
            TierBarrierLayout counted = _barrierBefore ?? _barrierLayout;
            if (counted.Frontier != 0)
            {
                _barrier = new TierBarrierView(_shell.TreeArea, Palette.Locked, 1f);
                _barrier.Count.text = counted.Have + "/" + counted.Gate;
                _barrier.Place(counted.RailY);
            }
            // The first frame is applied at once, so the opening starts from the old positions
            // instead of the plain redraw.
            if (_barrierBefore != null) ApplyTierBarrierFrame();
            EndUpgradeView(shownIds, PlayerMenuFooterPage.Perks);
        }

        /// <summary>
        /// Rectangles are placed as they are; whole connector lines become strips from their start
        /// point, turned to their end. Under <see cref="_barrierBefore"/> a line the old layout did
        /// not have shows at the opening's connector alpha.
        /// </summary>
        private static void BindLines(TemplateList<TreeLineView> list, IReadOnlyList<TagRect> rects, IReadOnlyList<SkillTreeLine> extras)
        {
            // One pooled view per rectangle, followed by one per whole line.
            IReadOnlyList<TreeLineView> shown = list.Show(rects.Count + extras.Count, t => new TreeLineView(t, null));
            for (int i = 0; i < shown.Count; i++)
            {
                list.Name(i, (i + 1).ToString());
                RectTransform part = shown[i].Rect;
                // Rotation and alpha are reset because a pooled view may have been turned or faded
                // during an earlier use.
                part.localRotation = Quaternion.identity;
                Color color = shown[i].Line.color;
                color.a = 1f;
                if (i < rects.Count)
                {
                    TagRect rect = rects[i];
                    SetTreePart(part, (float)rect.Left - 430f, (float)rect.Top - 236f, (float)rect.Width, (float)rect.Height);
                }
                else
                {
                    SkillTreeLine line = extras[i - rects.Count];
                    double dx = line.X1 - line.X0, dy = line.Y1 - line.Y0;
                    // A line from (0,0) to (30,40) becomes a strip 50 long and 3 thick, turned by
                    // -atan2(40, 30), about -53.1 degrees.
                    SetTreePart(part, (float)line.X0 - 430f, (float)line.Y0 - 236f, (float)Math.Sqrt(dx * dx + dy * dy), 3f);
                    // The pivot sits at the left middle, so the strip turns about its start point.
                    part.pivot = new Vector2(0f, 0.5f);
                    part.localRotation = Quaternion.Euler(0f, 0f, (float)(-Math.Atan2(dy, dx) * 180.0 / Math.PI));
                    // Old and new connectors are matched by requirement and dependent ids; an
                    // unmatched line takes the opening's connector alpha, so it fades in.
                    if (_barrierBefore != null && !_barrierBefore.Layout.Lines.Any(l => l.RequirementId == line.RequirementId && l.DependentId == line.DependentId))
                        color.a = BarrierTime.Connectors;
                }
                shown[i].Line.color = color;
            }
        }

        /// <summary>
        /// Advances a running tier opening by the frame's unscaled time, or breathes the resting
        /// lock; the menu calls it every frame while open.
        /// </summary>
        internal static void StepTierBarrier()
        {
            // At rest the lock breathes.
            if (_barrierBefore == null && _barrier != null)
                _barrier.LockGroup.alpha = TierBarrierAnimation.IdleAlpha(Time.unscaledTime, Plugin.ReduceMenuMotion?.Value == true);
            // Frames advance only while an opening runs.
            if (_barrierBefore == null || !BarrierTime.Active) return;
            // Unscaled time keeps the opening moving even when the game's time scale is paused.
            BarrierTime.Advance(Time.unscaledDeltaTime);
            ApplyTierBarrierFrame();
        }

        /// <summary>
        /// One frame of the opening: the old lock lifts its shackle, tilts and falls away, the gold
        /// rail travels down to the next locked tier (or fades on the final one) and its new lock
        /// fades in, the opened tier's nodes grow from the locked scale and the connectors reaching
        /// them fade in. The end leaves the layout as a plain redraw would.
        /// </summary>
        private static void ApplyTierBarrierFrame()
        {
            TierBarrierLayout before = _barrierBefore, after = _barrierLayout;
            float travel = BarrierTime.Travel;
            // A recorded view finds its layout index by its object name among the TreeNode_ names;
            // a view not found is skipped.
            List<string> nodeNames = after.Layout.Nodes.Select(n => "TreeNode_" + n.Id).ToList();
            foreach ((TreeNodeView view, Graphic[] graphics, TMP_Text[] texts) in BarrierNodes)
            {
                int i = nodeNames.IndexOf(view.Root.name);
                if (i < 0) continue;
                SkillTreeNodeBox from = before.Layout.Nodes[i], to = after.Layout.Nodes[i];
                // Scale and Y follow travel in a straight line while X stays at the new layout. At
                // travel 0.5, scale goes from 0.6 to 0.8 on its way to 1.0.
                float scale = (float)(before.Scale(i) + (after.Scale(i) - before.Scale(i)) * travel);
                double y = from.Y + (to.Y - from.Y) * travel;
                Vector2 topLeft = TreeAreaPoint(to.X - to.Width * scale / 2, y - to.Height * scale / 2);
                view.Rect.anchoredPosition = topLeft;
                view.Rect.localScale = new Vector3(scale, scale, 1f);
                // Vertices and text meshes are marked for a rebuild so that the moved and scaled
                // nodes redraw this frame.
                foreach (Graphic graphic in graphics) graphic.SetVerticesDirty();
                foreach (TMP_Text text in texts) text.ForceMeshUpdate();
            }
            // The tier layout's connectors are all whole lines, lit where the requirement is owned.
            ILookup<bool, SkillTreeLine> connectors = after.ConnectorsAt(before, travel).ToLookup(l => ZENRIRIXUpgradeManager.GetLevel(l.RequirementId) > 0);
            BindLines(_litLines, Array.Empty<TagRect>(), connectors[true].ToList());
            BindLines(_dimLines, Array.Empty<TagRect>(), connectors[false].ToList());
            if (_barrier != null)
            {
                bool oldLock = BarrierTime.OldLock > 0f;
                // While the old lock still shows (OldLock above 0), it falls and tilts in place.
                // The rail moves from the old RailY to the new one, or stays at the old one when
                // the last barrier opens.
                double railY = after.Frontier == 0 ? before.RailY : before.RailY + (after.RailY - before.RailY) * travel;
                _barrier.Place(railY, oldLock ? BarrierTime.Fall * BarrierFallDistance : 0f, oldLock ? BarrierTime.Fall * BarrierFallTilt : 0f, BarrierTime.Shackle);
                // The count switches to the new numbers only once the old lock has gone.
                if (!oldLock) _barrier.Count.text = after.Have + "/" + after.Gate;
                _barrier.LockGroup.alpha = oldLock ? 1f : BarrierTime.NewLock;
                _barrier.RailGroup.alpha = BarrierTime.Rail;
                // The glow peaks mid-travel: travel 0.25 gives 0.5, travel 0.5 gives 1, and travel
                // 1 gives 0.
                _barrier.GlowGroup.alpha = oldLock ? 0f : 1f - Math.Abs(2f * travel - 1f);
            }
            // Once the timer ends, the opening state is dropped. With no locked tier left, the
            // barrier is removed, leaving what a plain redraw would show.
            if (BarrierTime.Active) return;
            _barrierBefore = null;
            BarrierNodes.Clear();
            if (after.Frontier == 0 && _barrier != null)
            {
                UnityEngine.Object.Destroy(_barrier.Root.gameObject);
                _barrier = null;
            }
        }

        /// <summary>
        /// Multiplied by BarrierTime.Fall to give how far the old lock drops and how far it tilts.
        /// </summary>
        private const float BarrierFallDistance = 120f;
        private const float BarrierFallTilt = 18f;

        private static void showAugments(bool resetScroll)
        {
            if (_shell == null) return;
            // The stored redraw passes false, so a plain redraw keeps the grid's scroll offset.
            BeginUpgradeView(true, "showAugments", () => showAugments(false));
            List<ZENRIRIXSkillTreeNodeDefinition> flat = ZENRIRIXUpgradeManager.GetFlatCatalogNodes();
            // A node's tab is classified from its own tree and the catalog's default tree; when
            // the catalog has no entry, its own tree is passed for both.
            UpgradeTree TreeOf(ZENRIRIXSkillTreeNodeDefinition n) => UpgradesCatalogTabs.ClassifyTree(n.Tree, UpgradeCatalogTable.TryGet(n.UpgradeId, out var entry) ? entry.DefaultTree : n.Tree);
            int LevelOf(ZENRIRIXSkillTreeNodeDefinition n) => ZENRIRIXUpgradeManager.GetLevel(n.UpgradeId);
            List<UpgradesSubTab> tabs = UpgradesCatalogTabs.AvailableTabs(flat, TreeOf, LevelOf);
            _activeUpgradesSubTab = UpgradesCatalogTabs.ResolveActiveTab(tabs, _activeUpgradesSubTab);
            // Sub-tabs are drawn, and the catalog filtered, only when there is more than one tab;
            // with one tab or none, the whole flat catalog shows.
            if (tabs.Count > 1) BuildUpgradesSubTabs(tabs, _activeUpgradesSubTab);
            List<ZENRIRIXSkillTreeNodeDefinition> shown = tabs.Count > 1 ? UpgradesCatalogTabs.FilterNodes(flat, _activeUpgradesSubTab, TreeOf, LevelOf) : flat;
            Dictionary<string, ZENRIRIXUpgradeNode> upgradesById = UpgradesById();
            // Ordering the tiles also gives back the width that the grid is laid out with.
            List<ZENRIRIXSkillTreeNodeDefinition> ordered = OrderTiles(shown, upgradesById, out float width);
            if (resetScroll) _tileGridOffset = 0f;
            RenderTileGrid(ordered, upgradesById, width, tabs.Count > 1, tabs.Count == 0);
            // The shown ids are the tile ids in grid order, so the first tile is the refocus
            // fallback.
            EndUpgradeView(ordered.Select(n => n.UpgradeId).ToList(), PlayerMenuFooterPage.Upgrades);
        }
    }
}
