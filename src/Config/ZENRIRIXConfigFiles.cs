/*
 * The plug-in's config files beside the main one: Progression holds the progression settings
 * (token coins and the like) in "<guid>.progression.cfg" under the config folder, created on first
 * use. BindMigrated binds a setting in the file it now lives in.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace MelvoDex.Config
{
    internal static class ZENRIRIXConfigFiles
    {
        private static ConfigFile _progression;

        internal static ConfigFile Progression =>
            _progression ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".progression.cfg"), true);

        internal static ConfigEntry<T> BindMigrated<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) =>
            file.Bind(section, key, defaultValue, description);
    }
}
