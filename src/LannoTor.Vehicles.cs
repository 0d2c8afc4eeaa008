/*
 * Makes ship and cart pieces removable with the hammer. On every Piece Awake, a piece under a Ship
 * or a Vagon becomes removable when the matching option is on, with the ship test running first.
 * The options are read at that moment, so later changes affect only newly woken pieces.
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
        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class Piece_Awake_VehicleDeconstruction_Patch
        {
            private static void Postfix(Piece __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                if (__instance.GetComponentInParent<Ship>() != null && DeconstructShipsWithHammer.Value)
                {
                    __instance.m_canBeRemoved = true;
                    return;
                }

                if (__instance.GetComponentInParent<Vagon>() != null && DeconstructCartsWithHammer.Value)
                {
                    __instance.m_canBeRemoved = true;
                }
            }
        }
    }
}
