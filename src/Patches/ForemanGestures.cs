/*
 * Loads two hand-gesture clips from an asset bundle beside the plugin assembly, registers them
 * with the interaction animation API as one runtime overlay pack, and then starts, tracks and
 * stops one gesture per player. Initialize must run first: TryStart and CanStart return false
 * until it sets IsRegistered, and its body runs only on its first call. Started handles live in a
 * static dictionary keyed by player client id, which TryStart, IsActive, Stop and StopAll all read
 * and change. ForemanGestureCancelPatch adds Harmony prefixes to vanilla item, emote, throw and
 * place methods and cancels through ForemanPingPatch, so each hook only decides whether to cancel
 * and never blocks the vanilla call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZENRIRIXInteractions.InteractionAnimationApi;
using MelvoDex.Integrations;

namespace MelvoDex.Patches {
    /// <summary>
    /// All state is static and shared by every caller: the initialize flag, the retained bundle,
    /// the registration flag, the inspire duration and the per-player handle map.
    /// </summary>
    internal static class ForemanGesturePack {
        /// <summary>
        /// These ids go both into the pack builder and into every start request, so TryStart and
        /// Initialize must use the same strings.
        /// </summary>
        internal const string PackId = "zenririx.upgrades.foreman_gestures";
        internal const string PointInteractionId = "zenririx.foreman.point";
        internal const string InspireInteractionId = "zenririx.foreman.inspire";

        /// <summary>
        /// Both manifests are looked up in the plugin assembly's directory; either may be absent,
        /// and then every value it would supply takes its default.
        /// </summary>
        private const string PointManifestFile = "zenririx-foreman-gestures.manifest.json";
        private const string InspireManifestFile = "zenririx-foreman-gestures-inspire.manifest.json";
        /// <summary>
        /// Used unless the point manifest names another bundle file.
        /// </summary>
        private const string DefaultBundleFile = "zenririx-foreman-gestures.animationbundle";
        /// <summary>
        /// Used as the clip names to look up when a manifest gives no enterTrigger.
        /// </summary>
        private const string PointClipName = "ZENRIRIX_Foreman_Point";
        private const string InspireClipName = "ZENRIRIX_Foreman_Inspire";

        // One retained owner per Lethal Company session.
        private static bool _initializeAttempted;
        /// <summary>
        /// Set once by Initialize and held in a static field, so the loaded bundle stays referenced
        /// after registration; nothing in this class unloads it.
        /// </summary>
        private static AssetBundle _retainedBundle;

        /// <summary>
        /// Used when a manifest is absent or gives a duration of zero or less.
        /// </summary>
        private const float InspireDurationDefaultSeconds = 1.3f;
        private const float PointDurationDefaultSeconds = 1f;

        /// <summary>
        /// True only after the pack registered, or after the API reported it as already registered;
        /// TryStart and CanStart check it first.
        /// </summary>
        internal static bool IsRegistered { get; private set; }

        // ---------------------------------------------------------------- registration

        internal static void Initialize() {
            // The flag is set before any work, so a failed or partial run is never retried and
            // IsRegistered then stays false for the rest of the process.
            if (_initializeAttempted) return;
            _initializeAttempted = true;
            try {
                // Falls back to an empty directory when GetDirectoryName returns null, and the
                // files are then resolved against the bare file names.
                var directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
                var pointManifestPath = Path.Combine(directory, PointManifestFile);
                var inspireManifestPath = Path.Combine(directory, InspireManifestFile);
                // A missing manifest gives null and every value below falls back to its default; a
                // file that exists but fails to parse throws into the catch and leaves the pack
                // unregistered.
                var pointManifest = File.Exists(pointManifestPath)
                    ? JsonUtility.FromJson<ManifestShape>(File.ReadAllText(pointManifestPath))
                    : null;
                var inspireManifest = File.Exists(inspireManifestPath)
                    ? JsonUtility.FromJson<ManifestShape>(File.ReadAllText(inspireManifestPath))
                    : null;
                // Any value of zero or less counts as unset: a durationSeconds of 0.8 gives 0.8 s,
                // while 0 or -1 gives the 1 s default.
                var pointDuration = pointManifest != null && pointManifest.durationSeconds > 0f
                    ? pointManifest.durationSeconds
                    : PointDurationDefaultSeconds;
                var inspireDuration = inspireManifest != null && inspireManifest.durationSeconds > 0f
                    ? inspireManifest.durationSeconds
                    : InspireDurationDefaultSeconds;
                // Stored before the bundle checks, so a manifest duration still reaches
                // InspireDurationSeconds even when registration fails later.
                InspireDurationSeconds = inspireDuration;
                // Each fade follows the same rule per manifest body: layerWeightRampSeconds feeds
                // the fade-in (default 0.14 s) and exitSeconds the fade-out (defaults 0.20 s for
                // point, 0.25 s for inspire).
                var pointFadeIn = pointManifest?.body != null && pointManifest.body.layerWeightRampSeconds > 0f
                    ? pointManifest.body.layerWeightRampSeconds
                    : 0.14f;
                var pointFadeOut = pointManifest?.body != null && pointManifest.body.exitSeconds > 0f
                    ? pointManifest.body.exitSeconds
                    : 0.20f;
                var inspireFadeIn = inspireManifest?.body != null && inspireManifest.body.layerWeightRampSeconds > 0f
                    ? inspireManifest.body.layerWeightRampSeconds
                    : 0.14f;
                var inspireFadeOut = inspireManifest?.body != null && inspireManifest.body.exitSeconds > 0f
                    ? inspireManifest.body.exitSeconds
                    : 0.25f;
                // Only the point manifest can rename the bundle; both clips are read from that one
                // file, and the inspire manifest's bundleFileName is never read.
                var bundleFile = !string.IsNullOrEmpty(pointManifest?.body?.bundleFileName)
                    ? pointManifest.body.bundleFileName
                    : DefaultBundleFile;
                var bundlePath = Path.Combine(directory, bundleFile);
                // Each early return below leaves IsRegistered false, so TryStart and CanStart keep
                // returning false for the session.
                if (!File.Exists(bundlePath)) {
                    Plugin.Log?.LogWarning(
                        "[ForemanGesture] gesture bundle missing beside the DLL; Ping uses the vanilla point and Inspire plays no gesture.");
                    return;
                }
                // A null result is handled here apart from exceptions, with its own warning.
                _retainedBundle = AssetBundle.LoadFromFile(bundlePath);
                if (_retainedBundle == null) {
                    Plugin.Log?.LogWarning(
                        "[ForemanGesture] gesture bundle could not be loaded; Ping uses the vanilla point and Inspire plays no gesture.");
                    return;
                }
                // enterTrigger is only used here as the clip name passed to ResolveClip; without
                // it the built-in clip names apply.
                var pointEnter = !string.IsNullOrEmpty(pointManifest?.body?.enterTrigger)
                    ? pointManifest.body.enterTrigger
                    : PointClipName;
                var inspireEnter = !string.IsNullOrEmpty(inspireManifest?.body?.enterTrigger)
                    ? inspireManifest.body.enterTrigger
                    : InspireClipName;
                var pointClip = ResolveClip(_retainedBundle, pointEnter);
                var inspireClip = ResolveClip(_retainedBundle, inspireEnter);
                // Both clips are required: if either one is missing, neither gesture is
                // registered.
                if (pointClip == null || inspireClip == null) {
                    Plugin.Log?.LogWarning(
                        "[ForemanGesture] gesture clips missing in bundle; Ping uses the vanilla point and Inspire plays no gesture.");
                    return;
                }

                // Both clips register as overlays with the same options except duration and fades:
                // no body mask, no looping, stopping on a vanilla special animation, Normal
                // priority and the Reject conflict policy.
                var builder = new RuntimeInteractionPackBuilder(PackId, "1.2.6")
                    .AddOverlayClip(
                        PointInteractionId,
                        pointClip,
                        options => {
                            options.Mask = InteractionBodyMask.None;
                            options.Loop = false;
                            options.DurationSeconds = pointDuration;
                            options.FadeInSeconds = pointFadeIn;
                            options.FadeOutSeconds = pointFadeOut;
                            options.StopOnVanillaSpecialAnimation = true;
                            options.Priority = InteractionAnimationPriority.Normal;
                            options.ConflictPolicy = InteractionAnimationConflictPolicy.Reject;
                        })
                    .AddOverlayClip(
                        InspireInteractionId,
                        inspireClip,
                        options => {
                            options.Mask = InteractionBodyMask.None;
                            options.Loop = false;
                            options.DurationSeconds = inspireDuration;
                            options.FadeInSeconds = inspireFadeIn;
                            options.FadeOutSeconds = inspireFadeOut;
                            options.StopOnVanillaSpecialAnimation = true;
                            options.Priority = InteractionAnimationPriority.Normal;
                            options.ConflictPolicy = InteractionAnimationConflictPolicy.Reject;
                        });

                // A pack_already_registered error, compared ignoring case, counts as success, so
                // IsRegistered still becomes true when the API already holds this pack id.
                if (!LCInteractionAnimationAPI.TryRegisterRuntimePack(builder.Build(), out var registerError)
                    && !string.Equals(registerError, "pack_already_registered", StringComparison.OrdinalIgnoreCase)) {
                    Plugin.Log?.LogWarning(
                        "[ForemanGesture] gesture runtime pack registration failed (" + registerError
                        + "); Ping uses the vanilla point and Inspire plays no gesture.");
                    return;
                }
                IsRegistered = true;
            } catch (Exception e) {
                // Any exception ends here with IsRegistered false, including a malformed manifest
                // or a failed bundle load; because _initializeAttempted is already true, this is
                // logged only once.
                Plugin.Log?.LogWarning(
                    "[ForemanGesture] gesture pack registration failed: " + e.Message
                    + "; Ping uses the vanilla point and Inspire plays no gesture.");
            }
        }

        // ---------------------------------------------------------------- control

        internal static bool TryStartPoint(PlayerControllerB player) {
            return TryStart(player, PointInteractionId);
        }

        internal static bool TryStartInspire(PlayerControllerB player) {
            return TryStart(player, InspireInteractionId);
        }

        /// <summary>
        /// A read-only availability check: unlike TryStart, it neither stops nor records handles.
        /// It refuses null or dead players, players in a grab animation and players whose body the
        /// API reports as claimed, and any API exception counts as unavailable.
        /// </summary>
        internal static bool CanStart(PlayerControllerB player, bool allowAlongsideHeldItem = true) {
            if (!IsRegistered || player == null || player.isPlayerDead) return false;
            if (player.isGrabbingObjectAnimation) return false;
            try {
                if (LCInteractionAnimationAPI.IsPlayerBodyClaimed(player, out _)) return false;
                // The player's own tracked gesture is fetched so the loop can skip it, which means
                // a running gesture does not block starting another one; with no entry, overlay
                // keeps its default value.
                Handles.TryGetValue(player.playerClientId, out var overlay);
                foreach (var kind in BlockingKinds) {
                    if (!LCInteractionAnimationAPI.TryGetActiveInteraction(player, kind, out var active)) continue;
                    if (active == overlay) continue;
                    // With allowAlongsideHeldItem, which defaults to true, a held-item interaction
                    // does not block if its priority is at or below High by enum order. Any other
                    // emote or throw interaction blocks, and so does a held-item one above High or
                    // one whose info cannot be read.
                    if (allowAlongsideHeldItem
                        && kind == InteractionAnimationPresentationKind.HeldItem
                        && LCInteractionAnimationAPI.TryGetInteractionInfo(active, out var activeInfo)
                        && activeInfo.Priority <= InteractionAnimationPriority.High) {
                        continue;
                    }
                    return false;
                }
                return true;
            } catch (Exception e) {
                Plugin.Log?.LogDebug("[ForemanGesture] availability check failed: " + e.Message);
                return false;
            }
        }

        internal static bool IsActive(PlayerControllerB player) {
            // This also prunes the map: a handle the API no longer reports as active is removed
            // here, so a gesture that ended without Stop clears its entry the next time it is
            // checked.
            if (player == null || Handles.Count == 0) return false;
            var clientId = player.playerClientId;
            if (!Handles.TryGetValue(clientId, out var handle)) return false;
            if (LCInteractionAnimationAPI.IsInteractionActive(handle)) return true;
            Handles.Remove(clientId);
            return false;
        }

        internal static void Stop(PlayerControllerB player) {
            if (player == null || Handles.Count == 0) return;
            var clientId = player.playerClientId;
            if (!Handles.TryGetValue(clientId, out var handle)) return;
            // The entry is removed before the stop call, so the player loses the tracked handle
            // even if stopping fails; StopHandle only logs that failure.
            Handles.Remove(clientId);
            StopHandle(handle);
        }

        internal static void StopAll() {
            if (Handles.Count == 0) return;
            // StopHandle does not modify Handles, so the dictionary can be iterated here and
            // cleared only after the loop.
            foreach (var entry in Handles) {
                StopHandle(entry.Value);
            }
            Handles.Clear();
        }

        // ---------------------------------------------------------------- internals

        private static readonly Dictionary<ulong, InteractionAnimationHandle> Handles =
            new Dictionary<ulong, InteractionAnimationHandle>();

        /// <summary>
        /// The presentation kinds CanStart checks for an active interaction; only HeldItem can be
        /// excused by its priority.
        /// </summary>
        private static readonly InteractionAnimationPresentationKind[] BlockingKinds = {
            InteractionAnimationPresentationKind.HeldItem,
            InteractionAnimationPresentationKind.Emote,
            InteractionAnimationPresentationKind.Throw
        };

        /// <summary>
        /// Keeps at most one tracked handle per client id. Any earlier gesture for the player is
        /// removed and stopped first, even if the new start then fails, so a failed restart leaves
        /// the player with no gesture.
        /// </summary>
        private static bool TryStart(PlayerControllerB player, string interactionId) {
            if (!IsRegistered || player == null) return false;
            try {
                var clientId = player.playerClientId;
                if (Handles.TryGetValue(clientId, out var previous)) {
                    Handles.Remove(clientId);
                    LCInteractionAnimationAPI.TryStopInteraction(
                        previous, InteractionAnimationStopReason.ExternalRequest);
                }
                // Priority and conflict policy match the options both clips were registered with
                // in Initialize.
                var request = new InteractionAnimationRequest {
                    Player = player,
                    PackId = PackId,
                    InteractionId = interactionId,
                    ConflictPolicy = InteractionAnimationConflictPolicy.Reject,
                    Priority = InteractionAnimationPriority.Normal
                };
                // Only a successful start is recorded. On failure, error comes from the API and
                // goes through the once-per-reason log gate.
                if (LCInteractionAnimationAPI.TryStartInteraction(request, out var handle, out var error)) {
                    Handles[clientId] = handle;
                    return true;
                }
                LogStartFailureOnce(interactionId, error);
                return false;
            } catch (Exception e) {
                // The exception is logged as type name plus message, so each distinct type and
                // message forms its own log key.
                LogStartFailureOnce(interactionId, e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the handle only while the API still reports it as active, and turns exceptions
        /// into debug logs so Stop and StopAll always run to the end.
        /// </summary>
        private static void StopHandle(InteractionAnimationHandle handle) {
            try {
                if (LCInteractionAnimationAPI.IsInteractionActive(handle)) {
                    LCInteractionAnimationAPI.TryStopInteraction(
                        handle, InteractionAnimationStopReason.ExternalRequest);
                }
            } catch (Exception e) {
                Plugin.Log?.LogDebug("[ForemanGesture] stop failed: " + e.Message);
            }
        }

        // Exact load first; case-insensitive fallback across all clips; then the clips carried by
        // animator controllers in the bundle.
        private static AnimationClip ResolveClip(AssetBundle bundle, string clipName) {
            // A null bundle or empty name returns null, which Initialize treats as a missing clip.
            // For example, if the exact load of zenririx_foreman_point returns null, a clip named
            // ZENRIRIX_Foreman_Point is still found by the second pass.
            if (bundle == null || string.IsNullOrEmpty(clipName)) return null;
            var exact = bundle.LoadAsset<AnimationClip>(clipName);
            if (exact != null) return exact;
            var clips = bundle.LoadAllAssets<AnimationClip>();
            for (var i = 0; i < clips.Length; i++) {
                if (clips[i] != null
                    && string.Equals(clips[i].name, clipName, StringComparison.OrdinalIgnoreCase)) {
                    return clips[i];
                }
            }
            // The first matching clip wins, in the order the controllers and their clip arrays are
            // returned.
            var controllers = bundle.LoadAllAssets<RuntimeAnimatorController>();
            foreach (var controller in controllers) {
                var owned = controller?.animationClips;
                if (owned == null) continue;
                for (var i = 0; i < owned.Length; i++) {
                    if (owned[i] != null
                        && string.Equals(owned[i].name, clipName, StringComparison.OrdinalIgnoreCase)) {
                        return owned[i];
                    }
                }
            }
            return null;
        }

        private static void LogStartFailureOnce(string interactionId, string reason) {
            // The key joins interaction id and reason, so LogGate.Once is asked separately for
            // each id and reason pair, and the message is written only when it returns true.
            if (!LogGate.Once(
                    "MelvoDex.ForemanGesture.start:" + interactionId + "|" + reason,
                    LogScope.Session)) {
                return;
            }
            // Matches the registration warnings: a failed point start is reported as having a
            // fallback, and inspire as having none.
            var fallback = interactionId == PointInteractionId ? "using fallback" : "no fallback";
            Plugin.Log?.LogInfo(
                "[ForemanGesture] " + interactionId + " not started (" + reason + "); " + fallback);
        }
        /// <summary>
        /// Starts at the same 1.3 s as InspireDurationDefaultSeconds. Initialize overwrites it from
        /// the inspire manifest, or with that default, before any bundle check.
        /// </summary>
        internal static float InspireDurationSeconds { get; private set; } = InspireDurationDefaultSeconds;

        /// <summary>
        /// The JSON shape read by JsonUtility; a null body or fields left at zero or empty fall
        /// back to the defaults in Initialize.
        /// </summary>
        [Serializable]
        private sealed class ManifestShape {
#pragma warning disable CS0649
            public float durationSeconds;
            public ManifestBody body = new ManifestBody();
#pragma warning restore CS0649
        }

        /// <summary>
        /// bundleFileName is read only from the point manifest, and enterTrigger names the clip to
        /// look up.
        /// </summary>
        [Serializable]
        private sealed class ManifestBody {
#pragma warning disable CS0649
            public float layerWeightRampSeconds;
            public float exitSeconds;
            public string bundleFileName = string.Empty;
            public string enterTrigger = string.Empty;
#pragma warning restore CS0649
        }
    }

    /// <summary>
    /// Prefixes on vanilla player and item methods that cancel the player's gesture before the
    /// vanilla action runs. Each returns void, so vanilla always proceeds, and each catches its own
    /// exception and logs it once per hook name.
    /// </summary>
    [HarmonyPatch]
    internal static class ForemanGestureCancelPatch {
        /// <summary>
        /// Local actions (slot switch, grab, discard, despawn, destroy, drop all) cancel on
        /// whichever client runs them, with no ownership check.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
        [HarmonyPrefix]
        private static void PreSwitchToItemSlot(PlayerControllerB __instance) {
            try {
                if (ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("SwitchToItemSlot", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyPrefix]
        private static void PreBeginGrabObject(PlayerControllerB __instance) {
            try {
                if (ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("BeginGrabObject", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
        [HarmonyPrefix]
        private static void PreDiscardHeldObject(PlayerControllerB __instance) {
            try {
                if (ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("DiscardHeldObject", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObject")]
        [HarmonyPrefix]
        private static void PreDespawnHeldObject(PlayerControllerB __instance) {
            try {
                if (ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("DespawnHeldObject", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DestroyItemInSlot")]
        [HarmonyPrefix]
        private static void PreDestroyItemInSlot(PlayerControllerB __instance) {
            try {
                if (ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("DestroyItemInSlot", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItems")]
        [HarmonyPrefix]
        private static void PreDropAllHeldItems(PlayerControllerB __instance) {
            try {
                if (ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("DropAllHeldItems", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PerformEmote")]
        [HarmonyPrefix]
        private static void PrePerformEmote(PlayerControllerB __instance, InputAction.CallbackContext context) {
            try {
                // Returns early when there is nothing to cancel or when CourierDronePatch reports
                // the local input as captured for this player.
                if (!ForemanPingPatch.HasGestureToCancel(__instance)
                    || CourierDronePatch.IsLocalInputCapturedFor(__instance)) {
                    return;
                }
                // && binds tighter than ||: the player counts as locally controlled when owned,
                // controlled and either not the server or the host's own object, or when it is a
                // testing player. A host running its own player has IsServer and
                // isHostPlayerObject both true, so it passes.
                var isLocallyControlled = __instance.IsOwner && __instance.isPlayerControlled
                        && (!__instance.IsServer || __instance.isHostPlayerObject)
                    || __instance.isTestingPlayer;
                // The cancel decision is left to ForemanGestureCancelRules, which gets the
                // callback's performed flag, local control, the vanilla CheckConditionsForEmote
                // result and timeSinceStartingEmote.
                if (ForemanGestureCancelRules.CancelsForVanillaEmote(
                        context.performed,
                        isLocallyControlled,
                        __instance.CheckConditionsForEmote(),
                        __instance.timeSinceStartingEmote)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("PerformEmote", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "StartPerformingEmoteClientRpc")]
        [HarmonyPrefix]
        private static void PreStartPerformingEmoteClientRpc(PlayerControllerB __instance) {
            try {
                // Only non-owners cancel here, which leaves the owning client to the PerformEmote
                // prefix.
                if (!__instance.IsOwner && ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("StartPerformingEmoteClientRpc", e);
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), "UseItemOnClient")]
        [HarmonyPrefix]
        private static void PreUseItemOnClient(GrabbableObject __instance) {
            try {
                // Item hooks come in pairs: the OnClient prefixes cancel only when this client
                // owns the item, and the matching RPC prefixes below only when it does not. The
                // item's owner therefore goes through the first pair and every other client
                // through the second.
                var holder = __instance.playerHeldBy;
                if (holder != null && __instance.IsOwner
                    && ForemanPingPatch.HasGestureToCancel(holder)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(holder);
                }
            } catch (Exception e) {
                LogHookFailureOnce("UseItemOnClient", e);
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), "ItemInteractLeftRightOnClient")]
        [HarmonyPrefix]
        private static void PreItemInteractLeftRightOnClient(GrabbableObject __instance) {
            try {
                var holder = __instance.playerHeldBy;
                if (holder != null && __instance.IsOwner
                    && ForemanPingPatch.HasGestureToCancel(holder)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(holder);
                }
            } catch (Exception e) {
                LogHookFailureOnce("ItemInteractLeftRightOnClient", e);
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), "ActivateItemRpc")]
        [HarmonyPrefix]
        private static void PreActivateItemRpc(GrabbableObject __instance) {
            try {
                var holder = __instance.playerHeldBy;
                // This is the non-owner side of the same split, keyed on ownership of the item,
                // not of the player.
                if (holder != null && !__instance.IsOwner
                    && ForemanPingPatch.HasGestureToCancel(holder)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(holder);
                }
            } catch (Exception e) {
                LogHookFailureOnce("ActivateItemRpc", e);
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), "InteractLeftRightClientRpc")]
        [HarmonyPrefix]
        private static void PreInteractLeftRightClientRpc(GrabbableObject __instance) {
            try {
                var holder = __instance.playerHeldBy;
                if (holder != null && !__instance.IsOwner
                    && ForemanPingPatch.HasGestureToCancel(holder)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(holder);
                }
            } catch (Exception e) {
                LogHookFailureOnce("InteractLeftRightClientRpc", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ThrowObjectClientRpc")]
        [HarmonyPrefix]
        private static void PreThrowObjectClientRpc(PlayerControllerB __instance) {
            try {
                // The throw, place and despawn RPC prefixes cancel only on clients that do not own
                // the player object.
                if (!__instance.IsOwner && ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("ThrowObjectClientRpc", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlaceObjectClientRpc")]
        [HarmonyPrefix]
        private static void PrePlaceObjectClientRpc(PlayerControllerB __instance) {
            try {
                if (!__instance.IsOwner && ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("PlaceObjectClientRpc", e);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObjectClientRpc")]
        [HarmonyPrefix]
        private static void PreDespawnHeldObjectClientRpc(PlayerControllerB __instance) {
            try {
                if (!__instance.IsOwner && ForemanPingPatch.HasGestureToCancel(__instance)) {
                    ForemanPingPatch.CancelGestureForOtherAnimation(__instance);
                }
            } catch (Exception e) {
                LogHookFailureOnce("DespawnHeldObjectClientRpc", e);
            }
        }

        /// <summary>
        /// Logs the full exception text, since string.Format calls its ToString, whenever
        /// LogGate.Once returns true for this hook's key.
        /// </summary>
        internal static void LogHookFailureOnce(string hook, Exception e) {
            if (LogGate.Once("MelvoDex.ForemanGesture.hook:" + hook, LogScope.Session)) {
                Plugin.Log?.LogWarning(string.Format(
                    "[ForemanGesture] {0} hook failed; vanilla continues: {1}",
                    hook,
                    e));
            }
        }
    }
}
