// Stand-in for LethalLib's item and network-prefab registration: a small working registry.
// Only the members that the mod calls.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        /// <summary>Every registered item, in order; the game's item list gets each one too.</summary>
        public static readonly List<Item> Registered = new();
        public static void RegisterItem(Item item)
        {
            if (Registered.Contains(item)) return;
            Registered.Add(item);
            if (StartOfRound.Instance && !StartOfRound.Instance.allItemsList.itemsList.Contains(item)) StartOfRound.Instance.allItemsList.itemsList.Add(item);
        }
    }
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Prefabs = new();
        /// <summary>A copy of a prefab under a new name, kept as a network prefab asset outside the scenes.</summary>
        public static GameObject CloneNetworkPrefab(GameObject prefab, string name = null)
        {
            var copy = Object.Instantiate(prefab);
            copy.name = name ?? prefab.name;
            Engine.MakeAsset(copy);
            Prefabs.Add(copy);
            return copy;
        }
    }
}
