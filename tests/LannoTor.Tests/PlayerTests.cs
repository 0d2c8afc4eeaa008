using UnityEngine;
using Xunit;
using Mat = WearNTear.MaterialType;

namespace LannoTor.Tests
{
    public class PlayerTests : PluginTest
    {
        [Fact]
        public void CarryWeightIsBaseOrBasePlusBeltBonus()
        {
            Player walker = LocalPlayer();
            Player belted = LocalPlayer();
            belted.m_seman.AddStatusEffect("BeltStrength".GetStableHashCode());
            Assert.Equal((500f, 1000f), (walker.GetMaxCarryWeight(), belted.GetMaxCarryWeight()));

            Setting<float>("CarryWeight", "CarryWeightBase").Value = 600f;
            Setting<float>("CarryWeight", "MegingjordBonus").Value = 200f;
            Assert.Equal((600f, 800f), (walker.GetMaxCarryWeight(), belted.GetMaxCarryWeight()));
        }

        [Fact]
        public void NewPlayerGetsPickupRange() => Assert.Equal(5f, LocalPlayer().m_autoPickupRange);

        [Fact]
        public void SwimmingPlayerKeepsAxeInHandOnlyOffGround()
        {
            GameObject axe = Item("AxeBronze");
            bool KeepsAxe(Humanoid humanoid, bool onGround)
            {
                humanoid.m_swimming = true;
                humanoid.m_onGround = onGround;
                humanoid.EquipItem(humanoid.GetInventory().AddItem(axe, 1));
                humanoid.HideHandItems();
                Assert.Single(humanoid.GetInventory().GetAllItems());
                return humanoid.m_rightItem != null;
            }

            Assert.True(KeepsAxe(LocalPlayer(), false));
            Assert.False(KeepsAxe(LocalPlayer(), true));
            Assert.False(KeepsAxe(new GameObject("Greyling").AddComponent<Humanoid>(), false));

            Setting<bool>("Player", "KeepEquipmentWhileSwimming").Value = false;
            Assert.False(KeepsAxe(LocalPlayer(), false));
        }

        [Fact]
        public void FoodTotalsAtFullStrength()
        {
            Player player = LocalPlayer();
            foreach ((float hp, float stamina, float eitr) in new[] { (20f, 10f, 0f), (30f, 5f, 15f) })
            {
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                (item.m_shared.m_food, item.m_shared.m_foodStamina, item.m_shared.m_foodEitr) = (hp, stamina, eitr);
                player.m_foods.Add(new Player.Food { m_item = item });
            }

            (float, float, float) WornTotal()
            {
                foreach (Player.Food food in player.m_foods)
                {
                    ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
                    (food.m_health, food.m_stamina, food.m_eitr) = (shared.m_food / 2, shared.m_foodStamina / 2, shared.m_foodEitr / 2);
                }

                player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
                return (hp, stamina, eitr);
            }

            Assert.Equal((50f, 15f, 15f), WornTotal());
            Player.Food second = player.m_foods[1];
            Assert.Equal((30f, 5f, 15f), (second.m_health, second.m_stamina, second.m_eitr));

            Setting<bool>("Food", "DisableFoodDegradation").Value = false;
            Assert.Equal((25f, 7.5f, 7.5f), WornTotal());
        }

        [Fact]
        public void SurfaceSetsRunJogAndWalkSpeed()
        {
            Player player = LocalPlayer();
            GameObject floor = new GameObject("Floor");
            WearNTear piece = floor.AddComponent<WearNTear>();
            player.m_lastGroundCollider = floor.AddComponent<SphereCollider>();
            foreach ((Mat material, float factor) in new[] { (Mat.Wood, 1.2f), (Mat.HardWood, 1.2f), (Mat.Stone, 1.3f),
                (Mat.Marble, 1.3f), (Mat.Ashstone, 1.3f), (Mat.Ancient, 1.3f), (Mat.Iron, 1f) })
            {
                piece.m_materialType = material;
                Assert.Equal((factor, factor), (player.GetRunSpeedFactor(), player.GetJogSpeedFactor()));
            }

            piece.m_materialType = Mat.Wood;
            player.UpdateWalking(1f);
            Assert.Equal(1.6f * 1.2f, player.transform.position.z, 4);
            Assert.Equal(1.6f, player.m_walkSpeed);

            GameObject terrain = new GameObject("Terrain");
            Heightmap heightmap = terrain.AddComponent<Heightmap>();
            player.m_lastGroundCollider = terrain.AddComponent<SphereCollider>();
            foreach ((Color paint, float factor) in new[] { (new Color(0.6f, 0f, 0f, 1f), 1.1f),
                (new Color(0f, 0f, 0.6f, 1f), 1.1f), (new Color(0.5f, 1f, 0.5f, 1f), 1f) })
            {
                heightmap.m_paint[(0, 2)] = paint;
                Assert.Equal(factor, player.GetRunSpeedFactor());
            }

            heightmap.m_paint.Clear();
            Assert.Equal(1f, player.GetRunSpeedFactor());
        }

        [Fact]
        public void SurfaceSpeedOnlyForLocalDryPlayerWithOptionOn()
        {
            Player other = LocalPlayer();
            Player player = LocalPlayer();
            GameObject floor = new GameObject("Floor");
            floor.AddComponent<WearNTear>().m_materialType = Mat.Stone;
            player.m_lastGroundCollider = other.m_lastGroundCollider = floor.AddComponent<SphereCollider>();
            Assert.Equal(1f, other.GetRunSpeedFactor());

            player.m_swimming = true;
            Assert.Equal(1f, player.GetJogSpeedFactor());

            player.m_swimming = false;
            Setting<bool>("MovementSpeed", "Enabled").Value = false;
            Assert.Equal(1f, player.GetRunSpeedFactor());
        }
    }
}
