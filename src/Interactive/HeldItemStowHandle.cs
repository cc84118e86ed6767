/*
 * Defines a disposable lease value that pairs a player with a token. It passes its liveness check
 * and its release to HeldItemStowService.
 */
using System;
using GameNetcodeStuff;

namespace MelvoDex.Interactive;

/// <summary>
/// Lease for a held item whose own rendered mesh must disappear while an interaction
/// presents a body-mounted replica.
///
/// The lease stores only the player and a token; disposing it releases the lease through
/// <see cref="HeldItemStowService"/>. A zero token is inactive and its disposal is a no-op.
/// </summary>
internal readonly struct HeldItemStowHandle : IDisposable
{
    private readonly PlayerControllerB _player;
    private readonly long _token;

    internal HeldItemStowHandle(PlayerControllerB player, long token)
    {
        _player = player;
        _token = token;
    }

    /// <summary>
    /// Asked of the service on each read, so a lease can become inactive without this value
    /// changing.
    /// </summary>
    internal bool IsActive => HeldItemStowService.IsTokenLive(_player, _token);
    internal long Token => _token;

    public void Dispose()
    {
        // A default value has token 0, so disposing it does nothing.
        if (_token != 0)
            HeldItemStowService.Release(_player, _token);
    }
}
