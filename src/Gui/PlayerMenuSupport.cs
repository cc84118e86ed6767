/*
 * Small helpers the purchase menu reads: the abilities' key tips and live status lines, the
 * hotbar size an inventory upgrade gives, copy tidying, the focus grid of card layouts, the
 * employee record, and the theme tint given to each prepared menu prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvoDex.Patches;
using MelvoDex.Upgrades;
using MelvoDex.UpgradeRuntime;

namespace MelvoDex.Gui
{
    /// <summary>How to use an ability this build runs, on its current key.</summary>
    internal static class AbilityControlTips
    {
        internal static string Instruction(string upgradeId)
        {
            IngameKeybinds keys = Plugin.Keybinds;
            switch (upgradeId)
            {
                case "ping": return "[" + UpgradeInput.DisplayLabel(keys?.ForemanPing, "G") + "] POINT WHERE YOU LOOK";
                case "inspire": return "[" + UpgradeInput.DisplayLabel(keys?.ForemanInspire, "H") + "] INSPIRE THE CREW";
                case "worklight_beacon": return "[" + UpgradeInput.DisplayLabel(keys?.WorklightBeaconThrow, "T") + "] THROW A WORKLIGHT BEACON";
                default: return null;
            }
        }
    }

    /// <summary>The live state of an ability this build runs, or null for other upgrades.</summary>
    internal static class AbilityInspectorStatus
    {
        internal static string Describe(string upgradeId)
        {
            switch (upgradeId)
            {
                case "ping":
                case "inspire":
                    if (ZENRIRIXUpgradeManager.GetLevel(upgradeId) < 1) return "NOT OWNED";
                    return ForemanGesturePack.IsRegistered ? "READY" : upgradeId == "ping" ? "READY (VANILLA POINT)" : "READY (NO GESTURE)";
                case "worklight_beacon":
                    return ZENRIRIXUpgradeManager.GetLevel(upgradeId) < 1 ? "NOT OWNED" : "READY";
                default: return null;
            }
        }
    }

    /// <summary>The game's hotbar holds four slots; each rank of the extra slot upgrade adds one.</summary>
    internal static class NativeInventoryModel
    {
        internal const int VanillaSlots = 4;

        internal static int GetUnlockedSlotCount(int extraSlotRanks) => VanillaSlots + Math.Max(0, extraSlotRanks);
    }

    internal static class UpgradeLevelCopy
    {
        /// <summary>Ends a sentence with a period unless it already ends in punctuation.</summary>
        internal static string EnsurePeriod(string text)
        {
            string trimmed = (text ?? string.Empty).TrimEnd();
            if (trimmed.Length == 0) return trimmed;
            char last = trimmed[trimmed.Length - 1];
            return last == '.' || last == '!' || last == '?' || last == ':' ? trimmed : trimmed + ".";
        }
    }

    internal static class MenuFocusGrid
    {
        /// <summary>
        /// Row and column of each laid-out cell: cells whose tops lie within the tolerance share a
        /// row, rows count down from the top, and columns count left to right within a row.
        /// </summary>
        internal static List<(int, int)> Cells(List<(float Left, float Top)> cells, float tolerance)
        {
            var tops = new List<float>();
            foreach (var cell in cells)
                if (!tops.Exists(top => Math.Abs(top - cell.Top) <= tolerance)) tops.Add(cell.Top);
            tops.Sort((a, b) => b.CompareTo(a));
            var result = new List<(int, int)>(cells.Count);
            foreach (var cell in cells)
            {
                int row = tops.FindIndex(top => Math.Abs(top - cell.Top) <= tolerance);
                int column = 0;
                foreach (var other in cells)
                    if (Math.Abs(other.Top - cell.Top) <= tolerance && other.Left < cell.Left) column++;
                result.Add((row, column));
            }
            return result;
        }
    }

    /// <summary>The local employee's record for the employee page.</summary>
    internal sealed class EmployeeStatistics
    {
        internal string Name;
        internal int Tokens;
        internal int RanksOwned;
        internal int UpgradesOwned;
        internal int SuitsOwned;
        internal int CosmeticsOwned;

        internal static EmployeeStatistics CurrentSnapshot
        {
            get
            {
                PlayerLevelData data = PlayerLevelStore.Get();
                var stats = new EmployeeStatistics
                {
                    Name = StartOfRound.Instance?.localPlayerController?.playerUsername ?? "EMPLOYEE",
                    Tokens = data.tokens,
                    SuitsOwned = data.suits.Count,
                    CosmeticsOwned = data.cosmetics.Count,
                };
                foreach (int level in data.levels.Values)
                {
                    if (level <= 0) continue;
                    stats.RanksOwned += level;
                    stats.UpgradesOwned++;
                }
                return stats;
            }
        }
    }

    /// <summary>Gives a prepared prefab the menu's colours: frames and borders take the accent, texts the body colour.</summary>
    internal static class PlayerMenuTint
    {
        internal static void Apply(Transform root, string address)
        {
            if (root == null) return;
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                string name = graphic.gameObject.name;
                if (graphic is TMP_Text) graphic.color = Palette.Body;
                else if (name.Contains("Border") || name.Contains("Frame") || name.Contains("Accent")) graphic.color = Palette.Accent;
            }
        }
    }

    public partial class PurchaseMenu
    {
        private static PerformanceCluster[] BuildPerformanceClusters(EmployeeStatistics stats)
        {
            string Count(int value) => value.ToString(CultureInfo.InvariantCulture);
            return new[]
            {
                new PerformanceCluster("EMPLOYEE RECORD", new[]
                {
                    new PerformanceStat("name", null, "EMPLOYEE", stats.Name.ToUpperInvariant(), null, plainText: true),
                    new PerformanceStat("tokens", null, CurrencyPlural, Count(stats.Tokens), "UNSPENT"),
                }),
                new PerformanceCluster("PROGRESSION", new[]
                {
                    new PerformanceStat("upgrades", null, "UPGRADES", Count(stats.UpgradesOwned), Count(stats.RanksOwned) + " RANKS"),
                    new PerformanceStat("suits", null, "SUITS", Count(stats.SuitsOwned), "BOUGHT"),
                    new PerformanceStat("cosmetics", null, "COSMETICS", Count(stats.CosmeticsOwned), "BOUGHT"),
                }),
            };
        }

        private static UpgradeCopy BuildFieldMechanicUpgradeCopy() =>
            new UpgradeCopy(ZENRIRIXUpgradeManager.GetUpgradeDisplayName("turret_hacker") + " works on the facility's turrets; each rank makes the work quicker.");

        private static UpgradeCopy BuildSixthSenseUpgradeCopy() =>
            new UpgradeCopy(ZENRIRIXUpgradeManager.GetUpgradeDisplayName("sixth_sense") + " warns of danger nearby; each rank widens its reach.");

        private static UpgradeCopy BuildFieldOperationsUpgradeCopy() =>
            new UpgradeCopy(ZENRIRIXUpgradeManager.GetUpgradeDisplayName("field_operations") + " issues the field tablet; each rank adds to what it shows.");
    }
}
