// Stand-in for the playback core the two interaction-animation mods share: registered packs,
// and per player the interactions that run, each with its kind, priority and layers. Nothing is
// animated: each start and end is logged; an interaction with a duration ends once Time.time passes it, and every end is reported.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InteractionStandIns
{
    internal sealed class Playing
    {
        internal int Id;
        internal object Player;
        internal int Kind;
        internal int Priority;
        internal string PackId;
        internal string InteractionId;
        internal float EndsAt = float.PositiveInfinity;
        internal bool ClaimsBody;
        internal readonly Dictionary<int, float> LayerTimes = new Dictionary<int, float>();
        internal readonly Dictionary<int, float> LayerWeights = new Dictionary<int, float>();
    }

    internal sealed class Registered
    {
        internal int Kind;
        internal float DurationSeconds;
        internal bool Loop;
        internal bool ClaimsBody;
    }

    internal sealed class Playback
    {
        private readonly Dictionary<string, Dictionary<string, Registered>> packs = new Dictionary<string, Dictionary<string, Registered>>();
        private readonly List<Playing> playing = new List<Playing>();
        private readonly string mod;
        private int lastId;

        internal Playback(string mod) { this.mod = mod; }

        private static string Name(object player) => (player as GameNetcodeStuff.PlayerControllerB)?.playerUsername ?? "?";

        internal event Action<Playing, int> Ended;

        internal bool Register(string packId, Dictionary<string, Registered> interactions, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(packId) || interactions == null || interactions.Count == 0) { reason = "invalid_pack"; return false; }
            if (packs.ContainsKey(packId)) { reason = "pack_already_registered"; return false; }
            packs[packId] = interactions;
            return true;
        }

        /// <summary>Rejects when anything runs on that player and kind; replaces a lower priority when only an equal or higher one rejects.</summary>
        internal Playing Start(object player, string packId, string interactionId, Registered shape, int priority, bool rejectOnlyEqualOrHigher, int stopReason, out string reason)
        {
            reason = null;
            if (player == null) { reason = "no_player"; return null; }
            if (shape == null && (!packs.TryGetValue(packId ?? "", out var pack) || !pack.TryGetValue(interactionId ?? "", out shape)))
            {
                reason = packs.ContainsKey(packId ?? "") ? "unknown_interaction" : "unknown_pack";
                return null;
            }
            Playing current = Active(player, shape.Kind);
            if (current != null)
            {
                if (!rejectOnlyEqualOrHigher || current.Priority >= priority) { reason = "conflict"; return null; }
                Stop(current.Id, stopReason);
            }
            var started = new Playing
            {
                Id = ++lastId, Player = player, Kind = shape.Kind, Priority = priority, PackId = packId, InteractionId = interactionId,
                ClaimsBody = shape.ClaimsBody,
                EndsAt = !shape.Loop && shape.DurationSeconds > 0f ? Time.time + shape.DurationSeconds : float.PositiveInfinity,
            };
            playing.Add(started);
            Debug.Log($"[{mod}] {Name(player)} plays {packId ?? "clips"}/{interactionId ?? "overlay"}");
            return started;
        }

        internal Playing Find(int id)
        {
            Expire();
            return playing.Find(p => p.Id == id);
        }

        internal Playing Active(object player, int kind)
        {
            Expire();
            return playing.Find(p => ReferenceEquals(p.Player, player) && p.Kind == kind);
        }

        internal bool ClaimsBody(object player)
        {
            Expire();
            return playing.Exists(p => ReferenceEquals(p.Player, player) && p.ClaimsBody);
        }

        internal bool Stop(int id, int reason)
        {
            Playing found = playing.Find(p => p.Id == id);
            if (found == null) return false;
            playing.Remove(found);
            Debug.Log($"[{mod}] {Name(found.Player)}'s {found.InteractionId ?? "overlay"} ended");
            Ended?.Invoke(found, reason);
            return true;
        }

        private void Expire()
        {
            foreach (Playing done in playing.FindAll(p => Time.time >= p.EndsAt))
                Stop(done.Id, -1);
        }
    }
}
