/*
 * Computes the rectangle an icon texture is drawn with so that it keeps its aspect ratio in a
 * slot, by giving both axes one shared scale and centring the result.
 */
using System;

namespace MelvoDex.Gui
{
    /// <summary>Fit icon textures into a slot without stretching.</summary>
    internal static class UpgradeIconFit
    {
        internal const double Margin = 2.0;

        internal static TagRect Fit(
            double left, double bottom, double width, double height,
            int textureWidth, int textureHeight,
            double slotWidth, double slotHeight)
        {
            // Margin comes off both sides of the slot, and Max(1.0, ...) keeps the divisor
            // positive for tiny slots. For example, 128x64 in a 36x36 slot at unit size gives
            // max(4, 2) = 4, so the sizes are 1.125 and 2.25.
            var scale = Math.Max(
                width * textureWidth / Math.Max(1.0, slotWidth - UpgradeIconFit.Margin * 2),
                height * textureHeight / Math.Max(1.0, slotHeight - UpgradeIconFit.Margin * 2));
            var fittedWidth = scale * slotWidth / textureWidth;
            var fittedHeight = scale * slotHeight / textureHeight;
            return new TagRect(
                Start(left + width / 2.0, fittedWidth),
                Start(bottom + height / 2.0, fittedHeight),
                fittedWidth,
                fittedHeight);
        }

        private static double Start(double centre, double size)
        {
            // Sizes up to 1 are clamped into 0..1, so centre 0.9 with size 0.4 starts at 0.6;
            // larger sizes are only centred.
            return size <= 1.0
                ? Math.Max(0.0, Math.Min(1.0 - size, centre - size / 2.0))
                : centre - size / 2.0;
        }
    }
}
