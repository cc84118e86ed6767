/*
 * Finds the plug-in's loose asset files: a file is looked for in each given folder, then in the
 * folder of the plug-in's DLL and its Assets folder; icons are PNG files among them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MelvoDex.Gui
{
    internal static class UpgradeIconLoader
    {
        internal static string PluginFolder => Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";

        internal static string FindAssetPath(string fileName, string[] folders)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            if (folders != null)
                foreach (string folder in folders)
                    if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, fileName))) return Path.Combine(folder, fileName);
            foreach (string folder in new[] { PluginFolder, Path.Combine(PluginFolder, "Assets") })
                if (File.Exists(Path.Combine(folder, fileName))) return Path.Combine(folder, fileName);
            return null;
        }

        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> BarrierSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>An upgrade or stat icon, Icons/&lt;key&gt;.png beside the DLL, loaded once; null when absent.</summary>
        internal static Texture2D LoadUpgradeIconTexture(string iconKey)
        {
            if (string.IsNullOrEmpty(iconKey)) return null;
            if (Textures.TryGetValue(iconKey, out Texture2D cached)) return cached;
            Texture2D texture = LoadPng(FindAssetPath(iconKey + ".png", new[] { Path.Combine(PluginFolder, "Icons") }));
            Textures[iconKey] = texture;
            return texture;
        }

        /// <summary>A part of the tier barrier's lock (glow, body, shackle), Icons/tier-barrier-&lt;part&gt;.png; null when absent.</summary>
        internal static Sprite LoadTierBarrierSprite(string part)
        {
            if (BarrierSprites.TryGetValue(part, out Sprite cached)) return cached;
            Texture2D texture = LoadUpgradeIconTexture("tier-barrier-" + part);
            Sprite sprite = texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            BarrierSprites[part] = sprite;
            return sprite;
        }

        private static Texture2D LoadPng(string path)
        {
            if (path == null) return null;
            var texture = new Texture2D(2, 2);
            if (texture.LoadImage(File.ReadAllBytes(path))) return texture;
            Plugin.Log?.LogWarning("[PlayerMenu] icon " + path + " is not an image.");
            return null;
        }
    }
}
