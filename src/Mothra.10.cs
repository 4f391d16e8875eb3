using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        // ── The Rodan grapple — a staged mid-air clash ──
        // Both rise and meet in the air. The clash throws him out with a sonic boom,
        // Mothra falls back to the ground, lies facing him, beats three times, then
        // the sting lands at his chest before he is let go and she takes off again.
        private IEnumerator RodanEnding(UnitRef t)
        {
            var ph = t.phoenix;
            // Nothing is set before this check, so a refused hold leaves her flags and
            // invulnerability as they were.
            if (!ph.StageHold()) { yield break; }
            // Invulnerability covers the whole staged sequence; the tail of the method cuts it
            // back to half a second.
            staying = true; invulnUntil = Time.time + 12f;
            float ps = ph.Scale;
            // The meeting point is halfway between the two and dropped to the ground height there.
            Vector3 mid = (T3 + Aim(t)) * 0.5f;
            float midG = GroundAt(mid); mid.y = midG;
            // Bearing in degrees from the meeting point to her, with 0 along +z, since Atan2 takes
            // x before z.
            float ang = Mathf.Atan2(pos.x - mid.x, pos.z - mid.z) * Mathf.Rad2Deg;
            Vector3 m0 = T3, r0 = Aim(t);

            // ① RISE — together over the meeting point; spray and wake open after
            //   the clash mark
            const float clashT = 0.7f;
            yield return Over(2.6f, (x, k) =>
            {
                float s = Mathf.Sin(k * Mathf.Deg2Rad), co = Mathf.Cos(k * Mathf.Deg2Rad);
                pos = mid + new Vector3(s * 8f, Mathf.Sin(k * Mathf.Deg2Rad) * 18f * S, co * 8f) * u.sizeScale;
                Depth(GroundAt(pos) + 24f * S);
                yaw = ang + k * 0.4f;
                Bank(Mathf.Lerp(0f, 36f, Fit.Io(k / 150f)));
                headLook = Aim(t); flapAmp = 26f; flapRate = 1.0f;
                wingK = Titans.Ib(Mathf.InverseLerp(0.4f, 0.85f, x)); FoldWings();
                // Once x passes clashT, spray and wake run on every later frame of the rise, not
                // just once.
                if (x > clashT) { ScaleSpray(); Wake(); }
                if (ph.Alive) { t.Mark(TeamSwell(TeamA(t))); if (ph.Blooming) { ph.Bruise(2f); } }
            });
            // If he dropped out during the rise, hand back the pose and movement flags and stop
            // here.
            if (!ph.Fighting) { poseOwn = false; frontFree = false; staying = false; yield break; }

            // ② IMPACT — he is thrown out into open air; a sonic boom marks the blow
            Vector3 pm0 = T3, pr0 = ph.BodyCenter;
            // Horizontal direction from her to him; he is thrown 13*S along it and 3*S upward.
            Vector3 apart = Flat(pr0 - pm0);
            Vector3 prAway = pr0 + apart * (13f * S) + Vector3.up * (3f * S);
            yield return Over(0.5f, (x, k) =>
            {
                headLook = Lerp(pr0, prAway, x); flapRate = Mathf.Lerp(1f, 3.4f, x); flapAmp = 44f;
                headFlex = Mathf.Lerp(0f, -20f, x); neckArch = x * 0.15f;
                frontBias = Mathf.Lerp(0f, 7f, x) * S;
            });
            // The boom and rings face back along -apart, toward her.
            VfxKit.SonicBoom(prAway, -apart, 1.6f, ps, midG);
            Fx.Ring(prAway, Fx.Rot(-apart, Vector3.up), 2f * S, 30f * S, 0.4f, Pal.A(Color.white, 0.8f));
            // A second, smaller and fainter ring sits 5*S nearer to her.
            Fx.Ring(prAway - apart * (5f * S), Fx.Rot(-apart, Vector3.up), 2f * S, 22f * S, 0.35f, Pal.A(Color.white, 0.6f));
            ScreenFx.Shake(2f, 0.5f); ScreenFx.Hitstop(0.12f, 0.05f);
            LoseShare(0.04f);

            // the recoil carries her back down: a crouch, then dust, a ground crack
            // and sparks where she lands
            Jolt(-apart, 2f);
            // She lands 12*S behind where she started, lifted to 0.7 of her standing height.
            Vector3 lie = OnGround(pm0 - apart * (12f * S)) + Vector3.up * (StandH * 0.7f);
            yield return Over(0.7f, (x, k) =>
            {
                pos = Monster.Ease(prAway, lie, Fit.Dip(x, 0.65f));
                Depth(GroundAt(pos) + 24f * S);
                // LerpAngle takes the short way round, turning her from facing away to facing the
                // meeting point.
                yaw = Mathf.LerpAngle(ang + 180f, ang, k);
                Bank(Mathf.Lerp(36f, 0f, Fit.Io(x / 0.6f)));
                flapAmp = Mathf.Lerp(44f, 10f, x * x);
                wingK = Mathf.Lerp(1f, 0f, Fit.Io(x * 1.5f)); FoldWings();
                POSE(0f, 0f, 0.5f, 0.85f, 0f);
                neckArch = Fit.Io(x * 1.7f) * 0.5f;
                highAttack = Mathf.Lerp(1f, 0.3f, x);
                stance = Fit.Io(x * 2f); headBusy = true;
            });
            {
                Vector3 impactP = OnGround(pos);
                Fx3D.DustBlast(impactP, 6f * S * Titans.Smoke);
                Fx.GroundCrack(impactP, Vector3.up, 5f * S, false, false, false);
                for (int i = 0; i < 20; i++)
                {
                    Chunks.Emit(ChunkKind.Spark, C + UnityEngine.Random.insideUnitSphere * 4f * S,
                        UnityEngine.Random.insideUnitSphere * 5f + Vector3.up * 4f,
                        MoPal.Any(), MoPal.GoldDeep, 0.14f * S, 0.03f, 1.6f, 3f, Crit, groundY);
                }
                ScreenFx.Shake(1.6f, 0.4f);
            }

            // ③ LIE DOWN — held in a pose facing him
            float yawM = yaw; Vector3 headWay = Quaternion.Euler(0f, yawM, 0f) * Vector3.forward;
            // These locals are captured by the lambdas below; `lying` reads curl on every call, so
            // raising curl during the sting changes the held pose.
            float dodge = 0f, dodgeWant = 0f, sting = 0f, curl = 0f;
            System.Action lying = () =>
            {
                bodyPitch = 18f;
                hipSway = curl * 4.5f;
                tailAnim = curl * 12f * Titans.Swing + jab * 30f;
                tailLean = 8f + curl * 6f + jab * 35f;
            };
            // The held point is 2.5*S behind the lying spot, and standH follows his scale, not
            // hers.
            Vector3 over = OnGround(lie - headWay * 2.5f * S); float standH = 3.3f * ps;
            float yawR = Mathf.Atan2(headWay.x, headWay.z) * Mathf.Rad2Deg;
            Vector3 from0 = prAway;
            yield return Over(0.9f, (x, k) =>
            {
                var pose = Held(pm0, pr0, from0, lie, over, standH,
                    Fit.Io(x * 1.3f), Fit.Io(Mathf.Max(0f, (x - 0.5f) / 0.5f)), lying);
                pos = Titans.Grounded(u, pose);
                Depth(GroundAt(pos) + 24f * S);
                float k2 = Fit.Io(x * 1.5f);
                // headWay comes from yawM, so yawR is the same heading; she starts turned half
                // round and swings back to face him.
                yaw = Mathf.LerpAngle(yawR - 180f, yawM, k2);
                wingK = 0f;
                highAttack = 0f;
                headLook = Vector3.Lerp(r0, ph.BodyCenter + ph.Forward * (20f * S), k2) + Vector3.up * (2f * S);
                TailPose(headWay, 0.35f, 1f, 0.5f);
            });
            Fx3D.DustBlast(over, 4f * ps * Titans.Smoke);
            ScreenFx.Shake(1f, 0.3f);

            // ④-⑥ THREE BEATS — a dodge to alternating sides after the first two;
            //   the beats stop early once he is out of the fight
            for (int i = 0; i < 3; i++)
            {
                if (!ph.Fighting) { break; }
                bool last = i == 2;
                float dur = last ? 0.75f : 0.45f;
                float h = last ? Crit : 0.14f;
                // side is +1 on the first beat and -1 after it; only the first two beats set it,
                // so the dodges go one way, then the other.
                float side = i == 0 ? 1f : -1f;
                yield return Over(dur, (x, k) =>
                {
                    pos = OnGround(pos + headWay * 16f * (Mathf.Sin(x * Mathf.PI) * 0.3f));
                    Depth(GroundAt(pos) + 24f * S);
                    yaw = yawM + Mathf.LerpAngle(0f, 16f, x);
                    hipSway = Mathf.Sin(k * Mathf.Deg2Rad) * 8.5f * Titans.Swing;
                    tailAnim = 0.95f * jab * Mathf.Max(x, 0.22f);
                });
                if (!last) { dodgeWant = side; }
                yield return Wait(h);
                // The last beat skips the 0.25 s gap and goes straight to the sting.
                if (last) { break; }
                yield return Wait(0.25f);
            }

            // ⑦ THE STING — a gold flash at his chest and the line from the sting
            Vector3 chestR = ph.BodyCenter;
            // chestR is sampled once here and reused by the release ring, even if he moves in
            // between.
            KaijuMusic.Moment(u, false);
            Fx.Star(chestR, 8f * S, MoPal.GoldHot, 0.25f);
            Fx3D.Flash(chestR, MoPal.Gold, 60f * S, 7f, 0.4f);
            Fx.Ring(chestR, Fx.Rot(Vector3.up, headWay), 0.5f * S, 14f * S, 0.4f, Pal.A(MoPal.Gold, 0.9f));
            Fx.Line(StingTip, chestR + Vector3.up * 5f * ps, 0.4f * S, Pal.A(MoPal.GoldHot, 0.9f), 0.5f);
            ScreenFx.Shake(1.4f, 0.35f);
            ShareMax(t, 0.15f);
            yield return Over(1.1f, (x, k) =>
            {
                curl = Fit.Io(x * 2f);
                float k2 = Fit.Io(x * 1.3f);
                var pt = Held(pm0, pr0, over, over, over, standH, k2, 1f, lying);
                pos = Titans.Grounded(u, pt); Depth(GroundAt(pos) + 24f * S);
                // Over the sting she turns from 0 to -180 degrees.
                facing = k2 * -180f;
                TailPose(headWay, Mathf.Lerp(0.35f, 0f, x), Mathf.Lerp(1f, 0.3f, x), 0.4f);
                // the bite: the jaw comes down on the limb and the head racks it
                float lunge = Mathf.Clamp01(Mathf.InverseLerp(0.25f, 0.6f, x));
                // lunge climbs from 0 to 1 between x = 0.25 and x = 0.6.
                Vector3 mdt = ph.TheLimb(Mathf.Lerp(0.25f, 0.4f, x));
                jawLag = Mathf.Lerp(0.55f, 0f, Fit.Io(lunge * 2f));
                headLook = Vector3.Lerp(r0, mdt, lunge);
                headBusy = true;
                if (x > 0.25f)
                {
                    float g = Fit.Io(Mathf.InverseLerp(0.25f, 0.6f, x));
                    // From x = 0.25 on, this overrides the jawLag set above, easing from 2 down to
                    // 0.8.
                    jawLag = 2f - g * 1.2f;
                    mawStretch = Mathf.Lerp(1f, 0.45f, g);
                    // criedHit lets the pain cue and alert fire at most once while it stays set.
                    if (!criedHit && g >= 0.55f) { criedHit = true; calls.Play(KaijuCue.Pain, C, 1f); VfxKit.Alert(1f, ph.BodyCenter, MoPal.GoldHot); }
                    // Two decaying shakes: at x = 0.25, u1 = 7 and u2 ≈ 8.45; at x = 1, u1 ≈ 2.27
                    // and u2 ≈ 2.74.
                    float u1 = Mathf.Exp(-(x - 0.25f) * 1.5f) * 7f;
                    float u2 = Mathf.Exp(-(x - 0.6f) * 1.5f) * 5f;
                    // Two sines at unrelated rates, so the racking does not settle into a visible
                    // repeat.
                    float rack = Mathf.Sin(k * 3.2f) * u1 + Mathf.Sin(k * 4.3f + 1.3f) * u2;
                    neckArch = Mathf.Lerp(1.5f, 0.65f, g) + Mathf.Abs(rack) * 0.25f;
                    // roll is added to on every frame rather than set.
                    roll += rack;
                    headFlex += Mathf.Sin(k * 2.6f) * 5f * Mathf.Exp(-(x - 0.25f) * 1.2f);
                    Vector3 rt = jawTip.position;
                    // Each throttle key is offset from the unit id, so this line and the hoist
                    // line are rate-limited separately.
                    if (Titans.Throttle(u.id + 0x6d4, 0.1f)) { Fx.Line(rt, mdt, 0.15f * S, Pal.A(MoPal.GoldDeep, 0.8f), 0.2f); }
                    foreach (var h in ph.Heads)
                    {
                        // Two ash chunks per head per frame, thrown back from his limb toward her
                        // jaw.
                        for (int i = 0; i < 2; i++)
                        {
                            Chunks.Emit(ChunkKind.Ash, Vector3.Lerp(rt, mdt, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * 1.5f * S,
                                (rt - mdt).normalized * UnityEngine.Random.Range(8f, 18f) + Vector3.up * 4f,
                                MoPal.Smoke, MoPal.GoldDeep, 0.15f * S, 0.02f, 0.9f, h.up.GetOr(Vector3.up, UnityEngine.Random.insideUnitSphere));
                        }
                    }
                }
            });

            // ⑧ HOIST
            yield return Over(0.3f, (x, k) =>
            {
                pos = OnGround(pos); Depth(groundY + 24f * S * Lod.Rel); Upright();
                // She rears from 90 to 35 degrees of pitch.
                float pitch = Mathf.Lerp(90f, 35f, Fit.Io(x));
                curl = 1f - Fit.Io(x);
                bodyPitch = pitch;
                if (Titans.Throttle(u.id + 0x71d, 0.06f))
                {
                    Fx.Line(jawTip.position, ph.TheLimb(0.5f), 0.08f * S, Pal.A(Pal.Alert, 0.5f));
                }
            });

            // ⑨ RELEASE — a white ring at his chest, he is let go, then take-off
            Fx.Ring(chestR, Fx.Rot(-headWay, Vector3.up), 0.5f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.8f));
            ScreenFx.Shake(1.2f, 0.3f);
            // He is released pushed along -headWay at 15.
            ph.StageEnd(-headWay, 15f);
            yield return Over(0.9f, (x, k) =>
            {
                var pt = Held(pm0, pr0, over, over, over, standH, Fit.Io(x), 1f, lying);
                pos = Titans.Grounded(u, pt);
                ScaleSpray();
                Depth(GroundAt(pos) + 24f * S);
                TailPose(headWay, 0f, 0f, x);
            });
            calls.Play(KaijuCue.Takeoff, C, 1.2f, 0.85f);

            poseOwn = false; frontFree = false; staying = false;
            // A short grace period after the flags are cleared.
            invulnUntil = Time.time + 0.5f;
        }

        // ── Sacrifice ──
        // Mothra climbs above the god, makes one last pass and burns out in a gold
        // flash, blessing the god. If the god is gone first, she dies alone.
        private IEnumerator Sacrifice(UnitRef god)
        {
            Settle(); headBusy = true;
            float ws = 0f;
            System.Func<Vector3> above = () => Aim(god) + Vector3.up * (20f * S);
            // The climb ends after 5 s, when the god is gone, when WingK drops to Crit or below,
            // or when she is within 3*S of the point above.
            while (ws < 5f && god.unit != null && !god.Dead && WingK > Crit)
            {
                ws += Time.deltaTime;
                headLook = Aim(god); flapRate = 1.5f; flapAmp = 40;
                bankAdd = 5f * Mathf.Sin(ws * 2.4f);
                if (FlyTo(above(), 34f * S, Time.deltaTime, true) < 3f * S) { break; }
                // Chance per frame scaled by frame time gives about 20 sheds a second; at 60 fps
                // that is one in three frames.
                if (UnityEngine.Random.value < Time.deltaTime * 20f) { Shed(1); }
                yield return null;
            }
            bankAdd = 0f;
            // If the god is gone, she dies alone and the display is skipped.
            if (god.unit == null || god.Dead) { yield return DyingAlone(); yield break; }

            // when close enough and the god is free, bid on the god for the display
            bool near = Hydra.Flat(Foot(god), pos) < 40f * S;
            // Bid is only called when she is near and the god is free, so Unbid below only runs
            // for a bid that was taken.
            bool bid = near && Combat.Free(god) && KaijuOps.Bid(god);
            yield return Over(1.5f, (x, k) =>
            {
                pos = Vector3.Lerp(pos, above(), Time.deltaTime * 2f);
                Depth(GroundAt(pos) + 24f * S);
                headLook = Lerp(headLook, Aim(god), x);
                // The range is reversed: wings stay full up to x = 0.2 and are folded by x = 0.6.
                wingK = Fit.Ib(Mathf.InverseLerp(0.6f, 0.2f, x)); FoldWings();
                posture = Mathf.Clamp01(x);
                flapRate = Mathf.Lerp(1.5f, 0.5f, x); flapAmp = Mathf.Lerp(40f, 10f, x);
                bankAdd = Mathf.Sin(k * 2.6f) * 3f;
            });

            // the last pass above the god, trailing cones and sparks
            float flow = 0f;
            yield return Over(2.6f, (x, k) =>
            {
                flow = Time.time;
                // Unclamped, so a frame longer than 0.625 s would overshoot the point above.
                pos = Vector3.LerpUnclamped(pos, above(), Time.deltaTime * 1.6f);
                Depth(GroundAt(pos) + 24f * S);
                posture = Mathf.Lerp(1f, 2.4f, x);
                wingK = Titans.Ib(Mathf.InverseLerp(1f, 0.5f, x)); FoldWings();
                flapRate = Mathf.Lerp(0.5f, 3f, Mathf.Clamp01(x * 2f)); flapAmp = Mathf.Lerp(10f, 35f, x);
                bankAdd = Mathf.Sin(k * 2.6f) * Mathf.Lerp(3f, 10f, x);
                headLook = Aim(god);
                if (bid) { Throne(god, this, flow, k); }
                // cone is full by x ≈ 0.36, then sags to 0.7 between x = 0.75 and 0.9.
                float cone = Fit.Io(x * 2.8f) * Mathf.Lerp(1f, 0.7f, Fit.Io(Mathf.Clamp01((x - 0.75f) / 0.15f)));
                wingTip = Mathf.Lerp(0.4f, 1.6f, Mathf.Clamp01(x * 1.4f));
                Conal(30f, 78f, cone);
                // The trail starts 30*S behind her, on the side away from the point above.
                Trail(cone, Time.time, pos - Flat(above() - pos).normalized * 30f * S);
                if (UnityEngine.Random.value < Time.deltaTime * 40f * cone) { Shed(1, cone, SpawnerKit.Dir(MothraSpawner.Pal)); }
                if (UnityEngine.Random.value < Time.deltaTime * 8f)
                {
                    Vector3 sp = Pose(MothraSpawner.Spit) - jawTip.position;
                    Chunks.Emit(ChunkKind.Streak, jawTip.position, sp * 2f, MoPal.SporeGlow, MoPal.SporeGlow,
                        0.1f * S, 0.02f, 0.15f, light: MoPal.SporeGlow);
                }
            });

            // burn out in a gold flash, then bless the god
            Vector3 p = C;
            Fx.Star(p, 9f * S, MoPal.GoldHot, 0.4f);
            Fx3D.Flash(p, MoPal.Gold, 60f * S, 5f, 0.6f);
            Fx.Ring(p, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 24f * S, 0.9f, Pal.A(MoPal.Gold, 0.5f));
            Vanish();
            if (bid) { KaijuOps.Unbid(god); }
            // The blessing is given only if the god is still alive after she vanishes.
            if (god.unit != null && !god.Dead) { Bless(u, god, 1f, S, true); KaijuMusic.Moment(god, true); }
            yield return Wait(0.4f);
        }

        // ── Scales ──
        // A veil of gold scales over the ground between Mothra and the attacker.
        private IEnumerator Scales(UnitRef attacker)
        {
            lastScales = Time.time;
            headBusy = true; staying = true;
            Vector3 up = T3 + Vector3.up * 4f * S;
            yield return Over(.45f, (x, k) => POSEW(Flat(up, pos) * x * 6f * S + Vector3.up * Mathf.Lerp(0, 4 * S, x), Mathf.Lerp(0f, -6f, x), out _));
            Vector3 centre = C;
            float radius = 22f * S;
            if (attacker != null && attacker.unit != null && !attacker.Dead)
            {
                Vector3 far = Aim(attacker);
                float gap = Hydra.Flat(far, C);
                centre = Vector3.Lerp(C, far, 0.5f);
                // The veil is at least 22*S and spans half the gap plus his girth plus 7*S; with S
                // = 1, a gap of 60 and a girth of 10, that is 47.
                radius = Mathf.Max(radius, gap * .5f + KaijuOps.Girth(attacker) + 7f * S);
            }
            var stay = MothraScales.Spawn(u, centre, radius, 7f, S);
            yield return Over(.7f, (x, k) => { posture = Fit.Io(x * 2.5f); });
            // The ring is drawn only when Spawn returned a veil.
            if (stay != null)
            {
                Fx.Ring(centre, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, radius, .7f, Pal.A(MoPal.Gold, .35f));
            }
            poseOwn = false; staying = false;
        }
    }
}
