using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

namespace TrainingDummy.Tests
{
    public class SessionTests
    {
        private static float Stored(Host host) { return host.Dummy.GetComponent<ZNetView>().GetZDO().GetFloat("td_min", 0f); }
        private static Character DummyCharacter(Host host) { return host.Dummy.GetComponent<Character>(); }
        private static void Hit(Host host, HitData hit) { host.Player.RPC_Damage(0L, hit); }

        [Fact]
        public void StartIsRefusedUntilEverythingIsThere()
        {
            using (Host host = WorldTests.WithDummy())
            {
                host.Do("use");
                Assert.Equal("centre: Put materials into the dummy first.", host.Do("click start"));
                host.Do("give Ruby 1");
                host.Do("shift Ruby");
                host.Do("click add");
                Assert.Equal("centre: " + Training.NothingToTrain, host.Do("click start"));
                host.Do("click mode");
                Assert.Equal("centre: " + Training.NeedShield, host.Do("click start"));
                host.Do("click mode");
                host.Do("give Bow");
                host.Do("equip Bow");
                Assert.Equal("centre: Put some ammunition in your inventory first (it is not used up).", host.Do("click start"));
                host.Do("give ArrowWood 5");
                host.Do("give SurtlingCore");
                host.Do("shift SurtlingCore");
                host.Do("other");
                Assert.Equal("centre: Somebody else is training on this dummy.", host.Do("click start"));
                Assert.Equal("centre: Somebody else is training on this dummy.", host.Do("click add"));
                host.Do("wait 8");
                Assert.StartsWith("top-left: Training: Bow.", host.Do("click start"));
                Assert.True(Training.Active);
                Assert.False(TrainingWindow.IsOpen);
                Assert.False(InventoryGui.IsVisible());
            }
        }

        [Fact]
        public void FromAfarThePlayerWalksUpOrGivesUpAfterEightSeconds()
        {
            using (Host host = WorldTests.Ready(1, "SwordIron"))
            {
                host.Player.transform.position = new Vector3(0f, 0f, -1.3f);
                host.Do("click start");
                Assert.True(Training.Approaching);
                host.Do("wait 2");
                Assert.False(Training.Approaching);
                Assert.True(Training.Swings > 0);

                host.Do("use");
                host.Do("click stop");
                host.Dummy.transform.position = new Vector3(0f, 0f, 30f);
                host.Do("use");
                host.Do("click start");
                host.Do("wait 7.5");
                Assert.True(Training.Approaching);
                Assert.Equal("top-left: You cannot reach the dummy.", host.Do("wait 0.6"));
                Assert.False(Training.Active);
            }
        }

        [Fact]
        public void SwingsGainTheBonusCostNoDurabilityAndSpendStoredTime()
        {
            using (Host host = WorldTests.Ready(1, "SwordIron"))
            {
                host.Player.transform.position = new Vector3(0f, 0f, 0.6f);
                Skills skills = host.Player.GetSkills();
                skills.RaiseSkill(Skills.SkillType.Swords);
                float plain = skills.GetSkillLevel(Skills.SkillType.Swords);
                host.Do("click start");
                host.Do("wait 30");
                Assert.True(Training.Gains > 10);
                Assert.Equal(plain + Training.Gains * plain * 1.5f, skills.GetSkillLevel(Skills.SkillType.Swords), 0.0001f);
                string status = host.Do("status");
                Assert.Contains("SwordIron x1 (100) equipped", status);
                Assert.Contains("health 100,", status);
                Assert.Equal(3.5f, Stored(host), 0.02f);
            }
        }

        [Fact]
        public void BelowLowStaminaThePlayerRestsUntilResumeStamina()
        {
            using (Host host = WorldTests.Ready(5, "SwordIron"))
            {
                host.Do("click start");
                int swings = -1;
                float lowest = 1f, rested = 0f;
                for (int i = 0; i < 1000 && !(swings >= 0 && !Training.Resting); i++)
                {
                    host.Do("wait 0");
                    lowest = Mathf.Min(lowest, host.Player.GetStaminaPercentage());
                    if (Training.Resting && swings < 0) swings = Training.Swings;
                    if (Training.Resting) { Assert.Equal(swings, Training.Swings); rested = host.Player.GetStaminaPercentage(); }
                }
                Assert.True(lowest < 0.1f);
                Assert.False(Training.Resting);
                Assert.InRange(rested, 0.69f, 0.71f);
            }
        }

        [Fact]
        public void BlockModeBlocksTheDummysHarmlessHits()
        {
            using (Host host = WorldTests.Ready(5, "ShieldWood"))
            {
                Assert.False(BaseAI.IsEnemy(DummyCharacter(host), host.Player));
                host.Do("click start");
                host.Do("wait 9");
                Assert.True(BaseAI.IsEnemy(DummyCharacter(host), host.Player));
                Assert.True(host.Player.GetSkillLevel(Skills.SkillType.Blocking) > 0f);
                Assert.Equal(100f, host.Player.m_health);

                DummyCharacter(host).Stagger(Vector3.forward);
                Assert.False(DummyCharacter(host).IsStaggering());
                host.Do("walk 1");
                Assert.False(BaseAI.IsEnemy(DummyCharacter(host), host.Player));
            }
        }

        [Fact]
        public void BowsAndCrossbowsShootWithoutUsingUpAmmunition()
        {
            using (Host host = WorldTests.Ready(5, "Bow"))
            {
                host.Do("give ArrowWood 10");
                host.Do("click start");
                host.Do("wait 10");
                Assert.True(host.Player.GetSkillLevel(Skills.SkillType.Bows) > 0f);
                Assert.Contains("ArrowWood x10", host.Do("status"));

                host.Do("use");
                host.Do("click stop");
                host.Do("give Crossbow");
                host.Do("equip Crossbow");
                host.Do("give BoltBone 4");
                host.Do("wait 0.3");
                host.Do("click start");
                host.Do("wait 10");
                Assert.True(host.Player.GetSkillLevel(Skills.SkillType.Crossbows) > 0f);
                Assert.Contains("BoltBone x4", host.Do("status"));
            }
        }

        [Fact]
        public void WalkingOrStrayingPausesUntilEAndDyingEndsTheSession()
        {
            using (Host host = WorldTests.Ready(5, "SwordIron"))
            {
                host.Do("click start");
                host.Do("wait 1");
                Rigidbody body = host.Player.GetComponent<Rigidbody>();
                Assert.NotEqual(RigidbodyConstraints.None, body.constraints);
                string walked = host.Do("walk 1");
                Assert.True(Training.Active && Training.Paused);
                Assert.Equal(RigidbodyConstraints.None, body.constraints);
                Assert.Matches("chat TD_DummySeals: [A-Z ,!?'-]+$", walked);
                Assert.StartsWith("DummySeals (paused)", host.Do("hover").Split('\n')[1]);
                float stored = Stored(host);
                host.Do("wait 3");
                Assert.Equal(stored, Stored(host));

                host.Player.transform.position = new Vector3(0f, 0f, 0.5f);
                Assert.Equal("top-left: Training continues.", host.Do("use"));
                Assert.False(Training.Paused);
                Assert.False(TrainingWindow.IsOpen);
                Assert.NotEqual(RigidbodyConstraints.None, body.constraints);
                host.Do("wait 1");
                Vector3 anchor = host.Player.transform.position;
                host.Player.transform.position = anchor + new Vector3(0.1f, 0f, 0f);
                host.Do("wait 0.1");
                Assert.Equal(anchor.ToString(), host.Player.transform.position.ToString());
                // within MaxDistance (3.2 m) the session goes on; beyond it, it pauses, and E
                // from there does not resume it
                host.Player.transform.position = new Vector3(0f, 0f, 2f - 0.3f - 2.9f);
                host.Do("wait 0.1");
                Assert.False(Training.Paused);
                host.Player.transform.position = new Vector3(0f, 0f, 2f - 0.3f - 3.5f);
                host.Do("wait 0.1");
                Assert.True(Training.Active && Training.Paused);
                Assert.Equal("centre: Step up to the dummy to continue.", host.Do("use"));
                Assert.True(Training.Paused);

                var killing = new HitData();
                killing.m_damage.m_blunt = 1000f;
                Hit(host, killing);
                host.Do("wait 0.1");
                Assert.False(Training.Active);
            }
        }

        [Fact]
        public void TheSessionEndsWhenTheTimeRunsOutOrStopIsClicked()
        {
            using (Host host = WorldTests.Ready(1, "SwordIron"))
            {
                host.Do("click start");
                host.Do("wait 10");
                host.Do("use");
                string stopped = host.Do("click stop");
                Assert.StartsWith("top-left: Training stopped. The minutes that are left stay in the dummy.\nchat TD_DummySeals: ", stopped);
                Assert.Equal(4f - 10f / 60f, Stored(host), 0.02f);
                Assert.False(Training.Active);

                TrainingDummyPlugin.ItemMinutes.Value = "Ruby=0.1";
                try
                {
                    host.Do("give Ruby 1");
                    host.Dummy.GetComponent<TrainingDummyUse>().SetStored(0f);
                    host.Do("use");
                    host.Do("shift Ruby");
                    host.Do("click add");
                    host.Do("click start");
                    Assert.Contains("top-left: The training is over.", host.Do("wait 8"));
                    Assert.Equal(0f, Stored(host));
                }
                finally { TrainingDummyPlugin.ItemMinutes.Value = (string)TrainingDummyPlugin.ItemMinutes.DefaultValue; }
            }
        }

        [Fact]
        public void TheDummyBantersNearbySparksWhenLowAndCreaksWhenTrained()
        {
            ((HashSet<string>)typeof(TrainingDummyUse).GetField("described", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            using (Host host = WorldTests.Ready(0, "Bow"))
            {
                host.Do("give ArrowWood 5");
                host.Do("give SurtlingCore");
                host.Do("shift SurtlingCore");
                host.Do("click add");
                host.Player.transform.position = new Vector3(0f, 0f, -18f);
                host.Do("click start");
                Assert.DoesNotContain("chat", host.Do("wait 20"));
                Assert.True(Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "vfx_HitSparks" && g.activeInHierarchy) > 1);
                Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "sfx_trainingdummy_idle" && g.activeInHierarchy);
                Assert.Single(host.Log, l => l.Contains("the parts of vfx_HitSparks"));
                Assert.Contains("[Info:Training Dummy] Training Dummy: the parts of vfx_HitSparks: sparks [spark /  / size 0.1 / life 0.4 / kept]  smoke [smoke_soft /  / size 1.5 / life 4 / OUT]", host.Log);
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "smoke" && g.activeInHierarchy);

                host.Do("use");
                host.Do("click stop");
                host.Player.transform.position = new Vector3(0f, 0f, -10f);
                host.Do("wait 0.3");
                host.Do("click start");
                Assert.Contains("chat TD_DummySeals: ", host.Do("wait 15"));
            }
        }
    }
}
