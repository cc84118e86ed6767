/*
 * Keeps the suit and cosmetic side of the purchase menu in step with the player's appearance, and
 * reaches an optional cosmetics mod only through reflection. TickAppearanceState polls a captured
 * cosmetic state twice a second. When the state's signature changes, it drops the preview model
 * and redraws whichever appearance view is open. The suit inspector draws status, cost and one
 * action button; the button's callback re-checks save scope, ownership and price before it
 * switches or buys a suit. The cosmetic helpers resolve the mod's registry, selection list and
 * sync methods once into static fields. They then read or edit the local selection, destroy
 * spawned cosmetic objects, write the selection out and push it to the local player and other
 * clients; when a handle is null, the helpers skip that step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvoDex.Upgrades;

namespace MelvoDex.Gui
{
    public partial class PurchaseMenu
    {
        /// <summary>
        /// Last snapshot from CosmeticStateService.Capture. TickAppearanceState compares only its
        /// Signature to decide whether the appearance views need redrawing; null forces the first
        /// comparison to count as a change.
        /// </summary>
        private static CosmeticStateSnapshot _cosmeticState;
        private static string _renderedCosCategory;
        /// <summary>
        /// Unscaled-time deadline for the next appearance poll, so pausing or slowing the game's
        /// time scale does not stall the refresh.
        /// </summary>
        private static float _nextProviderRefresh;
        private static GameObject _modeRail;
        /// <summary>
        /// Set before any lookup runs, so an absent cosmetics assembly is searched for only once
        /// per session and later calls see null handles.
        /// </summary>
        private static bool _mcReflResolved;
        /// <summary>
        /// Handles into the cosmetics mod's types, filled by ResolveMCReflection. Any of them can
        /// be null on its own, and every user checks its handle before use.
        /// </summary>
        private static FieldInfo _mcInstancesField;
        private static FieldInfo _mcSelectedField;
        private static MethodInfo _mcToggleMethod;
        private static MethodInfo _mcIsEquippedMethod;
        private static FieldInfo _mcDisplayGuyAppField;
        private static MethodInfo _mcSyncCosmeticsMethod;
        private static MethodInfo _mcUpdateCosmeticsForPlayerMethod;
        private static MethodInfo _mcWriteMethod;
        private static FieldInfo _mcCosmeticIdField;
        private static FieldInfo _mcIconField;
        private static FieldInfo _mcCosmeticTypeField;
        private static Type _mcCosmeticApplicationType;
        private static MethodInfo _mcApplyCosmeticMethod;
        private static MethodInfo _mcClearCosmeticsMethod;
        private static FieldInfo _mcParentTypeField;
        private static FieldInfo _mcSpawnedCosmeticsField;
        /// <summary>
        /// Boxed enum value parsed from the mod's parent-type enum, or null if that enum or member
        /// could not be resolved.
        /// </summary>
        private static object _mcParentTypeDisplayGuy;
        private static bool _previewCosmeticsWarned;
        private const float Space2 = 8f;
        private const float FillGhost = 0.3f;
        private const float FillMuted = 0.42f;
        private const float FillSoft = 0.48f;
        private const float FillBand = 0.76f;
        private const float FillPlate = 0.82f;
        private const float FillOpaque = 0.98f;
        private static GameObject _root;
        private static TMP_Text _currencyText;
        private static GameObject _listView;
        private static GameObject _detailView;
        private static GameObject _tradeView;
        private static GameObject _playerLevelView;
        private static GameObject _employeeFileView;
        private static Button _employeeFileButton;
        private static TMP_Text _footerHint;
        private static GameObject _activeSectionView;
        private static string _selectedSkillTreeNodeId;
        private static bool _augmentsActive;
        private static bool _purchasing;
        /// <summary>
        /// Category names for the appearance screen; the suit name also serves as the placeholder
        /// title when no valid suit is selected.
        /// </summary>
        private const string CosCatSuits = "SUITS";
        private const string CosCatCosmetics = "COSMETICS";
        private const string CosCatEmotes = "EMOTES";
        private static Transform _cosScrollContent;
        private static ScrollRect _cosScrollRect;
        private static object _selectedEmoteForPurchase;
        private static string _selectedCosmeticForPurchase;
        private static string _selectedCosmeticLabel;
        private static string _selectedCosmeticTypeLabel;
        private static object _previewingEmote;
        private static List<(int, string)> _discoveredTiers;
        public static ZENRIRIXUpgradeNode currentSelection;
        /// <summary>
        /// Name of the currently shown view. TickAppearanceState compares it with view-method names
        /// to pick which screen to redraw.
        /// </summary>
        public static string location;
        private static Action _activeView;
        private static bool _themeHookInstalled;
        private static bool _rebuildingForTheme;
        private static bool _catalogHookInstalled;
        private static bool _rebuildingForCatalog;
        private static bool _catalogRedrawPending;
        private static bool _catalogRedrawFallback;
        private static int _rankRefreshTick;
        private static ScrollRect _footerScroll;
        private static bool _footerScrolls;
        private static bool _footerScrollFixed;
        private static string _lastFooterText;
        private static bool _footerScrollsPrimary;
        private static MethodInfo _tmeSetPreviewAnim;
        private static FieldInfo _tmePreviewerEnabled;
        private static FieldInfo _tmeSimpleController;
        private static FieldInfo _tmeSimpleAnimator;
        private static object _tmeLastSimpleController;
        private static Animator _tmePreviewAnimator;
        private static bool _tmePreviewResolved;
        private static bool _tmePreviewWarned;
        private static MethodInfo _tmeAudioExists;
        private static MethodInfo _tmeLoadAudioClip;
        private static PropertyInfo _tmeAudioClipName;
        private static PropertyInfo _tmeAudioLoopName;
        private static FieldInfo _tmeTransitionsToClip;
        private static MethodInfo _tmeEmoteLoadAudioClip;
        private static MethodInfo _tmeEmoteLoadAudioLoopClip;
        private static AudioSource _previewAudioSource;
        private static AudioSource _previewAudioLoopSource;
        private static GameObject _previewAudioHolder;
        private static bool _audioDiagDumped;
        private static QuotaCardView _quotaCardView;
        private static EmployeeFileView _quotaCardOwner;
        private static TemplateList<RecordSectionView> _recordSectionList;
        private static TemplateList<PerformanceRowView> _performanceRowList;
        private static TemplateList<CollectionRowView> _collectionRowList;
        private static TemplateList<AmmoSummaryRowView> _ammoSummaryRowList;
        private static float _recordLabelAnchorMinY;
        private const float RecordLabelContextAnchorY = 0.44f;
        private const float RecordChevronExpanded = -45f;
        private const float RecordChevronCollapsed = 45f;
        private const string RecordLeaderSample = "..........";
        private const int EmployeePreviewLayer = 23;
        private const float EmployeePreviewRenderInterval = 0.033333335f;
        private static RenderTexture _employeePreviewTexture;
        private static GameObject _employeePreviewRoot;
        private static Camera _employeePreviewCamera;
        private static Light _employeePreviewSpotlight;
        private static EmployeePreviewTicker _employeePreviewTicker;
        private static Mesh _employeePreviewBakeMesh;
        private static Animator _previewEmoteAnimatorSource;
        private static Transform _previewEmoteSourceSpine;
        private static bool _employeePreviewWarned;
        private static float _employeePreviewYawOffset;
        private static float _nextEmployeePreviewRenderAt;
        private static object _lastBoundedEmote;
        private static bool _mrapiResolved;
        private static bool _mrapiFailed;
        private static Type _mrapiApiType;
        private static FieldInfo _mrapiReplacementsDictField;
        private static FieldInfo _mrapiOverrideTypeField;
        private static FieldInfo _mrapiDefaultTypeField;
        private static FieldInfo _mrapiExceptionsListField;
        private static Type _mrapiBodyType;
        private static FieldInfo _mrapiModelField;
        private static FieldInfo _mrapiDontConvertField;
        private static FieldInfo _mrapiCosmeticManagerField;
        private static PropertyInfo _mrapiSuitNameProp;
        private static MethodInfo _mrapiLoadAssetsMethod;
        private static Type _mrapiOffsetBuilderType;
        private static FieldInfo _mrapiRootPosOffsetField;
        private static FieldInfo _mrapiRootScaleField;
        private static Type _mrapiRotationOffsetType;
        private static FieldInfo _mrapiRotOffsetQuatField;
        private static FieldInfo _mrapiRenderMccField;
        private static FieldInfo _mrapiMccPosField;
        private static FieldInfo _mrapiMccRotField;
        private static Type _mrapiMaterialHelperType;
        private static object _mrapiMaterialHelperInstance;
        private static MethodInfo _mrapiGetReplacementMatMethod;
        private static FieldInfo _mrapiCosmeticInstancesField;
        private static bool _employeePreviewReplacementWarned;
        private static string _recordAnchorTitle;
        private static float _recordAnchorOffset;
        private static float _recordRestoreY;
        private static GameObject _hudSurfaceRoot;
        private static bool _hudSurfaceDirty;
        private static Image[,] _hotbarCells;
        /// <summary>
        /// Wallet total captured while inspecting a suit that is locked and has a positive price;
        /// owned or free suits leave the previous value in place.
        /// </summary>
        private static int? _inspectorWallet;
        private static TemplateList<LevelRowView> _levelRowList;
        private static TemplateList<RankPipView> _rankPipList;
        private static InspectorView _levelRowListOwner;
        private static TemplateList<RequiresRowView> _requiresRowList;
        private static InspectorView _requiresRowListOwner;
        private static InspectorPreviewResize _inspectorPreviewResize;
        private static string _contentFocusKey;
        private static string _detailScrollOwner;
        private static string _pendingFocusKey;
        private static FocusTarget _ringTarget;
        private static bool _invokingFocusedButton;
        private static string _litPerk;
        private static Image _traceStart;
        private static Image _traceSpine;
        private static Image _traceEnd;
        private static float _traceTime;
        private const float CosmeticCardRowTolerance = 4f;
        private const float CardNameMinScale = 0.75f;
        private static GameObject _prewarmRoot;
        private const float PurchaseNoticeDuration = 5f;
        private const string CurrencySingular = "TOKEN";
        private const string CurrencyPlural = "TOKENS";
        private static string _purchaseNotice;
        private static string _purchaseNoticeUpgradeId;
        private static float _purchaseNoticeUntil;
        internal static ShellView _shell;
        internal static InspectorView _inspector;
        internal static EmployeeFileView _employeeFileUi;
        internal static PlayerMenuPool<TreeNodeLargeView> _treeNodeLargePool;
        internal static PlayerMenuPool<TreeNodeSmallView> _treeNodeSmallPool;
        internal static PlayerMenuPool<TreeTabView> _treeTabPool;
        private static TemplateList<TreeLineView> _dimLines;
        private static TemplateList<TreeLineView> _litLines;
        internal static PlayerMenuPool<ListRowView> _listRowPool;
        internal static PlayerMenuPool<CosmeticCardView> _cosmeticCardPool;
        private static object _shownSectionMarker;
        private static TMP_Text _rankNameText;
        private static TMP_Text _rankXpText;
        private static Image _rankFillBar;
        private const string MenuUnavailableTitle = "ZENRIRIX menu unavailable";
        private const float PerkNoticeSeconds = 2.5f;
        private static PopupView _popup;
        private static Color _popupScrimColor;
        private static bool _popupModal;
        private static float _noticeUntil;
        private const string NodeFocusPrefix = "node:";
        private const string ClassFocusPrefix = "class:";
        private const string UpgradesHeadingCaption = "NO RANK GATE, NO REQUIREMENTS, SORTED BY PRICE";
        private static TreeKeyRule _treeKeyRule;
        private static SkillTreeNav _treeNav;
        private static string _treeReturnNodeId;
        private static UpgradeTileGrid.GridLayout _tileGrid;
        private static float _tileGridOffset;
        private static string _tabPinnedForSelectionId;
        private static string _activeClassFocusKey;
        /// <summary>
        /// Compare hint attached to the inspector message; ticked on every TickAppearanceState
        /// call, before the throttle check, and consulted to block the suit action.
        /// </summary>
        private static SuitCompareHint _suitCompare;
        private static bool _suitPictureWarned;
        private static ThemePickerView _themePicker;
        private static TemplateList<ThemeRowView> _themeRows;
        private static TierBarrierLayout _barrierLayout;
        private static TierBarrierLayout _barrierBefore;
        private static TierBarrierLayout _pendingBarrierBefore;
        private static TierBarrierView _barrier;
        private static TierBarrierView _fallingBarrier;
        private static CanvasGroup _barrierSnapshot;
        private static RectMask2D _barrierMask;
        private static string _pendingPurchaseFlashKey;

        internal static void TickAppearanceState()
        {
            if (_suitCompare != null) _suitCompare.Tick();
            // A balance changed outside the menu (a grant, a refund, a wipe) redraws the header
            // and the shown view, so the inspected item's action follows it.
            if (_root != null && _currencyText != null && SafeCurrency() != _shownCurrency)
            {
                RefreshCurrencyDisplay();
                _activeView?.Invoke();
            }
            // The throttle check comes after the compare tick, so the hint animates every call
            // while the heavier capture runs at most every 0.5 s. For example, a call at 10.2 with
            // a deadline of 10.0 captures state and moves the deadline to 10.7.
            if (_root == null || Time.unscaledTime < _nextProviderRefresh) return;
            _nextProviderRefresh = Time.unscaledTime + 0.5f;
            var state = CosmeticStateService.Capture(true);
            bool changed = _cosmeticState == null || _cosmeticState.Signature != state.Signature;
            _cosmeticState = state;
            // The snapshot is always stored, but redraws happen only on a signature change, which
            // avoids rebuilding the rail and preview on every poll.
            if (changed)
            {
                InvalidateEmployeePreviewModel();
                RebuildModeRail();
                if (location == "showPlayerLevel") showPlayerLevel(false);
                else if (location == "showEmployeeFile") showEmployeeFile();
            }
        }

        /// <summary>
        /// Builds one segment tab per filter name, with the current filter shown as selected. Each
        /// click stores the filter, plays a click and redraws the player-level view with true.
        /// </summary>
        private static void BindCosmeticFilters()
        {
            for (int i = 0; i < CosmeticFilterNames.Length; i++)
            {
                // Declared inside the loop body, so each click delegate captures its own filter
                // value rather than the last one.
                string filter = CosmeticFilterNames[i];
                TreeTabView tab = BindSegmentTab(_shell.CosmeticFilters, "CosmeticFilter_" + filter, filter,
                    _cosmeticFilter == filter, delegate
                    {
                        _cosmeticFilter = filter;
                        MenuAudio.PlayClick();
                        showPlayerLevel(true);
                    });
                // Registers the tab for keyboard or controller focus under "cosmeticFilter:" plus
                // the name, passing -1 and the filter's index.
                RegisterFocusTarget("cosmeticFilter:" + filter, tab.Rect, tab.RootButton, -1, i);
            }
        }

        /// <summary>
        /// Invalidates the preview model only when the selection actually changes, so re-clicking
        /// the same suit just plays the click and redraws.
        /// </summary>
        private static void SelectSuitForInspection(int id)
        {
            if (_selectedSuitId != id)
            {
                _selectedSuitId = id;
                InvalidateEmployeePreviewModel();
            }

            MenuAudio.PlayClick();
            showPlayerLevel(false);
        }

        /// <summary>
        /// Draws the suit inspector for _selectedSuitId, or a placeholder if the unlockables list
        /// is missing, the id is out of range, or the entry has no suit material.
        /// </summary>
        private static void RenderSuitInspector()
        {
            RefreshCurrencyDisplay();
            var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (unlockables == null || _selectedSuitId < 0 || _selectedSuitId >= unlockables.Count || unlockables[_selectedSuitId]?.suitMaterial == null)
            {
                RenderInspectorPlaceholder(CosCatSuits, "Select a suit to inspect it.");
                return;
            }

            ResetInspector();
            UnlockableItem suit = unlockables[_selectedSuitId];
            string rawName = suit.unlockableName;
            string name = SuitCatalogEntry.FormatSuitName(rawName, _selectedSuitId);
            GameNetcodeStuff.PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            PlayerLevelData level = PlayerLevelStore.Get();
            // Equipped means the local player currently wears this suit id. An equipped suit
            // counts as owned even if the ownership rules would say otherwise.
            bool equipped = player != null && player.currentSuitID == _selectedSuitId;
            bool owned = equipped || ProgressionSuitRules.IsSuitOwned(suit.alreadyUnlocked, suit.hasBeenUnlockedByPlayer, level.suits, name);
            // The save scope read here is captured and compared again inside the button callback,
            // so a save switched after rendering cannot receive the purchase.
            bool signedIn = SaveKey.TryGetCurrent(out string commandScope);
            int price = ResolvePurchasePrice(Plugin.SuitPrice.Value);
            int wallet = SafeCurrency();
            // MissingTokens gives the shortfall; the action is allowed only at zero. For example,
            // a locked suit priced at 150 with 100 in the wallet would, if the shortfall is price
            // minus wallet, show a warning-coloured cost and a disabled button.
            int missing = SuitComparison.MissingTokens(owned, price, wallet);
            if (!owned && price > 0) _inspectorWallet = wallet;
            bool canAct = signedIn && !equipped && missing == 0;

            BindPlayerPreview();
            SetInspectorName(name);
            BeginInspectorMetrics("SuitStatusBand");
            AddInspectorMetric("TYPE", "SUIT", Palette.Body, fixedWidth: true);
            AddInspectorMetric("STATUS", equipped ? "EQUIPPED" : owned ? "OWNED" : "LOCKED", equipped || owned ? Palette.Gold : Palette.Body);
            // An owned suit shows COMPLETE instead of a price. The cost colour turns to warning
            // whenever tokens are missing.
            AddInspectorMetric("COST", owned ? "COMPLETE" : FormatInspectorCost(price), missing == 0 ? Palette.Gold : Palette.Warning, fixedWidth: true);
            SetInspectorMessage("SuitInspectorMessage", equipped ? "EQUIPPED" : owned ? "OWNED" : "AVAILABLE TO PURCHASE", equipped || owned ? Palette.Gold : Palette.Body);
            string action = SuitComparison.ActionLabel(equipped, owned, missing, FormatPurchasePrice(price));
            // The id is copied so the callback can detect that the selection moved to another suit
            // since this render.
            int capturedId = _selectedSuitId;
            BindInspectorAction("SuitAction", action, missing == 0 ? Palette.Accent : Palette.Warning,
                PurchaseButtonBg(canAct), canAct, "suit", delegate
                {
                    // && binds tighter than ||, so the compare hint blocks only when it exists and
                    // reports BlockAction.
                    if (!canAct || _selectedSuitId != capturedId || _suitCompare != null && _suitCompare.BlockAction) return;
                    if (!SaveKey.TryGetCurrent(out string scope) || scope != commandScope)
                    {
                        MenuAudio.PlayDeny();
                        showPlayerLevel(false);
                        return;
                    }
                    // Ownership is re-read from the current level data because it may have changed
                    // since the inspector was drawn.
                    PlayerLevelData currentLevel = PlayerLevelStore.Get();
                    bool currentlyOwned = ProgressionSuitRules.IsSuitOwned(suit.alreadyUnlocked, suit.hasBeenUnlockedByPlayer, currentLevel.suits, name);
                    if (currentlyOwned)
                    {
                        TrySwitchSuit(capturedId);
                        MenuAudio.PlayClick();
                    }
                    else
                    {
                        // The price is resolved again and must equal the rendered price. A changed
                        // config therefore denies the action instead of charging an amount the
                        // player never saw; the currency is deducted only after that check passes.
                        if (ResolvePurchasePrice(Plugin.SuitPrice.Value) != price || !TryDeductCurrency(price))
                        {
                            MenuAudio.PlayDeny();
                            return;
                        }
                        // Suit names are stored case-insensitively without duplicates, then
                        // persisted before the success sound plays.
                        if (!currentLevel.suits.Contains(name, System.StringComparer.OrdinalIgnoreCase)) currentLevel.suits.Add(name);
                        PlayerLevelStore.Save();
                        MenuAudio.PlayPurchase();
                    }
                    RefreshPlayerLevelAfterCosmeticChange();
                });
            // The compare hint is only attached when the suit is not worn, a local player exists
            // and the preview texture is visible. An existing hint component on the message object
            // is reused instead of adding another.
            if (!equipped && player != null && _inspector.PlayerPreviewTexture.gameObject.activeSelf)
            {
                TextMeshProUGUI message = _inspector.InspectorMessage;
                _suitCompare = message.GetComponent<SuitCompareHint>() ?? message.gameObject.AddComponent<SuitCompareHint>();
                _suitCompare.Bind(_inspector);
            }
            // The worn suit has nothing to compare: the previous suit's comparison goes with it.
            else if (_suitCompare != null) UnityEngine.Object.Destroy(_suitCompare);
            FinalizeInspectorLayout(InspectorLayoutMode.ExpandPreview);
        }

        // Reflection is resolved once and every call is wrapped.
        private static void ResolveMCReflection()
        {
            // The assembly is matched by simple name among those already loaded. Without it, or
            // without the registry type, every handle stays null.
            if (_mcReflResolved) return;
            _mcReflResolved = true;
            Assembly asm = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "MoreCompany") { asm = a; break; }
            if (asm == null) return;

            Type registry = asm.GetType("MoreCompany.Cosmetics.CosmeticRegistry");
            if (registry == null) return;
            // The selection-list field and the IsEquipped overload taking one string are the
            // pieces the selection helpers below depend on. The toggle, display, write and sync
            // handles are optional extras.
            _mcInstancesField = registry.GetField("cosmeticInstances", BindingFlags.Public | BindingFlags.Static);
            _mcSelectedField = registry.GetField("locallySelectedCosmetics", BindingFlags.Public | BindingFlags.Static);
            _mcToggleMethod = registry.GetMethod("ToggleCosmetic", BindingFlags.Public | BindingFlags.Static);
            _mcIsEquippedMethod = registry.GetMethod("IsEquipped", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            _mcDisplayGuyAppField = registry.GetField("displayGuyCosmeticApplication", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

            Type main = asm.GetType("MoreCompany.MainClass");
            if (main != null)
                _mcWriteMethod = main.GetMethod("WriteCosmeticsToFile", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

            Type sync = asm.GetType("MoreCompany.CosmeticSyncPatch");
            if (sync != null)
            {
                // Both sync methods are looked up by exact parameter types, so an overload with a
                // different signature resolves to null and its step is skipped.
                _mcSyncCosmeticsMethod = sync.GetMethod("SyncCosmeticsToOtherClients", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(GameNetcodeStuff.PlayerControllerB), typeof(bool), typeof(bool) }, null);
                _mcUpdateCosmeticsForPlayerMethod = sync.GetMethod("UpdateCosmeticsForPlayer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(int), typeof(List<string>) }, null);
            }

            Type instanceType = asm.GetType("MoreCompany.Cosmetics.CosmeticInstance");
            if (instanceType != null)
            {
                _mcCosmeticIdField = instanceType.GetField("cosmeticId", BindingFlags.Public | BindingFlags.Instance);
                _mcIconField = instanceType.GetField("icon", BindingFlags.Public | BindingFlags.Instance);
                _mcCosmeticTypeField = instanceType.GetField("cosmeticType", BindingFlags.Public | BindingFlags.Instance);
            }

            Type applicationType = asm.GetType("MoreCompany.Cosmetics.CosmeticApplication");
            if (applicationType != null)
            {
                _mcCosmeticApplicationType = applicationType;
                // Public instance methods only: ApplyCosmetic(string, bool) and a parameterless
                // ClearCosmetics.
                _mcApplyCosmeticMethod = applicationType.GetMethod("ApplyCosmetic", new[] { typeof(string), typeof(bool) });
                _mcClearCosmeticsMethod = applicationType.GetMethod("ClearCosmetics", Type.EmptyTypes);
                _mcParentTypeField = applicationType.GetField("parentType", BindingFlags.Public | BindingFlags.Instance);
                _mcSpawnedCosmeticsField = applicationType.GetField("spawnedCosmetics", BindingFlags.Public | BindingFlags.Instance);
            }

            Type parentType = asm.GetType("MoreCompany.Cosmetics.ParentType");
            if (parentType != null)
            {
                // Enum.Parse throws when the member is absent; the value then stays null.
                try { _mcParentTypeDisplayGuy = Enum.Parse(parentType, "DisplayGuy"); }
                catch { }
            }
        }

        /// <summary>
        /// Selection entries may not be strings, so non-strings are compared by their ToString text
        /// and null stays null.
        /// </summary>
        private static string CosmeticSelectionKey(object entry)
        {
            if (entry is string id) return id;
            return entry?.ToString();
        }

        /// <summary>
        /// Case-insensitive membership test; a null list or an empty id is treated as not selected.
        /// </summary>
        private static bool IsMoreCompanyCosmeticSelected(IList selectedList, string cosmeticId)
        {
            if (selectedList == null || string.IsNullOrEmpty(cosmeticId)) return false;
            foreach (object entry in selectedList)
            {
                if (string.Equals(CosmeticSelectionKey(entry), cosmeticId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the mod's IsEquipped first. If that method is missing or throws, the answer falls
        /// back to the selection list, reading the static list when none is passed.
        /// </summary>
        private static bool IsMoreCompanyCosmeticEquipped(string cosmeticId, IList selectedList = null)
        {
            if (string.IsNullOrEmpty(cosmeticId)) return false;
            ResolveMCReflection();
            if (_mcIsEquippedMethod != null)
            {
                try { return Convert.ToBoolean(_mcIsEquippedMethod.Invoke(null, new object[] { cosmeticId })); }
                catch { }
            }
            if (selectedList == null) selectedList = _mcSelectedField?.GetValue(null) as IList;
            return IsMoreCompanyCosmeticSelected(selectedList, cosmeticId);
        }

        /// <summary>
        /// Returns false only when the selection list cannot be reached or the id is empty;
        /// otherwise true, whether or not the list changed.
        /// </summary>
        private static bool SetMoreCompanyCosmeticSelected(string cosmeticId, bool selected)
        {
            ResolveMCReflection();
            IList selectedList = _mcSelectedField?.GetValue(null) as IList;
            if (selectedList == null || string.IsNullOrEmpty(cosmeticId)) return false;

            bool alreadySelected = IsMoreCompanyCosmeticSelected(selectedList, cosmeticId);
            if (selected)
            {
                // Adding appends the id only if no case-insensitive match is already present, so
                // the list gains at most one entry per call.
                if (!alreadySelected) selectedList.Add(cosmeticId);
                return true;
            }

            if (!alreadySelected) return true;
            // Walks backwards so removals do not shift indices still to be visited, and removes
            // every case-insensitive match. For example, ["Hat","hat","Cape"] with "HAT" skips
            // Cape at 2, removes 1, then 0, leaving ["Cape"].
            for (int index = selectedList.Count - 1; index >= 0; index--)
            {
                if (string.Equals(CosmeticSelectionKey(selectedList[index]), cosmeticId, StringComparison.OrdinalIgnoreCase))
                    selectedList.RemoveAt(index);
            }
            return true;
        }

        /// <summary>
        /// Copies the selection into a new list of ids, dropping null or empty keys. It returns an
        /// empty list when the selection cannot be read, so callers can pass it on after the
        /// original list changes.
        /// </summary>
        private static List<string> GetMoreCompanySelectedCosmeticsSnapshot()
        {
            ResolveMCReflection();
            IList selectedList = _mcSelectedField?.GetValue(null) as IList;
            List<string> snapshot = new List<string>();
            if (selectedList == null) return snapshot;
            foreach (object entry in selectedList)
            {
                string id = CosmeticSelectionKey(entry);
                if (!string.IsNullOrEmpty(id)) snapshot.Add(id);
            }
            return snapshot;
        }

        /// <summary>
        /// Prefers the round's own client index and falls back to the player's network client id
        /// cast to int; 0 when neither can be read.
        /// </summary>
        private static int GetLocalPlayerClientId(GameNetcodeStuff.PlayerControllerB player)
        {
            try { if (StartOfRound.Instance != null) return StartOfRound.Instance.thisClientPlayerId; }
            catch { }
            try { return player != null ? (int)player.playerClientId : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Spawned entries may be components or bare GameObjects, and both are handled. With
        /// requiredAncestor set, only objects inside that hierarchy are touched; IsChildOf also
        /// counts the ancestor itself.
        /// </summary>
        private static void HideAndDestroySpawnedCosmetics(object cosmeticApp, Transform requiredAncestor)
        {
            if (cosmeticApp == null) return;
            try
            {
                IEnumerable spawned = _mcSpawnedCosmeticsField?.GetValue(cosmeticApp) as IEnumerable;
                if (spawned == null) return;
                foreach (object item in spawned)
                {
                    GameObject obj = (item as Component)?.gameObject ?? item as GameObject;
                    if (obj == null) continue;
                    if (requiredAncestor != null && !obj.transform.IsChildOf(requiredAncestor)) continue;
                    // Deactivating first hides the object at once, because Unity's Destroy only
                    // takes effect at the end of the frame.
                    obj.SetActive(false);
                    UnityEngine.Object.Destroy(obj);
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys the spawned objects of the mod's static display-model application, then lets
        /// the mod clear its own bookkeeping.
        /// </summary>
        private static void ClearMoreCompanyDisplayGuyCosmetics()
        {
            ResolveMCReflection();
            if (_mcDisplayGuyAppField == null || _mcClearCosmeticsMethod == null) return;
            try
            {
                object app = _mcDisplayGuyAppField.GetValue(null);
                if (app == null) return;
                HideAndDestroySpawnedCosmetics(app, null);
                _mcClearCosmeticsMethod.Invoke(app, null);
            }
            catch { }
        }

        /// <summary>
        /// The application component is expected on the player's ScavengerModel/metarig child.
        /// Spawned objects are destroyed, the mod clears its state, and
        /// ClearMrapiPlayerCosmeticCache is called for the same player.
        /// </summary>
        private static void ClearPlayerMoreCompanyCosmeticsImmediate(GameNetcodeStuff.PlayerControllerB player)
        {
            ResolveMCReflection();
            if (player == null || _mcCosmeticApplicationType == null) return;
            try
            {
                Transform metarig = player.transform.Find("ScavengerModel/metarig");
                if (metarig == null) return;
                Component app = metarig.GetComponent(_mcCosmeticApplicationType);
                if (app == null) return;
                HideAndDestroySpawnedCosmetics(app, null);
                _mcClearCosmeticsMethod?.Invoke(app, null);
                ClearMrapiPlayerCosmeticCache(player);
            }
            catch { }
        }

        /// <summary>
        /// Order matters here. The snapshot is taken first, then the selection is written out and
        /// the display model cleared. Only then is the local player's model cleared and rebuilt
        /// from the snapshot by client id, and finally the selection is synced to other clients.
        /// </summary>
        private static void RefreshMoreCompanyCosmeticsAfterSelectionChange()
        {
            List<string> selected = GetMoreCompanySelectedCosmeticsSnapshot();
            try { _mcWriteMethod?.Invoke(null, null); } catch { }
            ClearMoreCompanyDisplayGuyCosmetics();
            try
            {
                // The local player comes from the network manager, or from the round when that is
                // unavailable; with neither, nothing is applied or synced.
                GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
                if (local == null) return;
                if (_mcUpdateCosmeticsForPlayerMethod != null)
                {
                    // Old cosmetics are cleared only when the per-player update exists to put the
                    // new set back, so the model is never left bare by this path.
                    ClearPlayerMoreCompanyCosmeticsImmediate(local);
                    _mcUpdateCosmeticsForPlayerMethod.Invoke(null, new object[] { GetLocalPlayerClientId(local), selected });
                }
                _mcSyncCosmeticsMethod?.Invoke(null, new object[] { local, false, false });
            }
            catch { }
        }

        /// <summary>
        /// The intended state is fixed before toggling as the opposite of the current one. If the
        /// mod's toggle is missing, fails or lands on the other state, the list is forced to match.
        /// For example, an unequipped id gives true, and a failed toggle then adds it directly.
        /// </summary>
        private static bool ToggleMoreCompanyCosmeticSelection(string cosmeticId)
        {
            if (string.IsNullOrEmpty(cosmeticId)) return false;
            ResolveMCReflection();
            IList selectedList = _mcSelectedField?.GetValue(null) as IList;
            bool state = !IsMoreCompanyCosmeticEquipped(cosmeticId, selectedList);
            try
            {
                if (_mcToggleMethod != null) _mcToggleMethod.Invoke(null, new object[] { cosmeticId });
            }
            catch { }

            try
            {
                if (IsMoreCompanyCosmeticEquipped(cosmeticId) != state) SetMoreCompanyCosmeticSelected(cosmeticId, state);
            }
            catch { }

            // Runs even if both toggle attempts failed, so files, the preview and other clients
            // always see the final list.
            RefreshMoreCompanyCosmeticsAfterSelectionChange();
            return state;
        }

        /// <summary>
        /// Searches the clone, including inactive children, for application components. Only
        /// spawned objects inside the clone are destroyed, so cosmetics parented elsewhere stay
        /// untouched.
        /// </summary>
        private static void ClearCloneCosmetics(GameObject clone)
        {
            ResolveMCReflection();
            if (_mcCosmeticApplicationType == null || _mcClearCosmeticsMethod == null) return;
            try
            {
                foreach (Component app in clone.GetComponentsInChildren(_mcCosmeticApplicationType, true))
                {
                    HideAndDestroySpawnedCosmetics(app, clone.transform);
                    _mcClearCosmeticsMethod.Invoke(app, null);
                }
            }
            catch { }
        }
    }
}
