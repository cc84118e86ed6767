/*
 * Holds the rules for the walkie pose as plain functions of their inputs: which arm use blocks it,
 * whether each layer should raise, and how raise progress turns into ramp steps, clip time and
 * layer weight.
 */
using System;

namespace MelvoDex.Patches;

internal static class SupervisorWalkiePoseRules
{
	internal const float FadeShare = 0.3f;

	internal static WalkieArmUse ArmUse(bool twoHandedItem, bool twoHandedAnimation, bool zapGunMinigame, bool fieldTablet, bool ladder, bool realWalkie, bool emote, bool grenadePinPull, bool pingGesture, bool slideOrMantle, bool terminalOrLever, bool heldByEnemy, bool vehicleSeat, bool bodySession, bool firstPersonSession)
	{
		// Any busy flag takes priority over a first-person session.
		if (twoHandedItem || twoHandedAnimation || zapGunMinigame || fieldTablet || ladder || realWalkie || emote || grenadePinPull || pingGesture || slideOrMantle || terminalOrLever || heldByEnemy || vehicleSeat || bodySession)
		{
			return WalkieArmUse.LeftHandOrBody;
		}
		if (!firstPersonSession)
		{
			return WalkieArmUse.Free;
		}
		return WalkieArmUse.FirstPersonArms;
	}

	internal static bool BodyRaises(bool transmitting, bool aliveAndControlled, WalkieArmUse use)
	{
		if (transmitting && aliveAndControlled)
		{
			// First-person arm use still lets the body raise. Only a busy hand or body blocks it.
			return use != WalkieArmUse.LeftHandOrBody;
		}
		return false;
	}

	internal static bool FirstPersonRaises(bool transmitting, bool aliveAndControlled, bool localPlayer, bool bodyDrawnInFirstPerson, WalkieArmUse use)
	{
		if (transmitting && aliveAndControlled && localPlayer && !bodyDrawnInFirstPerson)
		{
			return use == WalkieArmUse.Free;
		}
		return false;
	}

	internal static float Step(float raised, bool raise, float deltaSeconds, float raiseSeconds, float lowerSeconds)
	{
		// Progress moves by elapsed time divided by the phase length and is clamped to 0..1.
		float value = (raise ? (raised + deltaSeconds / raiseSeconds) : (raised - deltaSeconds / lowerSeconds));
		return Math.Min(1f, Math.Max(0f, value));
	}

	internal static float ClipSeconds(float raised, bool raise, float raiseEndSeconds, float lowerStartSeconds, float lengthSeconds)
	{
		if (!raise)
		{
			// Lowering maps progress 1 to lower start and 0 to the clip end. Raised 0.5 with 1.0 s
			// and 1.5 s gives 1.25 s, while raising maps progress onto 0 to raise end.
			return lowerStartSeconds + (1f - raised) * (lengthSeconds - lowerStartSeconds);
		}
		return raised * raiseEndSeconds;
	}

	internal static float Weight(float raised)
	{
		float num = Math.Min(1f, Math.Max(0f, raised / 0.3f));
		// This is a smoothstep over the first 30% of progress. Raised 0.15 gives t 0.5 and weight
		// 0.5, and from 0.3 up the weight is 1.
		return num * num * (3f - 2f * num);
	}
}
