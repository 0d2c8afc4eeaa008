// Stand-in for the game Valheim's world and network registries (ZNet, ZNetScene, ZNetView, ZDO,
// ZoneSystem), its input and localization. Values the engine or network would measure (time,
// ground height, water level, buttons, key names) are plain values that the host sets.
// Not the game's code.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash of the string that is the same on every run (FNV-1a).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }

            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
}

/// <summary>
/// An object's networked state: values by their type and the stable hash of their name, so a
/// float and a string may share a name.
/// </summary>
public class ZDO
{
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, object value) => m_values[(value.GetType(), hash)] = value;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Set while the game makes ghosts and previews, which get no networked state.
    /// </summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_rpcs;

    private void Awake()
    {
        m_zdo = m_forceDisableInit ? null : new ZDO();
        m_rpcs = new Dictionary<string, Delegate>();
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => true;

    public void ClaimOwnership()
    {
    }

    public void Register<T>(string name, Action<long, T> handler) => m_rpcs[name] = handler;

    /// <summary>
    /// Runs the handler registered under that name with this peer as the sender.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_rpcs.TryGetValue(method, out Delegate handler))
        {
            return;
        }

        object[] args = new object[parameters.Length + 1];
        args[0] = 0L;
        parameters.CopyTo(args, 1);
        handler.DynamicInvoke(args);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>
    /// The network time in seconds, set by the host.
    /// </summary>
    public double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

/// <summary>
/// The game's prefab registry. When it wakes the game's prefabs are in place, and Jotunn's hook on
/// this Awake raises PrefabManager.OnVanillaPrefabsAvailable.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    /// <summary>
    /// The terrain height, set by the host.
    /// </summary>
    public float m_groundHeight;

    private void Awake()
    {
        instance = this;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

/// <summary>
/// Buttons held and pressed this frame, and whether a gamepad is in use, are set by the host.
/// </summary>
public static class ZInput
{
    public static readonly HashSet<string> buttonsHeld = new HashSet<string>();
    public static readonly HashSet<string> buttonsDown = new HashSet<string>();
    public static bool gamepadActive;

    public static bool GetButton(string name) => buttonsHeld.Contains(name);

    public static bool GetButtonDown(string name) => buttonsDown.Contains(name);

    public static bool IsGamepadActive() => gamepadActive;
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// Words by token without its "$" (such as KEY_Use or item_wood), set by the host.
    /// </summary>
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>
    /// Replaces each $token that has a word; others are left as they are.
    /// </summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}
