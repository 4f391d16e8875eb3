/*
 * Scripts a hydra's attacks on other kaiju: one coroutine for a grab, climb and drop on a large
 * foe, and per-frame step methods for a saw carry and a siphon latch. DropOfGhidorah runs as a
 * chain of timed phases: approach, swoop, seize, hold, climb, release, watch the fall, gloat and
 * descend. Every phase loop checks g.Fighting and either aborts or skips ahead. SawSteps reads and
 * writes a SawCarry record through forwarding properties, so the grind and fling steps share tick,
 * released and relAt with it. Only heads that are alive and not solo are steered, and most loops
 * also skip heads whose beamT is not negative.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio;
internal partial class Hydra : MonoBehaviour, IKaiju
{
    private sealed partial class SawSteps
    {
        /// <summary>
        /// Runs each frame of the grind: keeps the victim pinned ahead of the saw, and every 0.06 s
        /// of accumulated h emits sparks, possible blood and a shake, and hurts small victims.
        /// </summary>
        internal void GrindStep(float q, float h)
        {
            g.OfferHold(owner.u);
            // The hold point lies ahead of BuzzsawFront. For a titan the offset is the victim's
            // girth plus 0.3*S; for small units it is a fixed 0.7*S.
            Vector3 hold = g.BuzzsawFront + g.Forward * (titan ? KaijuOps.Girth(v) + 0.3f * owner.S : 0.7f * owner.S);
            if (titan)
            {
                // The third argument swings between -6 and +6 at 34 rad/s of game time, so the
                // held titan shudders while it is being ground.
                KaijuOps.Hold(v, hold, 6f * Mathf.Sin(Time.time * 34f), -20f);
            }
            else
            {
                for (int i = 0; i < small.Count; i++)
                {
                    // Each small unit gets its own random point within 0.5*S of the hold, rolled
                    // again every frame, which makes the carried group jitter.
                    Carry(small[i], hold + UnityEngine.Random.insideUnitSphere * (0.5f * owner.S));
                }
            }
            owner.pitchAdd = -20f;
            tick = tick - h;
            if (tick <= 0f)
            {
                // The timer is reset to 0.06 rather than increased by it, so any overshoot is
                // dropped and one call fires at most one burst.
                tick = 0.06f;
                Vector3 a = g.BuzzsawFront + g.Forward * (0.6f * owner.S) + UnityEngine.Random.insideUnitSphere * (0.6f * owner.S);
                Fx3D.Sparks(a, UnityEngine.Random.onUnitSphere + Vector3.up, 8, 16f, Color.white, GiPal.CrimsonHot, 0.05f);
                // Blood appears only on a victim that bleeds, and then on about half of the
                // bursts.
                if (KaijuOps.Bleeds(v) && UnityEngine.Random.value < 0.5f)
                {
                    Chunks.Emit(ChunkKind.Blood, a, g.Forward * 6f + UnityEngine.Random.insideUnitSphere * 6f + Vector3.up * 5f, Bleeding.Hue(Bleeding.BloodOf(v), GiPal.Blood), Bleeding.Hue(Bleeding.BloodOf(v), GiPal.BloodDark), 0.26f * owner.S, 0.06f, 0.9f, 18f, 0.5f, owner.groundY);
                }
                ScreenFx.Shake(0.5f, 0.06f);
                if (!titan)
                {
                    for (int j = 0; j < small.Count; j++)
                    {
                        if (small[j].unit != null && !small[j].Dead)
                        {
                            // Each burst deals 60 damage, which is about 1000 per second at one
                            // burst per 0.06 s. Units that are null or Dead are skipped.
                            small[j].Damage(60f, Vector3.down, owner.u);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Flies the hydra away along away while pitching it from -20 to 360 degrees, a full flip
        /// eased by Fx.SS over q. The victims stay under the hydra until q passes 0.55.
        /// </summary>
        internal void FlingStep(float q, float h)
        {
            owner.flapBoost = 1f;
            owner.MoveToward(owner.pos + away * (20f * owner.S), 16f * owner.S, 0.1f, h, 0f);
            owner.pitchAdd = Mathf.Lerp(-20f, 360f, Fx.SS(0f, 1f, q));
            for (int i = 0; i < 3; i++)
            {
                HyHead head = owner.heads[i];
                if (head.alive && !head.solo && head.beamT < 0f)
                {
                    head.busy = true;
                    head.look = head.basePos + away * (10f * owner.S) + Vector3.up * (6f * owner.S);
                    head.jawWant = 0.8f;
                }
            }
            // The carry point is the ground under the hydra, raised by alt minus 0.6*S, so the
            // victim hangs just below the body.
            Vector3 carry = owner.OnGround(owner.pos) + Vector3.up * (owner.alt - 0.6f * owner.S);
            // released stays negative until the release frame. It then records q, and relAt
            // records where the victims were let go, so the hold stops on later frames.
            if (released < 0f)
            {
                if (titan)
                {
                    KaijuOps.Hold(v, carry, 0f, owner.pitch);
                }
                else
                {
                    for (int j = 0; j < small.Count; j++)
                    {
                        Carry(small[j], carry);
                    }
                }
                if (q > 0.55f)
                {
                    released = q;
                    relAt = carry;
                }
            }
        }
    }
    // The saw slam's grind and fling steps. Their state is the slam's own SawCarry, read here
    // under these names, so the carry, the grind and the fling share one record.
    private sealed partial class SawSteps
    {
        public SawCarry sc;
        Hydra owner => sc.owner;
        Gigan g => sc.gigan;
        bool titan => sc.titan;
        UnitRef v => sc.victim;
        List<UnitRef> small => sc.small;
        /// <summary>
        /// Only tick, released and relAt have setters; they write straight through to sc, while the
        /// other properties are read-only views.
        /// </summary>
        float tick { get => sc.tick; set => sc.tick = value; }
        float released { get => sc.released; set => sc.released = value; }
        Vector3 away => sc.away;
        Vector3 relAt { get => sc.relAt; set => sc.relAt = value; }
    }
    private sealed class SiphonState
    {
        /// <summary>
        /// Casts three rays from the hull centre, raised by a quarter of the girth. The middle ray
        /// points mostly up, with 0.35 forward and 0.95 up; the side rays turn ±68 degrees with
        /// 0.75 forward and 0.55 up. A miss falls back to a point 0.85*girth along the ray. bite
        /// and biteN need at least three slots.
        /// </summary>
        internal void FindBites()
        {
            Vector3 centre = KaijuHull.Centre(t);
            for (int i = 0; i < 3; i++)
            {
                Vector3 dir = (Quaternion.AngleAxis((i - 1) * 68f, Vector3.up) * bodyFwd * ((i == 1) ? 0.35f : 0.75f) + Vector3.up * ((i == 1) ? 0.95f : 0.55f)).normalized;
                Vector3 from = centre + Vector3.up * (girth * 0.25f);
                if (!KaijuHull.Along(t, from, dir, out Vector3 hit))
                {
                    hit = from + dir * (girth * 0.85f);
                }
                bite[i] = hit;
                biteN[i] = dir;
            }
        }
        /// <summary>
        /// Each frame it pins the target (unless it is a corpse), parks the hydra 1.5*S behind P at
        /// its current height, refreshes the bite points through the findBites delegate, and swings
        /// the heads in to latch.
        /// </summary>
        internal void Latch(float q, float h)
        {
            if (!corpse)
            {
                KaijuOps.Hold(t, body, 6f * Mathf.Sin(Time.time * 9f), 80f);
            }
            owner.pos = new Vector3(P.x, owner.pos.y, P.z) - bodyFwd * (1.5f * owner.S);
            owner.CanStand(owner.pos);
            owner.crouch = 0.9f;
            owner.talon = 1f;
            owner.wingAct = 0.6f;
            owner.wingSweep = 0.2f;
            findBites();
            for (int i = 0; i < 3; i++)
            {
                HyHead head = owner.heads[i];
                if (head.alive && !head.solo)
                {
                    // Heads start swung away by (1-q)*120 degrees, with the middle head turning
                    // opposite to the sides. At q=0 the angles are -190, 120 and -50; at q=1 they
                    // are -70, 0 and 70.
                    float ang = (i - 1) * 70f + (1f - q) * 120f * ((i == 1) ? 1f : (-1f));
                    Vector3 start = body + Quaternion.AngleAxis(ang, Vector3.up) * bodyFwd * (girth * 0.9f + 1.2f * owner.S) + Vector3.up * ((1.2f + 1.5f * (1f - q)) * owner.S);
                    head.busy = true;
                    // The aim moves from the swing point to 1.6*S off the bite along its normal,
                    // eased between q=0.3 and q=1.
                    head.aim = Vector3.Lerp(start, bite[i] + biteN[i] * (1.6f * owner.S), Fx.SS(0.3f, 1f, q));
                    head.look = bite[i];
                    head.jawWant = 1f;
                    head.latch = t;
                    // The latch engages after q=0.25. latchAt then closes from 1.2*S off the
                    // surface onto the bite itself between q=0.5 and q=1.
                    head.latchOn = q > 0.25f;
                    head.latchAt = Vector3.Lerp(bite[i] + biteN[i] * (1.2f * owner.S), bite[i], Fx.SS(0.5f, 1f, q));
                    head.latchN = biteN[i];
                }
            }
        }
        /// <summary>
        /// Straightens the crouch from 0.9 to 0 and lifts the heads clear. Body and neck glow fade
        /// from siphoned down to 40% of it at q=1.
        /// </summary>
        internal void Release(float q, float h)
        {
            owner.crouch = 0.9f * (1f - q);
            for (int i = 0; i < 3; i++)
            {
                HyHead head = owner.heads[i];
                if (head.alive && !head.solo)
                {
                    head.busy = true;
                    // Heads fan sideways by (i-1)*2.4*S, which gives -2.4*S, 0 and +2.4*S.
                    head.aim = head.basePos + Vector3.up * (5f * owner.S * q) + owner.fwd * (2f * owner.S) + owner.right * ((i - 1) * 2.4f * owner.S);
                    head.look = head.aim + owner.fwd * (6f * owner.S) + Vector3.up * (3f * owner.S);
                    head.jawWant = q;
                }
            }
            owner.BodyGlow(owner.siphoned * (1f - 0.6f * q), 1.5f);
            for (int j = 0; j < 3; j++)
            {
                owner.NeckGlow(j, owner.siphoned * (1f - 0.6f * q), 1f);
            }
        }
        public UnitRef t;
        public Vector3 bodyFwd;
        public float girth;
        public Vector3[] bite;
        public Vector3[] biteN;
        public bool corpse;
        public Vector3 body;
        public Hydra owner;
        public Vector3 P;
        public Action findBites;
    }
    private IEnumerator DropOfGhidorah(UnitRef lead)
    {
        Behemoth g = lead.beast;
        // Nothing happens and no timestamp is set when the lead has no beast or the beast is not
        // fighting.
        if (g == null || !g.Fighting)
        {
            yield break;
        }
        // The stamp is set before any phase, so attempts that abort later still count.
        lastTitanDrop = Time.time;
        float gs = g.Scale;
        talon = 0f;
        altRate = 2.2f;
        float t = 0f;
        // The approach lasts up to 3.2 s. After 1.2 s it ends early once the hydra is within 26*S
        // horizontally and more than 4*gs above the foe. If time runs out first, the swoop starts
        // anyway.
        while (t < 3.2f)
        {
            float dt = Time.deltaTime;
            t += dt;
            if (!g.Fighting)
            {
                altWant = 9f * S;
                yield break;
            }
            Vector3 foe = g.BodyCenter;
            Vector3 back = pos - foe;
            back.y = 0f;
            // When the hydra is almost directly above the foe, the horizontal offset is too short
            // to normalise, so the backward facing is used instead.
            back = ((back.sqrMagnitude > 0.001f) ? back.normalized : (-fwd));
            altWant = foe.y - groundY + 7f * gs;
            FlyTo(foe + back * (20f * S), 18f * S, dt);
            Turn(foe, dt);
            for (int h = 0; h < 3; h++)
            {
                HyHead head = heads[h];
                if (!head.alive || head.solo || head.beamT >= 0f)
                {
                    continue;
                }
                head.busy = true;
                head.look = g.HeadPoint;
                head.aim = head.basePos + (g.HeadPoint - head.basePos).normalized * (2.5f * S) + Vector3.up * S;
                head.jawWant = 0.3f;
            }
            if (t > 1.2f && Flat(pos, foe) < 26f * S && alt > foe.y - groundY + 4f * gs)
            {
                break;
            }
            yield return null;
        }
        Roar(0.9f);
        Sfx.Play(Sfx.Whoosh, chest, 1f, 0.45f);
        // The swoop starts from a snapshot of the hydra's world position taken at this moment.
        Vector3 dest = new Vector3(pos.x, groundY + alt, pos.z);
        t = 0f;
        while (t < 0.55f)
        {
            float dt2 = Time.deltaTime;
            t += dt2;
            if (!g.Fighting)
            {
                altWant = 9f * S;
                yield break;
            }
            float value = Mathf.Clamp01(t / 0.55f);
            float a = value * value * (3f - 2f * value);
            // Blends smoothstep with a square curve for a slower start. At value 0.5 the
            // smoothstep is 0.5 and the square is 0.25, giving a=0.375.
            a = Mathf.Lerp(a, value * value, 0.5f);
            Vector3 foe = g.BodyCenter;
            Vector3 back = dest - foe;
            back.y = 0f;
            back = ((back.sqrMagnitude > 0.001f) ? back.normalized : (-fwd));
            Vector3 perch = foe + back * (2.2f * gs) + Vector3.up * (2.6f * gs);
            // The extra lift sin(value*pi)*2.5*S*(1-value) is zero at both ends. At value 0.5 it
            // is 1.25*S.
            Vector3 at = Vector3.Lerp(dest, perch, a) + Vector3.up * (Mathf.Sin(value * Mathf.PI) * 2.5f * S * (1f - value));
            pos = new Vector3(at.x, pos.y, at.z);
            // The altitude never drops below 1*S during the dive.
            alt = Mathf.Max(1f * S, at.y - groundY);
            altWant = alt;
            Turn(foe, dt2 * 3f);
            talon = Mathf.Clamp01(value * 1.6f);
            pitchAdd = Mathf.Lerp(0f, -26f, value);
            wingAct = 1f;
            wingSweep = Mathf.Lerp(0f, -0.9f, value);
            flapBoost = 0f;
            flapRate = 2f;
            for (int i = 0; i < 3; i++)
            {
                HyHead head = heads[i];
                if (!head.alive || head.solo || head.beamT >= 0f)
                {
                    continue;
                }
                head.busy = true;
                head.look = g.HeadPoint;
                head.aim = head.basePos + (g.HeadPoint - head.basePos).normalized * ((2f + 2f * value) * S) + right * ((i - 1) * 1.6f * S);
                head.jawWant = value;
            }
            yield return null;
        }
        // A failed seize aborts the attack and resets talon, pitch and wing sweep, then sends the
        // hydra up to 12*S.
        if (!g.Fighting || !g.SeizeBy())
        {
            talon = 0f;
            pitchAdd = 0f;
            wingSweep = 0f;
            altWant = 12f * S;
            yield break;
        }
        Vector3 grip = g.BodyCenter + Vector3.up * (1.6f * gs);
        Sfx.Play(Sfx.Thump, grip, 1f, 0.55f);
        Sfx.Play(Sfx.Crunch, grip, 1f, 0.7f);
        ScreenFx.Hitstop(0.12f, 0.04f);
        ScreenFx.Shake(1.4f, 0.4f);
        ScreenFx.Impact(grip, Element.Steel, 1.2f, true, HyPal.BoltCore, 1f);
        Fx3D.Sparks(grip, Vector3.up, 14, 9f, HyPal.Bone, HyPal.BoneDark, 0.06f);
        Fx3D.DustBlast(OnGround(grip), 2.8f * gs);
        KaijuOps.ShareOfMax(u, lead, 0.03f);
        Vector3 face = pos - g.BodyCenter;
        face.y = 0f;
        face = ((face.sqrMagnitude > 0.001f) ? face.normalized : (-fwd));
        // The lambda reads pos and alt on each call, so the seized foe follows the hydra as it
        // climbs. face is fixed at the moment of the grab.
        Func<Vector3> chestAt = () => new Vector3(pos.x, groundY + alt, pos.z) - face * (2f * gs) - Vector3.up * (2.4f * gs);
        float climb = alt;
        wrapR = 1.35f * gs;
        t = 0f;
        // A 1.1 s struggle. The middle head bites at the foe's head, while the side heads peck at
        // its flanks on a 2.2 Hz cycle, offset by 0.4 per head.
        while (t < 1.1f)
        {
            float dt3 = Time.deltaTime;
            t += dt3;
            if (!g.Fighting)
            {
                break;
            }
            wrapAt = g.ThroatPoint;
            wrapUp = g.NeckUp;
            wrapW = 1f;
            alt = climb + Mathf.Sin(t * 10f) * 0.2f * S;
            altWant = alt;
            g.SeizedPose(chestAt(), Mathf.Sin(t * 9f) * 14f);
            talon = 1f;
            pitchAdd = Mathf.Lerp(-26f, -8f, t / 1.1f);
            wingSweep = Mathf.Lerp(-0.9f, 0f, t / 1.1f);
            flapBoost = 1f;
            flapRate = 10f;
            for (int j = 0; j < 3; j++)
            {
                HyHead head = heads[j];
                if (!head.alive || head.solo || head.beamT >= 0f)
                {
                    continue;
                }
                head.busy = true;
                if (j == 1)
                {
                    head.aim = Vector3.Lerp(head.basePos, g.HeadPoint, 0.6f) + Vector3.up * S;
                    head.look = g.HeadPoint;
                    head.jawWant = 1f;
                    continue;
                }
                Vector3 flank = g.BodyCenter + Vector3.up * (1.8f * gs) + right * ((j - 1) * 1.6f * gs);
                float phase = Mathf.Repeat(t * 2.2f + j * 0.4f, 1f);
                // The jaw stays shut for the first 30% of each cycle, and the head reaches deeper
                // (0.85) for the first 35%. At t=0.5, head 0 has phase 0.1 (jaw shut, deep) and
                // head 2 has phase 0.9 (jaw open, 0.55).
                head.aim = Vector3.Lerp(head.basePos, flank, (phase < 0.35f) ? 0.85f : 0.55f);
                head.look = flank;
                head.jawWant = ((phase < 0.3f) ? 0f : 1f);
            }
            yield return null;
        }
        // This abort happens before beamsLocked is set, so no lock is left behind.
        if (!g.Fighting)
        {
            wrapW = 0f;
            talon = 0f;
            altWant = 12f * S;
            yield break;
        }
        Roar(1f);
        // From here on the loops only break and never end the coroutine early, so the unlock
        // further down is always reached.
        beamsLocked = true;
        // Climbs to at least 60*S, or 45*S above the grip height when that is higher.
        float climbEnd = Mathf.Max(60f * S, climb + 45f * S);
        // Example: with S=1 and a grip height of 20, climbEnd is max(60, 65)=65. The altitude
        // rises to it from cut along a smoothstep over 3.6 s.
        float cut = alt;
        t = 0f;
        while (t < 3.6f)
        {
            float dt4 = Time.deltaTime;
            t += dt4;
            if (!g.Fighting)
            {
                break;
            }
            float value2 = Mathf.Clamp01(t / 3.6f);
            alt = Mathf.Lerp(cut, climbEnd, value2 * value2 * (3f - 2f * value2));
            altWant = alt;
            wrapAt = g.ThroatPoint;
            wrapUp = g.NeckUp;
            wrapW = 1f;
            g.SeizedPose(chestAt(), Mathf.Sin(t * 2.4f) * 12f);
            talon = 1f;
            pitchAdd = 18f;
            flapBoost = 1f;
            flapRate = 11f;
            wingAct = 0f;
            wingSweep = 0f;
            // A dust puff appears on about 3 frames per second, shrinking to nothing as the climb
            // finishes.
            if (UnityEngine.Random.value < dt4 * 3f)
            {
                Fx3D.DustPuff(OnGround(pos), 3f * S * (1f - value2));
            }
            for (int k = 0; k < 3; k++)
            {
                HyHead head = heads[k];
                if (!head.alive || head.solo || head.beamT >= 0f)
                {
                    continue;
                }
                head.busy = true;
                if (k == 1)
                {
                    head.aim = head.basePos + Vector3.up * (5f * S) + fwd * (1.5f * S);
                    head.look = head.aim + Vector3.up * 10f + fwd * 4f;
                    head.jawWant = 0.6f;
                }
                else
                {
                    head.aim = head.basePos + right * ((k - 1) * 2.2f * S) + Vector3.down * (1.5f * S);
                    head.look = g.HeadPoint;
                    head.jawWant = 0.4f;
                }
            }
            yield return null;
        }
        // The let-go and drop run only when the foe is still fighting. The drop amount is 0.3 of
        // the lead's max health plus 200, so a max health of 1000 gives 500.
        if (g.Fighting)
        {
            // Over's iterator is stepped by hand, one frame per yield, so this coroutine waits
            // through the 0.35 s let-go.
            IEnumerator letGo = Over(0.35f, delegate(float q, float h)
            {
                wrapW = 0f;
                g.SeizedPose(chestAt(), Mathf.Sin(q * 12f) * 18f);
                talon = 1f - q;
                pitchAdd = 18f - 30f * q;
            });
            while (letGo.MoveNext())
            {
                yield return null;
            }
            Roar(1f);
            if (Sfx.RoarClip != null)
            {
                Sfx.HydraSound(Sfx.RoarClip, chest, root, 1f);
            }
            g.SeizeDrop(0.3f * lead.MaxHealth + 200f, 2f);
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.4f);
        }
        wrapW = 0f;
        talon = 0f;
        float end = alt;
        t = 0f;
        // Watches for up to 6 s: the hydra rises 3*S with an Fx.Out ease over 0.6 s and bobs. The
        // loop ends once the foe is no longer Falling after the first 0.6 s.
        while (t < 6f)
        {
            float dt5 = Time.deltaTime;
            t += dt5;
            alt = end + 3f * S * Fx.Out(Mathf.Clamp01(t / 0.6f)) + Mathf.Sin(t * 3f) * 0.3f * S;
            altWant = alt;
            pitchAdd = -34f;
            flapBoost = 0.5f;
            flapRate = 6f;
            // The hydra turns to the foe while it is fighting or still has a unit, and otherwise
            // to the ground below itself.
            Vector3 focus = (g.Fighting || lead.unit != null) ? g.BodyCenter : OnGround(pos);
            Turn(focus, dt5);
            for (int l = 0; l < 3; l++)
            {
                HyHead head = heads[l];
                if (head.alive && !head.solo && head.beamT < 0f)
                {
                    head.busy = true;
                    Vector3 toward = (focus - head.basePos).normalized;
                    head.aim = head.basePos + toward * (3.2f * S) + right * ((l - 1) * 1.8f * S);
                    head.look = focus;
                    head.jawWant = 0.25f + 0.15f * Mathf.Sin(t * 4f + l);
                }
            }
            if (!g.Falling && t > 0.6f)
            {
                break;
            }
            yield return null;
        }
        Roar(1f);
        IEnumerator gloat = Over(0.9f, delegate(float q, float h)
        {
            for (int n = 0; n < 3; n++)
            {
                HyHead head = heads[n];
                if (head.alive && !head.solo && head.beamT < 0f)
                {
                    Vector3 foe = g.BodyCenter;
                    head.aim = head.basePos + (foe - head.basePos).normalized * (2.6f * S) + Vector3.up * ((1.2f + Mathf.Sin(q * 20f + n) * 0.3f) * S) + right * ((n - 1) * 2.2f * S);
                    head.look = foe;
                    head.jawWant = 1f;
                }
            }
            pitchAdd = -20f;
        });
        while (gloat.MoveNext())
        {
            yield return null;
        }
        beamsLocked = false;
        // Every non-solo head is freed here, including any that earlier loops skipped for beaming.
        for (int m = 0; m < 3; m++)
        {
            if (!heads[m].solo)
            {
                heads[m].busy = false;
            }
        }
        pitchAdd = -12f;
        altWant = 12f * S;
        altRate = 1.1f;
        t = 0f;
        // Eases down toward 12*S at the slower rate. This waits at most 2.5 s while the altitude
        // is above 16*S, then clears the pitch offset.
        while (t < 2.5f && alt > 16f * S)
        {
            t += Time.deltaTime;
            flapBoost = 0.3f;
            yield return null;
        }
        pitchAdd = 0f;
    }
}
