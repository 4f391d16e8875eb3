/*
 * Runs the kaiju's telekinetic attacks, its clash-win finisher and a knockback tumble as
 * coroutines. Each one feeds per-frame lambdas to Over, which passes a progress value k into them.
 * The barrage raises six rocks around the body, drifts them toward the target and then hurls them
 * one at a time. The slam aims an arm, then either lifts and smashes the target or settles for a
 * lighter hit. The attacks share the headBusy flag, the armAim targets and the held unit.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace FennoVio {
internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter {
    IEnumerator TelekineticBarrage(UnitRef t) {
        // headBusy is set here and is not cleared anywhere in this method.
        lastTkBarrage = Time.time; headBusy = true;
        Vector3[] slab = new Vector3[6];
        float[] size = new float[6];
        for (int i = 0; i < 6; i++) {
            // Each rock sits at i·60° ±15° and 7–11·S out, so rock 2 lands between 105° and 135°.
            Vector3 a = OnGround(pos + Quaternion.Euler(0, i * 60f + UnityEngine.Random.Range(-15f, 15f), 0) * Vector3.forward
                * UnityEngine.Random.Range(7f, 11f) * S);
            slab[i] = a; size[i] = UnityEngine.Random.Range(0.8f, 1.4f) * S;
            Fx.GroundCrack(a, Vector3.up, 2.5f * S);
            Fx3D.DustPuff(a + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
        }
        Sfx.Cue(KaijuCue.SgodTk, C, 1);
        yield return Over(0.9f, (k, rise) => {
            for (int i = 0; i < 6; i++) {
                // This staggers the rocks' start times: rock 3 starts moving only once k reaches
                // 0.5.
                if (k < i / 6f) continue;
                Vector3 a = slab[i];
                // A lost target stops every remaining rock for this frame, not just this one.
                if (t.unit == null || t.Dead) break;
                Vector3 want = t.Giant ? Aim(t) : t.Center;
                want += UnityEngine.Random.insideUnitSphere * 1f * S;
                // Each call covers 8% of the remaining gap, so the drift depends on how often Over
                // runs the lambda.
                Vector3 b = Vector3.Lerp(a, want, 0.08f);
                slab[i] = b;
                Chunks.Emit(ChunkKind.Rock, b + UnityEngine.Random.insideUnitSphere * (0.04f * S), Vector3.zero, Vfx.Dust(a), new Color(0.27f, 0.24f, 0.22f), size[i], size[i], 0.1f);
            }
        });
        for (int i = 0; i < 6; i++) {
            // The lambda below captures idx, a per-iteration copy, rather than the shared loop
            // variable.
            int idx = i;
            if (t.unit == null || t.Dead) break;
            // Rocks launch from higher as idx grows: rock 0 starts 4·S above its slab and rock 5
            // starts 6.5·S above.
            Vector3 from = slab[i] + Vector3.up * ((4f + 3f * idx / 6f) * S);
            Vector3 to = (t.Giant ? Aim(t) : t.Center) + UnityEngine.Random.insideUnitSphere * 1f * S;
            // He points the boulder with an arm and hurls it.
            armAim[idx % 2] = Shoulder(idx % 2) + (fwd * 4f + Vector3.up * 1f) * S;
            yield return Over(0.14f, (k, rise) => {
                Chunks.Emit(ChunkKind.Rock, Vector3.Lerp(from, to, k), Vector3.zero, Vfx.Dust(from), new Color(0.27f, 0.24f, 0.22f), size[idx], size[idx], 0.1f);
            });
            VfxKit.Impact(to, (to - from).normalized * 20f, 1.6f * S, GroundHit.Crash);
            Fx.Debris(to, 8, 10);
            ScreenFx.Shake(0.6f, 0.15f);
            Sfx.Cue(KaijuCue.Smack, to, 0.6f);
            // Giants take small shared damage per rock and a stagger on the sixth rock. Smaller
            // units take full Hurt damage plus knockback. The area SmallHit lands either way.
            if (t.Giant) {
                Share(t, 0.012f);
                if (idx == 5) {
                    // The last boulder staggers a giant.
                    KaijuOps.Reel(t, Flat(Foot(t) - pos));
                }
            }
            else Hurt(t, Dmg(400f), (to - from).normalized * 18f + Vector3.up * 8f);
            SmallHit(to, 3f * S, 300f, (to - from).normalized * 14f + Vector3.up * 8f, 12);
        }
        yield return Recover(0.5f);
    }

    IEnumerator TelekineticSlam(UnitRef t) {
        lastTkSlam = Time.time; headBusy = true;
        // Uses arm 1 when it is usable, otherwise arm 0.
        int arm = ArmOk(1) ? 1 : 0;
        IEnumerator aim = Over(0.7f, (k, r) =>   // pointing at it
            armAim[arm] = Vector3.Lerp(armAim[arm], Shoulder(arm) + (Aim(t) - Shoulder(arm)).normalized * (4f * S), k));
        // Over is stepped by hand so the target can be checked every frame. The value it yields is
        // dropped and one frame passes per step.
        while (aim.MoveNext()) {
            if (t.unit == null || t.Dead) yield break;
            yield return null;
        }
        if (t.unit == null || t.Dead) yield break;
        Sfx.Cue(KaijuCue.SgodTk, C, 1);
        // Take runs only when Combat.May allows the target.
        if (Combat.May(t) && Take(t)) {
            float girth = KaijuOps.Girth(t);
            Vector3 g0 = OnGround(Foot(t));
            KaijuOps.Cry(t, Aim(t), 0.8f);                // a held titan cries out
            IEnumerator lift = Over(1.1f, (k, r) => {      // and is squeezed up high
                if (t.unit == null || t.Dead) return;
                Vector3 w = armAim[arm];
                // The hold point starts above the hand and eases toward the target's aim point
                // with k². With a girth of 32, the start is 3·S above the hand.
                Hold(t, Vector3.Lerp(w + Vector3.up * (1f + girth / 16f) * S, Aim(t), Mathf.Pow(k, 2f))
                             + UnityEngine.Random.insideUnitSphere * 0.04f, 0f);
            });
            while (lift.MoveNext()) {
                if (t.unit == null || t.Dead) break;
                yield return null;
            }
            // If the target died mid-lift, it is released with no velocity.
            if (t.unit == null || t.Dead) { Let(t, Vector3.zero, true); yield break; }
            Vector3 top = Aim(t);
            yield return Over(0.22f, (k, r) => {
                if (t.unit == null || t.Dead) return;
                Vector3 w = armAim[arm];
                // The inner lerp drops the target from the top of the lift to the ground point.
                // The outer lerp blends from the hand to that path, so at k=1 the target rests at
                // g0.
                Hold(t, Vector3.Lerp(w + Vector3.up * (1f + girth / 16f) * S,
                    Vector3.Lerp(top, g0, Mathf.Pow(k, 1.6f)), k), 0f);
            });
            // Released moving downward so the body meets the ground.
            Let(t, Vector3.down * 10f, true);
            VfxKit.Impact(g0, Vector3.down * 30f, 3f * S, GroundHit.Crash);
            Fx.GroundCrack(g0, Vector3.up, 8f * S, true);
            Fx.Blast(g0, 10f * S, 20f);
            Fx3D.Flash(g0, OrPsy, 50f * S, 6, 0.4f);
            ScreenFx.Hitstop(0.1f, 0.05f);
            ScreenFx.Shake(1.6f, 0.45f);
            Sfx.Cue(KaijuCue.Explosion, g0, 0.9f);
            SmallHit(g0, 8f * S, 500f, Vector3.up * 18f, 40);
            Share(t, 0.09f);
            Floor(t, Flat(Foot(t) - pos), 4f);
            KaijuOps.Cry(t, Aim(t), 1f);
            yield return Recover(0.6f);
        }
        else {
            // When the grab is refused, the target gets only a ring, a small share of damage and a
            // stagger.
            Fx.Ring(Aim(t), Fx.Rot(Flat(Foot(t) - pos), Vector3.up), S, 10 * S, 0.35f, Pal.A(OrPsy, 0.8f), true, true);
            Share(t, 0.04f);
            KaijuOps.Reel(t, Flat(Foot(t) - pos));
            yield return Recover(0.5f);
        }
    }

    // ---- ultimate ----
    IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe, Vector3 front) {
        UnitRef t = foe.who; if (t == null || t.unit == null || t.Dead) yield break;
        // Resets the running damage tally for this ultimate.
        ultDealt = 0;
        calls.Play(KaijuCue.OrgaRoar, C, 0.1f, 1f);
        Vector3 back = Flat(Foot(t) - pos);
        for (int i = 0; i < 24; i++) {
            // The particles alternate between the two sides, perpendicular to the direction toward
            // the foe.
            Vector3 d = (Vector3.Cross(back, Vector3.up) * (i % 2 == 0 ? 1f : -1f) + UnityEngine.Random.insideUnitSphere * .5f).normalized;
            Particles.Emit(true, front, d * UnityEngine.Random.Range(18f, 34f) * S, Color.white, foe.col, UnityEngine.Random.Range(1.5f, 3f) * S, .3f * S, .4f, 0f, 2f, 1f, true);
        }
        // Grabbing is tried only for liftable targets whose bio is null. Charge runs on both
        // paths.
        if (t.bio == null && Liftable(t)) {
            yield return Charge(t, 2.5f);
            var verdict = new Verdict();
            // verdict.got stays at its default if the target died before Seize.
            if (t.unit != null && !t.Dead) yield return Seize(t, verdict.Set);
            bool got = verdict.got;
            if (got) {
                yield return Slams(t, 3);
                // The last slam runs only if the target is still held after the three slams.
                if (held == t) yield return LastSlamAndStomp(t);
                yield break;
            }
        }
        else {
            yield return Charge(t, 2.5f);
        }
        // Targets that were never grabbed are pummelled instead.
        if (t.unit != null && !t.Dead) yield return Pummel(t);
    }

    IEnumerator Tumble(Vector3 dir, float dist) {
        // Thrown along the ground in a tumbling roll, then clawing in to stop.
        var tm = new TumbleMove { owner = this, dir = dir, dist = dist };
        // The step delegates are bound to this TumbleMove's own methods before they are handed to
        // Over.
        tm.tumbleStep = tm.Tumble; tm.clawStep = tm.Claw;
        yield return Over(1.1f, tm.tumbleStep);
        pitch = 0;
        int side = ArmOk(0) ? 0 : 1;                      // plants a palm to stand up with
        // The palm is planted 4·S ahead and 2·S to the left for arm 0, or 2·S to the right for arm
        // 1.
        Vector3 g = OnGround(pos + fwd * 4f * S + right * ((side == 0 ? -2f : 2f) * S));
        tm.side = side; tm.g = g;
        yield return Over(0.4f, tm.clawStep);
        Fx.GroundCrack(g, Vector3.up, 3f * S);
        Fx3D.Pebbles(g, -dir + Vector3.up, 10, 10f, 0.3f * S);
        ScreenFx.Shake(1f, 0.2f);
        yield return Recover(0.9f);
    }
}
}
