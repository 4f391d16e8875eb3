/*
 * Holds the per-move state objects for Mothra's silk and sting attacks. Each scope keeps the
 * positions, scales and target unit captured for one move, plus step methods that take a 0..1
 * progress value q (used as a Lerp factor throughout) and the frame time dt. Each frame the step
 * methods mostly write pose fields on the Mothra, such as poseOwn, pitchAdd, bankAdd, flap and leg
 * targets, and nudge or pose the target. Later beats reach earlier state through references:
 * PinScope reads WrapScope, PinBeatScope reads PinScope, SlamScope reads StingScope and
 * RodanBeatScope reads RodanEndingScope. State set in one phase therefore carries into the next.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        private sealed partial class WrapScope
        {
            public Mothra moth; public UnitRef t;
            public float g, sc, R, ang, dirS, turns, laid, baseH;
            public List<object> coats;
            public bool bid; public Vector3 from2, near;
            public System.Action<float, float> orbitStep, closeInStep;

            /// <summary>
            /// Circles the target's foot at radius R and leaves a trail of wrap offsets and a few
            /// silk coats. If the target unit is gone, it returns before touching ang or the pose.
            /// </summary>
            internal void Orbit(float q, float dt)
            {
                if (t.unit == null) { return; }
                // One full sweep takes 2.6 s per turn. For example, turns = 2 and dt = 0.02 advance
                // ang by about 5.5 degrees.
                ang += dirS * turns * 360f / 2.6f * dt;
                Vector3 f = Mothra.Foot(t);
                // Height bob: the sine runs 2.2 full cycles over the phase with amplitude 3.4·sc.
                // For example, q ≈ 0.114 makes the sine about 1 and gives baseH + 3.4·sc.
                float fh = baseH + Mathf.Sin(q * Mathf.PI * 2.2f) * 3.4f * sc;
                // d is the horizontal unit vector at yaw ang. It is reused below for the orbit
                // position, the wrap offsets and the coat position.
                Vector3 d = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                Vector3 p = f + d * R + Vector3.up * fh;
                moth.Place(p);
                // Adding dirS·90 turns the body along the tangent of the circle, so it faces its
                // direction of travel for either sign of dirS.
                moth.yaw = ang + dirS * 90f;
                moth.poseOwn = true;
                moth.pitchAdd = 10f;
                moth.bankAdd = dirS * 48f;
                moth.flapRate = 3f;
                moth.flapAmp = 40f;
                moth.headLook = Mothra.Aim(t);
                moth.jawWant = 1f;
                // laid accumulates frame time and is reset to 0 rather than reduced, so at most
                // one offset is recorded per frame. With dt = 0.02, one is recorded every fourth
                // frame (0.08 > 0.07).
                laid += dt;
                if (laid > 0.07f)
                {
                    laid = 0f;
                    // The offset is stored relative to the foot (f is not added). It sits 0.95·g
                    // out and half an sc below the orbit height.
                    moth.wrapOff.Add(d * (g * 0.95f) + Vector3.up * (fh - 0.5f * sc));
                    // Counts every entry in moth.wrapOff, so coats are tried on the 4th, 13th,
                    // 22nd… offsets. No more than four coats are ever added.
                    if (moth.wrapOff.Count % 9 == 4 && coats.Count < 4)
                    {
                        object coat = Bleeding.Coat(t, f + d * (g * 0.9f) + Vector3.up * fh,
                            3.2f * sc, MoPal.Silk, MoPal.SilkShade, 9f);
                        // A null result is not stored, so a failed Coat call does not use up one
                        // of the four slots.
                        if (coat != null) { coats.Add(coat); }
                    }
                }
                // The 40% chance is rolled once per frame, so the spark rate follows the frame
                // rate.
                if (Random.value < 0.4f) { Fx.Star(moth.Mouth, 0.6f * moth.S, Color.white, 0.06f); }
                // Shakes the target by a random offset within 0.25·sc every frame it is being
                // wrapped.
                KaijuOps.Shift(t, Random.insideUnitSphere * (0.25f * sc));
            }

            internal Vector3 LegsPoint()
            {
                // The point sits above the target's foot at 2.2 times the target's scale.
                return Mothra.Foot(t) + Vector3.up * (2.2f * KaijuOps.ScaleOf(t));
            }

            internal void CloseIn(float q, float dt)
            {
                // q² eases in: at q = 0.5 only a quarter of the from2→near distance is covered,
                // and the fastest motion comes at the end.
                float ease = q * q;
                moth.Place(Vector3.Lerp(from2, near, ease));
                moth.poseOwn = true;
                moth.pitchAdd = -30f * q;
                // sin(q·9) swings the bank about 1.4 times over the phase.
                moth.bankAdd = 70f * Mathf.Sin(q * 9f);
                moth.flapRate = 5f;
                moth.flapAmp = 26f;
                // The target is posed only when bid is set; otherwise it is left alone.
                if (bid) { KaijuOps.BidPose(t, moth.T3, true, moth.T3, 0.3f); }
            }
        }

        private sealed class PinScope
        {
            public Vector3 hold, away; public Mothra.WrapScope wrap;
            public System.Action<float, float> holdStep;

            internal void Hold(float q, float dt)
            {
                // Keeps the moth flying to the hold point while turning it toward the target's
                // foot each frame.
                wrap.moth.FlyTo(hold, 30f * wrap.moth.S, dt, false);
                wrap.moth.TurnTo(Mothra.Foot(wrap.t), 500f, dt);
            }
        }

        private sealed class PinBeatScope
        {
            public Vector3 from; public Mothra.PinScope pin;
            public System.Action<float, float> beatStep;

            internal void Beat(float q, float dt)
            {
                // arc is sin(q·π): 0 at both ends and 1 at the midpoint, so the dart returns
                // exactly to from. The push on the target peaks at 2.2·sc per second.
                float arc = Mathf.Sin(q * Mathf.PI);
                pin.wrap.moth.Place(from + pin.away * (3.2f * pin.wrap.moth.S * arc) + Vector3.up * (1f * pin.wrap.moth.S * arc));
                pin.wrap.moth.poseOwn = true;
                pin.wrap.moth.pitchAdd = 34f + 26f * arc; pin.wrap.moth.bankAdd = 0f;
                pin.wrap.moth.flapRate = 3.4f; pin.wrap.moth.flapAmp = 58f;
                // Only legs 0 and 1 are aimed, at a point ahead of and below the mouth, so the
                // front pair strikes.
                for (int j = 0; j < 2; j++)
                {
                    pin.wrap.moth.legAim[j] = pin.wrap.moth.Mouth + pin.wrap.moth.fwd * (1.4f * pin.wrap.moth.S)
                        + Vector3.down * (0.6f * pin.wrap.moth.S);
                    pin.wrap.moth.legDir[j] = pin.wrap.moth.fwd; pin.wrap.moth.legW[j] = 1f;
                }
                // The push is scaled by dt, so it is a rate. It is skipped once the target unit is
                // gone.
                if (pin.wrap.t.unit != null) { KaijuOps.Shift(pin.wrap.t, pin.away * (2.2f * pin.wrap.sc * dt * arc)); }
            }
        }

        private sealed class NetScope
        {
            public Mothra moth; public Vector3 p0, end, line; public float dropT;
            public UnitRef prev; public Vector3 exit;
            public System.Action<float, float> passStep, leaveStep;

            /// <summary>
            /// Moves linearly from p0 to end and drops silk strands on nearby units along the way.
            /// </summary>
            internal void Pass(float q, float dt)
            {
                moth.Place(Vector3.Lerp(p0, end, q));
                // Atan2(x, z) gives a heading with 0 along +z. For example, line = (1, 0, 0) gives
                // 90 degrees.
                moth.yaw = Mathf.Atan2(line.x, line.z) * Mathf.Rad2Deg;
                moth.abdCurl = 16f;
                moth.jawWant = 1f;
                dropT -= dt;
                // dropT limits drops to one every 0.07 s. struck persists across frames, so once
                // 18 units are struck the net stops growing.
                if (dropT > 0f || moth.struck.Count >= 18) { return; }
                dropT = 0.07f;
                // Fills moth.scratch with candidates around the ground point under T3; the loop
                // below reads that list.
                moth.SmallIn(moth.OnGround(moth.T3), 9f * moth.S, moth.scratch, 40);
                for (int j = 0; j < moth.scratch.Count; j++)
                {
                    UnitRef r = moth.scratch[j];
                    // Units already struck are skipped. The return at the end of the body means
                    // each drop tick tangles at most one new unit.
                    if (moth.struck.Contains(r)) { continue; }
                    moth.struck.Add(r);
                    SilkThread th = Silk.NewThread(0.05f * moth.S, 8);
                    // k / 7 runs 0, 1/7 … 1, so the 8 points start exactly at the mouth and end
                    // exactly at the unit's center.
                    for (int k = 0; k < 8; k++) { th.SetPosition(k, Vector3.Lerp(moth.Mouth, r.Center, k / 7f)); }
                    Silk.Drop(th);
                    Fx.Star(r.Center, 1f * moth.S, Color.white, 0.08f);
                    Silk.Tangle(moth.u, r, 6f);
                    // Links each new unit to the one tangled before it, chaining the pass into a
                    // net. On the first unit prev is null and no link is made.
                    if (prev != null && prev.unit != null) { Silk.Link(r, prev, 6f); }
                    prev = r; return;
                }
            }

            internal void Leave(float q, float dt)
            {
                moth.FlyTo(exit, 30f * moth.S, dt, true);
            }
        }

        private sealed class StingScope
        {
            public Mothra moth; public UnitRef t;
            public float g, sc; public Vector3 lat;
            public System.Func<Vector3> perch;
            public bool bid;
            public System.Action<float> cling;
            public Vector3 wound, exit;
            public System.Action<float, float> approachStep, curlStep, stabStep, venomStep, leaveStep;

            internal Vector3 PerchPoint()
            {
                // The perch sits beside the aim point on the moth's current side, found from
                // moth.pos, pushed out by g + 0.9·S and raised 0.8·sc. Because it reads pos on
                // every call, it follows the moth.
                return Mothra.Aim(t) + Mothra.Flat(moth.pos - Mothra.Foot(t)) * (g + 0.9f * moth.S) + Vector3.up * (0.8f * sc);
            }

            /// <summary>
            /// k scales the jitter and the bank wobble: Approach passes 0, Curl 1, Stab 0.3, Venom
            /// 0.5.
            /// </summary>
            internal void Cling(float k)
            {
                Vector3 c = Mothra.Aim(t);
                Vector3 toward = Mothra.Flat(Mothra.Foot(t) - moth.pos);
                Vector3 across = Vector3.Cross(Vector3.up, toward);
                moth.Place(perch() + Random.insideUnitSphere * (0.12f * moth.S * k));
                moth.yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg; moth.poseOwn = true;
                moth.pitchAdd = 72f; moth.bankAdd = 6f * Mathf.Sin(Time.time * 17f) * k;
                moth.flapRate = 3.6f; moth.flapAmp = 30f; moth.flapMid = 16f;
                moth.frontFree = true;
                for (int j = 0; j < 6; j++)
                {
                    // Even legs go to one side and odd legs to the other. Integer j / 2 pairs them
                    // 0,0,1,1,2,2, giving heights of 1.6, 0.1 and −1.4 times sc.
                    float sign = j % 2 == 0 ? -1f : 1f;
                    moth.legAim[j] = c - toward * (g * 0.9f) + across * (sign * g * 0.75f) + Vector3.up * ((1.6f - 1.5f * (j / 2)) * sc);
                    moth.legDir[j] = toward; moth.legW[j] = 1f;
                }
                moth.headLook = c + Vector3.up * (3f * sc);
                // With bid the target is posed; without it the target is shaken by up to 0.5·sc·k.
                if (bid) { KaijuOps.BidPose(t, moth.T3, true, moth.T3 + Random.insideUnitSphere * moth.S, 0.2f); }
                else { KaijuOps.Shift(t, Random.insideUnitSphere * (0.5f * sc * k)); }
            }

            internal void Approach(float q, float dt)
            {
                Vector3 at = Vector3.Lerp(lat, perch(), q);
                // cling sets the full pose and places the moth at the perch. The Place call after
                // it then overrides that position with the lat→perch blend, so the order of these
                // two calls matters.
                cling(0f);
                moth.Place(at);
            }

            internal void Curl(float q, float dt)
            {
                cling(1f);
                // The curl ramps over the first 60% of the phase and the stinger extends between
                // 35% and 90%. Sparks appear only in the second half.
                moth.abdCurl = 30f * Fx.SS(0f, 0.6f, q);
                moth.stingK = Fx.SS(0.35f, 0.9f, q);
                moth.bodyGlow = 0.4f * q;
                if (q > 0.5f && Random.value < 0.3f) { Fx.Star(moth.StingTip, 0.9f * moth.S, MoPal.GoldHot, 0.08f); }
            }

            internal void Stab(float q, float dt)
            {
                cling(0.3f);
                // Drives the curl from the 30 that Curl ends on up to 43.
                moth.abdCurl = Mathf.Lerp(30f, 43f, q);
                moth.stingK = 1f;
            }

            internal void Venom(float q, float dt)
            {
                cling(0.5f);
                moth.abdCurl = 43f;
                moth.stingK = 1f;
                moth.bodyGlow = 1f - q;
                // The pose is still set above when the target is gone; only the venom effects are
                // skipped.
                if (t.unit == null) { return; }
                Vector3 c = Mothra.Aim(t) + Random.insideUnitSphere * (g * 0.8f);
                // The venom line grows from the wound toward a jittered point near the aim and
                // reaches it at q = 1.
                Fx.Line(wound, Vector3.Lerp(wound, c, q), 0.3f * moth.S,
                    Pal.A(MoPal.GoldHot, 0.8f), 0.12f, true);
                if (Random.value < 0.5f)
                {
                    Glyphs.Bolt(wound, Mothra.Aim(t) + Random.onUnitSphere * (g * 1.1f), 0.12f * moth.S,
                        MoPal.Gold, Color.white, 0.6f, 1, 0.1f, 0);
                }
                // The ring's inner radius grows from 0 to g and its outer radius from 1.2·g to
                // 2.2·g, while its alpha fades from 0.4 to 0.
                Fx.Ring(Mothra.Aim(t), Fx.Rot(Vector3.up, Vector3.forward), g * q, g * (1.2f + q),
                    0.2f, Pal.A(MoPal.Gold, 0.4f * (1f - q)), true, true);
            }

            internal void Leave(float q, float dt)
            {
                moth.FlyTo(exit, 40f * moth.S, dt, false);
                // Unwinds the curl from the 43 held in Venom down to zero as the legs release.
                moth.abdCurl = 43f * (1f - q);
                // The stinger retracts over the first half of the phase while the leg weights fall
                // linearly to 0.
                moth.stingK = 1f - Fx.SS(0f, 0.5f, q);
                for (int j = 0; j < 6; j++) { moth.legW[j] = 1f - q; }
                if (t.unit != null) { moth.headLook = Mothra.Aim(t); }
            }
        }

        private sealed class SlamScope
        {
            public Vector3 from, grip, slam; public bool bid0;
            public Mothra.StingScope sting;
            public System.Action<float, float> gripStep, slamStep;

            internal void Grip(float q, float dt)
            {
                // Moves from the start point to the grip point while the target is held in the bid
                // pose.
                sting.moth.Place(Vector3.Lerp(from, grip, q));
                sting.moth.poseOwn = true;
                sting.moth.pitchAdd = 40f; sting.moth.bankAdd = 20f * Mathf.Sin(q * 30f);
                sting.moth.flapRate = 5f; sting.moth.flapAmp = 24f;
                if (bid0) { KaijuOps.BidPose(sting.t, sting.moth.T3, true, sting.moth.T3, 0.2f); }
            }

            internal void Slam(float q, float dt)
            {
                float drop = q * q;
                // q² speeds up the drop. The sin(q·π) term lifts the path by up to 3·S at
                // mid-phase and returns to zero at the slam point.
                sting.moth.Place(Vector3.Lerp(grip, slam, drop) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 3f * sting.moth.S));
                sting.moth.poseOwn = true;
                sting.moth.pitchAdd = Mathf.Lerp(40f, -40f, q);
                sting.moth.bankAdd = 140f * q;
                // The last BidPose argument grows from 0.2 to 0.9 as the slam lands.
                if (bid0) { KaijuOps.BidPose(sting.t, sting.moth.T3, true, sting.moth.T3, 0.2f + 0.7f * q); }
            }
        }

        private sealed class RodanEndingScope
        {
            public Mothra moth; public float ang; public Vector3 mid, m0, r0;
            public float clashT; public Phoenix ph; public Vector3 pr0, prAway, apart;
            public float yawM; public float curl, sting; public System.Action lying;
            public Vector3 pm0, lie; public float dodge, dodgeWant; public Vector3 headWay, from0, over;
            public float standH, yawR, ps; public Vector3 chestR;
            public System.Action<float, float> riseStep, impactStep, fallStep, descendStep, chestStingStep, hoistStep, rollUpStep;

            internal void Rise(float q, float dt)
            {
                // blend carries both flyers from their start points onto the shared orbit over the
                // first 35% of the phase. The rival is placed 180 degrees opposite.
                float blend = Fx.SS(0f, 0.35f, q);
                // Angular speed rises from 140 to 300 degrees per second; at q = 0.5 it is 220.
                ang += Mathf.Lerp(140f, 300f, q) * dt;
                // The orbit tightens from radius 12·S to 5·S and climbs from height 8·S to 26·S,
                // with the climb finishing by q = 0.6.
                float radius = Mathf.Lerp(12f, 5f, q) * moth.S, height = Mathf.Lerp(8f, 26f, Fx.SS(0f, 0.6f, q)) * moth.S;
                Vector3 mothAt = Vector3.Lerp(m0, Mothra.SkyOn(mid, ang, radius, height), blend);
                Vector3 rivalAt = Vector3.Lerp(r0, Mothra.SkyOn(mid, ang + 180f, radius, height), blend);
                moth.Place(mothAt);
                moth.yaw = ang + 180f; moth.poseOwn = true; moth.pitchAdd = 26f;
                moth.bankAdd = 20f * Mathf.Sin(q * 20f);
                moth.flapRate = 3f; moth.flapAmp = 50f;
                moth.headLook = rivalAt;
                moth.frontFree = true;
                // reach is 1 - clashT / 0.12 clamped, so the forelegs stay near the body and only
                // reach toward the midpoint in the last 0.12 s before a clash. For example, clashT
                // = 0.06 gives 0.5, and clashT ≤ 0 gives 1.
                float reach = Mathf.Clamp01(1f - clashT / 0.12f);
                for (int j = 0; j < 2; j++)
                {
                    // Each foreleg blends from a shoulder rest point in body space toward the
                    // midpoint between the two flyers by reach. legSnap uses the same value.
                    moth.legAim[j] = Vector3.Lerp(moth.joint[0] + moth.bodyQ * (new Vector3(j == 0 ? -1.8f : 1.8f, 1.2f, 1.5f) * moth.S),
                        Vector3.Lerp(mothAt, rivalAt, 0.5f), reach);
                    moth.legW[j] = 1f; moth.legSnap[j] = reach;
                }
                ph.SkyPose(rivalAt, ang, 20f * Mathf.Sin(q * 20f + 1f), 14f, 0.3f, 1f, reach, mothAt);
                clashT -= dt;
                // No clash fires before q passes 0.3. If clashT has already dropped to zero by
                // then, reach stays at 1 until the first clash resets it to 0.4.
                if (clashT <= 0f && q > 0.3f)
                {   clashT = 0.4f;
                    // Clash effects go at the midpoint between the flyers, jittered by up to S.
                    Vector3 clashAt = (mothAt + rivalAt) * 0.5f + Random.insideUnitSphere * moth.S;
                    Fx.Clash(clashAt, (rivalAt - mothAt).normalized, false);
                    Fx3D.Sparks(clashAt, Random.onUnitSphere, 10, 12f, Color.white, MoPal.Gold, 0.05f);
                    Fx.Star(clashAt, 3f * moth.S, Color.white, 0.1f);
                    ScreenFx.Shake(0.5f, 0.15f); ScreenFx.Hitstop(0.04f, 0.06f);
                }
            }

            internal void Impact(float q, float dt)
            {
                // Fx.Out shapes the rival's slide from pr0 to prAway, while the moth flies toward
                // pm0 and keeps turning to face it.
                Vector3 sp = Vector3.Lerp(pr0, prAway, Fx.Out(q));
                // The heading is taken from −apart, so the rival faces back along the separation
                // vector.
                ph.SkyPose(sp, Mathf.Atan2(-apart.x, -apart.z) * Mathf.Rad2Deg, 0f,
                    30f * q, 0.2f, 0.3f, 0f, pm0);
                moth.FlyTo(pm0, 4f * moth.S, dt, false);
                moth.TurnTo(sp, 400f, dt);
                moth.headLook = sp;
            }

            internal void Fall(float q, float dt)
            {
                // q² speeds up the fall toward lie, and the sine adds a 2·S hop that returns to
                // zero on landing.
                moth.Place(Vector3.Lerp(pm0, lie, q * q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 2f * moth.S));
                moth.poseOwn = true; moth.pitchAdd = Mathf.Lerp(26f, -8f, q);
                // The bank rolls up to 178 degrees, upside down, over the first 80% of the fall.
                moth.bankAdd = Mathf.Lerp(0f, 178f, Fx.SS(0f, 0.8f, q));
                moth.wingHold = q; moth.wingHoldAng = 10f; moth.flapRate = 0f;
                ph.SkyPose(prAway, Mathf.Atan2(-apart.x, -apart.z) * Mathf.Rad2Deg, 0f, 10f, 0.2f, 0.4f,
                    0f, moth.T3);
            }

            internal void Lie()
            {
                // Runs without q or dt and uses Time.deltaTime directly. dodge eases toward
                // dodgeWant, and the sideways offset is perpendicular to headWay.
                dodge = Mathf.Lerp(dodge, dodgeWant, Mothra.Damp(16f, Time.deltaTime));
                // Cross(up, headWay) is horizontal and perpendicular to headWay. The sideways
                // slide reaches 2.2·S when dodge is 1.
                Vector3 at = lie + Vector3.Cross(Vector3.up, headWay) * (dodge * 2.2f * moth.S);
                moth.Place(at);
                moth.yaw = yawM + dodge * 16f;
                // The 178 degree bank matches where Fall ends, so the hand-over from the dive has
                // no jump.
                moth.poseOwn = true; moth.pitchAdd = -8f; moth.bankAdd = 178f + dodge * 22f;
                moth.wingHold = 1f; moth.wingHoldAng = -30f + 2f * Mathf.Sin(Time.time * 4f);
                moth.flapRate = 0f;
                // Applies the curl and sting values that the later phases store on this scope, so
                // changes to them show up the next time Lie runs.
                moth.abdCurl = curl; moth.stingK = sting;
                for (int j = 0; j < 6; j++)
                {   moth.legW[j] = 0.5f;
                    // Each leg twitches on its own phase offset j, so the six legs do not move in
                    // unison.
                    moth.legAim[j] = moth.ClawTip(j) + Vector3.up * (0.2f * moth.S * Mathf.Sin(Time.time * 7f + j));
                }
                moth.headBusy = true;
                moth.headLook = ph.BeakPoint;
            }

            internal Vector3 HeadPoint()
            {
                return moth.HeadPos;
            }

            internal void Descend(float q, float dt)
            {
                // Calls the lying delegate first, so the moth's pose is refreshed before the rival
                // is posed this frame.
                lying();
                float ease = Fx.SS(0f, 1f, q);
                // The rival moves from from0 to standH above over, arcing up by as much as 4·S
                // mid-way.
                Vector3 at = Vector3.Lerp(from0, over + Vector3.up * standH, ease)
                    + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 4f * moth.S);
                ph.SkyPose(at, yawR, 0f, Mathf.Lerp(10f, 0f, ease), Mathf.Lerp(0.3f, 0f, ease), 1f - ease, 0f,
                    HeadPoint());
            }

            internal void ChestSting(float q, float dt)
            {
                lying();
                // These values take effect through Lie on its next run, which holds the stinger
                // out and the curl at 52.
                sting = 1f; curl = 52f;
                moth.bodyGlow = 1f - q;
                Vector3 jitter = Random.insideUnitSphere * (0.06f * ps);
                // The jitter of up to 0.06·ps makes the rival tremble while the sting is in.
                ph.SkyPose(over + Vector3.up * (standH * 0.8f) + jitter, yawR, 0f, -22f, 0f, 0f, 1f,
                    over + headWay * (6f * moth.S) + Vector3.up * (5f * ps));
                if (Random.value < 0.3f)
                {
                    Glyphs.Bolt(chestR, chestR + Random.onUnitSphere * (3f * ps), 0.1f * moth.S,
                        MoPal.Gold, Color.white, 0.6f, 1, 0.08f, 0);
                }
            }

            internal void Hoist(float q, float dt)
            {
                lying();
                // Retracts the sting and unwinds the curl from 52 to 10 while all six legs grab
                // around chestR.
                sting = 1f - q; curl = Mathf.Lerp(52f, 10f, q);
                for (int j = 0; j < 6; j++)
                {
                    moth.legW[j] = 1f; moth.legAim[j] = chestR + Random.insideUnitSphere * (0.6f * moth.S);
                    moth.legSnap[j] = 1f;
                }
                // The rival is pulled back along headWay and lifted by 2·S each way by q = 1,
                // while its pitch goes from −22 to 28.
                ph.SkyPose(over + Vector3.up * (standH * 0.8f) - headWay * (2f * moth.S * q) + Vector3.up * (2f * moth.S * q),
                    yawR, 0f, -22f + 50f * q, 0f, 0f, 1f, over + Vector3.up * (20f * ps));
            }

            internal void RollUp(float q, float dt)
            {
                float ease = Fx.SS(0f, 1f, q);
                moth.poseOwn = true;
                moth.pitchAdd = Mathf.Lerp(-8f, 20f, ease);
                // The bank unwinds from 178 to 0, reversing the roll Fall applied, as the altitude
                // rises from 0.7·StandH to HoverH.
                moth.bankAdd = 178f * (1f - ease);
                moth.alt = Mathf.Lerp(moth.StandH * 0.7f, moth.HoverH, ease);
                moth.wingHold = 1f - ease; moth.wingHoldAng = Mathf.Lerp(-30f, 30f, ease);
                moth.flapRate = 2.4f; moth.flapAmp = 56f;
                for (int j = 0; j < 6; j++) { moth.legW[j] = 0.5f * (1f - ease); }
            }
        }

        private sealed class RodanBeatScope
        {
            public bool last; public Vector3 target0; public bool landed;
            public Mothra.RodanEndingScope ending;
            public System.Action<float, float> windUpStep, strikeStep, followStep;

            internal void WindUp(float q, float dt)
            {
                ending.lying();
                float ease = Fx.SS(0f, 1f, q);
                // The last beat winds up further, with pitch 22 instead of 14 and a higher aim
                // point. Only the last beat starts the tail curl, reaching 30.
                ending.ph.SkyPose(ending.over + Vector3.up * ending.standH, ending.yawR, 0f,
                    (last ? 22f : 14f) * ease, 0f, 0f, last ? ease : 0.4f * ease,
                    ending.over + ending.headWay * (2f * ending.moth.S) + Vector3.up * ((last ? 14f : 10f) * ending.ps));
                if (last) { ending.curl = 30f * ease; }
            }

            internal void Strike(float q, float dt)
            {
                ending.lying();
                ending.ph.SkyPose(ending.over + Vector3.up * (ending.standH * (1f - 0.25f * q)), ending.yawR, 0f,
                    Mathf.Lerp(last ? 22f : 14f, -34f, Fx.Out(q)), 0f, 0f, 1f,
                    Vector3.Lerp(ending.over + Vector3.up * (10f * ending.ps), last ? ending.moth.C : target0, q));
                // (q - 0.45) / 0.55 maps q from 0.45..1 onto 0..1, so the curl continues from the
                // 30 that WindUp leaves and finishes at 52.
                if (last && q > 0.45f) { ending.sting = 1f; ending.curl = Mathf.Lerp(30f, 52f, (q - 0.45f) / 0.55f); }
                // landed latches the impact, so the ground effects fire once per beat, only on
                // beats other than the last and only after q = 0.9.
                if (!landed && q > 0.9f && !last)
                {
                    landed = true;
                    Vector3 ground = ending.moth.OnGround(target0);
                    Fx3D.DustBlast(ground, 2.6f * ending.moth.S * Titans.Smoke);
                    Fx.GroundCrack(ground, Vector3.up, 2.4f * ending.moth.S, false, false, false);
                    Fx.Debris(ground + Vector3.up * 0.4f, 6, 8f);
                    ScreenFx.Shake(0.9f, 0.2f);
                    ending.moth.Ghost(0.3f, Pal.A(Color.white, 0.3f));
                }
            }

            internal void FollowThrough(float q, float dt)
            {
                ending.lying();
                // Holds the rival at three quarters of standH, pitched down at −34, still aimed at
                // target0 after the strike.
                ending.ph.SkyPose(ending.over + Vector3.up * ending.standH * 0.75f, ending.yawR, 0f, -34f, 0f, 0f,
                    0.3f, target0);
            }
        }

        private sealed partial class TempestScope
        {
            /// <summary>
            /// State for the storm move, with four step delegates for its storm, raise, sweep and
            /// settle phases.
            /// </summary>
            public float total;
            public Mothra moth; public Vector3 station, eye; public float swirl, spinS, fxT, R;
            public float boltT;
            public UnitRef titan; public float liftT;
            public List<UnitRef> caught;
            public bool bid, win;
            public System.Action<float, float> stormStep, raiseStep, sweepStep, settleStep;
        }
    }
}
