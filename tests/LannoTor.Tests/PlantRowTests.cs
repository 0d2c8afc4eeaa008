using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LannoTor.Tests
{
    public class PlantRowTests : PluginTest
    {
        private readonly GameObject _seed;
        private readonly GameObject _carrot = new GameObject("sapling_carrot");
        private readonly Heightmap _ground;
        private readonly Player _player;

        /// <summary>
        /// Flat cultivated soil, a carrot seed piece (grow radius 0.5, costing one seed) selected
        /// and 10 seeds.
        /// </summary>
        public PlantRowTests()
        {
            _seed = Item("CarrotSeeds");
            _carrot.transform.SetParent(Prefabs.transform, false);
            _carrot.AddComponent<ZNetView>();
            _carrot.AddComponent<Plant>().m_growRadius = 0.5f;
            Piece piece = _carrot.AddComponent<Piece>();
            piece.m_cultivatedGroundOnly = true;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = _seed.GetComponent<ItemDrop>() } };
            new GameObject("model", typeof(SphereCollider)).transform.SetParent(_carrot.transform, false);
            _ground = new GameObject("Ground").AddComponent<Heightmap>();
            for (int x = -4; x <= 4; x++)
            {
                for (int z = -4; z <= 4; z++)
                {
                    _ground.m_paint[(x, z)] = new Color(0f, 1f, 0f);
                }
            }

            _player = LocalPlayer();
            _player.m_buildPieces = new GameObject("Table").AddComponent<PieceTable>();
            _player.m_buildPieces.m_pieces.Add(_carrot);
            Seeds(10);
        }

        private int SeedCount(Inventory inventory) => inventory.CountItems("$item_carrotseeds");

        private void Seeds(int amount)
        {
            _player.GetInventory().m_inventory.Clear();
            _player.GetInventory().AddItem(_seed, amount);
        }

        private static double R(float value) => Math.Round(value, 1) + 0.0;

        /// <summary>
        /// Presses the place button for one placement and returns where carrots were planted, as
        /// "x,z" along the row; the carrots are then removed.
        /// </summary>
        private string Place()
        {
            ZInput.buttonsDown.Add("Attack");
            _player.UpdatePlacement(true, 0.1f);
            Plant[] placed = Object.FindObjectsOfType<Plant>().Where(p => p.name == "sapling_carrot(Clone)").ToArray();
            string row = string.Join(" ", placed.Select(p => p.transform.position).OrderBy(p => p.x + p.z).Select(p => $"{R(p.x)},{R(p.z)}"));
            Array.ForEach(placed, p => Object.Destroy(p.gameObject));
            return row;
        }

        [Fact]
        public void PlacingOnePlantsFiveAcrossTheFacing()
        {
            _player.m_placeRotation = 4;
            _player.m_scrollCurrAmount = 0.5f;

            Assert.Equal("0,-2 0,-1 0,0 0,1 0,2", Place());
            Assert.Equal((5, 92f, 4, 0.5f), (SeedCount(_player.GetInventory()), _player.m_stamina, _player.m_placeRotation, _player.m_scrollCurrAmount));
        }

        [Fact]
        public void SpacingFollowsGrowRadiusAndBadSpotsAreSkipped()
        {
            _carrot.GetComponent<Plant>().m_growRadius = 0.8f;
            Assert.Equal("-3.2,0 -1.6,0 0,0 1.6,0 3.2,0", Place());

            _carrot.GetComponent<Plant>().m_growRadius = 0.5f;
            _ground.m_paint.Remove((-1, 0));
            new GameObject("Rock", typeof(SphereCollider)).transform.position = new Vector3(1.4f, 0f, 0f);
            Assert.Equal("-2,0 0,0 2,0", Place());
        }

        [Fact]
        public void RowStopsWhenSeedsOrStaminaRunOut()
        {
            Seeds(3);
            Assert.Equal("-1,0 0,0 1,0", Place());

            Seeds(10);
            _player.m_stamina = 5f;
            Assert.Equal("-1,0 0,0 1,0", Place());
            Assert.Equal(1f, _player.m_stamina);
        }

        [Fact]
        public void SeedsComeFromNearbyChestOrWithNoCostNotAtAll()
        {
            Seeds(0);
            Inventory chest = new GameObject("Chest", typeof(ZNetView), typeof(Piece), typeof(Container)).GetComponent<Container>().GetInventory();
            chest.AddItem(_seed, 10);
            Assert.Equal(5, Place().Split(' ').Length);
            Assert.Equal(5, SeedCount(chest));

            Seeds(10);
            _player.m_noPlacementCost = true;
            Assert.Equal(5, Place().Split(' ').Length);
            Assert.Equal((10, 5), (SeedCount(_player.GetInventory()), SeedCount(chest)));
        }

        [Fact]
        public void DisabledPlantsOne()
        {
            Setting<bool>("PlantRow", "Enabled").Value = false;

            Assert.Equal("0,0", Place());
        }

        [Fact]
        public void PreviewShowsTheAffordableRowAndMarksBadSpots()
        {
            _ground.m_paint.Remove((-1, 0));
            Piece[] Ghosts()
            {
                _player.UpdatePlacementGhost(false);
                return Object.FindObjectsOfType<Piece>(true).Where(p => p.name.EndsWith("_LannoTor_PlantRowPreview")).OrderBy(p => p.transform.position.x).ToArray();
            }

            string Active() => string.Join(" ", Ghosts().Where(g => g.gameObject.activeSelf).Select(g => R(g.transform.position.x)));

            Piece[] ghosts = Ghosts();
            Assert.Equal("-2 -1 1 2", Active());
            Assert.Equal(new[] { false, true, false, false }, ghosts.Select(g => g.m_invalidPlacementHeightlight));
            Assert.All(ghosts.SelectMany(g => g.GetComponentsInChildren<Transform>(true)), t => Assert.Equal(LayerMask.NameToLayer("ghost"), t.gameObject.layer));

            Seeds(3);
            Assert.Equal("-2 -1 1", Active());
            Assert.Equal("-2,0 0,0 1,0", Place());

            Setting<bool>("PlantRow", "ShowPreview").Value = false;
            Assert.Equal("", Active());

            Setting<bool>("PlantRow", "ShowPreview").Value = true;
            GameObject stake = new GameObject("Stake", typeof(Piece));
            stake.transform.SetParent(Prefabs.transform, false);
            _player.m_buildPieces.m_pieces.Insert(0, stake);
            Assert.Equal("", Active());

            Example.Program.UnloadPlugin(PluginObject);
            Assert.All(ghosts, g => Assert.True(g == null));
        }
    }
}
