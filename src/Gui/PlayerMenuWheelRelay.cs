/*
 * Turns a Unity scroll event into a tick count through MenuScrollRect.WheelTicks and passes it to
 * Scrolled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MelvoDex.Gui
{
    /// <summary>Converts a forwarded wheel gesture into row movement once, and only when unclaimed.</summary>
    internal sealed class PlayerMenuWheelRelay : MonoBehaviour, IScrollHandler
    {
        internal Action<float> Scrolled;

        public void OnScroll(PointerEventData eventData)
        {
            if (eventData == null || eventData.used || Scrolled == null) return;
            float ticks = MenuScrollRect.WheelTicks(eventData.scrollDelta.y);
            // The event is marked used whenever a listener exists, even if the ticks come out
            // zero, so later handlers skip it.
            eventData.Use();
            if (ticks != 0f) Scrolled(ticks);
        }
    }
}
