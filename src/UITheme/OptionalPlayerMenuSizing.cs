/*
 * Reads the shared side-menu width factor and applies panel width through a core type found by
 * reflection, falling back to NormalFactor and a no-op when that type or its members are missing.
 * Binding happens lazily on the first Factor or ApplyWidth call and is not retried until Reset,
 * and each instance logs at most one warning.
 */
using System;
using System.Reflection;

namespace MelvoDex.UITheme
{
    /// <summary>Calls ZENRIRIXCore's shared side-menu contract only; no menu lifecycle state here.</summary>
    internal sealed class OptionalPlayerMenuSizing
    {
        internal const string ContractName = "ZENRIRIXCompany.Experience.UITheme.PlayerMenuSizing, ZENRIRIXCore";
        /// <summary>
        /// Returned whenever no core factor is bound or reading it throws.
        /// </summary>
        internal const float NormalFactor = 0.7149f;

        /// <summary>
        /// The warn lambda reads OptionalHudSurfaces.Warn at each call, so a sink set after
        /// construction is still used.
        /// </summary>
        internal static readonly OptionalPlayerMenuSizing Instance =
            new OptionalPlayerMenuSizing(name => Type.GetType(name, false), message => OptionalHudSurfaces.Warn?.Invoke(message));

        private readonly OptionalTypeResolver _resolver;
        private readonly Action<string> _warn;
        private Func<float> _factor;
        private Action<UnityEngine.Transform> _applyWidth;
        private bool _bound;
        private bool _warned;

        internal OptionalPlayerMenuSizing(Func<string, Type> resolve, Action<string> warn)
        {
            _resolver = new OptionalTypeResolver(new[] { ContractName }, resolve);
            _warn = warn;
        }

        /// <summary>
        /// Never throws: an unbound core or a throwing getter both yield NormalFactor.
        /// </summary>
        internal float Factor
        {
            get
            {
                Bind();
                try { return _factor != null ? _factor() : NormalFactor; }
                catch (Exception ex) { Warn(ex); return NormalFactor; }
            }
        }

        /// <summary>
        /// Does nothing when ApplyPanelWidth was not bound, and swallows exceptions after warning
        /// once.
        /// </summary>
        internal void ApplyWidth(UnityEngine.Transform panel)
        {
            Bind();
            try { if (_applyWidth != null) _applyWidth(panel); }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Clears bindings and the warned flag so the next access binds again from scratch.
        /// </summary>
        internal void Reset()
        {
            _factor = null; _applyWidth = null; _bound = _warned = false; _resolver.Reset();
        }

        private void Bind()
        {
            if (_bound) return;
            // Set before resolving so a failed or partial bind is not repeated on every access.
            _bound = true;
            try
            {
                Type type = _resolver.Resolve();
                if (type == null) return;
                // A missing Factor property throws here and is caught, leaving both delegates
                // null; if Factor binds but ApplyPanelWidth is missing, the factor still works and
                // ApplyWidth stays a no-op.
                _factor = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), type.GetProperty("Factor").GetGetMethod());
                _applyWidth = (Action<UnityEngine.Transform>)Delegate.CreateDelegate(
                    typeof(Action<UnityEngine.Transform>), type.GetMethod("ApplyPanelWidth", BindingFlags.Public | BindingFlags.Static));
            }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Only the first exception per binding lifetime is reported.
        /// </summary>
        private void Warn(Exception ex)
        {
            if (_warned) return;
            _warned = true;
            _warn?.Invoke("[PlayerMenu] Core menu sizing could not be read: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
