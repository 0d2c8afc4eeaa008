// Stand-in for the game Valheim's interactive objects: fires, smelters, windmills, beehives,
// pickables, plants, fermenters, cooking stations and tameable creatures, keeping their state in
// the ZDO as the game does. Wind strength is a plain value that the host sets. Not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public class Switch : MonoBehaviour
{
    public string m_hoverText = "";
}

public class Fireplace : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public float m_startFuel = 1f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        // This sets fuel on every wake; the game sets the start fuel only when the ZDO has no fuel
        // value yet, so saved fuel is kept.
        m_nview.GetZDO().Set("fuel", m_startFuel);
        m_nview.Register<float>("RPC_SetFuelAmount", RPC_SetFuelAmount);
    }

    private void RPC_SetFuelAmount(long sender, float fuel) => m_nview.GetZDO().Set("fuel", fuel);

    public float GetFuel() => m_nview.GetZDO().GetFloat("fuel");

    public bool IsOn() => m_nview.GetZDO().GetBool("enabled", true);

    /// <summary>
    /// Burns 1 / m_secPerFuel fuel a second while it is lit.
    /// </summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || m_secPerFuel <= 0f || !IsOn())
        {
            return;
        }

        // The game burns fuel by the network time elapsed since the last update, which is kept in
        // the ZDO, and only on the owner; this stub uses the frame time.
        m_nview.GetZDO().Set("fuel", Math.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }

    /// <summary>
    /// Turns the fire off and on where it can be, else adds one fuel item from the user.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }

        if (m_canTurnOff)
        {
            m_nview.GetZDO().Set("enabled", !IsOn());
            return true;
        }

        if (!m_canRefill || m_fuelItem == null || GetFuel() > m_maxFuel - 1f)
        {
            return false;
        }

        ItemDrop.ItemData fuel = user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null)
        {
            return false;
        }

        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        return true;
    }
}

/// <summary>
/// Queued ore is never smelted here; the game's smelter burns fuel and turns queued ore into its
/// product over time.
/// </summary>
public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ZNetView m_nview;
    public int m_maxOre = 10;
    public int m_maxFuel = 3;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private int GetQueueSize() => m_nview.GetZDO().GetInt("queued");

    private float GetFuel() => m_nview.GetZDO().GetFloat("fuel");

    private bool IsItemAllowed(ItemDrop.ItemData item) => m_conversion.Exists(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>
    /// Moves one ore into the queue: the item given, else the first of the user's that a
    /// conversion accepts.
    /// </summary>
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = user.GetInventory().GetAllItems().Find(IsItemAllowed);
        }

        if (item == null || !IsItemAllowed(item) || GetQueueSize() >= m_maxOre)
        {
            return false;
        }

        user.GetInventory().RemoveItem(item, 1);
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, item.m_shared.m_name);
        zdo.Set("queued", queued + 1);
        return true;
    }

    /// <summary>
    /// Adds one fuel item from the user while there is room for a whole one.
    /// </summary>
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item == null)
        {
            item = user.GetInventory().GetItem(fuelName);
        }

        if (item == null || item.m_shared.m_name != fuelName || GetFuel() > m_maxFuel - 1)
        {
            return false;
        }

        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        return true;
    }

    public string OnHoverAddOre() => Localization.instance.Localize(m_addOreSwitch != null ? m_addOreSwitch.m_hoverText : "");

    public string OnHoverAddFuel() => Localization.instance.Localize(m_addWoodSwitch != null ? m_addWoodSwitch.m_hoverText : "");
}

public class Windmill : MonoBehaviour
{
    /// <summary>
    /// The wind strength from 0 to 1, set by the host.
    /// </summary>
    public static float m_windIntensity;

    public float GetPowerOutput() => Mathf.Clamp01(m_windIntensity);
}

public class Beehive : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public string m_name = "$piece_beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public ItemDrop m_honeyItem;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt("level");

    /// <summary>
    /// Gives all the honey to the user; false when there is none.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int honey = GetHoneyLevel();
        if (repeat || honey <= 0)
        {
            return false;
        }

        // In this stub honey never builds up, and the honey goes straight into the inventory; the
        // game's beehive makes honey over time and drops it into the world when it is emptied.
        character.GetInventory().AddItem(m_honeyItem.gameObject, honey);
        m_nview.GetZDO().Set("level", 0);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( {GetHoneyLevel()} / {m_maxHoney} )");
}

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;
    private float m_respawnTimeMinutes = 300f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Picks it once: marks it picked in its ZDO and gives m_amount of its item to the character.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_nview.GetZDO().GetBool("picked"))
        {
            return false;
        }

        // A picked item never respawns here; in the game it grows back after the respawn time, and
        // the item is dropped into the world instead of being put into the inventory.
        m_picked = true;
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
        character.GetInventory().AddItem(m_itemPrefab, m_amount);
        return true;
    }

    public string GetHoverText()
    {
        if (m_picked || m_nview.GetZDO().GetBool("picked"))
        {
            return "";
        }

        return Localization.instance.Localize(GetItemName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => Localization.instance.Localize(GetItemName());

    private string GetItemName() => m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun
    }

    public ZNetView m_nview;
    public string m_name = "Plant";
    public float m_growTime = 3000f;
    public float m_growRadius = 1f;
    public Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null)
        {
            // This overwrites the plant time on every wake; the game sets it only when the ZDO has
            // none, so a plant's growth carries over from one load to the next.
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
    }

    public float GetGrowTime() => m_growTime;

    /// <summary>
    /// Network time less the plant time in the ZDO, in seconds.
    /// </summary>
    public double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("plantTime"))).TotalSeconds;

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_status == Status.Healthy ? "" : " ( " + m_status + " )"));
}

public class Fermenter : MonoBehaviour
{
    private enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public ZNetView m_nview;
    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Seconds since the start time in the ZDO.
    /// </summary>
    private double GetFermentationTime() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("StartTime"))).TotalSeconds;

    private Status GetStatus()
    {
        if (string.IsNullOrEmpty(m_nview.GetZDO().GetString("Content")))
        {
            return Status.Empty;
        }

        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( {GetStatus()} )");
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done
    }

    public ZNetView m_nview;
    public string m_name = "$piece_cookingstation";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Reads a slot's item and cooked time from the ZDO.
    /// </summary>
    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot);
        ItemConversion conversion = GetItemConversion(itemName);
        status = conversion != null && itemName == conversion.m_to?.name ? Status.Done : Status.NotDone;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => (c.m_from != null && c.m_from.name == itemName) || (c.m_to != null && c.m_to.name == itemName));
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
}

public class Tameable : MonoBehaviour
{
    public string m_name = "Creature";
    public float m_tamingTime = 1800f;

    public bool IsTamed()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool("tamed");
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
}
