using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LannoTor.Tests
{
    public class StartupTests : PluginTest
    {
        /// <summary>
        /// Wakes the cinematics, loads the scene with its logos and starts the menu; true when
        /// any part of the startup sequence still plays.
        /// </summary>
        private static bool StartupPlays()
        {
            GameObject go = new GameObject("Startup");
            bool intro = go.AddComponent<CinematicsManager>().m_introOnStartup;
            SceneLoader loader = go.AddComponent<SceneLoader>();
            GameObject[] logos = { new GameObject("a"), new GameObject("b"), new GameObject("c") };
            (loader.coffeeStainLogo, loader.ironGateLogo, loader.gameLogo) = (logos[0], logos[1], logos[2]);
            loader.StartLoading();
            FejdStartup startup = go.AddComponent<FejdStartup>();
            startup.m_menuAnimator = go.AddComponent<Animator>();
            Time.Frame(0.1f);
            bool[] plays = { intro, Traverse.Create(loader).Field<bool>("_showLogos").Value,
                logos[0].activeSelf, logos[1].activeSelf, logos[2].activeSelf, startup.m_menuAnimator.GetBool("FirstStartup") };
            Assert.All(plays, p => Assert.Equal(plays[0], p));
            return plays[0];
        }

        [Fact]
        public void SkipsIntroLogosAndMenuIntro() => Assert.False(StartupPlays());

        [Fact]
        public void OptionOffPlaysStartup()
        {
            Setting<bool>("Startup", "SkipStartupSequence").Value = false;
            Assert.True(StartupPlays());
        }
    }
}
