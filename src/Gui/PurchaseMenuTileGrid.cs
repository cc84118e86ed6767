/*
 * Draws the upgrades catalog of the purchase menu as a scrollable grid of tiles, and moves
 * keyboard focus across the grid and its sub-tab strip. Nodes are sorted by a key of purchase
 * price and display name and given one shared tile width. Each tile is rented from a view pool and
 * bound to colors, an icon, rank pips, a price chip and lock marks taken from a classified look.
 * Every tile and sub-tab registers a focus target. The grid geometry `_tileGrid`, the tile id list
 * `_tileGridIds` and the scroll offset `_tileGridOffset` are static state that rendering, wheel
 * scrolling and arrow-key moves all read and update. Wheel scrolling and grid moves only act after
 * RenderTileGrid has set the key rule to Grid. Redraw helpers keep the pending focus key aimed at
 * a target that still exists, and replay a purchase flash after the catalog is rebuilt.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
	{
        /// <summary>
        /// Rents one tab button per sub-tab and styles the active one bold with a full-strength
        /// border. Each tab is registered as a focus target at row -1 and column i, so the tab
        /// strip sits above grid row 0.
        /// </summary>
        private static void BuildUpgradesSubTabs(
			List<UpgradesSubTab> tabs,
			UpgradesSubTab activeTab)
		{
			for (var i = 0; i < tabs.Count; i++)
			{
				// A per-iteration local, so each click lambda captures its own sub-tab and not the
				// shared loop index.
				var captured = tabs[i];
				var label = UpgradesCatalogTabs.DisplayName(captured);
				var isActive = captured == activeTab;
				var tab = _treeTabPool.Rent(_shell.TreeTabs);
				// A click clears the selected node and the current selection before redrawing, so
				// the new tab opens with nothing stale selected. The true passed to showAugments
				// fills the slot where ShowActiveUpgradeCatalog passes its resetScroll flag.
				BindTabLook(tab, "TreeTab_Upgrades_" + label, label, isActive, () =>
				{
					MenuAudio.PlayClick();
					_activeUpgradesSubTab = captured;
					_selectedSkillTreeNodeId = null;
					currentSelection = null;
					showAugments(true);
				});
				if (!isActive)
				{
					tab.RoundedBorder.color = Palette.Alpha(Palette.Accent, 0.32f);
				}
				tab.Label.fontStyle = isActive ? FontStyles.Bold : FontStyles.Normal;
				// The label is measured at a fixed 26 points with auto sizing off, so preferred
				// widths compare across tabs. LabelSize then picks the final size from the tab
				// count, that width and ReflowK.
				tab.Label.enableAutoSizing = false;
				tab.Label.fontSize = 26f;
				var preferred = tab.Label.GetPreferredValues(tab.Label.text).x;
				tab.Label.fontSize = SkillTreeTabFit.LabelSize(tabs.Count, preferred, ReflowK);
				// The active tab's key is kept in `_activeClassFocusKey`, which is where upward
				// grid moves and focus retargeting land.
				var key = "class:upgrades:" + captured;
				if (isActive)
				{
					_activeClassFocusKey = key;
				}
                RegisterFocusTarget(key, tab.Rect, tab.RootButton, -1, i);
			}
		}

		/// <summary>
		/// Lays out the ordered tiles and binds them. Returns true when the content is taller than
		/// the viewport (MaxScroll above zero). belowTabs picks 324 instead of 272 for the layout
		/// call and lowers the page's top edge by 52 units.
		/// </summary>
		private static bool RenderTileGrid(
			List<ZENRIRIXSkillTreeNodeDefinition> ordered,
			Dictionary<string, Upgrades.ZENRIRIXUpgradeNode> upgradesById,
			float width,
			bool belowTabs,
			bool useGeneralHeading)
		{
            var grid = UpgradeTileGrid.Layout(ordered.Count, width, belowTabs ? 324f : 272f, 912f, ReflowK);
            var layoutElement = _shell.UpgradesPage;
            var shift = belowTabs ? 52f : 0f;
            layoutElement.offsetMax = new Vector2(layoutElement.offsetMax.x, -shift);

			_shell.UpgradesHeadingText.text = useGeneralHeading
				? _shell.GeneralHeading.text
                : UpgradesHeadingCaption;

            // The key rule is set to Grid here, which turns on wheel scrolling and grid key moves.
            // The id list is cleared and refilled in tile order, so list index i matches grid slot
            // i.
            _tileGrid = grid;
            _treeKeyRule = TreeKeyRule.Grid;
			_tileGridIds.Clear();
			var content = _shell.UpgradesContent;
			// The content height comes from the grid, so the scroll range matches the laid-out
			// rows.
			content.sizeDelta = new Vector2(content.sizeDelta.x, grid.Content);

			// The wallet is read once and shared by every tile in this pass.
			var wallet = SafeCurrency();
			for (var i = 0; i < ordered.Count; i++)
			{
				var node = ordered[i];
				var view = _treeNodeLargePool.Rent(content);
				// x is shifted by -430, the same origin TreeAreaPoint uses, and the content top is
				// negated because anchored y grows upward.
				BindTile(view, node, upgradesById, wallet, new Vector2(grid.TileLeft(i) - 430f, -grid.TileContentTop(i)), width);
				// Row and column come from the grid, so focus moves and the layout agree on each
				// tile's position.
				RegisterFocusTarget(NodeFocusKey(node.UpgradeId), view.Rect, view.RootButton, grid.RowOf(i), grid.ColumnOf(i));
				_tileGridIds.Add(node.UpgradeId);
			}

			// Re-applies the old offset clamped against the new grid, so a redraw keeps the scroll
			// position where it still fits.
			ApplyTileGridOffset(_tileGridOffset);
			return grid.MaxScroll > 0f;
		}

		// Moves the content to the shared (clamped) offset and positions the thumb over the
		// track. Touching the content refreshes the HUD surface.
		private static void ApplyTileGridOffset(float offset)
		{
			// The clamped offset is stored before the shell check, so the value stays in range
			// even when no shell exists.
			_tileGridOffset = _tileGrid.ClampOffset(offset);
			if (_shell == null)
			{
				return;
			}
			var content = _shell.UpgradesContent;
			content.anchoredPosition = new Vector2(content.anchoredPosition.x, _tileGridOffset);
			var bar = _tileGrid.Scrollbar(_tileGridOffset);
			_shell.UpgradesScrollTrack.gameObject.SetActive(bar.Visible);
			if (bar.Visible)
			{
				// The handle edges are measured down from the viewport top. For example, bar.Top
				// 150, grid Top 100 and Height 40 give offsetMax y -50 and offsetMin y -90, which
				// is a 40-unit handle starting 50 units down.
				var topFromViewport = bar.Top - _tileGrid.Top;
				var handle = _shell.UpgradesScrollHandle;
				handle.offsetMin = new Vector2(0f, -(topFromViewport + bar.Height));
				handle.offsetMax = new Vector2(0f, -topFromViewport);
			}
			MarkHudSurfaceDirty();
		}

		/// <summary>
		/// Does nothing unless the grid rule is active and the upgrades page is shown in the
		/// hierarchy. The notch count is negated before Wheel receives it.
		/// </summary>
		private static void OnTileGridWheel(float notches)
		{
			if (_treeKeyRule != TreeKeyRule.Grid || _shell == null
				|| !_shell.UpgradesPage.gameObject.activeInHierarchy)
			{
				return;
			}
			ApplyTileGridOffset(_tileGrid.Wheel(_tileGridOffset, -notches));
		}

		/// <summary>
		/// Sorts the nodes by TileKey (cost, then name) and outputs as width the widest
		/// LargeWidthForName of any uppercased name, with a floor of 112. For example, widths 90
		/// and 130 give 130, and an empty list gives 112.
		/// </summary>
		private static List<ZENRIRIXSkillTreeNodeDefinition> OrderTiles(
			IEnumerable<ZENRIRIXSkillTreeNodeDefinition> nodes,
			Dictionary<string, Upgrades.ZENRIRIXUpgradeNode> upgradesById,
			out float width)
		{
			var ordered = UpgradeTileGrid.Order(nodes, node => new TileKey(
				TileCost(node, upgradesById), node.DisplayName));
			var measure = 112.0;
			for (var i = 0; i < ordered.Count; i++)
			{
				measure = Math.Max(measure, SkillTreeLayout.LargeWidthForName(ordered[i].DisplayName.ToUpperInvariant()));
			}
			width = (float)measure;
			return ordered;
		}

		/// <summary>
		/// The sort cost is the resolved unlock price. A node with no upgrade entry sorts by its
		/// Tier instead.
		/// </summary>
		private static int TileCost(
			ZENRIRIXSkillTreeNodeDefinition node,
			Dictionary<string, Upgrades.ZENRIRIXUpgradeNode> upgradesById)
		{
			if (!upgradesById.TryGetValue(node.UpgradeId, out var upgrade))
			{
				return node.Tier;
			}

			return ResolvePurchasePrice(upgrade.UnlockPrice);
		}

		/// <summary>
		/// upgrade may be null after the lookup; DescribeTreeNode and NextRankPrice both accept
		/// null. The tile height is fixed at 110, and the name is split into lines at the tile
		/// width.
		/// </summary>
		private static void BindTile(
			TreeNodeLargeView view,
			ZENRIRIXSkillTreeNodeDefinition node,
			Dictionary<string, Upgrades.ZENRIRIXUpgradeNode> upgradesById,
			int wallet,
			Vector2 topLeft,
			float width)
		{
			upgradesById.TryGetValue(node.UpgradeId, out var upgrade);
			var look = DescribeTreeNode(node, upgrade, wallet, node.Row, true, true);
            BindTreeNode(view, node, upgrade, look, topLeft, width, 110f);
            var lines = SkillTreeLayout.NameLines(node.DisplayName.ToUpperInvariant(), width);
            BindLargeMarks(view, look, lines, width, NextRankPrice(upgrade));
		}

        // The look of a tree button, whichever tree holds it. A grid tile skips the lock checks
        // and keeps the plain classification; other trees get the tier-tree adjustment.
        private static SkillTreeNodeLook DescribeTreeNode(ZENRIRIXSkillTreeNodeDefinition node, Upgrades.ZENRIRIXUpgradeNode upgrade,
            int wallet, int row, bool large, bool gridTile)
        {
            // Wallet, row, size and grid flag are set first; rank and lock fields are filled below
            // according to whether an upgrade exists.
            var input = new SkillTreeNodeLookInput { Wallet = wallet, Row = row, Large = large, GridTile = gridTile };
            // With no upgrade, the node is one gated rank with the price int.MaxValue, which later
            // hides the price chip and the price badge.
            if (upgrade == null)
            {
                input.MaxRanks = 1;
                input.RankGated = true;
                input.NextRankPrice = int.MaxValue;
            }
            else
            {
                var owned = upgrade.GetCurrentLevel();
                input.OwnedRanks = owned;
                // The rank count is MaxUpgrade + 1 with a floor of 1. For example, MaxUpgrade 2
                // gives 3 ranks and -5 gives 1.
                input.MaxRanks = Mathf.Max(1, upgrade.MaxUpgrade + 1);
                input.NextRankPrice = ComputeEffectivePrice(upgrade);
                if (!gridTile)
                {
                    // The lock reason is a bit set. Gate and Requires are tested separately, so a
                    // node can be both rank-gated and missing a requirement.
                    var lockReason = Upgrades.ZENRIRIXUpgradeManager.GetUpgradeLock(node, owned);
                    input.RankGated = (lockReason & UpgradeLock.Gate) != 0;
                    input.RequirementMissing = (lockReason & UpgradeLock.Requires) != 0;
                }
            }
            var look = SkillTreeNodeLooks.Classify(input);
            return gridTile ? look : SkillTreeNodeLooks.TierTree(input, look);
        }

		/// <summary>
		/// int.MaxValue means "no price" to BindLargeMarks and BindSmallMarks.
		/// </summary>
		private static int NextRankPrice(Upgrades.ZENRIRIXUpgradeNode upgrade)
		{
			return upgrade == null ? int.MaxValue : ComputeEffectivePrice(upgrade);
		}

		/// <summary>
		/// Resets a pooled view and binds its geometry, button colors, frame, icon, pips, chain
		/// mark, hover and click. Returns the binding that holds the normal and hover frame colors
		/// for SetHovered.
		/// </summary>
		private static TreeNodeBinding BindTreeNode(
			TreeNodeView view,
			ZENRIRIXSkillTreeNodeDefinition node,
			Upgrades.ZENRIRIXUpgradeNode upgrade,
			in SkillTreeNodeLook look,
			Vector2 topLeft,
			float width,
			float height,
			bool tierTree = false)
		{
			// Nodes of the Single tree get a separate name prefix.
			view.Root.name = (node.Tree == UpgradeTree.Single ? "TreeNode_Single_" : "TreeNode_") + node.UpgradeId;
			// Pooled views keep the geometry of their last use, so it is restored before the view
			// is placed.
			RestoreTreeGeometry(view.Root.transform);
			if (tierTree)
			{
				// Tier trees put a 42x42 icon centered horizontally 4 units below the top; a width
				// of 100 gives x 29.
				SetTreePart(view.Icon.rectTransform, width / 2f - 21f, 4f, 42f, 42f);
			}
			var rect = view.Rect;
			rect.localScale = Vector3.one;
			rect.anchoredPosition = topLeft;
			rect.sizeDelta = new Vector2(width, height);

			var nodeAlpha = look.NodeAlpha;
			// The group alpha stays at 1. Dimming is applied to each color through Dimmed with
			// NodeAlpha instead.
			view.RootGroup.alpha = 1f;
			var fill = LookColor(look.PlateFill);
			// The identity color only feeds the hover blend: Gold when owned, Locked for states
			// needing attention, Accent otherwise.
			var attention = look.State == SkillTreeNodeState.NeedsUpgrade
				|| look.State == SkillTreeNodeState.RankGate
				|| look.State == SkillTreeNodeState.Both;
            var identity = look.State == SkillTreeNodeState.Owned ? Palette.Gold : attention ? Palette.Locked : Palette.Accent;
			view.Plate.color = Palette.Neutral;
			var button = view.RootButton;
			button.interactable = true;
			var buttonColors = button.colors;
			// Selected and disabled colors equal normal, so focus or a non-interactable state
			// doesn't recolor the button. Hover blends halfway toward a shade of the identity
			// color.
			buttonColors.normalColor = Dimmed(fill, nodeAlpha);
            buttonColors.highlightedColor = Dimmed(Color.Lerp(fill, Palette.Shade(identity, 0.24f, 0.96f), 0.5f), nodeAlpha);
            buttonColors.pressedColor = Dimmed(Palette.BtnActive * 0.7f, nodeAlpha);
			buttonColors.selectedColor = buttonColors.normalColor;
			buttonColors.disabledColor = buttonColors.normalColor;
			buttonColors.colorMultiplier = 1f;
			buttonColors.fadeDuration = 0.06f;
			button.colors = buttonColors;

			var frameBase = LookColor(look.Frame);
			// The hover frame adds FillGhost to the frame alpha, capped at 1.
			var binding = new TreeNodeBinding
			{
				View = view,
				Frame = Dimmed(frameBase, nodeAlpha),
				FrameHover = Dimmed(Palette.Alpha(frameBase, Mathf.Min(1f, frameBase.a + FillGhost)), nodeAlpha),
			};
			view.Frame.color = binding.Frame;

			// The icon is hidden when no texture loads, and its color and UV fit are set only when
			// a texture is present.
			var iconTexture = LoadUpgradeIconTexture(node.IconKey);
			view.Icon.gameObject.SetActive(iconTexture != null);
			view.Icon.texture = iconTexture;
			if (iconTexture != null)
			{
				view.Icon.color = Dimmed(LookColor(look.Icon), nodeAlpha);
				view.Icon.uvRect = FitIconUvRect(iconTexture, view.Icon.rectTransform);
			}

			// Pips show only when the look allows them, up to the number of pip slots. For
			// example, 5 ranks with 4 slots shows 4 pips. With no upgrade the count is 0 and the
			// row is hidden.
			var maxRanks = upgrade == null ? 0 : Mathf.Max(1, upgrade.MaxUpgrade + 1);
			var pipCount = look.ShowPips ? Mathf.Min(maxRanks, view.Pips.Length) : 0;
			view.PipRow.SetActive(pipCount > 0);
			var filledPip = PlayerMenuBundle.Sprite("sprites/pip-filled");
			var hollowPip = PlayerMenuBundle.Sprite("sprites/pip-hollow");
			// Every slot is visited so leftovers from a pooled view's last use get hidden. The
			// first GoldPips slots are filled gold.
			for (var p = 0; p < view.Pips.Length; p++)
			{
				var pip = view.Pips[p];
				var show = p < pipCount;
				pip.gameObject.SetActive(show);
				if (show)
				{
					var gold = p < look.GoldPips;
					pip.sprite = gold ? filledPip : hollowPip;
					pip.color = Dimmed(gold ? Palette.Gold : Palette.Locked, nodeAlpha);
				}
			}

			view.Link.gameObject.SetActive(look.ShowChainMark);
			view.Link.color = Dimmed(Palette.Locked, nodeAlpha);

			// A pooled root keeps its relay, so one is added only when missing. Its callbacks are
			// replaced on each bind.
			var hover = view.Root.GetComponent<PlayerMenuHoverRelay>();
			if (hover == null)
			{
				hover = view.Root.AddComponent<PlayerMenuHoverRelay>();
			}
			hover.Enter = () => binding.SetHovered(true);
			hover.Exit = () => binding.SetHovered(false);

			// Old listeners are removed first, so a rented view doesn't also fire the click of the
			// node it showed before.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() =>
			{
				MenuAudio.PlayClick();
				_tabPinnedForSelectionId = null;
				RenderSkillTreeSelection(node, upgrade);
			});
			return binding;
		}

		/// <summary>
		/// Binds up to two name lines, the owned check, the price chip and the lock. The chip is
		/// hidden when the price is int.MaxValue, even if the look shows it.
		/// </summary>
		private static void BindLargeMarks(TreeNodeLargeView view, in SkillTreeNodeLook look, string[] lines, float width, int price)
		{
			var dim = look.NodeAlpha;
			BindNameLine(view.NameLine1, look.ShowName && lines.Length > 0 ? lines[0] : null, width, dim);
			BindNameLine(view.NameLine2, look.ShowName && lines.Length > 1 ? lines[1] : null, width, dim);
			view.Check.gameObject.SetActive(look.ShowCheck);
			view.Check.color = Dimmed(Palette.Gold, dim);
			var showChip = look.ChipVisible && price != int.MaxValue;
			view.Chip.gameObject.SetActive(showChip);
			if (showChip)
			{
				view.Chip.text = price.ToString(CultureInfo.InvariantCulture);
				view.Chip.color = Dimmed(LookColor(look.ChipRole), dim);
			}
			view.Lock.gameObject.SetActive(look.ShowLock);
			view.Lock.color = Dimmed(Palette.Locked, dim);
		}

		/// <summary>
		/// Anchor and pivot go to the top-left, so x and y are measured right and down from the
		/// parent's top-left corner; y is negated for that.
		/// </summary>
		private static void SetTreePart(RectTransform rect, float x, float y, float width, float height)
		{
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
			rect.pivot = new Vector2(0f, 1f);
			rect.anchoredPosition = new Vector2(x, -y);
			rect.sizeDelta = new Vector2(width, height);
		}

		/// <summary>
		/// Lays out the compact tier-tree marks: 88 units wide for the Single tree and 100
		/// otherwise. lines[0] is read without a length check, so at least one line is expected.
		/// </summary>
		private static void BindTierTreeMarks(
			TreeNodeLargeView view,
			SkillTreeNodeLook look,
			string[] lines,
			bool single)
		{
            void PlaceMark(RectTransform rect, TagRect box)
            {
                SetTreePart(rect, (float)box.Left, (float)box.Top, (float)box.Width, (float)box.Height);
            }

			var width = single ? 88f : 100f;
			// Nodes needing an upgrade fade their name to CardNameMinScale alpha.
			var depleted = look.State == SkillTreeNodeState.NeedsUpgrade
				|| look.State == SkillTreeNodeState.Both;
			var nameColor = Dimmed(depleted
				? Palette.Alpha(Palette.RowButtonText, CardNameMinScale)
				: Palette.RowButtonText, look.NodeAlpha);
			// Fits a name into width - 6. Character spacing is dropped first; if the name is still
			// too wide, the font is scaled by the ratio. For example, width 100 with a preferred
			// width of 120 at 16 points gives 16 × 94 / 120 ≈ 12.5.
			void BindName(TMP_Text text, string name, float top)
			{
				text.gameObject.SetActive(name != null);
				if (name == null)
				{
					return;
				}
				SetTreePart(text.rectTransform, 3f, top, width - 6f, single ? 15f : 18f);
				text.text = name;
				text.fontSize = single ? 13f : 16f;
				text.characterSpacing = 9f;
				text.enableAutoSizing = false;
				text.alignment = TextAlignmentOptions.Center;
				if (text.GetPreferredValues(name).x > width - 6f)
				{
					text.characterSpacing = 0f;
				}
				var preferred = text.GetPreferredValues(name).x;
				if (preferred > width - 6f)
				{
					text.fontSize *= (width - 6f) / preferred;
				}
				text.color = nameColor;
			}
			// The Single tree puts a lone line at 49 and the first of two lines at 42; other trees
			// use 53.
			BindName(view.NameLine1, lines[0], single ? lines.Length == 1 ? 49f : 42f : 53f);
			BindName(view.NameLine2, lines.Length > 1 ? lines[1] : null, single ? 55f : 70f);
			view.Frame.pixelsPerUnitMultiplier = 1.5f;
            // TierTreeMarks supplies the boxes for the chip, check, lock and link at this width.
            var marks = new TierTreeMarks(width);
            PlaceMark(view.Chip.rectTransform, marks.Chip);
			view.Chip.fontSize = 18f;
			view.Chip.alignment = TextAlignmentOptions.Right;
            PlaceMark(view.Check.rectTransform, marks.Check);
            PlaceMark(view.Lock.rectTransform, marks.Lock);
            PlaceMark(view.Link.rectTransform, marks.Link);
			SetTreePart((RectTransform)view.PipRow.transform, 0f, single ? 68f : 86f, width, 6f);
			var layout = view.PipRow.GetComponent<HorizontalLayoutGroup>();
			if (layout != null)
			{
				layout.spacing = 4f;
				layout.childControlWidth = layout.childControlHeight = false;
			}
			for (var p = 0; p < view.Pips.Length; p++)
			{
				view.Pips[p].rectTransform.sizeDelta = new Vector2(6f, 6f);
				// Gold pips use Accent in the Single tree and Gold elsewhere; unfilled pips use
				// Locked.
				view.Pips[p].color = Dimmed(p < look.GoldPips ? single ? Palette.Accent : Palette.Gold : Palette.Locked, look.NodeAlpha);
			}
		}

		/// <summary>
		/// Hides the label for a null line. Otherwise TextMeshPro's character spacing, which is in
		/// hundredths of an em, is set to NameSpacing × 100 / fontSize; for example, 2 at font size
		/// 20 gives 10.
		/// </summary>
		private static void BindNameLine(TextMeshProUGUI label, string text, float width, float dim)
		{
			label.gameObject.SetActive(text != null);
			if (text == null)
			{
				return;
			}
			label.text = text;
			label.color = Dimmed(Palette.RowButtonText, dim);
            label.characterSpacing = (float)SkillTreeLayout.NameSpacing(text, width) * 100f / label.fontSize;
		}

		/// <summary>
		/// A price badge with no price (int.MaxValue) turns into no badge. After that, at most one
		/// of the price, check and lock parts is shown.
		/// </summary>
		private static void BindSmallMarks(TreeNodeSmallView view, in SkillTreeNodeLook look, int price)
		{
			var dim = look.NodeAlpha;
			var badge = look.Badge;
			if (badge == SkillTreeSmallBadge.Price && price == int.MaxValue)
			{
				badge = SkillTreeSmallBadge.None;
			}
			view.Badge.SetActive(badge != SkillTreeSmallBadge.None);
			var isPrice = badge == SkillTreeSmallBadge.Price;
			view.BadgePlate.gameObject.SetActive(isPrice);
			view.BadgeFrame.gameObject.SetActive(isPrice);
			view.BadgePrice.gameObject.SetActive(isPrice);
			if (isPrice)
			{
				var borderRole = LookColor(look.BadgeFrameRole);
				// The badge plate uses the same ghost-to-opaque range as a card plate.
				view.BadgePlate.color = Dimmed(Palette.Shade(Palette.BgInput,
					FillGhost, FillOpaque), dim);
				view.BadgeFrame.color = Dimmed(borderRole, dim);
				view.BadgePrice.text = price.ToString(CultureInfo.InvariantCulture);
				view.BadgePrice.color = Dimmed(borderRole, dim);
			}
			view.BadgeCheck.gameObject.SetActive(badge == SkillTreeSmallBadge.Check);
			view.BadgeCheck.color = Dimmed(Palette.Gold, dim);
			view.BadgeLock.gameObject.SetActive(badge == SkillTreeSmallBadge.Lock);
			view.BadgeLock.color = Dimmed(Palette.Locked, dim);
		}

		/// <summary>
		/// Multiplies the color's own alpha: alpha 0.8 with dim 0.5 gives 0.4.
		/// </summary>
		private static Color Dimmed(Color color, float dim)
		{
			return Palette.Alpha(color, color.a * dim);
		}

        /// <summary>
        /// Any role not listed maps to Palette.Dim.
        /// </summary>
        private static Color LookColor(LookRole role)
        {
            return role switch
            {
                LookRole.Accent => Palette.Accent,
                LookRole.Gold => Palette.Gold,
                LookRole.Locked => Palette.Locked,
                LookRole.Warning => Palette.Warning,
                LookRole.BgInput => Palette.BgInput,
                LookRole.RowText => Palette.RowButtonText,
                LookRole.Body => Palette.Body,
                _ => Palette.Dim,
            };
        }

        private static Color LookColor(LookTint tint) => Palette.Alpha(LookColor(tint.Role), tint.Alpha);

        private static Color LookColor(LookShade shade) => Palette.Shade(LookColor(shade.Role), shade.Strength, shade.Alpha);

        /// <summary>
        /// Turns a y-down point with origin (430, 236) into an anchored position; (500, 300)
        /// becomes (70, -64).
        /// </summary>
        private static Vector2 TreeAreaPoint(double x, double y)
        {
            const double originX = 430.0;
            const double originY = 236.0;
            return new Vector2((float)(x - originX), (float)(-(y - originY)));
        }

        /// <summary>
        /// Caches the key in both directions, so repeated calls return the same string and
        /// `_nodeIdByFocusKey` can map a key back to its node.
        /// </summary>
        private static string NodeFocusKey(string nodeId)
        {
            if (_focusKeyByNodeId.TryGetValue(nodeId, out var key))
            {
                return key;
            }

            key = NodeFocusPrefix + nodeId;
            _focusKeyByNodeId[nodeId] = key;
            _nodeIdByFocusKey[key] = nodeId;
            return key;
        }

		/// <summary>
		/// Returns whether the move was handled.
		/// </summary>
		private static bool TryMoveTreeFocus(int dx, int dy)
		{
			if (_treeKeyRule == TreeKeyRule.None)
			{
				return false;
			}
			// With no current focus target, focus enters the tree at the selected node, or at the
			// grid's first tile when that node isn't on the grid.
			var current = _focusIndex >= 0 && _focusIndex < _focusTargets.Count ? _focusTargets[_focusIndex].Key : null;
			if (current == null)
			{
				return FocusTreeNode(TreeEntryNodeId(_selectedSkillTreeNodeId));
			}
			// On a sub-tab: down returns to the remembered node, up is handled and does nothing,
			// and sideways returns false.
			if (current.StartsWith(ClassFocusPrefix, StringComparison.Ordinal))
			{
				if (dy > 0)
				{
					FocusTreeNode(TreeEntryNodeId(_treeReturnNodeId));
					return true;
				}
				return dy < 0;
			}
			// Up from the inspector goes back to the selected node.
			if (dy < 0 && IsInspectorFocusKey(current))
			{
				return FocusTreeNode(_selectedSkillTreeNodeId);
			}
            if (!_nodeIdByFocusKey.TryGetValue(current, out var fromNodeId))
			{
				return false;
			}
			// Cone trees let the nav graph choose the next node, or send focus to the active tab.
			if (_treeKeyRule == TreeKeyRule.Cone)
			{
				var step = _treeNav.Step(fromNodeId, NavKey(dx, dy), null);
				if (step.Kind == SkillTreeNavStepKind.Node)
				{
					FocusTreeNode(step.NodeId);
				}
				else if (step.Kind == SkillTreeNavStepKind.Tab)
				{
                    FocusActiveClassTab(fromNodeId);
				}
				return true;
			}
			// In grid mode, a node missing from the grid isn't handled.
			var index = _tileGridIds.IndexOf(fromNodeId);
			if (index < 0)
			{
				return false;
			}
            // Vertical input wins when both are nonzero, and dx = dy = 0 falls through to Right.
            var key = dy < 0 ? TileGridKey.Up : dy > 0 ? TileGridKey.Down : dx < 0 ? TileGridKey.Left : TileGridKey.Right;
            // The new offset is applied even when the tile doesn't change. An Up move that stays
            // on the same tile hands focus to the tab strip.
            _tileGrid.Step(index, _tileGridOffset, key, out var next, out var offset);
			ApplyTileGridOffset(offset);
			if (next != index)
			{
				FocusTreeNode(_tileGridIds[next]);
			}
            else if (key == TileGridKey.Up)
            {
                FocusActiveClassTab(fromNodeId);
            }
            return true;
		}

		/// <summary>
		/// Vertical input is checked first; zero input maps to Other.
		/// </summary>
		private static SkillTreeNavKey NavKey(int dx, int dy)
		{
			if (dy < 0)
			{
				return SkillTreeNavKey.W;
			}
			if (dy > 0)
			{
				return SkillTreeNavKey.S;
			}
			return dx < 0 ? SkillTreeNavKey.A : dx > 0 ? SkillTreeNavKey.D : SkillTreeNavKey.Other;
		}

        /// <summary>
        /// Cone trees ask the nav graph for the entry node going down from nowhere. Grid mode keeps
        /// the preferred id if it is on the grid, else uses the first tile, and returns null when
        /// the grid is empty.
        /// </summary>
        private static string TreeEntryNodeId(string preferred)
        {
            if (_treeKeyRule == TreeKeyRule.Cone)
            {
                var step = _treeNav.Step(null, SkillTreeNavKey.S, preferred);
                return step.Kind == SkillTreeNavStepKind.Node ? step.NodeId : null;
            }
            return preferred != null && _tileGridIds.Contains(preferred)
                ? preferred
                : _tileGridIds.Count > 0 ? _tileGridIds[0] : null;
        }

        /// <summary>
        /// Returns false for a null id or an unregistered key. The grid scrolls before focus moves,
        /// and the nav sound plays only when the focus index changes.
        /// </summary>
        private static bool FocusTreeNode(string nodeId)
        {
            var index = nodeId != null ? FindFocusTarget(NodeFocusKey(nodeId)) : -1;
            if (index < 0)
            {
                return false;
            }
            ScrollTileIntoView(_focusTargets[index].Key);
            if (index != _focusIndex)
            {
                MenuAudio.PlayNav();
                SetFocusIndex(index, false);
            }
            return true;
        }

		// Scrolls the grid so the focused tile is in view.
		// Calls ApplyTileGridOffset.
		private static bool ScrollTileIntoView(string focusKey)
		{
			// Returns false outside grid mode or when the key isn't a tile currently on the grid.
			if (_treeKeyRule != TreeKeyRule.Grid || focusKey == null
				|| !_nodeIdByFocusKey.TryGetValue(focusKey, out var nodeId))
			{
				return false;
			}
			if (_tileGridIds.IndexOf(nodeId) < 0)
			{
				return false;
			}
			ApplyTileGridOffset(UpgradeTileGrid.RestoredOffset(in _tileGrid, _tileGridIds, nodeId, _tileGridOffset));
			return true;
		}

        /// <summary>
        /// Remembers the origin node so Down from the tab returns to it. Does nothing when the
        /// active tab key isn't registered.
        /// </summary>
        private static void FocusActiveClassTab(string fromNodeId)
		{
            var index = FindFocusTarget(_activeClassFocusKey);
            if (index < 0)
            {
                return;
            }
            _treeReturnNodeId = fromNodeId;
            MenuAudio.PlayNav();
            SetFocusIndex(index, false);
		}

		/// <summary>
		/// A previous selection counts as vanished only during a catalog redraw fallback, and only
		/// when there was a selected id.
		/// </summary>
		private static bool SelectionVanished(string previousNodeId)
		{
			return _catalogRedrawFallback && !string.IsNullOrEmpty(previousNodeId);
		}

		// The node a redraw may reselect across its trees: null when the node is a flat-catalog
		// node or cannot land on any shown tab.
		private static ZENRIRIXSkillTreeNodeDefinition ShownOnTabs(
			List<ZENRIRIXSkillTreeDefinition> trees,
			string nodeId)
		{
			if (string.IsNullOrEmpty(nodeId))
			{
				return null;
			}
			var node = ZENRIRIXUpgradeManager.GetSkillTreeNode(nodeId);
			if (node == null || node.FlatCatalog)
			{
				return null;
			}
			for (var i = 0; i < trees.Count; i++)
			{
				if (trees[i].Tree == node.Tree)
				{
					return node;
				}
			}
			return null;
		}

		private static ZENRIRIXSkillTreeNodeDefinition RedrawFocusedNode(
			List<ZENRIRIXSkillTreeDefinition> trees)
		{
			// Maps the pending focus key back to its node during a fallback redraw, then keeps
			// that node only when a shown tab holds it.
			var key = _pendingFocusKey;
			if (!_catalogRedrawFallback || string.IsNullOrEmpty(key)
				|| !_nodeIdByFocusKey.TryGetValue(key, out var nodeId))
			{
				return null;
			}
			return ShownOnTabs(trees, nodeId);
		}

		// A redraw must not leave _pendingFocusKey aimed at a target the next refocus pass
		// cannot find.
		private static void RetargetVanishedFocus(string firstNodeId)
		{
			var pending = _pendingFocusKey;
			if (!_catalogRedrawFallback
				|| string.IsNullOrEmpty(pending)
				|| FindFocusTarget(pending) >= 0)
			{
				return;
			}
			// A pending node key moves to the first node. A pending tab key moves to the active
			// tab, or to the first node when there is none. Other keys are left as they are.
			if (pending.StartsWith(NodeFocusPrefix, StringComparison.Ordinal))
			{
				_pendingFocusKey = NodeFocusKey(firstNodeId);
			}
			else if (pending.StartsWith(ClassFocusPrefix, StringComparison.Ordinal))
			{
				_pendingFocusKey = _activeClassFocusKey ?? NodeFocusKey(firstNodeId);
			}
		}

		// Re-draws the catalog the player was just on: the upgrades tab or its augments page,
		// then flashes a pending purchase.
		private static void ShowActiveUpgradeCatalog(bool shared, bool resetScroll = false)
		{
			// The flash key is cleared before the redraw runs, so it plays once, after the new
			// tiles exist.
			var flash = _pendingPurchaseFlashKey;
			_pendingPurchaseFlashKey = null;
			if (_augmentsActive)
			{
				showAugments(resetScroll);
			}
			else
			{
				showUpgrades(shared, resetScroll);
			}
			if (flash != null)
			{
				FlashPurchased(flash);
			}
		}

        // The display name of a tree, falling back to the enum name.
        private static string SkillTreeDisplayName(UpgradeTree tree)
        {
            // The first tree with a matching enum value gives the name.
            var trees = ZENRIRIXUpgradeManager.GetSkillTrees();
            for (var i = 0; i < trees.Count; i++)
            {
                if (trees[i].Tree == tree)
                {
                    return trees[i].DisplayName;
                }
            }
            return tree.ToString();
        }
    }
}
