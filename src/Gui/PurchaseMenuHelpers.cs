/*
 * Helper types for the purchase menu. The main one lets the player hold a key, or press on the
 * inspector message, to preview the suit they are wearing. Bind takes a snapshot of the purchase
 * button and message state. Tick passes the key, pointer and gating state into a SuitComparison,
 * and Apply repaints the inspector only when that comparison's Update returns true. OnDisable
 * undoes the raycast change made in Bind and frees the shared _suitCompare slot. The other nested
 * types hold data for upgrade text, tier details, preview bone bindings and skill-tree lock state.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MelvoDex.UpgradeRuntime;

namespace MelvoDex.Gui;

public partial class PurchaseMenu {
    /// <summary>
    /// The pointer-down, focus and disable handlers act only while this instance is the menu's
    /// current _suitCompare.
    /// </summary>
    private sealed class SuitCompareHint : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
        private InspectorView _view;
        private SuitComparison _comparison;
        /// <summary>
        /// Wallet value captured in Bind. Apply passes it to the comparison, and the result becomes
        /// the inspector's watched wallet.
        /// </summary>
        private int? _quotedWallet;
        private bool _pointerDown;
        private bool _actionEnabled;
        private bool _raycast;
        private string _hint, _action;
        private FontStyles _style;

        private static bool KeyDown => UpgradeInput.IsPressed(Plugin.Keybinds?.PlayerMenuCompareSuit);
        internal bool ShowWorn => _comparison.ShowWorn;
        /// <summary>
        /// True while the worn suit is shown, or while the key or the pointer is held.
        /// </summary>
        internal bool BlockAction => ShowWorn || KeyDown || _pointerDown;

        internal void Bind(InspectorView view) {
            _view = view;
            // Snapshot of the button and message state. Apply uses it to restore the label, style
            // and interactability after comparing, and OnDisable uses it to restore raycastTarget.
            _quotedWallet = _inspectorWallet;
            _actionEnabled = view.PurchaseBtn.interactable;
            _action = view.PurchaseBtnLabel.text;
            _style = view.PurchaseBtnLabel.fontStyle;
            _raycast = view.InspectorMessage.raycastTarget;
            // Forced on so the message can take pointer presses; the previous value is kept in
            // _raycast.
            view.InspectorMessage.raycastTarget = true;
            string key = UpgradeInput.DisplayLabel(Plugin.Keybinds?.PlayerMenuCompareSuit);
            // With key label "C" this reads "HOLD [C] OR HERE TO COMPARE"; if there is no key
            // label, the key part is dropped.
            _hint = key.Length > 0 ? "HOLD [" + key + "] OR HERE TO COMPARE" : "HOLD HERE TO COMPARE";
            view.InspectorMessage.text = _hint;
            // The comparison is reset before it is seeded with the key state, so a previous
            // binding leaves nothing behind.
            _comparison = default;
            _comparison.Update(false, KeyDown, false);
        }

        internal void Tick() {
            bool key = KeyDown;
            // Fast path when nothing is held and the worn suit is not shown: the comparison is
            // updated and Apply is skipped.
            if (!key && !_pointerDown && !ShowWorn) {
                _comparison.Update(true);
                return;
            }

            // Comparison counts only while the app has focus, no modal popup, text field or open
            // theme picker is in the way, the suits category is selected and location is
            // "showPlayerLevel".
            bool active = Application.isFocused
                && !ModalPopupOpen
                && !IsTextInputFocused()
                && (_themePicker?.Root == null || !_themePicker.Root.activeSelf)
                && _activeCosCategory == CosCatSuits
                && location == "showPlayerLevel";
            // A pointer hold is dropped when gating fails, so a stale press does not resume once
            // the conditions return.
            if (!active) _pointerDown = false;
            if (_comparison.Update(active, key, _pointerDown)) Apply();
        }
        internal void Cancel() {
            _pointerDown = false;
            if (_comparison.Update(false, KeyDown)) Apply();
        }

        private void Apply() {
            // If the watched wallet now differs from the current currency, showPlayerLevel(false)
            // rebuilds the page and the updates below are skipped.
            _inspectorWallet = _comparison.WatchedWallet(_quotedWallet);
            InvalidateEmployeePreviewModel();
            if (_inspectorWallet != null && _inspectorWallet != SafeCurrency()) {
                showPlayerLevel(false);
                return;
            }
            _view.InspectorMessage.text = _comparison.Hint(_hint);
            // While comparing, the label reads COMPARING; otherwise the label and font style
            // captured in Bind come back.
            _view.PurchaseBtnLabel.text = ShowWorn ? "COMPARING" : _action;
            SetPurchaseButtonInteractable(_view.PurchaseBtn, _view.PurchaseBtnLabel,
                _comparison.CanAct(_actionEnabled));
            if (!ShowWorn) _view.PurchaseBtnLabel.fontStyle = _style;
            WriteFooterHint();
            MarkHudSurfaceDirty();
            BindPlayerPreview();
        }
        public void OnPointerDown(PointerEventData e) {
            // Only the current hint and the left button count; Tick then re-evaluates with the
            // press recorded.
            if (_suitCompare != this || e.button != PointerEventData.InputButton.Left) return;
            _pointerDown = true;
            Tick();
        }
        public void OnPointerUp(PointerEventData e) {
            // A release counts only if this object saw the press, so a stray release does not run
            // Tick.
            if (!_pointerDown || e.button != PointerEventData.InputButton.Left) return;
            _pointerDown = false;
            Tick();
        }
        private void OnApplicationFocus(bool focused) {
            // Losing focus releases the press, so the comparison falls back without waiting for a
            // pointer-up.
            if (!focused && _suitCompare == this) Cancel();
        }
        private void OnDisable() {
            // Teardown runs only for the current hint: it frees the shared slot, restores
            // raycastTarget and drops the view.
            if (_suitCompare != this) return;
            _suitCompare = null;
            if (_view?.InspectorMessage != null) _view.InspectorMessage.raycastTarget = _raycast;
            // A preview model built while the worn suit was shown is invalidated so it does not
            // outlive the comparison.
            if (ShowWorn) InvalidateEmployeePreviewModel();
            _pointerDown = false;
            _view = null;
        }
    }

    private readonly struct SuitPictureSlot {
        internal readonly RawImage Icon;
        internal readonly Image IconPane;
        internal SuitPictureSlot(RawImage icon, Image iconPane) {
            Icon = icon;
            IconPane = iconPane;
        }
    }

    private sealed class UpgradeCopy {
        internal readonly string Summary;
        internal readonly string[] TierEffects;

        internal UpgradeCopy(string summary, params string[] tierEffects) {
            Summary = summary ?? "";
            TierEffects = tierEffects ?? Array.Empty<string>();
        }
    }

    private sealed class UpgradeLevelDetail {
        internal int Tier;
        internal bool Complete;
        internal bool Next;
        internal int Price = int.MaxValue;
        internal string Effect = "";
    }

    private struct CapturedBoneOffsetInfo {
        public Quaternion Offset;
        public bool RenderMcc;
        public Vector3 MccPosition;
        public Quaternion MccRotation;
    }

    private struct PreviewAvatarBoneBinding {
        public Transform PreviewVanillaBone;
        public Transform AvatarBone;
        public Quaternion RotationOffset;
    }

    private struct PreviewCustomCosmeticBinding {
        public Transform CosmeticTransform;
        public Transform AvatarBone;
        public Vector3 PositionOffset;
        public Quaternion EffectiveRotationOffset;
    }

    private struct SkillTreeLockState {
        internal bool GateLocked, PrerequisiteLocked;
        internal int RanksNeeded, GateInvestment, GateRequirement;
    }

    private enum TreeKeyRule { None, Cone, Grid }
}
