/*
 * The one authority over the active skill-tree settings. A host, or a game without a lobby, uses
 * the settings it read itself; a joined client uses the host's snapshot once it arrives, and until
 * then its purchases wait. Publish accepts a snapshot from the host; Reset returns to local rules.
 */
using System;
using Unity.Netcode;

namespace MelvoDex.Upgrades
{
    internal sealed class HostRulesState
    {
        private readonly Action _registerDefaults;
        private readonly Action _upgradesChanged;
        private readonly Action<string> _warn;
        private bool _defaultsRegistered;

        internal HostRulesState(Action registerDefaults, Action upgradesChanged, Action<string> warn)
        {
            _registerDefaults = registerDefaults;
            _upgradesChanged = upgradesChanged;
            _warn = warn;
        }

        internal UpgradeRulesSource Source { get; private set; }
        internal UpgradeTreeSettings Active { get; private set; }
        internal event Action ActiveSettingsChanged;

        internal bool PurchasesWaitingForHost => Source != UpgradeRulesSource.Host && HostSaveIdentity.IsJoinedRemoteClient(NetworkManager.Singleton);

        /// <summary>The host's snapshot while one is held, else this machine's own capture.</summary>
        internal UpgradeTreeSettings Select(UpgradeTreeSettings localCapture)
        {
            if (!_defaultsRegistered)
            {
                _defaultsRegistered = true;
                _registerDefaults?.Invoke();
            }

            if (Source == UpgradeRulesSource.Host && Active != null) return Active;
            Replace(localCapture, UpgradeRulesSource.Local, false);
            return Active;
        }

        internal bool Publish(UpgradeTreeSettings settings)
        {
            if (settings == null)
            {
                _warn?.Invoke("[UpgradeTreeSync] an empty rules snapshot was refused.");
                return false;
            }
            Replace(settings, UpgradeRulesSource.Host, true);
            return true;
        }

        internal void Reset()
        {
            Source = UpgradeRulesSource.Local;
            Active = null;
            _upgradesChanged?.Invoke();
        }

        private void Replace(UpgradeTreeSettings settings, UpgradeRulesSource source, bool notify)
        {
            bool changed = Active == null || !Active.ContentEquals(settings);
            Source = source;
            Active = settings;
            if (!changed) return;
            ActiveSettingsChanged?.Invoke();
            if (notify) _upgradesChanged?.Invoke();
        }
    }
}
