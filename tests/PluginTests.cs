using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TrainingDummy.Tests
{
    public class PluginTests
    {
        private static string Config(string root) { return Path.Combine(root, "config", TrainingDummyPlugin.Id + ".cfg"); }

        // The loader's way: the plug-in is a component of its manager object.
        private static GameObject Load(string root)
        {
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = null;
            var go = new GameObject("BepInEx_Manager");
            go.AddComponent<TrainingDummyPlugin>();
            return go;
        }

        private static int Owned(string id) { return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(id)); }

        [Fact]
        public void LoadingAppliesEveryPatchAndUnloadingRemovesOnlyItsOwn()
        {
            var other = new Harmony("another.mod");
            other.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(typeof(PluginTests), nameof(Nothing)));
            var log = new System.Collections.Generic.List<string>();
            ManualLogSource.Listeners += log.Add;
            try
            {
                GameObject go = Load(Folders.Fresh());
                Assert.Equal(18, Owned(TrainingDummyPlugin.Id));
                Assert.Contains("[Info:Training Dummy] Training Dummy 1.0.0 loaded.", log);
                Assert.DoesNotContain(log, l => l.Contains("failed"));
                Object.Destroy(go);
                Assert.Equal(0, Owned(TrainingDummyPlugin.Id));
                Assert.Equal(1, Owned("another.mod"));
            }
            finally
            {
                ManualLogSource.Listeners -= log.Add;
                other.UnpatchAll("another.mod");
            }
        }

        private static void Nothing() { }

        [Fact]
        public void TheMaterialsListDropsBadEntriesAndSortsByMinutes()
        {
            GameObject go = Load(Folders.Fresh());
            try
            {
                TrainingDummyPlugin.ItemMinutes.Value = "Ruby=4, Bad,Eitr=x,Guck=0,Flint=1=2, Wood = 2.5";
                Assert.Equal(new[] { "Wood", "Ruby" }, TrainingItems.All.Select(p => p.Key));
                Assert.Equal(2.5f, TrainingItems.All[0].Value);
            }
            finally { Object.Destroy(go); }
        }

        [Fact]
        public void AFreshConfigGetsTheEightEntriesWithTheirDefaults()
        {
            string root = Folders.Fresh();
            Object.Destroy(Load(root));
            string[] entries = File.ReadAllLines(Config(root)).Where(l => l.Contains(" = ") && !l.StartsWith("#")).ToArray();
            Assert.Equal(new[]
            {
                "Materials = " + TrainingDummyPlugin.ItemMinutes.DefaultValue, "ListVersion = 3", "SegmentMinutes = 10",
                "SkillGainMultiplier = 1.5", "LowStamina = 0.1", "ResumeStamina = 0.7", "MaxDistance = 3.2", "PauseWhenYouMove = True"
            }, entries);
        }

        [Fact]
        public void AnOlderListIsReplacedOnceAndALaterEditIsKept()
        {
            string root = Folders.Fresh();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllLines(Config(root), new[] { "[Items]", "Materials = Ruby=1", "ListVersion = 0", "SegmentMinutes = 500" });
            Object.Destroy(Load(root));
            Assert.Equal((string)TrainingDummyPlugin.ItemMinutes.DefaultValue, TrainingDummyPlugin.ItemMinutes.Value);
            Assert.Contains("ListVersion = 3", File.ReadAllLines(Config(root)));
            Assert.Equal(60f, TrainingDummyPlugin.SegmentMinutes.Value);

            File.WriteAllText(Config(root), File.ReadAllText(Config(root)).Replace("Materials = " + TrainingDummyPlugin.ItemMinutes.DefaultValue, "Materials = Ruby=1"));
            Object.Destroy(Load(root));
            Assert.Equal("Ruby=1", TrainingDummyPlugin.ItemMinutes.Value);
        }
    }
}
