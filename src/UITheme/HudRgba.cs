/*
 * Value-type colour that compares by component with float.Equals and converts to and from Unity's
 * Color.
 */
using UnityEngine;

namespace MelvoDex.UITheme
{
    /// <summary>Value-equal RGBA colour.</summary>
    internal readonly struct HudRgba : System.IEquatable<HudRgba>
    {
        internal readonly float R;
        internal readonly float G;
        internal readonly float B;
        internal readonly float A;

        internal HudRgba(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }

        internal HudRgba WithAlpha(float a) { return new HudRgba(R, G, B, a); }

        public bool Equals(HudRgba other)
        {
            // float.Equals treats NaN as equal to NaN and 0f as equal to -0f, unlike ==.
            return R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
        }
        public override bool Equals(object obj) { return obj is HudRgba other && Equals(other); }
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + HashOf(R);
                hash = hash * 31 + HashOf(G);
                hash = hash * 31 + HashOf(B);
                return hash * 31 + HashOf(A);
            }
        }
        public static bool operator ==(HudRgba left, HudRgba right) { return left.Equals(right); }
        public static bool operator !=(HudRgba left, HudRgba right) { return !left.Equals(right); }

        private static int HashOf(float value)
        {
            // 0f and -0f, and NaNs of any bit pattern, are equal under Equals, so each group is
            // forced to one hash to keep equal colours hashing alike.
            return (value == 0f || float.IsNaN(value)) ? 0 : value.GetHashCode();
        }
    }

    internal static class HudRgbaColorExtensions
    {
        internal static Color ToColor(this HudRgba c) { return new Color(c.R, c.G, c.B, c.A); }
        internal static HudRgba ToRgba(this Color c) { return new HudRgba(c.r, c.g, c.b, c.a); }
    }
}
