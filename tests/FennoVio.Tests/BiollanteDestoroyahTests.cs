using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FennoVio.Tests
{
    // Biollante, Destoroyah, Micro-Oxygen and the hive, through the host session.
    [Collection("game")]
    public class BiollanteDestoroyahTests
    {
        readonly GameFixture game;
        public BiollanteDestoroyahTests(GameFixture game) { this.game = game; }

        static List<Destoroyah> Organisms() =>
            Object.FindObjectsOfType<Destoroyah>().Where(d => d.Living).ToList();

        // A kaiju fight run until ultimates open (13 s of battle), without the opening showdown's slow motion.
        List<Unit> FightUntilUltimatesOpen(string red, string blue)
        {
            bool showdowns = Plugin.Showdowns.Value;
            Plugin.Showdowns.Value = false;
            try
            {
                var units = game.Fight(red, blue, 1f);
                Assert.True(game.RunUntil(15f, () => Ultimate.On));
                return units;
            }
            finally { Plugin.Showdowns.Value = showdowns; }
        }

        [Fact]
        public void BiollanteStandsOnTheFieldFightsSoldiersTakesTheirBlowsAndCannotBeThrown()
        {
            var units = game.Fight("TAE_Biollante", "Squire*4", 0.5f);
            var giant = units[0];
            var bio = giant.GetComponent<Biollante>();
            Assert.NotNull(bio);
            Assert.NotNull(bio.VisualRoot);
            Assert.Equal(11, giant.GetComponentsInChildren<HyBox>().Length);
            // She stands on the field, her body above it.
            Assert.InRange(bio.GroundPos.y, -0.5f, 0.5f);
            Assert.InRange(bio.BodyCenter.y, 1f, 30f);
            // A soldier's blow lands on one of her parts and on her body, in her own health.
            float before = bio.Hp, host = giant.data.health;
            giant.data.healthHandler.TakeDamage(300f, Vector3.forward, units[1]);
            Assert.InRange(bio.Hp, before - 300f, before - 90f);
            Assert.Equal(host, giant.data.health);
            game.Session.Run(9f);
            Assert.Contains(units.Skip(1), u => u.data.health < u.data.maxHealth);
            var me = Game.Lookup(giant);
            Flung.Send(me, Vector3.forward, 40f, 10f, 1.2f);
            Assert.False(Flung.Flying(me));
            Assert.True(bio.Fighting);
        }

        [Fact]
        public void OnHerLastLegsBlowsTakeBiollantesCoreAndThenHerWithHerHost()
        {
            var units = game.Fight("TAE_Biollante", "Squire", 0.5f);
            var bio = units[0].GetComponent<Biollante>();
            var me = Game.Lookup(units[0]);
            for (int i = 0; i < 3 && bio.CoreIntact; i++) KaijuOps.Share(null, me, 1f);
            Assert.False(bio.CoreIntact);
            Assert.True(bio.Fighting);
            KaijuOps.Share(null, me, 1f);
            Assert.False(bio.Fighting);
            Assert.True(game.RunUntil(15f, () => units[0].data.Dead));
        }

        [Fact]
        public void BiollanteBelowHalfHealthRaisesHerBastionAgainstAKaiju()
        {
            // Not regrowing back over half while she waits for her moment.
            float regen = Plugin.BiRegen.Value;
            Plugin.BiRegen.Value = 0f;
            try
            {
                var units = FightUntilUltimatesOpen("TAE_Biollante", "TAE_Behemoth");
                var bio = units[0].GetComponent<Biollante>();
                // Deep under ground she takes nothing.
                Assert.True(game.RunUntil(10f, () => !bio.Buried));
                KaijuOps.Share(null, Game.Lookup(units[0]), 0.8f);
                Assert.True(bio.Hp < 0.5f * bio.MusicMaximum);
                Assert.True(game.RunUntil(15f, () => Bastion.Up));
            }
            finally { Plugin.BiRegen.Value = regen; }
        }

        [Fact]
        public void DestoroyahFightsSoldiersAndTakesHisShareOfEachHitMoreWhenCold()
        {
            var units = game.Fight("TAE_Destoroyah", "Squire*4", 0.5f);
            var giant = units[0];
            var de = giant.GetComponent<Destoroyah>();
            Assert.NotNull(de);
            Assert.Equal(DeForm.Perfect, de.Form);
            Assert.Contains(de, de.HiveOf.members);
            Assert.True(giant.GetComponentsInChildren<HyBox>().Length >= 9);
            // Hits small enough not to raise his palm: DamageTakenMultiplier of each, and ColdDamageMultiplier more frozen.
            float taken = Plugin.DeDamageTaken.Value, before = de.Hp;
            giant.data.healthHandler.TakeDamage(30f, Vector3.forward, units[1]);
            Assert.Equal(before - 30f * taken, de.Hp, 2);
            game.Session.Run(2f);
            ((IGiant)de).Encased(3f);
            before = de.Hp;
            giant.data.healthHandler.TakeDamage(30f, Vector3.forward, units[1]);
            Assert.Equal(before - 30f * taken * Plugin.DeColdDamage.Value, de.Hp, 2);
            game.Session.Run(8f);
            Assert.Contains(units.Skip(1), u => u.data.health < u.data.maxHealth);
        }

        [Fact]
        public void DestoroyahBelowHalfHealthStrikesWithHisUltimate()
        {
            // Undivided, so that the Perfect Form is the one to strike, and not healing back over half.
            bool divide = Plugin.DeDivide.Value;
            float regen = Plugin.DeRegen.Value;
            Plugin.DeDivide.Value = false;
            Plugin.DeRegen.Value = 0f;
            try
            {
                var units = FightUntilUltimatesOpen("TAE_Destoroyah", "TAE_Behemoth");
                var de = units[0].GetComponent<Destoroyah>();
                var me = Game.Lookup(units[0]);
                // Just under half: each share is a part of his current health.
                KaijuOps.Share(null, me, 1f);
                KaijuOps.Share(null, me, 0.1f);
                Assert.True(de.HiveOf.TotalHp < 0.5f * Plugin.DeHealth.Value);
                Assert.True(game.RunUntil(20f, () => de.HiveOf.ultUsed));
            }
            finally { Plugin.DeDivide.Value = divide; Plugin.DeRegen.Value = regen; }
        }

        [Fact]
        public void HardPressedDestoroyahDividesThroughTheGamesSpawnAndComesBackTogether()
        {
            float cooldown = Plugin.DeTransformCooldown.Value;
            var console = Console.Out;
            var log = new StringWriter();
            Plugin.DeTransformCooldown.Value = 3f;
            Console.SetOut(log);
            try
            {
                var units = game.Fight("TAE_Destoroyah", "Squire", 0.5f);
                var de = units[0].GetComponent<Destoroyah>();
                var hive = de.HiveOf;
                var me = Game.Lookup(units[0]);
                // Blows until his emergency split starts (it takes him over at once).
                for (int i = 0; i < 8 && !de.Busy; i++) KaijuOps.Share(null, me, 1f);
                Assert.True(game.RunUntil(5f, () => Organisms().Count > 1));
                var parts = Organisms();
                Assert.All(parts, d => Assert.Same(hive, d.HiveOf));
                Assert.All(parts, d => Assert.NotEqual(DeForm.Perfect, d.Form));
                Assert.All(parts, d => Assert.Equal("TAE_Destoroyah", d.Unit.unit.GetComponent<Unit>().unitBlueprint.name));
                Assert.Equal(parts.Count, hive.Living);
                // A bud through the same spawn takes up its claim at once: a crawler of the hive, with the health given.
                var from = parts[0];
                Assert.True(HiveKeeper.Spawn(from, DeForm.Crawl, 100f, 10f, from.Unit.Center, 0f, out var crawler));
                Assert.Equal(DeForm.Crawl, crawler.Form);
                Assert.Same(hive, crawler.HiveOf);
                Assert.Equal(100f, crawler.Hp, 1);
                Assert.True(game.RunUntil(25f, () => hive.Living == 1 && hive.Core.Form == DeForm.Perfect));
            }
            finally
            {
                Console.SetOut(console);
                Plugin.DeTransformCooldown.Value = cooldown;
            }
            // Nothing the organisms did on the way, the crawler drawn back in among them, failed.
            Assert.DoesNotContain("Destoroyah error", log.ToString());
        }

        [Fact]
        public void AFlyerEmergingFromTheHiveGrowsItsWholeWingsWithItsBody()
        {
            var units = game.Fight("TAE_Destoroyah", "Squire", 0.5f);
            var from = units[0].GetComponent<Destoroyah>();
            Assert.True(HiveKeeper.Spawn(from, DeForm.Flying, 100f, 10f, from.Unit.Center, 0f, out var flyer));
            game.Session.Run(0.1f);
            var k = GameFixture.Field<DeRig>(flyer, "rig").boneK;
            var wing = GameFixture.Field<int[][]>(flyer, "bWing")[0];
            // Still small: every bone of the wing at the body's scale, the outer ones too.
            Assert.True(k[wing[0]] < 0.9f);
            Assert.Equal(k[wing[0]], k[wing[1]], 3);
            Assert.Equal(k[wing[0]], k[wing[2]], 3);
        }

        [Fact]
        public void WithoutDivisionAHardPressedDestoroyahDiesAndTakesHisHostAndHive()
        {
            bool divide = Plugin.DeDivide.Value;
            Plugin.DeDivide.Value = false;
            try
            {
                var units = game.Fight("TAE_Destoroyah", "Squire", 0.5f);
                var de = units[0].GetComponent<Destoroyah>();
                var me = Game.Lookup(units[0]);
                for (int i = 0; i < 20 && de.Living; i++) KaijuOps.Share(null, me, 1f);
                Assert.Single(Object.FindObjectsOfType<Destoroyah>());
                Assert.True(game.RunUntil(15f, () => units[0].data.Dead));
                Assert.True(de.HiveOf.extinct);
            }
            finally { Plugin.DeDivide.Value = divide; }
        }

        [Fact]
        public void MicroOxygenFillsAKaijusMetersRaisesWhatItTakesSparesDestoroyahAndEndsWithTheBattle()
        {
            var units = game.Fight("TAE_Destoroyah", "TAE_Behemoth", 0.5f);
            var de = Game.Lookup(units[0]);
            var foe = Game.Lookup(units[1]);
            // A quarter of what lands in a limb spills into the torso.
            float k = Plugin.DeDeterioration.Value;
            MicroOxygen.Add(foe, MicroOxygen.Legs, 80f);
            Assert.Equal(80f * k, MicroOxygen.Meter(foe, MicroOxygen.Legs), 2);
            Assert.Equal(20f * k, MicroOxygen.Meter(foe, MicroOxygen.Torso), 2);
            Assert.True(MicroOxygen.Taken(foe) > 1.1f);
            MicroOxygen.Add(de, MicroOxygen.Torso, 80f);
            Assert.Equal(0f, MicroOxygen.Meter(de, MicroOxygen.Torso));
            // The meters are the running battle's: they go when it ends.
            game.Session.State.EnterPlacementState();
            game.Session.Run(0.1f);
            Assert.Equal(0f, MicroOxygen.Meter(foe, MicroOxygen.Legs));
        }

        [Fact]
        public void DestoroyahsBeamHeldOnAGroundedKaijuMakesItReel()
        {
            // Without the opening showdown, which holds the kaiju in its poses.
            bool showdowns = Plugin.Showdowns.Value;
            Plugin.Showdowns.Value = false;
            try
            {
                var units = game.Fight("TAE_Destoroyah", "TAE_Behemoth", 0.5f);
                var de = units[0].GetComponent<Destoroyah>();
                var foe = Game.Lookup(units[1]);
                GameFixture.SetField(de, "target", foe);
                float from = Time.time;
                // The beam on his target every frame, as his beam calls it, past 0.6 s of contact.
                game.Session.Run(0.8f, _ => Reflect.Call(de, "BeamForce", GameFixture.Field<Vector3>(de, "Mouth"),
                    Behemoth.Aim(foe), 1.5f, Time.deltaTime, null), Host.Session.Step);
                Assert.True(GameFixture.Field<float>(units[1].GetComponent<Behemoth>(), "lastStagger") >= from);
            }
            finally { Plugin.Showdowns.Value = showdowns; }
        }
    }
}
