/*
 * The coin pickup exchange. Pressing interact while aiming at a coin asks the host for it instead
 * of grabbing it: the request is gated (TokenCoinRequestGate) and numbered. The host gathers the
 * facts, judges them (TokenCoinRules), and on acceptance claims and despawns the coin, plays its
 * sound at the picker and answers with the tokens and a fresh grant id. The asking client pays the
 * answer into its save once, when it matches the pending request, and shows the drop-off pop-up.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.TokenCoins;

/// <summary>
/// The exchange relies on both ends registering the handlers by these same names after each network
/// start, and on the reader taking fields in exactly the order the writer put them. The one pending
/// request lives in the shared Gate, which RequestPickup fills and OnAnswerClientRpc completes.
/// Tokens reach the save only through ProgressionApi.TryApplyGrant, keyed by the host's grant id,
/// so the same answer arriving twice pays once.
/// </summary>
[HarmonyPatch]
internal static class TokenCoinNet
{
	private const string MsgPickupServer = "MelvoDex.TokenCoins.PickupServerRpc";
	private const string MsgAnswerClient = "MelvoDex.TokenCoins.AnswerClientRpc";

	/// <summary>
	/// Holds the client's one pending pickup request and is shared by RequestPickup and
	/// OnAnswerClientRpc. ForgetPending and every registration clear it, so an answer to a request
	/// from an earlier session finds nothing pending.
	/// </summary>
	private static readonly TokenCoinRequestGate Gate = new TokenCoinRequestGate();

	internal static void ForgetPending() => Gate.Clear();

	internal static void RegisterNetworkMessages(NetworkManager network)
	{
		Gate.Clear();
		var messages = network.CustomMessagingManager;
		// Only the host handles pickup requests. The answer handler is registered on every
		// machine, because the host's own player asks for coins through the same exchange.
		if (network.IsServer) messages.RegisterNamedMessageHandler(MsgPickupServer, OnPickupServerRpc);
		messages.RegisterNamedMessageHandler(MsgAnswerClient, OnAnswerClientRpc);
	}

	[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.BeginGrabObject))]
	[HarmonyPrefix]
	private static bool BeforeBeginGrabObject(PlayerControllerB __instance)
	{
		// Returning true lets the game's own grab run; this happens for other players' controllers
		// and whenever no coin is aimed at.
		if (GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController) return true;
		var coin = TokenCoin.FindAimedAt(__instance);
		if (coin == null) return true;
		RequestPickup(coin);
		// Returning false skips the original grab, so the coin never becomes a held item on this
		// machine.
		return false;
	}

	internal static TokenCoinBegin? RequestPickup(TokenCoin coin)
	{
		var network = NetworkManager.Singleton;
		// There is no request without a running client, registered messages and a current save
		// key. A joined client whose host identity is still pending has no key, so it cannot ask
		// yet.
		if (network == null || !network.IsClient || !NamedMessageSetup.EnsureRegistered() || !SaveKey.TryGetCurrent(out var saveKey))
			return null;
		var coinId = coin.Grabbable.NetworkObjectId;
		// The save key is stored with the request, so an answer that arrives after the save
		// changed can be told apart. Debounced and Busy return here without sending anything.
		var begin = Gate.TryBegin(coinId, saveKey, Time.unscaledTime, out var request);
		if (begin != TokenCoinBegin.Started) return begin;
		// The buffer is sized for exactly the coin id and the request number.
		using var writer = new FastBufferWriter(sizeof(ulong) + sizeof(uint), Allocator.Temp);
		writer.WriteValueSafe(coinId);
		writer.WriteValueSafe(request);
		network.CustomMessagingManager.SendNamedMessage(MsgPickupServer, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
		return begin;
	}

	private static void OnPickupServerRpc(ulong senderClientId, FastBufferReader reader)
	{
		var network = NetworkManager.Singleton;
		var round = StartOfRound.Instance;
		if (network == null || !network.IsServer || round == null) return;
		try
		{
			reader.ReadValueSafe(out ulong coinId);
			reader.ReadValueSafe(out uint request);
			var coin = Find(coinId);
			// A sender that maps to no player slot leaves picker null, and the facts then report
			// SenderFound false.
			var picker = ProgressionSuitRules.TryMapSenderToPlayerSlot(round.ClientPlayerList, round.allPlayerScripts.Length, senderClientId, out var slot)
				? round.allPlayerScripts[slot] : null;
			var facts = new TokenCoinFacts
			{
				CoinFound = coin != null,
				SenderFound = picker != null,
				SenderAlive = picker != null && !picker.isPlayerDead,
				SenderControlled = picker != null && picker.isPlayerControlled,
				Held = coin != null && coin.Grabbable.isHeld,
				Claimed = coin != null && coin.Claimed,
				Distance = coin != null && picker != null ? Vector3.Distance(picker.transform.position, coin.transform.position) : float.NaN,
				GrabDistance = picker != null ? picker.grabDistance : TokenCoinRules.VanillaGrabDistance
			};
			// Each answer carries a new Guid as its grant id, and a missing coin passes a null
			// denomination.
			var answer = TokenCoinRules.HostAnswer(TokenCoinRules.Judge(facts), coin != null ? coin.DenominationId : null, Guid.NewGuid());
			if (answer.Verdict == TokenCoinVerdict.Accepted)
			{
				coin.Claimed = true;
				// The pickup sound is played from here only when the picker is not the host's own
				// player.
				if (picker != round.localPlayerController) TokenCoinSound.PlayAt(picker, coin.DenominationId);
				coin.Grabbable.NetworkObject.Despawn();
			}
			using var writer = new FastBufferWriter(64, Allocator.Temp);
			writer.WriteValueSafe(coinId);
			writer.WriteValueSafe(request);
			writer.WriteValueSafe((byte)answer.Verdict);
			writer.WriteValueSafe(answer.Tokens);
			writer.WriteValueSafe(answer.GrantId);
			// An answer is sent for rejections too, so the asking client's pending request is
			// completed either way.
			network.CustomMessagingManager.SendNamedMessage(MsgAnswerClient, senderClientId, writer, NetworkDelivery.ReliableSequenced);
		}
		catch (Exception ex)
		{
			// The warning is logged once per sender per round.
			if (LogGate.Once("MelvoDex.TokenCoins.pickup:" + senderClientId, LogScope.Round))
				Plugin.Log?.LogWarning($"[MelvoDex.TokenCoins] Malformed coin request from {senderClientId}: {ex.Message}");
		}
	}

	private static void OnAnswerClientRpc(ulong senderClientId, FastBufferReader reader)
	{
		try
		{
			reader.ReadValueSafe(out ulong coinId);
			reader.ReadValueSafe(out uint request);
			reader.ReadValueSafe(out byte verdict);
			reader.ReadValueSafe(out int tokens);
			reader.ReadValueSafe(out string grantId);
			// The result is ignored on purpose: whatever key comes back, possibly null, goes to
			// Complete, which reports Pending, NotPending or SaveChanged.
			SaveKey.TryGetCurrent(out var saveKey);
			var match = Gate.Complete(coinId, request, saveKey);
			var answer = new TokenCoinAnswer((TokenCoinVerdict)verdict, tokens, grantId);
			if (!TokenCoinRules.Pays(senderClientId == NetworkManager.ServerClientId, match, answer))
			{
				Plugin.Log?.LogInfo($"[MelvoDex.TokenCoins] Coin not paid: {answer.Verdict}, {match}.");
				return;
			}
			// Because a grant id is paid once per save, a repeated answer adds no tokens and shows
			// no second pop-up.
			if (ProgressionApi.TryApplyGrant(answer.GrantId, answer.Tokens)) TokenCoinDropOff.Show(answer.Tokens);
		}
		catch (Exception ex)
		{
			if (LogGate.Once("MelvoDex.TokenCoins.answer", LogScope.Round))
				Plugin.Log?.LogWarning("[MelvoDex.TokenCoins] Malformed coin answer: " + ex.Message);
		}
	}

	private static TokenCoin Find(ulong coinId)
	{
		// Coins that are no longer spawned are skipped, so a despawned coin reads as missing.
		foreach (var coin in UnityEngine.Object.FindObjectsOfType<TokenCoin>())
			if (coin.Grabbable != null && coin.Grabbable.IsSpawned && coin.Grabbable.NetworkObjectId == coinId) return coin;
		return null;
	}
}
