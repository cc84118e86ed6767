/*
 * Finds the plug-in's loose asset files: a file is looked for in each given folder, then in the
 * folder of the plug-in's DLL and its Assets folder.
 */
using System.IO;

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
    }
}
