/*
 * Holds one row's authored tree, requirement ids, unlock price and level prices as copies taken at
 * construction, with counts capped and prices clamped so they fit the snapshot encoding. It also
 * compares two such rows field by field.
 */
using System;
using System.Collections.Generic;
using MelvoDex.Gui;

namespace MelvoDex.Upgrades
{
    /// <summary>The authored fields of one generated upgrade row.</summary>
    internal sealed class UpgradeRowSettings
    {
        internal const int MaxRequires = 32;
        internal const int MaxLevelPrices = 64;
        internal const int MaxPrice = 999;

        internal UpgradeRowSettings(UpgradeTree tree, IReadOnlyList<string> requires,
            int unlockPrice, IReadOnlyList<int> levelPrices)
        {
            Tree = tree;
            // Entries past 32 requirements or 64 prices are dropped without notice, and a null
            // list becomes an empty array.
            int requireCount = Math.Min(MaxRequires, requires != null ? requires.Count : 0);
            var requiresCopy = new string[requireCount];
            for (int i = 0; i < requireCount; i++)
            {
                // A null id is stored as an empty string, so later comparisons never meet null.
                requiresCopy[i] = requires[i] ?? string.Empty;
            }
            Requires = requiresCopy;
            UnlockPrice = ClampPrice(unlockPrice);
            int priceCount = Math.Min(MaxLevelPrices, levelPrices != null ? levelPrices.Count : 0);
            var pricesCopy = new int[priceCount];
            for (int i = 0; i < priceCount; i++)
            {
                // Example: -5 becomes 0 and 1500 becomes 999, which keeps every price within the
                // ushort that Encode writes.
                pricesCopy[i] = ClampPrice(levelPrices[i]);
            }
            LevelPrices = pricesCopy;
        }

        internal UpgradeTree Tree { get; }

        /// <summary>Raw authored prerequisite content, copied from the caller's list.</summary>
        internal string[] Requires { get; }

        /// <summary>Unlock cost, clamped to 0..999.</summary>
        internal int UnlockPrice { get; }

        /// <summary>Level-ramp prices, copied from the caller's list and clamped to 0..999.</summary>
        internal int[] LevelPrices { get; }

        /// <summary>Structural equality over every field, order-sensitive.</summary>
        internal bool ContentEquals(UpgradeRowSettings other)
        {
            if (other == null)
            {
                return false;
            }
            if (Tree != other.Tree || UnlockPrice != other.UnlockPrice)
            {
                return false;
            }
            if (Requires.Length != other.Requires.Length || LevelPrices.Length != other.LevelPrices.Length)
            {
                return false;
            }
            for (int i = 0; i < Requires.Length; i++)
            {
                // Ids compare ordinally, so case and order both matter here, unlike the
                // case-insensitive row keys of UpgradeTreeSettings.
                if (!string.Equals(Requires[i], other.Requires[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            for (int i = 0; i < LevelPrices.Length; i++)
            {
                if (LevelPrices[i] != other.LevelPrices[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal static int ClampPrice(int price)
        {
            return Math.Max(0, Math.Min(MaxPrice, price));
        }
    }
}
