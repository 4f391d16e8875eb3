/*
 * Covers three kaiju, each placed through GameFixture.Fight. Each is checked for being built from
 * its model, for fighting soldiers, and for taking their blows through BlowLands. Single moves are
 * then driven directly: a private coroutine is fetched by reflection, the kaiju's own coroutines
 * are stopped, and the move is restarted through its private Run wrapper. The session then runs a
 * set time, and private fields read with Field show the result. Settings changed here are put back
 * in finally, since the game is shared with the other classes in the "game" collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;

using static FennoVio.Tests.GameFixture;

namespace FennoVio.Tests
{
    // Leviathan (Anguirus), Phoenix (Rodan), Mechanoid (Kiryu); and Rodan's holds in the sky duels.
    [Collection("game")]
    public class LeviathanPhoenixMechanoidTests
    {
        readonly GameFixture game;
        public LeviathanPhoenixMechanoidTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Reaches the private coroutines and methods invoked below.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // A soldier's blow lands in the kaiju's own health, and the host's health is set to follow it.
        void BlowLands(Unit giant, Unit soldier, Func<float> hp)
        {
            // hp is read through a delegate so the same check serves each kaiju's own health
            // field.
            float before = hp();
            giant.data.healthHandler.TakeDamage(100f, Vector3.forward, soldier);
            // The range lets the kaiju cut the 100-point blow by up to 76, but at least 24 of it
            // must land.
            Assert.InRange(hp(), before - 100f, before - 24f);
            game.Session.Run(0.1f);
            // After a tenth of a second the host's health must sit within 1 of the kaiju's own.
            Assert.InRange(giant.data.health, hp() - 1f, hp() + 1f);
        }

        // ---------------------------------------------------------------- Anguirus

        [Fact]
        public void AnguirusIsBuiltOnItsModelFightsSoldiersAndTakesTheirBlows()
        {
            List<Unit> units = null;
            // Logged returns what was logged while the fight was set up and run, so the set-up
            // message and the absence of a build failure can be checked.
            string log = Logged(() => units = game.Fight("TAE_Leviathan", "Squire*6", 7f));
            var giant = units[0];
            var levi = giant.GetComponent<Leviathan>();
            Assert.NotNull(levi);
            Assert.Contains("Leviathan set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.NotNull(Field<ModelSkin>(levi, "anguirusSkin"));
            // The owner is compared as object, so this counts only boxes whose owner is this very
            // component.
            Assert.Equal(13, giant.GetComponentsInChildren<HyBox>().Count(b => (object)b.owner == levi));
            Assert.True(Field<Renderer>(levi, "barFill").enabled);
            // Shows he moved: Hydra.Flat from (0, 0, -25) must exceed 5.
            Assert.True(Hydra.Flat(levi.GroundPos, new Vector3(0f, 0f, -25f)) > 5f);
            Assert.Contains(units.Skip(1), s => s.data.health < s.data.maxHealth);
            BlowLands(giant, units[1], () => levi.Hp);
        }

        [Fact]
        public void BelowHalfHealthAnguirusSpinsHisSpineStormWhenAGiantComesNear()
        {
            // The callback runs on the placed units before the fight runs, setting the battle
            // clock to 25 s and his hp to 3500.
            var units = game.Fight("TAE_Leviathan", "TAE_Behemoth", 0.5f, us =>
            {
                BattleClock.Seconds = 25f;
                var l = us[0].GetComponent<Leviathan>();
                SetField(l, "hp", 3500f);
                // Set down 18 m short of Godzilla.
                SetField(l, "pos", us[1].GetComponent<Behemoth>().GroundPos + new Vector3(0f, 0.7f, -18f));
            });
            var levi = units[0].GetComponent<Leviathan>();
            // RunUntil gives back whether the condition came true within 4 s.
            Assert.True(game.RunUntil(4f, () => Field<bool>(levi, "ultUsed")));
        }

        // Against a target ahead and to his right, the weave dashes him off to the left, away from it.
        [Fact]
        public void AnguirusWeavesAwayFromATargetAheadOnHisRight()
        {
            var units = game.Fight("TAE_Leviathan", "Squire", 0.5f);
            var levi = units[0].GetComponent<Leviathan>();
            Vector3 from = Field<Vector3>(levi, "pos"), to = units[1].transform.position - from;
            // Atan2(x, z) is the target's heading, and taking off 45 turns him so the target is 45
            // degrees to his right. For a target straight along +z, the heading is 0 and the yaw
            // is -45. Right then comes out as (0.71, 0, 0.71), so the target's dot with it is
            // 0.71, which is positive.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - 45f;
            Vector3 right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            SetField(levi, "yaw", yaw);
            // fwd and right are held apart from yaw, so all three are set to agree.
            SetField(levi, "fwd", Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
            SetField(levi, "right", right);
            var weave = (IEnumerator)typeof(Leviathan).GetMethod("Weave", Any).Invoke(levi, new object[] { Game.Lookup(units[1]) });
            // His own coroutines are stopped so that only the weave moves him in the 0.35 s that
            // follow.
            levi.StopAllCoroutines();
            levi.StartCoroutine((IEnumerator)typeof(Leviathan).GetMethod("Run", Any).Invoke(levi, new object[] { weave }));
            game.Session.Run(0.35f);
            // A dot below -3 along right means he moved more than 3 to his left.
            Assert.True(Vector3.Dot(Field<Vector3>(levi, "pos") - from, right) < -3f);
        }

        // ---------------------------------------------------------------- Rodan

        [Fact]
        public void RodanIsBuiltTakesToTheAirFightsSoldiersAndTakesTheirBlows()
        {
            List<Unit> units = null;
            string log = Logged(() => units = game.Fight("TAE_Phoenix", "Samurai*6", 1f,
                us => SetField(us[0].GetComponent<Phoenix>(), "groundStay", 1f)));
            var giant = units[0];
            var rodan = giant.GetComponent<Phoenix>();
            Assert.NotNull(rodan);
            Assert.Contains("Phoenix set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.NotNull(Field<ModelSkin>(rodan, "rodanSkin"));
            Assert.Equal(9, giant.GetComponentsInChildren<HyBox>().Count(b => (object)b.owner == rodan));
            Assert.True(Field<Renderer>(rodan, "barFill").enabled);
            // He must be aloft within 8 s, then hurt a soldier within 12 s more.
            Assert.True(game.RunUntil(8f, () => rodan.Aloft));
            Assert.True(game.RunUntil(12f, () => units.Skip(1).Any(s => s.data.health < s.data.maxHealth)));
            BlowLands(giant, units[1], () => rodan.Hp);
        }

        [Fact]
        public void RodanKeepsTheTitanHeSeizesInADiveInHisTalonsUntilHeFlingsIt()
        {
            var units = game.Fight("TAE_Phoenix", "TAE_Behemoth", 0.5f);
            var rodan = units[0].GetComponent<Phoenix>();
            var beast = units[1].GetComponent<Behemoth>();
            UnitRef godzilla = Game.Lookup(units[1]);
            Vector3 from = beast.GroundPos;
            // DiveTitan takes the seized target and a direction.
            var dive = (IEnumerator)typeof(Phoenix).GetMethod("DiveTitan", Any).Invoke(rodan, new object[] { godzilla, Vector3.forward });
            rodan.StopAllCoroutines();
            rodan.StartCoroutine((IEnumerator)typeof(Phoenix).GetMethod("Run", Any).Invoke(rodan, new object[] { dive }));
            // Checked straight after StartCoroutine, before any frame runs, so the seizing happens
            // in the dive's first step.
            Assert.True(Field<bool>(beast, "seized"));
            // Driven along the ground for over a second: still held, and carried along.
            game.Session.Run(1.1f);
            Assert.True(Field<bool>(beast, "seized"));
            // Over 10 from where Godzilla stood shows he was carried along, not just held.
            Assert.True(Hydra.Flat(beast.GroundPos, from) > 10f);
            // Within 3 s more he must be let go.
            Assert.True(game.RunUntil(3f, () => !Field<bool>(beast, "seized")));
        }

        [Fact]
        public void RodansAirWeaveGoesNoFartherThanItsSideOffset()
        {
            var units = game.Fight("TAE_Phoenix", "Squire", 0.5f, us => SetField(us[0].GetComponent<Phoenix>(), "groundStay", 1f));
            var rodan = units[0].GetComponent<Phoenix>();
            Assert.True(game.RunUntil(8f, () => rodan.Aloft));
            Vector3 from = Field<Vector3>(rodan, "pos");
            var weave = (IEnumerator)typeof(Phoenix).GetMethod("AirWeave", Any).Invoke(rodan, new object[] { Game.Lookup(units[1]) });
            rodan.StopAllCoroutines();
            rodan.StartCoroutine((IEnumerator)typeof(Phoenix).GetMethod("Run", Any).Invoke(rodan, new object[] { weave }));
            game.Session.Run(0.5f);
            // His flat move during the weave must stay between 0 and 310.
            Assert.InRange(Hydra.Flat(Field<Vector3>(rodan, "pos"), from), 0f, 310f);
        }

        [Fact]
        public void RodanHeldForASkyDuelIsBusyUntilTheHoldLapsesASecondAfterTheLastPose()
        {
            var units = game.Fight("TAE_Phoenix", "Squire", 0.5f);
            var rodan = units[0].GetComponent<Phoenix>();
            // SkyHold(false) must accept the hold and mark him busy at once.
            Assert.True(rodan.SkyHold(false));
            Assert.True(Field<bool>(rodan, "busy"));
            game.Session.Run(0.5f);
            Assert.True(rodan.SkyHeld);
            // At 1.5 s in all, a second past the 0.5 s check, the hold has lapsed.
            game.Session.Run(1f);
            Assert.False(rodan.SkyHeld);
        }

        // ---------------------------------------------------------------- Kiryu

        [Fact]
        public void KiryuIsBuiltOnItsRigidModelFiresOnSoldiersShowsThePilotAndTakesTheirBlows()
        {
            List<Unit> units = null;
            var said = new List<string>();
            string log = Logged(() => units = game.Fight("TAE_Mechanoid", "Squire*6", 0.1f));
            var giant = units[0];
            var kiryu = giant.GetComponent<Mechanoid>();
            Assert.NotNull(kiryu);
            Assert.Contains("Mechanoid set up on", log);
            Assert.DoesNotContain("could not be built", log);
            // Includes every MeshFilter in the scene as well as the inactive ones under the giant,
            // so a part kept outside the giant's hierarchy still counts.
            var meshes = giant.GetComponentsInChildren<MeshFilter>(true).Concat(UnityEngine.Object.FindObjectsOfType<MeshFilter>())
                .Where(f => f.sharedMesh != null).Select(f => f.sharedMesh.name).ToList();
            Assert.Contains("Kiryu_torso", meshes);
            // Exactly 23 tail slots must be filled and show a Kiryu_tail mesh.
            Assert.Equal(23, Field<Transform[]>(kiryu, "kiryuTail").Count(t => t != null
                && t.GetComponent<MeshFilter>().sharedMesh.name.StartsWith("Kiryu_tail")));
            Assert.Equal(11, giant.GetComponentsInChildren<HyBox>().Count(b => (object)b.owner == kiryu));
            int fired = 0;
            // Runs 6 s in Session.Step steps. After each step it gathers every label drawn and the
            // highest number of missiles held at once.
            game.Session.Run(6f, _ =>
            {
                said.AddRange(GUIRecord.Controls.Where(c => c.Kind == "Label").Select(c => c.Text));
                fired = Math.Max(fired, Field<IList>(kiryu, "missiles").Count);
            }, Host.Session.Step);
            Assert.Contains(said, s => s.StartsWith("LET'S DO THIS"));
            Assert.True(fired > 0);
            // Only the second of his bars is checked for being shown.
            Assert.True(Field<Renderer[]>(kiryu, "bars")[1].enabled);
            Assert.Contains(units.Skip(1), s => s.data.health < s.data.maxHealth);
            BlowLands(giant, units[1], () => kiryu.Hp);
        }

        [Fact]
        public void WithThePilotSettingOffKiryuShowsNoCard()
        {
            // The setting is saved and restored in finally, so the shared game gets it back even
            // when an assert fails.
            bool pilot = Plugin.MePilot.Value;
            Plugin.MePilot.Value = false;
            try
            {
                game.Fight("TAE_Mechanoid", "Squire", 0.1f);
                var said = new List<string>();
                // Every control's text is gathered, not just labels, so the card is absent in any
                // form.
                game.Session.Run(2f, _ => said.AddRange(GUIRecord.Controls.Select(c => c.Text)), Host.Session.Step);
                Assert.DoesNotContain(said, s => s.StartsWith("LET'S"));
            }
            finally { Plugin.MePilot.Value = pilot; }
        }

        [Fact]
        public void BelowHalfHealthKiryuRunsTheBerserkProtocolOnAGiant()
        {
            var units = game.Fight("TAE_Mechanoid", "TAE_Behemoth", 0.5f, us =>
            {
                BattleClock.Seconds = 25f;
                // The clock and his hp are set before the first frame, and he then has 8 s to set
                // ultUsed.
                SetField(us[0].GetComponent<Mechanoid>(), "hp", 4000f);
            });
            Assert.True(game.RunUntil(8f, () => Field<bool>(units[0].GetComponent<Mechanoid>(), "ultUsed")));
        }

        [Fact]
        public void GoneBerserkKiryuRegrowsALostLegAsFlesh()
        {
            var units = game.Fight("TAE_Mechanoid", "Squire", 0.5f);
            var kiryu = units[0].GetComponent<Mechanoid>();
            // Marks limb slot 4 as lost before berserk starts.
            Field<bool[]>(kiryu, "gone")[4] = true;
            // StartBerserk takes no arguments, so null is passed for them.
            typeof(Mechanoid).GetMethod("StartBerserk", Any).Invoke(kiryu, null);
            game.Session.Run(4f);
            Assert.False(Field<bool[]>(kiryu, "gone")[4]);
            // After 4 s, slot 4 is back and marked organic.
            Assert.True(Field<bool[]>(kiryu, "organic")[4]);
        }
    }
}
