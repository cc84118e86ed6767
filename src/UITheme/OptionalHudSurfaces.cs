/*
 * Shared pieces of the optional core-mod bridges: the warning sink, the log tag, how a failure is
 * described, and whether the core mod is loaded at all.
 */
using System;
using System.Reflection;

namespace MelvoDex.UITheme
{
    internal static class OptionalHudSurfaces
    {
        internal const string Tag = "[UITheme] ";
        private const string CoreProbeTypeName = "ZENRIRIXCore.Modules.ModuleCapabilityRegistry, ZENRIRIXCore";

        /// <summary>Where bridge warnings go; the plug-in points it at its log when it loads.</summary>
        internal static Action<string> Warn;

        /// <summary>The failure's own type and message, with reflection's wrapper taken off.</summary>
        internal static string Describe(Exception ex)
        {
            while (ex is TargetInvocationException { InnerException: not null }) ex = ex.InnerException;
            return ex == null ? "unknown error" : ex.GetType().Name + ": " + ex.Message;
        }

        /// <summary>A HUD surface slot at a sort order, for a screen that the core mod's theme may dress.</summary>
        internal static OptionalHudSurfaceSlot CreateSlot(int order) => new OptionalHudSurfaceSlot(order);

        /// <summary>True when the core mod's assembly answers the lookup; a throwing lookup counts as absent.</summary>
        internal static bool CoreIsPresent(Func<string, Type> resolve)
        {
            try { return resolve?.Invoke(CoreProbeTypeName) != null; }
            catch (Exception) { return false; }
        }
    }

    internal sealed class OptionalHudSurfaceSlot
    {
        internal OptionalHudSurfaceSlot(int order) => Order = order;

        internal int Order { get; }
    }
}
