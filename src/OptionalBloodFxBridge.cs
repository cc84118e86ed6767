/*
 * Binds, through reflection, a static bool(int) gib query from an optional gore plugin, so a
 * revive can ask whether a player slot's body was destroyed without a compile-time reference to
 * that plugin. IsAvailable and IsBodyGibbed both run Resolve on first use, and a latched flag
 * keeps the lookup from running again, so a plugin that is missing, unstarted or mismatched is not
 * retried. The bound delegate sits in shared static state, and a call that throws clears it, so
 * later queries answer false. With nothing bound, the check reports no gib and leaves the revive
 * decision to the caller's other inputs.
 */
using System;
using System.Reflection;
namespace MelvoDex
{
    internal static class OptionalBloodFxBridge
    {
        // Resolved reflectively because the plugin has no reference to BloodFX.
        internal const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";
        private const string IsBodyGibbedMethodName = "IsBodyGibbed";

        /// <summary>
        /// Latches after the first Resolve attempt whatever its outcome, so the plugin lookup and
        /// its log line are not repeated.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Null means unavailable: not installed, not bound, or disabled after a call threw.
        /// </summary>
        private static Func<int, bool> _isBodyGibbed;

        internal static bool IsAvailable
        {
            get
            {
                if (!_resolved)
                {
                    Resolve();
                }

                return _isBodyGibbed != null;
            }
        }

        internal static bool IsBodyGibbed(int playerSlot)
        {
            if (!_resolved)
            {
                Resolve();
            }

            // Read into a local so the call uses the delegate checked here, even if a failure
            // nulls the field meanwhile.
            Func<int, bool> gibbedBody = _isBodyGibbed;
            if (gibbedBody == null)
            {
                // Unbound means no gib, so callers treat the body as intact.
                return false;
            }

            try
            {
                return gibbedBody(playerSlot);
            }
            catch (Exception exception)
            {
                // Clearing the delegate after one throw makes later calls return false at once
                // instead of throwing and logging again.
                _isBodyGibbed = null;
                Plugin.Log?.LogWarning(
                    "[OptionalBloodFxBridge] " + GibApiTypeName + "." + IsBodyGibbedMethodName
                    + " failed (" + exception.GetBaseException().Message + "); the gib check is off for this session and"
                    + " Inspire revives on the roll alone.");
                return false;
            }
        }

        /// <summary>
        /// Looks for a public static overload taking exactly one int. It returns null when the
        /// assembly is null, the type or method is absent, or the return type isn't bool. Because
        /// it takes any assembly, it can be called directly without going through Resolve.
        /// </summary>
        internal static Func<int, bool> BindIsBodyGibbed(Assembly bloodFxAssembly)
        {
            Type gibApiType = bloodFxAssembly?.GetType(GibApiTypeName, throwOnError: false);
            MethodInfo gibbedMethod = gibApiType?.GetMethod(
                IsBodyGibbedMethodName,
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(int) },
                null);

            if (gibbedMethod == null || gibbedMethod.ReturnType != typeof(bool))
            {
                return null;
            }

            // The exact parameter match and the bool return check above ensure the method fits
            // Func<int, bool> before the delegate is created.
            return (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), gibbedMethod);
        }

        /// <summary>
        /// Finds the gore plugin in the BepInEx chainloader's table of loaded plugins, binds from
        /// the assembly that defines its plugin instance, and logs which outcome occurred.
        /// </summary>
        private static void Resolve()
        {
            // Set before any work, so an exception or early return still counts as resolved.
            _resolved = true;
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                        "com.zenririx.bloodfx", out BepInEx.PluginInfo pluginInfo))
                {
                    // Not installed: returns quietly with no delegate and no log.
                    return;
                }

                // Unity's null check also reads true for a destroyed plugin object.
                if ((UnityEngine.Object)pluginInfo.Instance == (UnityEngine.Object)null)
                {
                    // The plain object cast separates an instance that never existed (a real null)
                    // from a Unity object that was destroyed but still has a managed reference.
                    if ((object)pluginInfo.Instance == null)
                    {
                        Plugin.Log?.LogWarning(
                            "[MelvoDex.BloodFx] BloodFX is installed but has no plugin instance (it did not start);"
                            + " the gib check is skipped and Inspire revives on the roll alone; check the BepInEx log for a BloodFX error.");
                    }
                    else
                    {
                        Plugin.Log?.LogDebug(
                            "[MelvoDex.BloodFx] BloodFX's plugin object reads as destroyed (BepInEx"
                            + " HideManagerGameObject = false); the gib check is skipped.");
                    }

                    return;
                }

                // Taking the assembly from the running instance's type means the API type is
                // searched in whatever assembly the plugin actually loaded from.
                _isBodyGibbed = BindIsBodyGibbed(pluginInfo.Instance.GetType().Assembly);
            }
            catch (Exception exception)
            {
                _isBodyGibbed = null;
                Plugin.Log?.LogWarning(
                    "[OptionalBloodFxBridge] binding " + GibApiTypeName + "." + IsBodyGibbedMethodName
                    + " failed (" + exception.GetBaseException().Message + "); the gib check is skipped and Inspire revives on the roll alone.");
                return;
            }

            // Reached only when the lookup didn't throw, so null here means the type or a matching
            // method wasn't found.
            if (_isBodyGibbed == null)
            {
                Plugin.Log?.LogWarning(
                    "[OptionalBloodFxBridge] BloodFX is installed but '" + GibApiTypeName + "." + IsBodyGibbedMethodName
                    + "(int)' was not found; the gib check is skipped and Inspire revives on the roll alone.");
            }
            else
            {
                Plugin.Log?.LogInfo("[OptionalBloodFxBridge] BloodFX gib check bound (" + GibApiTypeName + "." + IsBodyGibbedMethodName + ").");
            }
        }
    }
}
