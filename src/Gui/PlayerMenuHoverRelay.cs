/*
 * Unity pointer enter and exit events on this object are passed to the Enter and Exit callbacks;
 * an unset callback is skipped.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MelvoDex.Gui
{
    /// <summary>Forwards PointerEnter/Exit to the view hoverables.</summary>
    internal sealed class PlayerMenuHoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action Enter;
        internal Action Exit;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Reading into a local means the null check and the call use the same delegate.
            var enter = Enter;
            if (enter != null) enter();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            var exit = Exit;
            if (exit != null) exit();
        }
    }
}
