/*
 * Tests plugin patches on inventory drag, spawned items, fireplaces, smelters and windmills.
 * NewSmelter and NewFire put the component on a fresh object that has a ZNetView. Several tests
 * change static state: the gamepad flag, wind intensity and localization words. Dispose resets
 * that state before the base teardown.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LannoTor.Tests
{
    public class MachineTests : PluginTest
    {
        /// <summary>
        /// Calls Interact as a plain use, without hold or the alternate key.
        /// </summary>
        private static bool Use(Interactable target, Humanoid user) => target.Interact(user, false, false);

        private static Smelter NewSmelter(params GameObject[] ores)
        {
            var go = new GameObject("smelter");
            go.AddComponent<ZNetView>();
            var smelter = go.AddComponent<Smelter>();
            smelter.m_conversion.AddRange(ores.Select(ore => new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>() }));
            return smelter;
        }

        private static Fireplace NewFire(GameObject wood)
        {
            var go = new GameObject("fire");
            // The object stays inactive so Awake runs only after start fuel and fuel item are set.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var fire = go.AddComponent<Fireplace>();
            fire.m_startFuel = 0.5f;
            fire.m_fuelItem = wood.GetComponent<ItemDrop>();
            go.SetActive(true);
            return fire;
        }

        [Fact]
        public void DeleteKeyDeletesDraggedUnequippedItems()
        {
            var player = LocalPlayer();
            var inv = player.GetInventory();
            var gui = new GameObject("gui").AddComponent<InventoryGui>();
            ItemDrop.ItemData stone = inv.AddItem(Item("Stone"), 20), axe = inv.AddItem(Item("Axe"), 1);
            // Starts a drag of the given amount, then runs the private UpdateItemDrag once, where
            // the Delete key is checked.
            void Drag(ItemDrop.ItemData item, int amount)
            {
                gui.SetupDragItem(item, inv, amount);
                Traverse.Create(gui).Method("UpdateItemDrag").GetValue();
            }

            Drag(stone, 5);
            Assert.Equal(20, stone.m_stack);

            Input.keysDown.Add(KeyCode.Delete);
            // With Delete pressed, only the 5 dragged stones are removed and the drag is cleared.
            // Dragging the remaining 15 removes the stack, leaving only the axe.
            Drag(stone, 5);
            Assert.Equal(15, stone.m_stack);
            Assert.Null(gui.m_dragItem);
            Drag(stone, 15);
            Assert.Equal(new[] { axe }, inv.m_inventory);

            // An equipped item is not deleted.
            player.EquipItem(axe);
            Drag(axe, 1);
            Assert.Equal(new[] { axe }, inv.m_inventory);
        }

        [Fact]
        public void WokenItemsFloatLikeWood()
        {
            GameObject stone = Item("Stone");
            Assert.NotNull(Object.Instantiate(stone).GetComponent<Floating>());

            var wood = Item("Wood").AddComponent<Floating>();
            wood.m_waterLevelOffset = 1f;
            wood.m_force = 2f;
            wood.m_forceDistance = 3f;
            wood.m_balanceForceFraction = 4f;
            // The spawned stone gets its float values from the Wood prefab's Floating: 1, 2, 3 and
            // 4.
            var f = Object.Instantiate(stone).GetComponent<Floating>();
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, new[] { f.m_waterLevelOffset, f.m_force, f.m_forceDistance, f.m_balanceForceFraction });

            Item("Boat").AddComponent<Floating>().m_force = 9f;
            // An object that already has its own Floating keeps that single component, with its
            // own force of 9.
            var own = Object.Instantiate(Prefab("Boat")).GetComponentsInChildren<Floating>();
            Assert.Equal(9f, Assert.Single(own).m_force);

            Setting<bool>("FloatingItems", "EnableFloatingItems").Value = false;
            Assert.Null(Object.Instantiate(stone).GetComponent<Floating>());
        }

        [Fact]
        public void FireNeedsNoFuelAndToggles()
        {
            var player = LocalPlayer();
            var wood = Item("Wood");
            player.GetInventory().AddItem(wood, 5);
            var fire = NewFire(wood);
            // After an hour the fire still reports full fuel. Using it then toggles it off and
            // back on.
            Time.Frame(3600f);
            Assert.Equal(1f, fire.GetFuel());
            Use(fire, player);
            Assert.False(fire.IsOn());
            Use(fire, player);
            Assert.True(fire.IsOn());

            Setting<bool>("FireSources", "MakeToggleable").Value = false;
            // With toggling off, a full fire refuses the use and the 5 wood stay.
            Assert.False(Use(NewFire(wood), player));
            Assert.Equal(5, player.GetInventory().CountItems("$item_wood"));

            Setting<bool>("FireSources", "NoFuelRequired").Value = false;
            fire = NewFire(wood);
            Time.Frame(3600f);
            // Without the no-fuel patch, the 0.5 start fuel burns out. A use then feeds wood and
            // relights the fire.
            Assert.Equal(0f, fire.GetFuel());
            Use(fire, player);
            Assert.True(fire.IsOn());
        }

        [Fact]
        public void ShiftUseFillsSmelter()
        {
            var player = LocalPlayer();
            var inv = player.GetInventory();
            GameObject copper = Item("CopperOre"), tin = Item("TinOre"), coal = Item("Coal");
            var smelter = NewSmelter(copper, tin);
            var zdo = smelter.m_nview.GetZDO();
            smelter.m_fuelItem = coal.GetComponent<ItemDrop>();
            smelter.m_maxFuel = 20;
            // The smelter starts with 3 ore queued and 5.4 fuel, out of a maximum fuel of 20.
            zdo.Set("queued", 3);
            zdo.Set("fuel", 5.4f);
            inv.AddItem(copper, 30);
            inv.AddItem(coal, 30);
            void Feed(bool fed, bool withItem, int queued, int ore, float fuel, int coalLeft)
            {
                Assert.Equal(fed, smelter.OnAddOre(null, player, withItem ? inv.GetItem("$item_copperore") : null));
                Assert.Equal(fed, smelter.OnAddFuel(null, player, withItem ? inv.GetItem("$item_coal") : null));
                Assert.Equal(queued, zdo.GetInt("queued"));
                Assert.Equal(ore, inv.CountItems("$item_copperore"));
                Assert.Equal(fuel, zdo.GetFloat("fuel"), 3);
                Assert.Equal(coalLeft, inv.CountItems("$item_coal"));
            }

            // Without Shift, one ore and one coal go in: queued 4, ore 29, fuel 6.4, coal 29.
            Feed(true, false, 4, 29, 6.4f, 29);
            Input.keysHeld.Add(KeyCode.LeftShift);
            // When an item is passed in, only one is added even with Shift held.
            Feed(true, true, 5, 28, 7.4f, 28);
            // Shift with no item passed in fills the smelter. The queue rises to 10, using 5 ore.
            // Fuel is added in whole units up to the maximum: 7.4 + 12 = 19.4, since a 13th unit
            // would exceed 20, which uses 12 coal.
            Feed(true, false, 10, 23, 19.4f, 16);
            // Once full, both calls return false and nothing changes.
            Feed(false, false, 10, 23, 19.4f, 16);

            inv.m_inventory.Clear();
            inv.AddItem(tin, 2);
            inv.AddItem(copper, 3);
            smelter = NewSmelter(copper, tin);
            // All 5 ores are queued in conversion-list order. Copper fills item0–item2, so tin
            // lands in item3.
            Assert.True(smelter.OnAddOre(null, player, null));
            zdo = smelter.m_nview.GetZDO();
            Assert.Equal("$item_tinore", zdo.GetString("item3"));
            Assert.Empty(inv.m_inventory);
        }

        [Fact]
        public void SmelterHoversShowBulkFillHint()
        {
            var smelter = NewSmelter();
            smelter.m_addOreSwitch = smelter.m_addWoodSwitch = smelter.gameObject.AddComponent<Switch>();
            smelter.m_addOreSwitch.m_hoverText = "[$KEY_Use] Add";
            var words = Localization.instance.m_words;
            // These words resolve the key placeholders. Keyboard shows "Left Shift + E", and
            // gamepad shows the alt key plus the use button.
            words["KEY_Use"] = "E";
            words["KEY_JoyUse"] = "A";
            words["KEY_JoyAltKeys"] = "LB";
            Assert.Equal("[E] Add\n[<color=yellow><b>Left Shift + E</b></color>] Bulk fill", smelter.OnHoverAddOre());
            // Both add switches are the same Switch, so fuel and ore hovers give the same text.
            Assert.Equal(smelter.OnHoverAddOre(), smelter.OnHoverAddFuel());

            ZInput.gamepadActive = true;
            Assert.EndsWith("LB + A</b></color>] Bulk fill", smelter.OnHoverAddOre());

            Setting<bool>("Smelters", "BulkFeedEnabled").Value = false;
            Assert.Equal("[E] Add", smelter.OnHoverAddFuel());
        }

        [Fact]
        public void WindmillIgnoresWind()
        {
            var mill = new GameObject("mill").AddComponent<Windmill>();
            // Output stays 1 whatever the wind, until the setting is turned off, after which it
            // follows the 0.95 intensity.
            Assert.Equal(1f, mill.GetPowerOutput());
            Windmill.m_windIntensity = 0.95f;
            Assert.Equal(1f, mill.GetPowerOutput());

            Setting<bool>("Smelters", "WindmillIgnoreWind").Value = false;
            Assert.Equal(0.95f, mill.GetPowerOutput());
        }

        /// <summary>
        /// Resets the static state changed by these tests so it does not leak into other test
        /// classes.
        /// </summary>
        public override void Dispose()
        {
            ZInput.gamepadActive = false;
            Windmill.m_windIntensity = 0f;
            Localization.instance.m_words.Clear();
            base.Dispose();
        }
    }
}
