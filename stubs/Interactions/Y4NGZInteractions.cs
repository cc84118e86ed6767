// Stand-in for the Y4NGZ interaction-animation mod's public API: packs registered from a manifest or
// built at run time, started, queried and stopped per player, and an event for every end. A
// manifest's "durationSeconds" times its interaction. Playback is InteractionStandIns.Playback.
using System;
using System.Collections.Generic;
using System.Text.Json;
using GameNetcodeStuff;
using InteractionStandIns;
using UnityEngine;

namespace Y4NGZInteractions.InteractionAnimationApi
{
    public enum InteractionAnimationPresentationKind { TransientTool }
    public enum InteractionAnimationPriority { Gameplay = 10 }
    public enum InteractionAnimationConflictPolicy { RejectIfPriorityEqual }
    public enum InteractionAnimationStopReason { ExternalReplacement }
    public enum InteractionBodyMask { UpperBody }

    public readonly struct InteractionAnimationHandle : IEquatable<InteractionAnimationHandle>
    {
        internal InteractionAnimationHandle(int id) { Id = id; }
        internal int Id { get; }
        public bool Equals(InteractionAnimationHandle other) => Id == other.Id;
        public override bool Equals(object obj) => obj is InteractionAnimationHandle h && Equals(h);
        public override int GetHashCode() => Id;
    }

    public class InteractionAnimationRequest
    {
        public PlayerControllerB Player { get; set; }
        public string PackId { get; set; }
        public string InteractionId { get; set; }
        public InteractionAnimationPriority Priority { get; set; }
        public InteractionAnimationConflictPolicy ConflictPolicy { get; set; }
    }

    public class InteractionAnimationEndedEventArgs : EventArgs
    {
        public string PackId { get; internal set; }
        public InteractionAnimationHandle Handle { get; internal set; }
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

    public class InteractionAnimationDefinition
    {
        public string InteractionId { get; set; }
        public InteractionAnimationPresentationKind PresentationKind { get; set; }
        public string ManifestJson { get; set; }
        internal Registered Shape;
    }

    public class InteractionAnimationPackDefinition
    {
        public string PackId { get; set; }
        public string Version { get; set; }
        public string AssetRootPath { get; set; }
        public InteractionAnimationDefinition[] Interactions { get; set; }
    }

    /// <summary>Overlay clips play as transient tool interactions.</summary>
    public class RuntimeInteractionPackBuilder
    {
        private readonly InteractionAnimationPackDefinition pack;
        private readonly List<InteractionAnimationDefinition> interactions = new List<InteractionAnimationDefinition>();
        public RuntimeInteractionPackBuilder(string packId, string version) { pack = new InteractionAnimationPackDefinition { PackId = packId, Version = version }; }

        public RuntimeInteractionPackBuilder AddOverlayClip(string interactionId, AnimationClip clip, Action<OverlayClipOptions> configure)
        {
            var options = new OverlayClipOptions();
            configure?.Invoke(options);
            interactions.Add(new InteractionAnimationDefinition
            {
                InteractionId = interactionId, PresentationKind = InteractionAnimationPresentationKind.TransientTool,
                Shape = new Registered { Kind = (int)InteractionAnimationPresentationKind.TransientTool, DurationSeconds = options.DurationSeconds, Loop = options.Loop },
            });
            return this;
        }

        public InteractionAnimationPackDefinition Build()
        {
            pack.Interactions = interactions.ToArray();
            return pack;
        }
    }

    public static class LCInteractionAnimationAPI
    {
        private static readonly Playback Playback = CreatePlayback();

        public static event EventHandler<InteractionAnimationEndedEventArgs> InteractionEnded;

        private static Playback CreatePlayback()
        {
            var playback = new Playback("Y4NGZInteractions");
            playback.Ended += (ended, reason) => InteractionEnded?.Invoke(null,
                new InteractionAnimationEndedEventArgs { PackId = ended.PackId, Handle = new InteractionAnimationHandle(ended.Id) });
            return playback;
        }

        public static bool TryRegisterRuntimePack(InteractionAnimationPackDefinition pack, out string reason) => TryRegisterInteractionPack(pack, out reason);

        public static bool TryRegisterInteractionPack(InteractionAnimationPackDefinition pack, out string reason)
        {
            var shapes = new Dictionary<string, Registered>();
            try
            {
                foreach (InteractionAnimationDefinition definition in pack?.Interactions ?? new InteractionAnimationDefinition[0])
                    shapes[definition.InteractionId ?? ""] = definition.Shape ?? FromManifest(definition);
            }
            catch (JsonException e)
            {
                reason = "manifest_invalid: " + e.Message;
                return false;
            }
            return Playback.Register(pack?.PackId, shapes, out reason);
        }

        private static Registered FromManifest(InteractionAnimationDefinition definition)
        {
            using JsonDocument manifest = JsonDocument.Parse(definition.ManifestJson ?? "{}");
            float duration = manifest.RootElement.ValueKind == JsonValueKind.Object && manifest.RootElement.TryGetProperty("durationSeconds", out JsonElement value)
                ? value.GetSingle() : 0f;
            return new Registered { Kind = (int)definition.PresentationKind, DurationSeconds = duration };
        }

        public static bool TryGetActiveInteraction(PlayerControllerB player, InteractionAnimationPresentationKind kind, ref InteractionAnimationHandle handle)
        {
            Playing active = Playback.Active(player, (int)kind);
            if (active != null) handle = new InteractionAnimationHandle(active.Id);
            return active != null;
        }

        public static bool TryStopInteraction(InteractionAnimationHandle handle, InteractionAnimationStopReason reason) => Playback.Stop(handle.Id, (int)reason);

        public static bool TryStartInteraction(InteractionAnimationRequest request, ref InteractionAnimationHandle handle, ref string reason)
        {
            Playing started = Playback.Start(request?.Player, request?.PackId, request?.InteractionId, null, (int)(request?.Priority ?? 0),
                request?.ConflictPolicy == InteractionAnimationConflictPolicy.RejectIfPriorityEqual, (int)InteractionAnimationStopReason.ExternalReplacement, out string refused);
            if (started == null) { reason = refused; return false; }
            handle = new InteractionAnimationHandle(started.Id);
            return true;
        }
    }
}
