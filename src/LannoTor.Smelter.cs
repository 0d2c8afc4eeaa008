/*
 * Bulk-fills smelter-type machines with ore and fuel, and adds bulk hints to their hover text.
 * Also runs windmills at full output, applies the workbench ranges and the roof option, and
 * repairs items at a crafting station. Both bulk-feed prefixes call the method they patch in a
 * loop, with a per-patch guard so the nested calls go straight to the original.
 * IsBulkModifierHeld, GetBulkActionHint and FindSmelterInput are also used by the harvest part.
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
using System.Reflection.Emit;
using TMPro;
using GUIFramework;
using Splatform;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static class Smelter_OnAddOre_BulkFeed_Patch
        {
            private static bool _bulkFeedInProgress;

            /// <summary>
            /// When the bulk modifier is held and the call carries no item, feeds ore one call at a
            /// time until the queue is full or the inventory has no usable input, then skips the
            /// original. In every other case, including a full queue, it returns true so the
            /// original runs. Example: m_maxOre 10 with 3 queued allows up to 7 nested calls, and
            /// __result is true if at least one was accepted.
            /// </summary>
            private static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, out bool __result)
            {
                __result = false;

                if (_bulkFeedInProgress)
                {
                    return true;
                }

                if (!BulkFeedEnabled.Value || !IsBulkModifierHeld())
                {
                    return true;
                }

                if (item != null)
                {
                    return true;
                }

                if (user == null)
                {
                    return true;
                }

                Inventory inventory = user.GetInventory();
                if (inventory == null)
                {
                    return true;
                }

                // If nothing in the inventory matches a conversion, the normal single add runs
                // instead.
                if (FindSmelterInput(__instance, inventory) == null)
                {
                    return true;
                }

                int queued = Traverse.Create(__instance).Method("GetQueueSize").GetValue<int>();
                int remainingSlots = __instance.m_maxOre - queued;

                if (remainingSlots <= 0)
                {
                    return true;
                }

                int added = 0;
                // Raised so the nested OnAddOre calls return at once and run the original. Lowered
                // in finally even if one of them throws.
                _bulkFeedInProgress = true;

                try
                {
                    for (int i = 0; i < remainingSlots; i++)
                    {
                        // Searched afresh each time, so the first matching conversion's item is
                        // used up before the next conversion is tried.
                        ItemDrop.ItemData nextItem = FindSmelterInput(__instance, inventory);
                        if (nextItem == null)
                        {
                            break;
                        }

                        if (!__instance.OnAddOre(sw, user, nextItem))
                        {
                            break;
                        }

                        added++;
                    }
                }
                finally
                {
                    _bulkFeedInProgress = false;
                }

                __result = added > 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static class Smelter_OnAddFuel_BulkFeed_Patch
        {
            private static bool _bulkFeedInProgress;

            /// <summary>
            /// Same loop for fuel, using the smelter's fuel item looked up by its name.
            /// </summary>
            private static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, out bool __result)
            {
                __result = false;

                if (_bulkFeedInProgress)
                {
                    return true;
                }

                if (!BulkFeedEnabled.Value || !IsBulkModifierHeld())
                {
                    return true;
                }

                if (item != null)
                {
                    return true;
                }

                if (user == null || __instance.m_fuelItem == null)
                {
                    return true;
                }

                Inventory inventory = user.GetInventory();
                if (inventory == null)
                {
                    return true;
                }

                string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                ItemDrop.ItemData fuelItem = inventory.GetItem(fuelName, -1, false);
                if (fuelItem == null)
                {
                    return true;
                }

                float currentFuel = Traverse.Create(__instance).Method("GetFuel").GetValue<float>();
                // Partial fuel counts as a whole slot. With m_maxFuel at 20 and 12.4 fuel, the
                // ceiling gives 13, leaving room for 7 additions.
                int remainingFuelSlots = __instance.m_maxFuel - Mathf.CeilToInt(currentFuel);

                if (remainingFuelSlots <= 0)
                {
                    return true;
                }

                int added = 0;
                _bulkFeedInProgress = true;

                try
                {
                    for (int i = 0; i < remainingFuelSlots; i++)
                    {
                        fuelItem = inventory.GetItem(fuelName, -1, false);
                        if (fuelItem == null)
                        {
                            break;
                        }

                        if (!__instance.OnAddFuel(sw, user, fuelItem))
                        {
                            break;
                        }

                        added++;
                    }
                }
                finally
                {
                    _bulkFeedInProgress = false;
                }

                __result = added > 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        private static class Smelter_OnHoverAddOre_BulkHint_Patch
        {
            /// <summary>
            /// The hint is added whenever bulk feed is on, whether or not the modifier is held.
            /// </summary>
            private static void Postfix(ref string __result)
            {
                if (!BulkFeedEnabled.Value)
                {
                    return;
                }

                __result += GetBulkActionHint("Bulk fill");
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        private static class Smelter_OnHoverAddFuel_BulkHint_Patch
        {
            private static void Postfix(ref string __result)
            {
                if (!BulkFeedEnabled.Value)
                {
                    return;
                }

                __result += GetBulkActionHint("Bulk fill");
            }
        }

        [HarmonyPatch(typeof(Windmill), "GetPowerOutput")]
        private static class Windmill_GetPowerOutput_IgnoreWind_Patch
        {
            private static bool Prefix(ref float __result)
            {
                if (!WindmillIgnoreWind.Value)
                {
                    return true;
                }

                // Full output replaces the wind-based value, and vanilla is skipped.
                __result = 1f;
                return false;
            }
        }


        [HarmonyPatch(typeof(CraftingStation), "Start")]
        private static class CraftingStation_Start_Range_Patch
        {
            /// <summary>
            /// Applies the build range, the area marker radius and the player-base radius once,
            /// when the station starts.
            /// </summary>
            private static void Postfix(CraftingStation __instance)
            {
                ApplyCraftingStationRanges(__instance);
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "CustomUpdate")]
        private static class CraftingStation_CustomUpdate_Range_Patch
        {
            /// <summary>
            /// The player-base radius is re-checked on every CustomUpdate; the build range is not.
            /// </summary>
            private static void Postfix(CraftingStation __instance)
            {
                ApplyPlayerBaseRange(__instance);
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        private static class CraftingStation_CheckUsable_Roof_Patch
        {
            /// <summary>
            /// The flag is cleared on the station instance and nothing sets it back, so turning the
            /// option off later does not restore the roof requirement for stations already checked.
            /// </summary>
            private static void Prefix(CraftingStation __instance)
            {
                if (NoRoofRequirement.Value)
                {
                    __instance.m_craftRequireRoof = false;
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
        private static class InventoryGui_UpdateRepair_AutoRepair_Patch
        {
            /// <summary>
            /// Before the repair UI updates, repairs one item at a time while repairable items
            /// remain, stopping after 100. Only runs while the local player is at a crafting
            /// station.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                if (!AutoRepairWorkbench.Value)
                {
                    return;
                }

                if (Player.m_localPlayer == null)
                {
                    return;
                }

                if (Player.m_localPlayer.GetCurrentCraftingStation() == null)
                {
                    return;
                }

                for (int i = 0; __instance.HaveRepairableItems() && i < 100; i++)
                {
                    __instance.RepairOneItem();
                }
            }
        }
        // Applies configured area ranges to vanilla crafting stations.
        private static void ApplyCraftingStationRanges(CraftingStation station)
        {
            if (station == null)
            {
                return;
            }

            // The marker's projector radius is set to the same value, so the drawn circle matches
            // the build range.
            station.m_rangeBuild = WorkBenchRange.Value;

            if (station.m_areaMarker != null)
            {
                CircleProjector projector = station.m_areaMarker.GetComponent<CircleProjector>();
                if (projector != null)
                {
                    projector.m_radius = WorkBenchRange.Value;
                }
            }

            Piece piece = station.GetComponentInParent<Piece>();
            // EffectAreas are searched under the station's Piece when there is one, otherwise
            // under the station itself, inactive ones included.
            EffectArea[] effectAreas = piece != null
                ? piece.GetComponentsInChildren<EffectArea>(true)
                : station.GetComponentsInChildren<EffectArea>(true);

            foreach (EffectArea effectArea in effectAreas)
            {
                if (effectArea == null)
                {
                    continue;
                }

                // Only areas whose type flags include PlayerBase are resized.
                if ((effectArea.m_type & EffectArea.Type.PlayerBase) == 0)
                {
                    continue;
                }

                Collider collider = effectArea.m_collider;

                // Sphere and capsule colliders get the radius; other collider types are left as
                // they are.
                if (collider is SphereCollider sphere)
                {
                    sphere.radius = WorkBenchPlayerBase.Value;
                }
                else if (collider is CapsuleCollider capsule)
                {
                    capsule.radius = WorkBenchPlayerBase.Value;
                }
            }
        }

        // Re-applies player-base radius every update.
        private static void ApplyPlayerBaseRange(CraftingStation station)
        {
            if (station == null)
            {
                return;
            }

            Piece piece = station.GetComponentInParent<Piece>();
            EffectArea[] effectAreas = piece != null
                ? piece.GetComponentsInChildren<EffectArea>(true)
                : station.GetComponentsInChildren<EffectArea>(true);

            foreach (EffectArea effectArea in effectAreas)
            {
                if (effectArea == null)
                {
                    continue;
                }

                if ((effectArea.m_type & EffectArea.Type.PlayerBase) == 0)
                {
                    continue;
                }

                Collider collider = effectArea.m_collider;

                if (collider is SphereCollider sphere)
                {
                    // The radius is written only when it differs, so unchanged colliders are not
                    // rewritten on every update.
                    if (!Mathf.Approximately(sphere.radius, WorkBenchPlayerBase.Value))
                    {
                        sphere.radius = WorkBenchPlayerBase.Value;
                    }
                }
                else if (collider is CapsuleCollider capsule)
                {
                    if (!Mathf.Approximately(capsule.radius, WorkBenchPlayerBase.Value))
                    {
                        capsule.radius = WorkBenchPlayerBase.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Only the left Shift key, or the gamepad's JoyAltKeys button, counts as the bulk
        /// modifier.
        /// </summary>
        private static bool IsBulkModifierHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || ZInput.GetButton("JoyAltKeys");
        }

        /// <summary>
        /// Chooses the gamepad or keyboard wording, then runs the whole line through Localize so
        /// the $KEY_ tokens resolve.
        /// </summary>
        private static string GetBulkActionHint(string actionName)
        {
            string hint = ZInput.IsGamepadActive()
                ? "$KEY_JoyAltKeys + $KEY_JoyUse"
                : "Left Shift + $KEY_Use";

            return Localization.instance.Localize("\n[<color=yellow><b>" + hint + "</b></color>] " + actionName);
        }



        /// <summary>
        /// Returns the first inventory item that matches a conversion's input, trying conversions
        /// in m_conversion order, or null if none matches. With ore A listed before ore B, all of
        /// ore A is fed before any of ore B.
        /// </summary>
        private static ItemDrop.ItemData FindSmelterInput(Smelter smelter, Inventory inventory)
        {
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion == null || conversion.m_from == null)
                {
                    continue;
                }

                string itemName = conversion.m_from.m_itemData.m_shared.m_name;
                ItemDrop.ItemData item = inventory.GetItem(itemName, -1, false);
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }
    }
}
