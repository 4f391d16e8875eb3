/*
 * Runs Destoroyah's wrestle, drain-beam and pin-and-beam attacks and its division into separate
 * organisms, each as a coroutine. Every timed phase is an Over(duration, callback) enumerator that
 * is stepped by hand, one MoveNext per frame. Per-attack state sits in small move objects
 * (ShoveMove, DrainBeam, PinBeamMove) whose fields are set between phases. Division spawns
 * children through HiveKeeper.Spawn and splits the starting hp and energy between them by
 * Hive.Cost; the core keeps whatever share is left.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio;

internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
{
    private IEnumerator DeWrestle(UnitRef t)
    {
        Use("wrestle");
        if (!DwBegin(t))
            yield break;
        // The distance at which the two bodies meet depends on the target kind: bio and sgod add
        // their own WrestleGap, and any other target uses both girths.
        float meet = t.bio != null ? t.bio.WrestleGap + 2f * S + GirthM * 0.5f
            : t.sgod != null ? t.sgod.WrestleGap + 3.5f * S + GirthM * 0.5f
            : GirthM * 1.1f + KaijuOps.Girth(t) * 0.8f + 1.5f * S;
        Roar(Chest, 1f, false);
        float cd = 0f;
        Vector3 line = Fwd;
        // The approach ends after 2.6 s, when the hold is lost, or once the flat gap is within
        // meet + 1.5*S.
        while (cd < 2.6f && DwHeld(t) && Hydra.Flat(Foot(t), pos) > meet + 1.5f * S)
        {
            float dt = UnityEngine.Time.deltaTime;
            cd += dt;
            line = Flat(Foot(t) - pos);
            // lockT climbs from 0 to 1 as the gap closes over the last 16*S. For example, a gap of
            // meet + 8*S gives 1 - 0.5 = 0.5.
            float lockT = Mathf.Clamp01(1f - (Hydra.Flat(Foot(t), pos) - meet) / (16f * S));
            // Speed ramps from 6 by 9 per second and caps at 14 (times S) from about cd = 0.89 s.
            MoveTo(Foot(t), Mathf.Min(14f, 6f + 9f * cd) * S, dt, true);
            RunPose(Aim(t), lockT, dt);
            DwRun(t, cd, lockT, dt);
            // A chance of dt*3 per frame gives roughly three dust puffs a second at any frame
            // rate.
            if (Random.value < dt * 3f)
                Fx3D.DustPuff(OnGround(pos - Fwd * (2f * S)) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
            yield return null;
        }
        // When the hold is lost, the target is released and headBusy is cleared before leaving, so
        // the head is not left marked busy.
        if (!DwHeld(t)) { DwRelease(t); headBusy = false; yield break; }
        var shove = new ShoveMove { self = this, t = t, meet = meet, line = line };
        IEnumerator step = Over(0.25f, shove.Meet);
        while (step.MoveNext()) yield return null;
        Vector3 mid = (Chest + Aim(t)) * 0.5f;
        Fx.Clash(mid, line, true);
        Sfx.GrappleMeet(mid, u, t);
        Anime.BurstLines(mid, DePal.Magenta, 22f * S, 18, 0.2f);
        Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 3f * S * Titans.Smoke);
        ScreenFx.Hitstop(0.14f, 0.05f);
        ScreenFx.ShakeAt(Chest, 1.2f, 0.35f);
        Roar(Chest, 1f, true);
        // The outcome is decided once, at contact, and the Struggle phase only plays it out.
        bool win = Wins(t);
        shove.win = win;
        shove.push = 0f;
        shove.stompT = 0.4f;
        step = Over(2.6f, shove.Struggle);
        while (step.MoveNext()) yield return null;
        if (!DwHeld(t)) { DwRelease(t); headBusy = false; yield break; }
        // way is +1 when Destoroyah wins and -1 when it loses.
        shove.way = win ? 1f : -1f;
        step = Over(0.4f, shove.Finish);
        while (step.MoveNext()) yield return null;
        if (!win)
        {
            DwRelease(t);
            if (t.bio != null) t.bio.WrestleWon(-line);
            else if (t.sgod != null) t.sgod.WrestleWon(Chest);
            ScreenFx.Hitstop(0.1f, 0.05f);
            // The penalty is split over the living hive members, at least 1: with 3 alive it is
            // 0.04.
            LoseContest(0.12f / Mathf.Max(1, hive != null ? hive.Living : 1), Aim(t), t);
            headBusy = false;
            // headBusy is already cleared, so the knockdown along -line runs as a plain step.
            step = Down(-line, 1.4f);
            while (step.MoveNext()) yield return null;
            yield break;
        }
        if (t.sgod != null) t.sgod.WrestleBreak(Chest);
        step = WrestleFinish(t, Aim(t), false);
        while (step.MoveNext()) yield return null;
    }

    private IEnumerator DescentBeam(UnitRef t, float frac)
    {
        if (!Alive(t)) yield break;
        // The beam key is created lazily once and reused by later beams.
        if (beamKey == 0) beamKey = VfxBeam.NewKey();
        var drain = new DrainBeam { owner = this, t = t, frac = frac };
        IEnumerator step = Over(0.5f, drain.Charge);
        while (step.MoveNext()) yield return null;
        // OxyFires fires between the charge and fire phases, and only if the target is still
        // alive.
        if (Alive(t)) OxyFires(Aim(t));
        step = Over(1.2f, drain.Fire);
        while (step.MoveNext()) yield return null;
    }

    private IEnumerator Devourer(UnitRef t)
    {
        Use("vs");
        // The result is fixed before the rush. A failed Seize ends the attack with no other
        // effect.
        bool win = Wins(t);
        IEnumerator step = Rush(t, 9f * S);
        while (step.MoveNext()) yield return null;
        if (!Seize(t)) yield break;
        float girth = KaijuOps.Girth(t);
        Vector3 hold = Aim(t);
        var pin = new PinBeamMove { t = t, hold = hold, self = this, girth = girth };
        // On a loss the Pull phase plays out, the target is released with no throw, and the
        // contest is lost.
        if (!win)
        {
            step = Over(1.4f, pin.Pull);
            while (step.MoveNext()) yield return null;
            Unseize(t, Vector3.zero, false);
            LoseContest(0.15f, hold, t);
            yield break;
        }
        step = Over(0.5f, pin.Pin);
        while (step.MoveNext()) yield return null;
        Share(t, 0.07f);
        Bleeding.Inflict(t, u, hold + Right * girth * 0.5f, Vector3.down, 2f, 5f);
        ScreenFx.Hitstop(0.1f, 0.04f);
        Sfx.Cue(KaijuCue.Smack, hold, 1f);
        if (beamKey == 0) beamKey = VfxBeam.NewKey();
        step = Over(1.2f, pin.Beam);
        while (step.MoveNext()) yield return null;
        mouthK = 0f;
        // The target is released with a flat push away from Destoroyah, four times the unit
        // direction.
        Unseize(t, Flat(Foot(t) - pos) * 4f, true);
    }

    private IEnumerator Division(DeForm[] plan, bool emergency)
    {
        hive.lastTransform = UnityEngine.Time.time;
        if (emergency) hive.lastEmergency = UnityEngine.Time.time;
        // staying stays true for the whole division and is cleared near the end.
        staying = true;
        KaijuMusic.Moment(u, true);
        float hp0 = hp, e0 = energy;
        float frac0 = 0f;
        // frac0 sums the cost of every plan entry, the core's plan[0] included, and each child's
        // share is cost/frac0. With costs 2, 1, 1, frac0 is 4, each child gets 0.25 and the core
        // keeps 0.5.
        for (int i = 0; i < plan.Length; i++) frac0 += Hive.Cost(plan[i]);
        Vector3 c0 = GroundPos;
        float segYaw = yaw;

        int n = plan.Length;
        var spot = new Vector3[n];
        var spotYaw = new float[n];
        // Index 0 is the core and has no spot. Children are spaced evenly around segYaw with ±15°
        // jitter, on rings of 10, 7 or 5 S (flying, aggregate, other) plus up to 3 S.
        for (int i = 1; i < n; i++)
        {
            spotYaw[i] = segYaw + 360f * i / n + Random.Range(-15f, 15f);
            float ring = (plan[i] == DeForm.Flying ? 10f : plan[i] == DeForm.Aggregate ? 7f : 5f) * S + Random.Range(0f, 3f) * S;
            spot[i] = OnGround(c0 + Quaternion.Euler(0f, spotYaw[i], 0f) * Vector3.forward * ring);
        }

        var buds = new Man[n];
        // budDir fans the buds around the body, 90° off, and tilts them more steeply upward for
        // flying forms.
        System.Func<int, Vector3> budDir = i => Quaternion.AngleAxis(360f * i / n + 90f, Vector3.up) * Vector3.forward * 0.75f
            + Vector3.up * (plan[i] == DeForm.Flying ? 0.65f : 0.25f);

        IEnumerator step;
        // A planned division growls through a 0.9 s windup, grows tiny buds (grow 0.02) and then
        // crouches for 1.1 s. An emergency one skips the windup and places larger buds at the
        // chest at once.
        if (!emergency)
        {
            calls.Play(KaijuCue.DesGrowl, Chest);
            step = Over(0.9f, (q, h) => { roarK = 0.25f; crouch = 0.15f; });
            while (step.MoveNext()) yield return null;
            for (int i = 1; i < n; i++)
            {
                buds[i] = MakeMan(plan[i], i, false);
                if (buds[i] != null)
                {
                    buds[i].mode = MMode.Attached;
                    buds[i].grow = 0.02f;
                    buds[i].goal = buds[i].p;
                    mans.Add(buds[i]);
                }
            }
            step = Over(1.1f, (q, h) => { roarK = 0.1f; crouch = 0.35f; });
            while (step.MoveNext()) yield return null;
        }
        else
        {
            Pain(Chest, 1f);
            Anime.ImpactFrames(Chest, DePal.Violet, 2, 0.06f);
            ScreenFx.Hitstop(0.12f, 0.05f);
            for (int i = 1; i < n; i++)
            {
                buds[i] = MakeMan(plan[i], i, false);
                if (buds[i] != null)
                {
                    buds[i].mode = MMode.Attached;
                    buds[i].grow = 0.12f;
                    buds[i].p = Chest + budDir(i) * GirthM * 0.6f;
                    buds[i].goal = buds[i].p;
                    mans.Add(buds[i]);
                }
            }
            massK = 0.7f;
        }

        Vector3 groundHere = GroundPos;
        Fx3D.Flash(Chest, DePal.Crimson, 25f * S, 3f, 0.25f);
        ScreenFx.ShakeAt(Chest, 0.7f, 0.3f);
        Sfx.Cue(KaijuCue.Explosion, groundHere, 0.35f);
        Pain(Chest, 0.8f);
        // Emergency buds take less time to fly out.
        float fly = emergency ? 0.3f : 0.4f;
        var home = new Vector3[n];
        for (int i = 1; i < n; i++)
        {
            var m = buds[i];
            if (m == null) continue;
            home[i] = m.p;
            // Flying forms aim 11*S above their ground spot and follow a curved path; the others
            // leap.
            Vector3 target = spot[i] + Vector3.up * (plan[i] == DeForm.Flying ? 11f * S : 0f);
            if (plan[i] == DeForm.Flying)
                ManPath(m, m.p + budDir(i) * (4f * S), target + Vector3.up * (3f * S), target, fly, -0.6f);
            else
                ManLeap(m, target, fly);
            Vector3 away = (target - m.p).normalized;
            for (int s = 0; s < 6; s++)
                Chunks.Emit(ChunkKind.Blood, m.p, away * Random.Range(4f, 9f) + Random.insideUnitSphere * 3f + Vector3.up * 2f,
                    s % 3 == 0 ? DePal.Ichor : DePal.Crimson, DePal.Black, 0.28f * S, 0.1f * S, 1.2f, 9f, 0.3f, groundY);
        }
        step = Over(fly, (p, _) =>
        {
            for (int i = 1; i < n; i++)
            {
                var m = buds[i];
                if (m == null) continue;
                Vector3 dest = spot[i] + Vector3.up * (plan[i] == DeForm.Flying ? 11f * S : 0f);
                // settle stays 0 until p = 0.65, then smoothsteps to 1. At p = 0.825, settle is
                // 0.5 and so is the ease.
                float settle = Mathf.Clamp01((p - 0.65f) / 0.35f);
                float settleEase = settle * settle * (3f - 2f * settle);
                Vector3 aim = Vector3.Lerp(m.p, dest, settleEase);
                // The jitter grows with progress as the bud nears its landing.
                m.p = aim + UnityEngine.Random.insideUnitSphere * (0.004f + p * p * 0.002f);
                m.goal = aim;
            }
        });
        while (step.MoveNext()) yield return null;

        float frac = 0f; int given = 0;
        for (int i = 1; i < n; i++)
        {
            var m = buds[i];
            // When a bud still has a transform, its x and z are kept and the height comes from the
            // spot.
            var settlePos = m != null && m.t != null ? new Vector3(m.p.x, spot[i].y, m.p.z) : spot[i];
            float f = Hive.Cost(plan[i]) / frac0;
            // Each child starts with its share of the starting hp and energy.
            Destoroyah child; bool ok = HiveKeeper.Spawn(this, plan[i], hp0 * f, e0 * f, settlePos, spotYaw[i], out child);
            if (m != null && m.t != null)
            {
                // A failed spawn bursts the bud; a successful one destroys the bud object and
                // marks it Gone.
                if (!ok) BurstMan(m, Vector3.zero);
                else { Destroy(m.t.gameObject); m.t = null; m.mode = MMode.Gone; }
            }
            // A failed share is not added to frac, so it stays with the core.
            if (!ok) { Plugin.Log.LogWarning("Destoroyah: an organism could not be spawned; its share stays with the core."); continue; }
            frac += f; given++;
            if (child != null)
            {
                child.invulnUntil = UnityEngine.Time.time + 1f;
                // Children get 1 s of invulnerability and grow in from growFromBud over 0.8 s.
                child.growFrom = growFromBud; child.growDur = 0.8f; child.emergeT = 0f;
            }
            Fx3D.DustPuff(settlePos + Vector3.up * 0.3f, 1.2f * S * Titans.Smoke);
        }

        float hpLeft = hp0 * (1f - frac), eLeft = e0 * (1f - frac);
        massK = 0f;
        Rebuild(plan[0]);
        // The core takes the remaining fraction, with hp clamped to at least 1.
        hp = Mathf.Clamp(hpLeft, 1f, maxHp);
        energy = Mathf.Clamp(eLeft, 0f, maxEnergy);
        // If no child spawned and the core is not Perfect, it reverts to Perfect with its full
        // starting hp and energy.
        if (given <= 0 && form != DeForm.Perfect)
        {
            Rebuild(DeForm.Perfect);
            hp = Mathf.Clamp(hp0, 1f, maxHp);
            energy = Mathf.Clamp(e0, 0f, maxEnergy);
        }
        aloft = false;
        growFrom = 0.35f; growDur = 0.9f; emergeT = 0f;
        // Altitude is reset to rest height, and the core gets 1 s of invulnerability.
        alt = altWant = RestAlt;
        invulnUntil = UnityEngine.Time.time + 1f;
        staying = false;
        Plugin.Log.LogInfo($"Destoroyah divided ({(emergency ? "emergency" : "by choice")}) into {plan.Length} organisms; hive {hive.id} health {Mathf.RoundToInt(hive.TotalHp)}.");
        nextMoveAt = UnityEngine.Time.time + 0.8f;
    }
}
