/*
 * Gives other modules this plugin's reserved key names as a copied array, with a version constant
 * they can check.
 */
using System;

namespace MelvoDex
{
    /// <summary>
    /// Public contract exposed by MelvoDex for other ZENRIRIX modules. It exposes reserved key names only.
    /// `ProtocolVersion` lets an integrator detect the contract version.
    /// </summary>
    public static class KeybindReservationApi
    {
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Key names currently claimed by this plugin's keybinds.
        /// Returns a fresh snapshot each call _ no live-mutable array crosses the boundary.
        /// </summary>
        public static string[] GetReservedKeyNames()
        {
            // A null Plugin.ReservedKeyNames yields an empty array rather than null.
            string[] source = Plugin.ReservedKeyNames ?? new string[0];
            string[] copy = new string[source.Length];
            Array.Copy(source, copy, source.Length);
            return copy;
        }
    }
}
