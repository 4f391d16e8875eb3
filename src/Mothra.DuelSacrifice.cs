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
            Mothra.RodanEndingScope rd = new Mothra.RodanEndingScope();
            rd.moth = this;
            rd.ph = t.phoenix;
            // Nothing is set before this check, so a refused hold leaves her flags and
            // invulnerability as they were.
            if (!rd.ph.StageHold()) { yield break; }
            // Invulnerability covers the whole staged sequence; the tail of the method cuts it
            // back to half a second.
            staying = true; invulnUntil = Time.time + 12f;
            rd.ps = rd.ph.Scale;
            // The meeting point is halfway between the two and dropped to the ground height there.
            rd.mid = (T3 + Aim(t)) * 0.5f;
            float midG = GroundAt(rd.mid); rd.mid.y = midG;
            // Bearing in degrees from the meeting point to her, with 0 along +z, since Atan2 takes
            // x before z.
            rd.ang = Mathf.Atan2(pos.x - rd.mid.x, pos.z - rd.mid.z) * Mathf.Rad2Deg;
            rd.m0 = T3; rd.r0 = Aim(t);

            // ① RISE — together round the meeting point and up, clashing as they climb
            rd.clashT = 0.7f;
            yield return Over(2.6f, rd.riseStep ?? (rd.riseStep = rd.Rise));
            // If he dropped out during the rise, hand back the pose and movement flags and stop
            // here.
            if (!rd.ph.Fighting) { poseOwn = false; frontFree = false; staying = false; yield break; }

            // ② IMPACT — he is thrown out into open air; a sonic boom marks the blow
            rd.pm0 = T3; rd.pr0 = rd.ph.BodyCenter;
            // Horizontal direction from her to him; he is thrown 13*S along it and 3*S upward.
            rd.apart = Flat(rd.pr0 - rd.pm0);
            rd.prAway = rd.pr0 + rd.apart * (13f * S) + Vector3.up * (3f * S);
            yield return Over(0.5f, rd.impactStep ?? (rd.impactStep = rd.Impact));
            Vector3 prAway = rd.prAway, apart = rd.apart;
            // The boom and rings face back along -apart, toward her.
            VfxKit.SonicBoom(prAway, -apart, 1.6f, rd.ps, midG);
            Fx.Ring(prAway, Fx.Rot(-apart, Vector3.up), 2f * S, 30f * S, 0.4f, Pal.A(Color.white, 0.8f), true, true);
            // A second, smaller and fainter ring sits 5*S nearer to her.
            Fx.Ring(prAway - apart * (5f * S), Fx.Rot(-apart, Vector3.up), 2f * S, 22f * S, 0.35f, Pal.A(Color.white, 0.6f), true, true);
            ScreenFx.Shake(2f, 0.5f); ScreenFx.Hitstop(0.12f, 0.05f);
            LoseShare(0.04f);

            // the recoil carries her back down, rolling over onto her back as she falls
            Jolt(-apart, 2f);
            // She lands 12*S behind where she started, lifted to 0.7 of her standing height.
            rd.lie = OnGround(rd.pm0 - apart * (12f * S)) + Vector3.up * (StandH * 0.7f);
            yield return Over(0.7f, rd.fallStep ?? (rd.fallStep = rd.Fall));
            {
                Vector3 impactP = OnGround(pos);
                Fx3D.DustBlast(impactP, 6f * S * Titans.Smoke);
                Fx.GroundCrack(impactP, Vector3.up, 5f * S, false, false, false);
                for (int i = 0; i < 20; i++)
                {
                    Chunks.Emit(ChunkKind.Spark, C + UnityEngine.Random.insideUnitSphere * 4f * S,
                        UnityEngine.Random.insideUnitSphere * 5f + Vector3.up * 4f,
                        MoPal.Any(), MoPal.GoldDeep, 0.14f * S, 0.03f, 1.6f, 3f, 0.2f, groundY);
                }
                ScreenFx.Shake(1.6f, 0.4f);
            }

            // ③ LIE — on her back facing him; he comes down over her
            rd.yawM = yaw; rd.headWay = Quaternion.Euler(0f, rd.yawM, 0f) * Vector3.forward;
            // lying reads curl and sting on every call, so raising them during the sting changes
            // the held pose.
            rd.dodge = 0f; rd.dodgeWant = 0f; rd.sting = 0f; rd.curl = 0f;
            rd.lying = rd.Lie;
            // He stands 2.5*S behind the lying spot, at a height that follows his scale, not hers.
            rd.over = OnGround(rd.lie - rd.headWay * 2.5f * S); rd.standH = 3.3f * rd.ps;
            rd.yawR = Mathf.Atan2(rd.headWay.x, rd.headWay.z) * Mathf.Rad2Deg;
            rd.from0 = prAway;
            yield return Over(0.9f, rd.descendStep ?? (rd.descendStep = rd.Descend));
            Fx3D.DustBlast(rd.over, 4f * rd.ps * Titans.Smoke);
            ScreenFx.Shake(1f, 0.3f);

            // ④-⑥ THREE BEATS — he strikes down at her; she rolls aside from the first two,
            //   and the third comes down on her; the beats stop early once he is out of the fight
            for (int i = 0; i < 3; i++)
            {
                if (!rd.ph.Fighting) { break; }
                Mothra.RodanBeatScope bt = new Mothra.RodanBeatScope();
                bt.ending = rd;
                bt.last = i == 2;
                bt.landed = false;
                // Each strike is aimed at the ground where she lies now.
                bt.target0 = OnGround(rd.lie + Vector3.Cross(Vector3.up, rd.headWay) * (rd.dodge * 2.2f * S));
                yield return Over(bt.last ? 0.75f : 0.45f, bt.windUpStep ?? (bt.windUpStep = bt.WindUp));
                // side is +1 on the first beat and -1 after it; only the first two beats set it,
                // so the dodges go one way, then the other.
                if (!bt.last) { rd.dodgeWant = i == 0 ? 1f : -1f; }
                yield return Over(bt.last ? 0.2f : 0.14f, bt.strikeStep ?? (bt.strikeStep = bt.Strike));
                // The last beat goes straight to the sting.
                if (bt.last) { break; }
                yield return Over(0.25f, bt.followStep ?? (bt.followStep = bt.FollowThrough));
            }

            // ⑦ THE STING — from her back, up into his chest
            rd.chestR = rd.ph.BodyCenter;
            Vector3 chestR = rd.chestR;
            KaijuMusic.Moment(u, false);
            Fx.Star(chestR, 8f * S, MoPal.GoldHot, 0.25f);
            Fx3D.Flash(chestR, MoPal.Gold, 60f * S, 7f, 0.4f);
            Fx.Ring(chestR, Fx.Rot(Vector3.up, rd.headWay), 0.5f * S, 14f * S, 0.4f, Pal.A(MoPal.Gold, 0.9f), true, true);
            Fx.Line(StingTip, chestR, 0.4f * S, Pal.A(MoPal.GoldHot, 0.9f), 0.5f, true);
            ScreenFx.Shake(1.4f, 0.35f);
            ShareMax(t, 0.15f);
            yield return Over(1.1f, rd.chestStingStep ?? (rd.chestStingStep = rd.ChestSting));

            // ⑧ HOIST — the sting draws out and he is lifted off her
            yield return Over(0.3f, rd.hoistStep ?? (rd.hoistStep = rd.Hoist));

            // ⑨ RELEASE — a white ring at his chest, he is let go, then she rolls up and takes off
            Fx.Ring(chestR, Fx.Rot(-rd.headWay, Vector3.up), 0.5f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.8f), true, true);
            ScreenFx.Shake(1.2f, 0.3f);
            // He is released pushed along -headWay at 15.
            rd.ph.StageEnd(-rd.headWay, 15f);
            yield return Over(0.9f, rd.rollUpStep ?? (rd.rollUpStep = rd.RollUp));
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
            Mothra.GiftScope gift = new Mothra.GiftScope();
            gift.god = god;
            gift.moth = this;
            gift.above = gift.AbovePoint;
            float ws = 0f;
            // The climb ends after 5 s, when the god is gone, when WingK drops to 0.2 or below,
            // or when she is within 3*S of the point above.
            while (ws < 5f && god.unit != null && !god.Dead && WingK > 0.2f)
            {
                ws += Time.deltaTime;
                headLook = Aim(god); flapRate = 1.5f; flapAmp = 40;
                bankAdd = 5f * Mathf.Sin(ws * 2.4f);
                if (FlyTo(gift.above(), 34f * S, Time.deltaTime, true) < 3f * S) { break; }
                // Chance per frame scaled by frame time gives about 20 sheds a second; at 60 fps
                // that is one in three frames.
                if (UnityEngine.Random.value < Time.deltaTime * 20f) { Shed(1, 0f, Vector3.zero); }
                yield return null;
            }
            bankAdd = 0f;
            // If the god is gone, she dies alone and the display is skipped.
            if (god.unit == null || god.Dead) { yield return DyingAlone(); yield break; }

            // when close enough and the god is free, bid on the god for the display
            gift.near = Hydra.Flat(Foot(god), pos) < 40f * S;
            // Bid is only called when she is near and the god is free, so Unbid below only runs
            // for a bid that was taken.
            gift.bid = gift.near && Combat.Free(god) && KaijuOps.Bid(god);
            // the wings open over the god; the Raise step is timed for these 1.5 s
            yield return Over(1.5f, gift.raiseStep ?? (gift.raiseStep = gift.Raise));
            // the last of her light pours down into the god
            gift.flow = 0f;
            yield return Over(2.6f, gift.pourStep ?? (gift.pourStep = gift.Pour));

            // burn out in a gold flash, then bless the god
            Vector3 p = C;
            Fx.Star(p, 9f * S, MoPal.GoldHot, 0.4f);
            Fx3D.Flash(p, MoPal.Gold, 60f * S, 5f, 0.6f);
            Fx.Ring(p, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 24f * S, 0.9f, Pal.A(MoPal.Gold, 0.5f), true, true);
            Vanish();
            if (gift.bid) { KaijuOps.Unbid(god); }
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
            Vector3 from = T3, up = T3 + Vector3.up * 4f * S;
            // She rises a little, the wings lifting and held.
            yield return Over(.45f, (q, dt) => { FlyTo(Vector3.Lerp(from, up, q), 20f * S, dt, false); poseOwn = true; pitchAdd = 20f * q; wingHold = q; wingHoldAng = Mathf.Lerp(0f, -6f, q); bodyGlow = q; });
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
            // The wings beat down once, shedding the veil, and come back to flight.
            yield return Over(.7f, (q, dt) => { float k = Fx.Out(Mathf.Clamp01(q * 2.5f)); wingHoldAng = Mathf.Lerp(-6f, 30f, k); wingHold = 1f - q; bodyGlow = 1f - q; if (UnityEngine.Random.value < dt * 30f) Shed(1, 0f, Vector3.down * S); });
            // The ring is drawn only when Spawn returned a veil.
            if (stay != null)
            {
                Fx.Ring(centre, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, radius, .7f, Pal.A(MoPal.Gold, .35f));
            }
            poseOwn = false; staying = false;
        }
    }
}
