/*
 * Speeds up the local player on paths and built floors. Jog and run factors are multiplied in
 * postfixes. Walking speed is raised by scaling m_walkSpeed for one UpdateWalking call and writing
 * the saved value back in a Finalizer, which Harmony runs even if the call throws.
 * GetSurfaceMovementSpeedMultiplier picks the multiplier from the ground collider.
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
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static class Player_GetJogSpeedFactor_SurfaceSpeed_Patch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                __result *= GetSurfaceMovementSpeedMultiplier(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        private static class Player_GetRunSpeedFactor_SurfaceSpeed_Patch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                __result *= GetSurfaceMovementSpeedMultiplier(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class Character_UpdateWalking_SurfaceSpeed_Patch
        {
            private static void Prefix(Character __instance, out float __state)
            {
                // Saved for every character before any change, so the Finalizer's write-back
                // leaves other characters' speed unchanged.
                __state = __instance.m_walkSpeed;

                if (!(__instance is Player player))
                {
                    return;
                }

                if (player != Player.m_localPlayer)
                {
                    return;
                }

                __instance.m_walkSpeed *= GetSurfaceMovementSpeedMultiplier(player);
            }

            private static void Finalizer(Character __instance, float __state)
            {
                __instance.m_walkSpeed = __state;
            }
        }

        /// <summary>
        /// Returns 1 unless the feature is on and the player is grounded and not swimming. A ground
        /// object with WearNTear uses its material: wood and hardwood give the wood multiplier;
        /// stone, marble, ashstone and ancient give the stone multiplier; anything else gives 1.
        /// Bare terrain uses the heightmap paint at the player's position.
        /// </summary>
        private static float GetSurfaceMovementSpeedMultiplier(Player player)
        {
            if (!SurfaceMovementSpeedEnabled.Value)
            {
                return 1f;
            }

            if (player == null || !player.IsOnGround() || player.IsSwimming())
            {
                return 1f;
            }

            Collider ground = player.GetLastGroundCollider();
            if (ground == null)
            {
                return 1f;
            }

            WearNTear wnt = ground.GetComponentInParent<WearNTear>();
            if (wnt != null)
            {
                switch (wnt.m_materialType)
                {
                    case WearNTear.MaterialType.Wood:
                    case WearNTear.MaterialType.HardWood:
                        return WoodFloorSpeedMultiplier.Value;

                    case WearNTear.MaterialType.Stone:
                    case WearNTear.MaterialType.Marble:
                    case WearNTear.MaterialType.Ashstone:
                    case WearNTear.MaterialType.Ancient:
                        return StoneFloorSpeedMultiplier.Value;
                }

                return 1f;
            }

            Heightmap heightmap = ground.GetComponent<Heightmap>();
            if (heightmap == null)
            {
                return 1f;
            }

            Color paint = heightmap.GetPaintMask(player.transform.position);

            // Either the red or the blue paint channel above 0.5 counts as path. Paint of (0.7, 0,
            // 0.2) gives PathSpeedMultiplier, which is 1.10 by default.
            if (paint.r > 0.5f)
            {
                return PathSpeedMultiplier.Value;
            }

            if (paint.b > 0.5f)
            {
                return PathSpeedMultiplier.Value;
            }

            return 1f;
        }
    }
}
