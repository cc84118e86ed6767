/*
 * Adds a player name tag dropdown row to the core mod's HUD settings host, reached only through
 * reflection so the mod still runs when that assembly is absent. Install stores the read, commit
 * and preview callbacks and calls TryRegister, which binds the contract through
 * EnsureContractBound, fetches the host by capability id, builds the dropdown row and passes it to
 * the host's Register method. When the registry exposes a CapabilityRegistered event, a host that
 * appears later triggers TryRegister again. A binding or registration exception disables the
 * bridge and logs one warning; Shutdown clears all static state so a later Install can start over.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelvoDex.UITheme
{
    /// <summary>
    /// One optional bridge into ZENRIRIXCore's HUD settings capability. Type names, member handles,
    /// availability, and committed state live here.
    /// </summary>
    internal static class OptionalHudSettingsBridge
    {
        /// <summary>
        /// Key passed to the registry's Get method, and the id that OnCapabilityRegistered matches
        /// against incoming notifications.
        /// </summary>
        internal const string CapabilityId = "zenririx.ui.hud-settings";
        internal const string Section = "Elements";
        internal const string RowId = "zenririx.upgrades.player-name-tags";

        private const string RegistryTypeName = "ZENRIRIXCore.Modules.ModuleCapabilityRegistry, ZENRIRIXCore";
        private const string HostTypeName = "ZENRIRIXCompany.Experience.UITheme.IHudSettingsHost, ZENRIRIXCore";
        private const string ControlTypeName = "ZENRIRIXCompany.Experience.UITheme.HudSettingsControl, ZENRIRIXCore";
        private const string DropdownTypeName = "ZENRIRIXCompany.Experience.UITheme.HudSettingsDropdown, ZENRIRIXCore";

        internal const string RowLabel = "Player name tags";

        internal const string RowDescription =
            "Orbit Rank + Hover shows crewmate rank tags in orbit and look-at names on moons; Vanilla Hover Only shows only look-at names; Off hides all player name tags.";

        /// <summary>
        /// Used whenever Install gets null options; Shutdown also restores it, so _options is never
        /// null.
        /// </summary>
        private static readonly string[] DefaultOptions =
        {
            "Orbit Rank + Hover",
            "Vanilla Hover Only",
            "Off",
        };

        private static readonly Func<string, Type> DefaultTypeResolver = typeName => Type.GetType(typeName, false);

        /// <summary>
        /// Resolvers are created from the assembly-qualified names; RebuildResolvers replaces these
        /// instances on each binding attempt.
        /// </summary>
        private static OptionalTypeResolver _registryResolver = CreateResolver(RegistryTypeName);
        private static OptionalTypeResolver _hostResolver = CreateResolver(HostTypeName);
        private static OptionalTypeResolver _controlResolver = CreateResolver(ControlTypeName);
        private static OptionalTypeResolver _dropdownResolver = CreateResolver(DropdownTypeName);
        private static IReadOnlyList<string> _options = DefaultOptions;
        /// <summary>
        /// Settable so tests can replace type lookup; CreateResolver reads it at lookup time and
        /// falls back to Type.GetType when it is null.
        /// </summary>
        internal static Func<string, Type> TypeResolver = DefaultTypeResolver;

        /// <summary>
        /// _installed means callbacks exist, _contractBound means a registry type was found and
        /// binding was tried, and _disabled stops all further attempts until Shutdown.
        /// </summary>
        private static bool _installed;
        private static bool _contractBound;
        private static bool _disabled;

        private static EventInfo _capabilityRegisteredEvent;
        private static Delegate _capabilityRegisteredHandler;
        private static MethodInfo _getCapabilityMethod;
        private static MethodInfo _hostRegisterMethod;
        private static ConstructorInfo _dropdownConstructor;

        /// <summary>
        /// The host object that last accepted the row; TryRegister compares against it by reference
        /// so the same host is not given a second row.
        /// </summary>
        private static object _registeredHost;
        private static int _defaultIndex;
        private static Func<int> _read;
        private static Action<int> _commit;
        private static Action<int> _preview;

        /// <summary>
        /// Limits the bridge to a single warning between Shutdown calls, whichever failure comes
        /// first.
        /// </summary>
        private static bool _warnedFailure;
        internal static Action<string> Warn;

        /// <summary>
        /// True only after a host accepted the row, not merely after Install.
        /// </summary>
        internal static bool IsRegistered
        {
            get { return _registeredHost != null; }
        }

        /// <summary>
        /// read and commit are required and throw on null; preview may be null and is handed to the
        /// dropdown constructor as is. defaultIndex is not checked against the options count here.
        /// </summary>
        internal static void Install(
            Func<int> read,
            Action<int> commit,
            Action<int> preview,
            IReadOnlyList<string> options = null,
            int defaultIndex = 0)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _commit = commit ?? throw new ArgumentNullException(nameof(commit));
            _preview = preview;
            _options = options ?? DefaultOptions;
            _defaultIndex = defaultIndex;
            _installed = true;
            // Registration is tried at once; if the core host is not up yet this returns false and
            // the CapabilityRegistered subscription, when bound, retries later.
            TryRegister();
        }

        /// <summary>
        /// Returns true when the row is registered with the current host, false when anything is
        /// missing, rejected or failed.
        /// </summary>
        internal static bool TryRegister()
        {
            // Without Install, or after a failure set _disabled, nothing is attempted.
            if (_disabled || !_installed || _read == null || _commit == null) return false;
            try
            {
                if (!EnsureContractBound()) return false;
                // Static generic Get closed over the host type, invoked with the capability id;
                // null means no host has registered that capability yet.
                object host = _getCapabilityMethod.Invoke(null, new object[] { CapabilityId });
                if (host == null) return false;
                // The same host object as before means the row is already there, so this is
                // reported as success without building a new row.
                if (object.ReferenceEquals(host, _registeredHost)) return true;

                // Argument order must match the eight-parameter constructor signature looked up in
                // EnsureContractBound.
                object row = _dropdownConstructor.Invoke(new object[]
                {
                    RowId,
                    RowLabel,
                    RowDescription,
                    _options,
                    _defaultIndex,
                    _read,
                    _commit,
                    _preview,
                });

                // Rows go into the "Elements" section.
                object result = _hostRegisterMethod.Invoke(host, new object[] { Section, row });
                // Only an explicit false rejects the row; a void or non-bool return counts as
                // accepted. On rejection the host is not stored, so a later call tries again.
                if (result is bool accepted && !accepted)
                {
                    return false;
                }

                // Stored only after acceptance, which is what IsRegistered reports.
                _registeredHost = host;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception here, including one thrown inside the constructor or Register,
                // disables the bridge until Shutdown; the option stays in the config file.
                _disabled = true;
                WarnOnce("Registering 'zenririx.upgrades.player-name-tags' with Y4NGZUI HUD settings failed (" +
                         OptionalHudSurfaces.Describe(ex) +
                         "); the player name tags option remains configurable in MelvoDex.cfg.");
                return false;
            }
        }

        /// <summary>
        /// Tears down the link and returns every static field to its initial value, except
        /// TypeResolver and Warn.
        /// </summary>
        internal static void Shutdown()
        {
            // Unsubscribing first stops a later core notification from reaching a bridge whose
            // callbacks are gone; a failure to remove is ignored so cleanup still finishes.
            if (_capabilityRegisteredEvent != null && _capabilityRegisteredHandler != null)
            {
                try { _capabilityRegisteredEvent.RemoveEventHandler(null, _capabilityRegisteredHandler); }
                catch { }
            }

            _capabilityRegisteredEvent = null;
            _capabilityRegisteredHandler = null;
            _getCapabilityMethod = null;
            _hostRegisterMethod = null;
            _dropdownConstructor = null;
            _registeredHost = null;
            _contractBound = false;
            // Clearing _disabled and _warnedFailure lets a later Install retry binding and report
            // a new failure.
            _disabled = false;
            _installed = false;
            _read = null;
            _commit = null;
            _preview = null;
            _options = DefaultOptions;
            _defaultIndex = 0;
            _warnedFailure = false;
            _registryResolver.Reset();
            _hostResolver.Reset();
            _controlResolver.Reset();
            _dropdownResolver.Reset();
        }

        /// <summary>
        /// Shutdown plus restoring the default type lookup and dropping the warning sink, so each
        /// test starts from the same state.
        /// </summary>
        internal static void ResetForTests()
        {
            Shutdown();
            TypeResolver = DefaultTypeResolver;
            Warn = null;
            // Fresh resolvers are built so lookups go through the restored TypeResolver.
            RebuildResolvers();
        }

        /// <summary>
        /// Resolves the four core types and caches the Get method, Register method and dropdown
        /// constructor; returns true only when all three handles exist.
        /// </summary>
        private static bool EnsureContractBound()
        {
            if (_disabled) return false;
            // After one attempt reached the registry, the cached handles decide the answer; none
            // of the lookup below runs again.
            if (_contractBound)
            {
                return _getCapabilityMethod != null &&
                       _hostRegisterMethod != null &&
                       _dropdownConstructor != null;
            }

            try
            {
                // New resolver instances per unbound attempt so a changed TypeResolver is used.
                RebuildResolvers();
                Type registryType = _registryResolver.Resolve();
                // A missing registry means the core mod is absent; _contractBound stays false, so
                // every later TryRegister retries the lookup without warning or disabling.
                if (registryType == null) return false;
                // From here on the core mod is known to be present, so any missing piece below is
                // final for this session.
                _contractBound = true;

                Type hostType = _hostResolver.Resolve();
                Type controlType = _controlResolver.Resolve();
                Type dropdownType = _dropdownResolver.Resolve();
                // Core present but without the HUD settings types: disabled with one warning and
                // not retried.
                if (hostType == null || controlType == null || dropdownType == null)
                {
                    _disabled = true;
                    WarnOnce("ZENRIRIXCore is present without HUD settings host contracts; 'zenririx.upgrades.player-name-tags' stays in MelvoDex.cfg only.");
                    return false;
                }

                MethodInfo getMethod = null;
                // Takes the first public static generic method named Get with one type parameter
                // and a single string parameter.
                foreach (MethodInfo candidate in registryType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (candidate.Name == "Get" &&
                        candidate.IsGenericMethodDefinition &&
                        candidate.GetGenericArguments().Length == 1 &&
                        candidate.GetParameters().Length == 1 &&
                        candidate.GetParameters()[0].ParameterType == typeof(string))
                    {
                        getMethod = candidate;
                        break;
                    }
                }

                // Register must be a public instance method taking exactly a string section and
                // the control type.
                MethodInfo registerMethod = hostType.GetMethod(
                    "Register",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(string), controlType },
                    null);
                // Constructor parameters are id, label, description, options, default index, read,
                // commit and preview, in that order.
                ConstructorInfo dropdownConstructor = dropdownType.GetConstructor(
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[]
                    {
                        typeof(string), typeof(string), typeof(string), typeof(IReadOnlyList<string>),
                        typeof(int), typeof(Func<int>), typeof(Action<int>), typeof(Action<int>),
                    },
                    null);
                // Any member with a different shape disables the bridge instead of failing later
                // at invoke time.
                if (getMethod == null || registerMethod == null || dropdownConstructor == null)
                {
                    _disabled = true;
                    WarnOnce("ZENRIRIXCore HUD settings contract shape differs from expected; 'zenririx.upgrades.player-name-tags' stays in MelvoDex.cfg only.");
                    return false;
                }

                // Closing Get over the host type makes the call return the host object for the
                // capability id.
                _getCapabilityMethod = getMethod.MakeGenericMethod(hostType);
                _hostRegisterMethod = registerMethod;
                _dropdownConstructor = dropdownConstructor;
                // Subscription happens only after a full bind, so the handler always finds usable
                // handles.
                SubscribeCapabilityRegistered(registryType);
                return true;
            }
            catch (Exception ex)
            {
                // Marking the contract bound with null handles makes later EnsureContractBound
                // calls return false without retrying.
                _disabled = true;
                _contractBound = true;
                _getCapabilityMethod = null;
                _hostRegisterMethod = null;
                _dropdownConstructor = null;
                WarnOnce("Binding ZENRIRIXCore HUD settings capability failed (" +
                         OptionalHudSurfaces.Describe(ex) +
                         "); 'zenririx.upgrades.player-name-tags' stays in MelvoDex.cfg only.");
                return false;
            }
        }

        /// <summary>
        /// Subscribes at most once; the handler is kept so Shutdown can remove it.
        /// </summary>
        private static void SubscribeCapabilityRegistered(Type registryType)
        {
            if (_capabilityRegisteredHandler != null) return;

            EventInfo evt = registryType.GetEvent("CapabilityRegistered", BindingFlags.Public | BindingFlags.Static);
            // The event must be public, static and of exactly Action<string>; otherwise no
            // subscription happens and only explicit TryRegister calls can pick up a late host.
            if (evt == null || evt.EventHandlerType != typeof(Action<string>)) return;

            Action<string> handler = OnCapabilityRegistered;
            _capabilityRegisteredEvent = evt;
            _capabilityRegisteredHandler = handler;
            evt.AddEventHandler(null, handler);
        }

        /// <summary>
        /// Ids are trimmed and compared ignoring case, so " Zenririx.UI.HUD-Settings " triggers
        /// registration; other capability ids are ignored.
        /// </summary>
        private static void OnCapabilityRegistered(string capabilityId)
        {
            if (string.Equals(capabilityId?.Trim(), CapabilityId, StringComparison.OrdinalIgnoreCase))
            {
                TryRegister();
            }
        }

        /// <summary>
        /// The lambda reads TypeResolver on each lookup, falling back to Type.GetType when the
        /// field is null.
        /// </summary>
        private static OptionalTypeResolver CreateResolver(string typeName)
        {
            return new OptionalTypeResolver(new[] { typeName },
                name => (TypeResolver ?? DefaultTypeResolver).Invoke(name));
        }

        private static void RebuildResolvers()
        {
            _registryResolver = CreateResolver(RegistryTypeName);
            _hostResolver = CreateResolver(HostTypeName);
            _controlResolver = CreateResolver(ControlTypeName);
            _dropdownResolver = CreateResolver(DropdownTypeName);
        }

        /// <summary>
        /// Sets the flag before invoking so at most one message goes out between Shutdown calls,
        /// and it is prefixed with the HUD settings tag; with no Warn sink the message is dropped
        /// but the flag still blocks later ones.
        /// </summary>
        private static void WarnOnce(string message)
        {
            if (_warnedFailure) return;
            _warnedFailure = true;
            Warn?.Invoke("[MelvoDex.HudSettings] " + message);
        }
    }
}
