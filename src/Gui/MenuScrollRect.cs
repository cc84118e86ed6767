/*
 * The menu's scroll area. A wheel gesture is counted in notches (WheelTicks). A restored position
 * is applied at once and again for a few frames while the rebuilt content settles, until the
 * player scrolls, drags the scrollbar or the restore is cancelled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelvoDex.Gui
{
    internal sealed class MenuScrollRect : ScrollRect
    {
        /// <summary>Wheel deltas at or above this are per-notch units of 120; smaller ones are notches already.</summary>
        private const float WheelUnitThreshold = 60f;
        private const float WheelUnit = 120f;
        private const int RestoreFrames = 3;

        private float _restoreTo;
        private int _restoreFramesLeft;
        private bool _applying;
        private bool _observing;

        internal static float WheelTicks(float scrollDeltaY) =>
            Math.Abs(scrollDeltaY) >= WheelUnitThreshold ? scrollDeltaY / WheelUnit : scrollDeltaY;

        internal void RestorePosition(float verticalNormalized)
        {
            _restoreTo = Mathf.Clamp01(verticalNormalized);
            _restoreFramesLeft = RestoreFrames;
            Apply();
        }

        internal void CancelPendingRestore() => _restoreFramesLeft = 0;

        /// <summary>Dragging the scrollbar counts as the player scrolling.</summary>
        internal void ObserveScrollbar()
        {
            if (_observing || verticalScrollbar == null) return;
            _observing = true;
            verticalScrollbar.onValueChanged.AddListener(_ => { if (!_applying) CancelPendingRestore(); });
        }

        public override void OnScroll(PointerEventData data)
        {
            CancelPendingRestore();
            base.OnScroll(data);
        }

        private void LateUpdate()
        {
            if (_restoreFramesLeft <= 0) return;
            _restoreFramesLeft--;
            Apply();
        }

        private void Apply()
        {
            _applying = true;
            try
            {
                StopMovement();
                verticalNormalizedPosition = _restoreTo;
                if (verticalScrollbar != null) verticalScrollbar.value = _restoreTo;
            }
            finally { _applying = false; }
        }
    }
}
