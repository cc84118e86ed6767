/*
 * The plug-in's start: BepInEx creates it, Awake binds the settings and applies every Harmony patch.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MelvoDex
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zenririx.melvodex";
        public const string Name = "MelvoDex";
        public const string Version = "1.0.0";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>The plug-in's own log source; null until Awake runs.</summary>
        internal static ManualLogSource CustomLogger { get; private set; }
        internal static ConfigEntry<int> SuitPrice { get; private set; }
        internal static ConfigEntry<int> CosmeticPrice { get; private set; }
        internal static ConfigEntry<bool> ReduceMenuMotion { get; private set; }
        internal static ConfigEntry<bool> VerboseLogging { get; private set; }
        internal static IngameKeybinds Keybinds { get; private set; }
        internal static ConfigEntry<PlayerNameTagMode> PlayerNameTags { get; private set; }
        /// <summary>A name-tag mode being tried in the HUD settings, not yet saved.</summary>
        internal static readonly PlayerNameTagPreviewState NameTagPreview = new PlayerNameTagPreviewState();
        /// <summary>Key names claimed by this plug-in's keybinds.</summary>
        internal static string[] ReservedKeyNames { get; private set; }

        private void Awake()
        {
            // Instance and both log sources are set first, because the bridges, handlers and
            // patches set up below log through Log.
            Instance = this;
            Log = Logger;
            CustomLogger = Logger;
            // Config.Bind reads each value from the plug-in's config file and writes the default
            // when the entry is missing.
            SuitPrice = Config.Bind("Purchases", "SuitPrice", 60, "Price of a suit in the purchase menu.");
            CosmeticPrice = Config.Bind("Purchases", "CosmeticPrice", 40, "Price of a cosmetic in the purchase menu.");
            ReduceMenuMotion = Config.Bind("Menu", "ReduceMenuMotion", false, "Shortens or skips the menu's motion.");
            VerboseLogging = Config.Bind("Debug", "ExtendedLogging", false, "Writes detailed timing and binding logs.");
            PlayerNameTags = Config.Bind("Interface", "Player name tags", PlayerNameTagRules.Default,
                "OrbitRankAndHover, VanillaHoverOnly or Off. Also offered in the core mod's HUD settings when it is installed.");
            UITheme.OptionalHudSettingsBridge.Warn = message => Log.LogWarning(message);
            // The bridge gets three callbacks: one reads the current mode as an index, one saves a
            // chosen index after normalizing it and clearing any preview, and one previews an
            // index against the saved mode. PlayerNameTags must already be bound here.
            UITheme.OptionalHudSettingsBridge.Install(() => (int)PlayerNameTags.Value,
                index => { PlayerNameTags.Value = PlayerNameTagRules.Normalize(index); NameTagPreview.Clear(); },
                index => NameTagPreview.SetPreview(index, PlayerNameTags.Value), PlayerNameTagRules.Options, (int)PlayerNameTagRules.Default);
            Keybinds = new IngameKeybinds();
            // The reserved names are read from the keybinds right after they are created, so the
            // keybinds must exist first.
            ReservedKeyNames = Keybinds.KeyNames();
            UITheme.OptionalHudSurfaces.Warn = message => Log.LogWarning(message);
            Gui.TerminalFontLookup.Info = message => Log.LogInfo(message);
            Gui.TerminalFontLookup.Warn = message => Log.LogWarning(message);
            Gui.TerminalFontLookup.MissingFontFallback = "the menu looks for the terminal's font instead.";
            // Both handlers are attached before any patch is applied. A repoint raised from
            // patched code, such as CrewRunNetwork after a fired crew, therefore already reaches
            // them.
            SaveIdentityApi.StoresRepointed += ProgressionSuitSync.OnStoresRepointed;
            SaveIdentityApi.StoresRepointed += Upgrades.ZENRIRIXUpgradeManager.MigrateCurrentSave;
            var harmony = new Harmony(Guid);
            // Applies every Harmony patch class in this assembly, with Guid as the Harmony id.
            harmony.PatchAll(typeof(Plugin).Assembly);
            TokenCoins.TokenCoinRegistry.RegisterAll();
            Gui.PlayerMenuHint.Initialize(this);
            Gui.MenuController.Initialize(this);
            // The count is of the methods this Harmony instance has patched.
            Log.LogInfo(Name + " " + Version + " loaded; " + System.Linq.Enumerable.Count(harmony.GetPatchedMethods()) + " game methods patched.");
        }

        /// <summary>
        /// Whether the local player may open the player menu now; when not, <paramref name="reason"/>
        /// says why.
        /// </summary>
        internal static bool CanOpenPurchaseMenu(out string reason)
        {
            GameNetcodeStuff.PlayerControllerB player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            // The checks run in this order, and the first that holds gives the reason. For
            // example, a player typing in chat at the terminal gets "typing in chat". A null quick
            // menu manager counts as a closed menu.
            reason = player == null ? "no local player"
                : player.isTypingChat ? "typing in chat"
                : player.inTerminalMenu ? "using the terminal"
                : player.quickMenuManager != null && player.quickMenuManager.isMenuOpen ? "the quick menu is open"
                : null;
            return reason == null;
        }

        /// <summary>Writes a detailed log line when extended logging is on.</summary>
        internal static void ExtendedLogging(string message, LogLevel level = LogLevel.Debug)
        {
            // Before Awake, VerboseLogging and CustomLogger are both null, so the call does
            // nothing.
            if (VerboseLogging?.Value == true) CustomLogger?.Log(level, message);
        }
    }
}
