/*
 * Hides the renderers of a player's held item while a lease is out and shows them again when the
 * lease is released. One lease per player: a new one ends the previous lease first. Only the
 * renderers that were visible when the lease began are turned back on.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace MelvoDex.Interactive;

internal static class HeldItemStowService
{
    private sealed class Lease
    {
        internal long Token;
        internal readonly List<Renderer> Hidden = new();
    }

    private static readonly Dictionary<PlayerControllerB, Lease> Leases = new();
    private static long _lastToken;

    internal static HeldItemStowHandle Acquire(PlayerControllerB player)
    {
        var item = player ? player.currentlyHeldObjectServer : null;
        if (!item)
            return default;

        if (Leases.TryGetValue(player, out var previous))
            Release(player, previous.Token);

        var lease = new Lease { Token = ++_lastToken };
        foreach (var renderer in item.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled)
                continue;
            renderer.enabled = false;
            lease.Hidden.Add(renderer);
        }

        Leases[player] = lease;
        return new HeldItemStowHandle(player, lease.Token);
    }

    internal static bool IsTokenLive(PlayerControllerB player, long token)
        => token != 0 && player != null && Leases.TryGetValue(player, out var lease) && lease.Token == token;

    internal static void Release(PlayerControllerB player, long token)
    {
        if (!IsTokenLive(player, token))
            return;

        foreach (var renderer in Leases[player].Hidden)
        {
            if (renderer)
                renderer.enabled = true;
        }

        Leases.Remove(player);
    }
}
