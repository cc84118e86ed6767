// The game's side of a lobby, built on the stand-ins: the network, the round with its players and
// suits, and the HUD. The example's commands and the tests play their game events through it.
using GameNetcodeStuff;
using MoreCompany.Cosmetics;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Example
{
    /// <summary>
    /// Holds the objects of the lobby most recently started. Start replaces every property except
    /// TerminalFont, and Stop destroys what the previous Start built.
    /// </summary>
    public static class GameWorld
    {
        /// <summary>
        /// A suit's position here is also its index in the round's unlockables list, which is the
        /// number the `suit` command takes. Only index 0 starts unlocked.
        /// </summary>
        public static readonly string[] SuitNames = { "Orange suit", "Green suit", "Hazard suit", "Pajama suit" };
        public static NetworkManager Network { get; private set; }
        public static GameNetworkManager Game { get; private set; }
        public static StartOfRound Round { get; private set; }
        public static HUDManager Hud { get; private set; }
        public static RoundManager Moon { get; private set; }
        /// <summary>
        /// This is read through Round on each access, so it throws NullReferenceException until
        /// Start has set Round, and it follows each new Start.
        /// </summary>
        public static PlayerControllerB Local => Round.localPlayerController;
        /// <summary>
        /// This is built only when still null and is never destroyed by Stop, so one font object is
        /// kept across every Start in the process.
        /// </summary>
        public static TMP_FontAsset TerminalFont { get; private set; }

        /// <summary>Opens a lobby on <paramref name="saveFile"/>, as host, or joined to another machine as <paramref name="clientId"/>.</summary>
        public static void Start(bool host = true, ulong clientId = 1, string saveFile = "LCSaveFile1", int slots = 4)
        {
            // The host and client commands call Start again on a running lobby, so the previous
            // lobby's objects are torn down first. On the first call every property is null and
            // Stop skips each step.
            Stop();
            Network = NetworkManager.Singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Game = GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Game.isHostingGame = host;
            Game.currentSaveFileName = saveFile;
            EngineLoop.Tick(); // the game's network manager starts before the lobby's network does
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            // Adding suits in SuitNames order keeps suit id i matched to SuitNames[i]. Each suit
            // gets a material named after it, so the worn suit can be told apart by its material
            // name.
            for (int i = 0; i < SuitNames.Length; i++)
                Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = SuitNames[i], unlockableType = 0, suitMaterial = new Material((Shader)null) { name = SuitNames[i] }, alreadyUnlocked = i == 0 });
            // The cosmetics mod has loaded its cosmetics; none is selected yet.
            CosmeticRegistry.cosmeticInstances.Clear();
            // Start can run many times in one process, so both registries are cleared; otherwise
            // cosmetics selected in an earlier lobby would still count as selected.
            CosmeticRegistry.locallySelectedCosmetics.Clear();
            // Each pair is a cosmetic id and its slot type. They are keyed by id, so a repeated id
            // would overwrite the earlier entry.
            foreach (string[] cosmetic in new[] { new[] { "top_hat", "HAT" }, new[] { "wrist_watch", "WRIST" }, new[] { "scarf", "CHEST" } })
                CosmeticRegistry.cosmeticInstances[cosmetic[0]] = new CosmeticInstance { cosmeticId = cosmetic[0], cosmeticType = cosmetic[1] };
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = "41 Experimentation";
            // Each scrap item is registered twice: in the round's item list and in the level's
            // spawn table at rarity 20. Every item is worth 40 to 120 and is offered only on the
            // one level that Land spawns from.
            foreach (string scrap in new[] { "Large axle", "Cash register", "Magnifying glass" })
            {
                Item item = ScriptableObject.CreateInstance<Item>();
                item.itemName = scrap;
                item.isScrap = true;
                item.minValue = 40;
                item.maxValue = 120;
                Round.allItemsList.itemsList.Add(item);
                level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = 20 });
            }
            Round.levels = new[] { level };
            Moon = new GameObject("RoundManager").AddComponent<RoundManager>();
            Moon.currentLevel = level;
            // Slot i holds the player whose playerClientId is i. With the default 4 slots, the
            // indexes are 0 to 3.
            Round.allPlayerScripts = new PlayerControllerB[slots];
            Round.allPlayerObjects = new GameObject[slots];
            for (int i = 0; i < slots; i++)
            {
                // The first body is named "Player", and later ones are numbered: slot 2 becomes
                // "Player (2)".
                GameObject body = new GameObject("Player" + (i == 0 ? "" : " (" + i + ")"));
                PlayerControllerB player = body.AddComponent<PlayerControllerB>();
                player.playerClientId = (ulong)i;
                player.playerUsername = "Player #" + i;
                player.thisPlayerModel = body.AddComponent<SkinnedMeshRenderer>();
                player.itemAudio = body.AddComponent<AudioSource>();
                player.isHostPlayerObject = i == 0;
                player.playerBodyAnimator = Child(body, "metarig").AddComponent<Animator>();
                // This builds the chain metarig/spine/spine.001/spine.002/spine.003 under the
                // body. Each Child call nests under the previous one.
                GameObject chest = Child(Child(Child(Child(player.playerBodyAnimator.gameObject, "spine"), "spine.001"), "spine.002"), "spine.003");
                foreach (string side in new[] { "L", "R" })
                {
                    GameObject bone = Child(chest, "shoulder." + side);
                    // Reassigning bone makes each part a child of the last, giving
                    // shoulder.L/arm.L_upper/arm.L_lower/hand.L and the same chain for R. These
                    // bones are kept only in the hierarchy, not in any field.
                    foreach (string part in new[] { "arm." + side + "_upper", "arm." + side + "_lower", "hand." + side }) bone = Child(bone, part);
                }
                player.quickMenuManager = body.AddComponent<QuickMenuManager>();
                player.quickMenuManager.menuContainer = Child(body, "QuickMenu");
                // Deactivating the container makes the quick menu start closed.
                player.quickMenuManager.menuContainer.SetActive(false);
                Round.allPlayerScripts[i] = player;
                Round.allPlayerObjects[i] = body;
            }

            // The game's terminal font is loaded with its scenes: a distance-field asset covering printable ASCII.
            if (TerminalFont == null)
            {
                TerminalFont = new TMP_FontAsset { name = "3270-Regular SDF", material = new Material((Shader)null) { name = "3270-Regular SDF Material" } };
                TerminalFont.atlasTextures = new[] { new Texture2D(512, 512) };
                // The loop runs over codes 32 to 126, adding 95 glyphs, each with its index equal
                // to its character code.
                for (uint c = 32; c < 127; c++) { TerminalFont.glyphTable.Add(new Glyph { index = c }); TerminalFont.characters.Add(c); }
            }
            GameObject hud = new GameObject("HUD");
            Hud = hud.AddComponent<HUDManager>();
            Hud.tipsPanelHeader = Child(hud, "TipHeader").AddComponent<TextMeshProUGUI>();
            Hud.tipsPanelBody = Child(hud, "TipBody").AddComponent<TextMeshProUGUI>();
            Hud.UIAudio = hud.AddComponent<AudioSource>();
            Hud.controlTipLines = new TextMeshProUGUI[4];
            for (int i = 0; i < Hud.controlTipLines.Length; i++) Hud.controlTipLines[i] = Child(hud, "ControlTip" + i).AddComponent<TextMeshProUGUI>();
            Hud.ScrapItemBoxes = new ScrapItemHUDDisplay[3];
            for (int i = 0; i < Hud.ScrapItemBoxes.Length; i++)
            {
                GameObject box = Child(hud, "ScrapBox" + i);
                Hud.ScrapItemBoxes[i] = box.AddComponent<ScrapItemHUDDisplay>();
                Hud.ScrapItemBoxes[i].headerText = Child(box, "Header").AddComponent<TextMeshProUGUI>();
                Hud.ScrapItemBoxes[i].valueText = Child(box, "Value").AddComponent<TextMeshProUGUI>();
            }
            // The cursor tip is made with the rest of the HUD, but it can only be handed to the
            // local player at the end of Start, once Local resolves.
            TextMeshProUGUI cursorTip = Child(hud, "CursorTip").AddComponent<TextMeshProUGUI>();

            // The host always takes slot 0, the one marked as the host's body. A client always
            // takes slot 1 whatever its id, so "client 5" maps client 5 to slot 1.
            int localSlot = host ? 0 : 1;
            if (host) Network.StartHost();
            else Network.StartClient(clientId);
            // The host's entry is keyed by the server's client id. A client's entry is keyed by
            // the id it started with.
            Round.ClientPlayerList[host ? NetworkManager.ServerClientId : clientId] = localSlot;
            Round.thisClientPlayerId = localSlot;
            // From here on Local resolves, so the following lines can use it. Round and Game both
            // point at the same player.
            Round.localPlayerController = Game.localPlayerController = Round.allPlayerScripts[localSlot];
            Local.actualClientId = Network.LocalClientId;
            Local.ConnectClientToPlayerObject();
            Local.IsOwner = true;
            // Both bundles are seeded on every Start. MenuBundle authors its prefabs only on its
            // first call and reuses them afterwards.
            SeedAnimationBundles();
            MenuBundle.Seed();
            Local.cursorTip = cursorTip;
        }

        /// <summary>The ship lands: the moon spawns its scrap.</summary>
        public static void Land() => Moon.SpawnScrapInLevel();

        /// <summary>The local player walks up to the named object and looks at it.</summary>
        public static GameObject WalkTo(string name)
        {
            // The match is on a name prefix, and the first object that FindObjectsOfType returns
            // wins when several match. When none match, the method returns null and the player is
            // left where it was.
            GameObject target = System.Array.Find(Object.FindObjectsOfType<GrabbableObject>(), g => g.name.StartsWith(name))?.gameObject;
            if (target == null) return null;
            // The player is placed 1.5 units back along −Z and faces +Z, so the target is ahead.
            // For example, a target at (10, 0, 5) puts the player at (10, 0, 3.5).
            Local.transform.position = target.transform.position - Vector3.forward * 1.5f;
            Local.transform.rotation = Quaternion.identity;
            return target;
        }

        /// <summary>On the host, another machine's player joins; on a client, another player is seen joining.</summary>
        public static void Join(ulong clientId)
        {
            // Only the host registers the connection with the network; every machine then tells
            // the round about the new player.
            if (Network.IsServer) Network.ConnectClient(clientId);
            Round.ClientConnected(clientId);
        }

        /// <summary>
        /// This mirrors Join in reverse order: the round drops the player first, and then the host
        /// disconnects it from the network.
        /// </summary>
        public static void Leave(ulong clientId)
        {
            Round.ClientDisconnected(clientId);
            if (Network.IsServer) Network.DisconnectClient(clientId);
        }

        /// <summary>A named message arriving from <paramref name="senderClientId"/>, as its bytes.</summary>
        public static void Receive(string name, ulong senderClientId, byte[] bytes) =>
            Network.CustomMessagingManager.Deliver(name, senderClientId, bytes);

        public static void Stop()
        {
            if (Game != null) Game.Disconnect();
            // The pattern test skips roots that are null, and Unity's bool conversion skips roots
            // that are already destroyed.
            foreach (Object root in new Object[] { Network, Game, Round, Hud, Moon })
                if (root is Component c && c) Object.Destroy(c.gameObject);
            // Player bodies and spawned scrap are not children of the roots, so each is destroyed
            // on its own.
            if (Round != null) foreach (GameObject body in Round.allPlayerObjects) if (body) Object.Destroy(body);
            if (Moon != null) foreach (GameObject scrap in Moon.spawnedScrap) if (scrap) Object.Destroy(scrap);
        }

        /// <summary>The plug-in's animation bundles beside its DLL, with the clips Unity would load from them.</summary>
        private static void SeedAnimationBundles()
        {
            // The bundles are placed beside the plug-in's assembly, since that is the folder it
            // loads them from.
            string directory = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            // Each entry lists the bundle's file name first, followed by the names of the clips it
            // holds.
            foreach (string[] bundle in new[]
            {
                new[] { "zenririx-foreman-gestures.animationbundle", "ZENRIRIX_Foreman_Point", "ZENRIRIX_Foreman_Inspire" },
                new[] { "zenririx-supervisor-walkie.bundle", "ZENRIRIX_Walkie_Body", "ZENRIRIX_Walkie_FirstPerson" },
                new[] { "y4ngz-worklightbeacon-thirdperson.bundle", "Y4NGZ_WorklightThrow_TP" },
            })
            {
                var clips = new System.Collections.Generic.Dictionary<string, Object>();
                // Clips start at index 1 to skip the file name, and each one is one second long.
                for (int i = 1; i < bundle.Length; i++) clips[bundle[i]] = new AnimationClip { name = bundle[i], length = 1f };
                string path = System.IO.Path.Combine(directory, bundle[0]);
                // An empty file is written only so the file exists, because BundleFiles.FindOrLoad
                // reports NoFile for a missing path before it tries to load.
                if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, new byte[0]);
                // The clips are registered under the bundle's full path, the same path the plug-in
                // will open.
                AssetBundle.Files[path] = clips;
            }
        }

        /// <summary>
        /// The new object is made a child of the parent. Start chains these calls to build nested
        /// hierarchies.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }
    }
}
