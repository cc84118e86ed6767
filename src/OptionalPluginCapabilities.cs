/*
 * Which optional companion plug-ins are loaded, as BepInEx lists them. ZENRIRIXUi brings its own
 * HUD prompts, so the player menu's control-tip prompt stays out of its way.
 */
using BepInEx.Bootstrap;

namespace MelvoDex
{
    internal static class OptionalPluginCapabilities
    {
        internal const string ZENRIRIXUiGuid = "com.zenririx.ui";

        internal static bool ZENRIRIXUi => Chainloader.PluginInfos.ContainsKey(ZENRIRIXUiGuid);
    }
}
