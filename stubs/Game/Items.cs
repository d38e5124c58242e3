// Stand-in for the game's items and their registries (global namespace): ItemDrop, Inventory, ObjectDB, ZNetScene, recipes, pieces and containers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject? m_dropPrefab;

        /// <summary>A new stack of the same item; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect? m_consumeStatusEffect;
            public StatusEffect? m_equipStatusEffect;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Fills the stacks of the same item first, then starts new stacks of at most the item's stack size.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        // There is no grid or slot limit, so a prefab with an ItemDrop is always taken in full.
        // The game's inventory has a fixed grid and refuses items once it is full.
        ItemDrop? drop = prefab.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount > 0 && item.m_dropPrefab == prefab && item.m_stack < item.m_shared.m_maxStackSize)
            {
                int added = Math.Min(amount, item.m_shared.m_maxStackSize - item.m_stack);
                item.m_stack += added;
                amount -= added;
            }
        }
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>
    /// matchWorldLevel is ignored.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    /// <summary>
    /// itemQuality and worldLevelBased are ignored.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount > 0 && item.m_shared.m_name == name)
            {
                int taken = Math.Min(amount, item.m_stack);
                RemoveItem(item, taken);
                amount -= taken;
            }
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject? GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject? GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop? m_item;
    public int m_amount = 1;
    public string m_craftingStation = string.Empty;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = Array.Empty<Requirement>();

    [Serializable]
    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
    }
}

/// <summary>A new container fills itself with its default items, one of each listed prefab.</summary>
public class Container : MonoBehaviour
{
    public List<GameObject> m_defaultItems = new List<GameObject>();
    private Inventory m_inventory = new Inventory();

    private void Awake()
    {
        m_inventory = new Inventory();
        AddDefaultItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        // One of each listed prefab is added with no random rolls, where the game draws its
        // default items from a drop table.
        foreach (GameObject item in m_defaultItems)
        {
            m_inventory.AddItem(item, 1);
        }
    }

    public Inventory GetInventory() => m_inventory;
}
