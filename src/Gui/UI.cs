/*
 * Scrolls a menu list back to its top and finds a TextMeshPro font for terminal-style text. The
 * font comes from the distance-field lookup first, then from a cached search through live scene
 * objects and loaded font assets.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using Object = UnityEngine.Object;

namespace MelvoDex.Gui {
    internal static class UI {
        public static void ResetScrollToTop(ScrollRect sr,RectTransform contentRt)
        {
            if(sr == null || contentRt == null) return;
            // The content moves to its anchor origin first; in Unity UI, 1 on the vertical
            // normalized axis is the top.
            contentRt.anchoredPosition = Vector2.zero;
            if(sr is MenuScrollRect menu) menu.RestorePosition(1f);
            else sr.verticalNormalizedPosition = 1f;
        }
        static TMP_FontAsset _terminalFont;
        public static TMP_FontAsset GetTerminalFont()
        {
            using(PlayerMenuTiming.Step("runtime font resolve")){
            // Prefer the distance-field font; fall back to the legacy search.
            var exact = TerminalFontLookup.ResolveDistanceField();
            // Only the fallback result is cached in this class, so the distance-field lookup runs
            // again on every call.
            if(exact != null) return exact;
            return LegacyTerminalFont();
        }
        }
        static TMP_FontAsset LegacyTerminalFont()
        {
            // Only a successful search fills the cache, so a null result is searched for again on
            // the next call.
            if(_terminalFont != null) return _terminalFont;
            TMP_FontAsset found = null;
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if(term != null)
            {
                var t = term.GetComponentInChildren<TMP_Text>();
                if(t?.font != null) found = t.font;
            }
            // Each later source is tried only while nothing has been found: terminal, then HUD,
            // then a loaded font asset whose name contains "3270", then any text in the scene.
            if(found == null && HUDManager.Instance != null)
            {
                var t = HUDManager.Instance.GetComponentInChildren<TMP_Text>();
                if(t?.font != null) found = t.font;
            }
            if(found == null){
                var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach(var a in assets) if(a.name.Contains("3270")){found=a;break;}
            }
            if(found == null){
                var any = UnityEngine.Object.FindObjectOfType<TMP_Text>();
                if(any?.font != null) found = any.font;
            }
            if(found == null) return null;
            _terminalFont=found;
            return found;
        }
    }
}
