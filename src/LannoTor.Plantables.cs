/*
 * Registers cultivator pieces cloned from vanilla bush and pickable prefabs, each costing 5 of its
 * own item. Each Register method unsubscribes itself from Jotunn's vanilla-prefab event and then
 * calls RegisterPlantableResource. For the four prefabs registered with convertItemLayer, children
 * on the item layer are moved to Default_small and a hidden remnant marker is added.
 * PlantableResourceRemnant shows the marker while the pickable is picked, and
 * PlantableResourceRemnantHover forwards hover queries from the marker to the pickable.
 */
using Valheim.SettingsGui;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Reflection.Emit;
using TMPro;
using GUIFramework;
using Splatform;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {
        private void RegisterPlantableRaspberryBush()
        {
            // Unsubscribing before doing the work means a second firing of the event cannot clone
            // the same prefab again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableRaspberryBush;

            RegisterPlantableResource(
                "LannoTor_RaspberryBush",
                "RaspberryBush",
                "Raspberry",
                "Raspberry Bush",
                "Plant a raspberry bush.");
        }
        private void RegisterPlantableBlueberryBush()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableBlueberryBush;

            RegisterPlantableResource(
                "LannoTor_BlueberryBush",
                "BlueberryBush",
                "Blueberries",
                "Blueberry Bush",
                "Plant a blueberry bush.");
        }
        private void RegisterPlantableCloudberryBush()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableCloudberryBush;

            RegisterPlantableResource(
                "LannoTor_CloudberryBush",
                "CloudberryBush",
                "Cloudberry",
                "Cloudberry Bush",
                "Plant a cloudberry bush.");
        }

        private void RegisterPlantableMushroom()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableMushroom;

            RegisterPlantableResource(
                "LannoTor_Mushroom",
                "Pickable_Mushroom",
                "Mushroom",
                "Mushroom",
                "Plant a mushroom.",
                convertItemLayer: true);
        }
        private void RegisterPlantableYellowMushroom()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableYellowMushroom;

            RegisterPlantableResource(
                "LannoTor_YellowMushroom",
                "Pickable_Mushroom_yellow",
                "MushroomYellow",
                "Yellow Mushroom",
                "Plant a yellow mushroom.",
                convertItemLayer: true);
        }
        private void RegisterPlantableDandelion()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableDandelion;

            RegisterPlantableResource(
                "LannoTor_Dandelion",
                "Pickable_Dandelion",
                "Dandelion",
                "Dandelion",
                "Plant a dandelion.",
                convertItemLayer: true);
        }
        private void RegisterPlantableThistle()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableThistle;

            RegisterPlantableResource(
                "LannoTor_Thistle",
                "Pickable_Thistle",
                "Thistle",
                "Thistle",
                "Plant thistle.",
                convertItemLayer: true);
        }

        /// <summary>
        /// Clones sourcePrefabName under clonedPrefabName, makes it a removable piece, and adds it
        /// to the cultivator table with the item's first icon and a cost of 5 itemPrefabName. The
        /// enabled switch is read only when the event fires, so changing it later neither adds nor
        /// removes these pieces.
        /// </summary>
        private void RegisterPlantableResource(
            string clonedPrefabName,
            string sourcePrefabName,
            string itemPrefabName,
            string displayName,
            string description,
            bool convertItemLayer = false)
        {
            if (PlantableResourcesEnabled == null || !PlantableResourcesEnabled.Value)
            {
                return;
            }

            GameObject resourcePrefab = PrefabManager.Instance.CreateClonedPrefab(clonedPrefabName, sourcePrefabName);
            if (resourcePrefab == null)
            {
                // On a failed clone, an error is logged and the piece is skipped.
                Logger.LogError($"[PlantableResources] Could not clone {sourcePrefabName}.");
                return;
            }

            if (convertItemLayer)
            {
                // Only children on the "item" layer change; every other child keeps its layer.
                int itemLayer = LayerMask.NameToLayer("item");
                int defaultSmallLayer = LayerMask.NameToLayer("Default_small");

                foreach (Transform child in resourcePrefab.GetComponentsInChildren<Transform>(true))
                {
                    if (child.gameObject.layer == itemLayer)
                    {
                        child.gameObject.layer = defaultSmallLayer;
                    }
                }

                AddPlantableResourceRemnant(resourcePrefab, itemPrefabName);
            }

            Piece resourcePiece = resourcePrefab.GetComponent<Piece>();
            if (resourcePiece == null)
            {
                // A Piece is added when the source prefab has none.
                resourcePiece = resourcePrefab.AddComponent<Piece>();
            }

            resourcePiece.m_canBeRemoved = true;

            GameObject itemPrefab = PrefabManager.Instance.GetPrefab(itemPrefabName);
            ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            Sprite icon = null;

            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
            {
                icon = itemDrop.m_itemData.m_shared.m_icons[0];
            }

            // Without an icon, the method returns after the clone was already made, so no piece is
            // added for it.
            if (icon == null)
            {
                Logger.LogError($"[PlantableResources] Could not find icon for {itemPrefabName}.");
                return;
            }

            PieceConfig pieceConfig = new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = PieceTables.Cultivator,
                Icon = icon
            };

            // Jotunn's RequirementConfig arguments mean 5 of the item, 0 extra per level, and
            // recover set to false.
            pieceConfig.AddRequirement(new RequirementConfig(itemPrefabName, 5, 0, false));

            // The false argument tells Jotunn not to fix references on the prefab.
            var customPiece = new CustomPiece(resourcePrefab, false, pieceConfig);
            PieceManager.Instance.AddPiece(customPiece);
        }

        /// <summary>
        /// Adds a small hidden cylinder named PlantableRemnantName under the prefab, and a
        /// PlantableResourceRemnant controller on its root. A prefab that already has that child is
        /// left unchanged. The cylinder gets a copy of the first renderer material found under the
        /// prefab, the Default_small layer, an enabled collider and the hover forwarder.
        /// </summary>
        private static void AddPlantableResourceRemnant(GameObject resource, string itemPrefabName)
        {
            if (resource == null)
            {
                return;
            }

            if (resource.transform.Find(PlantableRemnantName) != null)
            {
                return;
            }

            Renderer sourceRenderer = resource.GetComponentInChildren<Renderer>(true);
            Material sourceMaterial = sourceRenderer != null ? sourceRenderer.sharedMaterial : null;

            GameObject remnant = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            remnant.name = PlantableRemnantName;
            remnant.transform.SetParent(resource.transform, false);

            // Unity's cylinder is 2 units tall, so a y scale of 0.08 makes it 0.16 tall. Raising
            // it by 0.08 puts its base at the prefab's origin.
            remnant.transform.localScale = new Vector3(0.10f, 0.08f, 0.10f);
            remnant.transform.localPosition = new Vector3(0f, 0.08f, 0f);
            remnant.transform.localRotation = Quaternion.identity;

            remnant.layer = LayerMask.NameToLayer("Default_small");

            Collider remnantCollider = remnant.GetComponent<Collider>();
            if (remnantCollider != null)
            {
                remnantCollider.enabled = true;
            }

            Renderer remnantRenderer = remnant.GetComponent<Renderer>();
            if (remnantRenderer != null && sourceMaterial != null)
            {
                // A new Material is made from the source, so the marker does not share the plant's
                // material instance.
                Material remnantMaterial = new Material(sourceMaterial);
                remnantMaterial.name = $"LannoTor_{itemPrefabName}_RemnantMaterial";
                remnantRenderer.sharedMaterial = remnantMaterial;
            }

            if (remnant.GetComponent<PlantableResourceRemnantHover>() == null)
            {
                remnant.AddComponent<PlantableResourceRemnantHover>();
            }

            remnant.SetActive(false);

            if (resource.GetComponent<PlantableResourceRemnant>() == null)
            {
                resource.AddComponent<PlantableResourceRemnant>();
            }
        }

        /// <summary>
        /// Shows the remnant marker while the pickable is picked and hides it otherwise, polling at
        /// most every 0.25 s.
        /// </summary>
        private sealed class PlantableResourceRemnant : MonoBehaviour
        {
            private Pickable _pickable;
            private GameObject _marker;
            private float _nextUpdate;

            private void Awake()
            {
                _pickable = GetComponent<Pickable>();
                Transform markerTransform = transform.Find(PlantableRemnantName);
                _marker = markerTransform != null ? markerTransform.gameObject : null;
                UpdateMarker();
            }

            private void Update()
            {
                if (Time.time < _nextUpdate)
                {
                    return;
                }

                _nextUpdate = Time.time + 0.25f;
                UpdateMarker();
            }

            private void UpdateMarker()
            {
                if (_pickable == null || _marker == null)
                {
                    return;
                }

                // The ZDO "picked" value is preferred, with the local field used as the default
                // when there is no ZDO.
                bool picked = _pickable.m_picked;
                if (_pickable.m_nview != null && _pickable.m_nview.IsValid())
                {
                    ZDO zdo = _pickable.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        picked = zdo.GetBool("picked", picked);
                    }
                }

                // SetActive is called only when the state changes.
                if (_marker.activeSelf != picked)
                {
                    _marker.SetActive(picked);
                }
            }
        }

        /// <summary>
        /// Hovering the marker gives the pickable's own hover name and text, or empty strings when
        /// no Pickable is found among its parents.
        /// </summary>
        private sealed class PlantableResourceRemnantHover : MonoBehaviour, Hoverable
        {
            private Pickable _pickable;

            private void Awake()
            {
                _pickable = GetComponentInParent<Pickable>();
            }

            public string GetHoverText()
            {
                if (_pickable == null)
                {
                    return "";
                }

                return _pickable.GetHoverText();
            }

            public string GetHoverName()
            {
                if (_pickable == null)
                {
                    return "";
                }

                return _pickable.GetHoverName();
            }

            public float GetHoverOffset()
            {
                return 0f;
            }
        }
    }
}
