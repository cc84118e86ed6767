/*
 * The purchase menu's frame: the build steps that make the shell, its header, inspector, employee
 * page, view pools and section rail from the menu bundle; showing and hiding the prepared shell;
 * switching the visible view; the section rail and Q/E cycling; the currency readout; the footer
 * key hints for the active input device; focus lookups and activation; popups and tooltips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvoDex.Upgrades;
using Object = UnityEngine.Object;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        /// <summary>
        /// Builds the purchase menu from its bundle into a holder object that survives scene loads,
        /// then shows, switches and hides that prepared menu. A build starts with
        /// PrepareMenuContext, which resets view state and makes sure the holder exists. BuildShell
        /// must come next, because BuildInspector, BuildEmployeeFile, BuildPools and BuildModeRail
        /// all read the _shell and _root fields it sets. ShowPrepared and HidePrepared reuse the
        /// built objects on every open and close, until ReleasePreparedMenu destroys them. Rail
        /// clicks and Q/E cycling go through SectionDef.Show, which ends in ShowView and
        /// UpdateNavTabs. The footer hints, device switching, inspector toggling and activation all
        /// share the same _focusTargets list and _focusIndex.
        /// </summary>
        private const float MenuScale = 1f;
        /// <summary>
        /// This is recomputed from _reflowWidth on every read, so it follows width changes without
        /// storing a copy.
        /// </summary>
        private static float ReflowK => PlayerMenuReflow.K(_reflowWidth);
        /// <summary>
        /// Set by BuildShell and written only through SetRootAlpha, which does nothing while the
        /// field is null.
        /// </summary>
        private static CanvasGroup _rootGroup;

        /// <summary>A themed HUD surface, handed in by the optional core mod, draws the menu itself.</summary>
        internal static bool IsHudSurfaceThemed => _hudSurfaceRoot != null;

        private static void MarkHudSurfaceDirty() => _hudSurfaceDirty = true;

        // ---------------------------------------------------------------- build steps

        private static void PrepareMenuContext()
        {
            // Forgets the earlier open's location, view and section, so that nothing from a
            // previous build counts as the current view.
            location = null;
            _activeView = null;
            _activeSectionView = null;
            _purchasing = false;
            ClearKeyboardFocus();
            // The holder is created only once and marked DontDestroyOnLoad, so the built menu
            // outlives scene changes until ReleasePreparedMenu destroys it.
            if (_prewarmRoot == null)
            {
                _prewarmRoot = new GameObject("ZENRIRIXMenuHolder");
                Object.DontDestroyOnLoad(_prewarmRoot);
            }
            // Reactivated here because HidePrepared leaves the holder inactive between opens.
            _prewarmRoot.SetActive(true);
        }

        private static void BuildShell()
        {
            _shell = PlayerMenuBinder.InstantiateShell(_prewarmRoot.transform);
            // Every element the binder could not find is joined into a single message and thrown.
            // This stops the build after _shell is assigned but before _root and the other fields
            // are taken from it.
            if (_shell.Missing.Count > 0) throw new InvalidOperationException(string.Join("; ", _shell.Missing));
            _root = _shell.Root;
            // The CanvasGroup lets SetRootAlpha fade everything under the root at once, and one is
            // added if the root lacks it.
            _rootGroup = _root.GetComponent<CanvasGroup>() ?? _root.AddComponent<CanvasGroup>();
            _listView = _shell.ListView.gameObject;
            _playerLevelView = _shell.PlayerLevelView.gameObject;
            _cosScrollRect = _shell.PlayerLevelScroll;
            _cosScrollContent = _shell.CosScrollContent;
            _currencyText = _shell.Currency;
            _footerHint = _shell.FooterHint;
            // Cleared so that the first WriteFooterHint after a rebuild always writes its text,
            // even when it matches the old shell's text.
            _lastFooterText = null;
            _modeRail = _shell.Rail.gameObject;
            // Holds the unlit and lit connector-line templates that BindLines fills for the skill
            // tree.
            _dimLines = new TemplateList<TreeLineView>(_shell.DimLineTemplate);
            _litLines = new TemplateList<TreeLineView>(_shell.LitLineTemplate);
            // Mouse-wheel scrolling over the upgrades page is sent to OnTileGridWheel.
            PlayerMenuWheelRelay wheel = _shell.UpgradesPage.GetComponent<PlayerMenuWheelRelay>() ?? _shell.UpgradesPage.gameObject.AddComponent<PlayerMenuWheelRelay>();
            wheel.Scrolled = OnTileGridWheel;
        }

        private static void BindHeader(ShellView shell)
        {
            _employeeFileButton = shell.EmployeeFileButton;
            // Existing listeners are removed first, so binding the header again does not add a
            // second click handler.
            _employeeFileButton.onClick.RemoveAllListeners();
            _employeeFileButton.onClick.AddListener(() =>
            {
                MenuAudio.PlayClick();
                showEmployeeFile();
            });
            RefreshCurrencyDisplay();
        }

        private static void BuildInspector()
        {
            // The inspector is placed in the shell's detail slot and starts in its reset state.
            _inspector = PlayerMenuBinder.Instantiate("InspectorPanel", _shell.DetailSlot, t => new InspectorView(t));
            _detailView = _inspector.Root;
            ResetInspector();
        }

        private static void BuildEmployeeFile()
        {
            // Placed under the same parent as the list view so that ShowView can swap between the
            // two; it starts hidden until showEmployeeFile opens it.
            _employeeFileUi = PlayerMenuBinder.Instantiate("EmployeeFile", _shell.ListView.parent, t => new EmployeeFileView(t));
            _employeeFileView = _employeeFileUi.Root;
            _recordSectionList = new TemplateList<RecordSectionView>(_employeeFileUi.RecordSectionTemplate);
            _performanceRowList = new TemplateList<PerformanceRowView>(_employeeFileUi.PerformanceRowTemplate);
            _employeeFileView.SetActive(false);
        }

        private static void BuildPools()
        {
            // Every pool uses the menu root as its holder. Cosmetic cards are made by
            // NewCosmeticCard instead of a plain view constructor.
            Transform holder = _root.transform;
            _treeNodeLargePool = new PlayerMenuPool<TreeNodeLargeView>("TreeNodeLarge", holder, t => new TreeNodeLargeView(t));
            _treeNodeSmallPool = new PlayerMenuPool<TreeNodeSmallView>("TreeNodeSmall", holder, t => new TreeNodeSmallView(t));
            _treeTabPool = new PlayerMenuPool<TreeTabView>("TreeTab", holder, t => new TreeTabView(t));
            _listRowPool = new PlayerMenuPool<ListRowView>("ListRow", holder, t => new ListRowView(t));
            _cosmeticCardPool = new PlayerMenuPool<CosmeticCardView>("CosmeticCard", holder, NewCosmeticCard);
        }

        /// <summary>One rail item per section that has something to show, in the rail's order.</summary>
        private static void BuildModeRail()
        {
            // The three lists are cleared together because UpdateNavTabs pairs _railItems[i] with
            // _railSections[i] by index, and _visibleSections holds the same sections in the same
            // order.
            _visibleSections.Clear();
            _railSections.Clear();
            _railItems.Clear();
            foreach (SectionDef section in Sections)
            {
                // A section with no availability check always gets a rail item. A section whose
                // check returns false gets no item and is skipped by Q/E cycling.
                if (section.IsAvailable != null && !section.IsAvailable()) continue;
                _visibleSections.Add(section);
                SectionDef captured = section;
                RailItemView item = PlayerMenuBinder.Instantiate("RailItem", _shell.Rail, t => new RailItemView(t));
                item.Root.name = "RailItem_" + section.Id;
                item.Label.text = section.Label;
                item.RootButton.onClick.AddListener(() =>
                {
                    // When ActivateFocusedTarget forwards the click, the current input device is
                    // kept; only a real mouse click switches the hints and hides the focus ring.
                    if (!_invokingFocusedButton) SetActiveInputDevice(PlayerMenuInputDevice.Mouse);
                    MenuAudio.PlayClick();
                    captured.Show();
                });
                _railItems.Add(item);
                _railSections.Add(section);
            }
            // Styles the new items to match whichever view is already showing.
            UpdateNavTabs(_activeSectionView);
        }

        private static void RebuildModeRail()
        {
            // Without a built shell there is no rail to rebuild.
            if (_shell == null) return;
            foreach (RailItemView item in _railItems)
                if (item.Root != null) Object.Destroy(item.Root);
            BuildModeRail();
        }

        internal static void ReleasePreparedMenu()
        {
            // Destroying the holder takes the whole built menu with it. The nulled references make
            // later calls that check _shell or _employeeFileUi return early.
            if (_prewarmRoot != null) Object.Destroy(_prewarmRoot);
            _prewarmRoot = null;
            _root = null;
            _shell = null;
            _inspector = null;
            _employeeFileUi = null;
            _employeeFileView = null;
            _railItems.Clear();
            _railSections.Clear();
            _visibleSections.Clear();
            ClearKeyboardFocus();
        }

        // ---------------------------------------------------------------- open and close

        /// <summary>Shows the prepared shell on the section last shown, else on the first one.</summary>
        internal static void ShowPrepared()
        {
            // This needs a completed build: _prewarmRoot, _root and _shell are used here without
            // null checks.
            _prewarmRoot.SetActive(true);
            _root.SetActive(true);
            // The fit is measured once per open, and SetPanelSettle reuses it on every frame of
            // the settle.
            _panelFit = FittedMenuScale(_root.GetComponent<RectTransform>(), _shell.Panel);
            // The rail is rebuilt on each open so that section availability is checked again.
            RebuildModeRail();
            RefreshCurrencyDisplay();
            // With sections A, B and C visible and B matching the last active view, B opens again.
            // If none matches, A opens. With no visible section at all, the employee page opens.
            SectionDef section = _visibleSections.Find(s => s.IsActive(_activeSectionView)) ?? (_visibleSections.Count > 0 ? _visibleSections[0] : null);
            if (section != null) section.Show();
            else showEmployeeFile();
            PlayerMenuBinder.SetReduceMotion(_root.GetComponent<Animator>(), Plugin.ReduceMenuMotion?.Value == true);
            PlayerMenuBinder.FireOpen(_root.GetComponent<Animator>());
        }

        /// <summary>
        /// With no root, the close trigger is fired with a null animator.
        /// </summary>
        internal static void FireRootClose() => PlayerMenuBinder.FireClose(_root != null ? _root.GetComponent<Animator>() : null);

        internal static void HidePrepared()
        {
            // Tooltip, modal popup, emote preview and focus ring are all torn down before hiding,
            // so none of them reappears on the next open; the shell itself is kept for
            // ShowPrepared.
            HideTooltip();
            DismissModalPopup();
            StopEmotePreview();
            HideFocusRing();
            if (_prewarmRoot != null) _prewarmRoot.SetActive(false);
        }

        internal static void SetRootAlpha(float alpha)
        {
            if (_rootGroup != null) _rootGroup.alpha = alpha;
        }

        /// <summary>
        /// The panel's fitted scale from the latest ShowPrepared; it stays 1 until the first open.
        /// </summary>
        private static float _panelFit = 1f;

        /// <summary>Scales the panel to its fitted size times the open or close settle.</summary>
        internal static void SetPanelSettle(float settle)
        {
            // A fit of 0.8 with a settle of 0.5 gives a scale of 0.4 on x and y, while z stays 1.
            if (_shell?.Panel != null) _shell.Panel.localScale = new Vector3(_panelFit * settle, _panelFit * settle, 1f);
        }

        // ---------------------------------------------------------------- views and sections

        /// <summary>Shows one body view: the upgrade pages, the player-level page or the employee page.</summary>
        private static void ShowView(GameObject view)
        {
            _activeSectionView = view;
            bool list = view == _listView;
            // The list view stays active for the player-level page too. The tree tabs, tree area
            // and upgrades page show only when the list view itself is chosen.
            _listView.SetActive(list || view == _playerLevelView);
            _playerLevelView.SetActive(view == _playerLevelView);
            _shell.TreeTabs.gameObject.SetActive(list);
            _shell.TreeArea.gameObject.SetActive(list);
            _shell.UpgradesPage.gameObject.SetActive(list);
            // The employee page may not exist yet if BuildEmployeeFile has not run.
            if (_employeeFileView != null) _employeeFileView.SetActive(view == _employeeFileView);
            PlayerMenuBinder.FireSectionSwitch(_root.GetComponent<Animator>());
        }

        /// <summary>Marks the rail item of the section that the given view shows.</summary>
        private static void UpdateNavTabs(GameObject view)
        {
            // Relies on _railItems and _railSections lining up by index. The active item gets the
            // accent colour and bold text; all others get the body colour and normal text.
            for (int i = 0; i < _railItems.Count; i++)
            {
                bool active = _railSections[i].IsActive(view);
                _railItems[i].Label.color = active ? Palette.Accent : Palette.Body;
                _railItems[i].Label.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
            }
        }

        private static void CycleSection(int direction)
        {
            // With no visible section, cycling does nothing and plays no sound.
            if (_visibleSections.Count == 0) return;
            int current = _visibleSections.FindIndex(s => s.IsActive(_activeSectionView));
            // Cycling wraps both ways. With 3 sections, current 0 and direction -1 give ((0 - 1) %
            // 3 + 3) % 3 = 2, and current 2 with +1 gives 0. The second modulo keeps the result
            // non-negative, because C#'s % keeps the sign of the left operand. When no section
            // matches the view, cycling goes to the first.
            int next = current < 0 ? 0 : ((current + direction) % _visibleSections.Count + _visibleSections.Count) % _visibleSections.Count;
            MenuAudio.PlayNav();
            _visibleSections[next].Show();
        }

        private static TreeTabView BindSegmentTab(RectTransform parent, string name, string label, bool selected, Action onClick)
        {
            TreeTabView tab = _treeTabPool.Rent(parent);
            BindTabLook(tab, name, label, selected, onClick);
            return tab;
        }

        private static void BindTabLook(TreeTabView tab, string name, string label, bool active, Action onClick)
        {
            tab.Root.name = name;
            tab.Label.text = label;
            tab.Label.color = active ? Palette.Accent : Palette.Body;
            tab.RoundedBorder.color = active ? Palette.Accent : Palette.Alpha(Palette.Body, FillGhost);
            // A rented tab may still hold a handler from an earlier use, so listeners are cleared
            // before the new one is added.
            tab.RootButton.onClick.RemoveAllListeners();
            tab.RootButton.onClick.AddListener(() => onClick());
        }

        private static void showEmployeeFile()
        {
            // Does nothing until both the shell and the employee page are built.
            if (_shell == null || _employeeFileUi == null) return;
            location = "showEmployeeFile";
            // Stored as the redraw action, so re-rendering the current view rebuilds this page.
            _activeView = showEmployeeFile;
            currentSelection = null;
            ShowView(_employeeFileView);
            ClearFocusTargets();
            UpdateNavTabs(_employeeFileView);
            GameNetcodeStuff.PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            // Uses the local player's name in upper case, or EMPLOYEE when there is no local
            // player.
            _employeeFileUi.PerformanceTitle.text = (player != null ? player.playerUsername : "EMPLOYEE").ToUpperInvariant();
            PerformanceCluster[] clusters = BuildPerformanceClusters(EmployeeStatistics.CurrentSnapshot);
            _employeeFileUi.PerformanceRoundSummary.text = clusters.Length + " RECORDS";
            // Sections and rows are sized in two passes: one section per cluster, then one row per
            // stat across all clusters. Clusters of 3 and 2 stats give 2 sections and 5 rows.
            IReadOnlyList<RecordSectionView> sections = _recordSectionList.Show(clusters.Length, t => new RecordSectionView(t));
            int rows = 0;
            foreach (PerformanceCluster cluster in clusters) rows += cluster.Stats.Length;
            IReadOnlyList<PerformanceRowView> rowViews = _performanceRowList.Show(rows, t => new PerformanceRowView(t));
            // The row index runs across clusters: with 3 and 2 stats, rows 0 to 2 belong to the
            // first cluster and rows 3 and 4 to the second.
            int row = 0;
            for (int c = 0; c < clusters.Length; c++)
            {
                // Objects are named from 1, so section index 0 is named "1".
                _recordSectionList.Name(c, (c + 1).ToString(CultureInfo.InvariantCulture));
                sections[c].Label.text = clusters[c].Title;
                sections[c].StatCount.text = clusters[c].Stats.Length.ToString(CultureInfo.InvariantCulture);
                foreach (PerformanceStat stat in clusters[c].Stats)
                {
                    _performanceRowList.Name(row, (row + 1).ToString(CultureInfo.InvariantCulture));
                    PerformanceRowView view = rowViews[row++];
                    view.Label.text = stat.Label;
                    view.Value.text = stat.Value;
                    // A stat with no context shows an empty string.
                    view.Context.text = stat.Context ?? string.Empty;
                }
            }
            RenderInspectorPlaceholder("EMPLOYEE FILE", "Select a section to browse.");
            CommitFocusTargets();
            // The footer's scroll hint depends on whether the performance list overflows its
            // scroll view.
            SetFooterPage(PlayerMenuFooterPage.EmployeeFile, _employeeFileUi.PerformanceScroll);
        }

        // ---------------------------------------------------------------- header, footer and input

        /// <summary>The balance the header shows; the open menu redraws when the balance moves off it.</summary>
        private static int _shownCurrency;

        private static void RefreshCurrencyDisplay()
        {
            if (_currencyText == null) return;
            // The shown balance is stored so a later check can tell when the real balance has
            // moved. An amount of exactly 1 uses the singular currency name; every other amount,
            // including 0, uses the plural.
            int amount = _shownCurrency = SafeCurrency();
            _currencyText.text = amount.ToString(CultureInfo.InvariantCulture) + " " + (amount == 1 ? CurrencySingular : CurrencyPlural);
        }

        private static void SetFooterPage(PlayerMenuFooterPage page, ScrollRect scroll)
        {
            _footerPage = page;
            // Records whether the page's scroll content overflows, which decides whether the
            // footer offers scroll keys.
            _footerScrolls = ContentOverflows(scroll);
            WriteFooterHint();
        }

        private static void WriteFooterHint()
        {
            if (_footerHint == null) return;
            // No target counts as focused when the index is out of range, for example -1 when
            // nothing is focused.
            FocusTarget focused = _focusIndex >= 0 && _focusIndex < _focusTargets.Count ? _focusTargets[_focusIndex] : null;
            // With no focused target, or one without a button, the activate flag counts as
            // enabled. The last flag tells whether any inspector target exists to jump to.
            var state = new PlayerMenuFooterState(_activeInputDevice, _footerPage, _footerScrolls, _focusTargets.Count > 0,
                focused?.Button == null || focused.Button.interactable, focused != null && IsInspectorFocusKey(focused.Key),
                _focusTargets.Exists(t => IsInspectorFocusKey(t.Key)));
            string text = PlayerMenuFooterHints.Compose(in state);
            // Returns when the composed text is unchanged, so the label is not set again with the
            // same text.
            if (text == _lastFooterText) return;
            _lastFooterText = text;
            _footerHint.text = text;
        }

        private static void SetActiveInputDevice(PlayerMenuInputDevice device)
        {
            // Repeated input from the same device returns here, so the ring and hints change only
            // when the device switches.
            if (_activeInputDevice == device) return;
            _activeInputDevice = device;
            // The mouse hides the focus ring; any other device shows it again on the target that
            // is still focused.
            if (device == PlayerMenuInputDevice.Mouse) HideFocusRing();
            else if (_focusIndex >= 0 && _focusIndex < _focusTargets.Count) ShowFocusRing(_focusTargets[_focusIndex]);
            WriteFooterHint();
        }

        private static int FindFocusTarget(string key)
        {
            if (key == null) return -1;
            // A null key never matches. Other keys match only exactly, with ordinal,
            // case-sensitive comparison.
            return _focusTargets.FindIndex(t => string.Equals(t.Key, key, StringComparison.Ordinal));
        }

        private static bool IsInspectorFocusKey(string key) => key != null && key.StartsWith("inspector:", StringComparison.Ordinal);

        /// <summary>Moves focus into the inspector's actions, or back to where it came from.</summary>
        private static void ToggleInspectorFocus()
        {
            string current = _focusIndex >= 0 && _focusIndex < _focusTargets.Count ? _focusTargets[_focusIndex].Key : null;
            if (IsInspectorFocusKey(current))
            {
                // Focus goes back to the content key saved on the way in. If that target is gone
                // after a redraw, it falls back to FindFirstTargetOfEdgeRow(false).
                int back = FindFocusTarget(_contentFocusKey);
                SetFocusIndex(back >= 0 ? back : FindFirstTargetOfEdgeRow(false), true);
                return;
            }
            int inspector = _focusTargets.FindIndex(t => IsInspectorFocusKey(t.Key));
            // With no inspector actions, the deny cue plays and focus stays where it is.
            if (inspector < 0) { MenuAudio.PlayDeny(); return; }
            // Saved so the next toggle can return here; it is null if nothing was focused.
            _contentFocusKey = current;
            MenuAudio.PlayNav();
            SetFocusIndex(inspector, true);
        }

        private static void ActivateFocusedTarget()
        {
            if (_focusIndex < 0 || _focusIndex >= _focusTargets.Count) return;
            Button button = _focusTargets[_focusIndex].Button;
            // A missing or non-interactable button gives the deny cue instead of a click.
            if (button == null || !button.interactable) { MenuAudio.PlayDeny(); return; }
            // The flag is set only while the click runs, and the finally block clears it even if a
            // handler throws. Handlers such as the rail's use it to tell a forwarded activation
            // from a mouse click.
            _invokingFocusedButton = true;
            try { button.onClick.Invoke(); }
            finally { _invokingFocusedButton = false; }
        }

        /// <summary>No text field takes typing in the menu, so only the game's chat can hold the keys.</summary>
        private static bool IsTextInputFocused() => StartOfRound.Instance?.localPlayerController?.isTypingChat == true;

        /// <summary>
        /// Counts as open only when the popup is flagged modal and its root is active; a visible
        /// non-modal popup does not count.
        /// </summary>
        private static bool ModalPopupOpen => _popup != null && _popupModal && _popup.Root != null && _popup.Root.activeSelf;

        private static void DismissModalPopup()
        {
            // Hides any popup and clears the modal flag, even when no popup was ever shown.
            if (_popup?.Root != null) _popup.Root.SetActive(false);
            _popupModal = false;
        }

        /// <summary>The menu shows no tooltip in this build, so there is none to hide.</summary>
        private static void HideTooltip() { }

        /// <summary>Plays the purchase cue on the tile or node just bought.</summary>
        private static void FlashPurchased(string focusKey)
        {
            // Plays no cue if the key is no longer registered, for example when the node is not
            // drawn by the current view.
            int index = FindFocusTarget(focusKey);
            if (index >= 0) PlayerMenuBinder.FirePurchased(_focusTargets[index].Animator);
        }

        /// <summary>Upper-cases the first letter of each word and turns underscores into spaces.</summary>
        private static string Humanize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var text = new StringBuilder(raw.Length);
            bool start = true;
            // Underscores become spaces and both ends are trimmed before capitalising, so
            // "night_vision" gives "Night Vision". Only the first letter of each word changes, so
            // "HP_boost" gives "HP Boost". A string of only spaces or underscores gives an empty
            // string.
            foreach (char c in raw.Replace('_', ' ').Trim())
            {
                text.Append(start ? char.ToUpperInvariant(c) : c);
                start = c == ' ';
            }
            return text.ToString();
        }
    }
}
