/*
 * Each test builds bare Unity objects, calls one game method the plugin patches, and asserts the
 * patched result with default settings. It then turns the matching setting off and asserts the
 * unpatched result. At places a component on a new GameObject at a chosen position, so the
 * distance and height checks in the patched code can be steered. Its default height of 50 differs
 * from the height 0 that the water test uses for a sunken piece. A setting changed through Setting
 * shows on the very next patched call.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LannoTor.Tests
{
    public class BuildingTests : PluginTest
    {
        /// <summary>
        /// Uses a generic component type so one helper serves pieces, stations, colliders, ships
        /// and carts.
        /// </summary>
        private static T At<T>(float x, float y = 50f, Component parent = null) where T : Component
        {
            GameObject go = new GameObject(typeof(T).Name);
            go.transform.position = new Vector3(x, y, 0f);
            // Passing true for worldPositionStays keeps the world position set just above when a
            // parent is given. A null parent leaves the object at the scene root.
            go.transform.SetParent(parent?.transform, true);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Switches a boolean setting to false. Each test uses it to show that its patch is gated
        /// by that setting.
        /// </summary>
        private void Off(string section, string key) => Setting<bool>(section, key).Value = false;

        [Fact]
        public void RainDoesNotWearExposedPieceUnlessOff()
        {
            // m_raining is static. It is reset before the asserts so that a failing assert cannot
            // leave rain on for later tests.
            WearNTear.m_raining = true;
            WearNTear wear = At<WearNTear>(0f);
            wear.UpdateWear(1f);
            // With defaults the exposed piece keeps 100 health. After the setting is off, the same
            // one-second call costs 1 point, leaving 99.
            float kept = wear.m_healthValue;
            Off("WearNTear", "NoWeatherDamage");
            wear.UpdateWear(1f);
            WearNTear.m_raining = false;
            Assert.Equal(100f, kept);
            Assert.Equal(99f, wear.m_healthValue);
        }

        [Fact]
        public void WaterDoesNotWearSunkenPieceUnlessOff()
        {
            // A height of 0 is what marks this piece as sunken, unlike the default 50 used
            // elsewhere.
            WearNTear wear = At<WearNTear>(0f, 0f);
            wear.UpdateWear(1f);
            Assert.Equal(100f, wear.m_healthValue);
            Off("WearNTear", "NoWaterDamage");
            wear.UpdateWear(1f);
            Assert.Equal(99f, wear.m_healthValue);
        }

        [Fact]
        public void WorkbenchStartSetsRangesAndCustomUpdateFollowsPlayerBase()
        {
            Piece piece = At<Piece>(0f);
            CraftingStation station = piece.gameObject.AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            station.m_areaMarker = At<CircleProjector>(0f, 50f, piece).gameObject;
            SphereCollider playerBase = At<SphereCollider>(0f, 50f, piece);
            // This area has both the PlayerBase and Heat flags. The heat-only collider below must
            // keep its 3 m radius, so the resize must pick areas by the PlayerBase flag.
            playerBase.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase | EffectArea.Type.Heat;
            SphereCollider heat = At<SphereCollider>(0f, 50f, piece);
            heat.radius = 3f;
            heat.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;

            // One frame lets the station run its start-up. That sets the build range, so a point
            // 40 m away counts as in range, and sets both the marker and base radius to 50.
            Time.Frame(0.1f);

            Assert.True(CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(40f, 50f, 0f)));
            Assert.Equal(50f, station.m_areaMarker.GetComponent<CircleProjector>().m_radius);
            Assert.Equal(50f, playerBase.radius);
            Assert.Equal(3f, heat.radius);

            // Changing the setting after start-up shows that CustomUpdate re-reads it and resizes
            // the base collider to 30.
            Setting<float>("Workbench", "WorkBenchPlayerBase").Value = 30f;
            station.CustomUpdate(0.1f);
            Assert.Equal(30f, playerBase.radius);
        }

        [Fact]
        public void StationIsUsableWithoutRoofUnlessOff()
        {
            // A fresh station with no player counts as usable without a roof. With the setting
            // off, the roof check fails.
            Assert.True(At<CraftingStation>(0f).CheckUsable(null, false));
            Off("Workbench", "NoRoofRequirement");
            Assert.False(At<CraftingStation>(0f).CheckUsable(null, false));
        }

        [Fact]
        public void UpdateRepairRepairsAllItemsOnlyAtStation()
        {
            InventoryGui gui = At<InventoryGui>(0f);
            Player player = LocalPlayer();
            for (int i = 0; i < 3; i++)
            {
                player.GetInventory().AddItem(Item("Sword" + i), 1).m_durability = 10f;
            }

            // UpdateRepair is private, so Traverse invokes it by reflection. With no current
            // station, every sword stays at 10 durability.
            Traverse.Create(gui).Method("UpdateRepair").GetValue();
            Assert.All(player.GetInventory().GetAllItems(), item => Assert.Equal(10f, item.m_durability));

            // Once the player is at any station, a single call restores all three swords to 100.
            player.m_currentStation = At<CraftingStation>(0f);
            Traverse.Create(gui).Method("UpdateRepair").GetValue();
            Assert.All(player.GetInventory().GetAllItems(), item => Assert.Equal(100f, item.m_durability));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RepairMendsPiecesAroundHoveredWall(bool area)
        {
            Setting<bool>("Workbench", "EnableAreaRepair").Value = area;
            Player player = LocalPlayer();
            // Pieces sit at x = 0, 2, 4, 6, 9 and 15, and the hovered wall is the one at 0. With
            // area repair on, all pieces up to 9 m are mended but the one at 15 is not. With it
            // off, only the hovered piece is mended.
            WearNTear[] wears = new[] { 0f, 2f, 4f, 6f, 9f, 15f }.Select(x =>
            {
                WearNTear wear = At<WearNTear>(x);
                wear.gameObject.AddComponent<Piece>();
                wear.m_healthValue = 10f;
                return wear;
            }).ToArray();
            Piece wall = player.m_hoveringPiece = wears[0].GetComponent<Piece>();

            player.Repair(null, null);

            Assert.Equal(new[] { 100f, area ? 100f : 10f, area ? 100f : 10f, area ? 100f : 10f, area ? 100f : 10f, 10f },
                wears.Select(wear => wear.m_healthValue));
            // The hovered piece must be the same object after the area sweep as before it.
            Assert.Same(wall, player.m_hoveringPiece);
        }

        [Fact]
        public void PiecesOfShipsAndCartsBecomeRemovable()
        {
            // A piece parented under a Ship or a Vagon becomes removable. A free-standing piece
            // keeps false.
            Assert.True(At<Piece>(0f, 50f, At<Ship>(0f)).m_canBeRemoved);
            Assert.True(At<Piece>(0f, 50f, At<Vagon>(0f)).m_canBeRemoved);
            Assert.False(At<Piece>(0f).m_canBeRemoved);
            Off("Vehicles", "DeconstructShipsWithHammer");
            Assert.False(At<Piece>(0f, 50f, At<Ship>(0f)).m_canBeRemoved);
        }
    }
}
