/*
 * The local player's progression kept per save: the suits bought in the purchase menu and the suit
 * last worn. Get loads the data of the current save key (SaveKey) from its own file under the
 * config folder and keeps it until the key changes; Save writes it back atomically. Without a save
 * key Get hands out empty data that Save does not write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace MelvoDex
{
    internal sealed class PlayerLevelData
    {
        public List<string> suits = new List<string>();
        public string equippedSuitName;
    }

    internal static class PlayerLevelStore
    {
        private const string SuitPrefix = "suit=";
        private const string EquippedPrefix = "equipped=";
        private static string _loadedKey;
        private static PlayerLevelData _data = new PlayerLevelData();

        internal static string FolderPath => Path.Combine(Paths.ConfigPath, Plugin.Name, "progression");

        internal static PlayerLevelData Get()
        {
            SaveKey.TryGetCurrent(out string key);
            if (string.Equals(key, _loadedKey, StringComparison.OrdinalIgnoreCase)) return _data;
            _loadedKey = key;
            _data = key == null ? new PlayerLevelData() : Load(PathFor(key));
            return _data;
        }

        internal static void Save()
        {
            if (_loadedKey == null) return;
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(_data.equippedSuitName)) lines.Add(EquippedPrefix + _data.equippedSuitName);
            foreach (string suit in _data.suits) lines.Add(SuitPrefix + suit);
            try { SaveDataFile.WriteAllLinesAtomic(PathFor(_loadedKey), lines); }
            catch (Exception ex) { Plugin.Log?.LogWarning("[PlayerLevelStore] save failed: " + ex.Message); }
        }

        /// <summary>Forgets a save's progression, as when its crew was fired.</summary>
        internal static void Delete(string key)
        {
            try { File.Delete(PathFor(key)); }
            catch (Exception ex) { Plugin.Log?.LogWarning("[PlayerLevelStore] delete failed: " + ex.Message); }
            if (string.Equals(key, _loadedKey, StringComparison.OrdinalIgnoreCase)) _data = new PlayerLevelData();
        }

        private static string PathFor(string key) => Path.Combine(FolderPath, key.Replace('#', '_') + ".txt");

        private static PlayerLevelData Load(string path)
        {
            var data = new PlayerLevelData();
            if (!File.Exists(path)) return data;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith(SuitPrefix, StringComparison.Ordinal)) data.suits.Add(line.Substring(SuitPrefix.Length));
                else if (line.StartsWith(EquippedPrefix, StringComparison.Ordinal)) data.equippedSuitName = line.Substring(EquippedPrefix.Length);
            }
            return data;
        }
    }
}
