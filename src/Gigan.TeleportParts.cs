namespace FennoVio;

using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityAnim = UnityEngine.Animation;

// Gigan: kicks, taunts, the teleport dodge, and the breakable parts (visor,
// head, tail, two blades, belly saw) with their cracks and thrown debris.
internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
{
    // A kick is a stamp: the planted foot hits whatever is under it.
    bool KickHits(UnitRef t, Vector3 foot, Vector3 dir, float dmg, float k, bool finisher)
    {
        if (t.unit == null || t.Dead) return false;

        if (t.Giant || IsTitan(t))
        {
            // A giant counts as hit when its aim point is within its girth plus 3.5·S of the foot;
            // otherwise Connects at 9.5 gets the final say.
            if ((Aim(t) - foot).magnitude > KaijuOps.Girth(t) + 3.5f * S && !Connects(t, 9.5f)) return false;
            // The effects sit 40 % of the way from the foot to the target.
            Vector3 a = Vector3.Lerp(foot, Aim(t), 0.4f);
            Hurt(t, Dmg(dmg), Vector3.zero);
            Smack(a, dir, k, null);
            Fx.Ring(a, Fx.Rot(dir, Vector3.up), 0.5f * S, 9f * k * S, 0.25f, Pal.A(Color.white, 0.8f), true, true);
            ScreenFx.Impact(a, Element.Steel, 0.7f * k, finisher, GiPal.Crimson, 0.7f);
            ScreenFx.Hitstop(0.06f + 0.04f * k, 0.03f); // the foot STOPS
            if (finisher) ReelThem(t, dir);
            else Nudge(t, dir * (2.6f * S * k), 0.3f);
            return true;
        }
        SmallIn(foot, 3.2f * S, scratch, 16);
        bool hit = false;
        for (int i = 0; i < scratch.Count; i++)
        {
            // A unit already in struck is skipped, so it is hit at most once while it stays there.
            if (struck.Contains(scratch[i])) continue;
            struck.Add(scratch[i]);
            // Small units take 10 % more and are thrown along the kick and upward.
            Hurt(scratch[i], Dmg(dmg * 1.1f), dir * (24f * k) + Vector3.up * 10f);
            hit = true;
        }
        if (hit) { Fx.Star(foot, 2f * S, UnityEngine.Color.white, 0.08f); ScreenFx.Hitstop(0.04f, 0.05f); }
        return hit;
    }

    // Guard for a kick: both arms come up in front, blades rolled outward.
    void KickGuard(float w, Vector3 toward)
    {
        for (int i = 0; i < 2; i++)
        {
            armAim[i] = Shoulder(i) + (toward * 1.4f + Vector3.up * 0.4f + right * (i == 0 ? 0.6f : -0.6f)) * S;
            armW[i] = w;
            bladeRoll[i] = (i == 0 ? -1f : 1f) * 50f;
        }
    }

    float GroundAt(Vector3 p)
    {
        // The probe starts 8·S above the higher of the point and the current ground, so a point
        // below the surface still finds it. A NaN result falls back to groundY.
        float t = Fx3D.Floor(new Vector3(p.x, Mathf.Max(p.y, groundY) + 8f * S, p.z));
        return float.IsNaN(t) ? groundY : t;
    }

    // The snap itself: a ghost and a closing fold where he stood, then the new
    // footing with the ground re-sampled and the feet, terrain and path reset.
    void Blink(Vector3 to)
    {
        // The old centre is taken before pos moves, so the closing fold plays where he stood.
        Vector3 from = C;
        Ghost(0.3f, Pal.A(GiPal.Void, 0.6f));
        Fold(from, true);
        // Only x and z move; the height follows from the freshly sampled groundY.
        pos = new Vector3(to.x, pos.y, to.z);
        groundY = GroundAt(to);
        ResetFeet();
        terrain.Reset();
        nav.Reset();
        lastTeleport = UnityEngine.Time.time;
    }

    // The teleport's fold: rings collapse on the way out and open on arrival,
    // with a flash, light, streaks, bolts and sparks either way.
    void Fold(Vector3 c, bool closing)
    {
        // The rings face the camera; with no camera they lie flat.
        Quaternion face = ScreenFx.Cam != null ? Quaternion.LookRotation(ScreenFx.Cam.transform.position - c) : Fx.Rot(Vector3.up, Vector3.forward);
        if (closing)
        {
            Fx.Ring(c, face, 12f * S, 0.5f * S, 0.22f, Pal.A(GiPal.Void, 0.9f), true, false);
            Fx.Ring(c, face, 9f * S, 0.3f * S, 0.18f, Pal.A(GiPal.Crimson, 0.9f), true, true);
        }
        else
        {
            Fx.Ring(c, face, 0.5f * S, 14f * S, 0.3f, Pal.A(GiPal.Void, 0.9f), true, false);
            Fx.Ring(c, face, 0.3f * S, 10f * S, 0.25f, Pal.A(GiPal.Crimson, 0.9f), true, true);
            Fx.Ring(OnGround(c) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 12f * S, 0.4f, Pal.A(GiPal.Void, 0.6f), true, true);
        }
        Fx.Star(c, 9f * S, Color.white, 0.12f);
        Fx3D.Flash(c, GiPal.Void, 30f * S, 5f, 0.25f);
        Vfx.Light(c, GiPal.Crimson, 30f * S, 6f, 0.3f, 0f);
        for (int i = 0; i < 26; i++)
        {
            Vector3 d = UnityEngine.Random.onUnitSphere;
            float r = UnityEngine.Random.Range(4f, 12f) * S;
            // Closing streaks run inward from r to 0.3·r; opening ones run outward from 0.5·S to
            // r.
            Vector3 a = closing ? c + d * r : c + d * (0.5f * S);
            Vector3 b = closing ? c + d * (r * 0.3f) : c + d * r;
            Fx.Line(a, b, UnityEngine.Random.Range(0.05f, 0.14f) * S, Pal.A(i % 3 == 0 ? GiPal.CrimsonHot : i % 3 == 1 ? GiPal.Void : Color.white, 0.8f), 0.2f, true);
        }
        for (int i = 0; i < 4; i++)
            Glyphs.Bolt(c, c + UnityEngine.Random.insideUnitSphere * (6f * S), 0.15f * S, GiPal.Void, Color.white, 0.6f, 1, 0.15f, 0);
        Fx3D.Sparks(c, Vector3.up, 14, 12f, Color.white, GiPal.Void, 0.05f);
        ScreenFx.Shake(0.5f, 0.15f);
    }

    // Visibility: hiding = render root off + his physical parts switched off.
    void Show(bool visible)
    {
        hidden = !visible;
        if (root != null) root.gameObject.SetActive(visible);
        // All nine box colliders go with the visibility, so a hidden Gigan cannot be touched.
        for (int i = 0; i < 9; i++) if (boxCol[i] != null) boxCol[i].enabled = visible;
    }

    Vector3 FindSpot(Vector3 around, Vector3 prefer, float dist)
    {
        // the preferred direction first, then random turns up to 100° off it;
        // each spot is pushed clear of other titans and must be standable.
        for (int k = 0; k < 10; k++)
        {
            // Only the first try uses the preferred direction unturned.
            Vector3 d = (Quaternion.Euler(0f, k == 0 ? 0f : UnityEngine.Random.Range(-100f, 100f), 0f) * Flat(prefer));
            Vector3 p = around + d * dist;
            p = Titans.Apart(u, p, 3f * S, 1f);
            if (KaijuTerrain.Standable(p, GroundAt(p), S)) return p;
        }
        // If all ten tries fail he stays where he is, though Blink still plays its effects.
        return pos;
    }

    // The dodge: a fold out, a short vanish, and a fold in some way off to one
    // side of whoever forced it; then he faces them and laughs or taunts.
    IEnumerator TeleportAway(UnitRef a)
    {
        calls.Play(KaijuCue.GiganTeleport, C, 0.3f, 1f);
        // The 0.6 s invulnerability outlasts the 0.14 s vanish.
        evading = true; decoy = C; invulnUntil = UnityEngine.Time.time + 0.6f;
        headBusy = true;   // the collapse owns the head
        bool known = a != null && a.unit != null;
        // the dodge has to MOVE HIM: away from the attacker and off to a
        // random side of the line the shot came along.
        Vector3 from = known ? Foot(a) : pos + fwd * (10f * S);
        Vector3 away = Flat(pos - from);
        // Crossing up with away gives a flat perpendicular; the random sign picks left or right.
        Vector3 sideways = Vector3.Cross(Vector3.up, away) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        // With unit inputs this points about 31° off the pure side direction, tilted toward away.
        Vector3 prefer = (sideways + away * 0.6f).normalized;
        Vector3 to = FindSpot(pos, prefer, UnityEngine.Random.Range(18f, 26f) * S);
        Fx.Star(VisorPos, 2.5f * S, GiPal.CrimsonHot, 0.15f);
        Blink(to);
        Show(false);
        // The wait is drained here frame by frame, so it runs inside this coroutine rather than as
        // its own.
        IEnumerator e = Wait(0.14f);
        while (e.MoveNext()) yield return null;
        Show(true);
        // Atan2(x, z) gives the heading from +z in radians; 57.29578 converts it to degrees.
        if (known) yaw = UnityEngine.Mathf.Atan2(from.x - pos.x, from.z - pos.z) * 57.29578f; // FACE where the killer was
        Fold(C, false); crouch = 0.6f; sagVel -= 1f * S;
        Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.4f * S * Titans.Smoke);
        if (known)
        {
            if (UnityEngine.Random.value < 0.6f) e = Laugh(1.2f, Aim(a));
            else e = Taunt(a);
        }
        else e = Wait(0.8f);
        while (e.MoveNext()) yield return null;
    }

    IEnumerator Taunt(UnitRef t)
    {
        calls.Play(KaijuCue.GiganRoar, C, 2f, 0.9f);
        // Range over ints excludes 3, so kind is 0–2 and the laugh comes up one time in three.
        int kind = UnityEngine.Random.Range(0, 3);
        headBusy = true;
        Vector3 look = t != null && t.unit != null ? Aim(t) : C + fwd * (20f * S);
        IEnumerator e;
        if (kind == 2)
        {
            e = Laugh(1.1f, look);
            while (e.MoveNext()) yield return null;
            yield break;
        }
        // blades or saw, whichever he's still using
        int side = WeaponOk(1) ? 1 : 0;
        var ts = new TauntState { owner = this, t = t, look = look, kind = kind, side = side };
        e = Over(1.2f, (w, p) =>
        {
            // While weapon 1 works the current side is kept. When it fails the arm falls back to
            // 0, or to -1 if neither works, and nothing is posed.
            side = WeaponOk(1) ? side : (WeaponOk(0) ? 0 : -1);
            if (side < 0) return;
            ts.side = side;
            ts.Taunt(w, p);
        });
        while (e.MoveNext()) yield return null;
        headTilt = 0f;
    }

    /// Smoke and sparks pour off a struck unit for a few seconds.
    IEnumerator Smoking(UnitRef t, float seconds)
    {
        Transform vr = KaijuOps.VisualRoot(t);
        Vector3[] spots = new Vector3[5];
        // Five offsets are picked once, so the smoke keeps rising from the same spots as the unit
        // moves.
        for (int i = 0; i < spots.Length; i++)
            spots[i] = UnityEngine.Random.insideUnitSphere * (KaijuOps.Girth(t) * 0.8f);
        Vector3 c0 = Aim(t);
        float tt = 0f;
        while (tt < seconds && t.unit != null && !t.Dead)
        {
            tt += Time.deltaTime;
            // The chance is about 14·dt per frame, roughly 14 puffs a second at normal frame
            // rates.
            if (UnityEngine.Random.value < Time.deltaTime * 14f)
            {
                Vector3 at = Aim(t) + spots[UnityEngine.Random.Range(0, spots.Length)];
                // age falls from 1 to 0 over the time, shrinking and fading each puff.
                float age = 1f - tt / seconds;
                Fx3D.Puff(at, Vector3.up * 2.5f + UnityEngine.Random.insideUnitSphere,
                    0.4f * S, 2.2f * S * age, 1.6f, Pal.A(Pal.Ink, 0.5f * age), Pal.A(Pal.Ink, 0f), false);
                if (UnityEngine.Random.value < 0.2f)
                    Fx3D.Sparks(at, Vector3.up, 2, 4f, GiPal.CrimsonHot, GiPal.Crimson, 0.03f);
            }
            yield return null;
        }
        if (vr == null) yield break;
    }

    // A standable spot behind a target: straight behind first, then fanning
    // out to 80° either side, close in and then a little farther.
    bool BehindOf(UnitRef t, out Vector3 at)
    {
        Vector3 back = -KaijuOps.Facing(t);
        float dist = KaijuOps.Girth(t) + 5.5f * S;
        float[] turns = { 0f, 25f, -25f, 50f, -50f, 80f, -80f };
        for (int i = 0; i < turns.Length; i++)
        {
            Vector3 d = Quaternion.Euler(0f, turns[i], 0f) * back;
            for (int j = 0; j < 2; j++)
            {
                // Each direction is tried at the base distance first, then at 1.4 times it.
                Vector3 p = Foot(t) + d * (dist * (j == 0 ? 1f : 1.4f));
                float g = GroundAt(p);
                // A spot is rejected if pushing it clear of other titans would move it more than
                // 2·S.
                if (KaijuTerrain.Standable(p, g, S) && !(Hydra.Flat(Titans.Apart(u, p, 3f * S, 1f), p) > 2f * S))
                {
                    at = p;
                    return true;
                }
            }
        }
        at = pos;
        return false;
    }

    bool TailOk => !partGone[2];

    /// <summary>
    /// When the saw is out, the weapon is its half; otherwise it is the blade. Arms bound by Silk
    /// disable both.
    /// </summary>
    bool WeaponOk(int i) => (sawOut ? !sawGone[i] : !bladeGone[i]) && !Silk.Bound(u, Silk.Part.Arms);

    /// <summary>
    /// BladeMid needs a set pose; before that the body centre stands in.
    /// </summary>
    internal Vector3 BladePoint(int i) => poseSet ? BladeMid(i) : BodyCenter;

    // --- six parts ---
    void InitParts()
    {
        for (int i = 0; i < 6; i++)
        {
            // Each part's pool is its share of maxHp; each saw half gets 10 %.
            partMax[i] = PartShare[i] * maxHp;
            partHp[i] = partMax[i];
        }
        sawMax = 0.10f * maxHp;
        sawHp[0] = sawHp[1] = sawMax;
    }
    float PartFactor(int box) => box == 0 || box == 3 || box == 4 || box == 8 ? 0.7f : 1f;
    void ApplyBoneK()
    {
        // Every bone is reset first, so the result depends only on the current flags.
        for (int b = 0; b < BoneN; b++) boneK[b] = 1f;
        // the head off (and not come back): the head and hat bones shrivel.
        // Skinning keys on boneK, so a withered bone drags its kids' verts with it.
        if (partGone[1] && !headBack) { boneK[3] = 0.0001f; boneK[4] = 0.0001f; }
        // a gone tail tip: its bones (23..26) shrivel.
        if (partGone[2]) for (int i = 5; i < 9; i++) boneK[18 + i] = 0.0001f;
    }

    void HurtPart(int box, float dmg, Vector3 from)
    {
        int key = -1;
        switch (box)
        {
            // With the head gone, box 0 does nothing. Otherwise it hits the visor 40 % of the time
            // while the visor is intact, and the head the rest.
            case 0: key = partGone[1] ? -1 : (UnityEngine.Random.value < 0.4f && !partGone[0] ? 0 : 1); break; // visor or head
            case 1: key = UnityEngine.Random.value < 0.25f ? 5 : -1; break;            // the saw, now and then
            case 3: key = 3; break;   // left blade
            case 4: key = 4; break;   // right blade
            case 7: key = 2; break;                                     // tail
            case 8: key = 5; break;   // SAW
        }
        // Keys 3 and 4 pass even after partGone is set, because blade and saw loss is tracked in
        // bladeGone and sawGone instead.
        if (key < 0 || (partGone[key] && key != 3 && key != 4)) return;
        float mult = Mechanical[key] ? 0.7f : 1f;
        // Example: 100 damage on a non-mechanical head lands as 60; a mechanical part alone would
        // take 70.
        float dmg2 = dmg * mult * (key == 1 ? 0.6f : 1f);   // the head soaks
        Vector3 at = poseSet ? PartPos(key) : C;
        if (Mechanical[key])
        {
            Fx3D.Sparks(at, (at - from).normalized * -1f + Vector3.up * 0.3f, 5, 10f, Color.white, GiPal.CrimsonHot, 0.05f);
            // one metal clang per 0.45 s at most, and only when the hit is
            // WORTH the sound.
            if (Time.time >= metalT && dmg2 > 0.004f * maxHp)
            {
                metalT = Time.time + 0.45f;
                Sfx.MechSound(MechCue.MetalBreak, at, 0.55f);
            }
        }
        bool saw = key == 3 || key == 4;
        if (saw)
        {
            // while the saw is out its two halves take the hit, otherwise the blades do
            int i = key - 3;
            if (sawOut)
            {
                if (sawGone[i]) return;
                // The saw halves crack under keys 6 and 7, separate from the blade keys.
                sawHp[i] -= dmg2; Crack(6 + i);
                if (sawHp[i] <= 0f) BreakWeapon(i, true);
            }
            else
            {
                if (bladeGone[i]) return;
                partHp[key] -= dmg2; Crack(key);
                if (partHp[key] <= 0f) BreakWeapon(i, false);
            }
            return;
        }
        partHp[key] -= dmg2; Crack(key);
        if (partHp[key] <= 0f) Break(key, from);
    }

    Vector3 PartPos(int p)
    {
        switch (p)
        {
            case 0: return VisorPos;
            case 1: return HeadPos;
            case 2: return tailP[6];
            case 3: return BladeMid(0);
            case 4: return BladeMid(1);
            default: return SawFront;
        }
    }

    void Break(int p, Vector3 from)
    {
        partGone[p] = true;
        Vector3 at = PartPos(p);
        Vector3 away = Flat(at - from);
        Sfx.MechSound(MechCue.MetalBreak, at, 1f);
        Fx3D.Sparks(at, away + Vector3.up, 16, 14f, Color.white, GiPal.CrimsonHot, 0.06f);
        Fx.Star(at, 3f * S, Color.white, 0.12f);
        Fx3D.Puff(at, Vector3.up * 2f, 0.8f * S, 3f * S, 1.2f, Pal.A(Pal.Ink, 0.6f), Pal.A(Pal.Ink, 0f), false);
        ScreenFx.Shake(0.8f, 0.2f);
        Kick(-away, 0.8f);
        switch (p)
        {
            case 0: // VISOR: the eye goes dark
                skin.SetGroupVisible(105, false);
                eyeCharge = 0f;
                for (int i = 0; i < 10; i++)
                    Chunks.Emit(ChunkKind.Spark, at, (away + UnityEngine.Random.insideUnitSphere) * 10f + Vector3.up * 5f,
                        GiPal.CrimsonHot, GiPal.Crimson, 0.08f * S, 0.02f, 0.8f, 20f, 0.2f, groundY);
                Stump(3, VisorLocal, VisorDirLocal, 0.45f, 3, false, -1, 0);
                break;
            case 1: // HEAD: thrown clear, the visor goes with it
                {
                    visorBefore = partGone[0];
                    Vector3 jt = joint[3];
                    Transform t = NewPiece(jt);
                    // The piece's mesh is captured before ApplyBoneK shrivels the head bones;
                    // skinning keys on boneK, so capturing afterwards would take the withered
                    // shape.
                    var mesh = skin.Capture(t, new[] { BoneName[3], BoneName[4] });
                    headCapRot = world[3];
                    // The visor goes with the head, so it is marked gone here; visorBefore above
                    // keeps whether it was already gone.
                    partGone[0] = true;
                    ApplyBoneK();
                    var r = Throw(t, mesh, away * 12f + Vector3.up * 14f + UnityEngine.Random.insideUnitSphere * 3f,
                        UnityEngine.Random.insideUnitSphere * 6f, true);
                    headPiece = r; headLostAt = Time.time;
                    Stump(2, NeckEndLocal, Vector3.up, 0.95f, 6, true, -1, 0);
                    break;
                }
            case 2: // TAIL TIP: thrown clear
                {
                    Transform t = NewPiece(joint[23]);
                    var mesh = skin.Capture(t, new[] { BoneName[23], BoneName[24], BoneName[25], BoneName[26] });
                    ApplyBoneK();
                    Throw(t, mesh, away * 10f + Vector3.up * 8f, UnityEngine.Random.insideUnitSphere * 5f, false);
                    Stump(Tail0 + 4, Quaternion.Inverse(restRot[Tail0 + 4]) * (restHead[23] - restHead[Tail0 + 4]), Vector3.up, 0.6f, 4, false, -1, 0);
                    break;
                }
            case 5: // SAW: it bursts into chunks
                {
                    for (int i = 0; i < 14; i++)
                        Chunks.Emit(ChunkKind.Rock, SawFront, (fwd + UnityEngine.Random.insideUnitSphere) * 12f + Vector3.up * 6f,
                            GiPal.Steel, Pal.Ink, 0.18f * S, 0.12f * S, 3f, 22f, 0.1f, groundY);
                    Stump(1, BuzzLocal, Quaternion.Inverse(restRot[1]) * Vector3.forward, 0.7f, 4, false, -1, 0);
                    break;
                }
        }
        ApplyBoneK();
    }

    void BreakWeapon(int i, bool saw)
    {
        if (saw) sawGone[i] = true;
        else bladeGone[i] = true;
        Vector3 at = BladeMid(i);   // i == 0 left / i == 1 right - same index
        Sfx.MechSound(MechCue.MetalBreak, at, 1f);
        Fx3D.Sparks(at, UnityEngine.Random.onUnitSphere + Vector3.up, 18, 14f, Color.white, GiPal.CrimsonHot, 0.06f);
        Fx.Star(at, 3f * S, Color.white, 0.12f);
        ScreenFx.Shake(0.8f, 0.2f);
        // If the fragments can't be made, a single warning is logged and the stump is still
        // placed.
        try
        {
            int wrist = (i == 0 ? 9 : 11);
            // Saw pieces come from sawSkin group 112+i, blades from skin group 110+i, three
            // fragments each. Wrist 9 is the left side and 11 the right.
            var frags = saw ? Fragments(sawSkin, 112 + i, wrist, 3) : Fragments(skin, 110 + i, wrist, 3);
            for (int j = 0; j < frags.Count; j++)
            {
                Transform t = frags[j].t;
                Vector3 v = (UnityEngine.Random.onUnitSphere * 6f + right * ((i == 0 ? -1f : 1f) * 8f) + Vector3.up * 8f);
                // The fragment is unparented but keeps its world pose.
                t.SetParent(null, true);
                Throw(t, frags[j].mesh, v, UnityEngine.Random.insideUnitSphere * 8f, false);
            }
        }
        catch (System.Exception e) { Plugin.WarnOnce("gibreak", "Gigan: could not drop a broken weapon: " + e.Message); }
        Stump((i == 0 ? 9 : 11), new Vector3(0f, Wrist, 0f), Vector3.up, 0.45f, 4, false,
            saw ? 1 : 0, i);
        // With both saw halves gone and a blade left, he switches back to blades, but only when
        // not busy.
        if (saw && sawGone[0] && sawGone[1] && (!bladeGone[0] || !bladeGone[1]) && !busy)
            StartCoroutine(Run(Swap(false)));
    }

    Transform NewPiece(Vector3 at)
    {
        return new GameObject("TAE_GiganDebris") { transform = { position = at } }.transform;
    }

    Rigidbody Throw(Transform t, Mesh m, Vector3 vel, Vector3 spin, bool keep)
    {
        // A missing mesh destroys the piece and returns null; the head keeps that null in
        // headPiece.
        if (m == null || t == null) { if (t != null) UnityEngine.Object.Destroy(t.gameObject); return null; }
        GameObject go = t.gameObject;
        go.name = "TAE_GiganDebris";
        if (go.GetComponent<MeshFilter>() == null)
        {
            go.AddComponent<MeshFilter>().sharedMesh = m;
            KaijuLighting.Bind(go.AddComponent<MeshRenderer>(), m);
        }
        var b = m.bounds;
        var ls = t.lossyScale;
        // The x scale stands in for a uniform scale; the 0.001 floor guards the divisions below.
        float s = Mathf.Max(0.001f, Mathf.Abs(ls.x));
        var col = go.AddComponent<BoxCollider>();
        // The collider is at least 0.25·S in world units, converted to local by dividing by the
        // scale.
        col.center = b.center; col.size = Vector3.Max(b.size, Vector3.one * (0.25f * S / s));
        var rb = go.AddComponent<Rigidbody>();
        // Example: a 2×1×1 box at scale 1 has volume 2 and mass 80. Mass is kept between 20 and
        // 2000.
        float vol = Mathf.Max(0.5f, col.size.x * col.size.y * col.size.z * s * s * s);
        rb.mass = Mathf.Clamp(vol * 40f, 20f, 2000f);
        rb.drag = 0.05f; rb.angularDrag = 0.4f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Continuous detection stops fast-thrown pieces tunnelling through the ground.
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.velocity = vel; rb.angularVelocity = spin;
        // never shove our own box parts
        for (int i = 0; i < 9; i++) if (boxCol[i] != null) Physics.IgnoreCollision(col, boxCol[i], true);
        debris.Add(t);
        StartCoroutine(Smoulder(rb, keep));
        return rb;
    }

    // A thrown piece smokes for a while and thuds when it lands. A kept piece
    // that falls out of the world is put back near him; the rest shrink away
    // after 40 s.
    IEnumerator Smoulder(Rigidbody rb, bool keep)
    {
        float age = 0f, fx = 0f;
        bool landed = false;
        Vector3 scale0 = rb != null ? rb.transform.localScale : Vector3.one;
        while (rb != null)
        {
            float dt = UnityEngine.Time.deltaTime;
            age += dt;
            Vector3 c = rb.worldCenterOfMass;
            fx -= dt;
            if (fx <= 0f && age < 14f)
            {
                fx = UnityEngine.Random.Range(0.08f, 0.2f);
                Fx3D.Puff(c, Vector3.up * 1.5f, 0.3f * S, 1.6f * S, 1.4f, Pal.A(Pal.Ink, 0.45f), Pal.A(Pal.Ink, 0f), false);
                if (UnityEngine.Random.value < 0.3f)
                    Fx3D.Sparks(c, UnityEngine.Random.onUnitSphere + Vector3.up, 3, 6f, Color.white, GiPal.CrimsonHot, 0.03f);
            }
            // Lands once only: after 0.15 s, not falling faster than 1 unit/s, and within 3·S of
            // the floor. A NaN floor fails the comparison, so the piece never counts as landed
            // there.
            if (!landed && age > 0.15f && rb.velocity.y > -1f && Mathf.Abs(c.y - Fx3D.Floor(c)) < 3f * S)
            {
                landed = true;
                Fx3D.DustPuff(c, 2.2f * S * Titans.Smoke);
                Fx3D.Sparks(c, Vector3.up, 6, 8f, Color.white, GiPal.CrimsonHot, 0.04f);
                ScreenFx.Shake(0.3f, 0.1f);
            }
            if (c.y < groundY - 80f)
            {
                if (keep)
                {
                    rb.velocity = Vector3.zero;
                    // A kept piece that falls 80 units below the ground is stopped and dropped
                    // back within 8·S of him, 4·S up.
                    rb.position = OnGround(pos + UnityEngine.Random.insideUnitSphere * (8f * S)) + Vector3.up * (4f * S);
                }
                else { UnityEngine.Object.Destroy(rb.gameObject); yield break; }
            }
            if (!keep && age > 40f)
            {
                // Between 40 and 45 s the piece shrinks linearly; at 42.5 s it is half size.
                rb.transform.localScale = scale0 * Mathf.Clamp01((45f - age) / 5f);
                if (age > 45f) { UnityEngine.Object.Destroy(rb.gameObject); yield break; }
            }
            yield return null;
        }
    }

    // Crack the panels as they take it: each step of damage (below 80, 55
    // and 30 %) adds fresh cracks with sparks and a puff of smoke.
    float Health01(int key)
        => key == 6 || key == 7 ? Mathf.Clamp01(sawHp[key - 6] / Mathf.Max(1f, sawMax))
                    : Mathf.Clamp01(partHp[key] / Mathf.Max(1f, partMax[key]));

    void Crack(int key)
    {
        float hp = Health01(key);
        // Example: 50 % health is below 55 % but above 30 %, so stage 2.
        int stage = hp > 0.80f ? 0 : hp > 0.55f ? 1 : hp > 0.30f ? 2 : 3;
        CrackSet cs = cracks[key];
        if (cs == null)
        {
            // No crack set is built while the part is above 80 %.
            if (stage == 0) return;             // whole until the first step
            cs = cracks[key] = BuildCrackSet(key);
            if (cs == null) return;
        }
        // A single big hit can skip several stages, so each stage in between still adds its own
        // cracks. The visor gets 2 per stage; other parts get 2 + stage, so 3, 4 and then 5.
        while (cs.stage < stage)
        {
            cs.stage++;
            int howMany = key == 0 ? 2 : 2 + cs.stage;
            for (int i = 0; i < howMany; i++) AddCrack(cs, key);
            Vector3 sp = CrackPos(key);
            Fx3D.Sparks(sp, UnityEngine.Random.onUnitSphere + Vector3.up, 8, 10f, Color.white,
                key == 0 ? GiPal.CrimsonHot : GiPal.Steel, 0.04f);
            Fx3D.Puff(sp, Vector3.up, 0.3f * S, 1.4f * S, 0.8f, Pal.A(Pal.Ink, 0.5f), Pal.A(Pal.Ink, 0f), false);
        }
    }

    Vector3 CrackPos(int key)
    {
        switch (key)
        {
            case 0: return VisorPos;
            case 1: return HeadPos;
            case 2: return tailP[6];
            case 3: case 6: return BladeMid(0);
            case 4: case 7: return BladeMid(1);
            default: return SawFront;
        }
    }
}
