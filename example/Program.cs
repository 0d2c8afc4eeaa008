// The start: does the loader's part and no more. It builds the few game prefabs that the plug-in
// looks up, loads LannoTor.dll as BepInEx does, lets the game's ZNetScene wake so Jotunn raises
// OnVanillaPrefabsAvailable, prints each piece on the Cultivator's table with its cost, and
// unloads the plug-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The pickables that the plug-in clones, each with the item it gives.
        /// </summary>
        private static readonly (string Pickable, string Item)[] Pickables =
        {
            ("RaspberryBush", "Raspberry"),
            ("BlueberryBush", "Blueberries"),
            ("CloudberryBush", "Cloudberry"),
            ("Pickable_Mushroom", "Mushroom"),
            ("Pickable_Mushroom_yellow", "MushroomYellow"),
            ("Pickable_Dandelion", "Dandelion"),
            ("Pickable_Thistle", "Thistle")
        };

        public static void Main()
        {
            GameObject prefabs = BuildPrefabs();
            GameObject plugin = LoadPlugin();
            WakeZNetScene(prefabs);

            PieceTable table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Console.WriteLine($"Cultivator pieces: {table.m_pieces.Count}");
            foreach (GameObject piecePrefab in table.m_pieces)
            {
                Piece piece = piecePrefab.GetComponent<Piece>();
                string cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
                Console.WriteLine($"  {piecePrefab.name} \"{piece.m_name}\": {cost}");
            }

            UnloadPlugin(plugin);
            Console.WriteLine("LannoTor unloaded.");
        }

        /// <summary>
        /// Builds the game's prefabs under an inactive parent, so none of them wakes, and the
        /// ObjectDB that holds the items.
        /// </summary>
        public static GameObject BuildPrefabs()
        {
            GameObject prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);

            ObjectDB objectDB = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach ((string pickableName, string itemName) in Pickables)
            {
                GameObject item = CreateItem(prefabs, itemName);
                objectDB.m_items.Add(item);

                GameObject pickable = new GameObject(pickableName);
                pickable.transform.SetParent(prefabs.transform, false);
                pickable.AddComponent<ZNetView>();
                pickable.AddComponent<Pickable>().m_itemPrefab = item;
                GameObject model = new GameObject("model");
                model.transform.SetParent(pickable.transform, false);
                model.layer = LayerMask.NameToLayer("item");
                model.AddComponent<Renderer>().sharedMaterial = new Material { name = pickableName + "_mat" };
                model.AddComponent<SphereCollider>();
            }

            GameObject cultivator = CreateItem(prefabs, "Cultivator");
            GameObject pieceTable = new GameObject("_CultivatorPieceTable");
            pieceTable.transform.SetParent(prefabs.transform, false);
            cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable.AddComponent<PieceTable>();
            objectDB.m_items.Add(cultivator);
            return prefabs;
        }

        private static GameObject CreateItem(GameObject prefabs, string name)
        {
            GameObject item = new GameObject(name);
            item.transform.SetParent(prefabs.transform, false);
            ItemDrop itemDrop = item.AddComponent<ItemDrop>();
            itemDrop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            // A blank placeholder icon.
            itemDrop.m_itemData.m_shared.m_icons = new[] { new Sprite { name = name + "_icon" } };
            return item;
        }

        /// <summary>
        /// Loads the plug-in as BepInEx does: the class marked [BepInPlugin] in LannoTor.dll is
        /// added to a new GameObject, so its Awake runs.
        /// </summary>
        public static GameObject LoadPlugin()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LannoTor.dll"));
            Type pluginType = assembly.GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            GameObject host = new GameObject(pluginType.GetCustomAttribute<BepInPlugin>().GUID);
            host.AddComponent(pluginType);
            return host;
        }

        /// <summary>
        /// The game's prefab registry wakes with the game's prefabs in it.
        /// </summary>
        public static ZNetScene WakeZNetScene(GameObject prefabs)
        {
            GameObject scene = new GameObject("_ZNetScene");
            scene.SetActive(false);
            ZNetScene zNetScene = scene.AddComponent<ZNetScene>();
            foreach (Transform child in prefabs.GetComponentsInChildren<Transform>(true))
            {
                if (child.parent == prefabs.transform && child.GetComponent<ItemDrop>() == null)
                {
                    zNetScene.m_prefabs.Add(child.gameObject);
                }
            }

            scene.SetActive(true);
            return zNetScene;
        }

        /// <summary>
        /// Unloading is destroying the plug-in's GameObject, which runs its OnDestroy.
        /// </summary>
        public static void UnloadPlugin(GameObject plugin)
        {
            UnityEngine.Object.Destroy(plugin);
        }
    }
}
