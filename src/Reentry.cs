/*
 * Takes a kaiju out of play while a black hole runs, then brings it back through one of two staged
 * return sequences and restores it at half health. Begin makes a fresh GameObject that holds this
 * component, fills in its fields and starts Run. Run hides the unit and pins it where it vanished
 * until the hole ends, then steps either Tear or Streak one frame at a time. Each sequence
 * re-checks There after every yield and ends by letting the unit go, setting released and calling
 * ReturnHealth. Run's cleanup does the same release itself only when released is still false, then
 * destroys the host object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    // A kaiju that has gone into the black hole does not stay in it. It comes
    // back: either tearing out of the same spot it vanished at, or streaking
    // down from the sky and landing. Either way it returns at half its health.
    internal sealed class Reentry : MonoBehaviour {
        /// <summary>
        /// The returning kaiju; every per-frame step goes through There before it touches this
        /// reference.
        /// </summary>
        UnitRef t;
        /// <summary>
        /// Unit reference for the Space Godzilla taking part, possibly null; the sequences read it
        /// only through Sgod, Lonely and the aim and foot helpers.
        /// </summary>
        UnitRef sgodU;
        BlackHole hole;
        /// <summary>
        /// Point where the kaiju vanished: the centre of the rift in Tear, and the point below
        /// which Streak finds the ground.
        /// </summary>
        Vector3 O;
        bool tear;      // tears back out of a rift rather than streaking in from the sky
        /// <summary>
        /// Set by Drop or by the end of Streak after they have called Let and ReturnHealth, so
        /// Run's cleanup does not release the unit or restore health a second time.
        /// </summary>
        bool released;
        /// <summary>
        /// Size multiplier for every effect, never below 0.5: ScaleOf 0.3 gives 0.5, ScaleOf 2
        /// gives 2.
        /// </summary>
        float S;

        /// <summary>
        /// True only for a living unit that has one of the five kinds that Name, Roar and
        /// ReturnHealth branch on.
        /// </summary>
        internal static bool Eligible(UnitRef t) {
            return t != null && t.unit != null && !t.Dead
                && (t.beast != null || t.hydra != null || t.gigan != null
                    || t.mothra != null || t.ext is Destoroyah);
        }

        /// <summary>
        /// Begin reads t.gigan without a null check, so t must not be null, and it does not call
        /// Eligible itself. Beast, hydra and Destoroyah use the rift (tear is true), while Gigan
        /// and Mothra streak in. The host GameObject lives only as long as the sequence, because
        /// Run destroys it on every exit path.
        /// </summary>
        internal static void Begin(UnitRef t, BlackHole hole, Vector3 at, UnitRef sgod) {
            var p = new GameObject("TAE_Reentry").AddComponent<Reentry>();
            p.t = t;
            p.hole = hole;
            p.O = at;
            p.sgodU = sgod;
            p.tear = t.gigan == null && t.mothra == null;
            p.S = Mathf.Max(0.5f, KaijuOps.ScaleOf(t));
            Plugin.Log.LogInfo("[BlackHole] " + Name(t) + " went over the horizon - and is coming back.");
            p.StartCoroutine(p.Run());
        }

        /// <summary>
        /// Any unit that matches none of the first four checks is named Destoroyah, which holds for
        /// units that passed Eligible.
        /// </summary>
        static string Name(UnitRef t) {
            if (t.beast != null) return "Godzilla";
            if (t.hydra != null) return "King Ghidorah";
            if (t.gigan != null) return "Gigan";
            if (t.mothra != null) return "Mothra";
            return "Destoroyah";
        }

        /// <summary>
        /// Once this turns false, each phase loop stops and its sequence ends with yield break.
        /// </summary>
        bool There { get { return t != null && t.unit != null && !t.Dead; } }

        SpaceGodzilla Sgod {
            get {
                // Gives the component only while that unit still lives. Callers read it again
                // before each use, so a Space Godzilla that dies partway through is not called on.
                return sgodU != null && sgodU.unit != null && !sgodU.Dead ? sgodU.sgod : null;
            }
        }

        void Hide(bool hidden) {
            var r = KaijuSqueeze.RootOf(t);
            // Changes the root only when its active state differs from the request: Hide(true)
            // turns an active root off, and Hide(false) turns an inactive root back on.
            if (r != null && r.gameObject.activeSelf == hidden) r.gameObject.SetActive(!hidden);
        }

        // The monster's own voice.
        KaijuCue Roar {
            get {
                // Tests the kinds in the same order as Name, with Destoroyah's roar as the
                // fallback.
                return t.beast != null ? KaijuCue.GodzillaRoar
                    : (t.hydra != null ? KaijuCue.GhidorahIntimidate
                    : (t.gigan != null ? KaijuCue.GiganRoar
                    : (t.mothra != null ? KaijuCue.MothraRoar : KaijuCue.DesPowerRoar)));
            }
        }

        // The roar heard from far off: slowed down and layered.
        void FarRoar(float gain) {
            // Returns without sound when the clip cannot be found. Otherwise it plays three copies
            // at O and 5 units above and below it, with gains scaled by 1, 0.7 and 0.5
            // (FarRoar(0.8) gives 0.8, 0.56 and 0.4) and a different fourth argument for each
            // copy.
            var c = Sfx.Clip(Roar);
            if (c == null) return;
            Sfx.Play(c, O, gain, 0.55f);
            Sfx.Play(c, O + Vector3.up * 5f, gain * 0.7f, 0.5f);
            Sfx.Play(c, O - Vector3.up * 5f, gain * 0.5f, 0.6f);
        }


        IEnumerator Run() {
            Hide(true);

            // Wait until the hole is over before the return begins.
            float waited = 0f;
            // Stops when the unit is gone, the hole is null or reports Over, or 15 seconds have
            // passed, so a hole that never finishes cannot keep the kaiju away. Hold keeps the
            // hidden unit pinned at O the whole time.
            while (There && hole != null && !hole.Over && waited < 15f) {
                waited += Time.deltaTime;
                KaijuOps.Hold(t, O, 0f, 0f);
                yield return null;
            }
            // Holds for a further 0.8 seconds after the hole ends, before the return starts.
            for (float w = 0f; w < 0.8f && There; w += Time.deltaTime) {
                KaijuOps.Hold(t, O, 0f, 0f);
                yield return null;
            }

            // If the unit died or was removed while hidden, only the host is destroyed and no
            // return plays.
            if (!There) { Destroy(gameObject); yield break; }

            // The sequence is stepped by hand instead of through StartCoroutine because C# does
            // not allow yield return inside a try block that has a catch clause. This lets
            // MoveNext sit inside the try while the yield stays outside it.
            System.Collections.IEnumerator e = tear ? Tear() : Streak();

            // A thrown exception here would leave the monster hidden for the rest
            // of the fight, so report it and carry on to the cleanup below.
            while (true) {
                bool more;
                // Each MoveNext runs the sequence up to its next yield, so one pass of this loop
                // is one frame of Tear or Streak, including frames of the Drop that Tear steps
                // inside itself.
                try { more = e.MoveNext(); }
                catch (Exception ex) { Plugin.WarnOnce("reentry", "Black hole return error: " + ex); break; }
                if (!more) break;
                yield return null;
            }

            // Runs after normal completion, an early yield break or a caught exception. A dead
            // unit is still shown again, but only a living, unreleased one is let go and given
            // health back.
            if (t != null && t.unit != null) {
                Hide(false);
                if (!released && !t.Dead) {
                    KaijuOps.Let(t, Vector3.zero, false);
                    ReturnHealth();
                }
            }
            Destroy(gameObject);
        }


        // The rift opens where the monster vanished, and it forces its way back
        // out through it.
        IEnumerator Tear() {
            // Horizontal facing toward Space Godzilla's aim point, or world forward when there is
            // none or the flattened vector is almost zero (squared length at most 0.001).
            Vector3 face = Sgod != null ? Behemoth.Aim(sgodU) - O : Vector3.forward;
            face.y = 0f;
            face = face.sqrMagnitude > 0.001f ? face.normalized : Vector3.forward;
            // Horizontal axis across the facing; the rift and its cracks are laid out in the plane
            // of this axis and world up.
            Vector3 side = Vector3.Cross(Vector3.up, face).normalized;
            float girth = Mathf.Max(1f, KaijuOps.Girth(t));
            // With girth 2 and S 1, H is 2 × 3.4 + 6 = 12.8, and width is 3, or 4.8 for King
            // Ghidorah.
            float H = girth * 3.4f + 6f * S;
            float width = girth * (t.hydra != null ? 2.4f : 1.5f);

            // The rift's shape, made once and kept so it does not tremble frame to frame.
            var rng = new System.Random(t.id);
            float[] jag = new float[24];
            // Each value falls in [-1, 1) and later scales an edge point by up to 25 percent.
            for (int j = 0; j < jag.Length; j++) jag[j] = (float)rng.NextDouble() * 2f - 1f;
            var cracks = new List<Vector3[]>();

            FarRoar(1f);
            var sg = Sgod;
            // Confused is called only when no other living enemy of Space Godzilla is near it (see
            // Lonely).
            if (sg != null && Lonely()) sg.Confused(2.4f);

            // 1. The rift deepens out of nothing.
            float tt = 0f;
            var second = false;
            while (tt < 2.1f && There) {
                tt += Time.deltaTime;
                KaijuOps.Hold(t, O, 0f, 0f);
                // The second, quieter far roar plays once, the first frame after 1.1 seconds of
                // this 2.1 second phase.
                if (!second && tt > 1.1f) { second = true; FarRoar(0.8f); }
                // The chance per frame is deltaTime × 3, which averages about three faint rings a
                // second.
                if (UnityEngine.Random.value < Time.deltaTime * 3f)
                    Glyphs.Ring(O, Quaternion.LookRotation(face), 0.5f * S, girth * 2f, 0.6f,
                        Pal.A(new Color(0.75f, 0.6f, 1f), 0.15f), true, 0.9f, 0f);
                yield return null;
            }
            if (!There) yield break;

            // 2. Cracks spread out of the centre of it.
            Sfx.Cue(KaijuCue.Smack, O, 1f);
            Sfx.Play(Sfx.Thump, O, 1f, 0.35f);
            ScreenFx.ShakeAt(O, 1.2f, 0.3f);
            tt = 0f;
            while (tt < 1f && There) {
                float dt = Time.deltaTime; tt += dt;
                KaijuOps.Hold(t, O, 0f, 0f);

                // A new crack is added with chance deltaTime × 16 per frame, and there are never
                // more than 14. Each crack starts 0.3 S from O and takes five steps of reach / 6,
                // turning a little at each step. With H 12.8, reach is 2.69 to 5.82, so a crack
                // spans 5/6 of that.
                if (cracks.Count < 14 && UnityEngine.Random.value < dt * 16f) {
                    var seg = new Vector3[6];
                    var d = UnityEngine.Random.insideUnitCircle.normalized;
                    seg[0] = O + (side * d.x + Vector3.up * d.y) * (0.3f * S);
                    var reach = UnityEngine.Random.Range(0.6f, 1.3f) * H * 0.35f;
                    for (int sIdx = 1; sIdx < seg.Length; sIdx++) {
                        d = (d + UnityEngine.Random.insideUnitCircle * 0.6f).normalized;
                        seg[sIdx] = seg[sIdx - 1] + (side * d.x + Vector3.up * d.y) * (reach / seg.Length);
                    }
                    cracks.Add(seg);
                    Sfx.Play(Sfx.Thump, O, 0.6f, UnityEngine.Random.Range(1.4f, 1.9f));
                    ScreenFx.ShakeAt(O, 0.4f, 0.1f);
                }
                DrawCracks(cracks, 1f);
                // The glow's outer size grows with tt over this one-second phase, from half a
                // girth to one and a half girths.
                Glyphs.Glow(O, 0.1f * S, girth * (0.5f + tt), Pal.A(new Color(0.85f, 0.75f, 1f), 0.35f), 0f, true);
                yield return null;
            }
            if (!There) yield break;

            // 3. The monster comes through it.
            Hide(false);
            Sfx.Cue(Roar, O, 1f);
            Sfx.Cue(KaijuCue.PowerBlast, O, 0.8f);
            Anime.ImpactFrames(O, new Color(0.9f, 0.85f, 1f), 2, 0.07f);
            ScreenFx.Wash(new Color(0.05f, 0f, 0.1f), 0.45f, 0.05f, 1.4f, 0.6f);
            sg = Sgod;
            if (sg != null) sg.Shocked(O, 3.4f, true);

            // Starting point 1.6 girths behind the rift. The unit is moved from here to O with
            // Fx.SS(0, 0.9, a), so it arrives before the phase ends.
            Vector3 behind = O - face * (girth * 1.6f);
            tt = 0f;
            float roarT = 0.6f;
            while (tt < 1.8f && There) {
                float dt = Time.deltaTime; tt += dt;
                float a = tt / 1.8f;
                // The opening factor follows Fx.SS(0, 1, a) and is scaled by a flicker between
                // 0.75 and 1. The flicker has five peaks over the 1.8 seconds.
                float shut = Fx.SS(0f, 1f, a) * (0.75f + 0.25f * Mathf.Abs(Mathf.Sin(a * Mathf.PI * 5f)));
                float w = width * shut;
                Vector3 c = Vector3.Lerp(behind, O, Fx.SS(0f, 0.9f, a));
                // The third and fourth Hold arguments start at up to ±6 and at −10, and both fade
                // linearly to 0 as a reaches 1.
                KaijuOps.Hold(t, c, Mathf.Sin(tt * 23f) * 6f * (1f - a), -10f * (1f - a));
                // The unit's scale goes from 0.55 to 1 about its midpoint and reaches full size
                // once a passes 0.8.
                KaijuSqueeze.Squeeze(t, Ultimate.Mid(t), Vector3.one * Mathf.Lerp(0.55f, 1f, Fx.SS(0f, 0.8f, a)), Ultimate.Mid(t));

                // The rift's height grows from 0.6 H to H over the phase while the cracks fade to
                // 60 percent.
                DrawRift(face, side, H * Mathf.Lerp(0.6f, 1f, a), w, jag, 1f);
                DrawCracks(cracks, 1f - 0.4f * a);

                // Eyeshine at the two edges of the rift.
                for (int sIdx = -1; sIdx <= 1; sIdx += 2) {
                    Vector3 eye = O + side * (sIdx * w * 0.95f)
                                + Vector3.up * (H * (t.hydra != null ? 0.2f : 0.05f) + Mathf.Sin(tt * 9f + sIdx) * 0.4f * S);
                    Glyphs.Glow(eye, 0.1f * S, 2.2f * S, Pal.A(Color.white, 0.8f), 0f, true);
                    if (UnityEngine.Random.value < dt * 20f) {
                        Glyphs.Bolt(eye, eye + (side * sIdx + UnityEngine.Random.insideUnitSphere * 0.8f).normalized
                            * UnityEngine.Random.Range(2f, 6f) * S,
                            0.08f * S, Pal.A(new Color(0.7f, 0.5f, 1f), 1f), Color.white, 0.6f * S, 1, 0.05f);
                    }
                    if (UnityEngine.Random.value < dt * 25f) {
                        Chunks.Emit(ChunkKind.Spark, eye, (side * sIdx + UnityEngine.Random.insideUnitSphere)
                            * UnityEngine.Random.Range(6f, 16f),
                            UnityEngine.Random.value < 0.5f ? Color.white : new Color(0.6f, 0.4f, 1f),
                            new Color(0.05f, 0f, 0.12f), 0.25f * S, 0.05f,
                            UnityEngine.Random.Range(0.6f, 1.4f), 4f, 0.3f);
                    }
                }

                // Chunks of the other side coming loose with it.
                if (UnityEngine.Random.value < dt * 30f) {
                    var edge = O + side * (UnityEngine.Random.Range(-1f, 1f) * w)
                             + Vector3.up * (UnityEngine.Random.Range(-0.5f, 0.5f) * H);
                    Chunks.Emit(ChunkKind.Rock, edge, (edge - O).normalized * UnityEngine.Random.Range(8f, 20f) + face * 4f,
                        new Color(0.04f, 0.02f, 0.08f), new Color(0.3f, 0.2f, 0.5f),
                        UnityEngine.Random.Range(0.3f, 0.9f) * S, 0.2f * S,
                        UnityEngine.Random.Range(0.8f, 1.6f), 2f, 0.3f);
                }

                // The first repeated roar comes 0.6 seconds in and the next 0.75 seconds later.
                // Within 1.8 seconds that gives two roars, each with a stronger shake than the
                // last.
                roarT -= dt;
                if (roarT <= 0f) {
                    roarT = 0.75f;
                    Sfx.Cue(Roar, O, 0.9f);
                    ScreenFx.ShakeAt(O, 0.8f + 0.8f * a, 0.25f);
                    Anime.BurstLines(O, Color.white, H * 1.2f, 24, 0.2f);
                }
                if (UnityEngine.Random.value < dt * 6f) Sfx.Play(Sfx.Whoosh, O, 0.8f, UnityEngine.Random.Range(0.35f, 0.5f));
                yield return null;
            }
            if (!There) yield break;

            // The final burst centres on the unit's midpoint, not on O.
            var hit = Ultimate.Mid(t);
            Anime.ImpactFrames(hit, Color.white, 4, 0.08f);
            ScreenFx.Hitstop(0.3f, 0.03f);
            Fx3D.Flash(hit, new Color(0.85f, 0.75f, 1f), 160f * S, 10f, 0.6f);
            Anime.Flare(hit, new Color(0.8f, 0.6f, 1f), 18f * S, 0.6f);
            Anime.BurstLines(hit, Color.white, H * 2.5f, 60, 0.45f);
            Glyphs.Ring(hit, Quaternion.LookRotation(face), girth, H * 1.8f, 0.5f, Pal.A(Color.white, 0.8f), true, 0.85f, 0f);
            Sfx.Cue(KaijuCue.ClashExplosion, hit, 1f);
            Sfx.Cue(Roar, hit, 1f);

            // Sixty rock chunks thrown out from random points across the full rift width, after
            // which Drop sets the unit down 0.55 seconds later.
            for (int i = 0; i < 60; i++) {
                var edge = O + side * (UnityEngine.Random.Range(-1f, 1f) * width)
                         + Vector3.up * (UnityEngine.Random.Range(-0.5f, 0.5f) * H);
                Chunks.Emit(ChunkKind.Rock, edge,
                    (edge - O + UnityEngine.Random.insideUnitSphere * 2f).normalized * UnityEngine.Random.Range(12f, 30f),
                    new Color(0.04f, 0.02f, 0.08f), new Color(0.5f, 0.4f, 0.9f),
                    UnityEngine.Random.Range(0.3f, 1.2f) * S, 0.2f * S, UnityEngine.Random.Range(1f, 2f), 8f, 0.3f);
            }

            // 4. Put down on the ground.
            var drop = Drop(face, 0.55f, false);
            while (drop.MoveNext()) yield return null;
        }

        // A long jagged crack that keeps its jag, with a dark core, white edges
        // and filaments drifting inside it.
        void DrawRift(Vector3 face, Vector3 side, float H, float w, float[] jag, float k) {
            // Walks the rift's spine from H/2 above O down to H/2 below it in 12 steps. At each
            // step it places a left and a right edge point at width w × sin(vπ), scaled by the jag
            // value, and draws a dark band between them plus white and violet edge lines back to
            // the previous points. Left and right read jag at i and i + 7, so the two edges
            // differ; at i = 6, v is 0.5 and the taper is 1. k scales every alpha.
            const int RING = 12;
            var top = O + Vector3.up * (H * 0.5f);
            var bot = top;
            for (int i = 1; i <= RING; i++) {
                float v = i / (float)RING;
                float taper = Mathf.Sin(v * Mathf.PI);                      // pinch off at the ends
                float jL = jag[i % jag.Length] * 0.25f;
                float jR = jag[(i + 7) % jag.Length] * 0.25f;
                var spine = O + Vector3.up * (H * (0.5f - v));
                var l = spine - side * (w * taper * (1f + jL));
                var r = spine + side * (w * taper * (1f + jR));
                Glyphs.Line(l, r, (H / RING) * 1.3f, Pal.A(new Color(0.01f, 0f, 0.03f), 0.92f * k), 0f, false);
                Glyphs.Line(top, l, 0.55f * S, Pal.A(Color.white, k), 0f, true);
                Glyphs.Line(bot, r, 0.55f * S, Pal.A(Color.white, k), 0f, true);
                Glyphs.Line(top, l, 2.2f * S, Pal.A(new Color(0.65f, 0.4f, 1f), 0.6f * k), 0f, true);
                Glyphs.Line(bot, r, 2.2f * S, Pal.A(new Color(0.65f, 0.4f, 1f), 0.6f * k), 0f, true);
                top = l;
                bot = r;
            }
            // Inner filaments.
            for (int f = 0; f < 10; f++) {
                // Each filament's height position drifts slowly with Time.time and wraps within
                // the rift. Its lane across the rift, in [-1, 1), stays fixed per index, and every
                // filament sits 0.3 S behind the rift plane.
                float v = Mathf.Repeat(f * 0.618f + Time.time * 0.02f, 1f);
                float taper = Mathf.Sin(v * Mathf.PI);
                float lane = Mathf.Repeat(f * 0.37f, 1f) * 2f - 1f;
                Glyphs.Glow(O + Vector3.up * (H * (0.5f - v)) + side * (lane * w * taper * 0.8f) - face * (0.3f * S),
                    0f, 0.35f * S * (0.6f + 0.4f * Mathf.Sin(Time.time * 7f + f)), Pal.A(Color.white, 0.9f * k), 0f, true);
            }
            Glyphs.Glow(O, 0.5f * S, w * 2.2f, Pal.A(new Color(0.6f, 0.35f, 1f), 0.35f * k), 0f, true);
            Vfx.Light(O, new Color(0.75f, 0.55f, 1f), H * 3f, 4f * k);
        }

        // Cracks as lines with white cores and a coloured glow.
        void DrawCracks(List<Vector3[]> cracks, float k) {
            // Each crack has six points, drawn as five segments, each with a thin white core and a
            // wider violet glow. k dims both.
            for (int i = 0; i < cracks.Count; i++) {
                var seg = cracks[i];
                for (int s = 1; s < seg.Length; s++) {
                    Glyphs.Line(seg[s - 1], seg[s], 0.18f * S, Pal.A(Color.white, 0.95f * k), 0f, true);
                    Glyphs.Line(seg[s - 1], seg[s], 0.9f * S, Pal.A(new Color(0.6f, 0.45f, 1f), 0.35f * k), 0f, true);
                }
            }
        }

        /// <summary>
        /// True only when no living enemy of Space Godzilla, other than the returning kaiju, is
        /// within r of Space Godzilla's foot by Hydra.Flat. With scale 2, r is 180; scales below 1
        /// keep r at 90. Giants are measured from their feet and other units from Center, and a
        /// missing Space Godzilla gives false.
        /// </summary>
        bool Lonely() {
            if (sgodU == null || sgodU.unit == null) return false;
            Vector3 f0 = Behemoth.Foot(sgodU);
            float r = 90f * Mathf.Max(1f, KaijuOps.ScaleOf(sgodU));
            var all = Game.Units;
            for (int i = 0; i < all.Count; i++) {
                var u = all[i];
                if (u == null || u.unit == null || u.Dead || u == t || u == sgodU) continue;
                if (!sgodU.IsEnemyOf(u)) continue;
                var f = u.Giant ? Behemoth.Foot(u) : u.Center;
                if (Hydra.Flat(f, f0) < r) return false;
            }
            return true;
        }

        // Mothra / Gigan: a star far off in the monster's own colour, then a
        // streak down to the ground and a skid to a stop.
        IEnumerator Streak() {
            // Ground point below O, found by Fx.Ground from 80 units above it.
            Vector3 g0 = Fx.Ground(O + Vector3.up * 80f, 160f, out _);
            // Horizontal direction from Space Godzilla's foot out to the return spot, or a random
            // one when there is no Space Godzilla. World forward is used if the flattened vector
            // is nearly zero.
            Vector3 away = Sgod != null ? (g0 - Behemoth.Foot(sgodU)) : UnityEngine.Random.insideUnitSphere;
            away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            // With S 1, the star appears 520 units out along that direction and 380 units up.
            var far = g0 + away * (520f * S) + Vector3.up * (380f * S);
            // The touchdown point lies 6 S further out than g0, resolved onto the ground again.
            var land = Fx.Ground(g0 + away * (6f * S) + Vector3.up * 80f, 160f, out _);

            // Gold when it is Mothra; otherwise red, which in practice means Gigan.
            var col = t.mothra != null ? new Color(1f, 0.85f, 0.45f) : new Color(1f, 0.25f, 0.3f);
            float girth = Mathf.Max(1f, KaijuOps.Girth(t));
            var sg = Sgod;
            if (sg != null) sg.Shocked(far, 3.2f, false);
            Sfx.Play(Sfx.Whoosh, g0, 0.7f, 2.2f);

            float tt = 0f;
            while (tt < 1.2f && There) {
                float dt = Time.deltaTime; tt += dt;
                KaijuOps.Hold(t, O, 0f, 0f);
                float a = tt / 1.2f;
                // The star's radius grows from 2 to 16 as a reaches 0.3 and falls back to 10 from
                // a 0.6 onward. It is scaled by S and flickers by ±25 percent.
                float r = (2f + 14f * Fx.SS(0f, 0.3f, a) - 6f * Fx.SS(0.6f, 1f, a)) * S * (1f + 0.25f * Mathf.Sin(tt * 40f));
                Glyphs.Glow(far, 0f, r * 2f, Pal.A(col, 0.7f), 0f, true);
                Glyphs.Glow(far, 0f, r * 0.7f, Pal.A(Color.white, 1f), 0f, true);
                // A rotating lens flare.
                var axw = Quaternion.AngleAxis(tt * 30f, (far - g0).normalized);
                var e = axw * Vector3.up;
                var f = axw * Vector3.Cross(Vector3.up, away);
                Glyphs.Line(far - e * r * 4f, far + e * r * 4f, r * 0.12f, Pal.A(Color.white, 0.9f), 0f, true);
                Glyphs.Line(far - f * r * 4f, far + f * r * 4f, r * 0.12f, Pal.A(Color.white, 0.9f), 0f, true);
                Glyphs.Line(far - (e + f).normalized * r * 2f, far + (e + f).normalized * r * 2f, r * 0.06f, Pal.A(col, 0.8f), 0f, true);
                Glyphs.Line(far - (e - f).normalized * r * 2f, far + (e - f).normalized * r * 2f, r * 0.06f, Pal.A(col, 0.8f), 0f, true);
                yield return null;
            }
            if (!There) yield break;

            Hide(false);
            Sfx.Cue(KaijuCue.KaijuDash, g0, 1f);
            Sfx.Cue(KaijuCue.PowerBlast, far, 0.6f);
            Anime.ImpactFrames(far, col, 1, 0.06f);

            var dir = (land - far).normalized;
            Vector3 last = far;
            tt = 0f;
            bool boom = false;
            while (tt < 0.55f && There) {
                float dt = Time.deltaTime; tt += dt;
                float a = tt / 0.55f;
                // The fraction a² (0.4 + 0.6a) is only 0.175 at a = 0.5 and 1 at a = 1, so most of
                // the distance is covered near the end. The dive ends one girth above the
                // touchdown point.
                var pos = Vector3.Lerp(far, land + Vector3.up * girth, a * a * (0.4f + 0.6f * a));
                KaijuOps.Hold(t, pos, 0f, 40f * (1f - a));
                // The trail joins the previous frame's position to this one, so it stays
                // continuous however far one frame moves.
                Glyphs.Line(last, pos, girth * 1.6f, Pal.A(col, 0.55f), 0.45f, true);
                Glyphs.Line(last, pos, girth * 0.5f, Pal.A(Color.white, 0.9f), 0.3f, true);
                Glyphs.Glow(pos, girth * 0.5f, girth * 3f, Pal.A(col, 0.6f), 0f, true);
                for (int i = 0; i < 3; i++) {
                    var aft = pos + UnityEngine.Random.insideUnitSphere * girth * 3f;
                    // Three short white streaks trail back along the dive direction from random
                    // points near the unit.
                    Glyphs.Line(aft, aft - dir * UnityEngine.Random.Range(10f, 30f) * S, 0.12f * S,
                        Pal.A(Color.white, 0.6f), 0.06f, true);
                }
                // The sonic boom goes out partway down, before the landing.
                if (!boom && a > 0.35f) {
                    // The boom fires once, on the first frame past 35 percent of the dive.
                    boom = true;
                    VfxKit.SonicBoom(pos, dir, 1f, 2.5f * S, Fx.Ground(pos).y);
                    Sfx.Play(Sfx.Thump, pos, 1f, 0.4f);
                    ScreenFx.Shake(1f, 0.3f);
                }
                last = pos;
                yield return null;
            }
            if (!There) yield break;

            Anime.ImpactFrames(land, col, 3, 0.07f);
            ScreenFx.Hitstop(0.25f, 0.03f);
            Fx3D.Flash(land, col, 140f * S, 9f, 0.5f);
            Anime.BurstLines(land, Color.white, 40f * S, 40, 0.35f);
            VfxKit.Explosion(land, 4f * S, BlastKind.Electric);
            Fx3D.DustBlast(land, 7f * S * Titans.Smoke);
            Fx.GroundCrack(land, Vector3.up, 10f * S, true, false, false);
            KaijuWorld.Hit(land, 9f * S, 120f, Vector3.down, Harm.Blunt, Blow.Crush);
            Sfx.ThrownLands(land, true);
            ScreenFx.Shake(2.2f, 0.6f);
            sg = Sgod;
            if (sg != null) sg.Shocked(land, 2.6f, true);

            // It skids along the ground and comes to a stop.
            var flat = dir; flat.y = 0f; flat = flat.sqrMagnitude > 0.001f ? flat.normalized : away;
            Vector3 s0 = land;
            var s1 = Fx.Ground(land + flat * (46f * S) + Vector3.up * 60f, 120f, out _);
            tt = 0f;
            float fx = 0f;
            while (tt < 1.3f && There) {
                float dt = Time.deltaTime; tt += dt;
                float a = tt / 1.3f;
                // Ease-out, so the skid slows to a stop: a = 0.5 already gives 0.75 of the
                // distance.
                float app = 1f - (1f - a) * (1f - a);
                // Ground height is found again every frame, so the skid follows uneven terrain.
                var pos = Fx.Ground(Vector3.Lerp(s0, s1, app) + Vector3.up * 40f, 80f, out _);
                KaijuOps.Hold(t, pos + Vector3.up * (girth * 0.7f), Mathf.Sin(tt * 30f) * 4f * (1f - a), 12f * (1f - a));
                fx -= dt;
                // Furrows, dust, sparks and ground hits come every 0.06 seconds, weakening with (1
                // − a), and stop after 92 percent of the skid.
                if (fx <= 0f && a < 0.92f) {
                    fx = 0.06f;
                    VfxKit.Furrow(pos, Vector3.up, flat, 4f * S, girth * 0.9f);
                    Fx3D.DustPuff(pos, 2.6f * S * (1f - a) * Titans.Smoke);
                    Fx3D.Sparks(pos, Vector3.up - flat, 6, 14f * (1f - a), Color.white, col, 0.05f);
                    KaijuWorld.Hit(pos, girth * 1.2f, 40f * (1f - a), Vector3.down, Harm.Blunt, Blow.Crush);
                    if (UnityEngine.Random.value < 0.3f) ScreenFx.ShakeAt(pos, 0.6f * (1f - a), 0.1f);
                }
                yield return null;
            }
            if (!There) yield break;

            // released is set before ReturnHealth so that Run's cleanup does not restore health
            // again.
            KaijuOps.Let(t, Vector3.zero, false);
            released = true;
            ReturnHealth();
            Sfx.Cue(Roar, Ultimate.Mid(t), 1f);
            Anime.BurstLines(Ultimate.Mid(t), col, 30f * S, 30, 0.3f);
            ScreenFx.Shake(1f, 0.4f);
        }

        /// <summary>
        /// Moves the unit from its midpoint to a ground point 3 S ahead along face, ending 0.8
        /// girths above it. The a² curve makes the fall speed up. Afterwards it lets the unit go
        /// with Vector3.down × 4 and the down flag, marks it released, plays the impact and
        /// restores health.
        /// </summary>
        IEnumerator Drop(Vector3 face, float seconds, bool down) {
            Vector3 from = Ultimate.Mid(t);
            Vector3 land = Fx.Ground(from + face * (3f * S) + Vector3.up * 5f);
            float girth = Mathf.Max(1f, KaijuOps.Girth(t));
            float tt = 0f;
            while (tt < seconds && There) {
                tt += Time.deltaTime;
                float a = tt / seconds;
                KaijuOps.Hold(t, Vector3.Lerp(from, land + Vector3.up * (girth * 0.8f), a * a), 0f, 0f);
                yield return null;
            }
            if (!There) yield break;
            KaijuOps.Let(t, Vector3.down * 4f, down);
            released = true;
            Fx3D.DustBlast(land, 6f * S * Titans.Smoke);
            Fx.GroundCrack(land, Vector3.up, 9f * S, false, false, false);
            KaijuWorld.Hit(land, 8f * S, 100f, Vector3.down, Harm.Blunt, Blow.Crush);
            Sfx.ThrownLands(land, true);
            ScreenFx.Shake(1.8f, 0.5f);
            ReturnHealth();
            Sfx.Cue(Roar, Ultimate.Mid(t), 1f);
            var sg = Sgod;
            if (sg != null) sg.Shocked(land, 1.6f, true);
        }


        // It comes back at half its health.
        void ReturnHealth() {
            // Calls Returned(0.5) on the first matching kind, in Name's order. A unit matching
            // none of them gets only the log line.
            if (t.beast != null) t.beast.Returned(0.5f);
            else if (t.hydra != null) t.hydra.Returned(0.5f);
            else if (t.gigan != null) t.gigan.Returned(0.5f);
            else if (t.mothra != null) t.mothra.Returned(0.5f);
            else if (t.ext is Destoroyah) ((Destoroyah)t.ext).Returned(0.5f);
            Plugin.Log.LogInfo("[BlackHole] " + Name(t) + " has come back out of it, at half its health.");
        }
    }
}
