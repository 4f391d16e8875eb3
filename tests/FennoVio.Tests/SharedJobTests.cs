/*
 * Exercises shared kaiju behaviour in a live game session held by the shared GameFixture. Each
 * test places units with Start, runs simulated time and asserts on the state that results. Tests
 * that change a Plugin setting save it first and restore it in finally, because every class in the
 * "game" collection shares this session and a leaked setting would carry into later tests. Sound
 * files are written on the fly by Wav into fresh temporary folders. RenderedRotation samples the
 * camera's rotation at draw time, where the shake can be seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FennoVio.Tests
{
    // Kaiju against kaiju, revival, corrosion, status effects, wounds, bars, soundtrack,
    // sound effects, screen effects, look, storm sky, effects and their budget, models.
    [Collection("game")]
    public class SharedJobTests
    {
        readonly GameFixture game;
        public SharedJobTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Converts a Unit into the UnitRef handle that the Combat, Corrosion, KaijuStatus and
        /// KaijuOps calls below take.
        /// </summary>
        static UnitRef Ref(Unit u) => Game.Lookup(u);

        // Places every "Name*count" of each side in its own row, starts the battle and runs a moment.
        List<Unit> Start(string red, string blue)
        {
            // Clears the field first, so the list holds only this battle's units: red in spec
            // order, then blue. For example, Start("TAE_Behemoth", "Squire*2") gives u[0] the
            // behemoth and u[1], u[2] the squires, and tests index it that way.
            game.Clear();
            var units = new List<Unit>();
            int row = 0;
            foreach (var spec in red.Split(',')) units.AddRange(game.Session.Place(Team.Red, spec, row++));
            // Rows restart at 0 so both sides line up from the same first row.
            row = 0;
            foreach (var spec in blue.Split(',')) units.AddRange(game.Session.Place(Team.Blue, spec, row++));
            // One second of settling before the battle starts, then 0.1 s so its first frames have
            // run before any test looks.
            game.Session.Run(1f);
            game.Session.StartBattle();
            game.Session.Run(0.1f);
            return units;
        }

        /// <summary>
        /// Writes a 16-bit mono PCM WAV file of a 220 Hz sine at 8000 Hz, creating its folder
        /// first, and returns the path so calls can be nested.
        /// </summary>
        static string Wav(string path, float seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // n is the number of samples: 3 s gives 24000 samples, which is 48000 data bytes.
            int rate = 8000, n = (int)(rate * seconds);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts the 36 header bytes after the size field plus the data, so
                // 3 s gives 36 + 48000 = 48036.
                w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk: a 16-byte body, format 1 (PCM), one channel, the rate, rate*2
                // bytes per second, a block align of 2 and 16 bits per sample.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(n * 2);
                // An amplitude of 8000 keeps every sample well inside the short range of ±32767.
                for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 220 * i / rate)));
            }
            return path;
        }

        // ---- 17: kaiju against kaiju
        [Fact]
        public void TwoKaijuTakeHoldOfEachOther()
        {
            var u = Start("TAE_Leviathan", "TAE_Behemoth");
            UnitRef a = Ref(u[0]), g = Ref(u[1]);
            // Passes if either kaiju holds the other at any moment within 15 s.
            Assert.True(game.RunUntil(15f, () => Combat.IsHeld(a) || Combat.IsHeld(g)));
        }

        [Fact]
        public void HoldsWaitForMaxInteractionsAndABrokenPairRests()
        {
            var u = Start("TAE_Leviathan,TAE_Mechanoid", "TAE_Behemoth,TAE_Gigan");
            // Indices follow Start's order: red TAE_Leviathan and TAE_Mechanoid, then blue
            // TAE_Behemoth and TAE_Gigan.
            UnitRef a = Ref(u[0]), k = Ref(u[1]), g = Ref(u[2]), gi = Ref(u[3]);
            int max = Plugin.MaxInteractions.Value;
            float gap = Plugin.BeamClashMinDistance.Value;
            try
            {
                Plugin.MaxInteractions.Value = 1;
                // Combat.Actor sets whose side May and Bind judge from. It is set back to null in
                // finally so no actor carries into the next test.
                Combat.Actor = a;
                Assert.True(Combat.May(g));
                Combat.Bind(g);
                Combat.Actor = k;
                Assert.False(Combat.May(gi));     // one hold runs: the cap is reached
                Plugin.MaxInteractions.Value = 2;
                Assert.True(Combat.May(gi));
                Assert.False(Combat.May(g));      // held by someone else
                Combat.Actor = g;
                Assert.False(Combat.May(k));      // a held kaiju takes hold of nobody
                // Ending a's hold frees g, but the next May from a is expected to fail while the
                // pair rests.
                Combat.EndActor(a);
                Combat.Actor = a;
                Assert.False(Combat.May(g));      // the pair rests a moment
                Plugin.BeamClashMinDistance.Value = 30f;
                // The target lies 40 away on the ground and 9 up, about 41 in space. Either way it
                // is between 30 and 50, so ClashRoom flips with the setting.
                Assert.True(Titans.ClashRoom(Vector3.zero, new Vector3(40f, 9f, 0f)));
                Plugin.BeamClashMinDistance.Value = 50f;
                Assert.False(Titans.ClashRoom(Vector3.zero, new Vector3(40f, 9f, 0f)));
            }
            finally
            {
                Combat.Actor = null;
                Plugin.MaxInteractions.Value = max;
                Plugin.BeamClashMinDistance.Value = gap;
            }
        }

        [Fact]
        public void AThrownKaijuIsHeldByItsMiddleAlongTheArcAndLandsOnTheGround()
        {
            var u = Start("TAE_Mothra", "Squire");
            game.Session.Run(1f);
            var t = Ref(u[0]);
            float start = Ultimate.Mid(t).y, low = start, high = start;
            // No actor is set while the throw runs.
            Combat.Actor = null;
            Flung.Send(t, Vector3.forward, 40f, 14f, 1.4f);
            Assert.True(Flung.Flying(t));
            // Records the lowest and highest height of the middle over the whole flight, until
            // Flying turns false or 3 s pass.
            Assert.True(game.RunUntil(3f, () =>
            {
                float y = Ultimate.Mid(t).y;
                low = Math.Min(low, y); high = Math.Max(high, y);
                return !Flung.Flying(t);
            }));
            // Held by its middle, it may sink less than 3 below where it started and must rise
            // between 4 and 30: an arc, not a drop or a launch.
            Assert.True(low > start - 3f, "dropped " + (start - low));
            Assert.True(high - start > 4f && high - start < 30f, "rose " + (high - start));
            // After a second to settle, the foot must be near the ground, below a height of 1.
            game.Session.Run(1f);
            Assert.True(Behemoth.Foot(t).y < 1f);
        }

        // ---- 24: Mothra's revival
        [Fact]
        public void MothraLastOfHerSideBringsTheFallenBack()
        {
            bool ultimates = Plugin.Ultimates.Value;
            Plugin.Ultimates.Value = false;     // her final flight would end her another way
            try
            {
                // u[0] is TAE_Mothra, u[1] and u[2] the two squires, u[3] the TAE_Behemoth.
                var u = Start("TAE_Mothra,Squire*2", "TAE_Behemoth");
                // Kills both squires with 1000 damage credited to the behemoth, leaving her the
                // last of her side.
                foreach (var s in u.Skip(1).Take(2)) s.data.healthHandler.TakeDamage(1000f, Vector3.up, u[3]);
                game.Session.Run(0.5f);
                // These tests fell a kaiju with a share of 1f (see the storm sky test). Here her
                // fall should start the revival.
                KaijuOps.Share(Ref(u[3]), Ref(u[0]), 1f);
                // Counts living Squires across the whole scene rather than in the list, because
                // the revived soldiers are new objects.
                Assert.True(game.RunUntil(30f, () => Object.FindObjectsOfType<Unit>().Count(x => x.unitBlueprint.name == "Squire" && !x.data.Dead) == 2));
                game.Session.Run(0.1f);
                // Unity's overloaded == makes a destroyed object equal null, so this checks that
                // the old bodies were destroyed.
                Assert.All(u.Skip(1).Take(2), s => Assert.True(s == null));   // the old bodies are cleared away
            }
            finally { Plugin.Ultimates.Value = ultimates; }
        }

        // ---- 25: corrosion
        [Fact]
        public void BiollantesAcidCorrodesAKaiju()
        {
            var u = Start("TAE_Biollante", "TAE_Behemoth");
            var g = Ref(u[1]);
            // Polls every corrosion zone of the blue kaiju until one meter rises above zero,
            // within 25 s.
            Assert.True(game.RunUntil(25f, () => Enumerable.Range(0, Corrosion.Zones).Any(z => Corrosion.Meter(g, z) > 0f)));
        }

        [Fact]
        public void CorrosionCutsTheKaijusBlowsAndWearsOff()
        {
            var u = Start("TAE_Behemoth", "Squire*2");
            var g = Ref(u[0]);
            Corrosion.Add(g, Corrosion.Legs, 60f);
            // The expected value splits the 0.3 into a direct half and a half spread over
            // Corrosion.Zones. Were Zones 4, it would be 1 − (0.15 + 0.0375) = 0.8125.
            Assert.Equal(1f - (0.3f * 0.5f + 0.3f / Corrosion.Zones * 0.5f), Corrosion.Output(g), 3);
            float before = u[1].data.health;
            // A 40 blow from the corroded kaiju lands scaled by Output, so the soldier loses
            // 40·Output rather than 40.
            u[1].data.healthHandler.TakeDamage(40f, Vector3.forward, u[0]);
            Assert.Equal(before - 40f * Corrosion.Output(g), u[1].data.health, 2);
            Corrosion.Add(Ref(u[2]), Corrosion.Torso, 50f);     // soldiers are not corroded
            Assert.Equal(1f, Corrosion.Output(Ref(u[2])));
            // Waits up to 20 s for all corrosion to wear off, after which Output is exactly 1
            // again.
            Assert.True(game.RunUntil(20f, () => !Corrosion.Any));
            Assert.Equal(1f, Corrosion.Output(g));
        }

        // ---- 27: status effects
        [Fact]
        public void StatusEffectsScaleBlowsThroughTheGamesDamageAndExpire()
        {
            var u = Start("TAE_Behemoth", "Squire*2");
            // g is the behemoth, u[1] the first squire and s the second.
            UnitRef g = Ref(u[0]), s = Ref(u[2]);
            var soldier = u[1].data;
            // A weakening of 0.5 on the attacker halves the blow: 40 lands as 20.
            KaijuStatus.Weaken(g, 1f, 0.5f);
            float before = soldier.health;
            soldier.healthHandler.TakeDamage(40f, Vector3.forward, u[0]);
            Assert.Equal(before - 20f, soldier.health, 2);
            // Empowered by 0.5 while beaming, on top of the weakening, the 40 lands as 30, which
            // matches 40·0.5·1.5.
            KaijuStatus.Empower(g, 1f, 0.5f);
            KaijuStatus.NoteBeam(g);
            before = soldier.health;
            soldier.healthHandler.TakeDamage(40f, Vector3.forward, u[0]);
            Assert.Equal(before - 30f, soldier.health, 2);   // weakened and empowered while beaming
            // A resistance of 0.75 on the defender cuts a squire's 40 blow to 10, which is 40·(1 −
            // 0.75).
            KaijuStatus.Resist(s, 1f, 0.75f);
            before = u[2].data.health;
            u[2].data.healthHandler.TakeDamage(40f, Vector3.forward, u[1]);
            Assert.Equal(before - 10f, u[2].data.health, 2);
            KaijuStatus.Blind(g, 1f);
            Assert.True(KaijuStatus.Blinded(g));
            // After 1.2 s the blindness and the resistance, both given 1, have run out.
            game.Session.Run(1.2f);
            Assert.False(KaijuStatus.Blinded(g));
            before = u[2].data.health;
            u[2].data.healthHandler.TakeDamage(40f, Vector3.forward, u[1]);
            // With the resistance gone, the full 40 lands.
            Assert.Equal(before - 40f, u[2].data.health, 2);
        }

        [Fact]
        public void AnExpiredResistanceDoesNotStrengthenTheNextOne()
        {
            var u = Start("TAE_Behemoth", "Squire*2");
            var s = Ref(u[2]);
            // A full resistance that has run out by 0.7 s. The long blindness keeps a status
            // record for the unit, so the stale entry is still there when the next resistance
            // arrives.
            KaijuStatus.Resist(s, 0.5f, 1f);
            KaijuStatus.Blind(s, 5f);                 // keeps the unit's record past the resistance
            game.Session.Run(0.7f);
            KaijuStatus.Resist(s, 1f, 0.25f);
            float before = u[2].data.health;
            u[2].data.healthHandler.TakeDamage(40f, Vector3.forward, u[1]);
            // The new 0.25 resistance alone must apply: 40 lands as 30, not combined with the old
            // 1.
            Assert.Equal(before - 30f, u[2].data.health, 2);
        }

        // ---- 28: wounds and bleeding
        [Fact]
        public void KaijuBlowsLeaveWoundsAndDrainingOnesBleed()
        {
            var u = Start("TAE_Hydra", "TAE_Leviathan");
            UnitRef h = Ref(u[0]), a = Ref(u[1]);
            // Waits for either fighter to carry a wound mark from their own blows.
            Assert.True(game.RunUntil(12f, () => Bleeding.Marks(h) + Bleeding.Marks(a) > 0));
            // One bleed put on a by h. Count rises to 1 and must be back at 0 after 1.5 s.
            Bleeding.Inflict(a, h, a.Center, Vector3.forward, 1f, 1f);
            Assert.Equal(1, Bleeding.Count(a));
            game.Session.Run(1.5f);
            Assert.Equal(0, Bleeding.Count(a));
        }

        // ---- 29: health bars and the ultimate bar
        [Fact]
        public void HealthBarsFollowTheKaijusHealthAndTheSetting()
        {
            var u = Start("TAE_Behemoth", "Squire");
            // Every mesh renderer under the TAE_Behemoth root; the bars are picked out of these by
            // name.
            var bars = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.transform.root.name == "TAE_Behemoth").ToList();
            // The second renderer named "bar" is taken as the health fill.
            var fill = bars.Where(r => r.name == "bar").ElementAt(1);
            var ult = bars.Single(r => r.name == "ultFill");
            game.Session.Run(0.5f);
            Assert.True(fill.enabled && ult.enabled);
            float full = fill.transform.localScale.x, ultWas = ult.transform.localScale.x;
            // Taking half his share must shrink the fill below 80% of full and grow the ultimate
            // bar.
            KaijuOps.Share(Ref(u[1]), Ref(u[0]), 0.5f);
            game.Session.Run(1f);
            Assert.True(fill.transform.localScale.x < full * 0.8f);
            Assert.True(ult.transform.localScale.x > ultWas);
            // With KaijuBars off, one short run must hide both bars. The finally turns the setting
            // back on.
            Plugin.KaijuBars.Value = false;
            try
            {
                game.Session.Run(0.1f);
                Assert.False(fill.enabled || ult.enabled);
            }
            finally { Plugin.KaijuBars.Value = true; }
        }

        // ---- 30: battle soundtrack
        [Fact]
        public void TheSoundtrackLoadsThemesBesideThePlugInAndPlaysTheLeadersTier()
        {
            // A unique temporary folder, so no files from another run can be picked up.
            string dir = Path.Combine(Path.GetTempPath(), "fennovio-themes-" + Guid.NewGuid().ToString("N"));
            // Three 3 s tier files in the folder layout that Setup is given.
            foreach (var tier in new[] { "lead", "surge-1", "climax" }) Wav(Path.Combine(dir, "KaijuThemes", "Godzilla", tier + ".wav"), 3f);
            var music = game.Session.Plugin.GetComponent<KaijuMusic>();
            // Setup is pointed at the temporary folder in place of the plug-in's own.
            music.Setup((Plugin)game.Session.Plugin, dir);
            game.Session.Run(0.5f);
            var u = Start("TAE_Behemoth", "Squire*3");
            // The last AudioSource on the plug-in object is taken as the soundtrack's.
            var source = game.Session.Plugin.GetComponents<AudioSource>().Last();
            game.Session.Run(1f);
            // Without a moment, nothing may play during the first second.
            Assert.False(source.isPlaying);
            // The moment must start the peak tier, so the clip playing is named "climax".
            KaijuMusic.Moment(Ref(u[0]));            // a great moment of his: his theme at its peak
            Assert.True(game.RunUntil(3f, () => source.isPlaying));
            Assert.Equal("climax", source.clip.name);
            // Clearing the battle must stop the music within 5 s.
            game.Clear();
            Assert.True(game.RunUntil(5f, () => !source.isPlaying));
        }

        // ---- 31: sound effects
        [Fact]
        public void KaijuPlaySynthesisedSoundsAndTheirVoicesFromThePlugInFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fennovio-voice-" + Guid.NewGuid().ToString("N"));
            // Only voice files are written here. The other names looked for below (thump, whoosh,
            // tae_…) must come from sounds the code synthesises itself.
            foreach (var n in new[] { "behemoth_intro", "godzilla_roar2", "godzilla_growl1", "godzilla_growl2", "stomp", "ground_impact1", "ground_impact2" })
                Wav(Path.Combine(dir, n + ".wav"), 0.5f);
            // The finally points LoadCalls back at voice/kaiju beside the plug-in assembly, so
            // later tests hear the usual files.
            Sfx.LoadCalls(dir);
            try
            {
                var heard = new HashSet<string>();
                var u = Start("TAE_Behemoth", "Squire*4");
                // Samples every playing AudioSource until one clip from each group has been heard
                // or 8 s pass. The result is not asserted here; the two Contains checks below are.
                game.RunUntil(8f, () =>
                {
                    foreach (var a in Object.FindObjectsOfType<AudioSource>())
                        if (a.isPlaying && a.clip != null) heard.Add(a.clip.name);
                    return heard.Overlaps(new[] { "behemoth_intro", "godzilla_roar2", "godzilla_growl1", "godzilla_growl2", "stomp" })
                        && heard.Overlaps(new[] { "thump", "whoosh", "fireburst", "tae_crunch", "tae_boom", "tae_be_ray" });
                });
                Assert.Contains(heard, n => n.StartsWith("godzilla_") || n == "behemoth_intro" || n == "stomp");
                Assert.Contains(heard, n => n == "thump" || n == "whoosh" || n.StartsWith("tae_") || n == "fireburst");
            }
            finally { Sfx.LoadCalls(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "voice", "kaiju")); }
        }

        // ---- 32: screen effects
        [Fact]
        public void HeavyBlowsStopTimeAndShakeTheCameraThenBothSettle()
        {
            var cam = Camera.main;
            // The shake is looked for in the rotation that RenderedRotation records just before
            // drawing, not in the transform read between frames.
            var seen = cam.gameObject.AddComponent<RenderedRotation>();
            bool showdowns = Plugin.Showdowns.Value;
            Plugin.Showdowns.Value = false;      // the opening showdown slows time too
            try
            {
                var u = Start("TAE_Leviathan", "TAE_Behemoth");
                var rest = cam.transform.rotation;
                bool slowed = false, shaken = false;
                game.RunUntil(10f, () =>
                {
                    // Hit stop counts once timeScale falls below 0.1. Both flags latch, so the two
                    // effects need not overlap.
                    slowed |= Time.timeScale < 0.1f;
                    shaken |= Quaternion.Angle(seen.At, rest) > 0.01f;
                    return slowed && shaken;
                });
                Assert.True(slowed && shaken);
                // Clearing must put back a timeScale of 1, a zero camera kick and exactly the
                // resting rotation.
                game.Clear();
                Assert.Equal(1f, Time.timeScale);
                Assert.Equal(Vector3.zero, CamKick.offset);
                Assert.Equal(rest, cam.transform.rotation);
            }
            finally { Object.Destroy(seen); Plugin.Showdowns.Value = showdowns; }
        }

        [Fact]
        public void ScreenSettingsTurnTheirEffectsOff()
        {
            Start("Squire", "Squire");
            // A point 20 ahead of the camera, so the impact is in view.
            var at = Camera.main.transform.position + Camera.main.transform.forward * 20f;
            bool stop = Plugin.HitStop.Value, shake = Plugin.Shake.Value, frames = Plugin.ImpactFrames.Value;
            try
            {
                // With all three settings off, the impact must leave time, the camera kick and the
                // TAE_Screen renderers untouched.
                Plugin.HitStop.Value = false; Plugin.Shake.Value = false; Plugin.ImpactFrames.Value = false;
                game.Session.Run(1f);
                ScreenFx.Impact(at, Element.Still, 1f, true);
                game.Session.Run(0.02f);
                Assert.Equal(1f, Time.timeScale);
                Assert.Equal(Vector3.zero, CamKick.offset);
                Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), r => r.enabled && r.transform.root.name == "TAE_Screen");
                // With all three on, within 0.02 s time runs below half speed, the camera is
                // kicked and a screen mesh shows.
                Plugin.HitStop.Value = true; Plugin.Shake.Value = true; Plugin.ImpactFrames.Value = true;
                game.Session.Run(1f);
                ScreenFx.Impact(at, Element.Still, 1f, true);
                game.Session.Run(0.02f);
                Assert.True(Time.timeScale < 0.5f);
                Assert.NotEqual(Vector3.zero, CamKick.offset);
                Assert.Contains(Object.FindObjectsOfType<MeshRenderer>(), r => r.enabled && r.transform.root.name == "TAE_Screen");
                // A second later time must be back at normal speed.
                game.Session.Run(1f);
                Assert.Equal(1f, Time.timeScale);
            }
            finally { Plugin.HitStop.Value = stop; Plugin.Shake.Value = shake; Plugin.ImpactFrames.Value = frames; }
        }

        // ---- 33: look
        [Fact]
        public void KaijuAreLitInTrueColoursAndEffectLightsFollowTheirSetting()
        {
            // MB.Linear must be on exactly when TrueColors is set and the project renders in
            // linear colour space.
            Assert.Equal(Plugin.TrueColors.Value && QualitySettings.activeColorSpace == ColorSpace.Linear, MB.Linear);
            var u = Start("TAE_Mechanoid,TAE_Hydra", "TAE_Behemoth");
            Assert.Contains(Object.FindObjectsOfType<MeshRenderer>(), r => r.transform.root.name == "TAE_Mechanoid"
                && r.sharedMaterial != null && r.sharedMaterial.name == "FennoVio lit kaiju");
            bool lights = Plugin.Lights.Value;
            try
            {
                int most = 0;
                // The predicate is always false, so the loop runs the full 4 s and records the
                // most effect lights lit at once.
                game.RunUntil(4f, () => { most = Math.Max(most, Lit()); return false; });
                // At least one light, and never more than Vfx.LightCap.
                Assert.InRange(most, 1, Vfx.LightCap);
                Plugin.Lights.Value = false;
                game.Session.Run(1f);
                // With lights off and a second to settle, no sample in the next 3 s may find one
                // lit.
                game.RunUntil(3f, () => { Assert.Equal(0, Lit()); return false; });
            }
            finally { Plugin.Lights.Value = lights; }
        }

        /// <summary>
        /// Counts enabled lights named TAE_Light.
        /// </summary>
        static int Lit() => Object.FindObjectsOfType<Light>().Count(l => l.enabled && l.name == "TAE_Light");

        // ---- 34: storm sky
        [Fact]
        public void HydrasUltimateDarkensTheSkyAndItClearsWhenHeFalls()
        {
            // Kept so the ambient light can be compared once the sky clears.
            var ambient = RenderSettings.ambientLight;
            var u = Start("TAE_Hydra", "TAE_Behemoth");
            var h = Ref(u[0]);
            BattleClock.Seconds = 25f;       // below half health 25 s into a battle, his ultimate comes
            // Takes 0.6 of his share, putting him below half health.
            KaijuOps.Share(Ref(u[1]), h, 0.6f);
            Assert.True(game.RunUntil(12f, () => Object.FindObjectOfType<StormSky>() != null));
            // Darker means the summed RGB falls below 80% of before; a sum of 0.6 must drop under
            // 0.48.
            Assert.True(game.RunUntil(4f, () => Sum(RenderSettings.ambientLight) < Sum(ambient) * 0.8f));
            // A share of 1 fells him. The storm must go and the ambient light return to exactly
            // its old value.
            KaijuOps.Share(Ref(u[1]), h, 1f);
            Assert.True(game.RunUntil(15f, () => Object.FindObjectOfType<StormSky>() == null));
            Assert.Equal(ambient, RenderSettings.ambientLight);
        }

        static float Sum(Color c) => c.r + c.g + c.b;

        // ---- 35: effects and their budget
        [Fact]
        public void BlowsMakeEffectsWithinTheBudgetOfTheQuality()
        {
            string quality = Plugin.VfxQualityCfg.Value;
            try
            {
                // Low must give some pieces and High over 1.5 times as many: 10 on Low needs more
                // than 15 on High.
                int low = Pieces("Low"), high = Pieces("High");
                Assert.True(low > 0 && high > low * 1.5f, "low " + low + ", high " + high);
                // With 3D effects off even High makes none. The finally restores the quality and
                // turns Effects3D back on.
                Plugin.Effects3D.Value = false;
                Assert.Equal(0, Pieces("High"));
            }
            finally { Plugin.VfxQualityCfg.Value = quality; Plugin.Effects3D.Value = true; }
        }

        // The pieces a few heavy blows give off at a point before the camera.
        int Pieces(string quality)
        {
            // The quality is set before the battle is placed.
            Plugin.VfxQualityCfg.Value = quality;
            Start("Squire", "Squire");
            game.Session.Run(1.1f);
            var at = new Vector3(0f, 0f, -5f);
            // Pieces are the rise in Chunk across five crash impacts, and the total must stay
            // between 0 and the cap.
            int before = Chunk();
            for (int i = 0; i < 5; i++) VfxKit.Impact(at, Vector3.down * 20f, 2f, GroundHit.Crash);
            Assert.InRange(Chunk(), 0, Vfx.ChunkCap);
            return Chunk() - before;
        }

        /// <summary>
        /// Chunks.Fill is a fraction of Vfx.ChunkCap, rounded to a count: a fill of 0.25 with a cap
        /// of 400 gives 100.
        /// </summary>
        static int Chunk() => Mathf.RoundToInt(Chunks.Fill * Vfx.ChunkCap);

        [Fact]
        public void AGlowIsAWholeDiscWithNoNotchesAtItsRim()
        {
            // The odd offset makes the position unlikely to equal any other entry, so IndexOf
            // finds this glow's own.
            var at = Camera.main.transform.position + Camera.main.transform.forward * 20f + new Vector3(0.123f, 0.456f, 0.789f);
            Glyphs.Glow(at, 3f, 3f, Color.white, 1f, false);
            game.Session.Run(0.02f);
            var mb = GameFixture.Field<MB>(Glyphs.Runner, "alp");
            // c0 is the first entry equal to at, and it must be found.
            int c0 = mb.v.IndexOf(at), tris = 0;
            Assert.True(c0 >= 0);
            // Its centre, 12 inner and 12 rim vertices make 12 fan, 12 inner-to-rim and 12 rim-to-rim triangles.
            for (int i = 0; i < mb.t.Count; i++)
                if (mb.t[i] >= c0 && mb.t[i] <= c0 + 24) tris++;
            // Only entries from c0 to c0 + 24, this glow's 25, are counted, and they must come to
            // 36 × 3 = 108. A notch at the rim would leave fewer.
            Assert.Equal(36 * 3, tris);
        }

        // ---- 36: models
        [Fact]
        public void KaijuWearTheirModelsAndMoveThem()
        {
            var u = Start("TAE_Behemoth,TAE_Mechanoid", "Squire*4");
            // Transforms whose names carry the model's bone prefix under the TAE_Behemoth root.
            var bones = Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("Godzilla_") && t.root.name == "TAE_Behemoth").ToList();
            Assert.Contains(bones, b => b.name == "Godzilla_torso");
            // Positions are taken now, and after 2 s at least one bone must have moved more than
            // 0.05.
            var was = bones.Select(b => b.position).ToList();
            game.Session.Run(2f);
            Assert.Contains(bones.Select((b, i) => (b.position - was[i]).magnitude), d => d > 0.05f);
            // The TAE_Mechanoid must show a mesh whose name carries its model's prefix.
            Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), f => f.transform.root.name == "TAE_Mechanoid"
                && f.sharedMesh != null && f.sharedMesh.name.StartsWith("Kiryu_"));
        }
    }

    // Reads the main camera's rotation as the frame is drawn (after CamKick composes its shake).
    public class RenderedRotation : MonoBehaviour
    {
        public Quaternion At = Quaternion.identity;
        /// <summary>
        /// Unity calls OnPreRender only on components of a Camera's GameObject, which is why the
        /// test adds this to Camera.main.
        /// </summary>
        void OnPreRender() { At = transform.rotation; }
    }
}
