/*
 * Extends cultivator planting from one plant to a row of up to five. The UpdatePlacementGhost
 * postfix keeps four preview copies of the selected plant beside the vanilla ghost. The
 * TryPlacePiece prefix and postfix save the rotation state and record a successful centre plant.
 * The UpdatePlacement postfix then places the extra plants, pays for them and restores the
 * rotation state. The preview copies are cached by prefab name, rebuilt when the selection changes
 * and destroyed in the plugin's OnDestroy.
 */
using System;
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
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using GUIFramework;
using Splatform;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {
        /// <summary>
        /// Destroys the cached preview copies and forgets their prefab name, so the next
        /// EnsurePlantRowPreviewGhosts call rebuilds them.
        /// </summary>
        private static void DestroyPlantRowPreviewGhosts()
        {
            for (int i = 0; i < PlantRowPreviewGhosts.Length; i++)
            {
                if (PlantRowPreviewGhosts[i] != null)
                {
                    UnityEngine.Object.Destroy(PlantRowPreviewGhosts[i]);
                    PlantRowPreviewGhosts[i] = null;
                }
            }

            _plantRowPreviewSourceName = null;
        }

        /// <summary>
        /// Null slots are skipped, so calling this before any copy exists does nothing.
        /// </summary>
        private static void SetPlantRowPreviewActive(bool active)
        {
            for (int i = 0; i < PlantRowPreviewGhosts.Length; i++)
            {
                if (PlantRowPreviewGhosts[i] != null)
                {
                    PlantRowPreviewGhosts[i].SetActive(active);
                }
            }
        }

        /// <summary>
        /// Slot i is placed offsets[i] plant spacings from the centre, with offsets { -1, 1, -2, 2
        /// }.
        /// </summary>
        private static readonly GameObject[] PlantRowPreviewGhosts = new GameObject[4];
        private static string _plantRowPreviewSourceName = null;

        /// <summary>
        /// These layers count as obstructions for grow space. The "ghost" layer given to the
        /// preview copies is not among them, so the copies never block each other.
        /// </summary>
        private static readonly int PlantRowGrowSpaceMask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid");

        /// <summary>
        /// True when no collider on those layers touches a sphere of the plant's grow radius. A
        /// null plant has no space.
        /// </summary>
        private static bool HasPlantRowGrowSpace(Vector3 position, Plant plant)
        {
            if (plant == null)
            {
                return false;
            }

            Collider[] colliders = Physics.OverlapSphere(
                position,
                plant.m_growRadius,
                PlantRowGrowSpaceMask);

            return colliders.Length == 0;
        }

        /// <summary>
        /// Returns true when all four preview copies exist for the plant prefab currently selected
        /// in the player's build table, creating them if needed. The copies are rebuilt when the
        /// selected prefab's name differs from the cached one or when any slot is empty. A failed
        /// copy destroys them all and returns false.
        /// </summary>
        private static bool EnsurePlantRowPreviewGhosts(Player player, GameObject vanillaGhost)
        {
            if (player == null || vanillaGhost == null)
            {
                return false;
            }

            PieceTable pieceTable = Traverse.Create(player)
                .Field("m_buildPieces")
                .GetValue<PieceTable>();

            if (pieceTable == null)
            {
                return false;
            }

            GameObject selectedPrefab = pieceTable.GetSelectedPrefab();
            if (selectedPrefab == null)
            {
                return false;
            }

            if (selectedPrefab.GetComponent<Plant>() == null)
            {
                return false;
            }

            string sourceName = selectedPrefab.name;
            bool needsRecreate = _plantRowPreviewSourceName != sourceName;

            for (int i = 0; i < PlantRowPreviewGhosts.Length; i++)
            {
                if (PlantRowPreviewGhosts[i] == null)
                {
                    needsRecreate = true;
                    break;
                }
            }

            if (!needsRecreate)
            {
                return true;
            }

            DestroyPlantRowPreviewGhosts();
            _plantRowPreviewSourceName = sourceName;

            for (int i = 0; i < PlantRowPreviewGhosts.Length; i++)
            {
                GameObject previewGhost;

                // Set only around Instantiate and reset in finally, so an exception cannot leave
                // it set for later objects.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    previewGhost = UnityEngine.Object.Instantiate(selectedPrefab);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                }

                if (previewGhost == null)
                {
                    DestroyPlantRowPreviewGhosts();
                    return false;
                }

                previewGhost.name = selectedPrefab.name + "_LannoTor_PlantRowPreview";

                // Every child is moved to the ghost layer. Joints, rigidbodies, terrain modifiers,
                // guide points and lights are then removed from the copy.
                int ghostLayer = LayerMask.NameToLayer("ghost");

                foreach (Transform child in previewGhost.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.layer = ghostLayer;
                }

                foreach (Joint joint in previewGhost.GetComponentsInChildren<Joint>(true))
                {
                    UnityEngine.Object.Destroy(joint);
                }

                foreach (Rigidbody rigidbody in previewGhost.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.Destroy(rigidbody);
                }

                foreach (TerrainModifier terrainModifier in previewGhost.GetComponentsInChildren<TerrainModifier>(true))
                {
                    UnityEngine.Object.Destroy(terrainModifier);
                }

                foreach (GuidePoint guidePoint in previewGhost.GetComponentsInChildren<GuidePoint>(true))
                {
                    UnityEngine.Object.Destroy(guidePoint);
                }

                foreach (Light light in previewGhost.GetComponentsInChildren<Light>(true))
                {
                    UnityEngine.Object.Destroy(light);
                }

                // A child named _GhostOnly is switched on in the copy.
                Transform ghostOnly = previewGhost.transform.Find("_GhostOnly");
                if (ghostOnly != null)
                {
                    ghostOnly.gameObject.SetActive(true);
                }

                PlantRowPreviewGhosts[i] = previewGhost;
            }

            return true;
        }

        /// <summary>
        /// Plant Row.
        ///
        /// - Preview: shows the planned row positions while planting.
        /// - StaminaCost: optionally consumes stamina for the additional plants.
        ///
        /// Notes:
        /// - The center plant is the plant selected by the player.
        /// - Additional plants are clones of that same plant prefab, placed in a row
        ///   perpendicular to the placement direction in the order
        ///   left 1, right 1, left 2, right 2.
        /// - An additional plant is skipped when its position is not cultivated
        ///   (where required) or lacks grow space; placement stops once the player
        ///   runs out of resources or stamina.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class Player_UpdatePlacementGhost_PlantRow_Patch
        {
            /// <summary>
            /// Positions the four preview copies each time the placement ghost updates. They are
            /// hidden when the feature or the preview is off, there is no active ghost, or the
            /// ghost is not a plant piece. Each shown copy sits on the ground along the row and is
            /// highlighted as invalid when its spot is not cultivated where cultivation is
            /// required, or lacks grow space.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!PlantRowEnabled.Value || !PlantRowShowPreview.Value)
                {
                    SetPlantRowPreviewActive(false);
                    return;
                }

                if (__instance == null)
                {
                    SetPlantRowPreviewActive(false);
                    return;
                }

                GameObject placementGhost = Traverse.Create(__instance)
                    .Field("m_placementGhost")
                    .GetValue<GameObject>();

                if (placementGhost == null || !placementGhost.activeSelf)
                {
                    SetPlantRowPreviewActive(false);
                    return;
                }

                Plant plant = placementGhost.GetComponent<Plant>();
                Piece piece = placementGhost.GetComponent<Piece>();

                if (plant == null || piece == null)
                {
                    SetPlantRowPreviewActive(false);
                    return;
                }

                if (!EnsurePlantRowPreviewGhosts(__instance, placementGhost))
                {
                    SetPlantRowPreviewActive(false);
                    return;
                }

                // The spacing is at least twice the grow radius. With PlantSpacing at 1 and a grow
                // radius of 0.8, plants are 1.6 m apart.
                float spacing = Mathf.Max(PlantRowSpacing.Value, plant.m_growRadius * 2f);
                // The row runs along the ghost's local right axis, across the placement direction.
                Vector3 rowDirection = placementGhost.transform.rotation * Vector3.right;
                // Includes the centre plant. Example: an affordable count of 3 shows ghosts 0 and
                // 1 (left 1, right 1) and hides the outer two. As in the placement loop, a bad
                // spot uses up no plant, so the next ghost is shown in its place.
                int affordableCount = GetAffordablePlantRowCount(__instance, piece);
                int plannedCount = 0;

                int[] offsets = new int[] { -1, 1, -2, 2 };

                for (int i = 0; i < PlantRowPreviewGhosts.Length; i++)
                {
                    GameObject previewGhost = PlantRowPreviewGhosts[i];
                    if (previewGhost == null)
                    {
                        continue;
                    }

                    // plannedCount + 2 counts this ghost and the center plant, which the vanilla ghost shows.
                    if (plannedCount + 2 > affordableCount)
                    {
                        previewGhost.SetActive(false);
                        continue;
                    }

                    Vector3 previewPosition = placementGhost.transform.position + rowDirection * spacing * offsets[i];

                    if (ZoneSystem.instance != null)
                    {
                        // The spot's height is taken from the ground there rather than from the
                        // ghost.
                        previewPosition.y = ZoneSystem.instance.GetGroundHeight(previewPosition);
                    }

                    previewGhost.transform.position = previewPosition;
                    previewGhost.transform.rotation = placementGhost.transform.rotation;
                    previewGhost.SetActive(true);

                    bool invalidPlacement = false;

                    Heightmap heightmap = Heightmap.FindHeightmap(previewPosition);

                    if (piece.m_cultivatedGroundOnly)
                    {
                        if (heightmap == null || !heightmap.IsCultivated(previewPosition))
                        {
                            invalidPlacement = true;
                        }
                    }

                    if (!HasPlantRowGrowSpace(previewPosition, plant))
                    {
                        invalidPlacement = true;
                    }

                    if (!invalidPlacement)
                    {
                        plannedCount++;
                    }

                    Piece previewPiece = previewGhost.GetComponent<Piece>();
                    if (previewPiece != null)
                    {
                        previewPiece.SetInvalidPlacementHeightlight(invalidPlacement);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
        private static class Player_TryPlacePiece_PlantRow_Patch
        {
            // Saves the private placement rotation and scroll amount when a plant is being placed.
            // The restore flag is cleared first, so placing a non-plant piece never triggers a
            // restore.
            private static void Prefix(Player __instance, Piece __0)
            {
                _plantRowRestoreRotation = false;

                if (!PlantRowEnabled.Value || __instance == null || __0 == null)
                {
                    return;
                }

                if (__0.GetComponent<Plant>() == null)
                {
                    return;
                }

                _plantRowSavedPlaceRotation = Traverse.Create(__instance)
                    .Field("m_placeRotation")
                    .GetValue<int>();

                _plantRowSavedScrollAmount = Traverse.Create(__instance)
                    .Field("m_scrollCurrAmount")
                    .GetValue<float>();
            }

            // After a successful plant placement, records the ghost's position and rotation and
            // arms the UpdatePlacement postfix. Any other outcome leaves nothing armed.
            private static void Postfix(Player __instance, Piece __0, bool __result)
            {
                _plantRowPlaceSuccessful = false;
                _plantRowPlacedPiece = null;

                if (!PlantRowEnabled.Value || !__result || __instance == null || __0 == null)
                {
                    return;
                }

                if (__0.GetComponent<Plant>() == null)
                {
                    return;
                }

                GameObject placementGhost = Traverse.Create(__instance)
                    .Field("m_placementGhost")
                    .GetValue<GameObject>();

                if (placementGhost == null)
                {
                    return;
                }

                _plantRowPlacedPosition = placementGhost.transform.position;
                _plantRowPlacedRotation = placementGhost.transform.rotation;
                _plantRowPlacedPiece = __0;
                _plantRowPlaceSuccessful = true;
                _plantRowRestoreRotation = true;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Player_UpdatePlacement_PlantRow_Patch
        {
            /// <summary>
            /// Places the extra plants for a centre plant recorded by TryPlacePiece, in the order
            /// left 1, right 1, left 2, right 2. A spot that fails the cultivation or grow-space
            /// test is skipped, while missing requirements or stamina end the row. Unlike the
            /// preview, this loop uses no affordable count.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!_plantRowPlaceSuccessful)
                {
                    return;
                }

                try
                {
                    if (!PlantRowEnabled.Value || __instance == null || _plantRowPlacedPiece == null)
                    {
                        return;
                    }

                    Plant plant = _plantRowPlacedPiece.GetComponent<Plant>();
                    if (plant == null)
                    {
                        return;
                    }

                    float spacing = Mathf.Max(PlantRowSpacing.Value, plant.m_growRadius * 2f);
                    Vector3 rowDirection = _plantRowPlacedRotation * Vector3.right;
                    int[] offsets = new int[] { -1, 1, -2, 2 };
                    // When the player's no-placement-cost flag is set, requirements are neither
                    // checked nor spent.
                    bool noPlacementCost = Traverse.Create(__instance)
                        .Field("m_noPlacementCost")
                        .GetValue<bool>();

                    foreach (int offset in offsets)
                    {
                        Vector3 position = _plantRowPlacedPosition + (rowDirection * spacing * offset);

                        if (ZoneSystem.instance != null)
                        {
                            position.y = ZoneSystem.instance.GetGroundHeight(position);
                        }

                        Heightmap heightmap = Heightmap.FindHeightmap(position);

                        if (_plantRowPlacedPiece.m_cultivatedGroundOnly)
                        {
                            if (heightmap == null || !heightmap.IsCultivated(position))
                            {
                                continue;
                            }
                        }

                        if (!HasPlantRowGrowSpace(position, plant))
                        {
                            continue;
                        }

                        if (!noPlacementCost)
                        {
                            // This call goes through the HaveRequirements patch, so with planting
                            // from containers enabled, nearby stock can satisfy it.
                            if (!__instance.HaveRequirements(_plantRowPlacedPiece, Player.RequirementMode.CanBuild))
                            {
                                break;
                            }
                        }

                        // Negative costs are treated as 0. Example: a cost of 2 with all four
                        // extras placed uses 8 stamina.
                        float extraStaminaCost = Mathf.Max(0f, PlantRowExtraStaminaCost.Value);
                        if (PlantRowConsumeStamina.Value && extraStaminaCost > 0f)
                        {
                            if (!__instance.HaveStamina(extraStaminaCost))
                            {
                                break;
                            }
                        }

                        GameObject go = UnityEngine.Object.Instantiate(
                            _plantRowPlacedPiece.gameObject,
                            position,
                            _plantRowPlacedRotation);

                        Piece placedPiece = go.GetComponent<Piece>();
                        if (placedPiece != null)
                        {
                            // The copy is credited to the player's ID and platform user ID, as a
                            // normally placed piece is.
                            placedPiece.SetCreator(__instance.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                        }

                        if (_plantRowPlacedPiece.m_placeEffect != null)
                        {
                            _plantRowPlacedPiece.m_placeEffect.Create(
                                position,
                                _plantRowPlacedRotation,
                                go.transform);
                        }

                        if (!noPlacementCost)
                        {
                            // Charged for one plant at quality level 0. Through the
                            // ConsumeResources patch, any shortfall is taken from nearby
                            // containers.
                            __instance.ConsumeResources(_plantRowPlacedPiece.m_resources, 0, -1, 1);
                        }

                        if (PlantRowConsumeStamina.Value && extraStaminaCost > 0f)
                        {
                            __instance.UseStamina(extraStaminaCost);
                        }
                    }
                }
                finally
                {
                    // The finally block always disarms the row and, when TryPlacePiece saved them,
                    // restores the rotation and scroll amount, even after an early return or an
                    // exception.
                    if (_plantRowRestoreRotation && __instance != null)
                    {
                        Traverse.Create(__instance).Field("m_placeRotation").SetValue(_plantRowSavedPlaceRotation);
                        Traverse.Create(__instance).Field("m_scrollCurrAmount").SetValue(_plantRowSavedScrollAmount);
                    }

                    _plantRowRestoreRotation = false;
                    _plantRowPlaceSuccessful = false;
                    _plantRowPlacedPiece = null;
                }
            }
        }

        /// <summary>
        /// Calculates how many plants of the row (up to five) the player can afford
        /// from the inventory and, when enabled, from nearby storage containers.
        ///
        /// The final result is clamped between 0 and 5.
        /// </summary>
        private static int GetAffordablePlantRowCount(Player player, Piece piece)
        {
            if (player == null || piece == null || piece.m_resources == null)
            {
                return 0;
            }

            // Starts at the row's maximum of 5. A piece whose requirements all lack an item or
            // have a non-positive amount stays at 5.
            int affordable = 5;

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null)
                {
                    continue;
                }

                int required = requirement.GetAmount(0);
                if (required <= 0)
                {
                    continue;
                }

                string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
                int available = player.GetInventory().CountItems(itemName, -1, true);

                // Containers are counted only when both the master switch and the planting switch
                // are on.
                if (CraftFromContainersEnabled.Value && CraftFromContainersPlanting.Value)
                {
                    List<Container> nearbyContainers = GetNearbyCraftContainers(player.transform.position);
                    foreach (Container container in nearbyContainers)
                    {
                        Inventory inventory = container.GetInventory();
                        if (inventory == null)
                        {
                            continue;
                        }

                        available += inventory.CountItems(itemName, -1, true);
                    }
                }

                // Integer division gives whole plants, so 7 items at 2 per plant allow 3. The
                // smallest such value over all requirements wins.
                int plantsFromRequirement = available / required;
                affordable = Mathf.Min(affordable, plantsFromRequirement);
            }

            return Mathf.Clamp(affordable, 0, 5);
        }
    }
}
