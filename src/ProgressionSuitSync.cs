/*
 * Persists the local player's equipped suit per save and mirrors every player's suit between host
 * and clients through named custom messages. Tick runs each frame. Once messaging is registered
 * and the round has unlockables, a non-host client asks the host once for a full snapshot.
 * Whenever the current save key changes, the local suit is resolved from the stored preference and
 * published. Publishing goes straight to all clients when hosting; otherwise it goes to the host,
 * which validates and rebroadcasts it. SuitsByPlayerSlot is the shared slot-to-suit cache: the
 * host prunes and backfills it before answering snapshot requests, and the reset hooks clear it.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using MelvoDex.Gui;

namespace MelvoDex;

internal static class ProgressionSuitSync
{
    private const string MsgSetServer = "ZENRIRIXProgression.SetSuitServerRpc";
    private const string MsgSetClient = "ZENRIRIXProgression.SetSuitClientRpc";
    private const string MsgRequestAllServer = "ZENRIRIXProgression.RequestAllSuitsServerRpc";
    private const string MsgSyncAllClient = "ZENRIRIXProgression.SyncAllSuitsClientRpc";

    /// <summary>
    /// Maps slot index to suit id and is written on host and clients alike whenever a suit is
    /// applied or announced; on the host it is the source of snapshot replies.
    /// </summary>
    private static readonly Dictionary<int, int> SuitsByPlayerSlot = new();
    /// <summary>
    /// Scratch list that is reused so stale keys can be collected while enumerating
    /// SuitsByPlayerSlot and removed afterwards, since the dictionary cannot change during
    /// enumeration.
    /// </summary>
    private static readonly List<int> StaleSlots = new();
    private static bool _messagesRegistered;
    /// <summary>
    /// Save key whose preference has already been restored; Tick restores once per key, and setting
    /// this to null makes the next Tick restore again.
    /// </summary>
    private static string? _restoredSaveKey;
    /// <summary>
    /// Set once per connection so a client requests the host snapshot only once.
    /// </summary>
    private static bool _requestedSnapshotForLobby;

    internal static void RegisterNetworkMessages(NetworkManager network)
    {
        // State from an earlier session is dropped before the handlers are attached.
        SuitsByPlayerSlot.Clear();
        _restoredSaveKey = null;
        _requestedSnapshotForLobby = false;

        CustomMessagingManager messages = network.CustomMessagingManager;
        // Server-bound handlers exist only on the host; client-bound ones are registered
        // everywhere but ignore traffic when running as the server.
        if (network.IsServer)
        {
            messages.RegisterNamedMessageHandler(MsgSetServer, OnSetSuitServerRpc);
            messages.RegisterNamedMessageHandler(MsgRequestAllServer, OnRequestAllSuitsServerRpc);
        }

        messages.RegisterNamedMessageHandler(MsgSetClient, OnSetSuitClientRpc);
        messages.RegisterNamedMessageHandler(MsgSyncAllClient, OnSyncAllSuitsClientRpc);
        _messagesRegistered = true;
    }

    internal static void OnStoresRepointed()
    {
        // Only the restore marker is cleared, so the next Tick re-reads the preference while the
        // slot cache is kept.
        _restoredSaveKey = null;
    }

    internal static void OnRunReset()
    {
        SuitsByPlayerSlot.Clear();
        _restoredSaveKey = null;
    }

    internal static void OnDisconnected()
    {
        SuitsByPlayerSlot.Clear();
        _messagesRegistered = false;
        _restoredSaveKey = null;
        _requestedSnapshotForLobby = false;
    }

    internal static void RemovePlayerSlot(int playerSlot)
    {
        if (playerSlot >= 0) SuitsByPlayerSlot.Remove(playerSlot);
    }

    internal static void RecordLocalEquippedSuit(int suitId)
    {
        StartOfRound? round = StartOfRound.Instance;
        if (!TryGetValidSuitName(round, suitId, out string? suitName)) return;
        // Without a current save key there is nowhere to store a preference, so nothing is
        // recorded or cached.
        if (!SaveKey.TryGetCurrent(out _)) return;

        PlayerLevelData state = PlayerLevelStore.Get();
        // The store is saved only when the name actually changes, so repeated calls with the same
        // suit cause no writes.
        if (!string.Equals(state.equippedSuitName, suitName, StringComparison.Ordinal))
        {
            state.equippedSuitName = suitName;
            PlayerLevelStore.Save();
        }

        PlayerControllerB? local = GetLocalPlayer(round);
        // Only the local cache is updated here; nothing is sent to other players.
        if (local != null) SuitsByPlayerSlot[(int)local.playerClientId] = suitId;
    }

    internal static void EquipLocalSuit(int suitId, bool playAudio, bool persistPreference = false)
    {
        StartOfRound? round = StartOfRound.Instance;
        PlayerControllerB? local = GetLocalPlayer(round);
        if (round == null || local == null || !IsValidSuit(round, suitId)) return;

        if (persistPreference) RecordLocalEquippedSuit(suitId);
        // A request for sound forces the switch even when the suit is unchanged, so the audio
        // still plays.
        if (local.currentSuitID != suitId || playAudio) ApplySuitToPlayer(local, suitId, playAudio);
        PublishLocalSuit(round, local, suitId, playAudio);
    }

    internal static void Tick()
    {
        NetworkManager? network = NetworkManager.Singleton;
        // Runs every frame, so each early return just retries on the next frame until networking,
        // registration and the round are ready.
        if (network == null || !network.IsListening || network.ShutdownInProgress) return;
        if (!network.IsServer && !network.IsConnectedClient) return;

        // When not yet registered, it relies on NamedMessageSetup.EnsureRegistered and waits a
        // frame if that reports failure.
        if (!_messagesRegistered && !NamedMessageSetup.EnsureRegistered()) return;

        StartOfRound? round = StartOfRound.Instance;
        PlayerControllerB? local = GetLocalPlayer(round);
        if (round == null || local == null || round.unlockablesList?.unlockables is not { Count: > 0 }) return;

        // This comes before the save key check, so a joining client fills in other players' suits
        // even before a save key exists.
        if (!_requestedSnapshotForLobby && !network.IsServer)
        {
            _requestedSnapshotForLobby = true;
            RequestAllSuitsFromServer();
        }

        if (!SaveKey.TryGetCurrent(out string? saveKey)) return;
        // Keys match case-insensitively; the restore runs once per distinct key.
        if (string.Equals(_restoredSaveKey, saveKey, StringComparison.OrdinalIgnoreCase)) return;

        // The key is recorded before restoring, so a restore that returns early is not attempted
        // again for the same key.
        _restoredSaveKey = saveKey;
        RestoreAndSyncLocalEquippedSuit(round, local);
    }

    internal static void RequestAllSuitsFromServer()
    {
        NetworkManager? network = NetworkManager.Singleton;
        CustomMessagingManager? messages = network?.CustomMessagingManager;
        // Only a connected non-host client asks, because the host already holds the cache that
        // answers it.
        if (network == null || messages is null || !network.IsClient || network.IsServer
            || network.ShutdownInProgress) return;

        try
        {
            using FastBufferWriter writer = new(0, Allocator.Temp);
            messages.SendNamedMessage(MsgRequestAllServer, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception ex)
        {
            // Failures are logged once per round under this key and then stay silent.
            if (LogGate.Once("MelvoDex.SuitSync.requestAll", LogScope.Round))
                Plugin.Log?.LogWarning("[ProgressionSuitSync] RequestAllSuits failed: " + ex.Message);
        }
    }

    private static void RestoreAndSyncLocalEquippedSuit(StartOfRound round, PlayerControllerB local)
    {
        SuitCatalogEntry[] catalog = BuildCatalog(round);
        PlayerLevelData state = PlayerLevelStore.Get();
        int suitId = ProgressionSuitRules.ResolveAutoRestoreSuitId(
            catalog,
            state.suits,
            state.equippedSuitName,
            local.currentSuitID);

        // Guards the case where the catalog has no usable suit and the default falls back to 0.
        if (!ProgressionSuitRules.IsValidSuitId(catalog, suitId)) return;

        if (local.currentSuitID != suitId) ApplySuitToPlayer(local, suitId, playAudio: false);
        // Published even when nothing changed locally, so other players learn the restored suit.
        PublishLocalSuit(round, local, suitId, playAudio: false);
    }

    private static void PublishLocalSuit(
        StartOfRound       round,
        PlayerControllerB  local,
        int                suitId,
        bool               playAudio)
    {
        // The local client id is used directly as the slot key.
        int slot = (int)local.playerClientId;
        if (slot >= 0) SuitsByPlayerSlot[slot] = suitId;

        NetworkManager? network = NetworkManager.Singleton;
        CustomMessagingManager? messages = network?.CustomMessagingManager;
        if (network == null || messages is null || !network.IsListening || network.ShutdownInProgress) return;

        // The host writes the value to its own player script and broadcasts it; a client instead
        // sends the suit to the host and relies on the host's rebroadcast to reach everyone else.
        if (network.IsServer)
        {
            if (round.allPlayerScripts is not null && slot >= 0 && slot < round.allPlayerScripts.Length
                && round.allPlayerScripts[slot] != null)
            {
                round.allPlayerScripts[slot].currentSuitID = suitId;
            }

            SendSetSuitToAllClients(messages, slot, suitId, playAudio);
            return;
        }

        if (!network.IsConnectedClient) return;

        try
        {
            using FastBufferWriter writer = new(sizeof(int) + sizeof(byte), Allocator.Temp);
            writer.WriteValueSafe(suitId);
            writer.WriteValueSafe((byte)(playAudio ? 1 : 0));
            messages.SendNamedMessage(MsgSetServer, NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.SuitSync.publish", LogScope.Round))
                Plugin.Log?.LogWarning("[ProgressionSuitSync] SetSuit send failed: " + ex.Message);
        }
    }

    private static void SendSetSuitToAllClients(
        CustomMessagingManager messages,
        int                   playerSlot,
        int                   suitId,
        bool                  playAudio)
    {
        using FastBufferWriter writer = new(sizeof(int) * 2 + sizeof(byte), Allocator.Temp);
        writer.WriteValueSafe(playerSlot);
        writer.WriteValueSafe(suitId);
        writer.WriteValueSafe((byte)(playAudio ? 1 : 0));
        messages.SendNamedMessageToAll(MsgSetClient, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static void OnSetSuitServerRpc(ulong senderClientId, FastBufferReader reader)
    {
        NetworkManager? network = NetworkManager.Singleton;
        CustomMessagingManager? messages = network?.CustomMessagingManager;
        StartOfRound? round = StartOfRound.Instance;
        if (network == null || messages is null || !network.IsServer || network.ShutdownInProgress
            || round?.allPlayerScripts is null) return;

        try
        {
            // A truncated payload makes ReadValueSafe throw, which is caught below and logged once
            // per sender per round.
            reader.ReadValueSafe(out int suitId);
            reader.ReadValueSafe(out byte audioByte);

            // The slot comes from the sender's client id through ClientPlayerList, not from the
            // payload, so a client can only change its own slot; an unknown sender or an invalid
            // suit drops the message.
            if (!ProgressionSuitRules.TryMapSenderToPlayerSlot(
                    round.ClientPlayerList,
                    round.allPlayerScripts.Length,
                    senderClientId,
                    out int playerSlot)
                || !IsValidSuit(round, suitId))
                return;

            bool playAudio = audioByte != 0;
            SuitsByPlayerSlot[playerSlot] = suitId;

            PlayerControllerB? target = round.allPlayerScripts[playerSlot];
            if (target != null)
            {
                PlayerControllerB? local = GetLocalPlayer(round);
                // The host's own player is skipped only when it already wears the suit;
                // currentSuitID is set either way.
                if (target != local || target.currentSuitID != suitId)
                    ApplySuitToPlayer(target, suitId, playAudio);
                target.currentSuitID = suitId;
            }

            // The rebroadcast also reaches the sender, whose client handler skips reapplying its
            // own unchanged suit.
            SendSetSuitToAllClients(messages, playerSlot, suitId, playAudio);
        }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.SuitSync.serverSet:" + senderClientId, LogScope.Round))
                Plugin.Log?.LogWarning(
                    $"[ProgressionSuitSync] malformed suit set from {senderClientId}: {ex.Message}");
        }
    }

    private static void OnSetSuitClientRpc(ulong senderClientId, FastBufferReader reader)
    {
        NetworkManager? network = NetworkManager.Singleton;
        StartOfRound? round = StartOfRound.Instance;
        // Only messages from the host are accepted, and the host ignores its own broadcast.
        if (network == null || network.IsServer || network.ShutdownInProgress
            || senderClientId != NetworkManager.ServerClientId
            || round?.allPlayerScripts is null) return;

        try
        {
            reader.ReadValueSafe(out int playerSlot);
            reader.ReadValueSafe(out int suitId);
            reader.ReadValueSafe(out byte audioByte);

            if (playerSlot < 0 || playerSlot >= round.allPlayerScripts.Length
                || !IsValidSuit(round, suitId))
                return;

            // The cache is updated even when the slot has no player object.
            SuitsByPlayerSlot[playerSlot] = suitId;

            PlayerControllerB? target = round.allPlayerScripts[playerSlot];
            if (target == null) return;

            PlayerControllerB? local = GetLocalPlayer(round);
            // The echo of the local player's own change is skipped, but a different suit from the
            // host overrides the local one.
            if (target == local && target.currentSuitID == suitId) return;

            ApplySuitToPlayer(target, suitId, audioByte != 0);
        }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.SuitSync.clientSet:" + senderClientId, LogScope.Round))
                Plugin.Log?.LogWarning(
                    $"[ProgressionSuitSync] malformed suit sync from {senderClientId}: {ex.Message}");
        }
    }

    private static void OnRequestAllSuitsServerRpc(ulong senderClientId, FastBufferReader reader)
    {
        NetworkManager? network = NetworkManager.Singleton;
        CustomMessagingManager? messages = network?.CustomMessagingManager;
        StartOfRound? round = StartOfRound.Instance;
        if (network == null || messages is null || !network.IsServer || network.ShutdownInProgress
            || round?.allPlayerScripts is null) return;

        try
        {
            // The cache is pruned and backfilled first, so the reply reflects current occupancy.
            PruneAndHydrateServerSuits(round);

            // Layout is a short entry count, then an int slot and an int suit per entry; for 3
            // entries the buffer is 2 + 24 = 26 bytes.
            int entryCount = SuitsByPlayerSlot.Count;
            using FastBufferWriter writer = new(sizeof(short) + sizeof(int) * 2 * entryCount, Allocator.Temp);
            writer.WriteValueSafe((short)entryCount);
            foreach (KeyValuePair<int, int> pair in SuitsByPlayerSlot)
            {
                writer.WriteValueSafe(pair.Key);
                writer.WriteValueSafe(pair.Value);
            }

            // Sent only to the client that asked.
            messages.SendNamedMessage(MsgSyncAllClient, senderClientId, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.SuitSync.snapshotSend:" + senderClientId, LogScope.Round))
                Plugin.Log?.LogWarning("[ProgressionSuitSync] failed to send suit snapshot: " + ex.Message);
        }
    }

    private static void OnSyncAllSuitsClientRpc(ulong senderClientId, FastBufferReader reader)
    {
        NetworkManager? network = NetworkManager.Singleton;
        StartOfRound? round = StartOfRound.Instance;
        if (network == null || network.IsServer || network.ShutdownInProgress
            || senderClientId != NetworkManager.ServerClientId
            || round?.allPlayerScripts is null) return;

        try
        {
            reader.ReadValueSafe(out short count);
            // Counts above twice the player-script array length are rejected; with 4 scripts, at
            // most 8 entries are read.
            if (count < 0 || count > round.allPlayerScripts.Length * 2) return;

            PlayerControllerB? local = GetLocalPlayer(round);

            for (int i = 0; i < count; i++)
            {
                // Both values are read before validation, so skipping an invalid entry still
                // leaves the reader at the next pair.
                reader.ReadValueSafe(out int slot);
                reader.ReadValueSafe(out int suit);

                if (slot < 0 || slot >= round.allPlayerScripts.Length || !IsValidSuit(round, suit))
                    continue;

                SuitsByPlayerSlot[slot] = suit;

                PlayerControllerB? target = round.allPlayerScripts[slot];
                if (target == null) continue;

                // once the local suit has been restored from the save, the snapshot
                // only needs to fill in the other slots.
                if (target == local && _restoredSaveKey is not null) continue;

                if (target.currentSuitID != suit)
                    ApplySuitToPlayer(target, suit, playAudio: false);
            }
        }
        catch (Exception ex)
        {
            if (LogGate.Once("MelvoDex.SuitSync.snapshotRecv:" + senderClientId, LogScope.Round))
                Plugin.Log?.LogWarning(
                    $"[ProgressionSuitSync] malformed suit snapshot from {senderClientId}: {ex.Message}");
        }
    }

    private static void PruneAndHydrateServerSuits(StartOfRound round)
    {
        Dictionary<ulong, int>? clients = round.ClientPlayerList;

        // 1. drop entries whose slot is no longer held by a live player. OnPlayerDC
        //    Harmony patch usually catches this, but defensive prune on snapshot
        //    request keeps the dict honest in case a D/C path slipped past the hook.
        foreach (int slot in SuitsByPlayerSlot.Keys)
            if (!ProgressionSuitRules.IsOccupiedSlot(clients, slot))
                StaleSlots.Add(slot);

        for (int i = 0; i < StaleSlots.Count; i++) SuitsByPlayerSlot.Remove(StaleSlots[i]);
        StaleSlots.Clear();

        // 2. backfill from live playerScripts so occupied slots that never went through
        //    our setter still appear in snapshots.
        if (clients is null || round.allPlayerScripts is null) return;

        foreach (KeyValuePair<ulong, int> pair in clients)
        {
            int slot = pair.Value;
            // For occupied slots, the live currentSuitID overwrites any cached value, so the suit
            // actually worn wins.
            if (slot < 0 || slot >= round.allPlayerScripts.Length) continue;

            PlayerControllerB? player = round.allPlayerScripts[slot];
            if (player != null && IsValidSuit(round, player.currentSuitID))
                SuitsByPlayerSlot[slot] = player.currentSuitID;
        }
    }

    internal static void ApplySuitToPlayer(PlayerControllerB? targetPlayer, int suitId, bool playAudio)
    {
        if (targetPlayer == null) return;

        StartOfRound? round = StartOfRound.Instance;
        if (!IsValidSuit(round, suitId)) return;

        PlayerControllerB? local = GetLocalPlayer(round);

        // If the game's switch throws, the material is set directly when one is available.
        try
        {
            UnlockableSuit.SwitchSuitForPlayer(targetPlayer, suitId, playAudio);
        }
        catch (Exception ex)
        {
            UnlockableItem suit = round!.unlockablesList.unlockables[suitId];
            if (suit?.suitMaterial != null && targetPlayer.thisPlayerModel != null)
            {
                targetPlayer.thisPlayerModel.material = suit.suitMaterial;
                targetPlayer.currentSuitID = suitId;
            }

            if (LogGate.Once("MelvoDex.SuitSync.switch:" + suitId, LogScope.Round))
                Plugin.Log?.LogWarning(
                    $"[ProgressionSuitSync] SwitchSuitForPlayer failed for suit {suitId}: {ex.Message}");
        }

        // Set after both paths, so the tracked id matches the request even when the fallback had
        // no material to assign.
        targetPlayer.currentSuitID = suitId;
        // The purchase menu's preview model is refreshed only for the local player.
        if (targetPlayer == local) PurchaseMenu.InvalidateEmployeePreviewModel();
    }

    private static SuitCatalogEntry[] BuildCatalog(StartOfRound round)
    {
        List<UnlockableItem>? list = round?.unlockablesList?.unlockables;
        if (list is not { Count: > 0 }) return Array.Empty<SuitCatalogEntry>();

        SuitCatalogEntry[] catalog = new SuitCatalogEntry[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            UnlockableItem entry = list[i];
            // Null entries become non-suit placeholders, so catalog positions stay aligned with
            // unlockable ids, which IsValidSuitId relies on.
            if (entry is null)
                catalog[i] = new SuitCatalogEntry(i, null, false, false, false, false);
            else
                catalog[i] = new SuitCatalogEntry(
                    i,
                    entry.unlockableName,
                    entry.unlockableType == 0,
                    entry.suitMaterial != null,
                    entry.alreadyUnlocked,
                    entry.hasBeenUnlockedByPlayer);
        }

        return catalog;
    }

    private static bool IsValidSuit(StartOfRound? round, int suitId)
    {
        List<UnlockableItem>? list = round?.unlockablesList?.unlockables;
        if (list is null || suitId < 0 || suitId >= list.Count) return false;

        UnlockableItem entry = list[suitId];
        // Same test as the catalog's IsSuit and HasMaterial: an unlockable type of 0 with a suit
        // material.
        return entry is not null && entry.unlockableType == 0 && entry.suitMaterial != null;
    }

    private static bool TryGetValidSuitName(StartOfRound? round, int suitId, out string? suitName)
    {
        suitName = null;
        if (!IsValidSuit(round, suitId)) return false;

        UnlockableItem suit = round!.unlockablesList.unlockables[suitId];
        // This formatted name is what RecordLocalEquippedSuit persists.
        suitName = SuitCatalogEntry.FormatSuitName(suit.unlockableName, suitId);
        return true;
    }

    /// <summary>
    /// Prefers the network manager's local controller and falls back to the round's.
    /// </summary>
    private static PlayerControllerB? GetLocalPlayer(StartOfRound? round) =>
        GameNetworkManager.Instance?.localPlayerController ?? round?.localPlayerController;
}
