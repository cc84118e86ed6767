/*
 * Holds the CCTV client's round-start predicate and an epoch guard that admits host statistics
 * only for the current level token and a fresh epoch. The guard is used in order: BeginRound at
 * round start, TryAcceptHostEpoch when the host announces an epoch, IsCurrent to filter each
 * incoming statistic, and ResetSession to forget everything.
 */
namespace MelvoDex;

/// <summary>Pure decision the CCTV client uses to initialize its local round record.</summary>
internal static class CctvLateJoinLifecycle
{
    /// <summary>True when the latch is not yet set, every prerequisite holds, the round is live, and the ship is not leaving.</summary>
    internal static bool ShouldInitializePersonalRound(
        bool latchActive,
        bool isSaveKeyResolved,
        bool isLocalPlayerReady,
        bool isMapReady,
        bool shipHasLanded,
        bool inShipPhase,
        bool shipIsLeaving)
    {
        // All seven conditions must hold, so any single false prerequisite is enough to return
        // false.
        return !latchActive
               && isSaveKeyResolved
               && isLocalPlayerReady
               && isMapReady
               && shipHasLanded
               && !inShipPhase
               && !shipIsLeaving;
    }
}

/// <summary>
/// Client-side epoch fence for CCTV's host-authored statistics.
/// </summary>
internal sealed class CctvStatisticsEpochGuard
{
    /// <summary>
    /// Zero means no epoch has been accepted this round.
    /// </summary>
    private ulong _activeEpoch;
    /// <summary>
    /// The lowest epoch that TryAcceptHostEpoch will take; each BeginRound raises it past the
    /// previous round's epoch.
    /// </summary>
    private ulong _minimumEpoch;
    private ulong _levelToken;
    private bool _ready;

    internal ulong ActiveEpoch => _activeEpoch;
    internal ulong LevelToken => _levelToken;
    internal bool IsReady => _ready;

    internal void BeginRound(ulong levelToken)
    {
        // A new round never accepts the previous round's epoch or any earlier one.
        if (_activeEpoch != 0UL && _activeEpoch < ulong.MaxValue)
        {
            // A previous epoch of 7 sets the floor to 8. The MaxValue check keeps the increment
            // from wrapping to zero.
            _minimumEpoch = _activeEpoch + 1UL;
        }

        _activeEpoch = 0UL;
        _levelToken = levelToken;
        _ready = false;
    }

    internal bool TryAcceptHostEpoch(ulong epoch, ulong levelToken)
    {
        // A zero epoch or token counts as unset. Once the guard is ready, only the same epoch is
        // accepted again, so a second, different epoch in one round is refused.
        if (epoch == 0UL
            || levelToken == 0UL
            || levelToken != _levelToken
            || epoch < _minimumEpoch
            || (_ready && epoch != _activeEpoch))
        {
            return false;
        }

        _activeEpoch = epoch;
        _ready = true;
        return true;
    }

    internal bool IsCurrent(ulong epoch, ulong levelToken)
    {
        return _ready && epoch != 0UL && epoch == _activeEpoch && levelToken != 0UL && levelToken == _levelToken;
    }

    internal void ResetSession()
    {
        _activeEpoch = 0UL;
        // Clearing the floor as well means any nonzero epoch can be accepted again after this.
        _minimumEpoch = 0UL;
        _levelToken = 0UL;
        _ready = false;
    }
}
