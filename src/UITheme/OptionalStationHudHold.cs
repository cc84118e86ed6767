/*
 * Hides the core's station HUD while the purchase menu is open by taking a hold under a fixed
 * holder name, and releases it when the menu closes. Observe receives the menu's open state: when
 * open, bound, and the core signal is both published and set to hide at stations, it holds;
 * otherwise any earlier hold is released. Bind resolves the core members once per session and
 * binds all or nothing, and a failed call clears the delegates so the HUD simply stays visible
 * until Shutdown.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MelvoDex.UITheme
{
    /// <summary>One reflective ZENRIRIXCore StationHudHold reference.</summary>
    internal static class OptionalStationHudHold
    {
        /// <summary>
        /// Identifies this mod's hold to the core, and is passed to every Hold, Release and
        /// ReleaseNow call.
        /// </summary>
        internal const string Holder = "MelvoDex.PurchaseMenu";
        private const string SignalTypeName = "ZENRIRIXCore.Modules.Hud.StationHudHideSignal, ZENRIRIXCore";
        private const string HoldTypeName = "ZENRIRIXCompany.Experience.UITheme.StationHudHold, ZENRIRIXCore";
        private static readonly Func<string, Type> DefaultTypeResolver = name => Type.GetType(name, false);

        /// <summary>
        /// _resolved means Bind has run; _held tracks whether this side believes a hold is active.
        /// </summary>
        private static bool _resolved;
        private static bool _held;
        private static Func<bool> _isPublished, _hideAtStations;
        private static Action<string> _hold, _release, _releaseNow;

        internal static bool IsHeld => _held;
        internal static Func<string, Type> TypeResolver = DefaultTypeResolver;

        /// <summary>
        /// Example: Observe(true) with the signal published and hide-at-stations on calls Hold and
        /// sets _held; a later Observe(false), or Observe(true) after hide-at-stations turns off,
        /// releases it.
        /// </summary>
        internal static void Observe(bool open)
        {
            if (open && Bind())
            {
                try
                {
                    // A throwing hold clears the delegates and returns, so later calls see Bind
                    // fail and only release.
                    if (_isPublished() && _hideAtStations()) { _hold(Holder); _held = true; return; }
                }
                catch (Exception ex) { Fail("Hold", ex); return; }
            }
            // Reached when closed, unbound or not hiding; the normal, non-immediate release is
            // used.
            if (_held) ReleaseHeld(false);
        }

        internal static void ReleaseNow()
        {
            if (_held) ReleaseHeld(true);
        }

        internal static void Shutdown()
        {
            // Released while the delegates are still bound, which is why this runs before they are
            // cleared.
            ReleaseNow();
            _isPublished = _hideAtStations = null;
            _hold = _release = _releaseNow = null;
            _held = false;
            _resolved = false;
        }

        /// <summary>
        /// A replacement menu that is open keeps the existing hold; otherwise it is dropped
        /// immediately.
        /// </summary>
        internal static void AfterRebuild(bool replacementOpen)
        {
            if (!replacementOpen) ReleaseNow();
        }

        internal static void ResetForTests()
        {
            Shutdown();
            TypeResolver = DefaultTypeResolver;
        }

        private static void ReleaseHeld(bool now)
        {
            // Cleared before calling the core so a throwing release is not attempted again.
            _held = false;
            try { (now ? _releaseNow : _release)(Holder); }
            catch (Exception ex) { Fail(now ? "ReleaseNow" : "Release", ex); }
        }

        private static bool Bind()
        {
            // Bind runs once; afterwards the answer depends on whether Hold is still bound, which
            // Fail can clear.
            if (_resolved) return _hold != null;
            _resolved = true;
            Func<string, Type> resolve = TypeResolver ?? DefaultTypeResolver;
            try
            {
                Type signal = resolve(SignalTypeName);
                Type hold = resolve(HoldTypeName);
                Func<bool> published = signal == null ? null : Getter(signal, "IsPublished");
                Func<bool> hideAtStations = signal == null ? null : Getter(signal, "HideAtStations");
                Action<string> holdMethod = hold == null ? null : Method(hold, "Hold");
                Action<string> releaseMethod = hold == null ? null : Method(hold, "Release");
                Action<string> releaseNowMethod = hold == null ? null : Method(hold, "ReleaseNow");
                // Names the first missing piece in this order; for example, with both types found
                // but IsPublished absent, the message names StationHudHideSignal.IsPublished.
                string missing = signal == null ? "StationHudHideSignal" :
                    hold == null ? "StationHudHold" :
                    published == null ? "StationHudHideSignal.IsPublished" :
                    hideAtStations == null ? "StationHudHideSignal.HideAtStations" :
                    holdMethod == null ? "StationHudHold.Hold(string)" :
                    releaseMethod == null ? "StationHudHold.Release(string)" :
                    releaseNowMethod == null ? "StationHudHold.ReleaseNow(string)" : null;
                // Delegates are stored only when every member resolved, so Observe never sees a
                // partial set.
                if (missing == null)
                {
                    _isPublished = published; _hideAtStations = hideAtStations;
                    _hold = holdMethod; _release = releaseMethod; _releaseNow = releaseNowMethod;
                    return true;
                }
                // Warns only when the core mod is present, so running without it stays silent.
                if (OptionalHudSurfaces.CoreIsPresent(resolve))
                    OptionalHudSurfaces.Warn?.Invoke(OptionalHudSurfaces.Tag + "ZENRIRIXCore has no " + missing + "; the player menu keeps the HUD for this session; update ZENRIRIXCore.");
                return false;
            }
            catch (Exception ex)
            {
                OptionalHudSurfaces.Warn?.Invoke(OptionalHudSurfaces.Tag + "StationHudHold could not be bound (" +
                    OptionalHudSurfaces.Describe(ex) + "); the player menu keeps the HUD for this session; check the ZENRIRIXCore version.");
                return false;
            }
        }

        private static Func<bool> Getter(Type type, string name)
        {
            // Requires a public static non-indexed bool property.
            MethodInfo getter = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static, null, typeof(bool), Type.EmptyTypes, null)?.GetGetMethod();
            return getter == null ? null : (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
        }
        private static Action<string> Method(Type type, string name)
        {
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            // A non-void method of the right name counts as missing instead of making
            // CreateDelegate throw.
            return method == null || method.ReturnType != typeof(void) ? null : (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), method);
        }
        private static void Fail(string operation, Exception ex)
        {
            // Clearing the delegates makes Bind return false from now on, so the HUD stays visible
            // for the session.
            _isPublished = _hideAtStations = null;
            _hold = _release = _releaseNow = null;
            _held = false;
            OptionalHudSurfaces.Warn?.Invoke("StationHudHold." + operation + " failed (" + OptionalHudSurfaces.Describe(ex) +
                "); the player menu keeps the HUD for this session.");
        }
    }
}
