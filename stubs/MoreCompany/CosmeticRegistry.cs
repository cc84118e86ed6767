/*
 * Stand-in for the optional cosmetics mod: the registry of the cosmetics it loaded and the local
 * player's selection, the members the plug-in reads by reflection. It spawns and renders nothing;
 * the host registers the cosmetics it offers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreCompany.Cosmetics
{
    public class CosmeticInstance
    {
        public string cosmeticId;
        public Texture2D icon;
        public string cosmeticType;
    }

    public static class CosmeticRegistry
    {
        public static Dictionary<string, CosmeticInstance> cosmeticInstances = new Dictionary<string, CosmeticInstance>();
        public static List<string> locallySelectedCosmetics = new List<string>();
    }
}
