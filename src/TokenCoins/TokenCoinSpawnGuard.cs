/*
 * Works at patch time on RoundManager.SpawnScrapInLevel and at run time in SingleItemOrNone. If
 * any match step fails, the method is handed back unchanged with a logged reason. LocalSlot and
 * LoadFrom let the patch read, and load again, whichever local-variable form the store used. At
 * run time the decision comes from TokenCoinRules.SingleItemDayIndex, and a pick counts as a coin
 * when its spawn prefab has a TokenCoin component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MelvoDex.TokenCoins;

/// <summary>
///     Keeps a coin out of a single-item day: when the day's single scrap pick lands on a coin, the
///     pick is reset to -1 and the level spawns normal scrap instead.
/// </summary>
[HarmonyPatch]
internal static class TokenCoinSpawnGuard
{
	private static readonly ConstructorInfo ScrapListConstructor =
		AccessTools.Constructor(typeof(List<Item>), Type.EmptyTypes);

	private static readonly MethodInfo GuardMethod =
		AccessTools.Method(typeof(TokenCoinSpawnGuard), nameof(SingleItemOrNone));

	/// <summary>
	///     Finds RoundManager.SpawnScrapInLevel's `int num3 = -1` store, checks that the scrap loop
	///     tests that local against -1, and routes it through SingleItemOrNone right before the scrap
	///     list is built.
	/// </summary>
	[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
	[HarmonyTranspiler]
	private static IEnumerable<CodeInstruction> SpawnScrapInLevel_Transpiler(
		IEnumerable<CodeInstruction> instructions)
	{
		// The first ldc.i4.m1 directly followed by any stloc form is taken as the initialiser.
		var matcher = new CodeMatcher(instructions)
			.MatchStartForward(
				new CodeMatch(OpCodes.Ldc_I4_M1),
				new CodeMatch(instruction => instruction.IsStloc()));
		if (matcher.IsInvalid) return NotApplied(matcher, "no 'int num3 = -1' store");

		// The matcher still sits on the ldc.i4.m1, so offset 1 is the store.
		var store = matcher.InstructionAt(1);
		var local = LocalSlot(store);

		// The search continues onward from that store. The new code goes right before this
		// constructor.
		matcher.MatchStartForward(new CodeMatch(OpCodes.Newobj, ScrapListConstructor));
		if (matcher.IsInvalid) return NotApplied(matcher, "no 'new List<Item>()' after it");

		var from = matcher.Pos;
		var instructionList = matcher.Instructions();
		var loopTest = false;
		// This scans from the constructor onward for a load of the same slot followed by -1. local
		// is -1 when the store's operand form was unreadable.
		for (var i = from; i < instructionList.Count - 1 && !loopTest; i++)
			loopTest = instructionList[i].IsLdloc() && LocalSlot(instructionList[i]) == local &&
			           instructionList[i + 1].opcode == OpCodes.Ldc_I4_M1;
		if (local < 0 || !loopTest)
			return NotApplied(matcher, "the -1 store is not the index the scrap loop tests");

		var load = new CodeInstruction(OpCodes.Ldarg_0);
		// Labels move to the new first instruction, so branches that targeted the constructor now
		// run the guard first.
		load.MoveLabelsFrom(matcher.Instruction);
		// This pushes this (the RoundManager) and the index, calls the guard, and stores the
		// result back into the same slot. The stack is left as it was before the constructor.
		matcher.Insert(load, LoadFrom(store), new CodeInstruction(OpCodes.Call, GuardMethod),
			new CodeInstruction(store.opcode, store.operand));
		return matcher.InstructionEnumeration();
	}

	/// <summary>
	///     Turns a single-item pick that landed on a coin into -1. Plain -1 stays, and any failure
	///     keeps vanilla's pick.
	/// </summary>
	internal static int SingleItemOrNone(RoundManager round, int index)
	{
		if (index == -1) return index;
		try
		{
			var level = round.currentLevel;
			var entries = level != null ? level.spawnableScrap : null;
			// An out-of-range index finds no entry, counts as not a coin, and is returned
			// unchanged.
			var picked = entries != null && index >= 0 && index < entries.Count ? entries[index] : null;
			var item = picked != null ? picked.spawnableItem : null;
			var pickedIsCoin = item != null && item.spawnPrefab != null &&
			                   item.spawnPrefab.TryGetComponent<TokenCoin>(out _);
			var result = TokenCoinRules.SingleItemDayIndex(index, pickedIsCoin);
			// The result differs only when the pick is a coin, so item is non-null in this
			// message.
			if (result != index)
				Plugin.Log?.LogInfo("[MelvoDex.TokenCoins] Single-item day picked " + item.itemName + "; the day " +
				                   "spawns normal scrap instead; coins never fill a level.");
			return result;
		}
		catch (Exception ex)
		{
			Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Single-item day check failed: " + ex.Message +
			                       "; vanilla's pick stands; check the moon's scrap pool.");
			return index;
		}
	}

	private static IEnumerable<CodeInstruction> NotApplied(CodeMatcher matcher, string reason)
	{
		Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Single-item day guard not applied (" + reason + "); a " +
		                       "single-item day can pick a coin; check mods that transpile " +
		                       "RoundManager.SpawnScrapInLevel.");
		// No edit exists yet when this runs, so rewinding yields the original instructions.
		return matcher.Start().InstructionEnumeration();
	}

	private static int LocalSlot(CodeInstruction instruction)
	{
		var opcode = instruction.opcode;
		// Short forms carry the slot in the opcode itself. The others carry a LocalBuilder or a
		// plain index as operand.
		if (opcode == OpCodes.Stloc_0 || opcode == OpCodes.Ldloc_0) return 0;
		if (opcode == OpCodes.Stloc_1 || opcode == OpCodes.Ldloc_1) return 1;
		if (opcode == OpCodes.Stloc_2 || opcode == OpCodes.Ldloc_2) return 2;
		if (opcode == OpCodes.Stloc_3 || opcode == OpCodes.Ldloc_3) return 3;
		switch (instruction.operand)
		{
			case LocalBuilder builder: return builder.LocalIndex;
			case byte small: return small;
			case short signed: return signed;
			case ushort unsigned: return unsigned;
			case int wide: return wide;
			// -1 marks an operand this cannot read, and the transpiler then gives up.
			default: return -1;
		}
	}

	private static CodeInstruction LoadFrom(CodeInstruction store)
	{
		var opcode = store.opcode;
		if (opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
		if (opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
		if (opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
		if (opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
		// Other stores map to their load with the same operand: stloc.s to ldloc.s, and anything
		// else to ldloc.
		return new CodeInstruction(opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc, store.operand);
	}
}
