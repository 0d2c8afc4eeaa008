using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LannoTor.Tests
{
    /// <summary>
    /// Loads the plug-in the way the example does, in a fresh world with the example's prefabs,
    /// and unloads it and clears the world afterwards.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly StringWriter Log = new StringWriter();
        protected readonly GameObject Prefabs;
        protected readonly GameObject PluginObject;
        protected readonly ZNet Net;
        private readonly TextWriter _console = Console.Out;

        protected PluginTest()
        {
            Console.SetOut(Log);
            Prefabs = Program.BuildPrefabs();
            PluginObject = Program.LoadPlugin();
            Net = new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        }

        protected ConfigFile Config => PluginObject.GetComponent<BaseUnityPlugin>().Config;

        protected ConfigEntry<T> Setting<T>(string section, string key) => Config.Bind(section, key, default(T), "");

        protected static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

        /// <summary>
        /// An item prefab named name (shared name "$item_name"), kept with the example's prefabs
        /// and listed in ObjectDB.
        /// </summary>
        protected GameObject Item(string name)
        {
            GameObject item = new GameObject(name);
            item.transform.SetParent(Prefabs.transform, false);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            ObjectDB.instance.m_items.Add(item);
            return item;
        }

        /// <summary>
        /// A woken player at position, made the local player.
        /// </summary>
        protected static Player LocalPlayer(Vector3 position = default)
        {
            GameObject go = new GameObject("Player");
            go.transform.position = position;
            Player.m_localPlayer = go.AddComponent<Player>();
            return Player.m_localPlayer;
        }

        public virtual void Dispose()
        {
            if (PluginObject != null)
            {
                Program.UnloadPlugin(PluginObject);
            }

            foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>(true))
            {
                if (transform != null && transform.parent == null)
                {
                    UnityEngine.Object.Destroy(transform.gameObject);
                }
            }

            Input.keysHeld.Clear();
            Input.keysDown.Clear();
            ZInput.buttonsHeld.Clear();
            ZInput.buttonsDown.Clear();
            Console.SetOut(_console);
        }
    }
}
