/*
 * Tests that crafting, building and planting take missing resources from nearby chests. Chest
 * makes a container at a given x holding n of an item, optionally with a Piece component. Needs
 * and WoodRecipe build requirement lists, and Count reads a chest's stock by the item's shared
 * name. Each test stocks the player and the chests, asks HaveRequirements or TryPlacePiece, and
 * checks which inventories were drained. It also checks that each CraftFromContainers switch turns
 * chest use off.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace LannoTor.Tests
{
    public class ContainerTests : PluginTest
    {
        private static Container Chest(float x, GameObject item, int n, bool piece = true)
        {
            // Giving ZNetView in the constructor attaches it before the Container component is
            // added.
            GameObject go = new GameObject("Chest", typeof(ZNetView));
            go.transform.position = new Vector3(x, 0f, 0f);
            // Passing piece = false leaves out Piece. The crafting test uses this to show that
            // such containers are skipped.
            if (piece)
            {
                go.AddComponent<Piece>();
            }

            Container chest = go.AddComponent<Container>();
            chest.GetInventory().AddItem(item, n);
            return chest;
        }

        private static Piece.Requirement[] Needs(GameObject item, int n) =>
            new[] { new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = n } };

        private static int Count(Container chest, GameObject item) =>
            chest.GetInventory().CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        private Recipe WoodRecipe(GameObject wood) => new Recipe { m_item = Item("Axe").GetComponent<ItemDrop>(), m_resources = Needs(wood, 10) };

        [Fact]
        public void CraftsFromNearbyUsableChestsOnly()
        {
            GameObject wood = Item("Wood");
            Player player = LocalPlayer();
            player.GetInventory().AddItem(wood, 6);
            // Only a (x 10, 3 wood) and b (x -45, 5 wood) are reachable. The chest at 60 is out of
            // range. The ones at 5 are excluded for being in use, private, warded, not a piece, or
            // destroyed. That gives 6 + 3 + 5 = 14 usable wood.
            Container a = Chest(10f, wood, 3);
            Container b = Chest(-45f, wood, 5);
            Chest(60f, wood, 9);
            Chest(5f, wood, 9).m_inUse = true;
            Chest(5f, wood, 9).m_privacy = Container.PrivacySetting.Private;
            Container warded = Chest(5f, wood, 9);
            warded.m_checkGuardStone = true;
            warded.gameObject.AddComponent<PrivateArea>();
            Chest(5f, wood, 9, false);
            Chest(5f, wood, 9).OnDestroyed();
            Recipe recipe = WoodRecipe(wood);

            // 14 wood covers one axe at 10 wood but not two, which would need 20.
            Assert.True(player.HaveRequirements(recipe, false, 1, 1));
            Assert.False(player.HaveRequirements(recipe, false, 1, 2));

            InventoryGui gui = new GameObject("Gui").AddComponent<InventoryGui>();
            TextMeshProUGUI element = new GameObject("Req").AddComponent<TextMeshProUGUI>();
            gui.SetupRequirement(element.transform, recipe.m_resources[0], player, true, 1, 1);
            // A white requirement line means the shortfall is met from chest stock.
            Assert.Equal(Color.white, element.color);

            gui.m_availableRecipes.Add(recipe);
            gui.SetRecipe(0, false);
            gui.OnCraftPressed();
            gui.DoCrafting(player);
            // All 6 of the player's wood are used and the other 4 come from chests. That leaves 8
            // - 4 = 4 across a and b.
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(4, Count(a, wood) + Count(b, wood));
            Assert.Equal(1, player.GetInventory().CountItems("$item_axe"));
        }

        [Theory]
        [InlineData("Enabled")]
        [InlineData("Crafting")]
        public void OnlyOwnItemsCountWhenOff(string key)
        {
            GameObject wood = Item("Wood");
            Player player = LocalPlayer();
            Chest(10f, wood, 10);
            Recipe recipe = WoodRecipe(wood);
            Assert.True(player.HaveRequirements(recipe, false, 1, 1));
            // With the second argument true, chest wood is not counted.
            Assert.False(player.HaveRequirements(recipe, true, 1, 1));

            // Turning off either the master Enabled switch or the Crafting switch alone stops
            // chests from counting.
            Setting<bool>("CraftFromContainers", key).Value = false;
            Assert.False(player.HaveRequirements(recipe, false, 1, 1));
        }

        [Fact]
        public void BuildsFromChests()
        {
            GameObject stone = Item("Stone");
            Player player = LocalPlayer();
            player.m_placementGhost = new GameObject("Ghost");
            player.GetInventory().AddItem(stone, 1);
            Container chest = Chest(10f, stone, 3);
            Piece wall = new GameObject("Wall").AddComponent<Piece>();
            wall.m_resources = Needs(stone, 4);

            // The wall needs 4 stone: 1 from the player and 3 from the chest, which leaves both
            // empty.
            Assert.True(player.TryPlacePiece(wall));
            Assert.Equal(0, Count(chest, stone));
            Assert.Equal(0, player.GetInventory().CountItems("$item_stone"));

            chest.GetInventory().AddItem(stone, 1);
            // A single stone in the chest is enough for the CanAlmostBuild check, although the
            // full cost is 4.
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanAlmostBuild));
        }

        [Fact]
        public void PlantsFromChestsUnlessPlantingOff()
        {
            GameObject seed = Item("Seed");
            Player player = LocalPlayer();
            player.m_placementGhost = new GameObject("Ghost");
            Container chest = Chest(10f, seed, 2);
            // The Plant component makes this piece a sapling, which the separate Planting switch
            // governs.
            Piece sapling = new GameObject("Sapling", typeof(Plant)).AddComponent<Piece>();
            sapling.m_resources = Needs(seed, 1);

            Assert.True(player.TryPlacePiece(sapling));
            // One of the 2 seeds is taken. With Planting off and no seeds on the player, placement
            // fails.
            Assert.Equal(1, Count(chest, seed));

            Setting<bool>("CraftFromContainers", "Planting").Value = false;
            Assert.False(player.TryPlacePiece(sapling));
        }
    }
}
