// Stand-in for the co-op game's own classes (Assembly-CSharp): players, the round, the HUD, items,
// suits, the quick menu and the network manager. The methods that MelvoDex patches are here, kept
// out of inlining so that Harmony can patch them; each does the plain state change its name says.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool hasBegunSpectating;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool isGrabbingObjectAnimation;
        public bool isHoldingObject;
        public bool performingEmote;
        public bool inSpecialInteractAnimation;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public int currentSuitID;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public QuickMenuManager quickMenuManager;
        public Animator playerBodyAnimator;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public float carryWeight = 1f;
        public float grabDistance = 3f;
        public GrabbableObject currentlyGrabbingObject;
        public bool grabbedObjectValidated;
        public Coroutine grabObjectCoroutine;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool inShockingMinigame;
        public bool isClimbingLadder;
        public float doingUpperBodyEmote;
        public EnemyAI inAnimationWithEnemy;
        public bool inVehicleAnimation;
        public bool isHostPlayerObject;
        public bool isTestingPlayer;
        public float timeSinceStartingEmote = 1f;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool queueDiscardObject;
        public AudioSource itemAudio;
        public TextMeshProUGUI cursorTip;

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null) =>
            playerBodyAnimator?.SetBool("GrabSpecial", setTrue);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() => isPlayerControlled = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
        }

        /// <summary>The grabbable the player looks at within grab distance, as the game's interact ray finds it.</summary>
        public GrabbableObject HoveredGrabbable()
        {
            Transform view = gameplayCamera != null ? gameplayCamera.transform : transform;
            GrabbableObject best = null;
            float bestSide = 0.5f * 0.5f;
            // Picks the item nearest the view line, within half a unit of it, by scanning every
            // grabbable rather than casting a physics ray, so walls and other colliders never
            // block the pick as they would for the game's raycast.
            foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
            {
                if (!item.grabbable || item.isHeld) continue;
                Vector3 to = item.transform.position - view.position;
                float along = Vector3.Dot(view.forward, to);
                float side = (to - view.forward * along).sqrMagnitude;
                if (along > 0f && along <= grabDistance && side <= bestSide) { best = item; bestSide = side; }
            }
            return best;
        }

        /// <summary>The hover tip: the looked-at item's own tooltip, or the plain grab prompt.</summary>
        private void Update()
        {
            if (cursorTip == null || !isPlayerControlled) return;
            GrabbableObject hovered = HoveredGrabbable();
            cursorTip.text = hovered == null ? "" : string.IsNullOrEmpty(hovered.customGrabTooltip) ? "Grab : [E]" : hovered.customGrabTooltip;
        }

        /// <summary>The interact key: the looked-at item is grabbed once the grab animation has run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            GrabbableObject item = HoveredGrabbable();
            if (item == null) return;
            isGrabbingObjectAnimation = true;
            currentlyGrabbingObject = item;
            grabbedObjectValidated = false;
            grabObjectCoroutine = StartCoroutine(GrabAfterAnimation(item));
        }

        private System.Collections.IEnumerator GrabAfterAnimation(GrabbableObject item)
        {
            yield return new WaitForSeconds(0.1f);
            grabbedObjectValidated = true;
            grabObjectCoroutine = null;
            currentlyGrabbingObject = null;
            if (item != null) GrabObject(item);
        }

        /// <summary>Host hook: the player picks <paramref name="item"/> up into the first free slot.</summary>
        public void GrabObject(GrabbableObject item)
        {
            int slot = Array.FindIndex(ItemSlots, s => s == null);
            if (slot < 0) return;
            item.playerHeldBy = this;
            item.isHeld = true;
            isGrabbingObjectAnimation = false;
            SwitchToItemSlot(slot, item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.isHeld = false;
            currentlyHeldObjectServer.playerHeldBy = null;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObject() => DiscardHeldObject();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObjectClientRpc() => DiscardHeldObject();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyItemInSlot(int itemSlot)
        {
            // The item's object is not destroyed in this stub, unlike the game; a slot other than
            // the current one is only cleared, and its item stays marked as held.
            if (itemSlot == currentItemSlot) DiscardHeldObject(); else ItemSlots[itemSlot] = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            for (int i = 0; i < ItemSlots.Length; i++) { if (ItemSlots[i] != null) { ItemSlots[i].isHeld = false; ItemSlots[i].playerHeldBy = null; } ItemSlots[i] = null; }
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        /// <summary>An emote may start while the player stands free: not typing, in a menu, a special animation or holding two hands full.</summary>
        public bool CheckConditionsForEmote() => !isTypingChat && !inTerminalMenu && !inSpecialInteractAnimation && !twoHanded && !isClimbingLadder && !isPlayerDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformEmote(UnityEngine.InputSystem.InputAction.CallbackContext context, int emoteID)
        {
            performingEmote = true;
            StartPerformingEmoteClientRpc();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPerformingEmoteClientRpc() => performingEmote = true;

        /// <summary>
        /// Both RPCs ignore their positions and the referenced object and only empty the current
        /// slot, so a thrown or placed item stays where it was.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot) => DiscardHeldObject();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceObjectClientRpc(NetworkObjectReference parentObjectReference, Vector3 placePositionOffset, bool matchRotationOfParent, NetworkObjectReference grabbedObject) => DiscardHeldObject(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenMenu_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (quickMenuManager == null) return;
            if (quickMenuManager.isMenuOpen) quickMenuManager.CloseQuickMenu(); else quickMenuManager.OpenQuickMenu();
        }

        /// <summary>Host hook: the player presses the game's menu key (Escape).</summary>
        public void PressMenuKey() => OpenMenu_performed(default);
    }
}

namespace Unity.Netcode
{
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        /// <summary>
        /// A null NetworkObject gives the id 0 here, where the Netcode for GameObjects reference
        /// throws on a null or unspawned object.
        /// </summary>
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference { NetworkObjectId = o?.NetworkObjectId ?? 0 };
    }
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool canBeGrabbedBeforeGameStart;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public Vector3 restingRotation;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public string[] toolTips = new string[0];
    public bool saveItemVariable;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public float verticalOffset;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public bool itemSpawnsOnGround = true;
    public int creditsWorth;
    public bool twoHandedAnimation;
    public bool disallowUtilitySlot;
    public bool canBeInspected;
    public bool syncGrabFunction;
    public bool syncUseFunction;
    public bool syncDiscardFunction;
    public bool syncInteractLRFunction;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public int floorYOffset;
    public bool meshOffset;
}

public class ItemGroup : ScriptableObject { public string itemSpawnTypeName = ""; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public bool grabbable = true;
    public bool isInShipRoom;
    public bool isInFactory = true;
    public bool deactivated;
    public int scrapValue;
    public bool itemUsedUp;
    public Transform parentObject;
    public MeshRenderer mainObjectRenderer;
    public bool grabbableToEnemies = true;
    public bool reachedFloorTarget;
    public string customGrabTooltip;
    public Vector3 originalScale = Vector3.one;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public bool rotateObject;
    public ScanNodeProperties scanNode => GetComponentInChildren<ScanNodeProperties>();

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void EquipItem() { }
    public virtual void PocketItem() => isPocketed = true;
    public virtual void DiscardItem() => isHeld = false;
    public virtual void GrabItem() => isHeld = true;

    public void SetScrapValue(int value) { scrapValue = value; ScanNodeProperties node = scanNode; if (node != null) { node.scrapValue = value; node.subText = "Value: $" + value; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemOnClient(bool buttonDown = true) => ActivateItemRpc(true, buttonDown);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInteractLeftRightOnClient(bool right) => InteractLeftRightClientRpc(right);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateItemRpc(bool onOff, bool buttonDown) => ItemActivate(onOff, buttonDown);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InteractLeftRightClientRpc(bool right) { }
}

public class PhysicsProp : GrabbableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
    public string subText = "";
    public int scrapValue;
    public int nodeType;
    public int minRange = 1;
    public int maxRange = 13;
    public bool requiresLineOfSight = true;
    public int creatureScanID = -1;
}

public class ScriptableObject : UnityEngine.Object
{
    /// <summary>
    /// Builds the instance with new T() and so needs a public parameterless constructor, where
    /// Unity's ScriptableObject.CreateInstance has the engine create the object and has no such
    /// constraint.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class UnlockableItem
{
    public string unlockableName = "";
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool unlockedInChallengeFile;
    public bool spawnPrefab;
    public GameObject prefabObject;
    public Material[] headCostumeObject;
    public GameObject headCostume;
    public GameObject lowerTorsoCostumeObject;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableSuit : NetworkBehaviour
{
    public int suitID;
    public Material suitMaterial;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitToThis(PlayerControllerB playerWhoTriggered = null)
    {
        if (playerWhoTriggered == null) playerWhoTriggered = GameNetworkManager.Instance?.localPlayerController;
        if (playerWhoTriggered != null) SwitchSuitForPlayer(playerWhoTriggered, suitID);
    }

    /// <summary>
    /// Only sets the suit id; the material is not applied and playAudio is ignored, where the game
    /// also puts the suit's material on the player and plays its sound.
    /// </summary>
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true) => player.currentSuitID = suitID;
}

/// <summary>The ship's terminal: its screen text is a TextMeshPro child.</summary>
public class Terminal : NetworkBehaviour { }

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() { isMenuOpen = true; menuContainer?.SetActive(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseQuickMenu() { isMenuOpen = false; menuContainer?.SetActive(false); }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
    public string currentSaveFileName = "LCSaveFile1";
    public ulong steamId;
    public int gameVersionNum = 73;

    /// <summary>The game's network manager starting, before any lobby's network starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>The game's wipe of the hosted save's progress when the crew is fired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues() => ES3.Save("GroupCredits", 60, currentSaveFileName);

    /// <summary>Leaving the lobby: the network shuts down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() => NetworkManager.Singleton?.Shutdown();
}

/// <summary>Stand-in for the game's key/value save files: values kept per file, in memory.</summary>
public static class ES3
{
    private static readonly Dictionary<string, Dictionary<string, object>> Files = new Dictionary<string, Dictionary<string, object>>();

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Files.TryGetValue(filePath, out var file) && file.TryGetValue(key, out object value) ? (T)value : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        if (!Files.TryGetValue(filePath, out var file)) Files[filePath] = file = new Dictionary<string, object>();
        file[key] = value;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public int thisClientPlayerId;
    public int connectedPlayersAmount;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool firingPlayersCutsceneRunning;
    public bool isChallengeFile;
    public int randomMapSeed;
    public RuntimeAnimatorController otherClientsAnimatorController;
    public RuntimeAnimatorController localClientAnimatorController;
    public Transform elevatorTransform;
    public Transform playersContainer;
    public SelectableLevel[] levels = new SelectableLevel[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    /// <summary>
    /// Empty here, so none of the game's per-frame round work runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnClientConnect(ulong clientId)
    {
        int slot = Array.FindIndex(allPlayerScripts, p => !p.isPlayerControlled);
        if (slot < 0) return;
        ClientPlayerList[clientId] = slot;
        allPlayerScripts[slot].actualClientId = clientId;
        allPlayerScripts[slot].isPlayerControlled = true;
        connectedPlayersAmount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        ClientPlayerList.Remove(clientId);
        allPlayerScripts[playerObjectNumber].isPlayerControlled = false;
        allPlayerScripts[playerObjectNumber].DropAllHeldItems();
        connectedPlayersAmount--;
    }

    /// <summary>Host hooks: a client joins or leaves the lobby.</summary>
    public void ClientConnected(ulong clientId) => OnClientConnect(clientId);
    public void ClientDisconnected(ulong clientId) { if (ClientPlayerList.TryGetValue(clientId, out int slot)) OnPlayerDC(slot, clientId); }

    public void SendChangedWeightEvent() { }

    /// <summary>The ship is reset for a new run, as after the crew is fired.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() { }
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public ScrapItemHUDDisplay[] ScrapItemBoxes = new ScrapItemHUDDisplay[0];
    private int nextBoxIndex;
    public List<GrabbableObject> itemsToBeDisplayed = new List<GrabbableObject>();
    public AudioSource UIAudio;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;

    /// <summary>
    /// Only sets the two texts: isWarning, useSave and prefsKey are ignored, so every call shows
    /// the tip again with no warning look, where the game can show a saved tip only once and styles
    /// warnings.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
    }

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
        if (clearAllOther) ClearControlTips();
        if (toolTipNumber >= 0 && toolTipNumber < controlTipLines.Length) controlTipLines[toolTipNumber].text = changeTo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines) line.text = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        if (allLines == null) return;
        for (int i = 0; i < allLines.Length && i < controlTipLines.Length; i++) controlTipLines[i].text = allLines[i];
    }

    /// <summary>Queues an item for the scrap pop-up; the queue holds at most 16.</summary>
    public void AddNewScrapFoundToDisplay(GrabbableObject item)
    {
        if (itemsToBeDisplayed.Count < 16) itemsToBeDisplayed.Add(item);
    }

    private float nextScrapDisplayAt;

    /// <summary>The scrap pop-up shows one queued item every half second.</summary>
    private void Update()
    {
        if (itemsToBeDisplayed.Count == 0 || Time.time < nextScrapDisplayAt) return;
        nextScrapDisplayAt = Time.time + 0.5f;
        DisplayNewScrapFound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewScrapFound()
    {
        if (itemsToBeDisplayed.Count == 0 || ScrapItemBoxes.Length == 0) return;
        GrabbableObject item = itemsToBeDisplayed[0];
        itemsToBeDisplayed.RemoveAt(0);
        ScrapItemHUDDisplay box = ScrapItemBoxes[nextBoxIndex];
        box.headerText.text = item.itemProperties?.itemName + " collected!";
        box.valueText.text = "Value: $" + item.scrapValue;
        nextBoxIndex = (nextBoxIndex + 1) % ScrapItemBoxes.Length;
    }
}

public class ScrapItemHUDDisplay : MonoBehaviour
{
    public TextMeshProUGUI headerText;
    public TextMeshProUGUI valueText;
    public Image displayBox;
    public Animator UIContainer;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public int levelID;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 8;
    public int maxScrap = 12;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 0.4f;
    public List<GameObject> spawnedScrap = new List<GameObject>();
    public System.Random AnomalyRandom = new System.Random();

    private void Awake() => Instance = this;

    /// <summary>Percent chance that a moon's scrap is all one item (a single-item day).</summary>
    public int singleItemDayChance;

    /// <summary>Spawns the moon's scrap by weight; on a single-item day every piece is one picked item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        if (currentLevel == null) return;
        var rng = new System.Random(StartOfRound.Instance?.randomMapSeed ?? 0);
        int count = rng.Next(currentLevel.minScrap, currentLevel.maxScrap + 1);
        int[] weights = currentLevel.spawnableScrap.ConvertAll(s => s.rarity).ToArray();
        int singleItemIndex = -1;
        if (rng.Next(0, 100) < singleItemDayChance) singleItemIndex = GetRandomWeightedIndex(weights, rng);
        List<Item> spawnedItems = new List<Item>();
        for (int i = 0; i < count; i++)
        {
            int index = singleItemIndex != -1 ? singleItemIndex : GetRandomWeightedIndex(weights, rng);
            if (index < 0) break;
            Item item = currentLevel.spawnableScrap[index].spawnableItem;
            spawnedItems.Add(item);
            GameObject go = item.spawnPrefab != null ? Instantiate(item.spawnPrefab) : new GameObject(item.itemName);
            // Each piece lands on a random whole-number x and z from -20 to 20 at height 0, not at
            // the level's scrap spawn positions as in the game, and spawnPositionTypes is never
            // consulted.
            go.transform.position = new Vector3(rng.Next(-20, 21), 0f, rng.Next(-20, 21));
            GrabbableObject g = go.GetComponent<GrabbableObject>() ?? go.AddComponent<PhysicsProp>();
            g.itemProperties = item;
            g.reachedFloorTarget = true;
            g.SetScrapValue((int)(rng.Next(item.minValue, Math.Max(item.minValue, item.maxValue)) * scrapValueMultiplier));
            go.GetComponent<NetworkObject>()?.Spawn();
            spawnedScrap.Add(go);
        }
    }

    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        int total = 0;
        foreach (int w in weights) total += Math.Max(w, 0);
        if (total <= 0) return -1;
        int roll = (randomSeed ?? AnomalyRandom).Next(total);
        for (int i = 0; i < weights.Length; i++) { roll -= Math.Max(weights[i], 0); if (roll < 0) return i; }
        return weights.Length - 1;
    }
}

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public int turretMode;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public EnemyType enemyType;
}

public class EnemyType : ScriptableObject { public string enemyName = ""; }
