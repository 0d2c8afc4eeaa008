using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static Example.Program;

namespace LannoTor.Tests
{
    public class PlantableTests : PluginTest
    {
        private const string Marker = "_LannoTor_PlantableRemnant";

        private static List<GameObject> Table() => Prefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

        [Fact]
        public void PrefabsAvailableAddsSevenCultivatorPiecesMushroomsWithMarker()
        {
            WakeZNetScene(Prefabs);

            var expected = new[] { ("RaspberryBush", "Raspberry Bush", "Raspberry"), ("BlueberryBush", "Blueberry Bush", "Blueberries"), ("CloudberryBush", "Cloudberry Bush", "Cloudberry"), ("Mushroom", "Mushroom", "Mushroom"), ("YellowMushroom", "Yellow Mushroom", "MushroomYellow"), ("Dandelion", "Dandelion", "Dandelion"), ("Thistle", "Thistle", "Thistle") };
            Assert.Equal(expected.Select(e => "LannoTor_" + e.Item1), Table().Select(p => p.name));
            for (int i = 0; i < 7; i++)
            {
                Piece piece = Table()[i].GetComponent<Piece>();
                GameObject item = Prefab(expected[i].Item3);
                Piece.Requirement req = Assert.Single(piece.m_resources);
                Assert.Equal((expected[i].Item2, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], item, 5, false, true),
                    (piece.m_name, piece.m_icon, req.m_resItem.gameObject, req.m_amount, req.m_recover, piece.m_canBeRemoved));
                Assert.Equal(i >= 3, piece.transform.Find(Marker) != null);
                Assert.Equal(LayerMask.NameToLayer(i >= 3 ? "Default_small" : "item"), piece.transform.Find("model").gameObject.layer);
            }

            GameObject mushroom = Table()[3];
            GameObject marker = mushroom.transform.Find(Marker).gameObject;
            Assert.False(marker.activeSelf);
            Assert.Equal((new Vector3(0.1f, 0.08f, 0.1f), new Vector3(0f, 0.08f, 0f), LayerMask.NameToLayer("Default_small")), (marker.transform.localScale, marker.transform.localPosition, marker.layer));
            Assert.NotNull(marker.GetComponent<Collider>());
            Assert.Equal("LannoTor_Mushroom_RemnantMaterial", marker.GetComponent<Renderer>().sharedMaterial.name);
            Assert.Equal("Pickable_Mushroom_mat", mushroom.transform.Find("model").GetComponent<Renderer>().sharedMaterial.name);
            Assert.NotNull(marker.GetComponent<Hoverable>());
        }

        [Fact]
        public void PickedMushroomShowsMarkerUntilZdoSaysNotPicked()
        {
            WakeZNetScene(Prefabs);
            GameObject go = Object.Instantiate(PrefabManager.Instance.GetPrefab("LannoTor_Mushroom"), Vector3.zero, Quaternion.identity);
            GameObject marker = go.transform.Find(Marker).gameObject;
            Pickable pickable = go.GetComponent<Pickable>();
            Net.m_netTime = 100;
            Time.Frame(0.3f);

            Assert.True(pickable.Interact(LocalPlayer(), false, false));
            Time.Frame(0.1f);
            Assert.False(marker.activeSelf);
            Time.Frame(0.2f);
            Assert.True(marker.activeSelf);
            Assert.Contains("$item_mushroom", marker.GetComponent<Hoverable>().GetHoverText());
            Assert.Equal(pickable.GetHoverText(), marker.GetComponent<Hoverable>().GetHoverText());

            pickable.m_nview.GetZDO().Set("picked", false);
            Time.Frame(0.3f);
            Assert.False(marker.activeSelf);
        }

        [Fact]
        public void MissingSourceOrIconSkipsOnlyThatPiece()
        {
            Object.Destroy(Prefabs.transform.Find("Pickable_Thistle").gameObject);
            Prefab("Mushroom").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new Sprite[0];
            WakeZNetScene(Prefabs);

            Assert.Contains("[Error  : LannoTor] [PlantableResources] Could not clone Pickable_Thistle.", Log.ToString());
            Assert.Contains("[PlantableResources] Could not find icon for Mushroom.", Log.ToString());
            Assert.Equal(5, Table().Count);
            Assert.DoesNotContain(Table(), p => p.name == "LannoTor_Mushroom");
        }

        [Fact]
        public void DisabledAddsNothingAndLaterEventsAddNothingMore()
        {
            Setting<bool>("PlantableResources", "Enabled").Value = false;
            WakeZNetScene(Prefabs);
            Setting<bool>("PlantableResources", "Enabled").Value = true;
            WakeZNetScene(Prefabs);

            Assert.Empty(Table());
        }
    }
}
