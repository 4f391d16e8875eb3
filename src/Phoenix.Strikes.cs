/*
 * Scripted attack and movement poses for the phoenix, each a coroutine that runs timed phases back
 * to back through Over. A phase's lambda is called with q, the progress through the phase, and h,
 * the step's time slice. Each call writes shared pose fields such as alt, pitch, bank, wingOpen,
 * crouch, tailSpread, beakWant and the per-side foot and wing aims, moves the body with MoveBy or
 * SetCentre, and emits effects. Values captured between phases, such as a start altitude or the
 * last wing tip, let a later phase begin where the earlier one ended. Distances scale by S.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Static map from int keys to phoenix instances, shared by every instance.
        /// </summary>
        public static readonly Dictionary<int, Phoenix> ByHealth = new Dictionary<int, Phoenix>();

        /// <summary>
        /// TZ, TR and TY each hold six entries.
        /// </summary>
        private static readonly float[] TZ = { -2f, -1.3f, -0.4f, 0.6f, 1.4f, 1.9f };
        private static readonly float[] TR = { 0.55f, 1.05f, 1.4f, 1.45f, 1.15f, 0.78f };
        private static readonly float[] TY = { 0.10f, 0.05f, 0f, 0f, 0.15f, 0.35f };

        private static readonly Color Magma = new Color(1f, 0.33f, 0.05f);
        private static readonly Color WhiteHot = new Color(1f, 0.85f, 0.55f);
        private static readonly Vector3 RdShoulder = new Vector3(1.1576f, 0.2659f, 2.0865f);
        private static readonly Vector3 RdHip = new Vector3(0.7455f, -0.1885f, -1.3032f);
        private static readonly Vector3 RdJawAt = new Vector3(0f, -0.1199f, 0.106f);
        private static readonly Vector3 RdEyeAt = new Vector3(0.1977f, 0.1253f, 0.5377f);

        // ─────────── POSES ───────────

        // EVADE — drive out, burst up off the floor, then drop back down to it.
        private IEnumerator Evade(Vector3 away)
        {
            // Captured before the burst so the final drop lands back at the starting altitude, not
            // at StandH.
            float floor = alt;
            // Speed tapers as 5*S*(1-q), and dividing h by the 0.5 phase length spreads it so the
            // drive covers about 2.5*S in total. About half the steps also puff dust at ground
            // level.
            yield return Over(0.5f, (q, h) => { MoveBy((away * (5f * S * (1f - q) * h / 0.5f))); if (Random.value < 0.5f) Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.2f * S); });    // drive out
            yield return Over(0.6f, (q, h) =>      // burst out and up
            {
                float u = Fx.SS(0f, 1f, q);
                bank = 78f * (1f - u);
                // Eases from the floor up to StandH*S as bank unwinds from 78 to 0. The wings open
                // wider and narrow again on sin(q*pi), and beat through one full ±40 cycle.
                alt = Mathf.Lerp(floor, StandH * S, u);
                pitch = 32f * u;
                wingOpen = Mathf.Lerp(0.45f, 0.95f, Mathf.Sin(q * Mathf.PI));
                Wings(40f * Mathf.Sin(q * Mathf.PI * 2f));
                crouch = 0.6f * (1f - u);
                beakWant = 0.6f * (1f - q);
            });
            // Read after the burst so the drop starts from the height actually reached.
            float a0 = alt;
            yield return Over(0.22f, (q, h) =>     // drop back to the floor
            {
                // The q*q curve makes the drop accelerate like a fall. Bank climbs back to 78,
                // matching its value at the start of the burst.
                alt = Mathf.Lerp(a0, floor, q * q);
                bank = 78f * q;
                MoveBy(away * (4f * S * h / 0.22f));
            });
        }

        // DODGE — a sideways dash trailing streaks and after-images.
        private IEnumerator Dodge(Vector3 from, float sgn, float rise)
        {
            Vector3 side = right * sgn;
            // Tracks how far the dash has gone. Each step moves only the difference from the eased
            // target 15*S*Out(q), so the steps always sum to 15*S, whatever the frame rate.
            float moved = 0f;
            bool second = false;
            yield return Over(0.15f, (q, h) => { Wings(74f * q); pitch = 10f * q; tailSpread = q; });      // wings up
            yield return Over(0.2f, (q, h) =>      // the dash
            {
                float st = 15f * S * Fx.Out(q) - moved; moved += st;
                MoveBy(side * st);
                // The rise is spread over the 0.2 phase, and altitude never drops below 3*S during
                // the dash.
                alt = Mathf.Max(3f * S, alt + rise * h / 0.2f);
                Wings(Mathf.Lerp(70f, -60f, Fx.SS(0f, 0.6f, q)));
                bank = sgn * 55f * (1f - q);
                for (int i = 0; i < 2; i++)
                    Streak(wingTip[i], wingTip[i] - side * (5f * S), 0.4f * S, Pal.A(Color.white, 0.6f));
                Rush(side, 7f);
                // The second flag limits this after-image to one, after 40% of the dash. The line
                // below adds one on every step between 15% and 30%, so how many it adds depends on
                // step size.
                if (!second && q > 0.4f) { second = true; Ghost(0.45f, Pal.A(Color.white, 0.4f)); }
                if (q > 0.15f && q < 0.3f) Ghost(0.3f, Pal.A(Color.white, 0.3f));
            });
            yield return Over(0.4f, (q, h) =>      // coast out and turn back
            {
                Wings(-60f * (1f - q));
                bank = 0f;
                // A tapering coast of about 1.5*S in total while the body turns back toward the
                // point it dodged from.
                MoveBy(side * (3f * S * (1f - q) * h / 0.4f));
                TurnTo(from, 220f, h);
                tailSpread = 1f - 0.7f * q;
            });
        }

        // STOMP — rear up on one leg with the wings thrown open, then stamp it down and settle.
        private IEnumerator FootStomp(UnitRef t, float c)
        {
            // Picks the stamping leg at random. Index 0 is the left side, given the -0.9 offset
            // used later.
            int side = Random.value < 0.5f ? 0 : 1;
            yield return Over(0.3f, (q, h) =>       // coil: up on the draw leg, wings out
            {
                float u = Fx.SS(0f, 1f, q);
                TurnTo(Foot(t), 200f, h);
                wingOpen = 0.75f * u; Wings(40f * u);
                // Rears up by (0.5+1.3c)*S over the stand height. For example c=1 gives 1.8*S and
                // c=0 gives 0.5*S.
                alt = StandH * S + (0.5f + 1.3f * c) * S * u;
                pitch = 32f + 8f * u;
                // Lifts the chosen foot forward of the chest. footW blends the foot from its
                // normal placement toward this aim.
                footAim[side] = C + bodyFwd * (2.4f * S) + Vector3.up * (0.3f * S);
                footW[side] = u;
                tailSpread = u;
            });
            // up0 is where the foot ended the coil. last follows the foot during the stamp for the
            // claw trail.
            Vector3 up0 = footPos[side], last = footPos[side];
            float a0 = alt;
            Vector3 g;
            // Probes for ground downward from 5*S above a point ahead of and beside the chosen
            // leg, reaching 10*S. If nothing is hit, it uses the ground under a point 2*S ahead.
            if (!Fx.TryGround(pos + fwd * (1.5f * S) + right * ((side == 0 ? -0.9f : 0.9f) * S) + Vector3.up * (5f * S), 10f * S, out g, out _)) g = OnGround(pos + fwd * (2f * S));
            yield return Over(0.13f, (q, h) =>      // STAMP
            {
                // q*q makes the foot speed up into the ground. The body sinks to 0.3*S under the
                // stand height and lurches 1.2*S forward in total.
                footAim[side] = Vector3.Lerp(up0, g, q * q);      // accelerates onto it
                alt = Mathf.Lerp(a0, StandH * S - 0.3f * S, q * q);
                MoveBy(fwd * (1.2f * S * h / 0.13f));                   // a lurch of momentum
                Wings(Mathf.Lerp(40f, -30f, q));
                // Draws claw marks from the foot's previous position to its current one, then
                // advances last.
                Claws(last, footPos[side], 0.4f * S); last = footPos[side];
            });
            yield return Over(0.32f, (q, h) =>      // back to base, wings settle
            {
                // u runs from 1 to 0, releasing the foot weight, folding the wings and raising the
                // body from the sunk height back to StandH*S.
                float u = 1f - Fx.SS(0f, 1f, q);
                footW[side] = u; wingOpen = 0.75f * u; Wings(-30f * u); alt = StandH * S - 0.3f * S * u; tailSpread = u;
            });
        }

        // HOOK — step across and back.
        private IEnumerator ClawSwipe(UnitRef t, float side)
        {
            // Negated, so a positive side steps toward -right.
            Vector3 sideV = -right * side;
            float moved = 0f;
            yield return Over(0.45f, (q, h) =>      // step across, settle
            {
                float u = Fx.Out(q);
                // Same accumulator scheme as the dodge: the steps sum to exactly 2.6*S, eased out.
                float st = 2.6f * S * u - moved; moved += st;
                MoveBy(sideV * st);
                bank = side * 26f * u;
                // The crouch dips to 0.6 mid-step and is 0 again at both ends.
                crouch = 0.6f * Mathf.Sin(q * Mathf.PI);
                // Reaches the head out over the stepping side while it keeps looking at the
                // target.
                headAim = C + bodyFwd * (2.2f * S) + sideV * (2.4f * S) + Vector3.up * (0.6f * S);
                headLook = Aim(t);
                Rush(sideV, 4f);
            });
            yield return Over(0.3f, (q, h) =>       // recover
            {
                bank = side * 26f * (1f - q);
                TurnTo(Foot(t), 160f, h);
                headLook = Aim(t);
            });
        }

        // WING STRIKE — one wing raised high behind, then swept down and across through the quarry.
        private IEnumerator WingStrike(UnitRef t, float c, int side)
        {
            // Side 0 maps to -1 and side 1 to +1, so the wind-up twists toward the raised wing.
            float sg = side == 0 ? -1f : 1f;
            float turned = 0f, back = 0f;
            Vector3 high = C;
            bool hit = false;
            yield return Over(0.35f, (q, h) =>      // raise the wing, twist away
            {
                float u = Fx.SS(0f, 1f, q);
                // turned accumulates the yaw deltas, so the twist totals sg*(25+20c). For example
                // c=1 on side 1 gives +45 degrees.
                float st = sg * (25f + 20f * c) * u - turned; turned += st;
                yaw = yaw + st;
                wingOpen = u;
                // Recomputed every step because C moves while the body turns.
                high = C + (Vector3.up * 8f - fwd * 4f + right * (sg * 6f)) * S;
                wingAim[side] = high;
                wingAimW[side] = u;
                // The other wing is pulled in by 15 while this one rises.
                wingAdd[1 - side] = -15f * u;
                pitch = 32f + 6f * u;
            });
            // mid and end are fixed from the pose after the wind-up. end lies across on the
            // opposite side, so the sweep crosses in front of the body.
            Vector3 mid = C + (fwd * 7f + Vector3.up * 3f) * S;
            Vector3 end = C + (fwd * 4f - right * (sg * 7f)) * S;
            Vector3 last = wingTip[side];
            back = turned;
            yield return Over(0.2f, (q, h) =>       // the sweep
            {
                float u = Fx.SS(0f, 1f, q);
                // b eases from turned to -sg*(20+10c), and only the change since the last step is
                // applied to yaw. With side 1 and c=1 the yaw goes from +45 to -30, a 75 degree
                // sweep.
                float b = turned - (turned + sg * (20f + 10f * c)) * u;
                float d = b - back; back = b;
                yaw = yaw + d;
                // The first 55% arcs from high to mid with smoothing, and the rest eases out from
                // mid to end.
                wingAim[side] = q < 0.55f ? Vector3.Lerp(high, mid, Fx.SS(0f, 1f, q / 0.55f)) : Vector3.Lerp(mid, end, Fx.Out((q - 0.55f) / 0.45f));
                wingAimW[side] = 1f;
                pitch = Mathf.Lerp(38f, 18f, u);
                crouch = 0.4f * c * u;
                MoveBy(fwd * ((0.5f + 0.8f * c) * S * h / 0.2f));
                Streak(last, wingTip[side], (0.8f + 0.5f * c) * S, Pal.A(Color.white, 0.7f));
                Streak(wrist[side], wrist[side] + (last - wingTip[side]) * 0.6f, 0.5f * S, Pal.A(Color.white, 0.45f));
                // Taken before last is advanced, so it is this step's tip motion, used as the hit
                // direction.
                Vector3 swing = wingTip[side] - last;
                last = wingTip[side];
                // Fires the hit once, on the first step at or past 55%, when the wing reaches mid.
                // A zero-length swing falls back to the sweep's sideways direction.
                if (!hit && q >= 0.55f)
                {
                    hit = true;
                    WingHit(side, c, t, swing.sqrMagnitude > 1e-06f ? swing.normalized : -right * sg);
                }
            });
            yield return Over(0.3f, (q, h) =>       // recover
            {
                float u = 1f - Fx.SS(0f, 1f, q);
                // Unwinds the overswing back to 0. The wind-up, sweep and recovery deltas cancel,
                // so yaw ends where it was before the strike.
                float b = -sg * (20f + 10f * c) * u;
                float d = b - back; back = b;
                yaw = yaw + d;
                wingAimW[side] = u;
                wingOpen = u;
                wingAdd[1 - side] = -15f * u;
                pitch = Mathf.Lerp(32f, 18f, u);
                crouch = 0.4f * c * u;
            });
        }

        // HOVER BITE — hang in the air beside the quarry, gape, lunge with the beak, then climb away.
        private IEnumerator HoverBite(UnitRef t, float c)
        {
            // Re-evaluated every step so the hover point follows the target as it moves.
            System.Func<Vector3> perch = () =>
            {
                // Without a target it aims at its own centre. d is then zero, and the -fwd
                // fallback below picks the direction.
                Vector3 a = t.unit != null ? Aim(t) : Centre;
                Vector3 d = Centre - a;
                d.y = 0f;
                // When the target is within 1 unit horizontally, it hovers behind its own facing
                // instead. The perch sits 4.2*S out from the target on that side and 3.4*S up.
                d = d.sqrMagnitude > 1f ? d.normalized : -fwd;
                return a + d * (4.2f * S) + Vector3.up * (3.4f * S);
            };
            yield return Over(0.5f, (q, h) =>       // settle into the hover
            {
                Hover(perch(), h);
                TurnTo(Foot(t), 300f, h);
                pitch = 42f * Fx.SS(0f, 1f, q);
                Flap(2.4f, 46f);
                tuck = 1f - q;
                // Zeroed here so the climb phase builds speed from rest.
                airSpeed = 0f;
                bank = 0f;
                tailSpread = 1f;
                tailLift = -12f;
            });
            yield return Over(0.3f, (q, h) =>       // gape
            {
                Hover(perch(), h);
                headAim = C + bodyFwd * (1.2f * S) + bodyUp * (2.6f * S);
                headLook = Aim(t);
                beakWant = 0.7f * q;
            });
            yield return Over(0.15f, (q, h) =>      // the lunge
            {
                Vector3 a = Aim(t);
                Vector3 gul = C + bodyFwd * (1.75f * S);
                Vector3 d = a - gul;
                // Drifts the body a fraction 0.25*c of the way from the perch toward the target
                // during the lunge.
                Hover(Vector3.Lerp(perch(), a, 0.25f * c), h);
                // The head reaches from a point in front of the chest toward the target, capped at
                // 3.6*S.
                headAim = gul + d.normalized * Mathf.Min(d.magnitude, 3.6f * S);
                headLook = a + d;
                beakWant = 1f;
                pitch = Mathf.Lerp(42f, 20f, q);
            });
            yield return Over(0.6f, (q, h) =>       // climb away
            {
                alt = alt + 9f * S * h;
                // At 20*S per unit of h, the 0.6 phase brings speed from 0 to 12*S, under the 16*S
                // cap.
                airSpeed = Mathf.MoveTowards(airSpeed, 16f * S, 20f * S * h);
                MoveBy(fwd * (airSpeed * h));
                pitch = 22f * (1f - q);
                tuck = q;
                tailSpread = 1f - 0.7f * q;
                tailLift = 0f;
            });
        }

        // BLAST — rear back drawing in the fire, then throw the wings forward in a blast.
        private IEnumerator FlareBlast(UnitRef t)
        {
            yield return Over(0.8f, (q, h) =>       // draw in the fire
            {
                // The pose ramps over the first half of the draw and then holds, while glow and
                // beak keep rising over the whole phase.
                float u = Fx.SS(0f, 0.5f, q);
                TurnTo(Foot(t), 120f, h);
                crouch = -0.35f * u;
                pitch = Mathf.Lerp(32f, 52f, u);
                wingOpen = u;
                Wings(62f * u);
                wingSweep = 22f * u;
                tailSpread = u;
                glow = q;
                beakWant = 0.5f * q;
                if (Random.value < 0.7f)
                {
                    // About 70% of steps draw a line from a random point 9*S out, halfway toward a
                    // spot between a wrist and the centre, so the fire seems drawn inward.
                    Vector3 from = C + Random.onUnitSphere * (9f * S);
                    Vector3 to = Vector3.Lerp(wrist[Random.Range(0, 2)], C, Random.value);
                    Fx.Line(from, Vector3.Lerp(from, to, 0.5f), 0.14f * S, Pal.A(PhPal.Fire, 0.6f), 0.12f, true);
                }
                if (Random.value < 0.25f)
                    Fx.Ring(C, Fx.Rot(fwd, Vector3.up), (9f - 6f * q) * S, 1.5f * S, 0.25f, Pal.A(PhPal.Fire, 0.3f), true, true);
            });
            // Fixed at the blast start so the 1.5*S recoil runs straight back even if the facing
            // changes.
            Vector3 dir = fwd;
            yield return Over(0.16f, (q, h) =>      // the blast
            {
                Wings(Mathf.Lerp(62f, -58f, Fx.SS(0f, 1f, q)));
                wingSweep = Mathf.Lerp(22f, -18f, q);
                pitch = Mathf.Lerp(52f, 24f, q);
                crouch = Mathf.Lerp(-0.35f, 0.5f, q);
                MoveBy(-dir * (1.5f * S * h / 0.16f));
                beakWant = 1f;
            });
            yield return Over(0.4f, (q, h) =>       // recover
            {
                float u = 1f - Fx.SS(0f, 1f, q);
                Wings(-58f * u);
                wingSweep = -18f * u;
                wingOpen = u;
                pitch = Mathf.Lerp(32f, 24f, u);
                crouch = 0.5f * u;
                // glow drops from its drawn value of 1 to 0.6 at once, then fades to 0.
                glow = u * 0.6f;
                beakWant = u;
                tailSpread = u;
            });
        }

        // LIFT OFF — unroll the barrel and climb away, settling to glide speed.
        private IEnumerator LiftOff(float b0, float b1, float climb, float seconds)
        {
            // Start speed for the blend toward a 19*S glide.
            float sp = airSpeed;
            yield return Over(seconds, (q, h) =>
            {
                barrel = Mathf.Lerp(b0, b1, Fx.Out(q));
                // Blends from the current value each step, so wingSweep falls faster than linear
                // and reaches 0 at q=1.
                wingSweep = Mathf.Lerp(wingSweep, 0f, q);
                alt = alt + climb * h / seconds;
                airSpeed = Mathf.Lerp(sp, 19f * S, q);
                MoveBy(fwd * (airSpeed * h));
                pitch = 24f * (1f - q);
                // Caps glow so it reaches 0 by the end without ever raising it.
                glow = Mathf.Min(glow, 1f - q);
            });
        }

        // STOOP — climb, look down on the quarry, plummet onto it, then roll away.
        private IEnumerator StoopAbility(UnitRef t, bool titan, bool win)
        {
            // top is 9*S above the starting altitude.
            float a0 = alt, top = alt + 9f * S, sp = airSpeed;
            bool bid = false;
            yield return Over(1.0f, (q, h) =>       // climb
            {
                alt = Mathf.Lerp(a0, top, Fx.Out(q));
                // Pitch rises to 80 within the first 20% and eases back to 0 over the last 30%.
                pitch = 80f * Fx.SS(0f, 0.2f, q) * (1f - Fx.SS(0.7f, 1f, q));
                Wings(q < 0.3f ? Mathf.Lerp(70f, -55f, q / 0.3f) : Mathf.Lerp(-55f, 12f, (q - 0.3f) / 0.7f));
                MoveBy(fwd * (sp * 0.5f * (1f - q) * h));
                bank = 0f;
                Rush(Vector3.up, 9f);
            });
            yield return Over(0.35f, (q, h) =>      // look down on the quarry
            {
                pitch = -12f * q;
                headAim = C + bodyFwd * (2f * S) - Vector3.up * (1.6f * S);
                headLook = t.unit != null ? Aim(t) : OnGround(pos);
                tailSpread = 1f;
                if (t.unit != null) TurnTo(Foot(t), 220f, h);
            });
            Vector3 from = C, lastC = C;
            // Keeps the last known aim point, so the dive still finishes if the target is missing
            // or dies mid-plummet.
            Vector3 lastAim = t.unit != null ? Aim(t) : OnGround(pos);
            yield return Over(0.45f, (q, h) =>      // the plummet
            {
                if (t.unit != null && !t.Dead) lastAim = Aim(t);
                // q*q accelerates the fall from the fixed start toward 2.8*S above the aim.
                Vector3 at = Vector3.Lerp(from, lastAim + Vector3.up * (2.8f * S), q * q);
                Vector3 dv = lastAim - from;
                SetCentre(at);
                // Yaw is set only when the horizontal separation exceeds 1, so it is never taken
                // from a near-vertical vector.
                if (new Vector2(dv.x, dv.z).sqrMagnitude > 1f) yaw = Mathf.Atan2(dv.x, dv.z) * Mathf.Rad2Deg;
                pitch = -Mathf.Lerp(40f, 78f, q);
                bank = 0f;
                Fx.Line(lastC, at, 0.8f * S, Pal.A(Color.white, 0.5f), 0.3f, true);
                if (Random.value < 0.25f && dv.sqrMagnitude > 1f)
                    Fx.Ring(at, Fx.Rot(dv.normalized, Vector3.forward), 1f * S, 5f * S, 0.15f, Pal.A(Color.white, 0.35f), true, true);
                Rush(Vector3.down, 10f);
                lastC = at;
                if (titan && !win)
                {
                    // Calls Bid on each step past halfway until it returns true, then holds the
                    // bid pose for the rest of the dive. This happens only for a titan when win is
                    // false.
                    if (!bid && q > 0.5f) bid = Bid(t);
                    if (bid) BidPose(t, pos, true, C, 0.3f);
                }
            });
            Vector3 f0 = C;
            // Flattened to horizontal before the 10*S roll-away target is set.
            Vector3 away = -fwd; away.y = 0f; away = away.normalized;
            Vector3 land = f0 + away * (10f * S);
            yield return Over(0.6f, (q, h) =>       // roll away from the impact
            {
                // The roll follows an arc peaking 9*S up at mid-phase, while barrel spins 620 per
                // unit of h.
                SetCentre(Vector3.Lerp(f0, land, q) + Vector3.up * (9f * S * Mathf.Sin(q * Mathf.PI)));
                barrel = barrel + 620f * h;
                pitch = -20f;
                if (Random.value < 0.6f) Fx3D.Embers(C, 3, 2f * S, false);
                Rush(away, 7f);
            });
        }

        // CHARGE — skid low along the ground, claws down, scorching and smashing as it goes.
        private IEnumerator ScorchCharge(Vector3 dir)
        {
            // The previous foot positions, kept so the claw trails join up step to step.
            Vector3 l0 = footPos[0], l1 = footPos[1];
            float cut = 0f;
            yield return Over(0.8f, (q, h) =>
            {
                // Speed falls from 30*S to 12*S, so the charge covers about 16.8*S over its 0.8
                // length.
                float st = 30f * S * (1f - 0.6f * q) * h;
                MoveBy(dir * st);
                // Pinned low at 2.4*S, with both feet fully weighted onto the ground 1*S ahead.
                alt = 2.4f * S;
                pitch = 12f;
                for (int i = 0; i < 2; i++)
                {
                    footAim[i] = OnGround(pos + dir * (1f * S) + right * ((i == 0 ? -0.9f : 0.9f) * S)) + Vector3.up * (0.3f * S);
                    footW[i] = 1f;
                }
                Claws(l0, footPos[0], 0.4f * S);
                Claws(l1, footPos[1], 0.4f * S);
                l0 = footPos[0];
                l1 = footPos[1];
                cut += st;
                // Every 1.6*S of travel leaves a scorch with debris, a smash and a shake, about
                // ten over the charge. cut resets to 0, so the overshoot past 1.6*S is dropped.
                if (cut > 1.6f * S)
                {
                    cut = 0f;
                    Vector3 g = OnGround((footPos[0] + footPos[1]) * 0.5f);
                    HeatScar(g, 2.4f * S);
                    Fx3D.DustPuff(g + Vector3.up * 0.4f, 2.4f * S);
                    Fx3D.Pebbles(g + Vector3.up * 0.2f, Vector3.up - dir * 0.3f, 5, 10f, S);
                    Fx3D.Embers(g + Vector3.up * 0.5f, 4, 1.5f * S, false);
                    Smash(g, 2.9f * S, 260f, dir * 8f + Vector3.up * 9f, true, null);
                    ScreenFx.Shake(0.4f, 0.1f);
                }
            });
        }
    }
}
