/*
 * Registers the coins with the game the way an item library would: each network prefab with the
 * network manager as the game's network manager starts, and each scrap item in the game's item list and in every moon's interior scrap
 * pool at its weight, before the round spawns its scrap. Prefab audio is routed to the game's own sound
 * mixer group, taken from the players' item audio.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.TokenCoins;

[HarmonyPatch]
internal static class DawnLibCompat
{
	private static readonly List<GameObject> Prefabs = new List<GameObject>();
	private static readonly List<(string id, Item item, int weight)> ScrapItems = new List<(string, Item, int)>();

	internal static void FixMixerGroups(GameObject prefab) => Prefabs.Add(prefab);

	internal static void RegisterNetworkPrefab(GameObject prefab)
	{
		if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
	}

	internal static void RegisterScrapItem(string id, Item item, int weight) => ScrapItems.Add((id, item, weight));

	/// <summary>Every machine adds the network prefabs when the game's network manager starts, before any lobby's network.</summary>
	[HarmonyPatch(typeof(GameNetworkManager), "Start")]
	[HarmonyPostfix]
	private static void AfterGameNetworkManagerStart()
	{
		foreach (GameObject prefab in Prefabs) NetworkManager.Singleton?.AddNetworkPrefab(prefab);
		Plugin.Log?.LogInfo($"[MelvoDex.TokenCoins] {Prefabs.Count} network prefabs added.");
	}

	[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
	[HarmonyPrefix]
	private static void BeforeSpawnScrapInLevel()
	{
		try { if (StartOfRound.Instance != null) Apply(StartOfRound.Instance); }
		catch (Exception ex)
		{
			if (LogGate.Once("MelvoDex.TokenCoins.dawnlib", LogScope.Session))
				Plugin.Log?.LogError("[MelvoDex.TokenCoins] DawnLib: registering the coins with the round failed: " + ex.Message);
		}
	}

	internal static void Apply(StartOfRound round)
	{
		foreach (GameObject prefab in Prefabs)
		{
			foreach (AudioSource audio in prefab.GetComponentsInChildren<AudioSource>(true))
				if (audio.outputAudioMixerGroup == null) audio.outputAudioMixerGroup = GameMixerGroup(round);
		}
		foreach ((string id, Item item, int weight) in ScrapItems)
		{
			if (round.allItemsList != null && !round.allItemsList.itemsList.Contains(item)) round.allItemsList.itemsList.Add(item);
			foreach (SelectableLevel level in round.levels)
				if (level != null && weight > 0 && !level.spawnableScrap.Exists(s => s.spawnableItem == item))
					level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = weight });
		}
	}

	private static UnityEngine.Audio.AudioMixerGroup GameMixerGroup(StartOfRound round)
	{
		foreach (var player in round.allPlayerScripts)
			if (player != null && player.itemAudio != null && player.itemAudio.outputAudioMixerGroup != null)
				return player.itemAudio.outputAudioMixerGroup;
		return null;
	}
}
