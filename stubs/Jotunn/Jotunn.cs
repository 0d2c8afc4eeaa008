// Stand-in for the Jotunn modding library: a small working replacement with only the members that
// the plug-in calls (config binding, prefab cloning and lookup, pieces on piece tables). Server
// sync of config entries needs a server and is not rebuilt. Not Jotunn's code.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// The synced argument is ignored here and the entry is bound as a plain local setting; in
        /// Jotunn, a synced entry is marked admin-only and its value is sent from the server to
        /// clients.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description, bool synced = true)
        {
            return config.Bind(section, key, defaultValue, description);
        }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Cultivator = "_CultivatorPieceTable";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }

        public int Amount { get; }

        public int AmountPerLevel { get; }

        public bool Recover { get; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string PieceTable { get; set; }

        public Sprite Icon { get; set; }

        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn, true makes it swap the prefab's mock references
        /// for the real game objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }

        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// Raised once the game's prefabs are in ZNetScene, when it wakes.
        /// </summary>
        public static event Action OnVanillaPrefabsAvailable;

        private GameObject m_container;
        private readonly List<GameObject> m_clones = new List<GameObject>();

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>
        /// Clones the game prefab baseName as a prefab named name, kept under an inactive parent so
        /// it is not woken; null when there is no such prefab.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                return null;
            }

            if (m_container == null)
            {
                m_container = new GameObject("PrefabContainer");
                m_container.SetActive(false);
            }

            GameObject clone = UnityEngine.Object.Instantiate(source, m_container.transform);
            clone.name = name;
            m_clones.Add(clone);
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            m_clones.RemoveAll(clone => clone == null);
            GameObject found = m_clones.Find(clone => clone.name == name);
            if (found == null && ZNetScene.instance != null)
            {
                found = ZNetScene.instance.GetPrefab(name);
            }

            if (found == null && ObjectDB.instance != null)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
            }

            return found;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// Gives the prefab's Piece the config's name, description, icon and requirements, and adds
        /// the prefab to the named piece table and to ZNetScene.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            PieceConfig config = customPiece.PieceConfig;
            Piece piece = customPiece.PiecePrefab.GetComponent<Piece>();
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_icon = config.Icon;

            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in config.Requirements)
            {
                GameObject item = ObjectDB.instance?.GetItemPrefab(requirement.Item);
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = item != null ? item.GetComponent<ItemDrop>() : null,
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel,
                    m_recover = requirement.Recover
                });
            }

            piece.m_resources = requirements.ToArray();

            PieceTable table = FindPieceTable(config.PieceTable);
            if (table == null)
            {
                return false;
            }

            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance?.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }

        private static PieceTable FindPieceTable(string name)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (table != null && table.name == name)
                {
                    return table;
                }
            }

            return null;
        }
    }
}
