/*
 * Tests bulk harvesting, where holding Left Shift while using one bush or beehive also harvests
 * others nearby. Bush clones a named prefab from the test prefab set. Sweep lays out a row at a
 * given z, uses the first bush and reports one digit per bush. Hives does the same for beehives
 * near a ward and reports honey levels. Each call in a test uses a new z, so earlier rows sit 100
 * m away and stay out of the sweep.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LannoTor.Tests
{
    public class HarvestTests : PluginTest
    {
        /// <summary>
        /// One player collects across all calls in a test, so inventory counts accumulate.
        /// </summary>
        private readonly Player _p = LocalPlayer();

        private Pickable Bush(string name, float x, float z = 0) => Object.Instantiate(Prefabs.transform.Find(name).gameObject, new Vector3(x, 0, z), Quaternion.identity).GetComponent<Pickable>();

        /// <summary>
        /// Six raspberry bushes, one 12 m away and two blueberry bushes; uses the first. One digit a bush, 1 when picked.
        /// </summary>
        private string Sweep(float z, bool hold = false)
        {
            // Raspberries sit at x 0–5 and 12, blueberries at 6 and 7. Digit order follows this
            // array, not x order.
            Pickable[] b = new[] { 0, 1, 2, 3, 4, 5, 12, 6, 7 }.Select((x, i) => Bush(i < 7 ? "RaspberryBush" : "BlueberryBush", x, z)).ToArray();
            _p.Interact(b[0].gameObject, hold, false);
            return string.Concat(b.Select(p => p.m_picked ? 1 : 0));
        }

        private Beehive Hive(float x, float z, int honey)
        {
            GameObject go = new GameObject("Beehive");
            go.transform.position = new Vector3(x, 0, z);
            go.AddComponent<ZNetView>();
            go.AddComponent<SphereCollider>();
            Beehive hive = go.AddComponent<Beehive>();
            hive.m_honeyItem = Item("Honey").GetComponent<ItemDrop>();
            // The "level" key holds the hive's honey count.
            hive.m_nview.GetZDO().Set("level", honey);
            return hive;
        }

        private string Hives(float z)
        {
            GameObject ward = new GameObject("Ward");
            ward.transform.position = new Vector3(8, 0, z);
            // A radius of 1 at x 8 covers only the hive at 8.
            ward.AddComponent<PrivateArea>().m_radius = 1;
            Beehive[] h = new[] { 0, 2, 4, 8 }.Select(x => Hive(x, z, 3)).ToArray();
            _p.Interact(h[0].gameObject, false, false);
            return string.Concat(h.Select(x => x.GetHoneyLevel()));
        }

        [Fact]
        public void ShiftUseHarvestsSameTypeInRadiusUpToMaxTargets()
        {
            Input.keysHeld.Add(KeyCode.LeftShift);
            // "111111000" means the six raspberries within 5 m are picked. The one at 12 m and the
            // blueberries are not.
            Assert.Equal("111111000", Sweep(0));
            Assert.Equal(6, _p.GetInventory().CountItems("$item_raspberry"));

            Setting<bool>("BulkHarvest", "HarvestSameTypeOnly").Value = false;
            // Once type matching is off, the blueberries at 6 and 7 m are picked but the raspberry
            // at 12 m is not. So the reach lies between 7 and 12 m.
            Assert.Equal("111111011", Sweep(100));
            Setting<int>("BulkHarvest", "MaxTargets").Value = 3;
            // The used bush counts toward the limit, so only 3 bushes in total are picked.
            Assert.Equal(3, Sweep(200).Count(c => c == '1'));
        }

        [Fact]
        public void NoShiftHoldOrDisabledPicksOnlyUsedBush()
        {
            // Without Shift, on a hold-use, or with the feature off, only the used bush is picked.
            Assert.Equal("100000000", Sweep(0));
            Input.keysHeld.Add(KeyCode.LeftShift);
            Assert.Equal("100000000", Sweep(100, true));
            Setting<bool>("BulkHarvest", "Enabled").Value = false;
            Assert.Equal("100000000", Sweep(200));
        }

        [Fact]
        public void ShiftUseEmptiesHivesOutsideForeignWards()
        {
            Input.keysHeld.Add(KeyCode.LeftShift);
            // Hives at 0, 2 and 4 are emptied. The one inside the ward keeps its 3 honey.
            Assert.Equal("0003", Hives(0));
            Setting<bool>("BulkHarvest", "IncludeBeehives").Value = false;
            Assert.Equal("0333", Hives(100));
        }

        [Fact]
        public void HintOnRipeBushAndHiveWithHoney()
        {
            Pickable bush = Bush("RaspberryBush", 0);
            Beehive hive = Hive(0, 0, 2);
            // The hint shows only while there is something to take: a ripe bush or a hive with
            // honey.
            Assert.EndsWith("] Bulk harvest", bush.GetHoverText());
            Assert.Contains("] Bulk harvest", hive.GetHoverText());

            bush.Interact(_p, false, false);
            hive.Interact(_p, false, false);
            Assert.Equal("", bush.GetHoverText());
            Assert.DoesNotContain("Bulk", hive.GetHoverText());

            Setting<bool>("BulkHarvest", "ShowHoverHint").Value = false;
            Assert.DoesNotContain("Bulk", Bush("RaspberryBush", 0).GetHoverText() + Hive(0, 0, 2).GetHoverText());
        }
    }
}
