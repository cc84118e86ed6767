/*
 * Loads the menu's asset bundle and the prefabs, sprites and font it needs as separate build
 * steps, so the load can be spread across several Advance calls. AddLoadSteps appends an open
 * step, one step per prefab or sprite address, and a final step that loads the font and checks the
 * views' prefabs through PlayerMenuViews.ValidateAll. Any step that throws stores its error, and
 * from then on AddLoadSteps rethrows it, so the menu cannot be built again in that session. The
 * load counts as done only after validation passes. CancelLoad discards partial results and
 * unloads the bundle when this class loaded it from file.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using BepInEx.Logging;

namespace MelvoDex.Gui
{
    /// <summary>
    /// Lazy authored-asset loader. A failed or incomplete load keeps later
    /// custom opens closed for the session.
    /// </summary>
    internal static class PlayerMenuBundle
    {
        internal const string BundleName = "zenririx-player-menu.bundle";
        private static readonly string[] PrefabAddresses =
        {
            "PlayerMenuShell", "RailItem", "TreeTab", "TreeNodeLarge", "TreeNodeSmall",
            "RowPlate", "ListRow", "GroupHeader", "CosmeticCard", "InspectorPanel", "EmployeeFile",
            "Popup", "Tooltip", "ThemePicker",
        };
        private static readonly string[] SpriteAddresses =
        {
            "sprites/icon-upgrades", "sprites/icon-augments", "sprites/icon-suits",
            "sprites/icon-cosmetics", "sprites/icon-emotes",
            "sprites/pip-filled", "sprites/pip-hollow",
        };
        private static readonly Dictionary<string, GameObject> Prefabs =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> Sprites =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly List<string> Missing = new List<string>();
        private static bool _loaded;
        private static Exception _failure;
        private static AssetBundle _bundle;
        private static bool _ownsBundle;

        internal static bool Failed { get { return _failure != null; } }
        internal static TMP_FontAsset PlaceholderFont { get; private set; }

        internal static void AddLoadSteps(List<PlayerMenuBuildStep> steps)
        {
            // Rethrowing the stored exception makes every later open fail after one bad load.
            if (_failure != null) throw _failure;
            // After a full successful load the caller's list gets no load steps at all.
            if (_loaded) return;

            steps.Add(LoadStep("bundle", Open));
            foreach (var address in PrefabAddresses)
            {
                // A prefab that is not found is not noted here; ValidateAll reports the prefabs
                // the views need.
                steps.Add(LoadStep(address, () =>
                {
                    var prefab = _bundle.LoadAsset<GameObject>(address);
                    if (prefab != null) Prefabs[address] = prefab;
                }));
            }
            foreach (var address in SpriteAddresses)
            {
                steps.Add(LoadStep(address, () =>
                {
                    // A missing sprite is only noted here; the validation step turns any note into
                    // a failure.
                    var sprite = _bundle.LoadAsset<Sprite>(address);
                    if (sprite != null) Sprites[address] = sprite;
                    else Missing.Add(address + ": missing Sprite");
                }));
            }
            steps.Add(LoadStep("placeholder font and validation", Validate));
        }

        private static PlayerMenuBuildStep LoadStep(string name, Action load)
        {
            return new PlayerMenuBuildStep(name, () =>
            {
                try { load(); }
                catch (Exception error)
                {
                    // Validate also runs through this wrapper, so an incomplete bundle locks the
                    // menu in the same way a failed open does.
                    _failure = error;
                    Plugin.CustomLogger?.LogError("[PlayerMenu] " + BundleName +
                        " is unavailable; the menu stays closed for this session: " + error);
                    // Rethrows so that PlayerMenuBuild.Advance cancels the run and wraps the error
                    // with the step name.
                    throw;
                }
            });
        }

        internal static GameObject Prefab(string address)
        {
            return address != null && Prefabs.TryGetValue(address, out GameObject prefab) ? prefab : null;
        }

        internal static Sprite Sprite(string address)
        {
            return address != null && Sprites.TryGetValue(address, out Sprite sprite) ? sprite : null;
        }

        private static void Open()
        {
            using (PlayerMenuTiming.Step("bundle open"))
            {
                // The bundle is expected next to the executing assembly; a null directory becomes
                // an empty string, so the path resolves against the current directory.
                string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
                    BundleName));
                // FindOrLoad may return a bundle that is already open; only one that was loaded
                // from file here is owned and unloaded later.
                BundleSource source = BundleFiles.FindOrLoad(path, out _bundle);
                if (source == BundleSource.NoFile || source == BundleSource.OpenFailed)
                    throw new InvalidOperationException("[PlayerMenu] Cannot load " + path + ": " + source);
                _ownsBundle = source == BundleSource.LoadedFromFile;
                Plugin.CustomLogger?.LogInfo("[PlayerMenu] Loaded " + path);
            }
        }

        private static void Validate()
        {
            // A missing font and missing prefabs go into the same list, so one error names every
            // gap.
            PlaceholderFont = _bundle.LoadAsset<TMP_FontAsset>("fonts/placeholder-sdf");
            if (PlaceholderFont == null) Missing.Add("fonts/placeholder-sdf: missing TMP_FontAsset");
            PlayerMenuViews.ValidateAll(Prefab, Missing);
            if (Missing.Count > 0)
                throw new InvalidOperationException("[PlayerMenu] " + BundleName +
                    " is incomplete: " + string.Join("; ", Missing));
            _loaded = true;
        }

        internal static void CancelLoad()
        {
            // A completed load is kept for the session and is never undone here.
            if (_loaded) return;
            Prefabs.Clear();
            Sprites.Clear();
            Missing.Clear();
            PlaceholderFont = null;
            // Unload(true) also destroys the assets loaded from the bundle; a bundle this class
            // does not own is only dropped.
            if (_ownsBundle && _bundle != null) _bundle.Unload(true);
            _bundle = null;
            _ownsBundle = false;
        }
    }
}
