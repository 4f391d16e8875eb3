using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

using static FennoVio.Tests.GameFixture;

namespace FennoVio.Tests
{
    // Mothra and SpaceGodzilla, run from the start through the host session.
    [Collection("game")]
    public class MothraSpaceGodzillaTests
    {
        readonly GameFixture game;
        public MothraSpaceGodzillaTests(GameFixture game) { this.game = game; }

        // The crystals he has grown and holds.
        static List<SpaceCrystal> Crystals(SpaceGodzilla sg) => Field<List<SpaceCrystal>>(sg, "crystals");

        // SpaceGodzilla at (60, 0, 50) and an Anguirus at (60, 0.7, z), half a second into their fight.
        List<Unit> FaceAnguirus(float z) => game.Fight("TAE_SpaceGodzilla", "TAE_Leviathan", 0.5f, us =>
        {
            SetField(us[0].GetComponent<SpaceGodzilla>(), "pos", new Vector3(60f, 0f, 50f));
            SetField(us[1].GetComponent<Leviathan>(), "pos", new Vector3(60f, 0.7f, z));
        });

        // One of his moves, started through his own Run in place of whatever he was doing.
        static void StartMove(SpaceGodzilla sg, string move, params object[] args)
        {
            object routine = Reflect.Call(sg, move, args);
            sg.StopAllCoroutines();
            sg.StartCoroutine((System.Collections.IEnumerator)Reflect.Call(sg, "Run", routine, false, false));
        }

        // ---------------------------------------------------------------- Mothra

        [Fact]
        public void MothraIsBuiltOnHerModelFliesFightsSoldiersAndTakesTheirBlowsInHerOwnHealth()
        {
            List<Unit> units = null;
            string log = Logged(() => units = game.Fight("TAE_Mothra", "Squire*6", 6f));
            var host = units[0];
            var moth = host.GetComponent<Mothra>();
            Assert.NotNull(moth);
            Assert.Contains("Mothra set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.NotNull(Field<ModelSkin>(moth, "skin"));
            Assert.Equal(7, host.GetComponentsInChildren<HyBox>().Count(b => (object)b.owner == moth));
            Assert.True(Field<Renderer>(moth, "barFill").enabled);
            Assert.True(moth.Flying);
            game.RunUntil(10f, () => units.Skip(1).Any(s => s.data.health < s.data.maxHealth));
            Assert.Contains(units.Skip(1), s => s.data.health < s.data.maxHealth);

            // A soldier's blow goes into her own health, which the host then shows.
            var soldier = units.Last();
            float before = moth.Hp;
            host.data.healthHandler.TakeDamage(200f, Vector3.forward, soldier);
            Assert.InRange(moth.Hp, before - 200f, before - 100f);
            game.Session.Run(0.1f);
            Assert.InRange(host.data.health, moth.Hp - 0.02f * moth.MusicMaximum, moth.Hp + 0.02f * moth.MusicMaximum);

            // A blow on a wing tears that wing in full and only 55% of it reaches her.
            var wing = Field<Rigidbody[]>(moth, "boxRb")[3];
            soldier.transform.position += wing.position - soldier.data.torso.worldCenterOfMass;
            SetField(moth, "hitPartAt", -100f);
            float wingBefore = Field<float[]>(moth, "wingHp")[0];
            before = moth.Hp;
            host.data.healthHandler.TakeDamage(300f, Vector3.forward, soldier);
            Assert.Equal(wingBefore - 300f, Field<float[]>(moth, "wingHp")[0], 1);
            Assert.Equal(before - 165f, moth.Hp, 1);
            Assert.True(Field<int[]>(moth, "wingStage")[0] > 0);
        }

        [Fact]
        public void UnderAFifthOfHerHealthHerFinalFlightStrikesTheFoesAndEndsHer()
        {
            // Ultimates unlock 13 s into the battle (its clock slows with the game's hit-stops).
            var units = game.Fight("TAE_Mothra", "Squire", 12f);
            game.RunUntil(10f, () => Ultimate.Elapsed >= 13f);
            var host = units[0];
            var moth = host.GetComponent<Mothra>();
            var foes = game.Session.Place(Team.Blue, "Squire*4", 0);
            game.Session.Run(0.5f);
            host.data.healthHandler.TakeDamage(2f * moth.MusicMaximum, Vector3.forward, foes[0]);
            Assert.True(Field<bool>(moth, "ultOn"));
            Assert.False(host.data.Dead);
            // The charge, the plunge and the nova, then her end.
            game.RunUntil(10f, () => host.data.Dead);
            Assert.True(host.data.Dead);
            Assert.Contains(foes, f => f.data.health < f.data.maxHealth);
        }

        // ---------------------------------------------------------------- SpaceGodzilla

        [Fact]
        public void SpaceGodzillaIsBuiltOnHisModelGrowsCrystalsThatFeedHimFightsSoldiersAndTakesTheirBlows()
        {
            List<Unit> units = null;
            string log = Logged(() => units = game.Fight("TAE_SpaceGodzilla", "Samurai*6", 4f));
            var host = units[0];
            var sg = host.GetComponent<SpaceGodzilla>();
            Assert.NotNull(sg);
            Assert.Contains("SpaceGodzilla set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.NotNull(Field<ModelSkin>(sg, "skin"));
            Assert.Equal(9, host.GetComponentsInChildren<HyBox>().Count(b => (object)b.owner == sg));
            Assert.True(Field<Renderer>(sg, "barFill").enabled);
            game.RunUntil(12f, () => Crystals(sg).Count > 0 && units.Skip(1).Any(s => s.data.health < s.data.maxHealth));
            Assert.NotEmpty(Crystals(sg));
            Assert.Contains(units.Skip(1), s => s.data.health < s.data.maxHealth);

            // A blow through the game's damage goes into his own health, which the host then shows.
            float before = sg.Hp;
            host.data.healthHandler.TakeDamage(0.3f * sg.MusicMaximum, Vector3.forward, null);
            Assert.True(sg.Hp < before);
            game.Session.Run(0.1f);
            Assert.InRange(host.data.health, sg.Hp - 0.02f * sg.MusicMaximum, sg.Hp + 0.02f * sg.MusicMaximum);

            // With no one left to hurt him his crystals mend him, every three seconds.
            foreach (var s in units.Skip(1)) Object.Destroy(s.gameObject);
            game.Session.Run(0.2f);
            before = sg.Hp;
            game.Session.Run(3.5f);
            Assert.True(sg.Hp > before);

            // Worn down, a crystal breaks and is his no more.
            var crystal = Crystals(sg)[0];
            int had = Crystals(sg).Count;
            crystal.Damage(crystal.hp * 0.5f, null, true);
            Assert.False(crystal.broken);
            crystal.Damage(crystal.hp + 1f, null, true);
            Assert.True(crystal.broken);
            Assert.Equal(had - 1, Crystals(sg).Count);
        }

        [Fact]
        public void HisGripZapsCatchUpToTheHoldButNeverRunAheadOfIt()
        {
            var units = FaceAnguirus(60f);
            var sg = units[0].GetComponent<SpaceGodzilla>();
            var foe = Game.Lookup(units[1]);
            Assert.True(KaijuOps.Take(foe));
            // Each zap's arc ends in a 0.1 s glow of his tip colour, 0.02 s old after the frame that made it.
            var gs = Field<Array>(Glyphs.Runner, "gs");
            int NewZaps() => Enumerable.Range(0, Field<int>(Glyphs.Runner, "count")).Select(i => gs.GetValue(i)).Count(g => Field<object>(g, "kind").ToString() == "Glow"
                && Field<float>(g, "life") == 0.1f && Field<Color>(g, "col") == Pal.A(SgPal.Tip, 0.7f) && Field<float>(g, "age") < 0.03f);
            int ahead = 0, most = 0;
            for (int grip = 0; grip < 50; grip++)
            {
                StartMove(sg, "GripZap", foe);
                // After frame k the 1.6 s hold has stepped k + 1 times; the zaps may reach, never pass, Clamp(CeilToInt(3p), 1, 3).
                int zaps = 0, k = 0;
                bool over = false;
                game.Session.Run(1.5f, _ =>
                {
                    zaps += NewZaps();
                    k++;
                    over |= zaps > Mathf.Clamp(Mathf.CeilToInt(3f * (k + 1) * Session.Step / 1.6f), 1, 3);
                }, Session.Step);
                if (over) ahead++;
                most = Math.Max(most, zaps);
            }
            sg.StopAllCoroutines();
            Assert.Equal(0, ahead);
            Assert.True(most >= 2);
        }

        [Fact]
        public void HisTailImpaleSinksItsTipIntoTheFoeWhereverItStands()
        {
            var units = FaceAnguirus(60f);
            var sg = units[0].GetComponent<SpaceGodzilla>();
            StartMove(sg, "TailImpale", Game.Lookup(units[1]));
            // The last frame with the tail fully bent ends the hold in the foe.
            Vector3 held = Vector3.zero;
            game.Session.Run(2f, _ => { if (Field<float>(sg, "tailCurveW") >= 1f) held = Field<Vector3>(sg, "tailCurveEnd"); }, Session.Step);
            Assert.InRange(Hydra.Flat(held, units[1].GetComponent<Leviathan>().GroundPos), 0f, 10f);
        }

        [Fact]
        public void HisTailSwingHoldsItsOwnAimThroughASweepThatMeetsNothing()
        {
            var units = FaceAnguirus(200f);
            var sg = units[0].GetComponent<SpaceGodzilla>();
            StartMove(sg, "TailSwing", Game.Lookup(units[1]), false);
            // The sweep sets tailWhip, which stays up until the move ends. On the sweep's first frame
            // the tip has not moved yet; from then on nothing jams it, so the aim is held.
            var aims = new List<float>();
            game.Session.Run(2f, _ => { if (Field<bool>(sg, "busy") && Field<float>(sg, "tailWhip") >= 1f) aims.Add(Field<float>(sg, "tailAimW")); }, Session.Step);
            Assert.True(aims.Count > 20);
            Assert.All(aims.Skip(1), a => Assert.Equal(1f, a));
        }

        [Fact]
        public void HisUltimateOpensTheBlackHoleThatTakesAGiant()
        {
            var units = game.Fight("TAE_SpaceGodzilla", "TAE_Leviathan", 1f);
            var sg = units[0].GetComponent<SpaceGodzilla>();
            var foe = units[1];
            // Below half his health five crystals fill his cosmos.
            units[0].data.healthHandler.TakeDamage(0.6f * sg.MusicMaximum, Vector3.forward, null);
            game.RunUntil(45f, () => BlackHole.Active != null);
            Assert.NotNull(BlackHole.Active);
            game.RunUntil(15f, () => foe.data.Dead);
            Assert.True(foe.data.Dead);
        }
    }
}
