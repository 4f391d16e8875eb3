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
    // The kaiju Orga and Gigan, placed and fought through the host session.
    [Collection("game")]
    public class OrgaGiganTests
    {
        readonly GameFixture game;
        public OrgaGiganTests(GameFixture game) { this.game = game; }

        static bool Flag(object o, string name) =>
            (bool)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        // Built at Init on its model with its hit-shapes, it goes at the soldiers and hurts them.
        void FightsSoldiers<T>(string kaiju, string soldiers, int boxes, string name) where T : Component
        {
            List<Unit> units = null;
            string log = Logged(() => units = game.Fight(kaiju, soldiers, 10f));
            Assert.NotNull(units[0].GetComponent<T>());
            Assert.Contains(name + " set up on", log);
            Assert.DoesNotContain("could not be built", log);
            Assert.DoesNotContain("Missing embedded model", log);
            Assert.Equal(boxes, units[0].GetComponentsInChildren<HyBox>().Length);
            Assert.Contains(units.Skip(1), s => s.data.health < s.data.maxHealth);
        }

        // Against Anguirus, whose casts never clash: the giant's blow goes into the kaiju's own health,
        // and below half, once ultimates are open, it casts; gives Anguirus's health while the cast runs,
        // until enough is seen.
        List<float> UltimateAgainstAnguirus<T>(string kaiju, float blow, Func<T, float> hp, Func<T, float> max,
            Func<List<float>, bool> enough, out float hpAfter, out float hostAfter) where T : Component
        {
            float keep = Plugin.LeHealth.Value;
            Plugin.LeHealth.Value = 40000f;   // he outlasts the fight
            var during = new List<float>();
            try
            {
                T me = null; float h = 0f, host = 0f;
                var units = game.Fight(kaiju, "TAE_Leviathan", 0.5f, us =>
                {
                    me = us[0].GetComponent<T>();
                    game.Session.Run(0.1f);
                    us[0].data.healthHandler.TakeDamage(blow * max(me), Vector3.forward, us[1]);
                    h = hp(me); host = us[0].data.health;
                });
                hpAfter = h / max(me);
                hostAfter = host / units[0].data.maxHealth;
                var other = units[1].GetComponent<Leviathan>();
                for (int i = 0; i < 450 && !enough(during) && (during.Count == 0 || Flag(me, "ultOn")); i++)
                {
                    game.Session.Run(0.1f);
                    if (Flag(me, "ultOn")) during.Add(other.Hp);
                }
                Assert.True(Flag(me, "ultUsed"));
            }
            finally { Plugin.LeHealth.Value = keep; }
            return during;
        }

        [Fact]
        public void OrgaFightsTakesHitsInItsOwnHealthAndRampagesBelowHalf()
        {
            FightsSoldiers<Orga>("TAE_Orga", "Squire*6", 10, "Orga");
            var during = UltimateAgainstAnguirus<Orga>("TAE_Orga", 0.55f, o => o.Hp, o => o.MusicMaximum,
                d => d.Count > 0, out float hpAfter, out float hostAfter);
            Assert.InRange(hpAfter, 0.44f, 0.46f);
            Assert.Equal(1f, hostAfter);
            Assert.NotEmpty(during);
        }

        [Fact]
        public void GiganFightsTakesHitsInItsOwnHealthAndItsMassacreCutsBelowHalf()
        {
            FightsSoldiers<Gigan>("TAE_Gigan", "Samurai*6", 9, "Gigan");
            // Three quarters of his health, less where it lands on his metal.
            var during = UltimateAgainstAnguirus<Gigan>("TAE_Gigan", 0.75f, g => g.Hp, g => g.MusicMaximum,
                d => false, out float hpAfter, out float hostAfter);
            Assert.InRange(hpAfter, 0.2f, 0.48f);
            Assert.Equal(1f, hostAfter);
            // He flies each strafe of the massacre and its finale (some 12 s in all) and cuts the other kaiju.
            Assert.True(during.Count >= 100, "the massacre ran " + during.Count / 10f + " s");
            Assert.True(during[0] - during.Min() > 1000f, "the massacre dealt " + (during[0] - during.Min()));
        }

        // A paralysed Orga stays down for the seconds he was given: the wait his move yields runs in full.
        [Fact]
        public void AParalysedOrgaStaysDownForItsSeconds()
        {
            var units = game.Fight("TAE_Orga", "Squire*1", 2f);
            var orga = units[0].GetComponent<Orga>();
            KaijuAid.Paralyse(Game.Lookup(units[0]), Vector3.forward, 2f);
            game.Session.Run(1.5f);
            Assert.True(orga.FloorDown);
            game.Session.Run(1f);
            Assert.False(orga.FloorDown);
        }

        // A punch whose target is removed during the wind-up still swings through to its end.
        [Fact]
        public void OrgasPunchEndsWhenItsTargetIsRemovedDuringTheWindUp()
        {
            var units = game.Fight("TAE_Orga", "Squire*1", 1f);
            var orga = units[0].GetComponent<Orga>();
            Invoke(orga, "Interrupt");
            SetField(orga, "nextStrikeAt", -1f);
            orga.StartCoroutine((IEnumerator)Invoke(orga, "Run", Invoke(orga, "Punch", Game.Lookup(units[1]))));
            game.Session.Run(0.2f);
            UnityEngine.Object.Destroy(units[1].gameObject);
            game.Session.Run(1.3f);
            Assert.True(Field<float>(orga, "nextStrikeAt") > 0f);
        }

        // A limb whose piece was left to lie while he was drained grows back from the stump.
        [Fact]
        public void OrgasLimbRegrowsPastAPieceLeftToLie()
        {
            var units = game.Fight("TAE_Orga", "Squire*1", 1f);
            var orga = units[0].GetComponent<Orga>();
            var piece = Activator.CreateInstance(typeof(Orga).GetNestedType("Piece", BindingFlags.NonPublic));
            SetField(piece, "part", 4);
            SetField(piece, "state", 5);
            SetField(piece, "t", new GameObject("piece").transform);
            ((IList)Field<object>(orga, "pieces")).Add(piece);
            Field<bool[]>(orga, "partGone")[4] = true;
            Invoke(orga, "RegrowFromStump", 4);
            Assert.False(Field<bool[]>(orga, "partGone")[4]);
        }

        // The airstrike's crowd point looks at every foe, so one soldier in the band is found wherever he stands in the list.
        [Fact]
        public void OrgasCrowdPointFindsTheSecondFoe()
        {
            var units = game.Fight("TAE_Orga", "Squire*2", 1f);
            var orga = units[0].GetComponent<Orga>();
            var foes = Field<List<UnitRef>>(orga, "foes");
            Vector3 at = Field<Vector3>(orga, "pos");
            foes[0].unit.transform.position += at + Vector3.right * 500f - foes[0].Center;
            foes[1].unit.transform.position += at + Vector3.right * (20f * orga.Scale) - foes[1].Center;
            var c = (Vector3)Invoke(orga, "CrowdPoint", at, 30f * orga.Scale);
            Assert.InRange(Hydra.Flat(c, foes[1].Center), 0f, 1f);
        }

        static object Invoke(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
    }
}
