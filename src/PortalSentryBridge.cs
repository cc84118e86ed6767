/*
 * Reports whether a spawned turret is a sentry by finding a static registry method by name at
 * runtime and calling it with the turret's network object id. The lookup runs once, on the first
 * query, and is cached as a delegate. If the type or a public static bool method taking ulong is
 * missing, or binding throws, the delegate stays null and every turret reads as not a sentry.
 */
using System;
using System.Reflection;
using Unity.Netcode;

namespace MelvoDex
{
    /// <summary>
    /// Reflection-only contract with PortalGun's optional portal sentries.
    /// It is deliberately tiny and has no PortalGun type or DLL reference.
    /// </summary>
    internal static class PortalSentryBridge
    {
        private const string RegistryTypeName = "MelvoDex.Weapons.PortalSentryRegistry";
        private const string IsSentryMethodName = "IsSentry";
        /// <summary>
        /// Set before the lookup runs, so a failed lookup is never retried this session.
        /// </summary>
        private static bool _resolved;
        private static Func<ulong, bool> _isSentry;

        internal static bool IsSentry(Turret turret)
        {
            // Unspawned turrets return false without triggering the lookup.
            if (turret == null || !turret.IsSpawned)
                return false;
            if (!_resolved)
                Resolve();
            // Copied to a local so the null check and the call use the same delegate.
            var check = _isSentry;
            return check != null && check(turret.NetworkObjectId);
        }

        private static void Resolve()
        {
            _resolved = true;
            try
            {
                var type = FindType(RegistryTypeName);
                if (type == null)
                {
                    Plugin.Log?.LogInfo("[PortalSentryBridge] PortalGun is not loaded; no turret is treated as a sentry.");
                    return;
                }

                var method = type.GetMethod(
                    IsSentryMethodName,
                    BindingFlags.Public | BindingFlags.Static,
                    binder: null,
                    new[] { typeof(ulong) },
                    modifiers: null);
                // GetMethod already matched the ulong parameter, so only the return type is left
                // to check before CreateDelegate.
                if (method == null || method.ReturnType != typeof(bool))
                {
                    Plugin.Log?.LogWarning($"[PortalSentryBridge] '{RegistryTypeName}.{IsSentryMethodName}(ulong)' was not found. Sentry exclusion is disabled for this session.");
                    return;
                }

                _isSentry = (Func<ulong, bool>)Delegate.CreateDelegate(typeof(Func<ulong, bool>), method);
            }
            catch (Exception ex)
            {
                // A throw leaves sentry exclusion off.
                _isSentry = null;
                Plugin.Log?.LogWarning("[PortalSentryBridge] binding failed safely: " + ex.Message);
            }
        }

        private static Type FindType(string fullName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    // The first assembly in load order that has the type wins; a miss returns null
                    // instead of throwing.
                    var type = assemblies[i].GetType(fullName, throwOnError: false);
                    if (type != null)
                        return type;
                }
                catch
                {
                    // Ignore dynamic or stripped assemblies that reject reflection lookups.
                }
            }

            return null;
        }
    }
}
