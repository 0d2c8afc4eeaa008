/*
 * Lets crafting, building and planting see and spend items stored in nearby containers. Containers
 * enter and leave TrackedCraftContainers through the Container Awake and OnDestroyed patches, and
 * GetNearbyCraftContainers filters that set again on every query. Prefixes on the two
 * Player.HaveRequirements overloads and on InventoryGui.SetupRequirement raise static flags and
 * remember a player for the length of one call. The CountItems and HaveItem postfixes read those
 * flags and add container stock, but only when the inventory being queried is that player's. Each
 * flag-setting patch clears its flags in both Postfix and Finalizer, and spending is split between
 * a ConsumeResources prefix that measures the shortfall and a postfix that takes it from
 * containers.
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
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using GUIFramework;
using Splatform;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a fresh list from TrackedCraftContainers on every call. A container is kept only
        /// if its network view is valid, it lies within ContainerRange of center, it has an
        /// inventory and is not in use, it sits under a Piece, it passes CheckAccess for the local
        /// player and, when it checks wards, it passes PrivateArea.CheckAccess. Access is judged
        /// for the local player even when center is another player's position. The result follows
        /// the HashSet's enumeration, which has no defined order.
        /// </summary>
        private static List<Container> GetNearbyCraftContainers(Vector3 center)
        {
            List<Container> results = new List<Container>();

            // Without a local player there is no player ID for the access check, so no container
            // is offered.
            if (Player.m_localPlayer == null)
            {
                return results;
            }

            // Looked up by reflection on each call. When the lookup returns null, the access test
            // below is skipped and containers pass on the other checks alone.
            MethodInfo checkAccessMethod = AccessTools.Method(typeof(Container), "CheckAccess");
            long playerId = Player.m_localPlayer.GetPlayerID();
            // Destroyed entries are gathered here and removed after the loop, because removing
            // from the HashSet while the foreach enumerates it would throw.
            List<Container> staleContainers = new List<Container>();

            foreach (Container container in TrackedCraftContainers)
            {
                // Unity's overloaded == makes a destroyed container compare equal to null. Entries
                // whose objects are gone without the OnDestroyed patch having removed them end up
                // here.
                if (container == null)
                {
                    staleContainers.Add(container);
                    continue;
                }

                // An invalid network view only skips the container for this query; it stays
                // tracked.
                if (container.m_nview == null || !container.m_nview.IsValid())
                {
                    continue;
                }

                // Measured in meters between center and the container's transform. With
                // ContainerRange 50, a chest 50.0 m away qualifies and one 50.1 m away does not.
                if (Vector3.Distance(center, container.transform.position) > ContainerRange.Value)
                {
                    continue;
                }

                // A container without an inventory is left out, and so is one reported as in use.
                if (container.GetInventory() == null || container.IsInUse())
                {
                    continue;
                }

                // Requires a Piece on the container or on one of its parents.
                if (container.GetComponentInParent<Piece>() == null)
                {
                    continue;
                }

                if (checkAccessMethod != null)
                {
                    bool hasAccess = false;

                    try
                    {
                        // CheckAccess is called with the local player's ID. Any exception from the
                        // call counts as no access.
                        hasAccess = (bool)checkAccessMethod.Invoke(container, new object[] { playerId });
                    }
                    catch
                    {
                        hasAccess = false;
                    }

                    if (!hasAccess)
                    {
                        continue;
                    }
                }

                // Only containers with m_checkGuardStone set are tested against wards, at their
                // own position.
                if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                {
                    continue;
                }

                results.Add(container);
            }

            foreach (Container container in staleContainers)
            {
                TrackedCraftContainers.Remove(container);
            }

            return results;
        }

        /// <summary>
        /// Adds the player's own count to the count in every container returned by
        /// GetNearbyCraftContainers, using the same name, quality and flag for each. Example: the
        /// player holds 3 and two chests hold 4 and 5, so the result is 12. A null player or an
        /// empty name gives 0 without touching any inventory.
        /// </summary>
        private static int CountAvailableResource(Player player, string itemName, int itemQuality = -1)
        {
            if (player == null || string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            int total = player.GetInventory().CountItems(itemName, itemQuality, true);

            List<Container> nearbyContainers = GetNearbyCraftContainers(player.transform.position);
            foreach (Container container in nearbyContainers)
            {
                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                total += inventory.CountItems(itemName, itemQuality, true);
            }

            return total;
        }


        /// <summary>
        /// Takes up to amount items from nearby containers, in the order GetNearbyCraftContainers
        /// yields them. Returns how many were taken, which is less than amount when the containers
        /// run short. Example: amount 7, the first chest holds 4 and the second holds 10, so 4 and
        /// then 3 are taken, remaining reaches 0, the loop stops and 7 is returned. A non-positive
        /// amount, a null player or an empty name return 0.
        /// </summary>
        private static int RemoveResourceFromContainers(Player player, string itemName, int amount, int itemQuality = -1)
        {
            if (player == null || string.IsNullOrEmpty(itemName) || amount <= 0)
            {
                return 0;
            }

            int remaining = amount;
            int removed = 0;

            List<Container> nearbyContainers = GetNearbyCraftContainers(player.transform.position);
            // Save is also found by reflection. When it is null, the inventory is changed without
            // this explicit save call.
            MethodInfo saveMethod = AccessTools.Method(typeof(Container), "Save");

            foreach (Container container in nearbyContainers)
            {
                if (remaining <= 0)
                {
                    break;
                }

                // Network ownership of the container is claimed before its inventory is edited.
                // Containers this client already owns are left as they are.
                if (container.m_nview != null && container.m_nview.IsValid() && !container.m_nview.IsOwner())
                {
                    container.m_nview.ClaimOwnership();
                }

                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                int available = inventory.CountItems(itemName, itemQuality, true);
                if (available <= 0)
                {
                    continue;
                }

                // Never takes more than the container holds or more than is still needed.
                int takeAmount = Mathf.Min(available, remaining);
                inventory.RemoveItem(itemName, takeAmount, itemQuality, true);

                if (saveMethod != null)
                {
                    saveMethod.Invoke(container, null);
                }

                removed += takeAmount;
                remaining -= takeAmount;
            }

            return removed;
        }
        /// <summary>
        /// Piece overload of HaveRequirements. Container stock is counted only for a plant piece
        /// while planting is enabled, or for a non-plant piece while building is enabled.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Player_HaveRequirements_Piece_Containers_Patch
        {
            private static void Prefix(Player __instance, Piece __0, Player.RequirementMode __1)
            {
                if (!CraftFromContainersEnabled.Value)
                {
                    return;
                }

                if (__instance == null || __0 == null)
                {
                    return;
                }

                // A Plant on the piece or on any of its children marks it as planting. This is
                // what separates the Planting switch from the Building switch.
                bool isPlanting = __0.GetComponent<Plant>() != null || __0.GetComponentInChildren<Plant>() != null;
                if (isPlanting)
                {
                    if (!CraftFromContainersPlanting.Value)
                    {
                        return;
                    }
                }
                else
                {
                    if (!CraftFromContainersBuilding.Value)
                    {
                        return;
                    }
                }

                Player.RequirementMode mode = __1;
                // CanBuild needs the full amounts, so CountItems on the player's inventory is made
                // to include container stock.
                if (mode == Player.RequirementMode.CanBuild)
                {
                    _buildRequirementPlayer = __instance;
                    _countContainerResourcesForBuilding = true;
                    return;
                }

                // CanAlmostBuild only needs one of an item, so the HaveItem postfix is enabled
                // instead. Other modes set no flag.
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    _buildRequirementPlayer = __instance;
                    _countAnyContainerResourceForBuilding = true;
                }
            }

            private static void Postfix()
            {
                _countContainerResourcesForBuilding = false;
                _countAnyContainerResourceForBuilding = false;
                _buildRequirementPlayer = null;
            }

            // Harmony runs the finalizer after the original even when the original throws, so the
            // flags are cleared on every path. Returning __exception passes the exception on
            // unchanged.
            private static Exception Finalizer(Exception __exception)
            {
                _countContainerResourcesForBuilding = false;
                _countAnyContainerResourceForBuilding = false;
                _buildRequirementPlayer = null;
                return __exception;
            }
        }

        /// <summary>
        /// Recipe overload. When both the master and crafting switches are on, container stock is
        /// counted for the whole HaveRequirements call, except when the bool argument __1 is true.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static class Player_HaveRequirements_Containers_Patch
        {
            private static void Prefix(Player __instance, Recipe __0, bool __1)
            {
                if (!CraftFromContainersEnabled.Value || !CraftFromContainersCrafting.Value)
                {
                    return;
                }

                if (__instance == null || __0 == null)
                {
                    return;
                }

                if (__1)
                {
                    return;
                }

                _craftRequirementPlayer = __instance;
                _countContainerResourcesForCrafting = true;
            }

            private static void Postfix()
            {
                _countContainerResourcesForCrafting = false;
                _craftRequirementPlayer = null;
            }

            private static Exception Finalizer(Exception __exception)
            {
                _countContainerResourcesForCrafting = false;
                _craftRequirementPlayer = null;
                return __exception;
            }
        }

        /// <summary>
        /// Raises the display flag for the player passed as the third argument, so the requirement
        /// rows the crafting panel sets up can include nearby container stock.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement", new Type[] { typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int) })]
        private static class InventoryGui_SetupRequirement_Containers_Patch
        {
            private static void Prefix(Player __2)
            {
                if (!CraftFromContainersEnabled.Value || !CraftFromContainersCrafting.Value)
                {
                    return;
                }

                if (__2 == null)
                {
                    return;
                }

                _displayRequirementPlayer = __2;
                _countContainerResourcesForDisplay = true;
            }

            private static void Postfix()
            {
                _countContainerResourcesForDisplay = false;
                _displayRequirementPlayer = null;
            }

            private static Exception Finalizer(Exception __exception)
            {
                _countContainerResourcesForDisplay = false;
                _displayRequirementPlayer = null;
                return __exception;
            }
        }

        /// <summary>
        /// Adds container stock to a CountItems result while one of the requirement flags is
        /// raised. When several are raised, crafting takes precedence over display, and display
        /// over building.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) })]
        private static class Inventory_CountItems_CraftContainers_Patch
        {
            private static void Postfix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
            {
                Player player = null;

                if (_countContainerResourcesForCrafting && _craftRequirementPlayer != null)
                {
                    player = _craftRequirementPlayer;
                }
                else if (_countContainerResourcesForDisplay && _displayRequirementPlayer != null)
                {
                    player = _displayRequirementPlayer;
                }
                else if (_countContainerResourcesForBuilding && _buildRequirementPlayer != null)
                {
                    player = _buildRequirementPlayer;
                }

                if (player == null)
                {
                    return;
                }

                Inventory playerInventory = player.GetInventory();
                // Only a count on that player's own inventory is extended. The CountItems calls on
                // container inventories below also reach this postfix, but their inventory is not
                // the player's, so they return unchanged and nothing is added twice.
                if (ReferenceEquals(__instance, playerInventory))
                {
                    List<Container> nearbyContainers = GetNearbyCraftContainers(player.transform.position);
                    foreach (Container container in nearbyContainers)
                    {
                        Inventory inventory = container.GetInventory();
                        if (inventory == null || ReferenceEquals(inventory, playerInventory))
                        {
                            continue;
                        }

                        // Example: the player holds 2 wood and two nearby chests hold 10 and 5, so
                        // the original result of 2 becomes 17.
                        __result += inventory.CountItems(__0, __1, __2);
                    }
                }
            }
        }

        /// <summary>
        /// In CanAlmostBuild mode, turns a false HaveItem on the player's inventory into true when
        /// any nearby container holds at least one matching item, at any quality. It stops at the
        /// first such container.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
        private static class Inventory_HaveItem_BuildContainers_Patch
        {
            private static void Postfix(Inventory __instance, string __0, bool __1, ref bool __result)
            {
                if (__result)
                {
                    return;
                }

                if (!_countAnyContainerResourceForBuilding || _buildRequirementPlayer == null)
                {
                    return;
                }

                Inventory playerInventory = _buildRequirementPlayer.GetInventory();
                if (!ReferenceEquals(__instance, playerInventory))
                {
                    return;
                }

                List<Container> nearbyContainers = GetNearbyCraftContainers(_buildRequirementPlayer.transform.position);
                foreach (Container container in nearbyContainers)
                {
                    Inventory inventory = container.GetInventory();
                    if (inventory == null)
                    {
                        continue;
                    }

                    if (inventory.CountItems(__0, -1, __1) > 0)
                    {
                        __result = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Spends container stock for requirements the player's inventory cannot cover. The prefix
        /// records, per item, how much is missing before the original runs. The postfix then
        /// removes those amounts from containers once the original has finished.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeResources", new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) })]
        private static class Player_ConsumeResources_Containers_Patch
        {
            // One missing item, carried from Prefix to Postfix through Harmony's __state.
            private sealed class ContainerPullRequest
            {
                public string ItemName;
                public int Quality;
                public int Amount;
            }

            private static void Prefix(Player __instance, Piece.Requirement[] __0, int __1, int __2, int __3, out List<ContainerPullRequest> __state)
            {
                __state = null;

                // Runs if any of the crafting, building or planting switches is on, without
                // telling which activity is doing the consuming.
                if (!CraftFromContainersEnabled.Value || (!CraftFromContainersCrafting.Value && !CraftFromContainersBuilding.Value && !CraftFromContainersPlanting.Value))
                {
                    return;
                }

                if (__instance == null || __0 == null)
                {
                    return;
                }

                Inventory inventory = __instance.GetInventory();
                if (inventory == null)
                {
                    return;
                }

                Piece.Requirement[] requirements = __0;
                int qualityLevel = __1;
                int quality = __2;
                int amount = __3;
                List<ContainerPullRequest> containerPulls = new List<ContainerPullRequest>();

                foreach (Piece.Requirement requirement in requirements)
                {
                    if (requirement == null || requirement.m_resItem == null)
                    {
                        continue;
                    }

                    // Example: GetAmount returns 2 for the level in __1 and __3 is 5, so 10 are
                    // needed. If the player holds 4 at quality __2, 6 are queued for containers.
                    int required = requirement.GetAmount(qualityLevel) * amount;
                    if (required <= 0)
                    {
                        continue;
                    }

                    string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int playerHas = inventory.CountItems(itemName, quality, true);
                    int needFromContainers = required - playerHas;

                    if (needFromContainers > 0)
                    {
                        containerPulls.Add(new ContainerPullRequest
                        {
                            ItemName = itemName,
                            Quality = quality,
                            Amount = needFromContainers
                        });
                    }
                }

                // __state stays null when nothing is missing, and the postfix then does nothing.
                if (containerPulls.Count > 0)
                {
                    __state = containerPulls;
                }
            }

            private static void Postfix(Player __instance, List<ContainerPullRequest> __state)
            {
                if (__state == null || __instance == null)
                {
                    return;
                }

                foreach (ContainerPullRequest pull in __state)
                {
                    // The count returned by RemoveResourceFromContainers is not used here.
                    RemoveResourceFromContainers(__instance, pull.ItemName, pull.Amount, pull.Quality);
                }
            }
        }

        /// <summary>
        /// Adds every container that wakes, whatever its kind or owner. The filters are applied
        /// only when GetNearbyCraftContainers runs, and the HashSet ignores duplicates.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Container_Awake_CraftFromContainers_Patch
        {
            private static void Postfix(Container __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                TrackedCraftContainers.Add(__instance);
            }
        }

        /// <summary>
        /// Removes the container before the original OnDestroyed runs. Containers destroyed without
        /// passing here are pruned later as null entries.
        /// </summary>
        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        private static class Container_OnDestroyed_CraftFromContainers_Patch
        {
            private static void Prefix(Container __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                TrackedCraftContainers.Remove(__instance);
            }
        }
    }
}
