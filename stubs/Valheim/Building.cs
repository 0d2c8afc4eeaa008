// Stand-in for the game Valheim's building: pieces and piece tables, wear, crafting stations,
// wards, containers, terrain and vehicles. Cover, rain and terrain paint are plain values that the
// host sets. Not the game's code.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved;
    public bool m_cultivatedGroundOnly;
    public EffectList m_placeEffect = new EffectList();
    public bool m_invalidPlacementHeightlight;
    public long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;

    public void SetCreator(long uid, PlatformUserID platformUserID) => m_creator = uid;

    public long GetCreator() => m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    public GameObject GetSelectedPrefab() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            GameObject effect = Object.Instantiate(prefab, basePos, baseRot);
            effect.transform.SetParent(baseParent, true);
            created.Add(effect);
        }

        return created.ToArray();
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    /// <summary>
    /// Whether it rains, set by the host.
    /// </summary>
    public static bool m_raining;

    public MaterialType m_materialType;
    public float m_health = 100f;
    public float m_healthValue = 100f;

    /// <summary>
    /// Whether the piece has a roof over it, set by the host.
    /// </summary>
    public bool m_haveRoof;

    public bool HaveRoof() => m_haveRoof;

    public bool IsUnderWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;

    /// <summary>
    /// Rain on an exposed piece and water around a sunken one each wear one health a second.
    /// </summary>
    public void UpdateWear(float dt)
    {
        if (m_raining && !HaveRoof())
        {
            m_healthValue -= dt;
        }

        if (IsUnderWater())
        {
            m_healthValue -= dt;
        }
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        PlayerBase = 4
    }

    public Type m_type;
    public Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    public GameObject m_areaMarker;
    public bool m_craftRequireRoof = true;

    /// <summary>
    /// Whether the station has a roof over it, set by the host.
    /// </summary>
    public bool m_haveRoof;

    private void Start()
    {
        s_allStations.Add(this);
        CircleProjector marker = m_areaMarker != null ? m_areaMarker.GetComponent<CircleProjector>() : null;
        if (marker != null)
        {
            marker.m_radius = m_rangeBuild;
        }
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        return s_allStations.Exists(station => station != null && station.m_name == name
            && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild);
    }

    public bool CheckUsable(Player player, bool showMessage)
    {
        return !m_craftRequireRoof || m_haveRoof;
    }

    /// <summary>
    /// The game's per-frame update of the station; the player-base areas it owns stay as set.
    /// </summary>
    public void CustomUpdate(float dt)
    {
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>
    /// False when the point lies inside an active ward that does not permit the local player.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area != null && area.gameObject.activeInHierarchy
                && Vector3.Distance(area.transform.position, point) < area.m_radius + radius
                && !area.m_permitted.Contains(playerID))
            {
                return false;
            }
        }

        return true;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    public ZNetView m_nview;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;

    /// <summary>
    /// Whether another player has it open, set by the host.
    /// </summary>
    public bool m_inUse;

    private Inventory m_inventory;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public bool CheckAccess(long playerID)
    {
        return m_privacy != PrivacySetting.Private || (m_piece != null && m_piece.GetCreator() == playerID);
    }

    /// <summary>
    /// Writes the contents into the ZDO, as name and stack pairs.
    /// </summary>
    public void Save()
    {
        List<string> items = new List<string>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            items.Add(item.m_shared.m_name + ":" + item.m_stack);
        }

        m_nview.GetZDO().Set("items", string.Join(";", items));
    }

    /// <summary>
    /// Called by the game when the container is destroyed.
    /// </summary>
    public void OnDestroyed()
    {
        Destroy(gameObject);
    }
}

public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>
    /// Terrain paint by whole-metre cell (x, z), set by the host; red is dirt, green cultivated
    /// soil, blue paved.
    /// </summary>
    public Dictionary<(int, int), Color> m_paint = new Dictionary<(int, int), Color>();

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(heightmap => heightmap != null && heightmap.gameObject.activeInHierarchy);

    public Color GetPaintMask(Vector3 point)
    {
        return m_paint.TryGetValue((Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.z)), out Color paint) ? paint : new Color(0f, 0f, 0f, 0f);
    }

    public bool IsCultivated(Vector3 point) => GetPaintMask(point).g > 0.5f;
}

public class TerrainModifier : MonoBehaviour
{
}

public class GuidePoint : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}
