/*
 * Runs whole battles through GameFixture to check TAE_Hydra's Hydra and TAE_Behemoth's Behemoth,
 * ultimates and their clash, the cinematics, the sky duel, map destruction and pathing. Tests read
 * and set named members through the fixture's Field and SetField helpers and step simulated time
 * until a condition holds. Every loop is bounded, so a failure ends in an assertion rather than a
 * hang. Settings a test changes are saved and restored in finally, because all classes in the
 * "game" collection share one session.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

using static FennoVio.Tests.GameFixture;

namespace FennoVio.Tests
{
    // Hydra (King Ghidorah), Behemoth (Godzilla), ultimates and their clashes with the black hole,
    // the opening showdown, close-ups, sky duels, map destruction and craters, footing and routes.
    [Collection("game")]
    public class WorldAndEarlyKaijuTests
    {
        readonly GameFixture game;
        public WorldAndEarlyKaijuTests(GameFixture game) { this.game = game; }

        static float Health(Unit u) => u.data.health;

        // ---------------------------------------------------------------- Hydra

        [Fact]
        public void HydraIsBuiltOnItsModelFightsSoldiersAndTakesTheirBlowsInItsHeads()
        {
            System.Collections.Generic.List<Unit> units = null;
            // The string Logged returns is searched for the setup line and must not hold a build
            // failure.
            string log = Logged(() => units = game.Fight("TAE_Hydra", "Samurai*6", 6f));
            var giant = units[0];
            var hydra = giant.GetComponent<Hydra>();
            Assert.NotNull(hydra);
            Assert.Contains("Hydra set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.NotNull(Field<ModelSkin>(hydra, "ghidorah"));
            // Exactly 14 HyBox boxes under the unit must belong to this hydra. Casting to object
            // compares plain references instead of using Unity's == operator.
            Assert.Equal(14, giant.GetComponentsInChildren<HyBox>().Count(b => (object)b.owner == hydra));
            Assert.All(Field<HyHead[]>(hydra, "heads"), h => Assert.True(h.barFill.enabled));
            Assert.True(Hydra.Flat(hydra.GroundPos, new Vector3(0f, 0f, -25f)) > 5f);
            // At least one soldier must have been hurt.
            Assert.Contains(units.Skip(1), s => Health(s) < s.data.maxHealth);

            // A soldier's blows go into the heads and the torso; the host's health follows the heads. A head may
            // dodge a blow, so a few are struck.
            var soldier = units.Last();
            float before = hydra.TotalHp + Field<float>(hydra, "torsoHp");
            // Up to 12 blows of 200, each followed by half a second, stopping at the first that
            // lowers the heads-plus-torso total.
            for (int i = 0; i < 12 && hydra.TotalHp + Field<float>(hydra, "torsoHp") >= before; i++)
            {
                giant.data.healthHandler.TakeDamage(200f, Vector3.forward, soldier);
                game.Session.Run(0.5f);
            }
            Assert.True(hydra.TotalHp + Field<float>(hydra, "torsoHp") < before);
            // The host's health must stay within 2 of the heads' total.
            Assert.InRange(Health(giant), hydra.TotalHp - 2f, hydra.TotalHp + 2f);
        }

        [Fact]
        public void HydraRegrowsALostHeadAfterTheSetWaitAndDiesWithItsLastHead()
        {
            float wait = Plugin.HydraRegrow.Value;
            // A one-second wait keeps the regrowth inside the 8.5 s run below.
            Plugin.HydraRegrow.Value = 1f;
            try
            {
                var units = game.Fight("TAE_Hydra", "Squire", 0.5f);
                var giant = units[0];
                var hydra = giant.GetComponent<Hydra>();
                // Each blow lands on a head or the torso; one on a head takes it off.
                for (int i = 0; i < 40 && hydra.HeadsAlive == 3; i++)
                {
                    giant.data.healthHandler.TakeDamage(5000f, Vector3.forward, null);
                    game.Session.Run(0.2f);
                }
                Assert.Equal(2, hydra.HeadsAlive);
                // One second's wait, then seven seconds of growth.
                game.Session.Run(8.5f);
                Assert.Equal(3, hydra.HeadsAlive);

                Plugin.HydraRegrow.Value = wait;
                // Up to 80 more blows until no head lives; the host must then be dead.
                for (int i = 0; i < 80 && hydra.HeadsAlive > 0; i++)
                {
                    giant.data.healthHandler.TakeDamage(5000f, Vector3.forward, null);
                    game.Session.Run(0.2f);
                }
                Assert.Equal(0, hydra.HeadsAlive);
                Assert.True(giant.data.Dead);
            }
            finally { Plugin.HydraRegrow.Value = wait; }
        }

        // ---------------------------------------------------------------- Behemoth

        [Fact]
        public void BehemothIsBuiltOnItsModelAndFightsSoldiers()
        {
            System.Collections.Generic.List<Unit> units = null;
            string log = Logged(() => units = game.Fight("TAE_Behemoth", "Samurai*6", 8f));
            var giant = units[0];
            var beast = giant.GetComponent<Behemoth>();
            Assert.NotNull(beast);
            Assert.Contains("Behemoth set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.NotNull(Field<ModelSkin>(beast, "godzilla"));
            Assert.Contains(giant.GetComponentsInChildren<HyBox>(), b => (object)b.owner == beast);
            Assert.True(Field<Renderer>(beast, "barFill").enabled);
            Assert.True(Hydra.Flat(beast.GroundPos, new Vector3(0f, 0f, -25f)) > 5f);
            Assert.Contains(units.Skip(1), s => Health(s) < s.data.maxHealth);
        }

        [Fact]
        public void TheKillingBlowRaisesGodzillaOnceAndTheNextOneKillsHim()
        {
            var units = game.Fight("TAE_Behemoth", "Squire", 0.5f);
            var giant = units[0];
            var beast = giant.GetComponent<Behemoth>();
            // 1e6 is far above any health here, so this is a killing blow.
            giant.data.healthHandler.TakeDamage(1e6f, Vector3.forward, units[1]);
            game.Session.Run(0.5f);
            Assert.False(giant.data.Dead);
            // Instead of dying he is risen.
            Assert.True(Field<bool>(beast, "risen"));
            // After 8 s he fights again, and the second killing blow ends him.
            game.Session.Run(8f);
            Assert.True(beast.Fighting);
            giant.data.healthHandler.TakeDamage(1e6f, Vector3.forward, units[1]);
            game.Session.Run(1f);
            Assert.True(giant.data.Dead);
        }

        [Fact]
        public void AFinisherCutShortByTheHydraFallingGivesTimeBackAtOnce()
        {
            bool showdowns = Plugin.Showdowns.Value;
            Plugin.Showdowns.Value = false;
            try
            {
                // staredDown is set during setup, so the stare-down counts as already done.
                var units = game.Fight("TAE_Behemoth", "TAE_Hydra", 1f, us => SetField(us[0].GetComponent<Behemoth>(), "staredDown", true));
                var beast = units[0].GetComponent<Behemoth>();
                var hydra = units[1].GetComponent<Hydra>();
                // The finisher takes a hydra down to its last head.
                foreach (var h in Field<HyHead[]>(hydra, "heads").Take(2)) Reflect.Call(hydra, "Sever", h);
                beast.StopAllCoroutines();
                // Other coroutines are stopped, then the Finisher aimed at the hydra is run
                // through Run. Reflect.Call returns object, hence the cast to IEnumerator.
                beast.StartCoroutine((System.Collections.IEnumerator)Reflect.Call(beast, "Run", Reflect.Call(beast, "Finisher", Game.Lookup(units[1]))));
                // Seized and slowed, then the hydra falls during the charge.
                Assert.True(game.RunUntil(5f, () => Field<float>(beast, "slowMine") > 0f));
                // The hydra's death begins mid-charge. A second later timeScale must be back at 1.
                Reflect.Call(hydra, "BeginDeath");
                game.Session.Run(1f);
                Assert.Equal(1f, Time.timeScale);
            }
            finally { Plugin.Showdowns.Value = showdowns; }
        }

        // ---------------------------------------------------------------- ultimates, clashes, the black hole

        [Fact]
        public void TheUltimateWaitsForHalfHealthThenFires()
        {
            // The clock is set to 25 s during setup, so only the health condition remains.
            var units = game.Fight("TAE_Hydra", "Squire*4", 3f, us => BattleClock.Seconds = 25f);
            var hydra = units[0].GetComponent<Hydra>();
            Assert.False(Field<bool>(hydra, "ultUsed"));
            // Every head is set to 30% of its max, below half.
            foreach (var h in Field<HyHead[]>(hydra, "heads")) h.hp = 0.3f * h.max;
            game.Session.Run(4f);
            Assert.True(Field<bool>(hydra, "ultUsed"));
        }

        [Fact]
        public void TwoUltimatesCastTogetherClashAndTheBlackHoleTakesTheLoser()
        {
            System.Collections.Generic.List<Unit> units = null;
            string log = Logged(() =>
            {
                // Both kaiju are past 25 s and given set hp, so their ultimates are cast together.
                units = game.Fight("TAE_Behemoth", "TAE_SpaceGodzilla", 0.5f, us =>
                {
                    BattleClock.Seconds = 25f;
                    SetField(us[0].GetComponent<Behemoth>(), "hp", 4000f);
                    SetField(us[1].GetComponent<SpaceGodzilla>(), "hp", 3000f);
                });
                var clash = Object.FindObjectOfType<UltimateClash>();
                Assert.NotNull(clash);
                Assert.True(ClashCinema.Active);
                // The winner is drawn when the clash starts; here it is the black hole's.
                var a = Field<UltCast>(clash, "a");
                // aWins is set true exactly when side a is the one whose who.sgod is set.
                SetField(clash, "aWins", a.who.sgod != null);
                // Up to 12 s in quarter-second steps until a Reentry object appears.
                for (int i = 0; i < 48 && Object.FindObjectOfType<Reentry>() == null; i++) game.Session.Run(0.25f);
                // Once taken, he is held where he vanished for his return, and not gripped again while the hole
                // stays open.
                game.Session.Run(0.75f);
                Assert.True(Field<bool>(units[0].GetComponent<Behemoth>(), "seized"));
                Assert.NotNull(BlackHole.Active);
                Assert.False(BlackHole.Active.Holding(Game.Lookup(units[0])));
            });
            // The log must carry the black hole's message for his return.
            Assert.Contains("[BlackHole] Godzilla went over the horizon - and is coming back.", log);
        }

        // ---------------------------------------------------------------- cinematics

        [Fact]
        public void GodzillaAndKingGhidorahFacingEachOtherRunTheOpeningShowdownFirst()
        {
            // It starts 0.8 s into the battle, before the stare-down, and is tried once a battle.
            game.Fight("TAE_Behemoth", "TAE_Hydra", 1.5f);
            // At 1.5 s the opening showdown runs and is marked tried, and the stare-down has not
            // begun.
            Assert.True(RoarCinema.Active);
            Assert.True(RoarCinema.Tried);
            Assert.False(EyeCinema.Active);
        }

        [Fact]
        public void TheStareDownPlaysOnceWhenGodzillaFirstSeesAHydra()
        {
            bool showdowns = Plugin.Showdowns.Value;
            Plugin.Showdowns.Value = false;
            try
            {
                // With showdowns off, the stare-down is running at 0.6 s. Two seconds later it is
                // over and staredDown is set.
                var units = game.Fight("TAE_Behemoth", "TAE_Hydra", 0.6f);
                Assert.True(EyeCinema.Active);
                game.Session.Run(2f);
                Assert.False(EyeCinema.Active);
                Assert.True(Field<bool>(units[0].GetComponent<Behemoth>(), "staredDown"));
            }
            finally { Plugin.Showdowns.Value = showdowns; }
        }

        [Fact]
        public void InASkyDuelTheLoserTakesTheFinishingBlowAndIsLetFall()
        {
            var units = game.Fight("TAE_Phoenix", "TAE_Mothra", 1f);
            UnitRef rodan = Game.Lookup(units[0]), mothra = Game.Lookup(units[1]);
            Assert.True(SkyDuel.Can(rodan, mothra));
            // Pools before the duel, which the 8% floor below is measured against.
            float[] full = { KaijuOps.Pool(rodan), KaijuOps.Pool(mothra) };
            SkyDuel.Begin(rodan, mothra);
            game.Session.Run(1.5f);
            Assert.True(rodan.phoenix.SkyHeld && mothra.mothra.SkyHeld);
            Assert.True(Behemoth.Aim(rodan).y > 15f && Behemoth.Aim(mothra).y > 15f);
            // The first one let go is the loser; the blow that sends it down takes 12% of its most (some of it
            // may be turned aside).
            UnitRef lose = null;
            // was is refreshed from the pre-step pools on every fifth step, so the measured drop
            // covers at most about half a second before the release.
            float[] was = { KaijuOps.Pool(rodan), KaijuOps.Pool(mothra) };
            for (int i = 0; i < 150 && lose == null; i++)
            {
                float[] now = { KaijuOps.Pool(rodan), KaijuOps.Pool(mothra) };
                game.Session.Run(0.1f);
                if (!rodan.phoenix.SkyHeld) lose = rodan;
                else if (!mothra.mothra.SkyHeld) lose = mothra;
                if (lose == null && i % 5 == 0) was = now;
            }
            Assert.NotNull(lose);
            int k = lose == rodan ? 0 : 1;
            // The drop must be at least 8% of the full pool, below the 12% blow because part may
            // be turned aside. A pool of 1000 must lose 80 or more.
            Assert.True(was[k] - KaijuOps.Pool(lose) >= 0.08f * full[k]);
            game.Session.Run(2f);
            // Two seconds on, neither is held any longer.
            Assert.False(rodan.phoenix.SkyHeld || mothra.mothra.SkyHeld);
        }

        // ---------------------------------------------------------------- the map

        static float Lowest(TerrainData d)
        {
            int n = d.heightmapResolution;
            // GetHeights returns normalised heights in a float[,]. Cast<float> flattens it, and
            // the minimum times size.y is the lowest point in world units: 0.1 × 100 gives 10.
            return d.GetHeights(0, 0, n, n).Cast<float>().Min() * d.size.y;
        }

        [Fact]
        public void AKaijuBreaksTheHouseItWalksIntoDigsTheTerrainCopyAndAllIsPutBackAfter()
        {
            game.Clear();
            // The first Stone House renderer and its box collider.
            var house = Object.FindObjectsOfType<MeshRenderer>().First(r => r.name == "Stone House");
            var wall = house.GetComponent<BoxCollider>();
            var terrain = Object.FindObjectOfType<Terrain>();
            TerrainData land = terrain.terrainData;
            Vector3 at = house.transform.position;
            var giant = game.Session.Place(Team.Red, "TAE_Behemoth", 0)[0];
            var soldiers = game.Session.Place(Team.Blue, "Squire*3", 0);
            // He stands just short of the house, and the soldiers beyond it.
            giant.transform.position = new Vector3(at.x, 0f, at.z - 9f);
            // The soldiers are moved to the house's x, so the giant's way to them passes through
            // it.
            foreach (var s in soldiers) s.transform.position += new Vector3(at.x, 0f, 0f);
            game.Session.Run(1f);
            game.Session.StartBattle();
            // Up to 10 s for the wall collider to be turned off.
            for (int i = 0; i < 40 && wall.enabled; i++) game.Session.Run(0.25f);
            Assert.False(wall.enabled);
            // Up to 10 s more, until the house is hidden and the ground is dug 0.1 below the
            // original's lowest point.
            for (int i = 0; i < 40 && (house.enabled || Lowest(terrain.terrainData) > Lowest(land) - 0.1f); i++) game.Session.Run(0.25f);
            // The house has sunk out of sight, and the ground is dug in the terrain's copy only.
            Assert.False(house.enabled);
            Assert.True(house.transform.position.y < at.y - 1f);
            // The terrain now holds different data, so the digging went into a copy and land is
            // untouched.
            Assert.NotSame(land, terrain.terrainData);
            Assert.True(Lowest(terrain.terrainData) < Lowest(land) - 0.1f);
            // The footing meets the dug ground: the floor over the deepest cell lies as deep.
            TerrainData dug = terrain.terrainData;
            // Tuples compare by h first, so Min returns the index of the deepest cell.
            int n = dug.heightmapResolution, deepest = dug.GetHeights(0, 0, n, n).Cast<float>().Select((h, i) => (h, i)).Min().i;
            // The flat index is row-major: x is deepest % n and z is deepest / n, each scaled to
            // 0..1 by n − 1. With n = 513 and index 1030, that is x 4/512 and z 2/512.
            Vector3 pit = terrain.GetPosition() + Vector3.Scale(dug.size, new Vector3(deepest % n / (n - 1f), 0f, deepest / n / (n - 1f))), floor, up;
            Assert.True(KaijuTerrain.Floor(pit + Vector3.up * 20f, 30f, out floor, out up));
            // pit.y is the terrain's base, so the floor must lie at the base plus the deepest
            // height, to two decimals.
            Assert.Equal(pit.y + Lowest(dug), floor.y, 2);

            // Clearing must turn the collider and renderer back on, return the house to its old
            // place and restore the original data, whose lowest point is still 10.
            game.Clear();
            Assert.True(house.enabled && wall.enabled);
            Assert.Equal(at, house.transform.position);
            Assert.Same(land, terrain.terrainData);
            Assert.Equal(10f, Lowest(land));
        }

        [Fact]
        public void AKaijuFindsItsWayRoundAWallItCannotBreak()
        {
            var block = new GameObject("Wall");
            block.transform.position = new Vector3(0f, 5f, 0f);
            // The box, centred at the origin, spans x from −20 to 20 and z from −1 to 1, blocking
            // the straight way.
            block.AddComponent<BoxCollider>().size = new Vector3(40f, 10f, 2f);
            try
            {
                // The soldiers stand still behind the wall.
                var units = game.Fight("TAE_Behemoth", "Squire*3", 0.1f, us =>
                {
                    // Kinematic rigidbodies keep the soldiers from moving.
                    foreach (var s in us.Skip(1)) foreach (var r in s.GetComponentsInChildren<Rigidbody>()) r.isKinematic = true;
                });
                var beast = units[0].GetComponent<Behemoth>();
                // Up to 20 s until he is past z = 3.
                for (int i = 0; i < 40 && beast.GroundPos.z < 3f; i++)
                {
                    game.Session.Run(0.5f);
                    Vector3 p = beast.GroundPos;
                    // Never through the wall: only round its ends.
                    Assert.False(Mathf.Abs(p.z) < 1.5f && Mathf.Abs(p.x) < 20f);
                }
                Assert.True(beast.GroundPos.z >= 3f);
            }
            finally { Object.Destroy(block); }
        }

        [Fact]
        public void ABodyThatClimbsAWallInVainFallsBackToDroppingDown()
        {
            game.Clear();
            var nav = new KaijuNav(2f, 5f);
            bool drop = false;
            // Held still against the wall each frame, as a kaiju is: the climb holds it, and no climb lifts it.
            game.Session.Run(40f, _ =>
            {
                // Each frame steers toward a point 40 ahead in z while held at the origin.
                nav.Steer(Vector3.zero, 0f, new Vector3(0f, 0f, 40f), 1f, 1f, 4f);
                nav.ClimbNow(true);
                // drop latches true if AllowDrop is ever on during the 40 s.
                drop |= nav.AllowDrop;
            }, Host.Session.Step);
            Assert.True(drop);
        }
    }
}
