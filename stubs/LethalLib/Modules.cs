// Stand-in for LethalLib: network prefab and item registration, joined into the game's own lists.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    /// <summary>
    /// Network prefabs made or registered by mods. Made prefabs are assets (outside every scene,
    /// Engine.MakeAsset), so they never wake up or update; copies made by Instantiate are live.
    /// Registered prefabs are added to the network manager's prefab list by Apply.
    /// </summary>
    public static class NetworkPrefabs
    {
        private static GameObject holder;

        public static readonly List<GameObject> Registered = new List<GameObject>();

        /// <summary>A new, empty prefab with a NetworkObject.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = Engine.MakeAsset(new GameObject(name));
            prefab.hideFlags = HideFlags.HideAndDontSave;
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }

        /// <summary>A registered copy of a prefab (components and children copied), under a new name.</summary>
        public static GameObject CloneNetworkPrefab(GameObject prefabToClone, string newName = null)
        {
            // Copied under an asset, so the copy doesn't wake up in the scene, then made an asset itself.
            var prefab = Engine.MakeAsset(UnityEngine.Object.Instantiate(prefabToClone, Holder.transform));
            prefab.name = newName ?? prefabToClone.name;
            prefab.hideFlags = HideFlags.HideAndDontSave;
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (!Registered.Contains(prefab)) Registered.Add(prefab);
            Apply();
        }

        /// <summary>
        /// Adds every registered prefab to the running network manager's list. Registering calls
        /// it; the Host calls it again once the network manager exists.
        /// </summary>
        public static void Apply()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            foreach (var prefab in Registered)
                if (prefab != null) nm.AddNetworkPrefab(prefab);
        }

        private static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = Engine.MakeAsset(new GameObject("NetworkPrefabs"));
                    holder.hideFlags = HideFlags.HideAndDontSave;
                }
                return holder;
            }
        }
    }

    public static class Levels
    {
        /// <summary>Which moons an item spawns on.</summary>
        [Flags]
        public enum LevelTypes
        {
            All = -1,
        }
    }

    /// <summary>
    /// Items registered by mods. Apply joins them into the game: every item into the full item
    /// list, scrap into the scrap pool of every matching moon with its rarity.
    /// </summary>
    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes levelTypes;
        }

        /// <summary>Every registered item, scrap included, in registration order.</summary>
        public static readonly List<Item> RegisteredItems = new List<Item>();
        public static readonly List<ScrapItem> ScrapItems = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            if (spawnableItem == null) throw new ArgumentNullException(nameof(spawnableItem));
            if (!RegisteredItems.Contains(spawnableItem)) RegisteredItems.Add(spawnableItem);
            ScrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, levelTypes = levelFlags });
            Apply();
        }

        public static void RegisterItem(Item plainItem)
        {
            if (plainItem == null) throw new ArgumentNullException(nameof(plainItem));
            if (!RegisteredItems.Contains(plainItem)) RegisteredItems.Add(plainItem);
            Apply();
        }

        /// <summary>
        /// Joins the registrations into the game's lists, once each: items into
        /// StartOfRound.allItemsList, scrap into each matching level's spawnableScrap. Every
        /// registration calls it; the Host calls it again whenever a StartOfRound wakes up. Does
        /// nothing while there is no StartOfRound.
        /// </summary>
        public static void Apply()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            var all = round.allItemsList?.itemsList;
            if (all != null)
                foreach (var item in RegisteredItems)
                    if (!all.Contains(item)) all.Add(item);
            foreach (var level in round.levels ?? Array.Empty<SelectableLevel>())
            {
                if (level == null || level.spawnableScrap == null) continue;
                foreach (var scrap in ScrapItems)
                {
                    if (!Matches(level, scrap.levelTypes) || level.spawnableScrap.Exists(s => s != null && s.spawnableItem == scrap.item))
                        continue;
                    level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = scrap.item, rarity = scrap.rarity });
                }
            }
        }

        /// <summary>LevelTypes has only All, so every level matches a non-empty flag set.</summary>
        private static bool Matches(SelectableLevel level, Levels.LevelTypes types) => (types & Levels.LevelTypes.All) != 0;
    }
}
