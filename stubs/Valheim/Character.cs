// Stand-in for the game Valheim's characters: Character, Humanoid, Player and the status effect
// manager, with the plain behaviour the plug-in's patches change. Not the game's code.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class SEMan
{
    private readonly HashSet<int> m_statusEffects = new HashSet<int>();

    /// <summary>
    /// The host adds an effect by the stable hash of its name.
    /// </summary>
    public void AddStatusEffect(int nameHash) => m_statusEffects.Add(nameHash);

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Contains(nameHash);
}

public class Character : MonoBehaviour
{
    public SEMan m_seman;
    public float m_walkSpeed = 1.6f;

    /// <summary>
    /// Swimming, standing on the ground and the collider stood on are set by the host.
    /// </summary>
    public bool m_swimming;
    public bool m_onGround = true;
    public Collider m_lastGroundCollider;

    protected virtual void Awake()
    {
        m_seman = new SEMan();
    }

    public bool IsSwimming() => m_swimming;

    public bool IsOnGround() => m_onGround;

    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    /// <summary>
    /// Moves the character forward at m_walkSpeed.
    /// </summary>
    public void UpdateWalking(float dt)
    {
        transform.position = transform.position + transform.rotation * Vector3.forward * (m_walkSpeed * dt);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Puts the item in the right hand; it stays in the inventory.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        item.m_equipped = true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

    /// <summary>
    /// Moves the hand items out of the hands; they stay in the inventory.
    /// </summary>
    public void HideHandItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem })
        {
            if (item != null)
            {
                item.m_equipped = false;
            }
        }

        m_rightItem = null;
        m_leftItem = null;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        CanAlmostBuild
    }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;

    public long m_playerID = 1;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange;
    public float m_equipmentMovementModifier;
    public float m_stamina = 100f;
    public List<Food> m_foods = new List<Food>();
    public Piece m_hoveringPiece;
    public CraftingStation m_currentStation;

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public int m_placeRotation;
    public float m_scrollCurrAmount;
    public bool m_noPlacementCost;

    /// <summary>
    /// Where the player aims while building, set by the host.
    /// </summary>
    public Vector3 m_placementPoint;

    protected override void Awake()
    {
        base.Awake();
        m_autoPickupRange = 2f;
    }

    public long GetPlayerID() => m_playerID;

    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        if (m_seman.HaveStatusEffect("BeltStrength".GetStableHashCode()))
        {
            weight += 150f;
        }

        return weight;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 0f;
        stamina = 0f;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public float GetJogSpeedFactor() => 1f + m_equipmentMovementModifier;

    public float GetRunSpeedFactor() => 1f + m_equipmentMovementModifier;

    public bool HaveStamina(float amount) => m_stamina >= amount;

    public void UseStamina(float amount) => m_stamina -= amount;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public Piece GetHoveringPiece() => m_hoveringPiece;

    /// <summary>
    /// Hands the use to the Interactable found in go or its parents.
    /// </summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>
    /// Repairs the hovered piece to full health.
    /// </summary>
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece hovering = GetHoveringPiece();
        WearNTear wear = hovering != null ? hovering.GetComponent<WearNTear>() : null;
        if (wear == null || wear.m_healthValue >= wear.m_health)
        {
            return;
        }

        wear.m_healthValue = wear.m_health;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanBuild && m_inventory.CountItems(name, -1, true) < requirement.m_amount)
            {
                return false;
            }

            if (mode == RequirementMode.CanAlmostBuild && !m_inventory.HaveItem(name, true))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With discover set, having any of each resource is enough; else each is needed amount times.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            int needed = discover ? 1 : requirement.GetAmount(qualityLevel) * amount;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) < needed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes from the player's own inventory what it has of each requirement.
    /// </summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    /// <summary>
    /// Puts a ghost of the selected piece at the aim point, turned by m_placeRotation steps of
    /// 22.5 degrees.
    /// </summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        GameObject selected = m_buildPieces != null ? m_buildPieces.GetSelectedPrefab() : null;
        if (selected == null)
        {
            if (m_placementGhost != null)
            {
                m_placementGhost.SetActive(false);
            }

            return;
        }

        if (m_placementGhost == null || m_placementGhost.name != selected.name)
        {
            if (m_placementGhost != null)
            {
                Destroy(m_placementGhost);
            }

            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(selected);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = selected.name;
        }

        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = m_placementPoint;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
    }

    /// <summary>
    /// Updates the ghost and, when the place button is pressed, places the selected piece.
    /// </summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdatePlacementGhost(false);
        if (!takeInput || !ZInput.GetButtonDown("Attack") || m_placementGhost == null)
        {
            return;
        }

        TryPlacePiece(m_buildPieces.GetSelectedPrefab().GetComponent<Piece>());
    }

    /// <summary>
    /// Places a copy of the piece at the ghost when its requirements are met, and pays for it.
    /// </summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            return false;
        }

        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        if (!m_noPlacementCost)
        {
            ConsumeResources(piece.m_resources, 0, -1, 1);
        }

        return true;
    }
}
