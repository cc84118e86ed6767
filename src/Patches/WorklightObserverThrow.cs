/*
 * Shows other players the beacon throw. Play stows the held item and stops any active tool
 * interaction on the body. It then asks the throw rules to choose between the authored overlay,
 * the stock throw or nothing, based on whether there is an animator, whether the body is owned
 * externally and whether the pack is registered. On the authored path a disposable lamp is mounted
 * on the body's right hand and stored in HandLamps under the interaction handle. That lamp is
 * destroyed when the interaction-ended event reports that handle, at end of game, on disconnect,
 * or by a one-second timed destroy. Registration state and log-once keys are static and last until
 * OnDisconnected clears them.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Y4NGZInteractions.InteractionAnimationApi;

namespace MelvoDex.Patches
{
    /// <summary>
    /// The observer-side half of the worklight throw: how a third-party watcher sees the
    /// thrower.
    /// </summary>
    internal static class WorklightObserverThrow
    {
        /// <summary>
        /// Built from the throw rules' seat constants and used as the lamp's local offset under
        /// hand.R before scale cancelling.
        /// </summary>
        private static readonly Vector3 HandSeatPosition = new Vector3(
            WorklightBeaconThrowRules.HandSeatPositionX,
            WorklightBeaconThrowRules.HandSeatPositionY,
            WorklightBeaconThrowRules.HandSeatPositionZ);

        private static readonly Vector3 HandSeatEulerAngles = new Vector3(
            WorklightBeaconThrowRules.HandSeatEulerX,
            WorklightBeaconThrowRules.HandSeatEulerY,
            WorklightBeaconThrowRules.HandSeatEulerZ);

        /// <summary>
        /// Searched relative to the body animator's transform, so every bone name on the path must
        /// match the rig.
        /// </summary>
        private const string RightHandPath =
            "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";

        /// <summary>
        /// Slightly longer than the 0.9 second overlay, so the timed destroy follows the
        /// animation's end.
        /// </summary>
        private const float LampBackstopSeconds = 1.0f;

        // Floor for each lossyScale component, so a degenerate scale cannot blow up the inverse.
        private const float MinLossyScale = 0.0001f;

        /// <summary>
        /// Duration and fades passed to the overlay clip options at registration.
        /// </summary>
        private const float ObserverOverlayDurationSeconds = 0.9f;
        private const float ObserverOverlayFadeInSeconds = 0.08f;
        private const float ObserverOverlayFadeOutSeconds = 0.15f;

        private const string ObserverClipName = "Y4NGZ_WorklightThrow_TP";

        /// <summary>
        /// Set once and never cleared, so the event handler is attached at most once, even across
        /// disconnects.
        /// </summary>
        private static bool _endedSubscribed;
        /// <summary>
        /// Maps each running authored interaction to the lamp it shows, so the end event can find
        /// and destroy the right lamp.
        /// </summary>
        private static readonly Dictionary<InteractionAnimationHandle, GameObject> HandLamps =
            new Dictionary<InteractionAnimationHandle, GameObject>();
        /// <summary>
        /// Keys of warnings already written, so a repeated failure logs only once until
        /// OnDisconnected clears the set.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();
        private static bool _overlayRegistered;

        /// <summary>
        /// Register the one overlay this verb ships. A refusal other than an already registered
        /// pack is logged once and reported as not ready; success is cached.
        /// </summary>
        internal static bool EnsurePackRegistered()
        {
            if (_overlayRegistered)
                return true;

            try
            {
                AnimationClip clip =
                    WorklightBeaconPatch.ResolveBundleClip(
                        WorklightBeaconPatch.LoadSharedThirdPersonBundle(), ObserverClipName);
                // A missing clip is not cached, so the bundle lookup runs again on the next call.
                if (clip == null)
                {
                    LogOnce("clip_missing",
                        "[WorklightBeacon] observer throw clip not found in third-person bundle; using vanilla fallback.");
                    return false;
                }

                InteractionAnimationPackDefinition pack =
                    new RuntimeInteractionPackBuilder(
                            WorklightBeaconThrowRules.PackId,
                            Plugin.Version)
                        .AddOverlayClip(
                            WorklightBeaconThrowRules.InteractionId,
                            clip,
                            options =>
                            {
                                // Upper body only; the legs keep the vanilla locomotion.
                                options.Mask = InteractionBodyMask.UpperBody;
                                options.Loop = false;
                                options.DurationSeconds = ObserverOverlayDurationSeconds;
                                options.FadeInSeconds = ObserverOverlayFadeInSeconds;
                                options.FadeOutSeconds = ObserverOverlayFadeOutSeconds;
                                options.StopOnVanillaSpecialAnimation = true;
                                options.Priority = InteractionAnimationPriority.Gameplay;
                                options.ConflictPolicy =
                                    InteractionAnimationConflictPolicy.RejectIfPriorityEqual;
                            })
                        .Build();

                // An already registered pack is treated as success, so the cache still gets set
                // when the pack outlived a reset.
                if (!LCInteractionAnimationAPI.TryRegisterRuntimePack(pack, out string reason)
                    && !string.Equals(reason, "pack_already_registered", StringComparison.OrdinalIgnoreCase))
                {
                    LogOnce("register:" + reason,
                        "[WorklightBeacon] observer overlay pack registration failed: " + reason);
                    return false;
                }

                _overlayRegistered = true;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed and reported as not ready, with the log key built from
                // the exception type so each kind warns once.
                LogOnce("register_ex:" + ex.GetType().Name,
                    "[WorklightBeacon] observer overlay pack setup failed: " + ex.Message);
                return false;
            }
        }

        internal static void OnEndOfGame()
        {
            DestroyHandLamps();
        }

        internal static void OnDisconnected()
        {
            DestroyHandLamps();
            // Clearing the flag makes the next Play register the pack again.
            _overlayRegistered = false;
            LoggedOnce.Clear();
        }

        /// <summary>
        /// Start the authored throw overlay; mount the lamp only once the overlay is live.
        /// Returns the body-hand lamp, or null when no authored overlay plays. Before that, the
        /// held item is stowed so it cannot appear beside the throw arm.
        /// </summary>
        internal static GameObject Play(PlayerControllerB player)
        {
            if (player == null)
                return null;

            // The end handler must be in place before any lamp can be recorded, or a lamp would
            // wait for the backstop instead.
            SubscribeToSessionEnds();

            // Stowing happens before the decision, so the item is stowed even when nothing is
            // played.
            WorklightBeaconPatch.StowHeldItemForThrow(player);

            // Replace an interaction from a throw whose clip had not yet finished.
            InteractionAnimationHandle active = default;
            // This goes before the decision because BodyOwnedExternally treats any active tool
            // interaction as external ownership, and a leftover throw would otherwise suppress the
            // new one.
            if (LCInteractionAnimationAPI.TryGetActiveInteraction(player, InteractionAnimationPresentationKind.TransientTool, ref active))
                LCInteractionAnimationAPI.TryStopInteraction(active, InteractionAnimationStopReason.ExternalReplacement);

            // All three arguments are evaluated first, so the pack registration is attempted even
            // when there is no body animator.
            ObserverThrow decision = WorklightBeaconThrowRules.Select(
                player.playerBodyAnimator != null,
                BodyOwnedExternally(player),
                EnsurePackRegistered());

            if (decision == ObserverThrow.Authored)
                return PlayAuthored(player);

            if (decision == ObserverThrow.Vanilla)
                WorklightBeaconPatch.PlayVanillaThrow(player);
            return null;
        }

        // Destroy a lamp this verb produced.
        internal static void ReleaseLamp(GameObject lamp)
        {
            if (lamp != null)
                UnityEngine.Object.Destroy(lamp);
        }

        private static GameObject PlayAuthored(PlayerControllerB player)
        {
            InteractionAnimationHandle handle = default;
            string reason = default;
            // Priority and conflict policy match the options the overlay was registered with.
            InteractionAnimationRequest request = new InteractionAnimationRequest
            {
                Player = player,
                PackId = WorklightBeaconThrowRules.PackId,
                InteractionId = WorklightBeaconThrowRules.InteractionId,
                Priority = InteractionAnimationPriority.Gameplay,
                ConflictPolicy = InteractionAnimationConflictPolicy.RejectIfPriorityEqual,
            };

            // A started overlay may still return a null lamp if mounting fails. The animation then
            // plays with an empty hand.
            if (LCInteractionAnimationAPI.TryStartInteraction(request, ref handle, ref reason))
                return MountBodyHandLamp(player, handle);

            // Any refusal must fall back — the hand is empty and needs its item. Readiness is
            // NOT re-asked.
            LogOnce("refused:" + reason,
                "[WorklightBeacon] observer throw animation refused: " + reason);
            if (WorklightBeaconThrowRules.AfterAuthoredStartRefused(BodyOwnedExternally(player))
                == ObserverThrow.Vanilla)
                WorklightBeaconPatch.PlayVanillaThrow(player);
            return null;
        }

        /// <summary>
        /// Someone other than vanilla already owns this body's animation. Two evidence sources:
        /// an active interaction on this body, and a body animator controller other than
        /// StartOfRound's controller for other clients. Read-only — no Animator write.
        /// </summary>
        private static bool BodyOwnedExternally(PlayerControllerB player)
        {
            InteractionAnimationHandle active = default;
            // Any active tool interaction counts, whichever pack started it.
            if (LCInteractionAnimationAPI.TryGetActiveInteraction(player, InteractionAnimationPresentationKind.TransientTool, ref active))
                return true;

            RuntimeAnimatorController otherClients =
                StartOfRound.Instance != null ? StartOfRound.Instance.otherClientsAnimatorController : null;
            // Without StartOfRound or its other-clients controller this yields false, so only a
            // live interaction can mark the body as owned.
            return otherClients != null
                && player.playerBodyAnimator != null
                && player.playerBodyAnimator.runtimeAnimatorController != otherClients;
        }

        /// <summary>
        /// The authored lamp presentation: a disposable lamp parented under the body's hand.R
        /// and seated there. Returns null if the hand bone cannot be found or no lamp could be
        /// created.
        /// </summary>
        internal static GameObject MountBodyHandLamp(PlayerControllerB player, InteractionAnimationHandle handle)
        {
            SubscribeToSessionEnds();

            Transform hand = FindBodyRightHand(player);
            if (hand == null)
            {
                LogOnce("hand_missing", "[WorklightBeacon] observer throw: the body's hand.R was not found; no hand lamp.");
                return null;
            }

            GameObject lamp = WorklightBeaconProjectile.TryCreateLamp(hand);
            // Nothing is recorded in HandLamps when no lamp is created.
            if (lamp == null)
                return null;

            // Cancel the hand's scale so the lamp keeps its own size and seat.
            Vector3 lossy = hand.lossyScale;
            // With a hand lossyScale of (2,2,2), cancel is (0.5,0.5,0.5). The lamp is halved
            // locally and its seat offset is halved too, so its world size and offset stay
            // unscaled. A zero axis clamps to 0.0001 and gives 10000.
            Vector3 cancel =
                new Vector3(
                    1f / Mathf.Max(lossy.x, MinLossyScale),
                    1f / Mathf.Max(lossy.y, MinLossyScale),
                    1f / Mathf.Max(lossy.z, MinLossyScale));

            Transform lampTransform = lamp.transform;
            lampTransform.localPosition = Vector3.Scale(HandSeatPosition, cancel);
            // Rotation is unaffected by the scale cancel and is applied as is.
            lampTransform.localEulerAngles = HandSeatEulerAngles;
            lampTransform.localScale = cancel;

            // Render the lamp on the body's layer.
            int bodyLayer = player.thisPlayerModel != null
                ? player.thisPlayerModel.gameObject.layer
                : hand.gameObject.layer;
            // Passing true includes inactive children, so parts enabled later also get the body's
            // layer.
            Transform[] seatedChildren = lamp.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < seatedChildren.Length; i++)
                seatedChildren[i].gameObject.layer = bodyLayer;

            // Backstop: the lamp never outlives the throw by more than a moment.
            UnityEngine.Object.Destroy(lamp, LampBackstopSeconds);
            // A second lamp under the same handle replaces the map entry. The earlier lamp is then
            // left to its backstop.
            HandLamps[handle] = lamp;
            return lamp;
        }

        internal static Transform FindBodyRightHand(PlayerControllerB player)
        {
            if (player == null || player.playerBodyAnimator == null)
                return null;
            // Returns null when any bone on the path is missing.
            return player.playerBodyAnimator.transform.Find(RightHandPath);
        }

        private static void SubscribeToSessionEnds()
        {
            if (_endedSubscribed)
                return;
            _endedSubscribed = true;
            LCInteractionAnimationAPI.InteractionEnded += OnInteractionEnded;
        }

        private static void OnInteractionEnded(object sender, InteractionAnimationEndedEventArgs args)
        {
            // Ends from this overlay pack and from the base beacon pack both release a lamp. Any
            // other pack is ignored.
            if (args == null
                || (!string.Equals(args.PackId, WorklightBeaconThrowRules.PackId, StringComparison.Ordinal)
                    && !string.Equals(args.PackId, "y4ngz.upgrades.worklight_beacon", StringComparison.Ordinal)))
                return;

            if (!HandLamps.TryGetValue(args.Handle, out GameObject lamp))
                return;
            // The entry is removed before the lamp is released, so a later end event for the same
            // handle does nothing.
            HandLamps.Remove(args.Handle);
            ReleaseLamp(lamp);
        }

        private static void DestroyHandLamps()
        {
            // Lamps already destroyed by the backstop compare equal to null, and ReleaseLamp skips
            // them.
            foreach (GameObject lamp in HandLamps.Values)
                ReleaseLamp(lamp);
            HandLamps.Clear();
        }

        private static void LogOnce(string key, string message)
        {
            // The key is recorded even when Plugin.Log is null, so that message is not written
            // later either.
            if (LoggedOnce.Add(key) && Plugin.Log != null)
                Plugin.Log.LogWarning(message);
        }
    }
}
