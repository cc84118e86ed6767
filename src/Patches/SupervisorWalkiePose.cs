/*
 * Each frame, this code decides for every player slot whether the held walkie should be raised on
 * the third-person body and on the local first-person view. Each slot runs one looping overlay
 * interaction, and its two clips are moved to set times by hand instead of playing. Update loads
 * the manifest and clips once, and UpdateSlots works out the raise flags through
 * SupervisorWalkiePoseRules. Drive then starts, advances or ends each slot's interaction. Raise
 * progress for each slot lives in a resizable SlotTrack array. A shared count of live interactions
 * keeps updates running while poses lower after speech ends, and any thrown exception sets a
 * lasting failed flag and ends every interaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace MelvoDex.Patches;

/// <summary>
/// Raises the held walkie for players who are transmitting. The third-person layer and the
/// first-person-rig layer ride one mask-free overlay interaction as clips 0 and 1. The manifest
/// and the bundle are loaded beside the DLL. A missing clip, a rig missing a keyed transform, or
/// Interactions being absent leaves the walkie posed by nothing; voice and clicks are not affected.
/// </summary>
internal static class SupervisorWalkiePose
{
	private const string ManifestFile = "zenririx-supervisor-walkie.manifest.json";

	private const int BodyLayerIndex = 0;

	private const int FirstPersonLayerIndex = 1;

	/// <summary>
	/// Number of slots holding a valid interaction handle. Drive raises it, Drive and End lower it,
	/// and it never goes below zero.
	/// </summary>
	private static int _activeCount;

	/// <summary>
	/// Loading runs once. Later calls reuse its outcome, even after a failed load.
	/// </summary>
	private static bool _loadAttempted;

	private static bool _failed;

	private static bool _layerFailureLogged;

	private static PoseClip? _body;

	private static PoseClip? _firstPerson;

	/// <summary>
	/// Clip times from the manifest, in seconds, checked on load so that 0 &lt; raise end &lt;=
	/// lower start &lt; length. Clip time up to raise end lifts the walkie, and clip time from
	/// lower start to length puts it down.
	/// </summary>
	private static float _raiseEndSeconds;

	private static float _lowerStartSeconds;

	private static float _lengthSeconds;

	/// <summary>
	/// One entry per player index. The array grows to match the player array and never shrinks.
	/// </summary>
	private static SlotTrack[] _tracks = Array.Empty<SlotTrack>();

	/// <summary>
	/// Keyed paths of both clips, body first and then first person, passed as custom bone paths
	/// when an interaction starts.
	/// </summary>
	private static string[] _combinedKeyedPaths = Array.Empty<string>();

	internal static void Update(PlayerControllerB[] players, bool[] transmitting, int transmittingCount)
	{
		// When nobody is transmitting, work continues while any slot still has a live interaction,
		// so raised poses can lower and end.
		if (!_failed && (transmittingCount != 0 || _activeCount != 0))
		{
			try
			{
				if (EnsureLoaded())
				{
					UpdateSlots(players, transmitting);
				}
			}
			catch (Exception e)
			{
				Fail(e);
				// After the first exception every slot is ended, and the failed flag keeps Update
				// from running again.
				Clear();
			}
		}
	}

	private static void UpdateSlots(PlayerControllerB[] players, bool[] transmitting)
	{
		// Covers the current players and any longer track array, so slots past the end of the
		// player list still get ended.
		int slotCount = Math.Max(players?.Length ?? 0, _tracks.Length);
		if (_tracks.Length < slotCount)
		{
			Array.Resize(ref _tracks, slotCount);
		}
		PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
		for (int i = 0; i < slotCount; i++)
		{
			bool transmits = i < transmitting.Length && transmitting[i];
			// A slot that is neither transmitting nor holding an interaction needs no work.
			if (!transmits && !_tracks[i].Handle.IsValid)
			{
				continue;
			}
			PlayerControllerB player = players != null && i < players.Length ? players[i] : null;
			Animator animator = player != null ? player.playerBodyAnimator : null;
			// A missing player or body animator ends the slot's interaction, if it has one.
			if (animator == null)
			{
				End(ref _tracks[i]);
				continue;
			}
			bool playing = player.isPlayerControlled && !player.isPlayerDead;
			// Arm use is only looked up for a live, controlled, transmitting player. In every
			// other case the raise rules return false anyway.
			WalkieArmUse use = transmits & playing ? ArmUse(player) : WalkieArmUse.Free;
			bool bodyRaises = SupervisorWalkiePoseRules.BodyRaises(transmits, playing, use);
			bool isLocal = player == localPlayer;
			// Only the local transmitting player is asked whether the body is drawn in first
			// person. When it is, the first-person layer stays down.
			bool bodyDrawnInFirstPerson = transmits && isLocal && MelvoDex.Effects.SlideAnimationBridge.IsFirstPersonViewLocalBodyShown();
			bool fpRaises = SupervisorWalkiePoseRules.FirstPersonRaises(transmits, playing, isLocal, bodyDrawnInFirstPerson, use);
			Drive(ref _tracks[i], player, animator, bodyRaises, fpRaises);
		}
	}

	/// <summary>
	/// Ends every slot, catching each slot's exception so the rest still end. It also resets the
	/// rig flag so rigs are checked again on the next start.
	/// </summary>
	internal static void Clear()
	{
		for (int i = 0; i < _tracks.Length; i++)
		{
			EndGuarded(ref _tracks[i]);
			_tracks[i].RigLacksKeyedPath = false;
		}
	}

	private static void EndGuarded(ref SlotTrack track)
	{
		try
		{
			End(ref track);
		}
		catch (Exception e)
		{
			Fail(e);
		}
	}

	/// <summary>
	/// Logs only the first failure. The flag then stays set for the rest of the session.
	/// </summary>
	private static void Fail(Exception e)
	{
		if (!_failed)
		{
			_failed = true;
			Plugin.Log?.LogWarning("[Command Net] the walkie hand pose failed and stays off until the game restarts; voice and clicks are not affected: " + e);
		}
	}

	private static void Drive(ref SlotTrack track, PlayerControllerB player, Animator animator, bool bodyRaises, bool fpRaises)
	{
		// An interaction that ended elsewhere is dropped without a stop call. The ramps reset so a
		// new interaction starts from lowered.
		if (track.Handle.IsValid && !LCInteractionAnimationAPI.IsInteractionActive(track.Handle))
		{
			track.Handle = InteractionAnimationHandle.Empty;
			track.BodyRaised = 0f;
			track.FirstPersonRaised = 0f;
			if (_activeCount > 0)
			{
				_activeCount--;
			}
		}
		if (!track.Handle.IsValid)
		{
			if (!bodyRaises && !fpRaises)
			{
				return;
			}
			// A rig already found lacking a path is not checked again until Clear, so the
			// transform search runs at most once per slot.
			if (track.RigLacksKeyedPath || !LCInteractionAnimationAPI.IsInitialized)
			{
				return;
			}
			// The body clip always plays as clip 0, so its paths are always required. The
			// first-person paths only matter when that layer will raise.
			if (!HasAllKeyedPaths(animator.transform, _body.KeyedPaths))
			{
				track.RigLacksKeyedPath = true;
				if (!_layerFailureLogged)
				{
					_layerFailureLogged = true;
					Plugin.Log?.LogWarning("[Command Net] walkie pose " + _body.Clip.name + " keys a transform this player rig lacks; that pose is not shown.");
				}
				return;
			}
			if (fpRaises && !HasAllKeyedPaths(animator.transform, _firstPerson.KeyedPaths))
			{
				track.RigLacksKeyedPath = true;
				if (!_layerFailureLogged)
				{
					_layerFailureLogged = true;
					Plugin.Log?.LogWarning("[Command Net] walkie pose " + _body.Clip.name + " keys a transform this player rig lacks; that pose is not shown.");
				}
				return;
			}
			// With playback speed zero the clips do not advance on their own. The time and weight
			// of each layer are set every frame below.
			PlayClipOptions options = new PlayClipOptions
			{
				Clips = new[] { _body.Clip, _firstPerson.Clip },
				Mask = (InteractionBodyMask)0,
				CustomBonePaths = _combinedKeyedPaths,
				Loop = true,
				FadeInSeconds = 0f,
				FadeOutSeconds = 0f,
				PlaybackSpeed = 0f,
				StopOnVanillaSpecialAnimation = true,
				Priority = (InteractionAnimationPriority)100,
				ConflictPolicy = (InteractionAnimationConflictPolicy)0
			};
			// If the start is refused, the slot stays empty and the next frame tries again.
			if (!LCInteractionAnimationAPI.TryPlayClip(player, options, out InteractionAnimationHandle handle, out _))
			{
				return;
			}
			track.Handle = handle;
			track.BodyRaised = 0f;
			track.FirstPersonRaised = 0f;
			_activeCount++;
		}
		// Lowering uses the clip's tail. With lower start 1.0 s and length 1.5 s, a full lower
		// lasts 0.5 s.
		float lowerSeconds = _lengthSeconds - _lowerStartSeconds;
		// Both ramps move every frame, and raising takes the raise-end span. With raise end 0.4 s
		// and 0.02 s frames, each frame adds 0.05.
		track.BodyRaised = SupervisorWalkiePoseRules.Step(track.BodyRaised, bodyRaises, Time.deltaTime, _raiseEndSeconds, lowerSeconds);
		track.FirstPersonRaised = SupervisorWalkiePoseRules.Step(track.FirstPersonRaised, fpRaises, Time.deltaTime, _raiseEndSeconds, lowerSeconds);
		// The interaction ends only once neither layer wants to raise and both ramps have reached
		// zero.
		if (!bodyRaises && !fpRaises && track.BodyRaised <= 0f && track.FirstPersonRaised <= 0f)
		{
			End(ref track);
			return;
		}
		// Layer 0 is the body and layer 1 the first-person rig, matching the clip order given at
		// start.
		float bodySeconds = SupervisorWalkiePoseRules.ClipSeconds(track.BodyRaised, bodyRaises, _raiseEndSeconds, _lowerStartSeconds, _lengthSeconds);
		float bodyWeight = SupervisorWalkiePoseRules.Weight(track.BodyRaised);
		LCInteractionAnimationAPI.TrySetOverlayClipTime(track.Handle, bodySeconds, BodyLayerIndex);
		LCInteractionAnimationAPI.TrySetOverlayLayerWeight(track.Handle, BodyLayerIndex, bodyWeight);
		float firstPersonSeconds = SupervisorWalkiePoseRules.ClipSeconds(track.FirstPersonRaised, fpRaises, _raiseEndSeconds, _lowerStartSeconds, _lengthSeconds);
		float firstPersonWeight = SupervisorWalkiePoseRules.Weight(track.FirstPersonRaised);
		LCInteractionAnimationAPI.TrySetOverlayClipTime(track.Handle, firstPersonSeconds, FirstPersonLayerIndex);
		LCInteractionAnimationAPI.TrySetOverlayLayerWeight(track.Handle, FirstPersonLayerIndex, firstPersonWeight);
	}

	private static void End(ref SlotTrack track)
	{
		// The track is cleared before the stop call, so the counter and ramps are already reset if
		// stopping throws.
		InteractionAnimationHandle handle = track.Handle;
		if (handle.IsValid)
		{
			track.Handle = InteractionAnimationHandle.Empty;
			track.BodyRaised = 0f;
			track.FirstPersonRaised = 0f;
			if (_activeCount > 0)
			{
				_activeCount--;
			}
			// Skips the stop when the interaction has already ended elsewhere.
			if (LCInteractionAnimationAPI.IsInteractionActive(handle))
			{
				LCInteractionAnimationAPI.TryStopInteraction(handle, (InteractionAnimationStopReason)0);
			}
		}
	}

	/// <summary>
	/// Returns false for a null root or path list. Otherwise every path must resolve under the root
	/// through Transform.Find.
	/// </summary>
	private static bool HasAllKeyedPaths(Transform? root, string[]? keyedPaths)
	{
		if (root == null || keyedPaths == null)
		{
			return false;
		}
		for (int i = 0; i < keyedPaths.Length; i++)
		{
			if (root.Find(keyedPaths[i]) == null)
			{
				return false;
			}
		}
		return true;
	}

	private static WalkieArmUse ArmUse(PlayerControllerB player)
	{
		// Only the bool results of the two session queries are passed on. The query with kind 1
		// fills the bodySession parameter and the one with kind 0 fills firstPersonSession.
		return SupervisorWalkiePoseRules.ArmUse(player.twoHanded, player.twoHandedAnimation, player.inShockingMinigame, FieldOperationsTabletPatch.IsTabletActiveForPlayer(player), player.isClimbingLadder, CommandNetPatch.IsTransmittingOnRealWalkie(player), player.performingEmote, player.doingUpperBodyEmote > 0f, ForemanGesturePack.IsActive(player), MelvoDex.Effects.SlideAnimationBridge.IsActive(player), player.inSpecialInteractAnimation, player.inAnimationWithEnemy != null, player.inVehicleAnimation, LCInteractionAnimationAPI.TryGetActiveInteraction(player, (InteractionAnimationPresentationKind)1, out _), LCInteractionAnimationAPI.TryGetActiveInteraction(player, (InteractionAnimationPresentationKind)0, out _));
	}

	private static bool EnsureLoaded()
	{
		if (_loadAttempted)
		{
			// Success is remembered through the body clip, which is only set when the whole load
			// succeeds.
			return _body != null;
		}
		_loadAttempted = true;
		try
		{
			string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
			string path = Path.Combine(folder, ManifestFile);
			if (!File.Exists(path))
			{
				Plugin.Log?.LogWarning("[Command Net] zenririx-supervisor-walkie.manifest.json is missing beside the DLL; the walkie shows no pose.");
				return false;
			}
			ManifestShape manifest = JsonUtility.FromJson<ManifestShape>(File.ReadAllText(path));
			// The negated comparisons also reject NaN times. For example, 0.4, 1.0, 1.5 passes,
			// while 0.4, 0.3, 1.5 fails because lowering would start before raising ends.
			if (manifest == null || !(0f < manifest.raiseEndSeconds) || !(manifest.raiseEndSeconds <= manifest.lowerStartSeconds) || !(manifest.lowerStartSeconds < manifest.lengthSeconds))
			{
				Plugin.Log?.LogWarning("[Command Net] zenririx-supervisor-walkie.manifest.json has no usable raise, hold and lower times; the walkie shows no pose.");
				return false;
			}
			AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(folder, manifest.bundle));
			if (bundle == null)
			{
				Plugin.Log?.LogWarning("[Command Net] " + manifest.bundle + " could not be loaded beside the DLL; the walkie shows no pose.");
				return false;
			}
			PoseClip body = Resolve(bundle, manifest.body);
			PoseClip firstPerson = Resolve(bundle, manifest.firstPerson);
			// Unloading with false frees the bundle but keeps the two clips already loaded from
			// it.
			bundle.Unload(false);
			if (body == null || firstPerson == null)
			{
				Plugin.Log?.LogWarning("[Command Net] " + manifest.bundle + " lacks a clip its manifest names; the walkie shows no pose.");
				return false;
			}
			List<string> keyedPaths = new List<string>(body.KeyedPaths.Length + firstPerson.KeyedPaths.Length);
			keyedPaths.AddRange(body.KeyedPaths);
			keyedPaths.AddRange(firstPerson.KeyedPaths);
			// The statics are written only after every check passes, so a failed load sets none of
			// them.
			_raiseEndSeconds = manifest.raiseEndSeconds;
			_lowerStartSeconds = manifest.lowerStartSeconds;
			_lengthSeconds = manifest.lengthSeconds;
			_firstPerson = firstPerson;
			_body = body;
			_combinedKeyedPaths = keyedPaths.ToArray();
			return true;
		}
		catch (Exception ex)
		{
			Plugin.Log?.LogWarning("[Command Net] walkie pose assets could not be read: " + ex.Message + "; the walkie shows no pose.");
			return false;
		}
	}

	/// <summary>
	/// Returns null when the entry, its clip name or its keyed paths are missing or empty, or when
	/// the bundle has no clip by that name.
	/// </summary>
	private static PoseClip? Resolve(AssetBundle bundle, ManifestClip? shape)
	{
		if (shape == null || string.IsNullOrEmpty(shape.clip) || shape.keyedPaths == null || shape.keyedPaths.Length == 0)
		{
			return null;
		}
		AnimationClip clip = bundle.LoadAsset<AnimationClip>(shape.clip);
		if (clip == null)
		{
			return null;
		}
		return new PoseClip
		{
			Clip = clip,
			KeyedPaths = shape.keyedPaths
		};
	}

	private sealed class PoseClip
	{
		internal AnimationClip Clip;

		internal string[] KeyedPaths;
	}

	[Serializable]
	private sealed class ManifestShape
	{
		public float raiseEndSeconds;

		public float lowerStartSeconds;

		public float lengthSeconds;

		public string bundle = string.Empty;

		public ManifestClip body = new ManifestClip();

		public ManifestClip firstPerson = new ManifestClip();
	}

	[Serializable]
	private sealed class ManifestClip
	{
		public string clip = string.Empty;

		public string[] keyedPaths = Array.Empty<string>();
	}

	/// <summary>
	/// Per-slot state: the live interaction, each layer's raise progress from 0 (down) to 1 (up),
	/// and whether this rig lacks a keyed transform.
	/// </summary>
	private struct SlotTrack
	{
		internal InteractionAnimationHandle Handle;

		internal float BodyRaised;

		internal float FirstPersonRaised;

		internal bool RigLacksKeyedPath;
	}
}
