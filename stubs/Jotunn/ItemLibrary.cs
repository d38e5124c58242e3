// Stand-in for the item library (Jotunn): its plug-in, item configs, custom items, and the managers that register them with the game.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    /// <summary>The item library's own plug-in: it announces the game's prefabs on the first frame they exist.</summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private bool announced;

        private void Update()
        {
            if (!announced && ObjectDB.instance != null && ZNetScene.instance != null)
            {
                announced = true;
                PrefabManager.RaiseVanillaPrefabsAvailable();
            }
        }
    }
}

namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
        internal readonly List<(string item, int amount)> requirements = new List<(string, int)>();

        public string? Name { get; set; }
        public string? Description { get; set; }
        public string CraftingStation { get; set; } = string.Empty;
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;

        public void AddRequirement(string item, int amount) => requirements.Add((item, amount));
    }
}

namespace Jotunn.Entities
{
    /// <summary>A copy of a game item's prefab under a new name, kept out of the world until the game spawns it.</summary>
    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null)
        {
        }

        public CustomItem(string name, string basePrefabName, ItemConfig? itemConfig)
        {
            GameObject basePrefab = PrefabManager.GetVanillaPrefab(basePrefabName) ?? throw new InvalidOperationException("No game prefab named " + basePrefabName + ".");
            ItemPrefab = PrefabManager.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>() ?? throw new InvalidOperationException(basePrefabName + " is not an item.");
            ItemConfig = itemConfig;
            if (itemConfig?.Name != null)
            {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            }
            if (itemConfig?.Description != null)
            {
                ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig? ItemConfig { get; }
    }
}

namespace Jotunn.Managers
{
    /// <summary>
    /// Static here, where Jotunn reaches these methods through the singleton
    /// PrefabManager.Instance.
    /// </summary>
    public static class PrefabManager
    {
        private static GameObject? container;

        public static event Action? OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal static GameObject? GetVanillaPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>Copies sit under an inactive root, so they get no frame calls and no physics.</summary>
        internal static GameObject CreateClonedPrefab(string name, GameObject basePrefab)
        {
            if (container == null)
            {
                container = new GameObject("ItemLibraryPrefabs");
                container.SetActive(false);
            }
            GameObject copy = UnityEngine.Object.Instantiate(basePrefab, container.transform);
            copy.name = name;
            return copy;
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Registers the prefab with the game and, where the config names requirements, adds its recipe.</summary>
        public bool AddItem(CustomItem customItem)
        {
            // This always returns true and writes straight into the live ObjectDB and ZNetScene
            // lists, with no check for an item added twice, unlike Jotunn, which returns false for
            // a duplicate. A requirement naming an item that is not found gets a null resource
            // item here, with no warning.
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            ItemConfig? config = customItem.ItemConfig;
            if (config == null || config.requirements.Count == 0)
            {
                return true;
            }
            Recipe recipe = new Recipe
            {
                name = "Recipe_" + customItem.ItemPrefab.name,
                m_item = customItem.ItemDrop,
                m_amount = config.Amount,
                m_craftingStation = config.CraftingStation,
                m_minStationLevel = config.MinStationLevel,
                m_resources = config.requirements.ConvertAll(requirement => new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(requirement.item)?.GetComponent<ItemDrop>(),
                    m_amount = requirement.amount
                }).ToArray()
            };
            ObjectDB.instance.m_recipes.Add(recipe);
            return true;
        }
    }
}
