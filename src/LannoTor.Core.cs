/*
 * Plugin entry point: declares the plugin's identity and network requirement, every configuration
 * entry, and the static state shared by the other parts of the class. Awake binds the settings,
 * subscribes the plantable registrations to Jotunn's vanilla-prefab event, and then applies every
 * Harmony patch in the assembly. OnDestroy undoes the subscriptions, destroys the plant-row
 * preview copies and removes the patches. The class also holds time formatting and reflection
 * helpers for the hover timers. Its patches cover carry weight, pickup range, swimming,
 * weathering, floating drops, fire sources and the plant, fermenter, cooking, beehive and taming
 * timers.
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
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal partial class LannoTor : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance in Awake, so UnpatchAll(PluginGUID) in OnDestroy
        /// removes only the patches registered under it.
        /// </summary>
        public const string PluginGUID = "com.examplemodder.lannotor";
        public const string PluginName = "LannoTor";
        /// <summary>
        /// Used by the plugin attribute and checked by the NetworkCompatibility attribute at Minor
        /// strictness, so connecting peers must agree on this version at least up to its minor
        /// part.
        /// </summary>
        public const string PluginVersion = "0.4.12";

        /// <summary>
        /// Written into the player's private m_maxCarryWeight before every GetMaxCarryWeight call.
        /// While the belt effect is active, the result is replaced by this value plus
        /// MegingjordBonus.
        /// </summary>
        internal static ConfigEntry<float> CarryWeightBase;
        internal static ConfigEntry<float> MegingjordBonus;
        /// <summary>
        /// Copied into each player only in Player.Awake, so a changed value reaches only players
        /// created afterwards.
        /// </summary>
        internal static ConfigEntry<float> AutoPickupRange;

        internal static ConfigEntry<bool> KeepEquipmentWhileSwimming;
        internal static ConfigEntry<bool> NoWeatherDamage;
        internal static ConfigEntry<bool> NoWaterDamage;

        /// <summary>
        /// Applied to m_rangeBuild and to the area marker once, in CraftingStation.Start.
        /// WorkBenchPlayerBase is applied there too and then again on every CustomUpdate.
        /// </summary>
        internal static ConfigEntry<float> WorkBenchRange;
        internal static ConfigEntry<float> WorkBenchPlayerBase;
        internal static ConfigEntry<bool> NoRoofRequirement;
        internal static ConfigEntry<bool> AutoRepairWorkbench;
        internal static ConfigEntry<bool> EnableAreaRepair;
        internal static ConfigEntry<float> AreaRepairRadius;

        internal static ConfigEntry<bool> DeconstructCartsWithHammer;
        internal static ConfigEntry<bool> DeconstructShipsWithHammer;

        /// <summary>
        /// Bound locally, so each client keeps its own key.
        /// </summary>
        internal static ConfigEntry<KeyCode> DeleteKey;

        internal static ConfigEntry<bool> EnableFloatingItems;

        internal static ConfigEntry<bool> NoFuelRequired;
        internal static ConfigEntry<bool> MakeToggleable;

        internal static ConfigEntry<bool> BulkFeedEnabled;
        internal static ConfigEntry<bool> WindmillIgnoreWind;

        internal static ConfigEntry<bool> BulkHarvestEnabled;
        internal static ConfigEntry<float> HarvestRadius;
        internal static ConfigEntry<int> MaxHarvestTargets;
        internal static ConfigEntry<bool> HarvestSameTypeOnly;
        internal static ConfigEntry<bool> IncludeBeehives;
        internal static ConfigEntry<bool> ShowBulkHarvestHint;

        /// <summary>
        /// The hover-timer switches are local and change only what this client displays.
        /// </summary>
        internal static ConfigEntry<bool> PlantGrowthTimer;
        internal static ConfigEntry<bool> FermenterTimer;
        internal static ConfigEntry<bool> CookingTimer;
        internal static ConfigEntry<bool> BeehiveTimer;
        internal static ConfigEntry<bool> PickableRespawnTimer;
        internal static ConfigEntry<bool> TamingTimer;

        /// <summary>
        /// Master switch. Crafting, Building and Planting then choose which activities read
        /// container stock, and ContainerRange sets the search radius.
        /// </summary>
        internal static ConfigEntry<bool> CraftFromContainersEnabled;
        internal static ConfigEntry<float> ContainerRange;
        internal static ConfigEntry<bool> CraftFromContainersCrafting;
        internal static ConfigEntry<bool> CraftFromContainersBuilding;
        internal static ConfigEntry<bool> CraftFromContainersPlanting;
        /// <summary>
        /// Filled by the Container Awake patch and emptied by the OnDestroyed patch. Entries whose
        /// objects were destroyed by other means are pruned by GetNearbyCraftContainers.
        /// </summary>
        private static readonly HashSet<Container> TrackedCraftContainers = new HashSet<Container>();

        /// <summary>
        /// The chosen craft quantity, kept between 1 and GetCraftQuantityMaximum by the
        /// craft-quantity code.
        /// </summary>
        private static int _craftQuantityAmount = 1;
        /// <summary>
        /// These three defaults are replaced by the inventory GUI's own values in the
        /// InventoryGui.Awake patch. The multi amount keeps 5 when the GUI's value is 1 or less.
        /// </summary>
        private static float _craftQuantityBaseDuration = 2f;
        private static float _craftQuantityBaseMultiDuration = 6f;
        private static int _craftQuantityVanillaMultiAmount = 5;
        internal static ConfigEntry<bool> CraftQuantityEnabled;
        internal static ConfigEntry<int> CraftQuantityMaximum;
        internal static ConfigEntry<bool> DisableFoodDegradation;
        internal static ConfigEntry<bool> SkipStartupSequence;
        internal static ConfigEntry<bool> PlantableResourcesEnabled;
        internal static ConfigEntry<bool> PlantRowEnabled;
        internal static ConfigEntry<float> PlantRowSpacing;
        internal static ConfigEntry<bool> PlantRowShowPreview;
        internal static ConfigEntry<bool> PlantRowConsumeStamina;
        internal static ConfigEntry<float> PlantRowExtraStaminaCost;
        internal static ConfigEntry<bool> SurfaceMovementSpeedEnabled;
        internal static ConfigEntry<float> PathSpeedMultiplier;
        internal static ConfigEntry<float> WoodFloorSpeedMultiplier;
        internal static ConfigEntry<float> StoneFloorSpeedMultiplier;

        /// <summary>
        /// Child name used both when the remnant marker is created and when
        /// PlantableResourceRemnant looks it up, so both sides depend on this one value.
        /// </summary>
        private const string PlantableRemnantName = "_LannoTor_PlantableRemnant";

        /// <summary>
        /// Kept so OnDestroy can remove this plugin's patches; it is null-checked there.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Binds every setting before PatchAll, so no patch runs before its entry is bound. Synced
        /// entries go through Jotunn's BindConfig with synced set to true, while local ones keep a
        /// value per client.
        /// </summary>
        private void Awake()
        {
            CarryWeightBase = BindSynced(
                "CarryWeight", "CarryWeightBase", 500f,
                "Sets the player's base carry capacity.");

            MegingjordBonus = BindSynced(
                "CarryWeight", "MegingjordBonus", 500f,
                "Sets the carry capacity added by Megingjord.");

            AutoPickupRange = BindSynced(
                "Player", "AutoPickupRange", 5f,
                "Sets the automatic item pickup radius in meters.");

            SurfaceMovementSpeedEnabled = BindSynced(
                "MovementSpeed", "Enabled", true,
                "Enables movement speed bonuses on paths and constructed flooring.");

            PathSpeedMultiplier = BindSynced(
                "MovementSpeed", "PathSpeedMultiplier", 1.10f,
                "Movement speed multiplier while on pathened or paved terrain. 1.10 = 10% faster.");

            WoodFloorSpeedMultiplier = BindSynced(
                "MovementSpeed", "WoodFloorSpeedMultiplier", 1.20f,
                "Movement speed multiplier while standing on wood or hardwood construction. 1.20 = 20% faster.");

            StoneFloorSpeedMultiplier = BindSynced(
                "MovementSpeed", "StoneFloorSpeedMultiplier", 1.30f,
                "Movement speed multiplier while standing on stone, marble or grausten construction. 1.30 = 30% faster.");

            KeepEquipmentWhileSwimming = BindSynced(
                "Player", "KeepEquipmentWhileSwimming", true,
                "Prevents weapons, shields, tools and torches from being automatically hidden while swimming.");

            NoWeatherDamage = BindSynced(
                "WearNTear", "NoWeatherDamage", true,
                "Prevents normal rain weathering damage to building pieces.");

            NoWaterDamage = BindSynced(
                "WearNTear", "NoWaterDamage", true,
                "Prevents underwater weathering damage to building pieces.");

            WorkBenchRange = BindSynced(
                "Workbench", "WorkBenchRange", 50f,
                "Sets the workbench building radius in meters.");

            WorkBenchPlayerBase = BindSynced(
                "Workbench", "WorkBenchPlayerBase", 50f,
                "Sets the workbench player-base radius used for systems such as enemy spawn suppression.");

            NoRoofRequirement = BindSynced(
                "Workbench", "NoRoofRequirement", true,
                "Removes the roof and exposure requirement from crafting stations.");

            AutoRepairWorkbench = BindSynced(
                "Workbench", "AutoRepairWorkbench", true,
                "Repairs every repairable equipped or inventory item when using a valid crafting station.");

            EnableAreaRepair = BindSynced(
                "Workbench", "EnableAreaRepair", true,
                "Repairs nearby damaged structures when using the hammer repair action.");

            AreaRepairRadius = BindSynced(
                "Workbench", "AreaRepairRadius", 10f,
                "Sets the area-repair radius in meters.");

            DeconstructCartsWithHammer = BindSynced(
                "Vehicles", "DeconstructCartsWithHammer", true,
                "Allows carts to be deconstructed with the hammer.");

            DeconstructShipsWithHammer = BindSynced(
                "Vehicles", "DeconstructShipsWithHammer", true,
                "Allows ships to be deconstructed with the hammer.");

            DeleteKey = BindLocal(
                "DeleteItem", "DeleteKey", KeyCode.Delete,
                "Permanently deletes the item currently held by the inventory cursor.");

            EnableFloatingItems = BindSynced(
                "FloatingItems", "EnableFloatingItems", true,
                "Makes dropped items float on water.");

            NoFuelRequired = BindSynced(
                "FireSources", "NoFuelRequired", true,
                "Makes Fireplace-based fire sources work without consuming fuel.");

            MakeToggleable = BindSynced(
                "FireSources", "MakeToggleable", true,
                "Allows Fireplace-based fire sources to be turned on and off with the Use key.");

            BulkFeedEnabled = BindSynced(
                "Smelters", "BulkFeedEnabled", true,
                "Allows the bulk-action modifier + Use to fill Smelter-based machines with as many matching items as possible.");

            WindmillIgnoreWind = BindSynced(
                "Smelters", "WindmillIgnoreWind", true,
                "Makes Windmill production run at full power regardless of wind strength.");

            BulkHarvestEnabled = BindSynced(
                "BulkHarvest", "Enabled", true,
                "Enables area harvesting with the bulk-action modifier + Use.");

            HarvestRadius = BindSynced(
                "BulkHarvest", "HarvestRadius", 10f,
                "Sets the search radius for bulk harvesting in meters.");

            MaxHarvestTargets = BindSynced(
                "BulkHarvest", "MaxTargets", 50,
                "Limits how many objects one bulk-harvest action can interact with, including the original target.");

            HarvestSameTypeOnly = BindSynced(
                "BulkHarvest", "HarvestSameTypeOnly", true,
                "If true, only harvests the same pickable type as the original target.");

            IncludeBeehives = BindSynced(
                "BulkHarvest", "IncludeBeehives", true,
                "Includes nearby beehives when bulk harvesting.");

            ShowBulkHarvestHint = BindLocal(
                "BulkHarvest", "ShowHoverHint", true,
                "Shows the bulk-harvest control hint.");

            PlantGrowthTimer = BindLocal(
                "HoverTimers", "PlantGrowth", true,
                "Shows the remaining growth time when hovering over a growing planted crop or sapling.");

            FermenterTimer = BindLocal(
                "HoverTimers", "Fermenter", true,
                "Shows the remaining fermentation time when hovering over an active fermenter.");

            CookingTimer = BindLocal(
                "HoverTimers", "Cooking", true,
                "Shows the remaining cooking time for items in cooking stations and ovens.");

            BeehiveTimer = BindLocal(
                "HoverTimers", "Beehive", true,
                "Shows the remaining time until the next honey is produced.");

            PickableRespawnTimer = BindLocal(
                "HoverTimers", "PickableRespawn", true,
                "Shows the remaining respawn time when hovering over a harvested renewable pickable.");

            TamingTimer = BindLocal(
                "HoverTimers", "Taming", true,
                "Shows the remaining taming time when hovering over a creature that is currently being tamed.");

            CraftFromContainersEnabled = BindSynced(
                "CraftFromContainers", "Enabled", true,
                "Allows resources in nearby containers to be used for crafting, building and planting.");

            ContainerRange = BindSynced(
                "CraftFromContainers", "ContainerRange", 50f,
                "Maximum distance in meters from which resources can be pulled from containers.");

            CraftFromContainersCrafting = BindSynced(
                "CraftFromContainers", "Crafting", true,
                "Allows normal crafting recipes to use resources from nearby containers.");

            CraftFromContainersBuilding = BindSynced(
                "CraftFromContainers", "Building", true,
                "Allows building pieces to use resources from nearby containers.");

            CraftFromContainersPlanting = BindSynced(
                "CraftFromContainers", "Planting", true,
                "Allows planting to use resources from nearby containers.");

            CraftQuantityEnabled = BindSynced(
                "CraftQuantity", "Enabled", true,
                "Adds an in-game quantity field for crafting multiple items at once.");

            // The hard cap of 100 is enforced in GetCraftQuantityMaximum, which clamps this value
            // to the range 1 to 100.
            CraftQuantityMaximum = BindSynced(
                "CraftQuantity", "MaximumCraftAmount", 100,
                "Maximum number of crafting operations allowed in one craft. Hard capped at 100.");

            DisableFoodDegradation = BindSynced(
                "Food", "DisableFoodDegradation", true,
                "Prevents food health, stamina and eitr bonuses from decreasing over time. Food remains at full strength until it expires.");

            SkipStartupSequence = BindLocal(
                "Startup", "SkipStartupSequence", true,
                "Skips the startup developer logos, opening cinematic and first-start menu intro.");

            PlantableResourcesEnabled = BindSynced(
                "PlantableResources", "Enabled", true,
                "Adds raspberry bushes, blueberry bushes, cloudberry bushes, mushrooms, yellow mushrooms, dandelions and thistle to the Cultivator. Each costs 5 of its own resource.");

            PlantRowEnabled = BindSynced(
                "PlantRow", "Enabled", true,
                "Plants up to five crops in a straight row when using the cultivator.");

            PlantRowSpacing = BindSynced(
                "PlantRow", "PlantSpacing", 1.0f,
                "Minimum spacing between plants. The actual spacing automatically increases when the selected plant requires more growing room.");

            PlantRowShowPreview = BindLocal(
                "PlantRow", "ShowPreview", true,
                "Shows previews for all five planned plant positions.");

            PlantRowConsumeStamina = BindSynced(
                "PlantRow", "ConsumeStamina", true,
                "Makes additional plants consume stamina.");

            PlantRowExtraStaminaCost = BindSynced(
                "PlantRow", "ExtraPlantStaminaCost", 2f,
                "Additional stamina consumed for each extra plant after the center plant.");

            // Each handler unsubscribes itself on its first run, so every plantable is registered
            // once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableRaspberryBush;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableBlueberryBush;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableCloudberryBush;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableMushroom;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableYellowMushroom;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableDandelion;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPlantableThistle;

            _harmony = new Harmony(PluginGUID);
            // PatchAll applies every [HarmonyPatch] class in this assembly under the GUID-named
            // instance.
            _harmony.PatchAll();

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Mirrors Awake. Handlers that never ran are unsubscribed here, the preview copies are
        /// destroyed, and only this plugin's patches are removed.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableRaspberryBush;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableBlueberryBush;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableCloudberryBush;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableMushroom;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableYellowMushroom;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableDandelion;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPlantableThistle;
            DestroyPlantRowPreviewGhosts();
            _harmony?.UnpatchAll(PluginGUID);
        }

        /// <summary>
        /// Synced entries are distributed by Jotunn's config sync. BindLocal passes synced as false
        /// and keeps the value per client.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string section, string key, T defaultValue, string description)
        {
            return Config.BindConfig(section, key, defaultValue, description, synced: true);
        }

        private ConfigEntry<T> BindLocal<T>(string section, string key, T defaultValue, string description)
        {
            return Config.BindConfig(section, key, defaultValue, description, synced: false);
        }

        /// <summary>
        /// Two pickables match when their item prefabs share a name. If either has no item prefab,
        /// their GameObject names are compared instead, and a null argument never matches. Example:
        /// two bushes that both drop an item prefab named Raspberry match even when the bush
        /// objects are named differently.
        /// </summary>
        private static bool IsSamePickableType(Pickable a, Pickable b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a.m_itemPrefab == null || b.m_itemPrefab == null)
            {
                return a.gameObject.name == b.gameObject.name;
            }

            return a.m_itemPrefab.name == b.m_itemPrefab.name;
        }

        /// <summary>
        /// Clamps negatives to 0, rounds up to whole seconds and prints only the units needed.
        /// Example: 3725.2 becomes 3726 seconds, which is 1 h, 2 min and 6 s, printed as "1h 02m
        /// 06s". Likewise, 59.1 becomes "1m 00s" and 0.4 becomes "1s".
        /// </summary>
        private static string FormatTimeRemaining(double seconds)
        {
            if (seconds < 0)
            {
                seconds = 0;
            }

            int totalSeconds = Mathf.CeilToInt((float)seconds);

            int hours = totalSeconds / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int secs = totalSeconds % 60;

            if (hours > 0)
            {
                return $"{hours}h {minutes:D2}m {secs:D2}s";
            }

            if (minutes > 0)
            {
                return $"{minutes}m {secs:D2}s";
            }

            return $"{secs}s";
        }

        /// <summary>
        /// Calls CookingStation.GetSlot through reflection, treating its first three arguments as
        /// the slot index, the item name and the cooked time; the last two come back through the
        /// args array. Returns false if the method is missing or the call throws. A name that is
        /// not a string comes back as an empty string.
        /// </summary>
        private static bool TryGetCookingSlot(CookingStation station, int slot, out string itemName, out float cookedTime)
        {
            itemName = "";
            cookedTime = 0f;

            MethodInfo getSlotMethod = AccessTools.Method(typeof(CookingStation), "GetSlot");
            if (getSlotMethod == null)
            {
                return false;
            }

            // Any arguments after the third are filled with their type's default: a default
            // instance for value types, including by-ref value types, and null otherwise.
            ParameterInfo[] parameters = getSlotMethod.GetParameters();
            object[] args = new object[parameters.Length];

            args[0] = slot;
            args[1] = "";
            args[2] = 0f;

            for (int i = 3; i < parameters.Length; i++)
            {
                Type paramType = parameters[i].ParameterType;

                if (paramType.IsByRef)
                {
                    paramType = paramType.GetElementType();
                }

                args[i] = paramType != null && paramType.IsValueType
                    ? Activator.CreateInstance(paramType)
                    : null;
            }

            try
            {
                getSlotMethod.Invoke(station, args);
            }
            catch
            {
                return false;
            }

            // Reflection writes by-ref results back into args, so the values are read from there
            // after the call.
            itemName = args[1] as string ?? "";

            if (args[2] is float localCookedTime)
            {
                cookedTime = localCookedTime;
            }

            return true;
        }

        /// <summary>
        /// Reads m_respawnTimeMinutes by reflection and converts whatever numeric type it holds to
        /// double. A missing field or a null value gives 0, which the caller treats as no timer.
        /// </summary>
        private static double GetPickableRespawnMinutes(Pickable pickable)
        {
            if (pickable == null)
            {
                return 0d;
            }

            FieldInfo respawnField = AccessTools.Field(typeof(Pickable), "m_respawnTimeMinutes");
            if (respawnField == null)
            {
                return 0d;
            }

            object value = respawnField.GetValue(pickable);
            if (value == null)
            {
                return 0d;
            }

            return Convert.ToDouble(value);
        }

        /// <summary>
        /// Changes carry capacity in two steps: the base field is overwritten before the original
        /// runs, and the belt case is replaced afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static class Player_GetMaxCarryWeight_Patch
        {
            /// <summary>
            /// Writes the configured base into the player's private field on every call, so the
            /// original computes from it.
            /// </summary>
            private static void Prefix(ref float ___m_maxCarryWeight)
            {
                ___m_maxCarryWeight = CarryWeightBase.Value;
            }

            /// <summary>
            /// While the BeltStrength effect is active, whatever the original produced is replaced
            /// by base plus bonus, which is 500 + 500 = 1000 with the defaults. Without the effect,
            /// the original result stands.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                int beltHash = "BeltStrength".GetStableHashCode();

                if (__instance.m_seman.HaveStatusEffect(beltHash))
                {
                    __result = CarryWeightBase.Value + MegingjordBonus.Value;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_PickupRange_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Sets this player's pickup range once, when it wakes. Later config changes do not
                // reach players that already exist.
                __instance.m_autoPickupRange = AutoPickupRange.Value;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        private static class Humanoid_HideHandItems_Swimming_Patch
        {
            /// <summary>
            /// Returning false skips HideHandItems, so a player who is swimming and off the ground
            /// keeps hand items out. Other humanoids, and every other case, run the original.
            /// </summary>
            private static bool Prefix(Humanoid __instance)
            {
                if (!KeepEquipmentWhileSwimming.Value)
                {
                    return true;
                }

                if (__instance is Player player)
                {
                    if (player.IsSwimming() && !player.IsOnGround())
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
        private static class WearNTear_HaveRoof_Patch
        {
            /// <summary>
            /// Every WearNTear then reports a roof, whatever the original found.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (NoWeatherDamage.Value)
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "IsUnderWater")]
        private static class WearNTear_IsUnderWater_Patch
        {
            /// <summary>
            /// Every WearNTear then reports that it is not under water, whatever the original
            /// found.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (NoWaterDamage.Value)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDrop_Awake_FloatingItems_Patch
        {
            /// <summary>
            /// Adds a Floating component to item drops that lack one and copies four tuning values
            /// from the Wood item prefab's Floating. This happens at each drop's Awake, so toggling
            /// the option does not affect drops that already exist.
            /// </summary>
            private static void Postfix(ItemDrop __instance)
            {
                if (!EnableFloatingItems.Value)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                Floating existingFloating = __instance.GetComponent<Floating>();
                if (existingFloating != null)
                {
                    return;
                }

                Floating addedFloating = __instance.gameObject.AddComponent<Floating>();

                // If ObjectDB is not ready or Wood has no Floating, the added component keeps its
                // own defaults.
                GameObject woodItemPrefab = ObjectDB.instance?.GetItemPrefab("Wood");
                if (woodItemPrefab == null)
                {
                    return;
                }

                Floating woodFloating = woodItemPrefab.GetComponent<Floating>();
                if (woodFloating == null)
                {
                    return;
                }

                addedFloating.m_waterLevelOffset = woodFloating.m_waterLevelOffset;
                addedFloating.m_force = woodFloating.m_force;
                addedFloating.m_forceDistance = woodFloating.m_forceDistance;
                addedFloating.m_balanceForceFraction = woodFloating.m_balanceForceFraction;
            }
        }

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static class Fireplace_Awake_QoL_Patch
        {
            /// <summary>
            /// Changes each fireplace once, at Awake. With no fuel required, the seconds per fuel
            /// become 0 and refilling is turned off. With toggling enabled, the fire may be turned
            /// off.
            /// </summary>
            private static void Postfix(Fireplace __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                if (NoFuelRequired.Value)
                {
                    __instance.m_secPerFuel = 0f;
                    __instance.m_canRefill = false;

                    if (__instance.m_nview != null && __instance.m_nview.IsValid())
                    {
                        // Sets the fuel amount to 1 through the fireplace's RPC, so the change
                        // goes through the networked object rather than only this instance.
                        // Skipped when the network view is missing or invalid.
                        __instance.m_nview.InvokeRPC("RPC_SetFuelAmount", 1f);
                    }
                }

                if (MakeToggleable.Value)
                {
                    __instance.m_canTurnOff = true;
                }
            }
        }

        [HarmonyPatch(typeof(Plant), "GetHoverText")]
        private static class Plant_GetHoverText_GrowthTimer_Patch
        {
            /// <summary>
            /// Shows remaining growth only for healthy plants with valid network data. Example: a
            /// grow time of 4000 s with 1000 s since planting gives "Ready in: 50m 00s". A plant
            /// past its grow time shows nothing extra.
            /// </summary>
            private static void Postfix(Plant __instance, ref string __result)
            {
                if (!PlantGrowthTimer.Value)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                if (__instance.m_status != Plant.Status.Healthy)
                {
                    return;
                }

                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }

                double growTime = __instance.GetGrowTime();
                double elapsed = __instance.TimeSincePlanted();
                double remaining = growTime - elapsed;

                if (remaining <= 0)
                {
                    return;
                }

                __result += $"\n<color=yellow>Ready in: {FormatTimeRemaining(remaining)}</color>";
            }
        }

        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        private static class Fermenter_GetHoverText_Timer_Patch
        {
            private static void Postfix(Fermenter __instance, ref string __result)
            {
                if (!FermenterTimer.Value)
                {
                    return;
                }

                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }

                // GetStatus and GetFermentationTime are reached through Traverse. The status is
                // compared by its name, so only the Fermenting state gets a line.
                object statusObj = Traverse.Create(__instance).Method("GetStatus").GetValue();
                if (statusObj == null || statusObj.ToString() != "Fermenting")
                {
                    return;
                }

                double elapsed = Traverse.Create(__instance).Method("GetFermentationTime").GetValue<double>();
                // Example: a duration of 2400 s with 600 s elapsed shows "Ready in: 30m 00s".
                double remaining = __instance.m_fermentationDuration - elapsed;

                if (remaining <= 0)
                {
                    return;
                }

                __result += $"\n<color=yellow>Ready in: {FormatTimeRemaining(remaining)}</color>";
            }
        }

        [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
        private static class CookingStation_GetHoverText_Timer_Patch
        {
            /// <summary>
            /// Adds one line per slot that holds a conversion's input item, each giving its
            /// remaining cook time. Slots that fail to read, are empty or hold anything else are
            /// skipped. Nothing is added when no line remains.
            /// </summary>
            private static void Postfix(CookingStation __instance, ref string __result)
            {
                if (!CookingTimer.Value)
                {
                    return;
                }

                if (__instance == null || __instance.m_slots == null || __instance.m_slots.Length == 0)
                {
                    return;
                }

                List<string> lines = new List<string>();

                for (int slot = 0; slot < __instance.m_slots.Length; slot++)
                {
                    if (!TryGetCookingSlot(__instance, slot, out string itemName, out float cookedTime))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(itemName))
                    {
                        continue;
                    }

                    CookingStation.ItemConversion conversion = __instance.GetItemConversion(itemName);
                    if (conversion == null || conversion.m_from == null)
                    {
                        continue;
                    }

                    // GetItemConversion may find a conversion for the name, but only a name equal
                    // to that conversion's own input prefab counts here.
                    if (itemName != conversion.m_from.name)
                    {
                        continue;
                    }

                    // Example: a cook time of 25 s with 10 s cooked gives a "15s" line. A slot
                    // already past its cook time is skipped.
                    double remaining = conversion.m_cookTime - cookedTime;
                    if (remaining <= 0)
                    {
                        continue;
                    }

                    string localizedItemName = Localization.instance.Localize(conversion.m_from.m_itemData.m_shared.m_name);
                    lines.Add($"{localizedItemName} — {FormatTimeRemaining(remaining)}");
                }

                if (lines.Count == 0)
                {
                    return;
                }

                __result += $"\n<color=yellow>{string.Join("\n", lines)}</color>";
            }
        }

        [HarmonyPatch(typeof(Beehive), "GetHoverText")]
        private static class Beehive_GetHoverText_Timer_Patch
        {
            /// <summary>
            /// Progress toward the next honey is read from the ZDO float "product", and the
            /// remaining time is m_secPerUnit minus it. A full hive shows nothing. Example: 1200 s
            /// per unit with 300 s accumulated shows "Next honey: 15m 00s".
            /// </summary>
            private static void Postfix(Beehive __instance, ref string __result)
            {
                if (!BeehiveTimer.Value)
                {
                    return;
                }

                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }

                if (__instance.GetHoneyLevel() >= __instance.m_maxHoney)
                {
                    return;
                }

                float cooked = __instance.m_nview.GetZDO().GetFloat("product", 0f);
                float remaining = __instance.m_secPerUnit - cooked;

                if (remaining <= 0)
                {
                    return;
                }

                __result += $"\n<color=yellow>Next honey: {FormatTimeRemaining(remaining)}</color>";
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class Tameable_GetHoverText_Timer_Patch
        {
            /// <summary>
            /// Reads the time left from the ZDO, defaulting to the full taming time. A value equal
            /// to the full time, or at or below 0, adds no line, so a creature whose taming has not
            /// started shows nothing. Creatures that are already tamed are skipped first.
            /// </summary>
            private static void Postfix(Tameable __instance, ref string __result)
            {
                if (!TamingTimer.Value)
                {
                    return;
                }

                if (__instance == null || __instance.IsTamed())
                {
                    return;
                }

                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    return;
                }

                ZDO zdo = nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                float tamingTime = __instance.m_tamingTime;
                if (tamingTime <= 0)
                {
                    return;
                }

                float timeLeft = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tamingTime);
                if (timeLeft <= 0 || timeLeft >= tamingTime)
                {
                    return;
                }

                __result += $"\n<color=yellow>Tamed in: {FormatTimeRemaining(timeLeft)}</color>";
            }
        }

        /// <summary>
        /// The flags and players below are set by the requirement prefixes in the containers part
        /// and read by the CountItems and HaveItem postfixes. The same patch clears them again in
        /// its Postfix or Finalizer, so they are raised only during one HaveRequirements or
        /// SetupRequirement call.
        /// </summary>
        private static bool _countContainerResourcesForCrafting;
        private static Player _craftRequirementPlayer;

        private static bool _countContainerResourcesForDisplay;
        private static Player _displayRequirementPlayer;

        private static bool _countContainerResourcesForBuilding;
        /// <summary>
        /// Set only for CanAlmostBuild and read by the HaveItem postfix;
        /// _countContainerResourcesForBuilding serves CanBuild through CountItems.
        /// </summary>
        private static bool _countAnyContainerResourceForBuilding;
        private static Player _buildRequirementPlayer;

        /// <summary>
        /// Temporary state used by the plant-row feature.
        ///
        /// The player's placement rotation and scroll amount are saved before a plant
        /// is placed and restored after the additional row plants have been placed.
        /// The position, rotation and piece of the successfully placed center plant
        /// are kept until the row has been processed.
        /// </summary>
        private static int _plantRowSavedPlaceRotation;
        /// <summary>
        /// Written in the TryPlacePiece prefix, and written back in the finally block of the
        /// UpdatePlacement postfix when _plantRowRestoreRotation is set.
        /// </summary>
        private static float _plantRowSavedScrollAmount;
        private static bool _plantRowRestoreRotation;
        /// <summary>
        /// Set by the TryPlacePiece postfix after a successful plant placement and cleared by the
        /// UpdatePlacement postfix once the row has run, so each successful placement produces at
        /// most one row.
        /// </summary>
        private static bool _plantRowPlaceSuccessful;
        /// <summary>
        /// Taken from the placement ghost right after the placement succeeded; the row is laid out
        /// from this position and rotation.
        /// </summary>
        private static Vector3 _plantRowPlacedPosition;
        private static Quaternion _plantRowPlacedRotation;
        private static Piece _plantRowPlacedPiece;
    }
}
