/*
 * Turns each coin denomination into a networked, grabbable scrap prefab and its Item, then
 * registers both with DawnLib. RegisterAll runs once per session: it binds every spawn weight,
 * loads the coin assets, and only if they load does it build each denomination. Each prefab is put
 * together under an inactive, hidden holder and gets these parts: a NetworkObject whose hash is
 * derived from the denomination id, a kinematic body, 3D audio, a PhysicsProp with no scrap value,
 * a box collider fitted to the visual, and a slightly larger scan trigger. A build that throws
 * destroys what it made and rethrows to RegisterAll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using MelvoDex.Config;

namespace MelvoDex.TokenCoins;

// Builds and registers the three denominations through DawnLib. A denomination whose registration
// fails is skipped with a logged error; the rest still register.
internal static class TokenCoinRegistry
{
	/// <summary>
	/// ConfigSection groups all three spawn weight entries. The layer constants are the indices
	/// given to the prefab root and, when no layer is named "ScanNode", to the scan child.
	/// </summary>
	private const string ConfigSection = "Token Coins";
	private const int PropsLayer = 6;
	private const int ScanNodeFallbackLayer = 22;

	/// <summary>
	/// This flag is set before anything that can fail. A session whose assets fail therefore does
	/// not retry on a later call, and the StoresRepointed handler is added only once.
	/// </summary>
	private static bool _registered;

	internal static void RegisterAll()
	{
		if (_registered) return;
		_registered = true;
		SaveIdentityApi.StoresRepointed += TokenCoinNet.ForgetPending;

		// Weights are bound before the asset check, so the config entries exist even in a session
		// where nothing registers.
		var weights = new int[TokenCoinRules.Denominations.Length];
		for (var i = 0; i < weights.Length; i++)
			weights[i] = BindSpawnWeight(TokenCoinRules.Denominations[i]).Value;

		if (!TokenCoinVisual.TryLoadAssets(out var assetProblem))
		{
			Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Coin assets unusable: " + assetProblem +
			                       "; no token coin is registered or spawns this session; check the " +
			                       "package's Assets/TokenCoins folder.");
			return;
		}

		// Each denomination is built in its own try. One failure, such as a missing NetworkObject
		// hash field, still leaves the others registered.
		for (var i = 0; i < weights.Length; i++)
		{
			var denomination = TokenCoinRules.Denominations[i];
			try
			{
				BuildAndRegister(denomination, weights[i]);
			}
			catch (Exception ex)
			{
				Plugin.Log?.LogError("[MelvoDex.TokenCoins] " + denomination.ItemName + " was not registered: " +
				                     ex.Message + "; it never spawns this session; check the DawnLib lines above.");
			}
		}
	}

	private static ConfigEntry<int> BindSpawnWeight(TokenCoinDenomination denomination)
	{
		// 1 gives "1 upgrade token"; 3 gives "3 upgrade tokens".
		var worth = denomination.Tokens == 1 ? "1 upgrade token" : $"{denomination.Tokens} upgrade tokens";
		// The value is limited to 0..100, and it defaults to the denomination's
		// DefaultSpawnWeight.
		return ZENRIRIXConfigFiles.BindMigrated(ZENRIRIXConfigFiles.Progression, ConfigSection,
			TokenCoinRules.SpawnWeightKey(denomination), denomination.DefaultSpawnWeight,
			new ConfigDescription(
				"Interior scrap weight of the " + denomination.ItemName + ", a coin worth " + worth +
				": higher spawns it more often on every moon, 0 stops it spawning as moon scrap. Storage Locker " +
				"loot is set by LethalCCTV's Loot Pool. Pressing E on a coin adds its tokens to your balance; it " +
				"never takes a slot. The host's value decides. Takes effect on restart.",
				new AcceptableValueRange<int>(0, 100)));
	}

	private static void BuildAndRegister(TokenCoinDenomination denomination, int weight)
	{
		// These are declared outside the try so the catch can destroy whatever existed before a
		// later step threw.
		GameObject inactiveHolder = null;
		Item item = null;
		try
		{
			var prefab = BuildPrefab(denomination, out inactiveHolder, out var prop);
			item = BuildItem(denomination, prefab);
			// This links the prop to the Item built from the same prefab, so spawnPrefab and
			// itemProperties point at each other.
			prop.itemProperties = item;
			DawnLibCompat.FixMixerGroups(prefab);
			DawnLibCompat.RegisterNetworkPrefab(prefab);
			DawnLibCompat.RegisterScrapItem(denomination.Id, item, weight);
			TokenCoinDropOff.AddDisplayItem(denomination.Tokens, item);
			Plugin.Log?.LogInfo("[MelvoDex.TokenCoins] Registered " + denomination.ItemName + " " +
			                    $"(hash={prefab.GetComponent<NetworkObject>().GlobalObjectIdHash}): interior weight {weight}.");
		}
		catch
		{
			// Destroying the holder also destroys the prefab root parented under it. The rethrow
			// lets RegisterAll log this denomination as not registered.
			if (inactiveHolder != null) UnityEngine.Object.DestroyImmediate(inactiveHolder);
			if (item != null) UnityEngine.Object.DestroyImmediate(item);
			throw;
		}
	}

	private static GameObject BuildPrefab(TokenCoinDenomination denomination, out GameObject holder, out PhysicsProp prop)
	{
		// The holder is hidden and inactive, so the prefab root under it is inactive in the
		// hierarchy and its components do not wake while it serves as a template.
		// DontDestroyOnLoad keeps it across scene loads.
		holder = new GameObject("ZENRIRIX_" + denomination.Id + "_InactiveHolder")
		{
			hideFlags = HideFlags.HideAndDontSave
		};
		holder.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(holder);

		var root = new GameObject("ZENRIRIX_" + denomination.Id + "_Prefab");
		root.transform.SetParent(holder.transform, false);
		root.layer = PropsLayer;
		root.tag = "PhysicsProp";

		var network = root.AddComponent<NetworkObject>();
		network.SynchronizeTransform = true;
		network.SceneMigrationSynchronization = true;
		network.SpawnWithObservers = true;
		network.DontDestroyWithOwner = true;
		network.AutoObjectParentSync = true;
		// The hash is written on the fresh NetworkObject before the prefab reaches
		// RegisterNetworkPrefab.
		AssignStableNetworkHash(network, denomination.Id);

		var body = root.AddComponent<Rigidbody>();
		// A kinematic body with gravity off means Unity physics neither moves the coin nor makes
		// it fall.
		body.isKinematic = true;
		body.useGravity = false;

		var audio = root.AddComponent<AudioSource>();
		audio.playOnAwake = false;
		// The sound is fully 3D with no Doppler shift, fading logarithmically between 1 and 16
		// metres.
		audio.spatialBlend = 1f;
		audio.dopplerLevel = 0f;
		audio.rolloffMode = AudioRolloffMode.Logarithmic;
		audio.minDistance = 1f;
		audio.maxDistance = 16f;

		prop = root.AddComponent<PhysicsProp>();
		prop.grabbable = true;
		prop.grabbableToEnemies = false;
		// Zero scrap value matches the Item's zero min, max and credits, so a coin carries no sale
		// value.
		prop.scrapValue = 0;
		prop.rotateObject = false;
		prop.propBody = body;
		prop.originalScale = Vector3.one;
		// For silver this reads "Collect Silver Token (3 tokens)".
		prop.customGrabTooltip = TokenCoinRules.Prompt(denomination);

		var visual = TokenCoinVisual.Build(root, denomination);
		// The solid collider takes its centre and size from the visual's local bounds, so it
		// follows the loaded model. It is the only entry in propColliders.
		var pickupCollider = root.AddComponent<BoxCollider>();
		pickupCollider.isTrigger = false;
		pickupCollider.center = visual.LocalBounds.center;
		pickupCollider.size = visual.LocalBounds.size;
		prop.propColliders = new Collider[] { pickupCollider };
		prop.mainObjectRenderer = visual.Renderer;

		BuildScanNode(root, pickupCollider, denomination);
		// TokenCoinSpawnGuard recognises a coin by this component on the Item's spawn prefab.
		root.AddComponent<TokenCoin>().DenominationId = denomination.Id;
		return root;
	}

	private static void BuildScanNode(GameObject root, BoxCollider pickupCollider, TokenCoinDenomination denomination)
	{
		var scanObject = new GameObject("ScanNode");
		scanObject.transform.SetParent(root.transform, false);
		var scanLayer = LayerMask.NameToLayer("ScanNode");
		// NameToLayer returns -1 when no layer has that name, and then the fallback index is used.
		scanObject.layer = scanLayer >= 0 ? scanLayer : ScanNodeFallbackLayer;
		scanObject.transform.localPosition = pickupCollider.center;

		var scanCollider = scanObject.AddComponent<BoxCollider>();
		scanCollider.isTrigger = true;
		// The scan box is 0.08 larger on every axis. For example, a 0.30 x 0.05 x 0.30 pickup box
		// gives a 0.38 x 0.13 x 0.38 scan box, which encloses the solid collider.
		scanCollider.size = pickupCollider.size + Vector3.one * 0.08f;

		var scanBody = scanObject.AddComponent<Rigidbody>();
		scanBody.isKinematic = true;
		scanBody.useGravity = false;

		var scanNode = scanObject.AddComponent<ScanNodeProperties>();
		scanNode.headerText = denomination.ItemName;
		scanNode.subText = TokenCoinRules.ScanSubText(denomination);
		// The coin can be scanned from 1 to 13 units away, and only with a clear line of sight.
		scanNode.maxRange = 13;
		scanNode.minRange = 1;
		scanNode.requiresLineOfSight = true;
		scanNode.nodeType = 2;
		scanNode.creatureScanID = -1;
		scanNode.scrapValue = 0;
	}

	private static Item BuildItem(TokenCoinDenomination denomination, GameObject prefab)
	{
		// The Item is created at runtime. Like the holder, it is hidden and kept across scene
		// loads.
		var item = ScriptableObject.CreateInstance<Item>();
		item.name = "ZENRIRIX_" + denomination.Id + "_Item";
		item.itemName = denomination.ItemName;
		item.spawnPrefab = prefab;
		item.spawnPositionTypes = new List<ItemGroup>();
		item.isScrap = true;
		item.itemSpawnsOnGround = true;
		// Min, max and credits are all zero, so no sale value is rolled for a coin.
		item.minValue = 0;
		item.maxValue = 0;
		item.creditsWorth = 0;
		item.weight = 1f;
		item.twoHanded = false;
		item.twoHandedAnimation = false;
		item.canBeGrabbedBeforeGameStart = true;
		item.disallowUtilitySlot = true;
		item.isConductiveMetal = false;
		item.requiresBattery = false;
		item.canBeInspected = false;
		item.saveItemVariable = false;
		item.syncGrabFunction = false;
		item.syncUseFunction = false;
		item.syncDiscardFunction = false;
		item.syncInteractLRFunction = false;
		item.toolTips = new string[0];
		item.meshVariants = new Mesh[0];
		item.materialVariants = new Material[0];
		item.itemIcon = TokenCoinVisual.Icon(denomination);
		item.verticalOffset = 0.12f;
		item.floorYOffset = 0;
		item.restingRotation = Vector3.zero;
		item.rotationOffset = Vector3.zero;
		item.positionOffset = Vector3.zero;
		item.meshOffset = false;
		item.hideFlags = HideFlags.HideAndDontSave;
		UnityEngine.Object.DontDestroyOnLoad(item);
		return item;
	}

	// Derives a stable hash from the denomination id and writes it into the NetworkObject's
	// GlobalObjectIdHash field (or its backing field) by reflection.
	private static void AssignStableNetworkHash(NetworkObject networkObject, string id)
	{
		uint hash;
		// The MD5 of a fixed prefix plus the id is the same on every machine, so each peer
		// computes the same hash for a denomination. The first four digest bytes become the uint.
		using (var md5 = MD5.Create())
		{
			var digest = md5.ComputeHash(Encoding.UTF8.GetBytes("com.zenririx.upgrades.TokenCoin." + id));
			hash = BitConverter.ToUInt32(digest, 0);
		}
		var field = typeof(NetworkObject).GetField("GlobalObjectIdHash",
			    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
		            typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField",
			            BindingFlags.Instance | BindingFlags.NonPublic);
		// When neither field exists, this throws. BuildAndRegister rethrows it, and RegisterAll
		// logs that denomination as not registered.
		if (field == null) throw new MissingFieldException(typeof(NetworkObject).FullName, "GlobalObjectIdHash");
		field.SetValue(networkObject, hash);
	}
}
