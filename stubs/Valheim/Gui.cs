// Stand-in for the game Valheim's menus: the inventory and crafting window, the startup scenes,
// and the platform layer's local user. The open tab is a plain value that the host sets. Not the
// game's code.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Button m_craftButton;
    public TextMeshProUGUI m_recipeName;
    public float m_craftDuration = 2f;
    public float m_multiCraftDuration = 6f;
    public int m_multiCraftAmount = 5;
    private bool m_touchMultiCrafting;

    public List<Recipe> m_availableRecipes = new List<Recipe>();
    public Recipe m_selectedRecipe;
    private Recipe m_craftRecipe;
    private float m_craftTimer = -1f;

    /// <summary>
    /// Whether the crafting tab is open, set by the host.
    /// </summary>
    public bool m_inCraftTab = true;

    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;

    private void Awake()
    {
        instance = this;
    }

    public bool InCraftTab() => m_inCraftTab;

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null)
        {
            return;
        }

        m_craftRecipe = m_selectedRecipe;
        m_craftTimer = 0f;
    }

    /// <summary>
    /// Advances the craft timer and crafts once it passes the craft duration.
    /// </summary>
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftRecipe == null || m_craftTimer < 0f)
        {
            return;
        }

        m_craftTimer += dt;
        if (m_craftTimer >= (m_touchMultiCrafting ? m_multiCraftDuration : m_craftDuration))
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    /// <summary>
    /// Crafts the recipe once, or m_multiCraftAmount times while multi-crafting, when the player
    /// has the resources for all of them.
    /// </summary>
    public void DoCrafting(Player player)
    {
        int amount = m_touchMultiCrafting ? m_multiCraftAmount : 1;
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1, amount))
        {
            return;
        }

        player.ConsumeResources(m_craftRecipe.m_resources, 1, -1, amount);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount * amount);
    }

    /// <summary>
    /// Writes the needed amount into the element's text, red when the player has too few.
    /// </summary>
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        int amount = req.GetAmount(quality) * craftMultiplier;
        TMP_Text text = elementRoot.GetComponentInChildren<TMP_Text>(true);
        text.text = amount.ToString();
        bool enough = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) >= amount;
        text.color = enough ? Color.white : Color.red;
        return true;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>
    /// Runs every frame while the inventory is open: the game moves the dragged item's icon here.
    /// </summary>
    private void UpdateItemDrag()
    {
    }

    public bool HaveRepairableItems() => FindRepairableItem() != null;

    public void RepairOneItem()
    {
        ItemDrop.ItemData item = FindRepairableItem();
        if (item != null)
        {
            item.m_durability = item.m_shared.m_maxDurability;
        }
    }

    private static ItemDrop.ItemData FindRepairableItem()
    {
        return Player.m_localPlayer?.GetInventory().GetAllItems().Find(item => item.m_durability < item.m_shared.m_maxDurability);
    }

    /// <summary>
    /// The game refreshes the repair button here.
    /// </summary>
    private void UpdateRepair()
    {
    }
}

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;

    public bool m_introOnStartup = true;

    private void Awake()
    {
        s_instance = this;
    }
}

public class SceneLoader : MonoBehaviour
{
    private bool _showLogos = true;
    public GameObject coffeeStainLogo;
    public GameObject ironGateLogo;
    public GameObject gameLogo;

    public void StartLoading() => ShowLogos();

    private void Update() => ShowLogos();

    private void ShowLogos()
    {
        if (!_showLogos)
        {
            return;
        }

        coffeeStainLogo?.SetActive(true);
        ironGateLogo?.SetActive(true);
        gameLogo?.SetActive(true);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static bool s_firstStartup = true;

    public Animator m_menuAnimator;

    private void Start()
    {
        if (s_firstStartup)
        {
            m_menuAnimator.SetBool("FirstStartup", true);
        }
    }
}

namespace Valheim.SettingsGui
{
    /// <summary>
    /// Holds the namespace that the plug-in's files name in a using line.
    /// </summary>
    public class SettingsGuiNamespace
    {
    }
}

namespace GUIFramework
{
    /// <summary>
    /// Holds the namespace that the plug-in's files name in a using line.
    /// </summary>
    public class GuiFrameworkNamespace
    {
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID;
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser = new PlatformUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}
