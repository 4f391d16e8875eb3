/*
 * Runs the metal titan's close-quarters handling of other units: losing a clash, seizing, holding,
 * dropping and hurling carried units, shoving, leaping and knocking units down, impact and arc
 * effects, area damage, answers to incoming beams, and the checks that open a wrestle. Most
 * helpers dispatch on whichever kind reference of a UnitRef is non-null, testing them in a fixed
 * order so the first match wins, with a generic fallback for units that have none. The timed moves
 * (HurlOn, ShoveOn, LeapOn) are coroutines that step once per frame until their time runs out or
 * the unit is gone or dead. Where Bid succeeds they steer the unit and release it with Unbid at
 * the end. They share the prey, preyAt and carry fields with Smash, and Thud and Struck push
 * sagVel and spasmPitch.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio;

// The metal titan: hardpoints, cannon pods, a mouth beam and clawed arms.
internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
{
    // The lost clash: the pods blow, the joints spark, and the body is pushed
    // back onto its heels.
    IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe, Vector3 front)
    {
        // The beam is cut before the loss effects begin.
        if (mouthBeam != null)
            mouthBeam.Off();

        Say("THE SYSTEMS ARE OVERLOADING!", 2);

        // PodsOk is checked before each side, so if the pods are not ok at the start neither
        // muzzle explodes.
        for (int side = 0; side < 2; side++)
        {
            if (!PodsOk) break;
            VfxKit.Explosion(muzzle[side], 1.8f * S, BlastKind.Ordnance, Vector3.up * 4f);
            Fx3D.Sparks(muzzle[side], Vector3.up, 24, 14f, Color.white, MePal.Hazard,
                        0.05f);
        }

        Sfx.MechSound(MechCue.MetalBreak, chest);
        Anime.ImpactFrames(chest, RedLock, 2, 0.06f);
        ScreenFx.Shake(1.6f, 0.5f);
        // ultHeat is pinned at 1 here, whereas ProtocolClashed only raises it to at least 0.8.
        ultHeat = 1f;

        // Fourteen shells alternate hatches (p % 2 gives 0,1,0,1…), seven per side. Each aims at a
        // random bearing 10 to 30 units times S from pos, and the point handed to Fx.Ground is
        // raised 30*S above that spot.
        if (PodsOk)
            for (int p = 0; p < 14; p++)
            {
                int side = p % 2;
                Vector3 d = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                            * Vector3.forward;
                Vector3 land = Fx.Ground(pos + d * Random.Range(10f, 30f) * S
                                              + Vector3.up * 30f * S);
                Fire(Hatch(side), Vector3.up * 1.2f + d * 0.8f + Random.insideUnitSphere * 0.6f,
                     land, null, Random.Range(14f, 24f));
            }

        for (int i = 0; i < 6; i++)
        {
            // The joint position is taken here, outside the delegate, so each delayed burst uses
            // the point captured in its own pass; the six bursts start at 0, 0.07, … 0.35 s.
            Vector3 jp = Joint();
            Vfx.After(i * 0.07f, delegate
            {
                VfxKit.Explosion(jp, Random.Range(1f, 1.7f) * S, BlastKind.Electric,
                                 Vector3.up * 2f);
                Fx.Line(jp, jp + Random.insideUnitSphere * Random.Range(1.5f, 3f),
                        0.1f * S, MePal.Hazard, 0.12f, true);
            });
        }

        // pushed back onto its own heels
        Vector3 back = Flat(chest - front);
        // Over feeds the delegate for 0.5 s. The third HurlClimb argument starts at 1.6 and grows
        // with Remap over the first 8% of a: at a = 0.04 it is 2.7, at a = 0.08 it is 3.8.
        IEnumerator push = Over(0.5f, delegate (float a, float k)
        {
            HurlClimb(a, back, 1.6f + 2.2f * Remap(a, 0f, 0.08f, 0f, 1f));
        });
        // The push enumerator is stepped by hand with one yield per step, so it runs inside this
        // coroutine and ClashLose finishes when the push does.
        while (push.MoveNext())
            yield return null;
    }

    /// <summary>
    /// Waits until the clash is cleared or over, or this titan is dying or dead, then drops the
    /// beam, resets the clash counters and hands back through UltDone.
    /// </summary>
    private IEnumerator ProtocolClashed(UltCast cast)
    {
        while (cast.clash != null && !cast.clash.Over && !dying && !dead)
            yield return null;
        if (mouthBeam != null)
            mouthBeam.Off();
        ultHeat = Mathf.Max(ultHeat, 0.8f);
        clT = 0f;
        clBeat = 0;
        clCold = false;
        UltDone();
    }

    // ==== reach, odds, seizing ===============================================

    private static bool Reachable(UnitRef o)
    {
        // Null, unit-less or dead refs are unreachable, as is any kind that is currently aloft or
        // buried; a unit carrying none of those kind references counts as reachable.
        return o != null && o.unit != null && !o.Dead
               && !(o.hydra != null && o.hydra.Aloft)
               && !(o.phoenix != null && o.phoenix.Aloft)
               && !(o.orga != null && o.orga.Aloft)
               && !(o.mothra != null && o.mothra.Aloft)
               && !(o.sgod != null && o.sgod.Aloft)
               && !(o.bio != null && o.bio.Buried);
    }
    // The odds of winning a contest, weighed by remaining health.
    private bool Wins(UnitRef t, float edge = 0f)
    {
        float their = Pool(t);
        // The edge from health is 0.6 times the health gap over the total, clamped to 0.15–0.85.
        // With hp 600 against 200: 0.5 + 0.6*400/800 = 0.8. Equal health gives 0.5 plus edge.
        // Max(1, …) keeps the divisor non-zero when both pools are 0.
        float p = Mathf.Clamp(0.5f + 0.6f * (hp - their) / Mathf.Max(1f, hp + their) + edge, 0.15f, 0.85f);
        return Random.value < p;
    }

    // Seize takes only the kinds that can be carried.
    private bool Seize(UnitRef t)
    {
        // The listed kinds are refused outright; hydras and beasts must accept through SeizeBy,
        // and any other unit is taken without a consent call. Only on success are prey and preyAt
        // set.
        if (t == null || t.unit == null || t.Dead
            || t.levi != null || t.phoenix != null || t.mech != null
            || t.orga != null || t.gigan != null
            || t.mothra != null || t.sgod != null || t.bio != null) return false;
        if (t.hydra != null)
        {
            if (!t.hydra.SeizeBy()) return false;
        }
        else if (t.beast != null)
        {
            if (!t.beast.SeizeBy()) return false;
        }
        prey = t;
        preyAt = Aim(t);
        return true;
    }
    private void Keep(UnitRef t, Vector3 at, float rollDeg)
    {
        // Only the current prey is posed. For a kind that is neither hydra nor beast only preyAt
        // moves.
        if (t == null || prey != t) return;
        preyAt = at;
        if (t.hydra != null) t.hydra.SeizedPose(at, rollDeg);
        else if (t.beast != null) t.beast.SeizedPose(at, rollDeg);
    }
    private void Drop(UnitRef t, Vector3 vel, bool down0)
    {
        if (t == null) return;
        // prey is cleared before the unit check so a destroyed prey is not left referenced.
        if (prey == t) prey = null;
        if (t.unit == null) return;
        if (t.hydra != null) t.hydra.SeizeEnd(vel, down0);
        else if (t.beast != null) t.beast.SeizeEnd(vel, down0);
        else
        {
            // Kinds without their own seize end are flung directly and, when dropped down, tracked
            // for a crater.
            Hydra.Fling(t, vel);
            if (down0) Crater.Track(t, Hydra.SizeOf(t));
        }
    }
    private void ReleaseAll()
    {
        // The prey is let go with no velocity and not floored. carry is emptied too, so Smash
        // stops skipping those units.
        if (prey != null) Drop(prey, Vector3.zero, false);
        prey = null;
        carry.Clear();
    }
    // Knocks a unit down, each kind by its own means.
    private void Floor(UnitRef t, Vector3 away, float speed)
    {
        if (t == null || t.unit == null || t.Dead) return;
        // Titans get a ground thud and dust ring at their feet first, then are knocked like any
        // other unit.
        if (IsTitan(t))
        {
            Thud(Foot(t), 2.2f);
            Fx.Ring(OnGround(Foot(t)) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward),
                1f * S, 10f * S, 0.35f, Pal.A(BePal.Dust, 0.6f), false, false);
        }
        if (t.hydra != null) { t.hydra.Knock(away); return; }
        if (t.beast != null) { t.beast.Knock(away, speed, 2.5f); return; }
        if (t.levi != null) { t.levi.Knock(away); return; }
        if (t.phoenix != null) { t.phoenix.Knock(away); return; }
        if (t.orga != null) { t.orga.Knock(away); return; }
        if (t.gigan != null) { t.gigan.Knock(away); return; }
        if (t.mothra != null) { t.mothra.Knock(away); return; }
        if (t.sgod != null) { t.sgod.Knock(away); return; }
        if (t.bio != null) { t.bio.Knock(away); return; }
        if (t.mech != null) { t.mech.Knock(away); return; }
        // Fallback for units with no kind reference: a skid with fall set to true.
        Skid.Launch(t, away, speed, 1.2f, Hydra.SizeOf(t), Hydra.Weight(t), true);
    }

    // Throws a unit: small ones are slammed, carriable giants are flung through
    // the air, the rest are floored and shoved.
    private void Hurl(UnitRef t, Vector3 dir, float dist)
    {
        if (t == null || t.unit == null) return;
        // Non-giants are slammed. Giant hydras or beasts that accept SeizeBy are carried along an
        // arc by HurlOn. Other giants are floored and shoved 45% of dist over 0.8 s, so dist 40
        // shoves 18.
        if (!t.Giant)
        {
            Slam.Launch(t, dir, Hydra.SizeOf(t), Hydra.Weight(t));
            return;
        }
        if (t.hydra != null ? t.hydra.SeizeBy() : (t.beast != null && t.beast.SeizeBy()))
        {
            StartCoroutine(HurlOn(t, dir, dist));
            return;
        }
        Floor(t, dir, 14f);
        Shove(t, dir, dist * 0.45f, 0.8f, false, false);
    }
    private IEnumerator HurlOn(UnitRef t, Vector3 dir, float dist)
    {
        // The arc lasts 1.15 s. k runs 0→1, height is sin(kπ)*11*S and peaks at k = 0.5, and the
        // roll turns from 60 to 280 degrees. The landing point is computed from the full dist even
        // if the loop ended early.
        Vector3 from = Aim(t);
        float tt = 0f;
        while (tt < 1.15f && t.unit != null && !t.Dead)
        {
            tt += Time.deltaTime;
            float k = Mathf.Clamp01(tt / 1.15f);
            Vector3 at = from + dir * (dist * k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 11f * S);
            if (t.hydra != null) t.hydra.SeizedPose(at, 60f + 220f * k);
            else if (t.beast != null) t.beast.SeizedPose(at, 60f + 220f * k);
            // A white streak is drawn behind the unit on about half the frames.
            if (Random.value < 0.5f)
                Fx.Line(at, at - dir * (5f * S), 0.5f * S, Pal.A(Color.white, 0.4f), 0.15f, true);
            yield return null;
        }
        Vector3 land = OnGround(from + dir * dist);
        Thud(land, 4f);
        SlamFx(land, dir);
        Fx.Ring(land + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 18f * S, 0.5f,
            Pal.A(BePal.Dust, 0.6f), false, false);
        Fx3D.DustBlast(land, 6f * S);
        // SeizeEnd is called only if the unit still exists, always with the down flag set.
        if (t.unit != null)
        {
            if (t.hydra != null) t.hydra.SeizeEnd(dir, true);
            else if (t.beast != null) t.beast.SeizeEnd(dir, true);
        }
    }
    // ==== the hand ============================================================
    // Direct takes over an ordinary kaiju's facing and walk.
    private bool Bid(UnitRef t)
    {
        // Only hydras and beasts can be directed. For every other kind this returns false, so the
        // timed moves skip posing and Unbid for them.
        if (t == null || t.unit == null || t.Dead) return false;
        if (t.hydra != null) return t.hydra.Direct();
        return t.beast != null && t.beast.Direct();
    }
    private void BidPose(UnitRef t, Vector3 face, bool hands, Vector3 handsAt, float crouchK)
    {
        // Hydras get a facing and a head aim weighted 0.8 with hands and 0.2 without. Beasts get
        // the full pose. Other kinds ignore the call.
        if (t == null || t.unit == null) return;
        if (t.hydra != null)
        {
            t.hydra.Face(face);
            t.hydra.DirectHeads(handsAt, hands ? 0.8f : 0.2f, false);
            return;
        }
        if (t.beast != null) t.beast.DirectPose(face, hands, handsAt, crouchK, 0f);
    }
    // moves a unit by the given delta, each kind by its own means
    private void BidMove(UnitRef t, Vector3 delta)
    {
        // Each kind moves by its own mover. The fallback holds the unit toward a point 3 units
        // along delta, whatever its length, and skips near-zero deltas because they cannot be
        // normalized.
        if (t == null || t.unit == null) return;
        if (t.hydra != null) { t.hydra.DirectMove(delta); return; }
        if (t.beast != null) { t.beast.DirectMove(delta); return; }
        if (t.levi != null) { t.levi.Pushed(delta); return; }
        if (t.phoenix != null) { t.phoenix.Pushed(delta); return; }
        if (t.orga != null) { t.orga.Pushed(delta); return; }
        if (t.gigan != null) { t.gigan.Pushed(delta); return; }
        if (t.mothra != null) { t.mothra.Pushed(delta); return; }
        if (t.sgod != null) { t.sgod.Pushed(delta); return; }
        if (t.bio != null) { t.bio.Pushed(delta); return; }
        if (t.mech != null) { t.mech.Pushed(delta); return; }
        if (delta.sqrMagnitude > 1e-8f)
            Hydra.Hold(t, t.Center + delta.normalized * 3f);
    }
    private void Unbid(UnitRef t)
    {
        if (t == null || t.unit == null) return;
        if (t.hydra != null) t.hydra.Undirect();
        else if (t.beast != null) t.beast.Undirect();
    }
    // Body-on-body pushing: giants are driven back over time, digging trenches
    // as they go; smaller units skid.
    private void Shove(UnitRef t, Vector3 dir, float dist, float seconds, bool fall, bool guard)
    {
        if (t == null || t.unit == null || t.Dead) return;
        // The direction is flattened to the ground plane. A vertical or zero direction returns
        // without any effect.
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        if (t.Giant)
        {
            StartCoroutine(ShoveOn(t, dir, dist, seconds, fall, guard));
            return;
        }
        // Smaller units skid at dist over seconds times 1.3, with seconds floored at 0.1: dist 18
        // over 0.8 s gives 29.25.
        Skid.Launch(t, dir, dist / Mathf.Max(0.1f, seconds) * 1.3f,
                     seconds, Hydra.SizeOf(t), Hydra.Weight(t), fall);
    }
    private IEnumerator ShoveOn(UnitRef t, Vector3 dir, float dist, float seconds, bool fall, bool guard)
    {
        // Movement follows the eased curve Fx.Out(k). Each step is the eased target minus what has
        // already moved, so the summed motion tracks dist*Fx.Out(k) with no drift. trench collects
        // distance, and every 2.2*S it leaves a crack with a dust puff on each side.
        bool bid = Bid(t);
        float moved = 0f, trench = 0f, tt = 0f;
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        while (tt < seconds && t.unit != null && !t.Dead)
        {
            float dt = Time.deltaTime;
            tt += dt;
            float k = Mathf.Clamp01(tt / seconds);
            float step = dist * Fx.Out(k) - moved;
            moved += step;
            trench += step;
            BidMove(t, dir * step);
            // The unit faces back toward the pusher, a point 10 units behind its feet. Its crouch
            // is 0.7 while guarding, otherwise it eases from 0.9 to 0.5.
            if (bid)
                BidPose(t, Foot(t) - dir * 10f, guard,
                        Aim(t) - dir * (4f * S), guard ? 0.7f : (0.9f - 0.4f * k));
            if (trench > 2.2f * S)
            {
                trench = 0f;
                Vector3 at = OnGround(Foot(t));
                Fx.GroundCrack(at, Vector3.up, 3f * S, false, false, false);
                for (int x = -1; x <= 1; x += 2)
                    Fx3D.DustPuff(at + side * (x * 2.2f * S) + Vector3.up * 0.4f, 2.4f * S);
            }
            yield return null;
        }
        if (bid) Unbid(t);
        // With fall set, the unit is floored at speed 4 once the shove ends, if it still exists
        // and lives.
        if (fall && t.unit != null && !t.Dead) Floor(t, dir, 4f);
    }

    // A hop: giants travel the delta over time, smaller units get a push.
    private void Leap(UnitRef t, Vector3 delta, float seconds)
    {
        if (t == null || t.unit == null) return;
        if (t.Giant)
        {
            StartCoroutine(LeapOn(t, delta, seconds));
            return;
        }
        // Non-giants get a fixed impulse, 18 along delta and 8 up, whatever delta's length or
        // seconds. A zero delta leaves only the upward part.
        t.Push(delta.normalized * 18f + Vector3.up * 8f);
    }
    private IEnumerator LeapOn(UnitRef t, Vector3 delta, float seconds)
    {
        bool bid = Bid(t);
        float tt = 0f;
        Vector3 lift = OnGround(Foot(t));
        Fx3D.DustBlast(lift, 3f * S);
        Fx.Blast(lift, 8f * S, 6f);
        while (tt < seconds && t.unit != null && !t.Dead)
        {
            float dt = Time.deltaTime;
            tt += dt;
            // Each frame moves delta times dt over seconds, so the path is linear in time. The
            // crouch follows a sine over the hop: 0 at both ends and 0.9 at the middle.
            BidMove(t, delta * (dt / seconds));
            if (bid)
                BidPose(t, Foot(t) + delta, false, Aim(t) + delta,
                        0.9f * Mathf.Sin(Mathf.Clamp01(tt / seconds) * Mathf.PI));
            yield return null;
        }
        if (bid) Unbid(t);
    }

    // a heavy landing: dust, a crack, debris, shake
    private void Thud(Vector3 at, float k)
    {
        // k scales every effect. Floor uses k = 2.2, giving 6 + 13 = 19 debris pieces. HurlOn uses
        // k = 4, giving 30 pieces. Each thud also lowers sagVel by 1.2*k*S.
        Vector3 g = OnGround(at);
        Fx3D.DustBlast(g, (1.6f + 1.2f * k) * S);
        Fx.GroundCrack(g, Vector3.up, (2.5f + 2.6f * k) * S, false, false, false);
        Fx.Debris(g, 6 + (int)(6f * k), 6f + 3f * k);
        Fx.Blast(g, (5f + 3f * k) * S, 5f + 3.5f * k);
        ScreenFx.Shake(0.5f + 0.6f * k, 0.25f + 0.1f * k);
        sagVel -= 1.2f * k * S;
    }
    private void SlamFx(Vector3 at, Vector3 dir)
    {
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        // Six cracks run along dir from 2 steps back to 3 ahead, 2.2*S apart. The crack at the
        // impact is largest at 4*S and shrinks 0.4*S per step.
        for (int i = -2; i <= 3; i++)
        {
            Vector3 t = OnGround(at + dir * (i * 2.2f * S));
            Fx.GroundCrack(t, Vector3.up, (4f - 0.4f * Mathf.Abs(i)) * S, false, false, false);
            Fx3D.DustPuff(t + Vector3.up * 0.4f, 2.8f * S);
        }
        Fx3D.DustBlast(at, 4f * S);
        Fx.Debris(at, 20, 12f);
        Fx.Blast(at, 11f * S, 12f);
        Fx.Ring(at + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 11f * S, 0.35f,
            Pal.A(Color.white, 0.6f), true, true);
        // Six rocks are thrown mostly forward, since the dir component ranges -0.4 to 1, with a
        // random sideways spread and a strong upward part.
        for (int i = 0; i < 6; i++)
            HyRock.Launch(this, at + Vector3.up * 0.5f,
                          (side * Random.Range(-1f, 1f) + dir * Random.Range(-0.4f, 1f)).normalized
                          * Random.Range(7f, 12f) + Vector3.up * Random.Range(8f, 13f),
                          Random.Range(0.4f, 1f) * S, 90f);
        ScreenFx.Shake(1.8f, 0.6f); ScreenFx.Hitstop(0.09f, 0.05f);
    }

    // a blow taken: sparks, bolts, shake and a flinch
    private void Struck(Vector3 at, Vector3 dir, float k)
    {
        Fx.Clash(at, dir);
        VfxKit.Strike(at, dir, (1.4f + 0.45f * k) * S, MePal.Hazard);
        Fx3D.Sparks(at, dir + Vector3.up, 12 + (int)(3f * k), 15f, Color.white,
                   MePal.Hazard, 0.06f);
        for (int i = 0; i < 2; i++)
            Glyphs.Bolt(at, at + Random.onUnitSphere * ((1.5f + 0.5f * k) * S), 0.06f * S,
                        Pal.A(MePal.Beam, 0.8f), MePal.BeamCore, 0.4f * S, 1, 0.1f, 0);
        Fx3D.DustPuff(OnGround(at) + Vector3.up * 0.4f, (1.6f + 0.5f * k) * S);
        ScreenFx.Shake(1.0f + 0.6f * k, 0.32f);
        // Hitstop is capped at k = 3, so it reaches at most 0.06 + 0.075 = 0.135. The strike also
        // lowers sagVel and spasmPitch, scaled by k.
        ScreenFx.Hitstop(0.06f + 0.025f * Mathf.Min(k, 3), 0.05f);
        sagVel -= (0.6f + 0.35f * k) * S;
        spasmPitch -= 2f + 1.5f * k;
    }

    private void Blast(Vector3 at, float scale, Color col)
    {
        // scale multiplies every size, combined with S.
        Fx3D.Fireball(at, scale * S, false);
        Fx3D.Flash(at, col, 14f * scale * S, 4f, 0.2f);
        Fx.Star(at, 2.4f * scale * S, Color.white, 0.12f);
        Fx3D.Sparks(at, Vector3.up, 14, 13f, Color.white, col, 0.06f);
        Fx.Blast(at, 6f * scale * S, 6f * scale);
        ScreenFx.Shake(0.5f * scale, 0.3f);
    }

    // a jagged electric arc from a to b
    private static void Zap(Vector3 a, Vector3 b, float w, float life, Color col)
    {
        Vector3 d = b - a;
        float len = d.magnitude;
        // Arcs shorter than 0.01 draw nothing.
        if (len < 0.01f) return;
        Vector3 perp = Vector3.Cross(d, Vector3.up);
        // When the arc is nearly vertical, its cross product with up vanishes, so a fixed sideways
        // axis is used instead.
        if (perp.sqrMagnitude < 1e-4f) perp = Vector3.right;
        perp.Normalize();
        Vector3 perp2 = Vector3.Cross(d / len, perp);
        // About one segment per 2.5 units, clamped to 3–16, so a 20-unit arc has 8. Interior
        // points jitter in the plane across the arc by up to min(1.2, 5% of length). The end
        // points stay exact.
        int n = Mathf.Clamp((int)(len / 2.5f), 3, 16);
        Vector3 prev = a;
        for (int i = 1; i <= n; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, i / (float)n);
            if (i < n)
                p += (perp * Random.Range(-1f, 1f) + perp2 * Random.Range(-1f, 1f)) * Mathf.Min(1.2f, len * 0.05f);
            // Each segment is drawn twice: a tinted line and a thinner white core.
            Fx.Line(prev, p, w, Pal.A(col, 0.9f), life, true);
            Fx.Line(prev, p, w * 0.4f, Color.white, life, true);
            prev = p;
        }
    }

    private void Ghost(float life, Color tint)
    {
        HyGhost.Spawn(torsoMesh, false, torsoT.position, torsoT.rotation, torsoT.lossyScale, tint, life);
        // The torso ghost always spawns. The head ghost spawns only while HeadOk holds and
        // organic[7] is false.
        if (HeadOk && !organic[7])
            HyGhost.Spawn(headMesh, false, headT.position, headT.rotation, headT.lossyScale, tint, life);
    }

    // speed lines around the chest
    private void Rush(Vector3 v, float len)
    {
        // Zero velocity and about 35% of calls draw nothing.
        if (v.sqrMagnitude < 1e-6f || Random.value > 0.65f) return;
        v = v.normalized;
        Vector3 at = chest + Random.insideUnitSphere * (4f * S);
        Fx.Line(at, at - v * (len * S * Random.Range(0.6f, 1.3f)), 0.2f * S,
                Pal.A(Color.white, 0.5f), 0.12f, true);
    }

    // Area damage around a point; returns how many foes were hit.
    private int Smash(Vector3 at, float radius, float dmg, Vector3 vel, bool crater, UnitRef skip)
    {
        int hit = 0;
        for (int i = 0; i < foes.Count; i++)
        {
            UnitRef o = foes[i];
            // Dead units, the skipped unit and carried units are left out.
            if (o.unit == null || o.Dead || o == skip) continue;
            if (carry.Contains(o)) continue;
            bool titanT = IsTitan(o);
            Vector3 d = (titanT ? Aim(o) : o.Center) - at;
            // Titans are measured from their aim point and others from their center. The reach
            // widens by half the unit's size for titans and 0.3 for others. With radius 10 and
            // size 20, that is 20 and 16.
            float r = radius + (titanT ? 0.5f : 0.3f) * Hydra.SizeOf(o);
            if (new Vector2(d.x, d.z).magnitude > r) continue;
            // The height gap may be up to radius plus 4*S, with another 6*S for giants.
            if (Mathf.Abs(d.y) > radius + 4f * S + (o.Giant ? 6f * S : 0f)) continue;
            d.y = 0f;
            // A unit directly over the point is pushed along fwd.
            d = d.sqrMagnitude > 1e-4f ? d.normalized : fwd;
            // Titans take 60% damage and no knockback. Others get vel plus 7 outward, but only
            // when vel is non-trivial.
            if (titanT) Hurt(o, dmg * 0.6f, Vector3.zero);
            else
            {
                Hurt(o, dmg, vel.sqrMagnitude > 1e-4f ? vel + d * 7f : Vector3.zero);
                if (crater) Crater.Track(o, Hydra.SizeOf(o));
            }
            hit++;
        }
        return hit;
    }

    // ==== beam evasion =======================================================
    public bool Evading => clashing;
    public Vector3 Decoy { get { return decoy; } }
    public void BeamOn(Vector3 from, Color col)
    {
        // Records the beam source and time and sets beamSeen; BeamWarning instead clears beamSeen.
        beamFrom = from; beamCol = col; beamSeenAt = Time.time; beamSeen = true;
    }

    // ---- answering an incoming beam -------------------------------------
    internal void BeamWarning(UnitRef attacker, Vector3 from)
    {
        // The checks run in this order: out of the fight, downed or already clashing, then a
        // missing attacker, then a big move in progress; any of these ignores the warning.
        if (!Fighting || downT > 0f || clashing) return;
        if (attacker == null || attacker.unit == null) return;

        if (busy && bigMove) return;

        beamFrom = from;
        beamSeen = false;
        // The decoy sits halfway between this titan's chest front and the beam source.
        decoy = Vector3.Lerp(chestFront, from, 0.5f);

        bool near = Titans.ClashRoom(Foot(attacker), pos, 0f) && Combat.Free(u) && Combat.Free(attacker);

        // a ready blast answers a close attacker, interrupting any smaller move
        if (BlastReady && near)
        {
            // Only the ready blast may cut short a smaller move. After this point, any busy state
            // blocks the other answers.
            if (busy) Interrupt();
            bigMove = true;
            StartCoroutine(Run(BlastClash(attacker)));
            return;
        }

        if (busy) return;

        // with enough energy and a working weapon, the storm answers
        if (near && energy >= 17f
            && (HeadOk || AnyMechArm || CannonsFree)
            && Time.time - lastStorm >= 4f)
        {
            // The storm needs the attacker near, 17 energy, a working head, arm or cannons, and 4
            // s since the last storm.
            bigMove = true;
            StartCoroutine(Run(StormClash(attacker)));
            return;
        }

        // otherwise the pack shield, if it is off cooldown
        if (PackShield && Time.time - lastGuard > 6f)
            StartCoroutine(Run(PackGuard(attacker, 2.6f)));
    }

    // A provocation starts a wrestle when the rival can be wrestled.
    internal bool ProvokedBy(UnitRef t)
    {
        // Refuses while out of the fight or busy. On success the wrestle runs as a coroutine and
        // the caller gets true at once.
        if (!Fighting || busy || !CanWrestle(t)) return false;
        StartCoroutine(Run(WrestleClash(t)));
        return true;
    }
    // Needs an arm, no lost legs, and a reachable, free rival that is ready.
    private bool CanWrestle(UnitRef t)
    {
        // Readiness is read from the first non-null of beast, levi, bio, sgod, orga, dest. A unit
        // with none of these, a hydra among them, can only pass through its dest reference.
        return t != null && t.unit != null && !t.Dead
               && AnyArm && LegsLost <= 0 && Reachable(t) && Combat.Free(t)
               && (t.beast != null ? t.beast.Ready
                   : t.levi != null ? t.levi.WrestleReady
                   : t.bio != null ? t.bio.WrestleReady
                   : t.sgod != null ? t.sgod.WrestleReady
                   : t.orga != null ? t.orga.WrestleReady
                   : t.dest != null && t.dest.WrestleReady);
    }
    private bool WrestleBegin(UnitRef t)
    {
        // Uses the same kind order as CanWrestle. Beasts are taken by Direct rather than
        // WrestleBy. t is expected to be non-null.
        if (t.beast != null) return t.beast.Direct();
        if (t.levi != null) return t.levi.WrestleBy();
        if (t.bio != null) return t.bio.WrestleBy();
        if (t.sgod != null) return t.sgod.WrestleBy();
        if (t.orga != null) return t.orga.WrestleBy();
        return t.dest != null && t.dest.WrestleBy();
    }
    private bool StillLocked(UnitRef t)
    {
        // A beast counts as still locked only while it is directed.
        if (t == null || t.unit == null || t.Dead) return false;
        if (t.levi != null) return t.levi.Wrestled;
        if (t.bio != null) return t.bio.Wrestled;
        if (t.sgod != null) return t.sgod.Wrestled;
        if (t.orga != null) return t.orga.Wrestled;
        if (t.dest != null) return t.dest.Wrestled;
        return t.beast != null && t.beast.Directed;
    }
    // Drives the rival's side of the wrestle, each kind by its own means.
    private void WrestleRunOther(UnitRef t, float tt, float near, float dt)
    {
        // A beast's run speed is 5 + 9*tt, capped at 13 and times its scale: tt = 0.5 gives 9.5,
        // and the cap is reached near tt = 0.89. Other kinds run the wrestle from pos, near and
        // dt.
        if (t.beast != null) t.beast.DirectRun(pos, Mathf.Min(13f, 5f + 9f * tt) * t.beast.Scale, near);
        else if (t.levi != null) t.levi.WrestleRun(pos, near, dt);
        else if (t.bio != null) t.bio.WrestleRun(pos, near, dt);
        else if (t.sgod != null) t.sgod.WrestleRun(pos, near, dt);
        else if (t.orga != null) t.orga.WrestleRun(pos, near, dt);
        else if (t.dest != null) t.dest.WrestleRun(pos, near, dt);
    }
}
