/*
 * Deletes the stack being dragged in the inventory screen when the delete key is pressed. The
 * whole stack is removed when the drag covers all of it; otherwise only the dragged amount is
 * removed, and the drag is then cleared. Items the local player has equipped are never deleted.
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
        [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
        private static class InventoryGui_UpdateItemDrag_DeleteItem_Patch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Acts only on the frame the delete key is pressed, and only on a dragged item.
                if (!Input.GetKeyDown(DeleteKey.Value))
                {
                    return;
                }

                ItemDrop.ItemData dragItem = __instance.m_dragItem;
                Inventory dragInventory = __instance.m_dragInventory;
                int dragAmount = __instance.m_dragAmount;

                if (dragItem == null || dragInventory == null || dragAmount <= 0)
                {
                    return;
                }

                if (Player.m_localPlayer != null && Player.m_localPlayer.IsItemEquiped(dragItem))
                {
                    return;
                }

                // Example: dragging 20 from a stack of 50 removes 20 and leaves 30, while dragging
                // all 50 removes the item itself.
                if (dragAmount >= dragItem.m_stack)
                {
                    dragInventory.RemoveItem(dragItem);
                }
                else
                {
                    dragInventory.RemoveItem(dragItem, dragAmount);
                }

                __instance.SetupDragItem(null, null, 0);
            }
        }
    }
}
