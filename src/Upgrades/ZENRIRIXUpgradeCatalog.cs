/*
 * The skill-tree settings in the config file: the layout of the optional mod's upgrades and, per
 * catalog row, its tree and its requirements, bound with the shipped values as defaults.
 * RegisterDefaults binds them once; Capture reads them into a settings snapshot, falling back to
 * the shipped value (with one warning) for a value that does not parse.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using MelvoDex.Gui;

namespace MelvoDex.Upgrades
{
    internal static class ZENRIRIXUpgradeCatalog
    {
        private const string LayoutSection = "Skill Trees";
        private static readonly TreeSettingValues Values = new TreeSettingValues(message => Plugin.Log?.LogWarning(message));
        private static ConfigEntry<LguUpgradeLayout> _layout;
        private static readonly Dictionary<string, (ConfigEntry<string> tree, ConfigEntry<string> requires)> Rows =
            new Dictionary<string, (ConfigEntry<string>, ConfigEntry<string>)>(System.StringComparer.OrdinalIgnoreCase);

        internal static string SectionOf(UpgradeCatalogTable.Entry entry) => "Upgrade: " + entry.DisplayName;

        internal static void RegisterDefaults()
        {
            ConfigFile config = Plugin.Instance?.Config;
            if (config == null || _layout != null) return;
            _layout = config.Bind(LayoutSection, "LGU Upgrade Layout", LguUpgradeLayout.ClassTrees,
                "Where the optional upgrades mod's upgrades go: ClassTrees, SingleTree or FlatCatalog. The host's value decides.");
            foreach (UpgradeCatalogTable.Entry entry in UpgradeCatalogTable.All)
                Rows[entry.Id] = (
                    config.Bind(SectionOf(entry), "Tree", UpgradeTreeRules.FormatTree(entry.DefaultTree),
                        "ENFORCER, GHOST, TECHNICIAN, FOREMAN or GENERAL. The host's value decides."),
                    config.Bind(SectionOf(entry), "Requires", UpgradeTreeRules.FormatRequires(entry.DefaultRequires),
                        "Upgrade ids, comma-separated, that must be owned before the first rank."));
        }

        /// <summary>This machine's own settings, as the config file holds them.</summary>
        internal static UpgradeTreeSettings Capture()
        {
            RegisterDefaults();
            var rows = new List<KeyValuePair<string, UpgradeRowSettings>>();
            foreach (UpgradeCatalogTable.Entry entry in UpgradeCatalogTable.All)
            {
                if (!Rows.TryGetValue(entry.Id, out var row)) continue;
                string section = SectionOf(entry);
                rows.Add(new KeyValuePair<string, UpgradeRowSettings>(entry.Id, new UpgradeRowSettings(
                    Values.ResolveTree(section, "Tree", row.tree.Value, entry.DefaultTree),
                    Values.ResolveRequires(section, "Requires", row.requires.Value, entry.DefaultRequires),
                    entry.DefaultCost, entry.TierPrices)));
            }
            return new UpgradeTreeSettings(_layout?.Value ?? LguUpgradeLayout.ClassTrees, rows);
        }
    }
}
