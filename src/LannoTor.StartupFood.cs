/*
 * Keeps eaten food at full strength and skips the startup sequence. The GetTotalFoodValue prefix
 * resets each food's health, stamina and eitr to the item's full values before the total is
 * computed. Four patches turn off the intro cinematic, the scene loader's logos and the menu's
 * first-start animation, each only while SkipStartupSequence is on.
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
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using GUIFramework;
using Splatform;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class Player_GetTotalFoodValue_NoFoodDegradation_Patch
        {
            /// <summary>
            /// The values are reset whenever GetTotalFoodValue is called. Entries with no item data
            /// are skipped.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (!DisableFoodDegradation.Value || __instance == null)
                {
                    return;
                }

                foreach (Player.Food food in __instance.m_foods)
                {
                    if (food == null || food.m_item == null || food.m_item.m_shared == null)
                    {
                        continue;
                    }

                    ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
                    food.m_health = shared.m_food;
                    food.m_stamina = shared.m_foodStamina;
                    food.m_eitr = shared.m_foodEitr;
                }
            }
        }

        [HarmonyPatch(typeof(CinematicsManager), "Awake")]
        private static class CinematicsManager_Awake_SkipStartup_Patch
        {
            private static void Postfix()
            {
                DisableStartupIntroIfReady();
            }
        }

        [HarmonyPatch(typeof(SceneLoader), "StartLoading")]
        private static class SceneLoader_StartLoading_SkipLogos_Patch
        {
            /// <summary>
            /// Applied both before and after StartLoading and again before every SceneLoader
            /// Update, so the logos are switched off again each time those methods run.
            /// </summary>
            private static void Prefix(SceneLoader __instance)
            {
                DisableSceneLoaderLogos(__instance);
            }

            private static void Postfix(SceneLoader __instance)
            {
                DisableSceneLoaderLogos(__instance);
            }
        }

        [HarmonyPatch(typeof(SceneLoader), "Update")]
        private static class SceneLoader_Update_SkipLogos_Patch
        {
            private static void Prefix(SceneLoader __instance)
            {
                DisableSceneLoaderLogos(__instance);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class FejdStartup_Start_SkipMenuIntro_Patch
        {
            private static void Postfix(FejdStartup __instance)
            {
                DisableFirstStartupMenuIntro(__instance);
            }
        }
        private static void DisableStartupIntroIfReady()
        {
            if (!SkipStartupSequence.Value)
            {
                return;
            }

            if (CinematicsManager.s_instance != null)
            {
                // Clears the intro flag on the existing instance only; nothing happens when there
                // is no instance.
                CinematicsManager.s_instance.m_introOnStartup = false;
            }
        }

        private static void DisableFirstStartupMenuIntro(FejdStartup startup)
        {
            if (!SkipStartupSequence.Value || startup == null || startup.m_menuAnimator == null)
            {
                return;
            }

            startup.m_menuAnimator.SetBool("FirstStartup", false);
        }

        /// <summary>
        /// Sets the private _showLogos field to false by reflection and hides the three logo
        /// objects named by field.
        /// </summary>
        private static void DisableSceneLoaderLogos(SceneLoader loader)
        {
            if (!SkipStartupSequence.Value || loader == null)
            {
                return;
            }

            FieldInfo showLogosField = AccessTools.Field(typeof(SceneLoader), "_showLogos");
            if (showLogosField != null)
            {
                showLogosField.SetValue(loader, false);
            }

            HideSceneLoaderObject(loader, "coffeeStainLogo");
            HideSceneLoaderObject(loader, "ironGateLogo");
            HideSceneLoaderObject(loader, "gameLogo");
        }

        /// <summary>
        /// Deactivates the GameObject stored in the named private field. A missing field or a value
        /// that is not a GameObject is ignored.
        /// </summary>
        private static void HideSceneLoaderObject(SceneLoader loader, string fieldName)
        {
            FieldInfo field = AccessTools.Field(typeof(SceneLoader), fieldName);
            if (field == null)
            {
                return;
            }

            if (field.GetValue(loader) is GameObject go && go != null)
            {
                go.SetActive(false);
            }
        }
    }
}
