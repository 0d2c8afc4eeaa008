/*
 * Adds respawn timers to picked pickables, a nearby-piece repair to the hammer's repair action,
 * and bulk harvesting of pickables or beehives around the target when the bulk modifier is held
 * during Use, together with matching hover hints. Area repair reruns Player.Repair against each
 * nearby piece, with a static guard so those nested calls skip the patch. Bulk harvest interacts
 * with the neighbours in a prefix, before the original handles the target itself.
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
        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        private static class Pickable_GetHoverText_RespawnTimer_Patch
        {
            /// <summary>
            /// Reads the ZDO flags "picked" and "picked_time". The pick time is stored in ticks, so
            /// the elapsed time is the network time's ticks minus it. Example: with a respawn time
            /// of 300 min and a pick 100 min ago, 12000 s remain, shown as "Respawns in: 3h 20m
            /// 00s". Unpicked pickables, unknown respawn times and missing pick times show nothing.
            /// </summary>
            private static void Postfix(Pickable __instance, ref string __result)
            {
                if (!PickableRespawnTimer.Value)
                {
                    return;
                }

                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return;
                }

                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                if (!zdo.GetBool("picked", false))
                {
                    return;
                }

                double respawnMinutes = GetPickableRespawnMinutes(__instance);
                if (respawnMinutes <= 0)
                {
                    return;
                }

                long pickedTime = zdo.GetLong("picked_time", 0L);
                if (pickedTime <= 0)
                {
                    return;
                }

                TimeSpan elapsedSpan = new TimeSpan(ZNet.instance.GetTime().Ticks - pickedTime);
                double elapsedSeconds = elapsedSpan.TotalSeconds;
                double remainingSeconds = (respawnMinutes * 60d) - elapsedSeconds;

                if (remainingSeconds <= 0)
                {
                    return;
                }

                string itemName = "";
                if (__instance.m_itemPrefab != null)
                {
                    ItemDrop itemDrop = __instance.m_itemPrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        itemName = Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name);
                    }
                }

                // When the original text is empty, the item's localized name, if any, is put first
                // so the timer line does not stand alone.
                if (string.IsNullOrEmpty(__result))
                {
                    if (!string.IsNullOrEmpty(itemName))
                    {
                        __result = itemName + "\n";
                    }
                }
                else
                {
                    __result += "\n";
                }

                __result += $"<color=yellow>Respawns in: {FormatTimeRemaining(remainingSeconds)}</color>";
            }
        }
        [HarmonyPatch(typeof(Player), "Repair")]
        private static class Player_Repair_AreaRepair_Patch
        {
            // Prevents recursion while the patch temporarily switches m_hoveringPiece
            // during forced nearby repairs.
            private static bool _areaRepairInProgress;

            // Captures the hovered piece before RepairOneItem/Player.Repair changes it.
            private static void Prefix(Player __instance, ref Piece __state)
            {
                if (_areaRepairInProgress)
                {
                    return;
                }

                __state = __instance.GetHoveringPiece();
            }

            /// <summary>
            /// Repairs every piece within AreaRepairRadius of the aimed piece by pointing
            /// m_hoveringPiece at each one and calling Repair with the same tool and piece
            /// arguments. Runs whenever the prefix captured a hovered piece, whether or not the
            /// original repair changed anything.
            /// </summary>
            private static void Postfix(Player __instance, ItemDrop.ItemData __0, Piece __1, Piece __state)
            {
                if (_areaRepairInProgress)
                {
                    return;
                }

                if (!EnableAreaRepair.Value)
                {
                    return;
                }

                if (__state == null)
                {
                    return;
                }

                // Collect nearby pieces around the aimed piece.
                List<Piece> nearbyPieces = new List<Piece>();
                // The radius is measured from the aimed piece, not from the player.
                Piece.GetAllPiecesInRadius(__state.transform.position, AreaRepairRadius.Value, nearbyPieces);

                Piece originalHoveringPiece = __instance.m_hoveringPiece;
                // Raised before the nested calls so their Prefix and Postfix return at once. The
                // finally block restores the hovered piece and lowers the guard even if a repair
                // throws.
                _areaRepairInProgress = true;

                try
                {
                    foreach (Piece nearbyPiece in nearbyPieces)
                    {
                        if (nearbyPiece == null)
                        {
                            continue;
                        }

                        // Skip the original piece because it was already repaired
                        // by the normal vanilla repair action.
                        if (nearbyPiece == __state)
                        {
                            continue;
                        }

                        // Temporarily make this nearby piece the "hovered" repair target,
                        // then let Player.Repair do all the normal repair work against it.
                        __instance.m_hoveringPiece = nearbyPiece;
                        __instance.Repair(__0, __1);
                    }
                }
                finally
                {
                    __instance.m_hoveringPiece = originalHoveringPiece;
                    _areaRepairInProgress = false;
                }
            }
        }
        [HarmonyPatch(typeof(Player), "Interact")]
        private static class Player_Interact_BulkHarvest_Patch
        {
            /// <summary>
            /// Runs before the original, so nearby targets are interacted with first and the
            /// original target is left to the normal Use. Hold interactions are ignored, and only a
            /// Pickable or Beehive target starts a bulk action.
            /// </summary>
            private static void Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                if (!BulkHarvestEnabled.Value)
                {
                    return;
                }

                if (hold)
                {
                    return;
                }

                if (!IsBulkModifierHeld())
                {
                    return;
                }

                if (__instance == null || go == null)
                {
                    return;
                }

                Interactable interactable = go.GetComponentInParent<Interactable>();
                Pickable originalPickable = interactable as Pickable;
                Beehive originalBeehive = interactable as Beehive;

                if (originalPickable == null && originalBeehive == null)
                {
                    return;
                }

                // The sphere has no layer mask, so colliders on every layer are searched.
                Collider[] hits = Physics.OverlapSphere(go.transform.position, HarvestRadius.Value);
                // Starts at 1 for the original target, so with MaxTargets at 50, at most 49 others
                // are interacted with. Only interactions that return true raise the count.
                int count = 1;

                if (originalPickable != null)
                {
                    HashSet<Pickable> processed = new HashSet<Pickable> { originalPickable };

                    foreach (Collider col in hits)
                    {
                        if (count >= MaxHarvestTargets.Value)
                        {
                            break;
                        }

                        if (col == null)
                        {
                            continue;
                        }

                        Pickable target = col.GetComponentInParent<Pickable>();
                        if (target == null || target == originalPickable || processed.Contains(target))
                        {
                            continue;
                        }

                        // Marked before the type test, so a pickable met again through another of
                        // its colliders is not examined a second time.
                        processed.Add(target);

                        if (HarvestSameTypeOnly.Value && !IsSamePickableType(originalPickable, target))
                        {
                            continue;
                        }

                        if (target.Interact(__instance, false, alt))
                        {
                            count++;
                        }
                    }

                    return;
                }

                // Bulk harvesting beehives needs IncludeBeehives, and each other hive must pass
                // PrivateArea.CheckAccess at its position.
                if (originalBeehive != null && IncludeBeehives.Value)
                {
                    HashSet<Beehive> processed = new HashSet<Beehive> { originalBeehive };

                    foreach (Collider col in hits)
                    {
                        if (count >= MaxHarvestTargets.Value)
                        {
                            break;
                        }

                        if (col == null)
                        {
                            continue;
                        }

                        Beehive target = col.GetComponentInParent<Beehive>();
                        if (target == null || target == originalBeehive || processed.Contains(target))
                        {
                            continue;
                        }

                        if (!PrivateArea.CheckAccess(target.transform.position, 0f, true, false))
                        {
                            continue;
                        }

                        processed.Add(target);

                        if (target.Interact(__instance, false, alt))
                        {
                            count++;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        private static class Pickable_GetHoverText_BulkHarvestHint_Patch
        {
            /// <summary>
            /// The hint is appended only to non-empty hover text.
            /// </summary>
            private static void Postfix(ref string __result)
            {
                if (!BulkHarvestEnabled.Value || !ShowBulkHarvestHint.Value)
                {
                    return;
                }

                if (string.IsNullOrEmpty(__result))
                {
                    return;
                }

                __result += GetBulkActionHint("Bulk harvest");
            }
        }

        [HarmonyPatch(typeof(Beehive), "GetHoverText")]
        private static class Beehive_GetHoverText_BulkHarvestHint_Patch
        {
            private static void Postfix(Beehive __instance, ref string __result)
            {
                if (!BulkHarvestEnabled.Value || !ShowBulkHarvestHint.Value || !IncludeBeehives.Value)
                {
                    return;
                }

                // Hives with no honey get no hint.
                if (__instance == null || __instance.GetHoneyLevel() <= 0 || string.IsNullOrEmpty(__result))
                {
                    return;
                }

                __result += GetBulkActionHint("Bulk harvest");
            }
        }
    }
}
