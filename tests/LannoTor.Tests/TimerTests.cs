using UnityEngine;
using Xunit;

namespace LannoTor.Tests
{
    public class TimerTests : PluginTest
    {
        private static T Make<T>() where T : Component
        {
            GameObject go = new GameObject(typeof(T).Name);
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private void Off(string key) => Setting<bool>("HoverTimers", key).Value = false;

        private static string Line(string text) => "\n<color=yellow>" + text + "</color>";

        [Fact]
        public void HealthyGrowingPlantShowsReadyIn()
        {
            Net.m_netTime = 1000;
            Plant p = Make<Plant>();
            Net.m_netTime = 1600;
            Assert.EndsWith(Line("Ready in: 40m 00s"), p.GetHoverText());

            p.m_status = Plant.Status.NoSun;
            Assert.DoesNotContain("Ready", p.GetHoverText());
            p.m_status = Plant.Status.Healthy;
            Net.m_netTime = 4000;
            Assert.DoesNotContain("Ready", p.GetHoverText());
            Net.m_netTime = 1600;
            Off("PlantGrowth");
            Assert.DoesNotContain("Ready", p.GetHoverText());
        }

        [Fact]
        public void FermentingFermenterShowsReadyIn()
        {
            Fermenter f = Make<Fermenter>();
            Net.m_netTime = 600;
            Assert.DoesNotContain("Ready in", f.GetHoverText());
            Zdo(f).Set("Content", "Mead");
            Assert.EndsWith(Line("Ready in: 30m 00s"), f.GetHoverText());

            Net.m_netTime = 2400;
            Assert.DoesNotContain("Ready in", f.GetHoverText());
            Net.m_netTime = 600;
            Off("Fermenter");
            Assert.DoesNotContain("Ready in", f.GetHoverText());
        }

        [Fact]
        public void CookingStationShowsRawItemsTimeLeft()
        {
            CookingStation s = Make<CookingStation>();
            s.m_slots = new Transform[3];
            s.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat").GetComponent<ItemDrop>(), m_to = Item("CookedMeat").GetComponent<ItemDrop>(), m_cookTime = 25 });
            ZDO zdo = Zdo(s);
            zdo.Set("slot0", "RawMeat");
            zdo.Set("slot0", 10f);
            zdo.Set("slot1", "CookedMeat");
            zdo.Set("slot1", 5f);
            Localization.instance.m_words["item_rawmeat"] = "Raw meat";
            string text = s.GetHoverText();
            Localization.instance.m_words.Remove("item_rawmeat");
            Assert.Equal("$piece_cookingstation" + Line("Raw meat — 15s"), text);

            Off("Cooking");
            Assert.Equal("$piece_cookingstation", s.GetHoverText());
        }

        [Fact]
        public void BeehiveShowsNextHoney()
        {
            Beehive h = Make<Beehive>();
            Zdo(h).Set("product", 300f);
            Assert.EndsWith(Line("Next honey: 15m 00s"), h.GetHoverText());

            Zdo(h).Set("level", 4);
            Assert.DoesNotContain("Next", h.GetHoverText());
            Zdo(h).Set("level", 0);
            Off("Beehive");
            Assert.DoesNotContain("Next", h.GetHoverText());
        }

        [Fact]
        public void PickedPickableShowsRespawnUnderItemName()
        {
            GameObject prefab = Prefabs.transform.Find("RaspberryBush").gameObject;
            Pickable bush = Object.Instantiate(prefab).GetComponent<Pickable>();
            Assert.DoesNotContain("Respawns", bush.GetHoverText());
            Net.m_netTime = 1000;
            bush.Interact(LocalPlayer(), false, false);
            Net.m_netTime = 4600;
            Assert.StartsWith("$item_raspberry" + Line("Respawns in: 4h 00m 00s"), bush.GetHoverText());

            Pickable unknown = Object.Instantiate(prefab).GetComponent<Pickable>();
            Zdo(unknown).Set("picked", true);
            Assert.Equal("", unknown.GetHoverText());
            Off("PickableRespawn");
            Assert.Equal("", bush.GetHoverText());
        }

        [Fact]
        public void CreatureBeingTamedShowsTamedInRoundedUp()
        {
            Tameable t = Make<Tameable>();
            Assert.DoesNotContain("Tamed", t.GetHoverText());
            Zdo(t).Set(ZDOVars.s_tameTimeLeft, 600f);
            Assert.EndsWith(Line("Tamed in: 10m 00s"), t.GetHoverText());

            t.m_tamingTime = 5000;
            foreach ((float left, string shown) in new[] { (3725.2f, "1h 02m 06s"), (59.1f, "1m 00s"), (0.2f, "1s") })
            {
                Zdo(t).Set(ZDOVars.s_tameTimeLeft, left);
                Assert.EndsWith(Line("Tamed in: " + shown), t.GetHoverText());
            }

            Zdo(t).Set("tamed", true);
            Assert.DoesNotContain("Tamed", t.GetHoverText());
            Zdo(t).Set("tamed", false);
            Off("Taming");
            Assert.DoesNotContain("Tamed", t.GetHoverText());
        }
    }
}
