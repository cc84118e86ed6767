/*
 * Holds the shared static state and helper types of the shop menu's partial class. The section
 * rail is a fixed list of SectionDef entries. Each entry's Show lambda clears the selections that
 * belong to other sections and then builds its view. IsActive matches an entry to the current view
 * and category, and IsAvailable hides entries that have nothing to show. Two PreviewFigure
 * instances keep a character model and the resources made for it, which a LateUpdate ticker keeps
 * rendered and drag input turns. InspectorPreviewResize animates the inspector's preview height by
 * applying a layout plan each frame and shrinking the purchase rows while it does so.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using TMPro;
using GameNetcodeStuff;
using BepInEx.Configuration;
using MelvoDex.Upgrades;
using ZENRIRIXInteractions;
using System.Collections;
using HarmonyLib;
using DunGen;

namespace MelvoDex.Gui;

// class PurchaseMenu
// Holds the entire menu. This class is mostly hardcoded with some config parts tied into it.
public partial class PurchaseMenu
    {
        private static UpgradeTree _activeSkillTreeClass = UpgradeTree.Enforcer;
        /// <summary>
        /// Compared with exact string equality in the IsActive lambdas of SUITS, COSMETICS and
        /// EMOTES, so a value with any other spelling makes none of them active.
        /// </summary>
        private static string _activeCosCategory = "SUITS";  // "SUITS" | "COSMETICS" | "EMOTES"
        /// <summary>
        /// Starts at -1, the same value PreviewFigure.Release puts back into SuitId.
        /// </summary>
        private static int _selectedSuitId = -1;
        private static string _cosmeticFilter = "ALL";       // "ALL" | "OWNED" | "EQUIPPED"
        private static readonly string[] CosmeticFilterNames = { "ALL", "OWNED", "EQUIPPED" };
        private static int _activeEmoteTier = int.MinValue;
        /// <summary>
        /// Emptied by the EMOTES entry's Show, so every visit to that section starts with all tiers
        /// collapsed.
        /// </summary>
        private static readonly HashSet<int> _expandedEmoteTiers = new();
        private static readonly Dictionary<int, ConfigEntry<int>> _tierPriceConfigs = new();

        // ---------- Footer key hints (CONTROLS) ----------
        private static PlayerMenuInputDevice _activeInputDevice = PlayerMenuInputDevice.Mouse;
        private static PlayerMenuFooterPage _footerPage = PlayerMenuFooterPage.EmployeeFile;
        /// <summary>
        /// Matches each bracketed span up to the first closing bracket. For example, "[Esc] Close
        /// [Q] Back" gives the two matches "[Esc]" and "[Q]", and "[]" also matches.
        /// </summary>
        private static readonly Regex FooterKeyPattern = new Regex(@"\[[^\]]*\]", RegexOptions.CultureInvariant);

        // ---------- Section rail ----------
        // Order here is the visual order on the rail.
        internal sealed class SectionDef
        {
            /// <summary>
            /// The null! initializers only quiet nullable warnings. Every entry in Sections sets
            /// Id, Label, Show and IsActive.
            /// </summary>
            public string Id = null!;
            public string Label = null!;
            public string? IconSprite;
            public Action Show = null!;
            /// <summary>
            /// A null view gives false in every entry. Entries that share a view tell each other
            /// apart by a flag or by the category string.
            /// </summary>
            public Func<GameObject, bool> IsActive = null!;   // pass the candidate view-content GO
            /// <summary>
            /// Four of the five entries set this; the SUITS entry does not.
            /// </summary>
            public Func<bool> IsAvailable = null!;            // extra predicate; default true
        }
        /// <summary>
        /// Two pairs of entries share a view. PERKS and UPGRADES both use _listView and differ by
        /// _augmentsActive. SUITS, COSMETICS and EMOTES all use _playerLevelView and differ by
        /// _activeCosCategory.
        /// </summary>
        private static readonly SectionDef[] Sections = new SectionDef[]
        {
            new SectionDef
            {
                Id = "upgrades",
                Label = "PERKS",
                IconSprite = "sprites/icon-upgrades",
                Show = () => {
                    // Refresh the Perks grid: clear suit/cosmetic/emote selection and the
                    // current node selection before showing the list.
                    _selectedCosmeticForPurchase = null;
                    _selectedEmoteForPurchase    = null;
                    _previewingEmote             = null;
                    // The node selection is cleared along with the purchase selections, so the
                    // grid opens with nothing selected.
                    _selectedSkillTreeNodeId = null;
                    currentSelection = null;
                    showUpgrades(false, true);
                },
                IsActive = view => view != null && view == _listView && !_augmentsActive,
                IsAvailable = () => LguCatalogLayout.ClassTreesAvailable(
                    ZENRIRIXUpgradeManager.CurrentPolicy.NativeCatalogHidden,
                    UpgradeTreeSettingsSource.Active?.Layout ?? LguUpgradeLayout.ClassTrees),
            },

            new SectionDef
            {
                Id = "augments",
                Label = "UPGRADES",
                IconSprite = "sprites/icon-augments",
                Show = () => {
                    // Same refresh as PERKS.
                    _selectedCosmeticForPurchase = null;
                    _selectedEmoteForPurchase    = null;
                    _previewingEmote             = null;
                    _selectedSkillTreeNodeId = null;
                    currentSelection = null;
                    showAugments(true);
                },
                IsActive = view => view != null && view == _listView && _augmentsActive,
                IsAvailable = () => LguCatalogLayout.AugmentsAvailable(
                    ZENRIRIXUpgradeManager.GetFlatCatalogNodes().Count),
            },

            new SectionDef
            {
                Id = "suits",
                Label = "SUITS",
                IconSprite = "sprites/icon-suits",
                Show = () => {
                    // Set before showPlayerLevel, so this entry's IsActive, which checks the
                    // category, matches the view once it is showing.
                    _activeCosCategory = "SUITS";
                    // Clears the cosmetic and emote selections but leaves _selectedSuitId as it
                    // was. Unlike COSMETICS and EMOTES, it does not call StopEmotePreview.
                    _selectedCosmeticForPurchase = null;
                    _selectedEmoteForPurchase = null;
                    _previewingEmote = null;
                    showPlayerLevel(freshOpen: true);
                },
                IsActive = view => view != null && view == _playerLevelView && _activeCosCategory == "SUITS",
            },

            new SectionDef
            {
                Id = "cosmetics",
                Label = "COSMETICS",
                IconSprite = "sprites/icon-cosmetics",
                Show = () => {
                    _activeCosCategory = "COSMETICS";
                    // Only the emote selection is cleared here; _selectedCosmeticForPurchase keeps
                    // its value.
                    _selectedEmoteForPurchase = null;
                    _previewingEmote = null;
                    // Called after _previewingEmote is set to null, so no emote is marked as
                    // previewing once playback stops.
                    StopEmotePreview();
                    showPlayerLevel(freshOpen: true);
                },
                IsActive = view => view != null && view == _playerLevelView && _activeCosCategory == "COSMETICS",
                IsAvailable = () => GetCosmeticCollectionCount().Item2 > 0,
            },

            new SectionDef
            {
                Id = "emotes",
                Label = "EMOTES",
                IconSprite = "sprites/icon-emotes",
                Show = () => {
                    _activeCosCategory = "EMOTES";
                    // Collapses every tier before the view is rebuilt, so the emote list opens
                    // folded.
                    _expandedEmoteTiers.Clear();
                    _selectedCosmeticForPurchase = null;
                    _selectedEmoteForPurchase = null;
                    _previewingEmote = null;
                    StopEmotePreview();
                    showPlayerLevel(freshOpen: true);
                },
                IsActive = view => view != null && view == _playerLevelView && _activeCosCategory == "EMOTES",
                IsAvailable = () => GetEmoteCollectionCount().Item2 > 0,
            },
        };

        private static readonly List<SectionDef> _visibleSections = new();

        private static readonly List<(int id, int amount)> _stockedAmmo = new();

        // ---------- Platform rail ----------
        private static readonly List<RailItemView> _railItems = new();
        private static readonly List<SectionDef> _railSections = new();
        // Frame of the last notice shown.
        private static int _noticeShownFrame = -1;

        private static readonly List<string> _tileGridIds = new();

        // ---------- Focus navigation ----------
        private static readonly Dictionary<string, string> _focusKeyByNodeId = new(StringComparer.Ordinal);
        /// <summary>
        /// The reverse of _focusKeyByNodeId. Both maps use ordinal comparison, so keys must match
        /// exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, string> _nodeIdByFocusKey = new(StringComparer.Ordinal);

        private static UpgradesSubTab _activeUpgradesSubTab = UpgradesSubTab.Enforcer;

        /// <summary>
        /// These two record sections start expanded.
        /// </summary>
        private static readonly HashSet<string> _expandedRecordSections = new() { "EMPLOYEE RECORD", "CCTV" };
        private static readonly UITheme.OptionalHudSurfaceSlot PlayerMenuSlot = UITheme.OptionalHudSurfaces.CreateSlot(21);
        private static float _detailScrollPosition = 1f;

        private static UnityEngine.Color _purchaseNoticeColor = Palette.Danger;

        private static readonly Func<Transform, GroupHeaderView> NewGroupHeaderView =
            t => new GroupHeaderView(t);

        private static float _reflowWidth = 1500f;

        /// <summary>
        /// Holds references to the parts of one quota card. Every field is nullable, so each one
        /// can be unset.
        /// </summary>
        private sealed class QuotaCardView
        {
            internal RectTransform? Root;
            internal UnityEngine.UI.Image? Plate;
            internal UnityEngine.UI.Image? BorderFrame;
            internal UnityEngine.UI.Image? Underline;
            internal TextMeshProUGUI? Title;
            internal UnityEngine.UI.Image? DaysPlate;
            internal UnityEngine.UI.Image? DaysBorder;
            internal TextMeshProUGUI? DaysLabel;
            internal TextMeshProUGUI? QuotaCaption;
            internal TextMeshProUGUI? ProgressValue;
            internal UnityEngine.UI.Image? ProgBg;
            internal UnityEngine.UI.Image? ProgFill;
            internal PerformanceRowView? UnlockRow;
            internal PerformanceRowView? GrantRow;
        }

        /// <summary>
        /// One character model built for previewing, together with the meshes, materials and bone
        /// pairings made for it. Two instances exist, one for the employee preview and one for suit
        /// cards, and Release takes the whole figure down.
        /// </summary>
        private sealed class PreviewFigure
        {
            internal readonly string ModelName;
            internal PreviewFigure(string modelName) { ModelName = modelName; }
            internal GameObject? Model;
            /// <summary>
            /// Reset to -1 by Release.
            /// </summary>
            internal int SuitId = -1;
            internal SkinnedMeshRenderer? BodyMesh;
            internal SkinnedMeshRenderer? SourceMesh;
            internal PlayerControllerB? SourcePlayer;
            internal Transform? SourceVest;
            internal Transform? SpineRoot;
            internal bool UsesReplacement;
            internal Type? ReplacementType;
            internal Transform? ReplacementCloneRoot;
            internal Transform? ModelTransformRef;
            internal Transform? AvatarHips;
            internal readonly List<PreviewAvatarBoneBinding> AvatarBoneBindings = new();
            internal readonly List<PreviewCustomCosmeticBinding> CustomCosmeticBindings = new();
            /// <summary>
            /// Destroyed one by one in ReleaseCreatedMaterials, because destroying Model does not
            /// destroy Material objects.
            /// </summary>
            internal readonly List<Material> CreatedMaterials = new();
            internal readonly List<(Transform model, Transform riggedSpine)> BonePairs = new();
            internal Vector3 RootPositionOffset;
            internal PreviewLocalBounds RestingBounds = PreviewLocalBounds.Default;
            internal PreviewLocalBounds ActiveBounds = PreviewLocalBounds.Default;
            internal bool HasBounds;
            /// <summary>
            /// Resets only the replacement-model fields. ReplacementType, Model and the materials
            /// keep their values, and Release clears those itself.
            /// </summary>
            internal void ClearReplacementState()
            {
                UsesReplacement = false;
                ReplacementCloneRoot = null;
                ModelTransformRef = null;
                AvatarHips = null;
                AvatarBoneBindings.Clear();
                CustomCosmeticBindings.Clear();
                BonePairs.Clear();
            }
            internal void ReleaseCreatedMaterials()
            {
                for (int i = 0; i < CreatedMaterials.Count; i++)
                {
                    Material mat = CreatedMaterials[i];
                    // Unity's == treats an already destroyed object as null, so materials
                    // destroyed elsewhere are skipped.
                    if (mat != null) UnityEngine.Object.Destroy(mat);
                }
                CreatedMaterials.Clear();
            }
            internal void Release()
            {
                if (Model != null)
                {
                    // Object.Destroy only takes effect later in the frame, so the model is
                    // deactivated first to hide it right away.
                    Model.SetActive(false);
                    UnityEngine.Object.Destroy(Model);
                }
                // Runs after the model is destroyed. Fields are then reset to their starting
                // values, so a released figure is ready to be built again.
                ReleaseCreatedMaterials();
                Model = null;
                BodyMesh = null;
                SourceMesh = null;
                SourcePlayer = null;
                SourceVest = null;
                SpineRoot = null;
                SuitId = -1;
                ReplacementType = null;
                RootPositionOffset = Vector3.zero;
                ClearReplacementState();
                RestingBounds = PreviewLocalBounds.Default;
                ActiveBounds = PreviewLocalBounds.Default;
                HasBounds = false;
            }
            /// <summary>
            /// Falls back to Default until bounds have been measured, so a figure that was just
            /// released or never built still frames the default box.
            /// </summary>
            internal PreviewLocalBounds FramingBounds => HasBounds ? ActiveBounds : PreviewLocalBounds.Default;
        }

        // Drives the employee preview every frame while the player menu is open.
        private sealed class EmployeePreviewTicker : MonoBehaviour
        {
            /// <summary>
            /// The tick and the viewport sync come before rendering, so a render due this frame
            /// uses this frame's pose and viewport.
            /// </summary>
            private void LateUpdate()
            {
                TickEmployeePreview();
                SyncEmployeePreviewViewport(false);
                RenderEmployeePreviewIfDue();
                RenderNextSuitPictureIfDue();
            }
            private void OnDestroy()
            {
                // Only the ticker that still owns the preview resources clears them; a
                // stale ticker of an already-torn-down menu must not wipe a newer one's.
                if (ReferenceEquals(_employeePreviewTicker, this))
                {
                    ReleaseEmployeePreviewResources();
                }
            }
        }

        // Drag anywhere over the player model to turn it.
        private sealed class PlayerPreviewDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler
        {
            public void OnBeginDrag(PointerEventData eventData)
            {
                // Uses unscaled time, which keeps advancing even when Time.timeScale is zero.
                _employeePreviewLastDragTime = Time.unscaledTime;
            }

            public void OnDrag(PointerEventData? eventData)
            {
                if (eventData == null) return;
                // Only the horizontal pointer delta turns the model; vertical movement is ignored.
                RotateEmployeePreview(eventData.delta.x);
            }
        }

        private static readonly Vector3 EmployeePreviewOrigin = new Vector3(0f, -1200f, 0f);
        private static readonly PurchaseMenu.PreviewFigure _employeePreviewFigure = new("EmployeePreviewModel");
        private static readonly HashSet<Type> _previewRejectedReplacementTypes = new HashSet<Type>();
        private static float _employeePreviewLastDragTime = -100f;
        private static readonly List<(Transform model, Transform riggedSpine)> _previewEmoteBonePairs = new List<(Transform, Transform)>();
        private static float _employeePreviewCurrentYaw = 180f;
        private static float _previewViewportAspect = 1.0772947f;
        private static readonly List<PreviewLocalBounds> _previewRendererBoundsScratch = new List<PreviewLocalBounds>();
        /// <summary>
        /// Maps bone names of the preview model's rig to Unity humanoid bones; there are 39 pairs.
        /// "spine" maps to Hips and "spine.004" to Head. In each finger, the base bone maps to
        /// Proximal and the ".001" bone to Intermediate. Thumbs are the exception: their ".001"
        /// bone maps to Distal.
        /// </summary>
        private static readonly (string source, HumanBodyBones human)[] PreviewModelToAvatarBones =
        {
            ("spine",   HumanBodyBones.Hips),
            ("spine.001", HumanBodyBones.Spine),
            ("shoulder.L", HumanBodyBones.LeftShoulder),
            ("arm.L_upper", HumanBodyBones.LeftUpperArm),
            ("arm.L_lower", HumanBodyBones.LeftLowerArm),
            ("hand.L",  HumanBodyBones.LeftHand),
            ("finger5.L",       HumanBodyBones.LeftLittleProximal),
            ("finger5.L.001",   HumanBodyBones.LeftLittleIntermediate),
            ("finger4.L",       HumanBodyBones.LeftRingProximal),
            ("finger4.L.001",   HumanBodyBones.LeftRingIntermediate),
            ("finger3.L",       HumanBodyBones.LeftMiddleProximal),
            ("finger3.L.001",   HumanBodyBones.LeftMiddleIntermediate),
            ("finger2.L",       HumanBodyBones.LeftIndexProximal),
            ("finger2.L.001",   HumanBodyBones.LeftIndexIntermediate),
            ("finger1.L",       HumanBodyBones.LeftThumbProximal),
            ("finger1.L.001",   HumanBodyBones.LeftThumbDistal),
            ("shoulder.R", HumanBodyBones.RightShoulder),
            ("arm.R_upper", HumanBodyBones.RightUpperArm),
            ("arm.R_lower", HumanBodyBones.RightLowerArm),
            ("hand.R",  HumanBodyBones.RightHand),
            ("finger5.R",       HumanBodyBones.RightLittleProximal),
            ("finger5.R.001",   HumanBodyBones.RightLittleIntermediate),
            ("finger4.R",       HumanBodyBones.RightRingProximal),
            ("finger4.R.001",   HumanBodyBones.RightRingIntermediate),
            ("finger3.R",       HumanBodyBones.RightMiddleProximal),
            ("finger3.R.001",   HumanBodyBones.RightMiddleIntermediate),
            ("finger2.R",       HumanBodyBones.RightIndexProximal),
            ("finger2.R.001",   HumanBodyBones.RightIndexIntermediate),
            ("finger1.R",       HumanBodyBones.RightThumbProximal),
            ("finger1.R.001",   HumanBodyBones.RightThumbDistal),
            ("spine.004",  HumanBodyBones.Head),
            ("thigh.L",   HumanBodyBones.LeftUpperLeg),
            ("shin.L",    HumanBodyBones.LeftLowerLeg),
            ("foot.L",    HumanBodyBones.LeftFoot),
            ("toe.L",     HumanBodyBones.LeftToes),
            ("thigh.R",   HumanBodyBones.RightUpperLeg),
            ("shin.R",    HumanBodyBones.RightLowerLeg),
            ("foot.R",    HumanBodyBones.RightFoot),
            ("toe.R",     HumanBodyBones.RightToes)
        };

        private static readonly Vector3 SuitCardStageOffset = new Vector3(60f, 0f, 0f);
        private static readonly PurchaseMenu.PreviewFigure _suitCardFigure = new("SuitCardPreviewModel");
        private static readonly SuitPictureCache<RenderTexture, SuitPictureSlot> _suitPictures = new();
        private static readonly Func<SuitPictureSlot, SuitPictureKey> SuitPictureKeyOf = SuitPictureKeyFor;
        private static readonly Func<SuitPictureSlot, bool> SuitPictureSlotIsLive = IsSuitPictureSlotLive;

        private static readonly TierBarrierAnimation BarrierTime = new TierBarrierAnimation();
        private static readonly List<(TreeNodeView view, Graphic[] graphics, TMP_Text[] texts)> BarrierNodes = new();
        private static readonly Dictionary<Transform, Action> TreeGeometry = new();

        /// <summary>
        /// The lookup ignores case, so "Turret_Hacker" finds the same entry as "turret_hacker".
        /// Each value is a factory, so the copy is built each time it is invoked.
        /// </summary>
        private static readonly Dictionary<string, Func<UpgradeCopy>> UpgradeCopyVariants = new(StringComparer.OrdinalIgnoreCase)
        {
            { "turret_hacker", BuildFieldMechanicUpgradeCopy },
            { "sixth_sense", BuildSixthSenseUpgradeCopy },
            { "field_operations", BuildFieldOperationsUpgradeCopy },
        };

        /// <summary>
        /// Animates the inspector from its old preview height to the height a new layout plan
        /// gives. Begin applies the plan, measures the target and the free room, and then runs Play
        /// until the state stops. Stop puts back the composition that the state returns.
        /// </summary>
        private sealed class InspectorPreviewResize : UnityEngine.MonoBehaviour
        {
            private InspectorView? _view;
            /// <summary>
            /// Height left for the preview and the description after fixed children and spacing, as
            /// worked out in MeasureRoom.
            /// </summary>
            private float _room;
            /// <summary>
            /// Combined minimum height of the active button and notice rows.
            /// </summary>
            private float _actionHeight;
            /// <summary>
            /// Tallest height the preview may start from: the room plus the action rows plus the
            /// spacing of the trailing run.
            /// </summary>
            private float _reach;

            private readonly InspectorPreviewResizeState _state = new InspectorPreviewResizeState();
            private readonly ActionRow _button = new ActionRow();
            private readonly ActionRow _notice = new ActionRow();

            internal bool Running { get { return _state.Running; } }

            // Put the panel back to its own composition and restore every child move the
            // plan made.
            internal void Stop()
            {
                // Stopping the coroutine first means Play cannot apply one more frame on top of
                // the restored layout.
                StopAllCoroutines();
                var restored = _state.Stop();
                // A share of 1 gives the action rows back their captured heights and lets go of
                // them.
                RevealAction(1f);
                // Layout is restored only when this view is still the live inspector, so an old
                // panel never writes into a newer one.
                if (_view == null || _view.Rect == null || !ReferenceEquals(_view, _inspector)) return;
                ApplyInspectorLayoutPlan(_view, restored);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_view.Rect);
                // The viewport is synced only while the component is enabled, which skips it
                // during OnDisable.
                if (isActiveAndEnabled) SyncEmployeePreviewViewport(true);
            }

            /// <summary>
            /// Disabling the component also halts its coroutines, so Stop restores the layout that
            /// the halted animation would have left half-done.
            /// </summary>
            private void OnDisable() { Stop(); }

            internal void Begin(InspectorView inspector, InspectorLayoutMode mode,
                                InspectorPreviewLayoutPlan plan)
            {
                // Read before the new plan is applied, so it holds the old height.
                float start = inspector.PlayerPreview.rectTransform.rect.height;
                // Any running animation is cancelled and the action rows are restored before the
                // new plan is applied.
                StopAllCoroutines();
                _state.Stop();
                RevealAction(1f);
                _view = inspector;
                ApplyInspectorLayoutPlan(inspector, plan);
                // Forces the rebuild now, so the next read of rect.height gives the height after
                // the plan.
                LayoutRebuilder.ForceRebuildLayoutImmediate(inspector.Rect);

                float target = inspector.PlayerPreview.rectTransform.rect.height;
                MeasureRoom(inspector);

                // For example, a start height of 500 with _reach at 320 animates from 320.
                start = Mathf.Min(start, _reach);
                // The state decides from the reduced-motion setting whether an animation runs at
                // all.
                _state.Begin(mode, plan, start, target,
                    Plugin.ReduceMenuMotion?.Value == true);
                if (Running)
                {
                    StartCoroutine(Play(inspector, start, target));
                }
                else
                {
                    // Reduced motion: one steady pose, no animation.
                    SyncEmployeePreviewViewport(true);
                }
            }

            /// <summary>
            /// Fills _room, _actionHeight and _reach from the active layout children. Take a
            /// 900-high panel with vertical padding 20 and spacing 10, holding a header (min 60),
            /// the preview, the description, the button (40) and the notice (24). Chrome is
            /// 20+60+40+24=144, so _room is 900-144-4*10=716. Blocked is 64. The run of
            /// description, button and notice at the end gives a tail of 3, so _reach is
            /// 716+64+30=810.
            /// </summary>
            private void MeasureRoom(InspectorView inspector)
            {
                // Used without a null check, so the inspector root must carry a
                // VerticalLayoutGroup.
                UnityEngine.UI.VerticalLayoutGroup? group = inspector.Rect.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
                Transform preview = inspector.PlayerPreview.transform;
                Transform desc = inspector.DescScroll.transform;
                Transform button = inspector.PurchaseBtn.transform;
                Transform notice = inspector.PurchaseNotice.transform;
                float chrome = group.padding.vertical;
                float blocked = 0f;
                int active = 0;
                int tail = 0;
                foreach (RectTransform child in inspector.Rect)
                {
                    // Inactive children and children that ignore layout are skipped, because the
                    // layout group does not place them either.
                    if (!child.gameObject.activeInHierarchy) continue;
                    var element = child.GetComponent<UnityEngine.UI.LayoutElement>();
                    if (element?.ignoreLayout == true) continue;
                    active += 1;
                    // Counts how many of the last active children in a row are description, button
                    // or notice. Any other child sets the count back to 0.
                    tail = (child == desc || child == button || child == notice) ? tail + 1 : 0;
                    // The preview and the description stretch, so they add nothing to chrome.
                    if (child == preview || child == desc) continue;
                    float h = UnityEngine.UI.LayoutUtility.GetMinHeight(child);
                    chrome += h;
                    if (child == button || child == notice) blocked += h;
                }
                _room = Mathf.Max(0f, inspector.Rect.rect.height - chrome
                    - group.spacing * Mathf.Max(0, active - 1));
                _actionHeight = blocked;
                _reach = _room + blocked + group.spacing * tail;

                // Heights are captured after any earlier RevealAction(1f), so they are the rows'
                // full sizes.
                _button.Capture(inspector.PurchaseBtn.gameObject);
                _notice.Capture(inspector.PurchaseNotice.gameObject);
            }

            private void RevealAction(float share)
            {
                _button.Reveal(share);
                _notice.Reveal(share);
            }

            /// <summary>
            /// Each frame applies the plan for the elapsed time, shrinks the action rows by the
            /// preview's share, rebuilds and syncs the viewport. On the frame the state ends, the
            /// rows get share 1 and the loop exits. Elapsed time is unscaled, and reduced motion is
            /// read every frame, so changing that setting takes effect mid-animation.
            /// </summary>
            private System.Collections.IEnumerator Play(InspectorView inspector, float start, float target)
            {
                float elapsed = 0f;
                while (Running)
                {
                    bool reduced = Plugin.ReduceMenuMotion?.Value == true;
                    var plan = _state.At(start, target, elapsed, reduced, _reach);
                    ApplyInspectorLayoutPlan(inspector, plan);
                    // Running is checked again after At, since At can end the run on this frame.
                    RevealAction(Running
                        ? PlayerPreviewFraming.ActionReveal(plan.Preview.MinHeight, _room, _actionHeight)
                        : 1f);
                    LayoutRebuilder.ForceRebuildLayoutImmediate(inspector.Rect);
                    SyncEmployeePreviewViewport(true);
                    if (!Running)
                    {
                        yield break;
                    }
                    yield return null;
                    // Elapsed time is added after the yield, so the first frame is sampled at
                    // zero.
                    elapsed += UnityEngine.Time.unscaledDeltaTime;
                }
            }
        }

        // One row of an inspector panel's action area: the button or the notice beside it.
        private sealed class ActionRow
        {
            private UnityEngine.UI.LayoutElement? _layout;
            private float _min;
            private float _preferred;

            internal void Capture(GameObject row)
            {
                // An inactive row is kept as null, so Reveal does nothing to it.
                _layout = row.activeInHierarchy ? row.GetComponent<UnityEngine.UI.LayoutElement>() : null;
                if (_layout == null) return;
                _min = _layout.minHeight;
                _preferred = _layout.preferredHeight;
            }

            /// <summary>
            /// Below 1, both the minimum and preferred heights become _min*share and the row is
            /// scaled the same way vertically. At 1 or above, the captured values come back and the
            /// row is let go. For example, with min 40 and preferred 48, share 0.5 gives 20 and 20
            /// at half height. Share 1 gives 40 and 48 at full height, and later calls do nothing
            /// until the next Capture.
            /// </summary>
            internal void Reveal(float share)
            {
                if (_layout == null) return;
                bool leaving = share >= 1f;
                _layout.minHeight = leaving ? _min : _min * share;
                _layout.preferredHeight = leaving ? _preferred : _min * share;
                _layout.transform.localScale = new Vector3(1f, leaving ? 1f : share, 1f);
                if (leaving) _layout = null;
            }
        }

        // Updates the label's text four times a second so a button whose availability flips
        // while its menu is open needs no inspect and back.
        private sealed class AbilityStatusText : MonoBehaviour
        {
            private TMP_Text? _label;
            private string? _id;
            private float _nextRefresh;

            internal void Bind(TMP_Text label, string id)
            {
                _label = label;
                _id = id;
                // Zero is never later than the current unscaled time, so the next Update refreshes
                // at once.
                _nextRefresh = 0f;
            }

            private void Update()
            {
                if (_label == null || Time.unscaledTime < _nextRefresh) return;
                // Scheduled before the read, so a label is re-read at most every 0.25 seconds.
                _nextRefresh = Time.unscaledTime + 0.25f;

                // Assigned only when it changes, so re-reading a visible label allocates nothing.
                string text = AbilityInspectorStatus.Describe(_id!) ?? string.Empty;
                if (_label.text != text) _label.text = text;
            }
        }

        /// <summary>
        /// A widget that focus can reach by keyboard or controller, with the row and column it
        /// holds among the other targets.
        /// </summary>
        private sealed class FocusTarget
        {
            public string Key = null!;
            public RectTransform Rect = null!;
            public UnityEngine.UI.Button? Button;
            public int Row;
            public int Col;
            public ScrollRect? Scroller;
            public Animator? Animator;                 // optional button animator
            public Action<bool>? OnFocusChanged;       // optional (true=enter, false=exit)
        }

        private static readonly List<FocusTarget> _focusTargets = new();
        private static int _focusIndex = -1;             // index in _focusTargets, -1 = none

        private sealed class PerkEmphasis
        {
            internal ZENRIRIXSkillTreeNodeDefinition? Node;
            internal TreeNodeLargeView? View;
            internal UnityEngine.UI.Image? Cursor;
            internal UnityEngine.UI.Image? Edge;
            internal UnityEngine.UI.Image? NameBand;
            internal UnityEngine.UI.Image? Required;
            /// <summary>
            /// True only once the name band image exists.
            /// </summary>
            internal bool Expanded => NameBand != null;
        }

        private static readonly List<PerkEmphasis> PerkMarks = new();

        /// <summary>
        /// Keeps a tree node's normal and hover frame colours, so hovering can swap between them.
        /// </summary>
        private sealed class TreeNodeBinding
        {
            internal TreeNodeView View = null!;
            internal UnityEngine.Color Frame;
            internal UnityEngine.Color FrameHover;

            internal void SetHovered(bool hovered)
            {
                View.Frame.color = hovered ? FrameHover : Frame;
                // The frame colour changed, so the HUD surface is marked for redraw.
                MarkHudSurfaceDirty();
            }
        }
    }
