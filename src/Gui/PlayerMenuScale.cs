/*
 * Returns the preferred scale unless the panel, kept 20 units from every canvas edge, would not
 * fit. Example: a 1920x1080 canvas and a 1500x900 panel give fit = min(1.253, 1.156) = 1.156, so a
 * preferred 1 stays 1.
 */
using System;

namespace MelvoDex.Gui
{
    internal static class PlayerMenuScale
    {
        internal static float Fit(
            float canvasWidth, float canvasHeight, float panelWidth, float panelHeight,
            float menuScale, float sizeFactor, bool canvasOwnsSize)
        {
            // When the canvas already applies the size, only the menu scale
            // is used here.
            float preferred = menuScale * (canvasOwnsSize ? 1f : sizeFactor);
            // Without valid sizes the preferred scale is returned unclamped.
            if (canvasWidth <= 0f || canvasHeight <= 0f || panelWidth <= 0f || panelHeight <= 0f)
                return preferred;

            // Keep a 20px margin on each side, with a floor of 0.1.
            float fit = Math.Min((canvasWidth - 40f) / panelWidth,
                                 (canvasHeight - 40f) / panelHeight);
            return Math.Min(preferred, Math.Max(0.1f, fit));
        }
    }
}
