// Stand-in for the ZENRIRIX interaction-animation mod's public API: runtime overlay packs, started,
// queried and stopped per player, and hand-driven clips whose layer time and weight the caller sets.
// Playback is InteractionStandIns.Playback; nothing is drawn.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using InteractionStandIns;
using UnityEngine;

namespace ZENRIRIXInteractions.InteractionAnimationApi
{
    /// <summary>HeldItem runs on the first-person arms, Emote on the body; overlays run beside both.</summary>
    public enum InteractionAnimationPresentationKind { HeldItem, Emote, Throw, Overlay }
    public enum InteractionAnimationPriority { Normal = 0, High = 50 }
    public enum InteractionAnimationConflictPolicy { Reject }
    public enum InteractionAnimationStopReason { ExternalRequest }
    public enum InteractionBodyMask { None }

    public readonly struct InteractionAnimationHandle : IEquatable<InteractionAnimationHandle>
    {
        internal InteractionAnimationHandle(int id) { Id = id; }
        internal int Id { get; }
        public static InteractionAnimationHandle Empty => default;
        public bool IsValid => Id != 0;
        public bool Equals(InteractionAnimationHandle other) => Id == other.Id;
        public override bool Equals(object obj) => obj is InteractionAnimationHandle h && Equals(h);
        public override int GetHashCode() => Id;
        public static bool operator ==(InteractionAnimationHandle a, InteractionAnimationHandle b) => a.Id == b.Id;
        public static bool operator !=(InteractionAnimationHandle a, InteractionAnimationHandle b) => a.Id != b.Id;
    }

    public class InteractionAnimationRequest
    {
        public PlayerControllerB Player { get; set; }
        public string PackId { get; set; }
        public string InteractionId { get; set; }
        public InteractionAnimationConflictPolicy ConflictPolicy { get; set; }
        public InteractionAnimationPriority Priority { get; set; }
    }

    public class InteractionAnimationInfo
    {
        public InteractionAnimationPriority Priority { get; internal set; }
    }

    public class OverlayClipOptions
    {
        public InteractionBodyMask Mask { get; set; }
        public bool Loop { get; set; }
        public float DurationSeconds { get; set; }
        public float FadeInSeconds { get; set; }
        public float FadeOutSeconds { get; set; }
        public bool StopOnVanillaSpecialAnimation { get; set; }
        public InteractionAnimationPriority Priority { get; set; }
        public InteractionAnimationConflictPolicy ConflictPolicy { get; set; }
    }

    public class PlayClipOptions : OverlayClipOptions
    {
        public AnimationClip[] Clips { get; set; }
        public string[] CustomBonePaths { get; set; }
        public float PlaybackSpeed { get; set; } = 1f;
    }

    public class RuntimeInteractionPack
    {
        internal string PackId;
        internal readonly Dictionary<string, Registered> Interactions = new Dictionary<string, Registered>();
    }

    public class RuntimeInteractionPackBuilder
    {
        private readonly RuntimeInteractionPack pack = new RuntimeInteractionPack();
        public RuntimeInteractionPackBuilder(string packId, string version) { pack.PackId = packId; }

        public RuntimeInteractionPackBuilder AddOverlayClip(string interactionId, AnimationClip clip, Action<OverlayClipOptions> configure)
        {
            var options = new OverlayClipOptions();
            configure?.Invoke(options);
            pack.Interactions[interactionId] = new Registered
            {
                Kind = (int)InteractionAnimationPresentationKind.Overlay, DurationSeconds = clip != null && options.DurationSeconds <= 0f ? clip.length : options.DurationSeconds, Loop = options.Loop,
            };
            return this;
        }

        public RuntimeInteractionPack Build() => pack;
    }

    public static class LCInteractionAnimationAPI
    {
        private static readonly Playback Playback = new Playback("ZENRIRIXInteractions");

        public static bool IsInitialized => true;

        public static bool TryRegisterRuntimePack(RuntimeInteractionPack pack, out string error)
        {
            error = "invalid_pack";
            return pack != null && Playback.Register(pack.PackId, pack.Interactions, out error);
        }

        public static bool IsPlayerBodyClaimed(PlayerControllerB player, out string claimedBy)
        {
            claimedBy = null;
            return Playback.ClaimsBody(player);
        }

        public static bool TryGetActiveInteraction(PlayerControllerB player, InteractionAnimationPresentationKind kind, out InteractionAnimationHandle handle)
        {
            Playing active = Playback.Active(player, (int)kind);
            handle = new InteractionAnimationHandle(active?.Id ?? 0);
            return active != null;
        }

        public static bool TryGetInteractionInfo(InteractionAnimationHandle handle, out InteractionAnimationInfo info)
        {
            Playing found = Playback.Find(handle.Id);
            info = found == null ? null : new InteractionAnimationInfo { Priority = (InteractionAnimationPriority)found.Priority };
            return found != null;
        }

        public static bool IsInteractionActive(InteractionAnimationHandle handle) => handle.IsValid && Playback.Find(handle.Id) != null;

        public static bool TryStopInteraction(InteractionAnimationHandle handle, InteractionAnimationStopReason reason) => Playback.Stop(handle.Id, (int)reason);

        public static bool TryStartInteraction(InteractionAnimationRequest request, out InteractionAnimationHandle handle, out string error)
        {
            Playing started = Playback.Start(request?.Player, request?.PackId, request?.InteractionId, null, (int)(request?.Priority ?? 0), false, 0, out error);
            handle = new InteractionAnimationHandle(started?.Id ?? 0);
            return started != null;
        }

        /// <summary>Plays caller-given clips as one overlay, one layer per clip, with no pack.</summary>
        public static bool TryPlayClip(PlayerControllerB player, PlayClipOptions options, out InteractionAnimationHandle handle, out string error)
        {
            var shape = new Registered { Kind = (int)InteractionAnimationPresentationKind.Overlay, Loop = options?.Loop ?? false, DurationSeconds = options?.DurationSeconds ?? 0f };
            error = "no_clip";
            Playing started = options?.Clips == null || options.Clips.Length == 0 ? null
                : Playback.Start(player, null, null, shape, (int)options.Priority, false, 0, out error);
            handle = new InteractionAnimationHandle(started?.Id ?? 0);
            return started != null;
        }

        public static bool TrySetOverlayClipTime(InteractionAnimationHandle handle, float seconds, int layerIndex)
        {
            Playing found = Playback.Find(handle.Id);
            if (found != null) found.LayerTimes[layerIndex] = seconds;
            return found != null;
        }

        public static bool TrySetOverlayLayerWeight(InteractionAnimationHandle handle, int layerIndex, float weight)
        {
            Playing found = Playback.Find(handle.Id);
            if (found != null) found.LayerWeights[layerIndex] = weight;
            return found != null;
        }
    }
}
