/*
 * Exposes one static HostRulesState and forwards the panel's reads, event subscriptions, selection
 * and publication to it, so every caller works against the same snapshot authority.
 */
using System;

namespace MelvoDex.Upgrades
{
    /// <summary>
    /// The rewritable-rule layer over the shared host/client transfer.
    /// </summary>
    /// <remarks>
    /// Transfer and publication policy lives in <see cref="HostRulesState"/>. This
    /// binding supplies only this mod's callbacks and keeps the stable static surface
    /// the panel binds to.
    /// </remarks>
    internal static class UpgradeTreeSettingsSource
    {
        /// <summary>
        /// The state gets three callbacks: one that registers the catalog defaults, the
        /// upgrades-changed notifier, and a warning logger that does nothing while Plugin.Log is
        /// null.
        /// </summary>
        internal static readonly HostRulesState State = new HostRulesState(
            () => ZENRIRIXUpgradeCatalog.RegisterDefaults(),
            ZENRIRIXUpgradeManager.RaiseUpgradesChanged,
            message => Plugin.Log?.LogWarning(message));

        /// <summary>Whether the active snapshot's authority came from the host.</summary>
        internal static UpgradeRulesSource Source { get { return State.Source; } }

        /// <summary>The active snapshot backing gates, placement and save writes.</summary>
        internal static UpgradeTreeSettings Active { get { return State.Active; } }

        /// <summary>True while purchases wait for the host's snapshot.</summary>
        internal static bool PurchasesWaitingForHost { get { return State.PurchasesWaitingForHost; } }

        /// <summary>Raised when the active snapshot is replaced.</summary>
        internal static event Action ActiveSettingsChanged
        {
            // Handlers are stored on the shared state itself, so subscribing here or on State
            // directly is the same.
            add { State.ActiveSettingsChanged += value; }
            remove { State.ActiveSettingsChanged -= value; }
        }

        /// <summary>Chooses authority for one catalog scan.</summary>
        internal static UpgradeTreeSettings Select(UpgradeTreeSettings localCapture)
        {
            return State.Select(localCapture);
        }

        /// <summary>Publishes an accepted snapshot to the active state.</summary>
        internal static bool Publish(UpgradeTreeSettings settings)
        {
            return State.Publish(settings);
        }
    }
}
