// Stand-in for the game Valheim's items: ItemDrop with its item data, Inventory, ObjectDB,
// Floating and Recipe, with the plain behaviour the plug-in relies on. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_maxDurability = 100f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Gives a dropped item its own copy of the item data, pointing back at its prefab.
    /// </summary>
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(gameObject.name);
        }
    }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_force = 0.5f;
    public float m_forceDistance = 1f;
    public float m_balanceForceFraction = 0.02f;
}

/// <summary>
/// Derives straight from Object in this stub, unlike the game's Recipe, which is a
/// ScriptableObject.
/// </summary>
public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Adds amount of the prefab's item, as one stack; how the host fills an inventory.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so every stack with the name (and the quality, when
    /// one is given) is counted, unlike the game, which can also filter by the item's world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.Find(item =>
            (isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name)
            && (quality < 0 || item.m_quality == quality));
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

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

    /// <summary>
    /// Removes up to amount of the named item, from as many stacks as it takes.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                return;
            }

            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }

            int taken = Mathf.Min(item.m_stack, amount);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }
}
