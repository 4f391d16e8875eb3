using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        IEnumerator AbsoluteZero(UnitRef t)
        {
            // Stamped before the windup, so an attempt that aborts on a dead target still counts.
            lastZero = Time.time;
            headBusy = true;
            Titans.Warn(t, u, Mouth);
            Color ice = new Color(0.7f, 0.9f, 1f);
            IEnumerator run = Over(1.4f, (q, h) => { });
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead) yield break;
            var key = VfxBeam.NewKey();
            KaijuStatus.NoteBeam(u);
            bool done = false;
            run = Over(1.1f, (q, h) => { });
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
            if (t.unit == null || t.Dead || !Reachable(t)) yield break;
            Vector3 start = pos;
            // The lunge covers the flat gap minus a 6.5*S reach, never negative: at S = 1, a foe
            // 10 away gives 3.5, and one 5 away gives 0.
            float dist = Mathf.Max(0f, Hydra.Flat(Foot(t), pos) - 6.5f * S);
            Vector3 dir = Flat(Foot(t) - pos);
            Fx3D.DustBlast(OnGround(pos), 4f * S * Titans.Smoke);
            ScreenFx.Shake(1f, 0.2f);
            bool took = false;
            lb.start = start; lb.dist = dist; lb.dir = dir;
            run = Over(0.6f, lb.leapStep);
            while (run.MoveNext()) yield return null;
            lift = 0f;
            // The grab needs the target alive and within 12*S after the lunge. Non-giants are
            // always taken, and giants only if Take succeeds.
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
            // The outcome is fixed here, before the 1.8 s hold. Non-giants always lose, and giants
            // lose only when Wins returns true.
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
            // A full ray gauge takes precedence over both swallow and spit.
            if (t.beast != null && t.beast.RayFull)
            {
                run = GodzillaBurst(t, dir);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            if (win)
            {
                KaijuMusic.Moment(u, false);
                run = Swallow(t, dir);
            }
            else
                run = Spat(t, dir);
            while (run.MoveNext()) yield return null;
        }

        IEnumerator AcidSpew(UnitRef t)
        {
            lastSpew = Time.time;
            headBusy = true;
            Color acid = new Color(0.74f, 0.95f, 0.18f);
            Color deep = new Color(0.36f, 0.55f, 0.06f);
            IEnumerator run = Over(0.8f, (q, h) => { });
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead) yield break;
            Sfx.Cue(KaijuCue.BioAcidRoar, Mouth, 0.7f);
            float tick = 0f;
            run = Over(1.6f, (q, h) => { });
            while (run.MoveNext()) yield return null;
            // The target may vanish during the spray, so the sound falls back to the mouth.
            Sfx.Cue(KaijuCue.BioAcidImpact, t.unit != null ? Aim(t) : Mouth, 0.8f);
            run = Recover(0.6f);
            while (run.MoveNext()) yield return null;
        }

        IEnumerator AnswerEnd(UnitRef t, Vector3 line, bool win)
        {
            IEnumerator run;
            // On a loss the foe gets the win along -line (bio) or at C (sgod), and this body is
            // knocked down the same way.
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
                while (run.MoveNext()) yield return null;
                yield break;
            }
            var tear = new TearScope { orga = this, t = t, line = line };
            if (t.bio != null)
            {
                // The tear point sits 2.8*S ahead along the hold line and 0.4*S up.
                Vector3 grip = C + line * (2.8f * S) + Vector3.up * (0.4f * S);
                var tg = new TearGripScope { tear = tear, grip = grip };
                run = Over(0.55f, tg.Tear);
                while (run.MoveNext()) yield return null;
                if (!tg.torn) t.bio.WrestleTorn(grip, u);
                Share(t, 0.12f);
            }
            else
            {
                float near = 4f * S + KaijuOps.Girth(t);
                float waited = 0f;
                // This closes in for at most 1.3 s. It stops early once within 4*S plus the
                // target's girth, or once the target is gone or no longer wrestled.
                while (waited < 1.3f && t.sgod != null && t.sgod.Wrestled && Hydra.Flat(Foot(t), pos) > near)
                {
                    float dt = Time.deltaTime;
                    waited += dt;
                    TurnTo(Foot(t), 300f, dt);
                    Vector3 dir = Foot(t) - pos;
                    dir.y = 0f;
                    // Falls back to fwd so a near-zero offset is never normalised.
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
                // Arm 1 is preferred when ArmOk allows it.
                int arm = ArmOk(1) ? 1 : 0;
                float sgA = arm == 0 ? -1f : 1f;
                var ts = new TearShoveScope { tear = tear, arm = arm, sgA = sgA };
                run = Over(0.34f, ts.Shove);
                while (run.MoveNext()) yield return null;
                if (t.sgod != null) t.sgod.WrestleStruck(C + fwd * (4f * S), u);
            }
            WrestleRelease(t);
            twist = 0f;
            roll = 0f;
            // With no target unit, the roar faces 10*S straight ahead.
            run = Roar(1.1f, t.unit != null ? Aim(t) : C + fwd * (10f * S));
            while (run.MoveNext()) yield return null;
        }
    }
}
