namespace MelvoDex
{
    /// <summary>What a host's crew-run snapshot means for this client's progress.</summary>
    internal enum CrewRunDecision { Ignore, Adopt, Wipe }

    /// <summary>Which save a joined client uses while the host-save exchange runs.</summary>
    internal enum HostSaveScope { Pending, UseLocalSave }
}
