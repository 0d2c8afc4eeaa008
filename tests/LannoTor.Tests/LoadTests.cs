/*
 * Checks plugin start-up and teardown. It checks the load log line, the CarryWeightBase value of
 * 500, and that GetMaxCarryWeight has a Harmony patch owned by the plugin's id. After
 * UnloadPlugin, no patched method may still list that id as an owner.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace LannoTor.Tests
{
    public class LoadTests : PluginTest
    {
        private const string Id = "com.examplemodder.lannotor";

        [Fact]
        public void LoadBindsConfigAndPatchesUnloadRemovesPatches()
        {
            Assert.Contains("[Info   : LannoTor] LannoTor 0.4.12 loaded.", Log.ToString());
            // Bind returns the entry the plugin already bound, so the 0 default given here is not
            // used.
            Assert.Equal(500f, Config.Bind("CarryWeight", "CarryWeightBase", 0f, "").Value);
            Assert.Contains(Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "GetMaxCarryWeight")).Owners);

            Example.Program.UnloadPlugin(PluginObject);

            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Id));
        }
    }
}
