/*
 * Drives one kaiju's vines and wrestling from frame to frame. PoseVine builds an 11-point chain
 * per vine from the targets that VineTo stores, bounds it by reach, ground and body, poses the
 * link, head and jaw bones, then calls Trail for a speed-based ribbon. A wrestle opens with
 * WrestleBy, is kept alive only while WrestleRun or WrestlePose keep refreshing wrestledAt, and
 * ends through WrestleEnd, WrestleTorn or WrestleWon. BeginDeath freezes combat state and hands a
 * death sequence to DeathRun, which steps it frame by frame and finally kills the host unit.
 * Fling, surfacing, roar and acid helpers share the same pose fields: headAim, jawWant, under and
 * contract.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// Reads tipWant, mouthDir, jawWant, stiff, bend and slither as set by VineTo and Claim,
        /// and writes the chain points p, headRot, headAt, jaw and flash back onto the vine.
        /// </summary>
        private void PoseVine(Vine v, float dt)
        {
            int k = v.k;
            float[] seg = segRest[k];
            float vLen = vineRest[k] * S;
            Vector3 b = VineBase(k);
            Vector3 dir = VineOut(k);
            Vector3 tip = v.tipWant;
            // The tip may reach at most 97% of the scaled rest length, times reachK, and up to 20%
            // more when fully rooted. With vLen 10, reachK 1 and rootedK 0, extend is 9.7, so a
            // target 20 away is pulled back along dd to 9.7.
            float extend = vLen * 0.97f * v.reachK * (1f + 0.2f * rootedK);
            Vector3 dd = tip - b;
            float d = dd.magnitude;
            if (d > extend)
            {
                tip = b + dd * (extend / d);
                d = extend;
            }

            // While the vine is not rising, its floor sinks by how far the body is underground
            // plus deadSink, so buried or dying vines may drop below the ground line.
            float sink = v.rising ? 0f : under * 17.785f * S + deadSink;
            float floor = groundY + 0.6f * S - sink;
            if (tip.y < floor)
            {
                tip.y = floor;
            }

            // Falls back to the base-to-tip direction, then to VineOut when the tip sits on the
            // base.
            Vector3 mouth = v.mouthDir.sqrMagnitude > 0.0001f
                ? v.mouthDir.normalized
                : (d > 0.001f ? dd / d : dir);
            // drop is how far the wanted tip lies from the rest tip; it is spread along the chain
            // below by weight f^1.3, so the base keeps its rest place and the tip takes the whole
            // offset.
            Vector3 drop = tip - VineRest(k, 10);
            float t = Time.time;

            // a cross-direction for the thrash, kept across the frame so the
            // wave does not twist the vine as it travels
            Vector3 along = d > 0.001f ? dd / d : dir;
            Vector3 perp0 = Vector3.Cross(Vector3.up, along);
            perp0 = perp0.sqrMagnitude > 0.0001f ? perp0.normalized : right;
            Vector3 perp1 = Vector3.Cross(along, perp0);
            float thrash = v.slither * S;

            for (int i = 0; i < 11; i++)
            {
                // f runs from 0 at the base to 1 at the tip in steps of 0.1; bend peaks at f = 0.5
                // through sin(pi f).
                float f = i / 10f;
                Vector3 want = VineRest(k, i)
                    + drop * Mathf.Pow(f, 1.3f)
                    + v.bend * (S * Mathf.Sin(Mathf.PI * f));
                // The pull toward the ground is 0 at the base, peaks at 0.85 near f = 0.42 and is
                // back to 0 from f of about 0.83, so the tip is left free.
                if (v.low && i > 0)
                {
                    // dragged along the ground
                    want.y = Mathf.Lerp(want.y, groundY + 1.2f * S - sink,
                        Mathf.Sin(Mathf.PI * Mathf.Min(1f, f * 1.2f)) * 0.85f);
                }

                // The thrash envelope is 0 at the base and rises through the middle; at the tip
                // sin(pi) is 0, so only the 0.15 * f term remains and the tip still moves at 15%
                // amplitude.
                float fade = Mathf.Pow(
                    Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Min(1f, f * 1.1f))),
                    0.7f) + 0.15f * f;
                // Subtracting f * 7 makes the wave travel toward the tip, and k * 1.9 keeps vines
                // out of step with one another.
                float ph = t * v.waveSpeed - f * 7f + k * 1.9f;
                want += (perp0 * Mathf.Sin(ph)
                        + perp1 * (0.55f * Mathf.Sin(ph * 0.73f + 1.3f)))
                    * (thrash * fade);
                // The first point always sits on the base, whatever was computed for it.
                if (i == 0)
                {
                    v.p[0] = b;
                    continue;
                }

                // On the first pose the chain snaps straight to its targets; after that it eases
                // toward them.
                if (!v.@set)
                {
                    v.p[i] = want;
                }
                else
                {
                    // Grip runs from 24 at the base to 7 at the tip, scaled by stiff, so a
                    // stiffer vine follows its target faster.
                    float grip = v.stiff * Mathf.Lerp(24f, 7f, f);
                    v.p[i] = Vector3.Lerp(v.p[i], want, Damp(grip, dt));
                }
            }
            v.@set = true;
            // A single bad coordinate resets the whole chain to rest before it reaches Fabrik, so
            // the error cannot spread into later frames.
            for (int i = 0; i < 11; i++)
            {
                if (float.IsNaN(v.p[i].x) || float.IsNaN(v.p[i].y) || float.IsNaN(v.p[i].z)
                    || float.IsInfinity(v.p[i].x) || float.IsInfinity(v.p[i].y)
                    || float.IsInfinity(v.p[i].z))
                {
                    for (int j = 0; j < 11; j++)
                    {
                        v.p[j] = VineRest(k, j);
                    }
                    Plugin.WarnOnce(
                        "bivinenan",
                        "Biollante: a vine's pose was not a number; it was put back to its rest shape.");
                    break;
                }
            }

            // Fabrik gets the chain, the base, the per-link lengths and the chain's own current
            // last point as its goal.
            Fabrik(v.p, b, seg, S, v.p[10]);

            // back up from the body
            Vector3 bu = RootPos;
            for (int i = 1; i < 11; i++)
            {
                // This floor is 0.1 * S below the tip floor used above, so links get a little more
                // room than the tip.
                float fy = groundY + 0.5f * S - sink;
                if (v.p[i].y < fy)
                {
                    v.p[i].y = fy;
                }

                // From the third point on, links lower than 12.785 * S above RootPos and
                // horizontally closer than 4.4728 * S to it are pushed out to that radius at the
                // same height; a point almost exactly on the vertical axis is left alone, since it
                // has no direction to push along.
                if (i >= 2 && v.p[i].y < bu.y + 12.785f * S)
                {
                    Vector3 flat = v.p[i] - bu;
                    flat.y = 0f;
                    float r = 4.4728f * S;
                    if (flat.sqrMagnitude < r * r && flat.sqrMagnitude > 0.000001f)
                    {
                        Vector3 back = flat.normalized * r;
                        v.p[i] = new Vector3(bu.x + back.x, v.p[i].y, bu.z + back.z);
                    }
                }
            }
            // The ground and body pushes can stretch or squash links, so lengths are restored
            // afterwards.
            ToLength(v.p, seg, S);

            // A severed vine shows 3 links, growing with regrow. At regrow 0.5 that is 3 + 4 = 7
            // links, capped at 10.
            int visLinks = v.severed
                ? Mathf.Clamp(3 + Mathf.FloorToInt(v.regrow * 8f), 3, 10)
                : 10;
            Vector3 out1 = Vector3.up;
            float girth = (1f + 0.25f * v.flash) * S;
            string pre = "V" + k + "_";
            Quaternion seg11 = Quaternion.identity;
            // Links past the visible count are collapsed to a scale of 0.001 * S at this point
            // instead of being switched off.
            Vector3 hidden = v.p[visLinks];
            for (int i = 0; i < 10; i++)
            {
                if (i < visLinks)
                {
                    Vector3 dv = v.p[i + 1] - v.p[i];
                    Vector3 f = dv.sqrMagnitude > 1e-8f ? dv.normalized : dir;
                    // Each link's up vector is derived from the previous one through Carry,
                    // starting from world up, and is used as the LookRotation up so the roll
                    // carries on from link to link.
                    out1 = Carry(out1, f);
                    seg11 = Quaternion.LookRotation(f, out1);
                    // The last visible link of a severed vine pulses between 0.6 and 1.35 girth;
                    // PingPong over regrow * 6 makes three full swings as regrow goes from 0 to 1,
                    // so regrow 0.25 gives 1.5, then 0.5, then a girth factor of 0.975.
                    float swellHere = v.severed && i >= visLinks - 1
                        ? Mathf.Lerp(0.6f, 1.35f,
                            Mathf.PingPong(v.regrow * 6f, 1f))
                        : 1f;
                    skin.Pose(
                        pre + i, v.p[i], seg11,
                        new Vector3(girth * swellHere, girth * swellHere, S));
                }
                else
                {
                    skin.Pose(pre + i, hidden, seg11, Vector3.one * (0.001f * S));
                }
            }

            // the mouth up front, swung toward its mark and eased over
            Vector3 fwdN = (v.p[10] - v.p[9]).normalized;
            // The head may turn at most 80 degrees from the last link; at 120 degrees the slerp
            // fraction is 80/120, which lands exactly on 80.
            float head = Vector3.Angle(fwdN, mouth);
            if (head > 80f)
            {
                mouth = Vector3.Slerp(fwdN, mouth, 80f / head).normalized;
            }

            Vector3 fh = Carry(out1, mouth);
            Quaternion headRot = Quaternion.LookRotation(mouth, fh) * headRoll[k];
            // A severed vine's head is shrunk to almost nothing; a lost head grows back from 0.03
            // to full size through Fx.SS(0.2, 1, regrow).
            float hs = v.severed
                ? 0.001f
                : v.headGone ? Mathf.Lerp(0.03f, 1f, Fx.SS(0.2f, 1f, v.regrow)) : 1f;
            Vector3 headSc = Vector3.one * (hs * S);
            // With acid 1 and swell 0, puff is 0.12, widening the head by 12% and heightening it
            // by 9.6%.
            float puff = 0.12f * v.acid + v.swell;
            headSc.x *= 1f + puff;
            headSc.y *= 1f + 0.8f * puff;
            Vector3 headAt = v.severed ? hidden : v.p[10];
            skin.Pose(pre + "10", headAt, headRot, headSc);
            // headRot and headAt are stored for WrestleRun, which aims mouths from headAt, and for
            // WrestlePose, which sparks there.
            v.headRot = headRot;
            v.headAt = headAt;

            // Following the TRS, column 3 of headBox is the jaw's world position, so it scales
            // with the head's puff as well.
            v.jaw = Mathf.Lerp(v.jaw, Mathf.Clamp01(v.jawWant), Damp(18f, dt));
            // how the stand sits on the head, turned into world space so the
            // jaw keeps its place when the head changes how it is aimed
            Matrix4x4 headBox = Matrix4x4.TRS(headAt, headRot, headSc)
                * jawRel[k];
            Transform jaw = skin.Bone(pre + "jaw");
            jaw.position = headBox.GetColumn(3);
            // At jaw 1 no extra turn is added to the jawRel pose; at jaw 0 the jaw is turned by
            // -0.92 times BiVineGape[k] about its local x axis.
            jaw.rotation = headRot * Quaternion.LookRotation(
                    jawRel[k].GetColumn(2), jawRel[k].GetColumn(1))
                * Quaternion.Euler(-BiVineGape[k] * 0.92f * (1f - v.jaw), 0f, 0f);
            jaw.localScale = headSc;
            // A full flash of 1 fades out in 0.25 seconds, taking the extra 25% girth with it.
            v.flash = Mathf.MoveTowards(v.flash, 0f, dt * 4f);

            Trail(v, dt);
        }
        /// <summary>
        /// Samples the vine's end into the ring buffer v.trail every frame and draws a ribbon along
        /// the stored points only when the end is moving fast.
        /// </summary>
        private void Trail(Vine v, float dt)
        {
            // Without a head, the ninth point stands in for the mouth.
            Vector3 tipAt = v.severed || v.headGone
                ? v.p[9]
                : v.MouthAt;
            // The slot before trailI is the newest sample, so tipV is the distance moved since the
            // last frame divided by dt; it stays 0 until at least one sample exists.
            float tipV = dt > 0.00001f && v.trailN > 0
                ? (tipAt - v.trail[(v.trailI + v.trail.Length - 1) % v.trail.Length]).magnitude / dt
                : 0f;
            v.trail[v.trailI] = tipAt;
            v.trailI = (v.trailI + 1) % v.trail.Length;
            if (v.trailN < v.trail.Length)
            {
                v.trailN++;
            }

            // With S = 1 the target is 0 below 18 units per second and 1 from 48; at 33 it is 0.5.
            // It rises at rate 30 but falls at rate 8, so the ribbon fades more slowly than it
            // appears.
            v.trailK = Mathf.Lerp(v.trailK,
                Mathf.Clamp01((tipV - 18f * S) / (30f * S)),
                Damp(tipV > 18f * S ? 30f : 8f, dt));
            if (v.trailK < 0.05f || v.trailN < 3 || under > 0.5f)
            {
                return;
            }

            int b = Glyphs.RibbonBegin();
            int n = v.trailN;
            for (int j = 0; j < n; j++)
            {
                // Adding two buffer lengths keeps the index non-negative, since trailI - n is
                // never below -length; j = 0 is the oldest sample.
                int at = (v.trailI - n + j + v.trail.Length * 2) % v.trail.Length;
                // n is at least 3 here, so the division is safe; width grows from 0.25 * S at the
                // oldest point to 1.35 * S at the newest.
                float fa = j / (n - 1f);
                Glyphs.RibbonPoint(v.trail[at],
                    (0.25f + 1.1f * fa) * S, fa);
            }
            Glyphs.RibbonEnd(b,
                Pal.A(new Color(0.85f, 0.95f, 0.75f), 0.45f * v.trailK),
                0f, true, 0f);
        }
        /// <summary>
        /// The death cue plays only on the first call, and the early return below keeps any later
        /// call from doing anything else.
        /// </summary>
        private void BeginDeath(UnitRef by)
        {
            if (!dying && !dead)
            {
                calls.Play(KaijuCue.BioDeath, C, 0.1f, 1f);
            }

            if (dying || dead)
            {
                return;
            }

            // With no killer given, the last hitter is credited if that hit landed under 3 seconds
            // ago.
            if (by == null && lastHitBy != null
                && Time.time - lastHitAt < 3f)
            {
                by = lastHitBy;
            }

            // Every running routine is stopped before the death sequence starts, so the sequence
            // is the only coroutine afterwards.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            Combat.EndActor(u);
            dying = true;
            deathT = 0f;
            busy = true;
            headBusy = false;
            under = 0f;
            deathHold = true;
            hp = 0f;
            vel = Vector3.zero;
            skidVel = Vector3.zero;
            fieldUntil = -100f;
            // Active growths end in a stagger: growth 0 by 0.5 seconds from now, growth 1 by 0.7,
            // growth 3 by 1.1; growths that would end sooner keep their own time.
            for (int i = 0; i < growths.Count; i++)
            {
                if (growths[i].on)
                {
                    growths[i].until = Mathf.Min(growths[i].until,
                        Time.time + 0.5f + 0.2f * i);
                }
            }

            try
            {
                // The host unit is held at 1 health or more while the death sequence runs;
                // DeathRun kills it at the very end.
                if (u != null && u.unit != null && !u.Dead)
                {
                    u.Health = Mathf.Max(1f, u.Health);
                }
            }
            catch (System.Exception)
            {
            }

            // ReturnToNature supplies the steps; DeathRun runs them.
            StartCoroutine(DeathRun(ReturnToNature()));
        }
        private IEnumerator DeathRun(IEnumerator seq)
        {
            // The sequence may yield routines of its own; Step runs them in its place.
            var stack = new Stack<IEnumerator>();
            stack.Push(seq);
            for (; ; )
            {
                // Each step runs with Combat.Actor set to this kaiju, and the previous actor is
                // put back in finally even when a step throws.
                bool more;
                UnitRef were = Combat.Actor;
                Combat.Actor = u;
                try
                {
                    more = Combat.Step(stack);
                }
                catch (System.Exception e)
                {
                    Plugin.WarnOnce("bideath", "Biollante error (death): " + e);
                    more = false;
                }
                finally
                {
                    Combat.Actor = were;
                }

                if (!more)
                {
                    break;
                }

                yield return null;
            }

            // Only once the sequence is over does the kaiju count as dead, its field is cleared
            // and its root object is hidden.
            dying = false;
            dead = true;
            deathHold = false;
            takeRaw = true;
            ClearField();
            if (root != null)
            {
                root.gameObject.SetActive(false);
            }

            try
            {
                // The host is set to 1 health and then given a million damage pointing down,
                // crediting itself as the source.
                if (u != null && u.unit != null && !u.Dead)
                {
                    u.Health = 1f;
                    u.Damage(1000000f, Vector3.down, u);
                }
            }
            catch (System.Exception e)
            {
                Plugin.WarnOnce("bideath2",
                    "Could not finish Biollante's host: " + e.Message);
            }
        }
        /// <summary>
        /// k from 0 to 1 sets how strong the roar is; pain roars sway the head faster, at 16
        /// against 9, and wider, at 2.8 against 1.2 times S.
        /// </summary>
        private void RoarPose(float k, bool pain)
        {
            headBusy = true;
            float wob = Time.time * (pain ? 16f : 9f);
            headAim = neckPos + fwd * (4f * S) + Vector3.up * (14f * S)
                + right * (Mathf.Sin(wob) * (pain ? 2.8f : 1.2f) * S);
            headLift = 1.1f * k;
            headReach = -0.55f * k;
            jawWant = k;
            coreWant = 0.6f + 0.7f * k;
            // contract is only raised here, never lowered.
            contract = Mathf.Max(contract, (pain ? 0.6f : 0.25f) * k);
            // About 12 * k puffs a second come from the mouth, and rings about 5 a second but only
            // above k 0.6.
            if (!headGone && Random.value < Time.deltaTime * 12f * k)
            {
                Fx3D.Puff(Mouth, HeadDir * 4f + Vector3.up, 0.6f * S, 2.4f * S,
                    1.1f, BiPal.Vapor, BiPal.VaporEnd, false);
            }
            if (!headGone && k > 0.6f && Random.value < Time.deltaTime * 5f)
            {
                Fx.Ring(Mouth, Fx.Rot(HeadDir, Vector3.up), 0.6f * S,
                    9f * S, 0.4f, Pal.A(Color.white, 0.3f * k), true, true);
            }
        }
        /// <summary>
        /// Severs the first unsevered vine in prefer, else the first unsevered of vines 0 to 3,
        /// with the hit coming from the given point; it returns false when it finds none.
        /// </summary>
        private bool RipOne(Vector3 from, List<Vine> prefer)
        {
            Vine victim = null;
            if (prefer != null)
            {
                for (int i = 0; i < prefer.Count && victim == null; i++)
                {
                    if (!prefer[i].severed)
                    {
                        victim = prefer[i];
                    }
                }
            }

            for (int tries = 0; tries < 4 && victim == null; tries++)
            {
                if (!vines[tries].severed)
                {
                    victim = vines[tries];
                }
            }

            if (victim == null)
            {
                return false;
            }

            // The hit effects sit at the middle point of the chain.
            Vector3 at = victim.p[5];
            victim.claimed = false;
            VfxKit.Strike(at, Flat(at - from) + Vector3.up * 0.3f,
                2.2f * S, BiPal.Sap);
            Fx3D.Sparks(at, Vector3.up, 10, 9f, BiPal.Tooth,
                BiPal.Crimson, 0.06f);
            SeverVine(victim, from);
            calls.Play(KaijuCue.Smack, at, 0.05f, 1f);
            ScreenFx.Hitstop(0.06f, 0.05f);
            ScreenFx.Shake(1f, 0.3f);
            return true;
        }
        /// <summary>
        /// Each call picks the first vine in crew that is not severed at that moment.
        /// </summary>
        private void RipTwo(Vector3 from)
        {
            RipOne(from, crew);
            RipOne(from, crew);
        }
        internal float WrestleGap
        {
            get
            {
                return 16.591f * S;
            }
        }
        /// <summary>
        /// Stricter than WrestleBy, which also accepts a busy kaiju by interrupting it and does not
        /// check vinesBoundUntil; under exactly 0.1 passes WrestleBy but fails here.
        /// </summary>
        internal bool WrestleReady
        {
            get
            {
                return Fighting && !busy && under < 0.1f && !surfacing
                    && VinesWhole >= 2 && Time.time >= vinesBoundUntil;
            }
        }
        internal bool Wrestled
        {
            get
            {
                return wrestled && Fighting;
            }
        }
        /// <summary>
        /// The opponent is whoever is Combat.Actor, provided that is not this kaiju itself.
        /// </summary>
        internal bool WrestleBy()
        {
            if (!Fighting || under > 0.1f || surfacing || VinesWhole < 2)
            {
                return false;
            }

            UnitRef other = Combat.Actor != null && Combat.Actor != u
                ? Combat.Actor
                : null;
            if (other == null || other.unit == null)
            {
                return false;
            }

            if (!Combat.May(u))
            {
                return false;
            }

            if (busy)
            {
                Interrupt();
            }

            // wrestledAt is the keep-alive stamp that Wrestled_ watches; wrestleSince stays fixed
            // and feeds the ramp in WrestleRun.
            wrestler = other;
            wrestledAt = wrestleSince = Time.time;
            wrestleLatched = false;
            StartCoroutine(Run(Wrestled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }
        /// <summary>
        /// The loop ends 1.2 seconds after wrestledAt was last refreshed, so a wrestle that stops
        /// being driven lapses by itself.
        /// </summary>
        private IEnumerator Wrestled_()
        {
            wrestled = true;
            Muster(false, 0f, 4);
            calls.Play(KaijuCue.BioRoar, C, 0.5f, 1f);
            KaijuMusic.Moment(u, false);
            while (wrestled && Fighting && Time.time - wrestledAt < 1.2f)
            {
                yield return null;
            }

            wrestled = false;
        }
        /// <summary>
        /// Each call refreshes wrestledAt, so it must keep being called while the wrestle lasts.
        /// </summary>
        internal void WrestleRun(Vector3 at, float near, float dt)
        {
            if (!wrestled)
            {
                return;
            }

            wrestledAt = Time.time;
            float living = Time.time - wrestleSince;
            TurnTo(at, 90f, dt);
            vel = Vector3.MoveTowards(vel, Vector3.zero, 20f * S * dt);
            // k ramps in over the first 0.3 seconds and drops by up to 60% as near goes from 0.75
            // to 1: with living past 0.3 and near 1, k is 0.4.
            float k = Fx.SS(0f, 0.3f, living) * (1f - 0.6f * Fx.SS(0.75f, 1f, near));
            RoarPose(k, false);
            // RoarPose has just set headAim; below k 0.4 it is pulled toward 5 * S above the
            // target, fully at k 0 and not at all at k 0.4.
            if (k < 0.4f)
            {
                headAim = Vector3.Lerp(headAim, at + Vector3.up * (5f * S),
                    1f - k * 2.5f);
            }

            Vector3 back = Flat(at - pos);
            Vector3 side = Vector3.Cross(Vector3.up, back);
            // sq blends the vines from a threatening pose to wrapping points as near goes from 0.7
            // to 1, and stays 0 once the wrestler is dead.
            float sq = Alive(wrestler) ? Fx.SS(0.7f, 1f, near) : 0f;
            float spin = Time.time * 2.2f;
            for (int i = 0; i < crew.Count; i++)
            {
                Vine v = crew[i];
                if (v.severed)
                {
                    continue;
                }

                // Vines alternate sides and spread more with each pair: -0.5, 0.5, -0.85, 0.85 for
                // i from 0 to 3.
                float splay = (i % 2 == 0 ? -1f : 1f) * (0.5f + 0.35f * (i / 2));
                Vector3 off = VineBase(v.k)
                    + (-back * 0.55f + Vector3.up * 1f + side * splay).normalized
                        * (VineReach(v) * 0.62f)
                    + (Vector3.up * Mathf.Sin(Time.time * 7f + i) + side * Mathf.Cos(Time.time * 5f + i * 2f))
                        * (1.2f * S);
                Vector3 want = sq > 0f
                    ? Vector3.Lerp(off, WrapPoint(wrestler, i, crew.Count, spin), sq)
                    : off;
                v.bend = side * (splay * 2f * (1f - sq));
                // Mouths aim at the target from where each head was last posed, and stiffness
                // rises from 1.6 to 3.0 as wrapping takes over.
                VineTo(v, want, at - v.headAt, 1f,
                    1.6f + 1.4f * sq);
            }
        }
        internal void WrestlePose(Vector3 otherChest, Vector3 handsAt, float shake)
        {
            if (!wrestled)
            {
                return;
            }

            wrestledAt = Time.time;
            float dt = Time.deltaTime;
            TurnTo(otherChest, 120f, dt);
            vel = Vector3.zero;
            // The latch makes the grab sounds, sparks and shake happen once per wrestle; WrestleBy
            // resets it.
            if (!wrestleLatched)
            {
                wrestleLatched = true;
                calls.Play(KaijuCue.Smack, otherChest, 0.1f, 1f);
                calls.Play(KaijuCue.BioAcidRoar, C, 0.5f, 0.9f);
                for (int i = 0; i < crew.Count; i++)
                {
                    if (!crew[i].severed)
                    {
                        Fx3D.Sparks(crew[i].headAt, Vector3.up, 5, 8f,
                            BiPal.Tooth, BiPal.Crimson, 0.05f);
                        crew[i].flash = 1f;
                    }
                }

                ScreenFx.Shake(1f, 0.3f);
            }

            if (Alive(wrestler))
            {
                CrewWrap(wrestler, 1f, 0.7f + 0.3f * Mathf.Abs(shake), dt);
            }

            headBusy = true;
            headAim = otherChest + Vector3.up * (3f * S);
            headReach = 0.4f + 0.12f * shake;
            headLift = 0.1f;
            jawWant = 0.6f + 0.4f * Mathf.Abs(shake);
            coreWant = 1.1f + 0.25f * shake;
            tiltX = Mathf.Lerp(tiltX, -7f - 4f * shake, Damp(6f, dt));
            contract = Mathf.Lerp(contract, 0.45f + 0.35f * Mathf.Abs(shake), Damp(4f, dt));
            // Per frame, roots tear about 2.5 times a second, a random vine bursts sap about 6
            // times a second and a roar plays about 1.5 times a second.
            if (Random.value < dt * 2.5f)
            {
                TearRoots(1);
            }

            if (crew.Count > 0 && Random.value < dt * 6f)
            {
                Vine v = crew[Random.Range(0, crew.Count)];
                if (!v.severed)
                {
                    v.flash = 0.7f;
                    SapBurst(v.p[6], Vector3.up, 2);
                }
            }

            if (Random.value < dt * 1.5f)
            {
                calls.Play(KaijuCue.BioRoar, C, 2.5f, 0.6f);
            }
        }
        internal void WrestleMove(Vector3 delta)
        {
            if (!wrestled)
            {
                return;
            }

            // Only horizontal motion is used, damped to 40% while rooted and 65% otherwise.
            delta.y = 0f;
            pos += delta * (rooted ? 0.4f : 0.65f);
            if (delta.sqrMagnitude > 0.000001f && Random.value < 0.25f)
            {
                // A quarter of moving calls kick up dust on the ground behind the body, one girth
                // back from the move direction.
                Vector3 under2 = OnGround(pos - Flat(delta) * (BiGirth * S));
                Fx3D.DustPuff(under2 + Vector3.up * 0.3f, 1.6f * S * Titans.Smoke);
                Fx3D.Pebbles(under2, Vector3.up, 3, 6f, 0.7f * S);
            }
        }
        /// <summary>
        /// Only clears the flag; Wrestled_ sees it and exits on its next frame.
        /// </summary>
        internal void WrestleEnd()
        {
            wrestled = false;
        }
        internal void WrestleTorn(Vector3 from, UnitRef by)
        {
            // The flag is cleared even when the kaiju is no longer fighting.
            wrestled = false;
            if (!Fighting)
            {
                return;
            }

            if (busy)
            {
                Interrupt();
            }

            StartCoroutine(Run(TornRoar(from, by)));
        }
        private IEnumerator TornRoar(Vector3 from, UnitRef by)
        {
            // A copy of crew is taken up front, and both rips pick from it.
            List<Vine> had = new List<Vine>(crew);
            RipOne(from, had);
            Jolt(Flat(from - pos), 1.2f);
            IEnumerator wait = Wait(0.14f);
            while (wait.MoveNext())
            {
                yield return null;
            }

            RipOne(from, had);
            Jolt(Flat(from - pos), 1.4f);
            calls.Play(KaijuCue.BioPain, C, 0.1f, 1f);
            IEnumerator roar = Over(1.7f, delegate(float q, float dt)
            {
                // The roar strength is sin(pi * q * 1.15): it peaks near q = 0.43, is back to 0 by
                // q of about 0.87 and stays 0 for the rest of the 1.7 seconds.
                float kk = Mathf.Sin(Mathf.Clamp01(q * 1.15f) * Mathf.PI);
                RoarPose(kk, true);
                tiltX = Mathf.Lerp(tiltX, 10f * Mathf.Sin(q * Mathf.PI),
                    Damp(5f, dt));
                if (Random.value < dt * 6f)
                {
                    SapBurst(C + Random.insideUnitSphere * (2f * S),
                        Vector3.up, 2);
                }
            });
            while (roar.MoveNext())
            {
                yield return null;
            }
        }
        internal void WrestleWon(Vector3 line)
        {
            wrestled = false;
            if (!Fighting)
            {
                return;
            }

            if (busy)
            {
                Interrupt();
            }

            StartCoroutine(Run(WonRoar(line)));
        }
        /// <summary>
        /// Carries a held unit along an arc from f.from to f.to over f.len seconds, then throws it
        /// through FlingEnd.
        /// </summary>
        private void FlingStep(Flung f, float dt)
        {
            if (!f.held || f.t >= f.len)
            {
                return;
            }

            // A dead victim is simply let go, without the landing effects.
            if (!Alive(f.o))
            {
                f.held = false;
                return;
            }

            f.t += dt;
            float k = Mathf.Clamp01(f.t / f.len);
            // The arc height 4h * k(1 - k) peaks at h when k is 0.5, on top of a constant lift of
            // 3 * S.
            Vector3 p = Vector3.Lerp(f.from, f.to, k)
                + Vector3.up * (4f * f.h * k * (1f - k) + 3f * S);
            KaijuOps.Hold(f.o, p, f.spin.x * 360f * k, f.spin.z * 180f * k);
            if (Random.value < dt * 20f)
            {
                Fx3D.DustPuff(p, 1.2f * S * Titans.Smoke);
            }

            if (k >= 1f)
            {
                FlingEnd(f);
            }
        }
        /// <summary>
        /// The held check makes the throw and landing happen only once per fling.
        /// </summary>
        private void FlingEnd(Flung f)
        {
            if (!f.held)
            {
                return;
            }

            f.held = false;
            if (!Alive(f.o))
            {
                return;
            }

            Vector3 line = Flat(f.to - f.from);
            // line is not normalized, so the launch speed grows with the fling's length.
            KaijuOps.Let(f.o, line * 8f + Vector3.down * 6f, true);
            Vector3 land = OnGround(f.to);
            VfxKit.Impact(land, Vector3.down * 20f, 2f * S, GroundHit.Crash);
            Fx3D.DustBlast(land, 3f * S * Titans.Smoke);
            Fx.GroundCrack(land, Vector3.up, 6f * S, false, false, false);
            KaijuWorld.Hit(land, 5f * S, 40f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.Shake(1.2f, 0.4f);
        }
        /// <summary>
        /// under falls from 1 to 0 over 0.8 seconds while surfacing is set, which keeps
        /// WrestleReady and WrestleBy refusing until it ends.
        /// </summary>
        private IEnumerator Surface()
        {
            surfacing = true;
            Vector3 at = GroundPos;
            Fx3D.DustBlast(at, 3.5f * S * Titans.Smoke);
            Fx.GroundCrack(at, Vector3.up, 11.591f * S, false, false, false);
            IEnumerator rise = Over(0.8f, delegate(float q, float unused)
            {
                under = 1f - Fx.SS(0f, 1f, q);
                headBusy = true;
                headAim = C + fwd * (20f * S) + Vector3.up * (4f * S);
                headLift = 0.4f;
                jawWant = 0.7f;
            });
            while (rise.MoveNext())
            {
                yield return null;
            }

            // under is set to exactly 0 afterwards, whatever the last eased value was.
            under = 0f;
            surfacing = false;
        }
        /// <summary>
        /// Puts the vine under direct control with neutral drive values, dropping any prey and
        /// state it had.
        /// </summary>
        private void Claim(Vine v)
        {
            v.claimed = true;
            v.prey = null;
            v.state = VS.Idle;
            v.low = false;
            v.bend = Vector3.zero;
            v.reachK = 1f;
            v.rising = false;
            v.loose = 1f;
            v.slither = 0.7f;
            v.waveSpeed = 2.6f;
            v.swell = 0f;
        }
        private void Unclaim(Vine v)
        {
            v.claimed = false;
            // The vine waits a random 0.3 to 1.2 seconds before it may act on its own again.
            v.nextAt = Time.time + Random.Range(0.3f, 1.2f);
        }
        /// <summary>
        /// Stores the targets that PoseVine follows on its next pose.
        /// </summary>
        private void VineTo(Vine v, Vector3 tip, Vector3 mouth, float jawOpen,
            float stiff)
        {
            v.tipWant = tip;
            // A near-zero mouth vector keeps the previous aim instead of turning toward nothing.
            if (mouth.sqrMagnitude > 0.000001f)
            {
                v.mouthDir = Vector3.Slerp(v.mouthDir, mouth.normalized,
                    Damp(10f, Time.deltaTime));
            }

            v.jawWant = jawOpen;
            v.stiff = stiff;
        }
        /// <summary>
        /// Gives vine i of n a point to hold on target t, shaped by the target's kind; vines 0 and
        /// 1 take the upper grip, the rest lower or rear ones, and even i goes to one side, odd i
        /// to the other.
        /// </summary>
        private Vector3 WrapPoint(UnitRef t, int i, int n, float turn)
        {
            Vector3 a = Aim(t);
            Vector3 g = Foot(t);
            Vector3 f = KaijuOps.Facing(t);
            Vector3 sd = Vector3.Cross(Vector3.up, f);
            float gi = KaijuOps.Girth(t);
            float sc = KaijuOps.ScaleOf(t);
            float side = i % 2 == 0 ? -1f : 1f;
            // Each vine breathes out of step with the others by 1.7 radians, at a quarter of the
            // target's girth.
            float breathe = Mathf.Sin(turn + i * 1.7f) * 0.25f * gi;
            if (t.hydra != null)
            {
                return i < 2
                    ? a + Vector3.up * (3f * sc) + sd * (side * 0.9f * gi)
                        + f * (0.6f * gi + breathe)
                    : a + sd * (side * 1.4f * gi) - f * (0.3f * gi)
                        + Vector3.up * (1.2f * sc + breathe);
            }

            if (t.mothra != null || t.phoenix != null)
            {
                return i < 2
                    ? a + Vector3.up * (0.6f * sc + breathe) + sd * (side * 1.2f * gi)
                    : a + Vector3.down * (0.8f * sc) + sd * (side * 0.3f * gi);
            }

            if (t.levi != null)
            {
                return g + sd * (side * 0.9f * gi)
                    + f * ((i < 2 ? 0.8f : -0.8f) * gi)
                    + Vector3.up * (1.2f * sc + breathe);
            }

            if (KaijuAid.Machine(t))
            {
                return i < 2
                    ? a + sd * (side * 1.2f * gi) + f * (0.7f * gi) + Vector3.up * breathe
                    : g + sd * (side * 0.6f * gi) + Vector3.up * (2.2f * sc + breathe);
            }

            // something built like a plant: from below and around, not up
            if (i < 2)
            {
                return a + sd * (side * 1.1f * gi) + f * (0.5f * gi)
                    + Vector3.up * (0.5f * sc + breathe);
            }

            if (i != 2)
            {
                return g - f * (1.1f * gi) + Vector3.up * (1.6f * sc + breathe);
            }

            return a + f * (0.2f * gi) + sd * breathe - Vector3.up * (0.6f * sc);
        }
        private void AcidStream(Vector3 a, Vector3 b, float w, float dt)
        {
            // Streams shorter than 0.1 are skipped.
            Vector3 d = b - a;
            float L = d.magnitude;
            if (L < 0.1f)
            {
                return;
            }

            Vector3 u2 = d / L;
            // Straight-up streams have no cross product with up, so Vector3.right stands in as the
            // sideways axis.
            Vector3 v2 = Vector3.Cross(u2, Vector3.up);
            v2 = v2.sqrMagnitude > 0.000001f ? v2.normalized : Vector3.right;
            Vector3 w2 = Vector3.Cross(v2, u2);
            for (int s = 0; s < 2; s++)
            {
                int rb = Glyphs.RibbonBegin();
                int steps = 12;
                float tt = Time.time;
                for (int i = 0; i <= steps; i++)
                {
                    float f = i / (float)steps;
                    // The arc lifts the middle by 4.5% of the length, and the wiggle is 0 at the
                    // mouth end a and grows to 0.4 * w at b.
                    Vector3 pt = Vector3.Lerp(a, b, f)
                        + Vector3.up * (Mathf.Sin(f * Mathf.PI) * L * 0.045f)
                        + (v2 * Mathf.Sin(tt * 17f - f * 14f + s * 2f)
                            + w2 * Mathf.Cos(tt * 13f - f * 11f)) * (w * 0.4f * f);
                    // Ribbon 0 is the main jet, widening from 0.7w to 1.6w; ribbon 1 is a thin
                    // 0.35w core.
                    Glyphs.RibbonPoint(pt, s == 0 ? w * (0.7f + 0.9f * f) : w * 0.35f, 1f - 0.25f * f);
                }
                Glyphs.RibbonEnd(rb,
                    s == 0 ? Pal.A(BiPal.Acid, 0.85f) : Pal.A(BiPal.Amber, 0.5f),
                    0f, s == 1, 0f);
            }

            int drops = Vfx.N(70f * dt, a, 1);
            for (int i = 0; i < drops; i++)
            {
                float f = Random.value;
                Vector3 pt = Vector3.Lerp(a, b, f) + Random.insideUnitSphere * (w * 0.6f);
                Chunks.Emit(ChunkKind.Drop, pt, u2 * 16f + Random.insideUnitSphere * 5f,
                    BiPal.Acid, BiPal.AcidDeep, 0.14f * S, 0.04f * S, 1.1f, 15f, 0.1f, groundY);
                if (Random.value < 0.3f)
                {
                    Chunks.Emit(ChunkKind.Ember, pt, u2 * 10f + Random.insideUnitSphere * 2f,
                        BiPal.AmberHot, BiPal.Amber, 0.1f * S, 0.02f, 0.7f, 2f, 0.3f, float.NaN);
                }
            }

            if (Random.value < dt * 14f)
            {
                AcidSplash(b, 1.8f * S);
            }

            if (Random.value < dt * 5f)
            {
                Fx3D.Puff(Vector3.Lerp(a, b, Random.Range(0.3f, 1f)),
                    Vector3.up * 2f, 0.6f * S, 2f * S, 1.4f, BiPal.Vapor, BiPal.VaporEnd, false);
            }
        }
        /// <summary>
        /// Unlike WrestleReady it also checks cineHeld but ignores surfacing and vine counts.
        /// </summary>
        internal bool CinemaReady
        {
            get
            {
                return Fighting && !busy && !cineHeld && under < 0.1f;
            }
        }
    }
}
