/*
 * Four attack coroutines for the kaiju: a frost beam, a leap-and-bite grab, an acid stream, and
 * the ending of a wrestling exchange. Each splits its attack into timed phases built by Over,
 * Recover and similar helpers. It steps each phase by hand, yielding null once per frame, but
 * passes Current through from sub-sequences such as GodzillaBurst, Swallow and Down. The phase
 * callbacks set shared pose fields every frame: headLook, jawWant, lean, lift, twist and roll.
 * Between phases each coroutine checks the target again, and a missing or dead target cuts the
 * sequence short, skipping every later phase.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        IEnumerator AbsoluteZero(UnitRef t)
        {
            // The cooldown stamp is set before anything can abort, so a cancelled charge still
            // counts as a use.
            lastZero = Time.time;
            headBusy = true;
            Titans.Warn(t, u, Mouth);
            Color ice = new Color(0.7f, 0.9f, 1f);
            // In these callbacks q is used as phase progress from 0 to 1, and h is the frame step
            // passed to TurnTo.
            IEnumerator run = Over(1.4f, (q, h) =>
            {
                // Frost gathers in the mouth while the head follows the target.
                if (t.unit != null && !t.Dead) { TurnTo(Foot(t), 90f, h); headLook = Aim(t); }
                jawWant = 0.3f + 0.4f * q;
                lean = -8f * Fx.SS(0f, 0.5f, q);
                VfxKit.Charge(Mouth, headDir, q, 0.7f * S, BeamStyle.Frost, GetInstanceID() * 8 + 7);
                if (Random.value < 0.3f) Fx3D.Sparks(Mouth, Random.onUnitSphere, 2, 5f, Color.white, ice, 0.04f);
            });
            while (run.MoveNext()) yield return null;
            // If the target dies during the charge, the coroutine ends here with no beam and no
            // recovery phase.
            if (t.unit == null || t.Dead) yield break;
            var key = VfxBeam.NewKey();
            KaijuStatus.NoteBeam(u);
            // The done flag persists across frames, so the freeze or damage below lands exactly
            // once per breath.
            bool done = false;
            run = Over(1.1f, (q, h) =>
            {
                // The freezing breath reaches the target at a fifth of the phase and stays on it;
                // the first time it lands it locks the target in ice.
                Vector3 aim = t.unit != null ? Aim(t) : Mouth + headDir * (30f * S);
                // The tip grows linearly over the first fifth of the phase. For example, q = 0.1
                // gives reach 0.5, so the beam ends halfway to the aim point; from q = 0.2 it
                // touches the target.
                float reach = Mathf.Clamp01(q / 0.2f);
                VfxBeam.Draw(BeamStyle.Frost, Mouth, Vector3.Lerp(Mouth, aim, reach), 0.9f * S, key);
                headLook = aim;
                jawWant = 1f;
                lean = -10f;
                if (done || reach < 1f || t.unit == null || t.Dead) return;
                done = true;
                Fx3D.Flash(aim, ice, 30f * S, 5f, 0.3f);
                Fx.Star(aim, 5f * S, Color.white, 0.15f);
                // Giants get a 0.08 share and a 3-second paralysis pushed along the flat direction
                // from Orga to them; smaller units take 600 scaled damage and an upward knock.
                if (t.Giant) { Share(t, 0.08f); KaijuAid.Paralyse(t, Flat(Foot(t) - pos), 3f); }
                else Hurt(t, Dmg(600f), Vector3.up * 6f);
                SmallHit(aim, 6f * S, 300f, Vector3.up * 6f, 30);
            });
            while (run.MoveNext()) yield return null;
            run = Recover(0.7f);
            while (run.MoveNext()) yield return null;
        }

        IEnumerator Absorb(UnitRef t)
        {
            lastAbsorb = Time.time;
            striking = true;
            headBusy = true;
            // Wind up, leap onto the foe with the gape open, then land on it and maul.
            var lb = new LeapBiteScope { orga = this, t = t };
            lb.windUpStep = lb.WindUp; lb.leapStep = lb.Leap; lb.missStep = lb.Miss; lb.landStep = lb.Land; lb.maulStep = lb.Maul;
            IEnumerator run = Over(0.5f, lb.windUpStep);
            while (run.MoveNext()) yield return null;
            // The target is checked for reachability only after the wind-up, so a target that
            // moves out of reach in that time cancels the leap.
            if (t.unit == null || t.Dead || !Reachable(t)) yield break;
            Vector3 start = pos;
            // The leap stops 6.5·S short of the target's foot and never goes backward. With S = 1
            // and a target 20 away, dist is 13.5; at 5 away it clamps to 0.
            float dist = Mathf.Max(0f, Hydra.Flat(Foot(t), pos) - 6.5f * S);
            Vector3 dir = Flat(Foot(t) - pos);
            Fx3D.DustBlast(OnGround(pos), 4f * S * Titans.Smoke);
            ScreenFx.Shake(1f, 0.2f);
            bool took = false;
            lb.start = start; lb.dist = dist; lb.dir = dir;
            run = Over(0.6f, lb.leapStep);
            while (run.MoveNext()) yield return null;
            lift = 0f;
            // The grab counts only if Orga lands within 12·S. A non-giant is always taken; a giant
            // is taken only if Take succeeds.
            if (t.unit != null && !t.Dead && Hydra.Flat(Foot(t), pos) < 12f * S)
                took = t.Giant ? Take(t) : true;
            if (!took)
            {
                run = Over(0.4f, lb.missStep);
                while (run.MoveNext()) yield return null;
                SetGape(0f, 0f);
                run = Recover(0.6f);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            Fx.Clash(Mouth, dir, true);
            Chunks.Emit(ChunkKind.Blood, Mouth, dir * 6f + Vector3.up * 4f, OrPal.Flesh, OrPal.Tissue, 0.3f * S, 0.06f, 0.9f, 18f, 0.5f, groundY);
            ScreenFx.Hitstop(0.12f, 0.05f);
            ScreenFx.Shake(1.6f, 0.3f);
            lb.fxT = 0f;
            run = Over(0.7f, lb.landStep);
            while (run.MoveNext()) yield return null;
            // The win is decided after the landing phase. A non-giant always counts as a win,
            // while a giant goes through Wins.
            bool win = !t.Giant || Wins(t);
            lb.win = win;
            run = Over(1.8f, lb.maulStep);
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead)
            {
                run = CloseGape(0.4f);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            // A target whose ray is full turns the outcome into GodzillaBurst, whatever the win
            // result.
            if (t.beast != null && t.beast.RayFull)
            {
                run = GodzillaBurst(t, dir);
                while (run.MoveNext()) yield return run.Current;
                yield break;
            }
            if (win)
            {
                KaijuMusic.Moment(u, false);
                run = Swallow(t, dir);
            }
            else
                run = Spat(t, dir);
            while (run.MoveNext()) yield return run.Current;
        }

        IEnumerator AcidSpew(UnitRef t)
        {
            lastSpew = Time.time;
            headBusy = true;
            Color acid = new Color(0.74f, 0.95f, 0.18f);
            Color deep = new Color(0.36f, 0.55f, 0.06f);
            IEnumerator run = Over(0.8f, (q, h) =>
            {
                // He rears back, the acid welling in the open mouth.
                if (t.unit != null && !t.Dead) { TurnTo(Foot(t), 120f, h); headLook = Aim(t) + Vector3.up * (4f * S * q); }
                lean = -14f * q;
                jawWant = 0.6f * q;
                if (Random.value < 0.4f) Fx3D.Sparks(Mouth, Vector3.down + Random.insideUnitSphere * 0.5f, 2, 3f, acid, deep, 0.06f);
            });
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead) yield break;
            Sfx.Cue(KaijuCue.BioAcidRoar, Mouth, 0.7f);
            // tick starts at zero, so the first stream frame already counts as a hit.
            float tick = 0f;
            run = Over(1.6f, (q, h) =>
            {
                // A stream of acid on the target; every 0.1 s a gout lands and eats into what it
                // hits.
                Vector3 aim = t.unit != null ? Aim(t) : Mouth + headDir * (20f * S);
                headLook = aim;
                jawWant = 1f;
                lean = Mathf.Lerp(-14f, 12f, Fx.SS(0f, 0.2f, q));
                Vector3 dir = (aim - Mouth).normalized;
                Chunks.Emit(ChunkKind.Drop, Mouth, dir * 30f + Random.insideUnitSphere * 4f, acid, deep, 0.3f * S, 0.1f * S, 0.8f, 18f, 0.2f, groundY);
                // The countdown resets to 0.1 rather than adding to the leftover, so hits come at
                // least 0.1 s apart and a little more at coarse frame steps.
                tick -= h;
                if (tick > 0f || t.unit == null || t.Dead) return;
                tick = 0.1f;
                Fx3D.Steam(aim, 2, 1.5f * S);
                // Giants take torso corrosion plus 25 scaled damage per tick with no push; others
                // take 120 scaled damage pushed along the stream.
                if (t.Giant) { Corrosion.Add(t, Corrosion.Torso, 2f); Hurt(t, Dmg(25f), Vector3.zero); }
                else Hurt(t, Dmg(120f), dir * 6f);
                SmallHit(OnGround(aim), 4f * S, 60f, Vector3.up * 3f, 12);
            });
            while (run.MoveNext()) yield return null;
            Sfx.Cue(KaijuCue.BioAcidImpact, t.unit != null ? Aim(t) : Mouth, 0.8f);
            run = Recover(0.6f);
            while (run.MoveNext()) yield return null;
        }

        IEnumerator AnswerEnd(UnitRef t, Vector3 line, bool win)
        {
            IEnumerator run;
            // On a loss, the bio and sgod targets are each told they won. The bio target gets the
            // direction opposite the line and the sgod target gets Orga's centre. Orga then loses
            // a 0.12 share and is knocked down along -line.
            if (!win)
            {
                WrestleRelease(t);
                if (t.bio != null) t.bio.WrestleWon(-line);
                else if (t.sgod != null) t.sgod.WrestleWon(C);
                twist = 0f;
                roll = 0f;
                ScreenFx.Hitstop(0.1f, 0.05f);
                LoseShare(0.12f);
                Smack(C, -line, 2f);
                striking = false;
                run = Down(-line, 1.4f);
                while (run.MoveNext()) yield return run.Current;
                yield break;
            }
            var tear = new TearScope { orga = this, t = t, line = line };
            if (t.bio != null)
            {
                // The grip point is 2.8·S out along the wrestle line and slightly raised. It is
                // used both inside the tear and as the fallback tear below.
                Vector3 grip = C + line * (2.8f * S) + Vector3.up * (0.4f * S);
                var tg = new TearGripScope { tear = tear, grip = grip };
                run = Over(0.55f, tg.Tear);
                while (run.MoveNext()) yield return null;
                // The tear is triggered here only if the callback did not already do it, so
                // WrestleTorn runs once.
                if (!tg.torn) t.bio.WrestleTorn(grip, u);
                Share(t, 0.12f);
            }
            else
            {
                // The approach lasts at most 1.3 s. It ends early once the target stops wrestling
                // or comes within 4·S plus its girth.
                float near = 4f * S + KaijuOps.Girth(t);
                float waited = 0f;
                while (waited < 1.3f && t.sgod != null && t.sgod.Wrestled && Hydra.Flat(Foot(t), pos) > near)
                {
                    float dt = Time.deltaTime;
                    waited += dt;
                    TurnTo(Foot(t), 300f, dt);
                    Vector3 dir = Foot(t) - pos;
                    dir.y = 0f;
                    // When Orga stands almost on the foot, the flat direction cannot be
                    // normalized, so it falls back to facing forward.
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
                    MoveBy(dir * (15f * S * dt), false);
                    t.sgod.WrestleBreak(C);
                    for (int a = 0; a < 2; a++)
                    {
                        armAim[a] = C + (fwd * 2.4f + right * (a == 0 ? -2f : 2f)) * S;
                        armW[a] = 0.8f;
                    }
                    lean = 34f;
                    crouch = 0.5f;
                    jawWant = 1f;
                    yield return null;
                }
                // Arm 1 is preferred when it works, otherwise arm 0. sgA gives the side sign, -1
                // for arm 0.
                int arm = ArmOk(1) ? 1 : 0;
                float sgA = arm == 0 ? -1f : 1f;
                var ts = new TearShoveScope { tear = tear, arm = arm, sgA = sgA };
                run = Over(0.34f, ts.Shove);
                while (run.MoveNext()) yield return null;
                if (t.sgod != null) t.sgod.WrestleStruck(C + fwd * (4f * S), u);
            }
            // Both winning branches end here: the grapple is released, twist and roll are cleared,
            // and a roar aims at the target or ahead if it is gone.
            WrestleRelease(t);
            twist = 0f;
            roll = 0f;
            run = Roar(1.1f, t.unit != null ? Aim(t) : C + fwd * (10f * S));
            while (run.MoveNext()) yield return null;
        }
    }
}
