/*
 * The local player's progression kept per save: the suits bought in the purchase menu, the suit
 * last worn, the progression tokens, the grants already paid, the upgrade ranks owned and the unique ranks of older versions. Get loads the data of the current save key (SaveKey) from its own file under the
 * config folder and keeps it until the key changes; Save writes it back atomically. Without a save
 * key Get hands out empty data that Save does not write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace MelvoDex
{
    internal sealed class PlayerLevelData
    {
        public List<string> suits = new List<string>();
        public string equippedSuitName;
        public int tokens;
        public List<string> grants = new List<string>();
        public List<string> cosmetics = new List<string>();
        /// <summary>
        /// Rank names ignore case, so "Ping" and "ping" are one entry; if a file holds both, the
        /// later line wins.
        /// </summary>
        public Dictionary<string, int> levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> uniqueLevels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class PlayerLevelStore
    {
        private const string SuitPrefix = "suit=";
        private const string EquippedPrefix = "equipped=";
        private const string TokensPrefix = "tokens=";
        private const string GrantPrefix = "grant=";
        private const string LevelPrefix = "level=";
        private const string CosmeticPrefix = "cosmetic=";
        private const string UniquePrefix = "unique=";
        /// <summary>
        /// The key whose file _data came from. It is null while no save key applies, and then Save
        /// writes nothing.
        /// </summary>
        private static string _loadedKey;
        private static PlayerLevelData _data = new PlayerLevelData();

        internal static string FolderPath => Path.Combine(Paths.ConfigPath, Plugin.Name, "progression");

        internal static PlayerLevelData Get()
        {
            SaveKey.TryGetCurrent(out string key);
            // The same key, ignoring case, reuses the cached data. Two null keys also count as
            // equal, so repeated keyless calls return the same empty data.
            if (string.Equals(key, _loadedKey, StringComparison.OrdinalIgnoreCase)) return _data;
            _loadedKey = key;
            // A change of key discards the cached data without saving it, so edits survive only if
            // Save ran before the key changed.
            _data = key == null ? new PlayerLevelData() : Load(PathFor(key));
            return _data;
        }

        internal static void Save()
        {
            if (_loadedKey == null) return;
            var lines = new List<string>();
            // Lines are written in a fixed order. The token line is always written, even when it
            // is 0, while an empty suit name is left out.
            if (!string.IsNullOrEmpty(_data.equippedSuitName)) lines.Add(EquippedPrefix + _data.equippedSuitName);
            foreach (string suit in _data.suits) lines.Add(SuitPrefix + suit);
            lines.Add(TokensPrefix + _data.tokens.ToString(CultureInfo.InvariantCulture));
            foreach (string grant in _data.grants) lines.Add(GrantPrefix + grant);
            foreach (string cosmetic in _data.cosmetics) lines.Add(CosmeticPrefix + cosmetic);
            foreach (KeyValuePair<string, int> level in _data.levels)
                lines.Add(LevelPrefix + level.Key + "=" + level.Value.ToString(CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, int> unique in _data.uniqueLevels)
                lines.Add(UniquePrefix + unique.Key + "=" + unique.Value.ToString(CultureInfo.InvariantCulture));
            // The whole file is written in one atomic call. A failure is only logged, and the data
            // stays in memory.
            try { SaveDataFile.WriteAllLinesAtomic(PathFor(_loadedKey), lines); }
            catch (Exception ex) { Plugin.Log?.LogWarning("[PlayerLevelStore] save failed: " + ex.Message); }
        }

        /// <summary>Forgets a save's progression, as when its crew was fired.</summary>
        internal static void Delete(string key)
        {
            // File.Delete does not throw for a missing file, so a save with no progression file
            // deletes without a warning.
            try { File.Delete(PathFor(key)); }
            catch (Exception ex) { Plugin.Log?.LogWarning("[PlayerLevelStore] delete failed: " + ex.Message); }
            // When the deleted key is the loaded one, the cache becomes empty data but _loadedKey
            // stays. A later Save then writes that empty data back to the file.
            if (string.Equals(key, _loadedKey, StringComparison.OrdinalIgnoreCase)) _data = new PlayerLevelData();
        }

        /// <summary>
        /// A '#' in the key becomes '_', so two keys that differ only there share one file.
        /// </summary>
        private static string PathFor(string key) => Path.Combine(FolderPath, key.Replace('#', '_') + ".txt");

        private static PlayerLevelData Load(string path)
        {
            var data = new PlayerLevelData();
            if (!File.Exists(path)) return data;
            foreach (string line in File.ReadAllLines(path))
            {
                // Each line is matched against the prefixes in this order, and unrecognised lines
                // are ignored. A tokens value that does not parse sets tokens to 0.
                if (line.StartsWith(SuitPrefix, StringComparison.Ordinal)) data.suits.Add(line.Substring(SuitPrefix.Length));
                else if (line.StartsWith(EquippedPrefix, StringComparison.Ordinal)) data.equippedSuitName = line.Substring(EquippedPrefix.Length);
                else if (line.StartsWith(TokensPrefix, StringComparison.Ordinal)) int.TryParse(line.Substring(TokensPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out data.tokens);
                else if (line.StartsWith(GrantPrefix, StringComparison.Ordinal)) data.grants.Add(line.Substring(GrantPrefix.Length));
                else if (line.StartsWith(CosmeticPrefix, StringComparison.Ordinal)) data.cosmetics.Add(line.Substring(CosmeticPrefix.Length));
                else if (line.StartsWith(LevelPrefix, StringComparison.Ordinal)) ReadRank(line.Substring(LevelPrefix.Length), data.levels);
                else if (line.StartsWith(UniquePrefix, StringComparison.Ordinal)) ReadRank(line.Substring(UniquePrefix.Length), data.uniqueLevels);
            }
            return data;
        }

        private static void ReadRank(string entry, Dictionary<string, int> ranks)
        {
            string[] parts = entry.Split('=');
            // Only name=number is accepted. For example, "ping=2" sets ranks["ping"] = 2, while
            // "ping=2=3" or "ping=x" is skipped. A repeated name keeps its last value.
            if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)) ranks[parts[0]] = level;
        }
    }
}
