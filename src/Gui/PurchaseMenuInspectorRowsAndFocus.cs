/*
 * Fills the upgrade inspector's requirement, rank and stat rows and its ability status, and moves
 * keyboard and controller focus across catalog tiles and inspector buttons. The binding methods
 * read the shared _inspector view and reuse their rows through TemplateList instances, which are
 * rebuilt only when the inspector instance changes. Focus targets sit in one shared _focusTargets
 * list with row and column coordinates. _focusIndex points into that list, _ringTarget holds the
 * single target wearing the ring, and _pendingFocusKey carries a selection across a clear so that
 * CommitFocusTargets can restore it after layout. HandleKeyboardNavigation turns key presses into
 * section cycling, MoveFocus steps or activation, and scale fitting, scroll save and restore, and
 * perk marks on tree nodes sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LethalCompanyInputUtils.Api;
using DunGen;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using MelvoDex.Patches;
using MelvoDex.UITheme;
using MelvoDex.UpgradeRuntime;

namespace MelvoDex.Gui;

public partial class PurchaseMenu
{
    /// <summary>
    /// Only class-tree nodes get a requirements block; other kinds, or a missing inspector, return
    /// before any row work. The block is shown only when InspectorRequirements.Rows returns at
    /// least one row, so an empty result leaves it as it was.
    /// </summary>
    static void BindRequirementsBlock(MelvoDex.Upgrades.ZENRIRIXSkillTreeNodeDefinition skillNode, SkillTreeLockState lockState)
    {
        InspectorView inspector = _inspector;
        InspectorNodeKind kind = InspectorKindOf(skillNode);
        if (inspector == null || kind != InspectorNodeKind.ClassTree) return;

        IReadOnlyList<string> prerequisites = skillNode.PrerequisiteUpgradeIds;
        // One requirement per prerequisite id, in the node's own order, each paired with that
        // upgrade's current level.
        List<InspectorRequirement> requirements = new(prerequisites.Count);
        for (int i = 0; i < prerequisites.Count; i++)
            requirements.Add(new InspectorRequirement(MelvoDex.Upgrades.ZENRIRIXUpgradeManager.GetUpgradeDisplayName(prerequisites[i]),
                MelvoDex.Upgrades.ZENRIRIXUpgradeManager.GetLevel(prerequisites[i])));
        // The gate requirement is passed only while the gate is locked and is 0 otherwise. The
        // final flag tells Rows whether the node belongs to the Single tree.
        IReadOnlyList<InspectorRequirementRow> rows = InspectorRequirements.Rows(kind,
            requirements,
            lockState.GateLocked ? skillNode.GateRequirement : 0,
            lockState.GateInvestment,
            skillNode.Tree == MelvoDex.Upgrades.UpgradeTree.Single);
        if (rows.Count == 0) return;

        // The row list is tied to one inspector instance. A new inspector gets a fresh
        // TemplateList built from its own template rather than reusing rows cloned from the old
        // one.
        if (_requiresRowListOwner != inspector)
        {
            _requiresRowList = new TemplateList<RequiresRowView>(inspector.RequiresRowTemplate);
            _requiresRowListOwner = inspector;
        }
        // Rows are named 1-based in display order, and each visible row is read from rows at the
        // same index.
        IReadOnlyList<RequiresRowView> visible = _requiresRowList.Show(rows.Count, row => new RequiresRowView(row));
        for (int i = 0; i < visible.Count; i++)
        {
            InspectorRequirementRow requirement = rows[i];
            _requiresRowList.Name(i, (i + 1).ToString());
            // Met requirements fade to Dim while unmet ones stay in Body colour, so the
            // outstanding items stand out.
            visible[i].Diamond.color = requirement.Met ? Palette.Dim : Palette.Body;
            visible[i].Name.text = requirement.Name;
            visible[i].Name.color = requirement.Met ? Palette.Dim : Palette.Body;
        }
        inspector.RequiresBlock.gameObject.SetActive(true);
    }

    /// <summary>
    /// A null or empty levels list leaves the inspector untouched. Owned ranks are counted from the
    /// Complete flags, and the effect strings are classified into a form. That form chooses between
    /// one row per stat (Number) and one row per rank (every other form).
    /// </summary>
    static void BindUpgradeLevelDetails(List<UpgradeLevelDetail> levels, string summaryText, string footnote,
        Color accent, bool locked, bool canAfford, bool waitingForHost, string upgradeId, int effectivePrice)
    {
        InspectorView inspector = _inspector;
        if (inspector == null || levels == null || levels.Count == 0) return;
        if (!string.IsNullOrWhiteSpace(summaryText))
            ShowInspectorLabel(inspector.Summary, "<line-height=29>" + UpgradeLevelCopy.EnsurePeriod(summaryText));
        if (!string.IsNullOrWhiteSpace(footnote))
            ShowInspectorLabel(inspector.DescriptionFootnote, "(i) " + footnote.Trim());

        if (_levelRowListOwner != inspector)
        {
            _levelRowList = new TemplateList<LevelRowView>(inspector.LevelRowTemplate);
            _rankPipList = new TemplateList<RankPipView>(inspector.RankPipTemplate);
            _levelRowListOwner = inspector;
        }

        // Null effects become empty strings so that Classify sees exactly one entry per level.
        // owned counts Complete levels wherever they sit in the list.
        string[] effects = new string[levels.Count];
        int owned = 0;
        for (int i = 0; i < levels.Count; i++)
        {
            effects[i] = levels[i].Effect ?? string.Empty;
            if (levels[i].Complete) owned++;
        }
        // The stats output is used only in the Number branch further down.
        UpgradeRankFormKind form = UpgradeRankForm.Classify(effects, out IReadOnlyList<UpgradeRankStat> stats);

        // With 2 of 5 levels complete this reads RANK 2/5.
        string rankText = "RANK " + owned + "/" + levels.Count;
        TextMeshProUGUI name = inspector.Name;
        float nameBoxWidth = name.rectTransform.rect.width;
        // The rank joins the title only when three things hold: rich text is on, the title plus 12
        // px fits in 68% of the name box, and the shrunken rank fits within FillGhost of the box
        // width. For example, a 300 px box needs a title narrower than 192 px. Otherwise the rank
        // gets its own line with pips.
        if (name.richText && name.GetPreferredValues(name.text).x + 12f < nameBoxWidth * 0.68f
            && name.GetPreferredValues("<size=76%>" + rankText + "</size>").x <= nameBoxWidth * FillGhost)
        {
            // A short name carries its rank on the title line instead of a second row.
            name.text += "<pos=69%><size=76%>" + rankText + "</size>";
        }
        else
        {
            BindRankLine(inspector, owned, levels.Count, accent);
        }

        // True only for the id extra_inventory_slot with at most three levels. It adds a HOTBAR
        // metric and the hotbar cells.
        bool extraSlotHereAndToCome = upgradeId == "extra_inventory_slot" && levels.Count <= 3;
        // The cost shows only for the Number form, only when the upgrade is locked or
        // unaffordable, not while waiting for the host, and not when effectivePrice is
        // int.MaxValue.
        bool showCost = form == UpgradeRankFormKind.Number
            && (locked || !canAfford) && !waitingForHost && effectivePrice != int.MaxValue;
        if (extraSlotHereAndToCome || showCost)
        {
            // The hotbar and cost metrics share the band opened here.
            BeginInspectorMetrics("UpgradeStatusBand");
            if (extraSlotHereAndToCome)
            {
                // The unlocked slot count at the owned rank. While a rank remains, an arrow and
                // the count one rank higher follow it.
                string hotbar = NativeInventoryModel.GetUnlockedSlotCount(owned).ToString();
                if (owned < levels.Count)
                    hotbar += " -> " + NativeInventoryModel.GetUnlockedSlotCount(owned + 1);
                AddInspectorMetric("HOTBAR", hotbar, Palette.Body, true);
            }
            if (showCost) AddInspectorMetric("COST", FormatPurchasePrice(effectivePrice), Palette.Body, true);
            // The last argument tells the cells whether a further rank remains.
            if (extraSlotHereAndToCome) BindHotbarCells(inspector, owned, owned < levels.Count);
        }

        if (form == UpgradeRankFormKind.Number)
        {
            // One row per stat rather than per level. Each row shows the stat's value at the owned
            // rank and at the next rank.
            IReadOnlyList<LevelRowView> visibleStats = _levelRowList.Show(stats.Count, row => new LevelRowView(row));
            for (int index = 0; index < visibleStats.Count; index++)
            {
                _levelRowList.Name(index, (index + 1).ToString());
                // For lethal_hands_training the value column reads OFF before the first rank
                // instead of being hidden.
                BindStatRow(visibleStats[index], stats[index], owned, accent, locked,
                    upgradeId == "lethal_hands_training");
            }
        }
        else
        {
            // One row per level, named by its Tier rather than by its position.
            IReadOnlyList<LevelRowView> visibleRanks = _levelRowList.Show(levels.Count, row => new LevelRowView(row));
            for (int index = 0; index < visibleRanks.Count; index++)
            {
                UpgradeLevelDetail level = levels[index];
                _levelRowList.Name(index, level.Tier.ToString());
                BindRankRow(visibleRanks[index], level, form == UpgradeRankFormKind.Single, accent, locked, canAfford);
                // While waiting for the host, the cost column is switched off after BindRankRow
                // may have turned it on.
                if (waitingForHost) visibleRanks[index].LevelCost.gameObject.SetActive(false);
            }
        }
        inspector.LevelRows.gameObject.SetActive(true);
    }

    /// <summary>RANK owned/ranks with one pip per rank, for a title too long to share
    /// its row with the rank.</summary>
    static void BindRankLine(InspectorView inspector, int owned, int ranks, Color accent)
    {
        // The label dims while nothing is owned. Pips below owned get the filled sprite in the
        // accent colour, so owning 2 of 4 gives two filled pips and two hollow ones.
        inspector.RankLabel.text = "RANK " + owned + "/" + ranks;
        inspector.RankLabel.color = owned > 0 ? Palette.Body : Palette.Dim;
        IReadOnlyList<RankPipView> visible = _rankPipList.Show(ranks, pip => new RankPipView(pip));
        for (int index = 0; index < visible.Count; index++)
        {
            _rankPipList.Name(index, (index + 1).ToString());
            bool filled = index < owned;
            visible[index].RootImage.sprite = PlayerMenuBundle.Sprite(filled ? "sprites/pip-filled" : "sprites/pip-hollow");
            visible[index].RootImage.color = filled ? accent : Palette.Dim;
        }
        inspector.RankLine.gameObject.SetActive(true);
    }

    /// <summary>A stat row: the label, the owned value (or OFF), and the next value
    /// or MAX.</summary>
    static void BindStatRow(LevelRowView row, UpgradeRankStat stat, int owned, Color accent, bool locked, bool offBeforeUnlock)
    {
        // Values[k] is the stat after rank k+1, so count is the number of ranks the stat covers.
        int count = stat.Values.Length;
        row.RootImage.color = Color.clear;
        row.LevelEffect.text = "<line-height=21>" + stat.Label.ToUpperInvariant();
        row.LevelEffect.color = Palette.Body;

        // With no rank owned, the value column is hidden unless offBeforeUnlock is set, in which
        // case it reads OFF.
        bool valueShown = owned > 0 || offBeforeUnlock;
        row.LevelValue.gameObject.SetActive(valueShown);
        if (valueShown)
        {
            // Owned ranks index Values by owned-1, so owning 2 ranks shows Values[1].
            row.LevelValue.text = owned == 0 ? "OFF" : stat.Values[owned - 1].ToUpperInvariant();
            row.LevelValue.color = Palette.RowButtonText;
        }
        row.LevelNext.gameObject.SetActive(true);
        // With three values, owning 1 shows Values[0] and then an arrow to Values[1]; owning 3
        // reads MAX. The next value dims when the stat is maxed or the upgrade is locked.
        bool levelMaxed = owned >= count;
        row.LevelNext.text = levelMaxed ? "MAX" : "<alpha=#80>-></color> " + stat.Values[owned].ToUpperInvariant();
        row.LevelNext.color = levelMaxed || locked ? Palette.Dim : accent;
        // Stat rows carry neither a cost nor a tick.
        row.LevelCost.gameObject.SetActive(false);
        row.LevelTick.gameObject.SetActive(false);
    }

    static void BindRankRow(LevelRowView row, UpgradeLevelDetail detail, bool single, Color accent, bool locked, bool canAfford)
    {
        // available means this is the next rank and the upgrade is not locked. The mark colour is
        // RowButtonText for an owned rank, accent for the available one and Dim for everything
        // else.
        bool available = detail.Next && !locked;
        Color mark = detail.Complete ? Palette.RowButtonText : available ? accent : Palette.Dim;
        row.RootImage.color = Color.clear;

        // One column: the rank number, bold for an owned rank and the one offered next,
        // then the effect.
        string tierLabel = single ? string.Empty
            : (detail.Complete || available ? "<b>" + detail.Tier + "</b>" : detail.Tier.ToString()) + "<indent=22>";
        // Single-form rows read UNLOCK with no tier number. Other rows trim whitespace and
        // trailing periods and then upper-case, so " Faster run. " becomes "FASTER RUN".
        string effectText = single ? "UNLOCK" : (detail.Effect ?? string.Empty).Trim().TrimEnd('.').ToUpperInvariant();
        row.LevelEffect.text = "<line-height=21>" + tierLabel + effectText;
        row.LevelEffect.color = mark;

        row.LevelValue.gameObject.SetActive(false);
        row.LevelNext.gameObject.SetActive(false);

        // One column per meaning: the cost while it is still to come, the tick once
        // owned. A rank line never wears both.
        row.LevelCost.gameObject.SetActive(!detail.Complete);
        row.LevelTick.gameObject.SetActive(detail.Complete);
        if (detail.Complete)
        {
            row.LevelTick.color = mark;
            return;
        }
        // An owned rank returned above, so only ranks still to come reach the price.
        row.LevelCost.text = FormatCurrencyPrice(detail.Price);
        // Warning colour marks only the next available rank when it can't be afforded. Later ranks
        // keep their mark colour.
        row.LevelCost.color = available && !canAfford ? Palette.Warning : mark;
    }

    /// <summary>Shows the ability's control tip and its live status line.</summary>
    static void BindAbilityInspectorText(string id)
    {
        // The control tip and the status line are each shown only when their text is non-empty.
        InspectorView inspector = _inspector;
        if (inspector == null) return;
        string controls = AbilityControlTips.Instruction(id);
        if (!string.IsNullOrEmpty(controls))
            ShowInspectorLabel(inspector.AbilityControls, controls);
        string status = AbilityInspectorStatus.Describe(id);
        if (string.IsNullOrEmpty(status)) return;
        TextMeshProUGUI line = inspector.AbilityStatus;
        ShowInspectorLabel(line, status);
        // One AbilityStatusText is kept per label. It is added on first use and rebound to the
        // current id on later calls.
        AbilityStatusText live = line.GetComponent<AbilityStatusText>();
        if (live == null) live = line.gameObject.AddComponent<AbilityStatusText>();
        live.Bind(line, id);
    }

    // ------------------------------------------------------------------
    // Keyboard / controller navigation of the catalog and inspector.
    //
    // Each tile and inspector button is registered with its row and column
    // so up/down/left/right can walk between them; the focused one wears
    // the focus ring.
    // ------------------------------------------------------------------

    static void ClearFocusTargets()
    {
        // The focused key survives the clear so the redraw can restore it.
        if (_focusIndex >= 0 && _focusIndex < _focusTargets.Count)
            _pendingFocusKey = _focusTargets[_focusIndex].Key;
        // The ring is hidden while _ringTarget still refers to a target from the list about to be
        // cleared.
        HideFocusRing();
        HideTooltip();
        _focusTargets.Clear();
        _focusIndex = -1;
        // The tree key rule is reset along with the targets.
        _treeKeyRule = TreeKeyRule.None;
    }

    /// <summary>
    /// Unlike ClearFocusTargets, this also drops the pending key. It nulls _ringTarget without
    /// calling SetTargetFocus and leaves the tooltip alone.
    /// </summary>
    internal static void ClearKeyboardFocus()
    {
        _focusTargets.Clear();
        _focusIndex = -1;
        _pendingFocusKey = null;
        _ringTarget = null;
        _invokingFocusedButton = false;
    }

    /// <summary>
    /// A target with a null rect is ignored. Row and Col are the grid coordinates the Find methods
    /// search, and any Animator on the rect drives the ring visual.
    /// </summary>
    static void RegisterFocusTarget(string key, RectTransform rect, Button button, int row, int col, ScrollRect scroller = null,
        Action<bool> onFocusChanged = null)
    {
        if (rect == null) return;
        // Focus follows the stable key, so a redraw that replaces the tree keeps its selection.
        FocusTarget target = new()
        {
            Key = key,
            Rect = rect,
            Button = button,
            Row = row,
            Col = col,
            Scroller = scroller,
            Animator = rect.GetComponent<Animator>(),
            OnFocusChanged = onFocusChanged,
        };
        _focusTargets.Add(target);
        if (button != null)
        {
            // The key is captured so that a click focuses this target by key, looked up again in
            // whichever list is current. When _invokingFocusedButton is false the click switches
            // input to mouse and hides the ring.
            string capturedKey = key;
            button.onClick.AddListener(() =>
            {
                if (!_invokingFocusedButton) SetActiveInputDevice(PlayerMenuInputDevice.Mouse);
                FocusByKey(capturedKey, scrollIntoView: false);
                // A mouse click moves the selection without showing the ring.
                if (!_invokingFocusedButton) HideFocusRing();
            });
        }
    }

    /// <summary>Called once after layout: restores the pending focus key, if any.</summary>
    static void CommitFocusTargets()
    {
        // The pending key is cleared before FocusByKey, which stores it again if the key still has
        // no target.
        if (string.IsNullOrEmpty(_pendingFocusKey)) return;

        string key = _pendingFocusKey;
        _pendingFocusKey = null;
        // A restore scrolls only when a focused button is being invoked.
        FocusByKey(key, scrollIntoView: _invokingFocusedButton);
        // With _catalogRedrawFallback set, the tile for the same key is also scrolled through the
        // catalog's own path.
        if (_catalogRedrawFallback) ScrollTileIntoView(key);
    }

    static void FocusByKey(string key, bool scrollIntoView)
    {
        if (string.IsNullOrEmpty(key)) return;
        int index = FindFocusTarget(key);
        if (index >= 0) SetFocusIndex(index, scrollIntoView);
        else _pendingFocusKey = key; // Not registered yet: kept for the next commit.
    }

    /// <summary>
    /// An out-of-range index clears focus. The ring shows only when the keyboard is the active
    /// input or a focused button is being invoked, so focus moved by the mouse stays invisible. The
    /// footer hint is rewritten in either case.
    /// </summary>
    static void SetFocusIndex(int index, bool scrollIntoView)
    {
        if (index < 0 || index >= _focusTargets.Count)
        {
            _focusIndex = -1;
            HideFocusRing();
            WriteFooterHint();
            return;
        }
        _focusIndex = index;
        FocusTarget target = _focusTargets[index];
        if (_activeInputDevice == PlayerMenuInputDevice.Keyboard || _invokingFocusedButton)
            ShowFocusRing(target);
        if (scrollIntoView) ScrollFocusIntoView(target);
        WriteFooterHint();
    }

    /// <summary>The ring holds one target at a time.</summary>
    static void ShowFocusRing(FocusTarget target)
    {
        // Switching to another target turns the old one off first, so at most one target has focus
        // set. Showing the same target again skips the hide.
        if (!ReferenceEquals(_ringTarget, target)) HideFocusRing();
        _ringTarget = target;
        SetTargetFocus(target, true);
    }

    static void HideFocusRing()
    {
        FocusTarget target = _ringTarget;
        // _ringTarget is nulled before the visual update, so a second HideFocusRing call does
        // nothing.
        if (target == null) return;
        _ringTarget = null;
        SetTargetFocus(target, false);
    }

    static void SetTargetFocus(FocusTarget target, bool focused)
    {
        // A target whose Rect compares null gets no animator or callback update.
        if (target.Rect == null) return;
        PlayerMenuBinder.SetFocus(target.Animator, focused);
        target.OnFocusChanged?.Invoke(focused);
    }

    /// <summary>Catalog tiles scroll through their own path; any other target is centred
    /// in its ScrollRect.</summary>
    static void ScrollFocusIntoView(FocusTarget target)
    {
        // ScrollTileIntoView returns true when it handled the key, which ends the method there.
        if (ScrollTileIntoView(target?.Key)) return;

        ScrollRect scroll = target?.Scroller;
        if (scroll == null || target.Rect == null) return;
        // A pending restore must not undo this move.
        if (scroll is MenuScrollRect stepped) stepped.CancelPendingRestore();

        RectTransform content = scroll.content;
        RectTransform viewport = scroll.viewport;
        if (content == null || viewport == null) return;
        float contentHeight = content.rect.height;
        float viewportHeight = viewport.rect.height;
        float scrollable = contentHeight - viewportHeight;
        // Content no more than 1 px taller than the viewport needs no scrolling.
        if (scrollable <= 1f) return;

        // World point of the target's centre, projected into the scroll content's local
        // space so anchoring and nested content transforms are accounted for.
        Vector3 world = target.Rect.TransformPoint(target.Rect.rect.center);
        Vector2 local = content.InverseTransformPoint(world);
        // targetTopOffset is the distance from the content's top edge down to the target's centre.
        // Subtracting half the viewport centres the target, clamped to the scroll range. For
        // example, content 1000 and viewport 400 give scrollable 600, and a centre 700 below the
        // top gives offset 500 and a normalized position of 1 − 500/600 ≈ 0.17, where 1 is the
        // top.
        float targetTopOffset = content.rect.yMax - local.y;
        float offset = Mathf.Clamp(targetTopOffset - viewportHeight * 0.5f, 0f, scrollable);
        scroll.verticalNormalizedPosition = 1f - offset / scrollable;
    }

    internal static void HandleKeyboardNavigation()
    {
        if (_root == null) return;
        // A focused text field keeps the keyboard.
        if (IsTextInputFocused()) return;
        // A null Keybinds hands null bindings to WasPressed.
        IngameKeybinds keybinds = Plugin.Keybinds;
        if (ModalPopupOpen)
        {
            // While a popup waits, Select only dismisses it.
            if (UpgradeInput.WasPressed(keybinds?.PlayerMenuSelect)) DismissModalPopup();
            return;
        }
        // Only one action runs per call. The first pressed binding in this order wins, and each
        // one makes the keyboard the active input before acting.
        if (UpgradeInput.WasPressed(keybinds?.PlayerMenuInspector))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            ToggleInspectorFocus();
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuPreviousSection))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            CycleSection(-1);
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuNextSection))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            CycleSection(1);
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuUp))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            // dy −1 is up, because row numbers grow downward.
            MoveFocus(0, -1);
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuDown))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            MoveFocus(0, 1);
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuLeft))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            MoveFocus(-1, 0);
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuRight))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            MoveFocus(1, 0);
        }
        else if (UpgradeInput.WasPressed(keybinds?.PlayerMenuSelect))
        {
            SetActiveInputDevice(PlayerMenuInputDevice.Keyboard);
            ActivateFocusedTarget();
        }
    }

    static void MoveFocus(int dx, int dy)
    {
        if (_focusTargets.Count == 0) return;

        // Tree movement comes first; otherwise the row-and-column graph below.
        if (TryMoveTreeFocus(dx, dy)) return;

        if (_focusIndex < 0 || _focusIndex >= _focusTargets.Count)
        {
            // With nothing focused, enter at the bottom row going up and at the top row
            // otherwise.
            MenuAudio.PlayNav();
            // An upward entry picks the highest-numbered row. Downward or sideways entries, where
            // dy is 0 or more, pick the lowest.
            SetFocusIndex(FindFirstTargetOfEdgeRow(last: dy < 0), scrollIntoView: true);
            return;
        }

        FocusTarget current = _focusTargets[_focusIndex];
        // Vertical moves search the nearest other row, and horizontal moves search the current
        // row. Finding no target, or the same one, plays no sound.
        int next = dy != 0 ? FindTargetInAdjacentRow(current, dy) : FindTargetInSameRow(current, dx);
        if (next < 0 || next == _focusIndex) return;
        MenuAudio.PlayNav();
        SetFocusIndex(next, scrollIntoView: true);
    }

    /// <summary>
    /// Three passes run here. The first finds the first eligible target, the second finds the
    /// lowest or highest row among eligible targets, and the third returns the first eligible
    /// target in that row in list order. If every target is an inspector one on the employee file,
    /// the later passes skip them all and −1 is returned, which SetFocusIndex treats as no focus.
    /// </summary>
    static int FindFirstTargetOfEdgeRow(bool last)
    {
        // On the employee file, inspector targets are skipped.
        bool inspection = string.Equals(location, "showEmployeeFile", StringComparison.Ordinal);
        int first = -1;
        for (int i = 0; i < _focusTargets.Count; i++)
            if (!inspection || !IsInspectorFocusKey(_focusTargets[i].Key)) { first = i; break; }
        if (first < 0) first = 0;

        int edgeRow = _focusTargets[first].Row;
        for (int i = first + 1; i < _focusTargets.Count; i++)
        {
            if (inspection && IsInspectorFocusKey(_focusTargets[i].Key)) continue;
            int row = _focusTargets[i].Row;
            if (last ? row > edgeRow : row < edgeRow) edgeRow = row;
        }
        for (int i = 0; i < _focusTargets.Count; i++)
        {
            if (inspection && IsInspectorFocusKey(_focusTargets[i].Key)) continue;
            if (_focusTargets[i].Row == edgeRow) return i;
        }
        return -1;
    }

    static int FindTargetInSameRow(FocusTarget current, int dx)
    {
        // A purely vertical request has no horizontal answer.
        if (dx == 0) return -1;

        // Prefer the nearest target in the requested direction; with none there, wrap
        // to the farthest one on the other side.
        bool rightWanted = dx > 0;
        int nearestWanted = -1;
        int nearestWantedCol = 0;
        int otherwise = -1;
        int otherwiseCol = 0;

        for (int i = 0; i < _focusTargets.Count; i++)
        {
            FocusTarget t = _focusTargets[i];
            // Targets in other rows, or in the current column, are skipped.
            if (t.Row != current.Row || t.Col == current.Col) continue;
            if (rightWanted ? t.Col > current.Col : t.Col < current.Col)
            {
                if (nearestWanted < 0 || Mathf.Abs(t.Col - current.Col) < Mathf.Abs(nearestWantedCol - current.Col))
                {
                    nearestWanted = i;
                    nearestWantedCol = t.Col;
                }
            }
            else if (otherwise < 0 || (rightWanted ? t.Col < otherwiseCol : t.Col > otherwiseCol))
            {
                otherwise = i;
                otherwiseCol = t.Col;
            }
        }

        return nearestWanted >= 0 ? nearestWanted : otherwise;
    }

    static int FindTargetInAdjacentRow(FocusTarget current, int dy)
    {
        // The nearest row in the requested direction, else a wrap to the farthest row on
        // the other side; within that row the target nearest the current column wins.
        int next = int.MinValue;
        int fallback = int.MinValue;
        bool haveNext = false;
        bool haveFallback = false;
        bool employeeFile = string.Equals(location, "showEmployeeFile", StringComparison.Ordinal);
        // On the employee file, inspection records which side the current target is on.
        bool inspection = IsInspectorFocusKey(current.Key);

        for (int i = 0; i < _focusTargets.Count; i++)
        {
            // On the employee file a vertical move stays on its own side: inspector or list.
            if (employeeFile && IsInspectorFocusKey(_focusTargets[i].Key) != inspection) continue;
            int row = _focusTargets[i].Row;
            if (row == current.Row) continue;
            // This parses as (row > current.Row) == (dy > 0), so the row lies in the requested
            // direction.
            if (row > current.Row == dy > 0)
            {
                if (!haveNext || Mathf.Abs(row - current.Row) < Mathf.Abs(next - current.Row))
                {
                    next = row;
                    haveNext = true;
                }
            }
            else if (!haveFallback || (dy > 0 ? row < fallback : row > fallback))
            {
                fallback = row;
                haveFallback = true;
            }
        }

        if (!haveNext)
        {
            if (!haveFallback) return -1;
            next = fallback;
        }

        int bestIndex = -1;
        int bestOffset = int.MaxValue;
        // Within the chosen row the target nearest the current column wins, and on a tie the
        // earliest in the list is kept.
        for (int i = 0; i < _focusTargets.Count; i++)
        {
            if (employeeFile && IsInspectorFocusKey(_focusTargets[i].Key) != inspection) continue;
            if (_focusTargets[i].Row != next) continue;
            int offset = Mathf.Abs(_focusTargets[i].Col - current.Col);
            if (offset >= bestOffset) continue;
            bestOffset = offset;
            bestIndex = i;
        }
        return bestIndex;
    }

    /// <summary>Registers one inspector shelf button as a keyboard focus target.</summary>
    static void RegisterInspectorAction(Button button, string id)
    {
        // Row 10000 places the shelf after the main-panel rows for vertical moves. With no
        // scroller, only ScrollTileIntoView can scroll for these keys.
        RectTransform rect = button.GetComponent<RectTransform>();
        // A high row keeps the shelf after every main-panel row.
        RegisterFocusTarget("inspector:" + id, rect, button, row: 10000, col: 0, scroller: null);
    }

    /// <summary>Drops the inspector's targets and keeps focus on the same key when it is
    /// still registered.</summary>
    static void ClearInspectorFocusTargets()
    {
        // The key is read before RemoveAll, because the removal shifts indices. The index is then
        // looked up again by that key.
        string focusedKey = _focusIndex >= 0 && _focusIndex < _focusTargets.Count ? _focusTargets[_focusIndex].Key : null;
        // The ring is hidden only when it sits on an inspector target, so a ring on a main-panel
        // target survives.
        if (_ringTarget != null && IsInspectorFocusKey(_ringTarget.Key)) HideFocusRing();
        _focusTargets.RemoveAll(target => IsInspectorFocusKey(target.Key));
        _focusIndex = focusedKey == null ? -1 : FindFocusTarget(focusedKey);
    }

    internal static float FittedMenuScale(RectTransform canvasRect, RectTransform panel)
    {
        // Without both rects the unfitted product of sizing and MenuScale is returned. Otherwise
        // the panel width is applied first, so the panel's rect size reflects the sizing option
        // before Fit reads it.
        float sizing = OptionalPlayerMenuSizing.Instance.Factor;
        if (canvasRect == null || panel == null) return sizing * MenuScale;

        OptionalPlayerMenuSizing.Instance.ApplyWidth(panel);
        Vector2 canvasSize = canvasRect.rect.size;
        Vector2 panelSize = panel.rect.size;
        CanvasScaler scaler = canvasRect.GetComponent<CanvasScaler>();
        // The last argument tells Fit whether the canvas scaler uses constant pixel size.
        return PlayerMenuScale.Fit(canvasSize.x, canvasSize.y, panelSize.x, panelSize.y, MenuScale, sizing,
            scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize);
    }

    static float ScrollPosition(ScrollRect scroll)
    {
        // Content that doesn't overflow reports 1, the top, rather than its current normalized
        // position.
        if (!ContentOverflows(scroll)) return 1f;
        return scroll.verticalNormalizedPosition;
    }

    static bool ContentOverflows(ScrollRect scroll)
    {
        if (scroll != null && scroll.content != null && scroll.viewport != null)
            return scroll.content.rect.height > scroll.viewport.rect.height + 1f;
        return false;
    }

    static void RestoreScroll(ScrollRect scroll, float position)
    {
        // A MenuScrollRect takes the position through RestorePosition, and ScrollFocusIntoView
        // cancels such a restore while it is still pending.
        if (scroll is MenuScrollRect stepped)
        {
            stepped.RestorePosition(position);
            return;
        }
        if (scroll != null) scroll.verticalNormalizedPosition = position;
    }

    /// <summary>A hidden, non-raycast image under the parent, reused by name.</summary>
    static Image PerkInk(Transform parent, string name, float left, float top, float width, float height)
    {
        // Looking the image up by name under the parent means repeated binds reuse one image
        // rather than adding another. Its geometry is reapplied each time, and it starts hidden.
        Transform existing = parent.Find(name);
        RectTransform rect = existing != null ? (RectTransform)existing : TierBarrierView.Rect(name, parent, left, top, width, height);
        Image image = rect.GetComponent<Image>() ?? rect.gameObject.AddComponent<Image>();
        SetTreePart(rect, left, top, width, height);
        image.raycastTarget = false;
        image.gameObject.SetActive(false);
        return image;
    }

    static void BindPerkEmphasis(TreeNodeLargeView view, MelvoDex.Upgrades.ZENRIRIXSkillTreeNodeDefinition node,
        TierBarrierLayout layout, int index, int price)
    {
        // A 200×90 node box gives the Required bar at top 87, 190 wide and 3 high, and the Edge
        // bar at left 1, 3 wide and 80 high.
        SkillTreeNodeBox box = layout.Layout.Nodes[index];
        float width = (float)box.Width;
        float height = (float)box.Height;
        PerkEmphasis marks = new() { Node = node, View = view };
        // Both bars are recorded in PerkMarks and left hidden by PerkInk.
        PerkMarks.Add(marks);
        marks.Required = PerkInk(view.Rect, "PerkRequired", 5f, height - 3f, width - 10f, 3f);
        marks.Required.color = Palette.Accent;
        marks.Edge = PerkInk(view.Rect, "PerkEdge", 1f, 5f, 3f, height - 10f);
        marks.Edge.color = Palette.Accent;
        // Single-tree nodes keep only the two bars.
        if (node.Tree == MelvoDex.Upgrades.UpgradeTree.Single) return;

        // A name with room beside the node moves out onto a single line next to it.
        string title = node.DisplayName.ToUpperInvariant();
        // A price of 0 reads FREE, and 350 reads "350 T", formatted with the invariant culture.
        string chipText = price == 0 ? "FREE" : price.ToString(CultureInfo.InvariantCulture) + " T";
        TMP_Text nameLine = view.NameLine1;
        // The side-line font size and spacing are set before measuring. The old values are
        // restored if there is no room.
        float oldFontSize = nameLine.fontSize;
        float oldSpacing = nameLine.characterSpacing;
        nameLine.characterSpacing = 0f;
        nameLine.fontSize = 28f;
        // The width is the larger of TMP's measurement and a floor of 18 per character, so a
        // 10-letter title counts as at least 180. The chip floor is 14 per character, and a hidden
        // chip counts as 0.
        float nameWidth = Mathf.Max(nameLine.GetPreferredValues(title).x, title.Length * 18);
        float chipWidth = view.Chip.gameObject.activeSelf
            ? Mathf.Max(view.Chip.GetPreferredValues(chipText).x, chipText.Length * 14)
            : 0f;
        if (!layout.HasSideRoom(index, nameWidth, chipWidth))
        {
            nameLine.fontSize = oldFontSize;
            nameLine.characterSpacing = oldSpacing;
            return;
        }

        // The band width is the name width rounded up plus 20. The band starts 16 to the right of
        // the node, is 38 high and is centred vertically, so a 90-high node gives top 26.
        float bandWidth = Mathf.Ceil(nameWidth) + 20f;
        SetTreePart(nameLine.rectTransform, width + 16f, height / 2f - 19f, bandWidth, 38f);
        nameLine.text = title;
        nameLine.color = Palette.Alpha(Palette.RowButtonText, 0.85f);
        // The second name line is emptied and hidden because the whole title now sits on one line.
        view.NameLine2.text = string.Empty;
        view.NameLine2.gameObject.SetActive(false);
        SetTreePart(view.Icon.rectTransform, 20f, 10f, 60f, 60f);
        view.Icon.color = Palette.Alpha(view.Icon.color, 1f);
        // The chip, check and lock are repositioned together, and the check and lock share one
        // spot.
        SetTreePart(view.Chip.rectTransform, -210f, 30f, 92f, 36f);
        view.Chip.fontSize = 22f;
        if (view.Chip.gameObject.activeSelf) view.Chip.text = chipText;
        SetTreePart(view.Check.rectTransform, -151f, 34f, 28f, 28f);
        SetTreePart(view.Lock.rectTransform, -151f, 34f, 28f, 28f);
        view.Lock.color = Palette.Alpha(view.Lock.color, 1f);
        SetTreePart(view.Link.rectTransform, 5f, 6f, 15f, 15f);
        SetTreePart((RectTransform)view.PipRow.transform, 0f, 77f, width, 6f);

        // NameBand copies the name line's rectangle and is moved to sibling index 0 so it draws
        // behind the node's other children. It starts clear.
        marks.NameBand = PerkInk(view.Rect, "PerkNameBand", width + 16f, height / 2f - 19f, bandWidth, 38f);
        marks.NameBand.rectTransform.SetSiblingIndex(0);
        marks.NameBand.color = Color.clear;
        // The cursor is a 12×12 mark placed 20 to the left of the node and centred vertically, and
        // it is rotated about z by RecordChevronCollapsed degrees.
        marks.Cursor = PerkInk(view.Rect, "PerkCursor", -20f, height / 2f - 6f, 12f, 12f);
        marks.Cursor.rectTransform.localRotation = Quaternion.Euler(0f, 0f, RecordChevronCollapsed);
        marks.Cursor.color = Palette.Accent;
    }
}
