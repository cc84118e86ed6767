// The player menu's bundle, as Unity would load it from beside the DLL: its prefabs, sprites,
// placeholder font and sounds. The prefabs are authored here from what the plug-in's views ask
// for: every part a view resolves (a row template's parts beneath the template) is made, with the component the view reads, until the views'
// own check finds nothing missing; layout parts a view uses without resolving are added as well.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvoDex.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MelvoDex.Example
{
    /// <summary>
    /// Builds the player menu's bundle contents in memory and registers them under the bundle's
    /// path beside the plug-in.
    /// </summary>
    public static class MenuBundle
    {
        /// <summary>
        /// This is filled once by Author and kept for the process, so later Seed calls register the
        /// same prefab objects. Keys are the element addresses the views ask for.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Seed()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), PlayerMenuBundle.BundleName);
            if (!File.Exists(path)) File.WriteAllBytes(path, new byte[0]);
            // Authoring runs only on the first call. The sprites, font and sounds below are
            // rebuilt on every call.
            if (Prefabs.Count == 0) Author();
            var assets = new Dictionary<string, Object>();
            foreach (KeyValuePair<string, GameObject> prefab in Prefabs) assets[prefab.Key] = prefab.Value;
            // Sprites are keyed with a "sprites/" prefix, while sounds below use their bare names.
            foreach (string sprite in new[] { "icon-upgrades", "icon-augments", "icon-suits", "icon-cosmetics", "icon-emotes", "pip-filled", "pip-hollow" })
                assets["sprites/" + sprite] = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            assets["fonts/placeholder-sdf"] = new TMP_FontAsset { name = "placeholder-sdf" };
            foreach (string sound in new[] { "menu01", "menu02", "click", "buy", "exit", "refused" }) assets[sound] = new AudioClip { name = sound };
            AssetBundle.Files[path] = assets;
        }

        /// <summary>
        /// Repeats a cycle until the views report nothing missing, for at most 50 passes. Each pass
        /// asks PlayerMenuViews.ValidateAll what is missing and creates it. Several passes are
        /// needed because a new prefab's parts are only reported once the prefab itself exists.
        /// </summary>
        private static void Author()
        {
            var holder = new GameObject("PlayerMenuBundleAssets");
            // The holder is inactive, so every prefab parented under it stays inactive.
            holder.SetActive(false);
            // Component types are looked up by simple name among the types in GameObject's
            // assembly.
            Type[] kinds = typeof(GameObject).Assembly.GetTypes();
            for (int pass = 0; pass < 50; pass++)
            {
                var missing = new List<string>();
                PlayerMenuViews.ValidateAll(address => Prefabs.TryGetValue(address, out GameObject prefab) ? prefab : null, missing);
                if (missing.Count == 0) break;
                foreach (string entry in missing)
                {
                    // Each entry is either "element: prefab missing" or "element: path (Kind)".
                    // For example, "PlayerMenuShell: Panel/Title (Text)" yields element
                    // "PlayerMenuShell", part "Panel/Title" and kind "Text".
                    string element = entry.Substring(0, entry.IndexOf(": ", StringComparison.Ordinal));
                    string rest = entry.Substring(element.Length + 2);
                    if (rest == "prefab missing") { Prefabs[element] = Node(holder.transform, element).gameObject; continue; }
                    // Taking the last " (" lets earlier parentheses stay in the path. "(root)
                    // (Kind)" reduces to an empty part, which targets the prefab root.
                    int open = rest.LastIndexOf(" (", StringComparison.Ordinal);
                    string part = rest.Substring(0, open).Replace("(root)", "").TrimEnd('/');
                    string kind = rest.Substring(open + 2, rest.IndexOf(')', open) - open - 2);
                    Transform node = part.Length == 0 ? Prefabs[element].transform : Ensure(Prefabs[element].transform, part);
                    // First throws when no type has that name, and the exception leaves Seed.
                    Type type = kinds.First(t => t.Name == kind && (typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject)));
                    // GameObject is not a component, and Node already adds RectTransform, so these
                    // kinds need nothing added. A component that is already present is not added a
                    // second time.
                    if (type != typeof(GameObject) && type != typeof(Transform) && type != typeof(RectTransform) && node.GetComponent(type) == null)
                        node.gameObject.AddComponent(type);
                }
            }
            // These parts are used by the views without being reported. This line needs validation
            // to have produced "InspectorPanel", or the lookup throws.
            Prefabs["InspectorPanel"].AddComponent<VerticalLayoutGroup>();
            Ensure(Prefabs["PlayerMenuShell"].transform, "Panel/BodyShell/ListView/TreeArea/Nodes");
            // The shell's panel is authored 1500 x 900.
            Prefabs["PlayerMenuShell"].transform.Find("Panel").GetComponent<RectTransform>().sizeDelta = new Vector2(1500f, 900f);
        }

        /// <summary>
        /// Walks the path one segment at a time and creates any segment that is missing.
        /// </summary>
        private static Transform Ensure(Transform root, string path)
        {
            Transform node = root;
            foreach (string segment in path.Split('/'))
            {
                string name = segment;
                // A row template's parts are named after the template ("LevelRow_" + "LevelEffect").
                Transform template = node.Find(name) == null ? Enumerable.Range(0, node.childCount).Select(node.GetChild)
                    .FirstOrDefault(c => c.name.EndsWith("_") && name.StartsWith(c.name) && name.Length > c.name.Length) : null;
                if (template != null) { node = template; name = name.Substring(template.name.Length); }
                node = node.Find(name) ?? Node(node, name);
            }
            return node;
        }

        /// <summary>
        /// Every node gets a RectTransform. Passing false to SetParent keeps the node's local
        /// position and scale instead of its world ones.
        /// </summary>
        private static Transform Node(Transform parent, string name)
        {
            var node = new GameObject(name);
            node.AddComponent<RectTransform>();
            node.transform.SetParent(parent, false);
            return node.transform;
        }
    }
}
