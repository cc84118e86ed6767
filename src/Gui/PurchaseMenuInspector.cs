/*
 * The purchase menu's inspector: reset to a blank panel, a placeholder, the name, a band of
 * metrics, a status message, one action button registered for focus, labels, the hotbar cells and
 * the layout plan that sizes the preview against the description. RenderSkillTreeSelection draws
 * an upgrade node: its ranks, requirements and ability text, and a purchase button that buys the
 * next rank through ZENRIRIXUpgradeManager and says why a refused purchase failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        /// <summary>
        /// Every renderer calls this first so each render starts from a blank panel; later steps
        /// turn back on only what they bind. With no inspector view it does nothing.
        /// </summary>
        private static void ResetInspector()
        {
            InspectorView inspector = _inspector;
            if (inspector == null) return;
            // A running suit comparison is cancelled so it cannot write into the next item's
            // panel.
            if (_suitCompare != null) _suitCompare.Cancel();
            ClearInspectorFocusTargets();
            inspector.Name.text = string.Empty;
            inspector.MetricLine.text = string.Empty;
            inspector.StatusBand.gameObject.SetActive(false);
            inspector.InspectorMessage.text = string.Empty;
            foreach (TextMeshProUGUI label in new[] { inspector.Summary, inspector.AbilityStatus, inspector.AbilityControls, inspector.DescriptionFootnote })
            {
                label.text = string.Empty;
                label.gameObject.SetActive(false);
            }
            inspector.RequiresBlock.gameObject.SetActive(false);
            inspector.RankLine.gameObject.SetActive(false);
            inspector.LevelRows.gameObject.SetActive(false);
            inspector.PurchaseBtn.gameObject.SetActive(false);
            // Old click handlers are removed so a hidden button cannot still act for the item
            // shown before.
            inspector.PurchaseBtn.onClick.RemoveAllListeners();
            inspector.PurchaseNotice.text = string.Empty;
            inspector.PlayerPreview.gameObject.SetActive(false);
            // The hotbar cells are dropped here; BindHotbarCells allocates a new array when an
            // inventory node is drawn.
            _hotbarCells = null;
        }

        private static void RenderInspectorPlaceholder(string title, string message)
        {
            // The reset comes before the null check, so a missing view leaves nothing half drawn.
            ResetInspector();
            if (_inspector == null) return;
            SetInspectorName(title);
            SetInspectorMessage("InspectorPlaceholder", message, Palette.Dim);
            FinalizeInspectorLayout(InspectorLayoutMode.EmployeeFile);
        }

        /// <summary>
        /// Null becomes an empty name, and the name is upper-cased with invariant culture.
        /// </summary>
        private static void SetInspectorName(string name) => _inspector.Name.text = (name ?? string.Empty).ToUpperInvariant();

        /// <summary>Opens the band of label and value pairs under the name.</summary>
        private static void BeginInspectorMetrics(string bandName)
        {
            // The band object takes the caller's name and is cleared, so AddInspectorMetric starts
            // a fresh line.
            _inspector.StatusBand.name = bandName;
            _inspector.StatusBand.gameObject.SetActive(true);
            _inspector.MetricLine.text = string.Empty;
        }

        /// <summary>
        /// Each pair is TMP rich text, with the label in Dim and the value in the given colour.
        /// fixedWidth wraps the pair in a 0.6em monospace tag, so its characters take equal width.
        /// </summary>
        private static void AddInspectorMetric(string label, string value, Color color, bool fixedWidth = false)
        {
            string hex = ColorUtility.ToHtmlStringRGB(color);
            string pair = "<color=#" + ColorUtility.ToHtmlStringRGB(Palette.Dim) + ">" + label + "</color> <color=#" + hex + ">" + value + "</color>";
            if (fixedWidth) pair = "<mspace=0.6em>" + pair + "</mspace>";
            // The first pair after BeginInspectorMetrics gets no separator because the line was
            // emptied; each later pair is preceded by three spaces.
            _inspector.MetricLine.text += (_inspector.MetricLine.text.Length > 0 ? "   " : string.Empty) + pair;
        }

        private static void SetInspectorMessage(string name, string text, Color color)
        {
            TextMeshProUGUI message = _inspector.InspectorMessage;
            message.name = name;
            message.text = text;
            message.color = color;
        }

        private static Color PurchaseButtonBg(bool canAct) => canAct ? Palette.BtnActive : Palette.Alpha(Palette.Neutral, FillMuted);

        /// <summary>
        /// A price of zero or below reads FREE; any other price is formatted as currency.
        /// </summary>
        private static string FormatInspectorCost(int price) => price <= 0 ? "FREE" : FormatCurrencyPrice(price);

        /// <summary>
        /// int.MaxValue, which RenderSkillTreeSelection uses when there is no upgrade, prints "-".
        /// A price of 1 takes the singular word, so 1 gives "1 " plus the singular and 25 gives "25
        /// " plus the plural.
        /// </summary>
        private static string FormatCurrencyPrice(int price) =>
            price == int.MaxValue ? "-" : price.ToString(CultureInfo.InvariantCulture) + " " + (price == 1 ? CurrencySingular : CurrencyPlural);

        /// <summary>The inspector's one action button, focusable as "inspector:" plus the id.</summary>
        private static void BindInspectorAction(string name, string label, Color labelColor, Color background, bool interactable, string id, Action onClick)
        {
            InspectorView inspector = _inspector;
            Button button = inspector.PurchaseBtn;
            button.name = name;
            button.gameObject.SetActive(true);
            inspector.PurchaseBtnLabel.text = label;
            inspector.PurchaseBtnLabel.color = labelColor;
            inspector.PurchaseBtnImage.color = background;
            // This must come after the label colour is set above, because it rescales that
            // colour's alpha. Setting the colour afterwards would undo the dimming of a disabled
            // button.
            SetPurchaseButtonInteractable(button, inspector.PurchaseBtnLabel, interactable);
            button.onClick.RemoveAllListeners();
            // The old listeners are removed again here, so a renderer that skipped ResetInspector
            // still ends up with exactly one handler.
            button.onClick.AddListener(() => onClick());
            RegisterInspectorAction(button, id);
        }

        /// <summary>A disabled action still takes focus, so its key hint can say why nothing happens.</summary>
        private static void SetPurchaseButtonInteractable(Button button, TMP_Text label, bool interactable)
        {
            button.interactable = interactable;
            // Only the label's alpha changes: it is full when interactable and FillSoft otherwise,
            // and the hue set by the caller is kept.
            if (label != null) label.color = Palette.Alpha(label.color, interactable ? 1f : FillSoft);
        }

        private static void ShowInspectorLabel(TextMeshProUGUI label, string text)
        {
            label.text = text;
            // A null or empty text hides the label, so empty sections take no space.
            label.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Null gives None; a node in the flat catalog gives Catalog, and any other node gives
        /// ClassTree.
        /// </summary>
        private static InspectorNodeKind InspectorKindOf(ZENRIRIXSkillTreeNodeDefinition node) =>
            node == null ? InspectorNodeKind.None : node.FlatCatalog ? InspectorNodeKind.Catalog : InspectorNodeKind.ClassTree;

        /// <summary>One hotbar cell per slot the owned rank unlocks; the next rank's slot is dimmed.</summary>
        private static void BindHotbarCells(InspectorView inspector, int owned, bool moreToCome)
        {
            int unlocked = NativeInventoryModel.GetUnlockedSlotCount(owned);
            // For example, two owned ranks with more to come give 6 unlocked and 7 shown: cells 1
            // to 6 are gold and cell 7 is dim. A maxed node shows only the unlocked cells.
            int shown = moreToCome ? NativeInventoryModel.GetUnlockedSlotCount(owned + 1) : unlocked;
            _hotbarCells = new Image[1, shown];
            for (int i = 0; i < shown; i++)
            {
                var cell = new GameObject("HotbarCell_" + (i + 1), typeof(RectTransform));
                // worldPositionStays is false, so each new cell takes its local layout under the
                // status band.
                cell.transform.SetParent(inspector.StatusBand.transform, false);
                Image image = cell.AddComponent<Image>();
                image.color = i < unlocked ? Palette.Gold : Palette.Dim;
                _hotbarCells[0, i] = image;
            }
        }

        private static void FinalizeInspectorLayout(InspectorLayoutMode mode)
        {
            InspectorView inspector = _inspector;
            // Without a view or rect, no layout is planned, and the HUD and footer are left
            // untouched.
            if (inspector?.Rect == null) return;
            // The resize component is reused only while it belongs to the current inspector root.
            // Otherwise it is fetched from that root or added to it.
            if (_inspectorPreviewResize == null || _inspectorPreviewResize.gameObject != inspector.Root)
                _inspectorPreviewResize = inspector.Root.GetComponent<InspectorPreviewResize>() ?? inspector.Root.AddComponent<InspectorPreviewResize>();
            // The plan is sized against the employee file's content height, which is zero when
            // there is no content.
            _inspectorPreviewResize.Begin(inspector, mode, PlayerPreviewFraming.PlanLayout(mode, inspector.EmployeeFileScroll.content != null ? inspector.EmployeeFileScroll.content.rect.height : 0f));
            // Every finished render marks the HUD surface dirty and rewrites the footer hint.
            MarkHudSurfaceDirty();
            WriteFooterHint();
        }

        private static void ApplyInspectorLayoutPlan(InspectorView inspector, InspectorPreviewLayoutPlan plan)
        {
            Apply(inspector.PlayerPreviewLayout, plan.Preview);
            Apply(inspector.DescScrollLayout, plan.DescScroll);
            Apply(inspector.EmployeeFileScrollLayout, plan.EmployeeFileScroll);

            static void Apply(LayoutElement element, LayoutBoxSpec spec)
            {
                // A missing layout element is skipped, so the other boxes are still applied.
                if (element == null) return;
                element.minHeight = spec.MinHeight;
                element.preferredHeight = spec.PreferredHeight;
                element.flexibleHeight = spec.FlexibleHeight;
            }
        }

        // ---------------------------------------------------------------- upgrade nodes

        /// <summary>Selects a node and draws it in the inspector with its purchase button.</summary>
        private static void RenderSkillTreeSelection(ZENRIRIXSkillTreeNodeDefinition node, ZENRIRIXUpgradeNode upgrade)
        {
            // A null node leaves the selection and the inspector as they were.
            if (node == null) return;
            _selectedSkillTreeNodeId = node.UpgradeId;
            currentSelection = upgrade;
            EmphasizeRequirements(node.UpgradeId);
            ResetInspector();
            SetInspectorName(node.DisplayName);
            // Without an upgrade there is 1 rank, 0 owned and a price of int.MaxValue. That price
            // makes canAfford false and prints "-". With MaxUpgrade 2 there are 3 ranks, and
            // owning 3 counts as maxed.
            int owned = upgrade?.GetCurrentLevel() ?? 0;
            int ranks = upgrade == null ? 1 : upgrade.MaxUpgrade + 1;
            int price = upgrade == null ? int.MaxValue : ComputeEffectivePrice(upgrade);
            int wallet = SafeCurrency();
            UpgradeLock lockReason = upgrade == null ? UpgradeLock.None : ZENRIRIXUpgradeManager.GetUpgradeLock(node, owned);
            bool locked = lockReason != UpgradeLock.None;
            bool maxed = owned >= ranks;
            bool canAfford = price != int.MaxValue && wallet >= price;
            // The two lock flags are read as separate bits of lockReason, so both can be set at
            // once.
            var lockState = new SkillTreeLockState
            {
                GateLocked = (lockReason & UpgradeLock.Gate) != 0,
                PrerequisiteLocked = (lockReason & UpgradeLock.Requires) != 0,
                GateRequirement = node.GateRequirement,
            };

            BindRequirementsBlock(node, lockState);
            UpgradeCopy copy = UpgradeCopyVariants.TryGetValue(node.UpgradeId, out Func<UpgradeCopy> variant) ? variant() : null;
            var levels = new List<UpgradeLevelDetail>(ranks);
            // With 1 owned of 3 ranks, tier 1 is complete, tier 2 is next and tier 3 is neither.
            // Prices below zero are clamped to 0, and tiers without copy read "Rank n".
            for (int i = 0; i < ranks; i++)
            {
                levels.Add(new UpgradeLevelDetail
                {
                    Tier = i + 1,
                    Complete = i < owned,
                    Next = i == owned,
                    Price = upgrade == null ? int.MaxValue : Math.Max(0, upgrade.NextRankPrice(i)),
                    Effect = copy != null && i < copy.TierEffects.Length ? copy.TierEffects[i] : "Rank " + (i + 1),
                });
            }
            BindUpgradeLevelDetails(levels, copy?.Summary, null, Palette.Accent, locked, canAfford, false, node.UpgradeId, price);
            BindAbilityInspectorText(node.UpgradeId);

            // Maxed wins over everything. "TIER LOCKED" needs lockReason to equal Gate alone, so a
            // node locked by both gate and requirements reads "REQUIRES UPGRADES".
            string status = maxed ? "MAXED" : lockReason == UpgradeLock.Gate ? "TIER LOCKED" : locked ? "REQUIRES UPGRADES" : canAfford ? "AVAILABLE" : "NOT ENOUGH " + CurrencyPlural;
            SetInspectorMessage("UpgradeInspectorMessage", status, maxed ? Palette.Gold : locked || !canAfford ? Palette.Warning : Palette.Body);
            // _purchasing is checked when the node is drawn and again in the click handler, so a
            // second click while a purchase is running is refused.
            bool canAct = upgrade != null && !maxed && !locked && canAfford && !_purchasing;
            // With 1 rank owned, the label reads "BUY RANK 2 - " followed by the price.
            string action = maxed ? "MAXED" : "BUY RANK " + (owned + 1) + " - " + FormatPurchasePrice(price);
            string upgradeId = node.UpgradeId;
            BindInspectorAction("UpgradeAction", action, canAct ? Palette.Accent : Palette.Warning, PurchaseButtonBg(canAct), canAct, "upgrade", delegate
            {
                if (!canAct || _purchasing) { MenuAudio.PlayDeny(); return; }
                _purchasing = true;
                // The barrier layout is recorded before the purchase only while augments are
                // inactive; otherwise it is cleared.
                _pendingBarrierBefore = _augmentsActive ? null : _barrierLayout;
                ZENRIRIXUpgradePurchaseResult result;
                // The finally block clears _purchasing even when Purchase throws, so later clicks
                // are not refused forever.
                try { result = ZENRIRIXUpgradeManager.Purchase(upgradeId, price); }
                finally { _purchasing = false; }
                if (result == ZENRIRIXUpgradePurchaseResult.Purchased)
                {
                    MenuAudio.PlayPurchase();
                    _pendingPurchaseFlashKey = NodeFocusKey(upgradeId);
                    _purchaseNotice = null;
                }
                else
                {
                    MenuAudio.PlayDeny();
                    // A refusal notice is built from the humanized name of the result. It is tied
                    // to this upgrade and expires after PurchaseNoticeDuration.
                    _purchaseNotice = "PURCHASE REFUSED: " + Humanize(result.ToString()).ToUpperInvariant();
                    _purchaseNoticeUpgradeId = upgradeId;
                    _purchaseNoticeUntil = Time.unscaledTime + PurchaseNoticeDuration;
                }
                RefreshCurrencyDisplay();
                // The catalog is redrawn after either outcome, so the owned ranks, the wallet and
                // the notice below come from fresh state.
                ShowActiveUpgradeCatalog(false);
            });
            // The stored notice is shown only for the upgrade that was refused and only until it
            // expires. Selecting another node, or waiting, hides it.
            if (_purchaseNotice != null && _purchaseNoticeUpgradeId == upgradeId && Time.unscaledTime < _purchaseNoticeUntil)
            {
                _inspector.PurchaseNotice.text = _purchaseNotice;
                _inspector.PurchaseNotice.color = _purchaseNoticeColor;
            }
            FinalizeInspectorLayout(InspectorLayoutMode.UpgradeSplit);
        }

        /// <summary>Puts a pooled node's parts back where the prefab placed them.</summary>
        private static void RestoreTreeGeometry(Transform node)
        {
            // Later calls replay the geometry recorded on the first call. The first call only
            // records, so it must happen while the node still has its prefab layout.
            if (TreeGeometry.TryGetValue(node, out Action restore))
            {
                restore();
                return;
            }
            var saved = new List<(RectTransform rect, Vector2 min, Vector2 max, Vector2 position, Vector2 size)>();
            // Inactive parts are included, so parts that are shown later are also put back.
            foreach (RectTransform part in node.GetComponentsInChildren<RectTransform>(true))
                saved.Add((part, part.anchorMin, part.anchorMax, part.anchoredPosition, part.sizeDelta));
            TreeGeometry[node] = () =>
            {
                foreach (var part in saved)
                {
                    // Parts destroyed since they were recorded are skipped.
                    if (part.rect == null) continue;
                    part.rect.anchorMin = part.min;
                    part.rect.anchorMax = part.max;
                    part.rect.anchoredPosition = part.position;
                    part.rect.sizeDelta = part.size;
                }
            };
        }

        private static Texture2D LoadUpgradeIconTexture(string iconKey) => UpgradeIconLoader.LoadUpgradeIconTexture(iconKey);

        /// <summary>The texture's part that fills the icon's rect without stretching.</summary>
        private static Rect FitIconUvRect(Texture texture, RectTransform rect)
        {
            Rect size = rect.rect;
            // The rect's size is clamped to at least 1 on each side, so a collapsed rect still
            // gives a fit. The fit starts from the full 0 to 1 texture range.
            TagRect fit = UpgradeIconFit.Fit(0, 0, 1, 1, texture.width, texture.height, Math.Max(1f, size.width), Math.Max(1f, size.height));
            // Left and Top become the Rect's x and y, and Width and Height its size.
            return new Rect((float)fit.Left, (float)fit.Top, (float)fit.Width, (float)fit.Height);
        }
    }
}
