using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

using Random = UnityEngine.Random;

namespace FennoVio;

internal partial class Behemoth : MonoBehaviour, IKaiju
{
    // THE TAIL WHIP. It coils one way, lashes the tail down, then spins through a full turn
    // and more with the tail stretched out, throwing rock from the tip as it goes.
    private IEnumerator TailSwipe()
    {
        lastTail = Time.time;
        float sign = Random.value < 0.5f ? 1f : -1f;
        float y0 = yaw; float tt = 0f;
        // Wind up: the coil loads the lash.
        while (tt < 0.75f)
        {
            float dt = Time.deltaTime; tt += dt; float a = Fx.SS(0f, 1f, tt / 0.75f);
            // The coil turns yaw against sign, the opposite way to the coming spin.
            tailLift = 1.6f * a; crouch = 0.7f * a; yaw = y0 - sign * 45f * a;
            twist = sign * 18f * a; pitchAdd = 10f * a; roll = sign * 6f * a;
            if (Random.value < 0.25f) Fx3D.DustPuff(OnGround(feet[Random.Range(0, 2)].cur) + Vector3.up * 0.3f, 1.4f * S);
            yield return null;
        }
        // A held frame, then the tail slams down.
        ScreenFx.Hitstop(0.05f, 0.1f);
        tt = 0f;
        while (tt < 0.14f)
        {
            tt += Time.deltaTime;
            float a = Mathf.Clamp01(tt / 0.14f);
            // Squaring a makes the slam accelerate into the ground.
            tailLift = Mathf.Lerp(1.6f, -0.5f, a * a); pitchAdd = Mathf.Lerp(10f, -4f, a);
            yield return null;
        }
        tailLift = 0f; pitchAdd = 0f;
        // IMPACT at the tip and at the middle of the tail.
        Vector3 a0 = OnGround(tailPts[13]), b0 = OnGround(tailPts[7]);
        StompFx(a0, 1.3f);
        Fx.GroundCrack(b0, Vector3.up, 4.5f * S); Fx3D.DustBlast(b0, 2.6f * S);
        ScreenFx.Hitstop(0.07f, 0.05f); sagVel -= 2.4f * S;
        // Rock thrown out along the tail, radially away from the body and sideways with the swing.
        for (int k = 0; k < 12; k++)
        {
            Vector3 o = Vector3.Lerp(b0, a0, Random.value) + Vector3.up * 0.5f;
            // Guards the normalize when the point sits straight over the body; that rock falls
            // back to flying out behind.
            Vector3 d = o - pos; d.y = 0f; d = d.sqrMagnitude > 0.0001f ? d.normalized : -fwd;
            float s = Random.Range(0.35f, 1.4f);
            // Up × d is the horizontal sideways direction, and sign sends the rock along with the
            // swing. Size s of 0.35 to 1.4 gives damage of 81.5 to 176.
            HyRock.Launch(this, o, d * Random.Range(8f, 16f) + Vector3.Cross(Vector3.up, d) * (sign * Random.Range(4f, 10f)) + Vector3.up * Random.Range(7f, 14f), s * S, 50f + 90f * s);
        }
        // Each impact point is gathered on its own, so a unit inside both circles is struck once
        // for each.
        for (int half = 0; half < 2; half++)
        {
            List<UnitRef> struck = Gather(half == 0 ? a0 : b0, 3.4f * S);
            for (int i = 0; i < struck.Count; i++)
                if (!Titan(struck[i])) { Hurt(struck[i], 280f, Vector3.up * 13f + (struck[i].Center - pos).normalized * 8f); Crater.Track(struck[i], FoeSize(struck[i])); }
        }
        // Whip the rest AROUND with the tail stretched out.
        // Each part is only struck once as it passes.
        HashSet<int> done = new HashSet<int>();
        float y1 = yaw; float spun = 0f; float rockT = 0f; float w = 120f;
        Sfx.Play(Sfx.Whoosh, pos, 1f, 0.35f);
        // 400° is more than a full turn, so the stretched tail sweeps every side.
        while (spun < 400f)
        {
            float dt = Time.deltaTime;
            // The spin accelerates from a standstill.
            w = Mathf.MoveTowards(w, 600f, 900f * dt); spun += w * dt; yaw = y1 + sign * spun;
            tailStretch = 1.75f; crouch = 0.65f; roll = -sign * 13f; pitchAdd = 6f; twist = -sign * 12f;
            TailHits(done, sign, 320f, true);
            rockT -= dt;
            if (rockT <= 0f)
            {
                // One rock at most per frame, about every 0.06 s, so roughly 15 over the spin.
                rockT = 0.06f;
                Vector3 at = OnGround(tailPts[12]) + Vector3.up * 0.4f;
                Vector3 d = at - pos; d.y = 0f; d = d.sqrMagnitude > 0.0001f ? d.normalized : -fwd;
                float s = Random.Range(0.3f, 1.1f);
                HyRock.Launch(this, at, d * Random.Range(9f, 17f) + Vector3.up * Random.Range(5f, 11f), s * S, 50f + 90f * s);
                Fx3D.DustPuff(at, 2.2f * S); Fx.Blast(at, 4f * S, 12f); Fx.GroundCrack(OnGround(at), Vector3.up, 1.6f * S);
            }
            yield return null;
        }
        // Bring the tail back in. The recoil carries the yaw on past where the spin stopped.
        float y2 = yaw; tt = 0f;
        while (tt < 0.7f)
        {
            float dt = Time.deltaTime; tt += dt; float a = Mathf.Clamp01(tt / 0.7f);
            yaw = y2 + sign * 55f * Fx.Out(a); tailStretch = Mathf.Lerp(1.75f, 1f, a);
            // The sine bumps the crouch up mid-recoil, and (1 - a²) brings it to 0 at the end.
            crouch = Mathf.Lerp(0.65f, 0.9f, Mathf.Sin(a * Mathf.PI)) * (1f - a * a);
            roll = -sign * 13f * (1f - a) + sign * 6f * Mathf.Sin(a * Mathf.PI); twist = -sign * 12f * (1f - a); pitchAdd = 6f * (1f - a);
            if (Random.value < 0.4f) Fx3D.DustPuff(OnGround(feet[Random.Range(0, 2)].cur) + Vector3.up * 0.3f, 1.8f * S);
            yield return null;
        }
        // Pose only: the yaw is whatever the swing left, wrapped back into range.
        yaw = Mathf.Repeat(yaw + 180f, 360f) - 180f; sagVel -= 1.5f * S; tailStretch = 1f; roll = 0f; twist = 0f;
    }

    // THE CRAWL BITE.
    //
    // Drop onto all fours, walk toward the focus with the jaw held low and open in front,
    // swaying so the head hunts, and take any small unit that comes within reach of the mouth.
    // Then raise the head, load it back and fling the mouthful up and away.
    private IEnumerator CrawlBite()
    {
        lastCrawl = Time.time;
        // Set before the pause so the settle happens in the four-legged pose.
        quad = true;
        // The wait is stepped by hand inside this routine, one frame per step, instead of starting
        // a separate coroutine.
        IEnumerator pause = Wait(0.55f);
        while (pause.MoveNext()) yield return null; // settle first
        Fx3D.DustBlast(OnGround(pos + fwd * (3f * S)), 2.2f * S);
        Sfx.Play(Sfx.Thump, pos, 0.9f, 0.5f);
        Sfx.GroundHit(pos);
        ScreenFx.Shake(0.6f, 0.2f);
        int seg; Vector3 goal = Knot(focus, 30f * S, out seg);
        // headBusy stays set until one of the two exits clears it.
        float tt = 0f, pick = 0f; headBusy = true;
        // Hunt until the time is up or the mouth is full.
        while (tt < 3.4f && mouthful.Count < 8)
        {
            float dt = Time.deltaTime; tt += dt; pick -= dt;
            if (pick <= 0f) { pick = 0.5f; goal = Knot(focus, 30f * S, out seg); }
            MoveToward(goal, 7.5f * S, 1.5f * S, dt, 110f);
            // Jaw stays in front and low, swaying a little so the head hunts.
            float swayN = Mathf.Sin(tt * 5f) * 2.2f * S;
            headAim = NeckBase + fwd * (2.4f * S) + right * swayN - Vector3.up * (1.3f * S);
            headLook = headAim + fwd * 4f + right * (swayN * 0.5f);
            jawWant = 1f;
            Vector3 m = Mouth();
            for (int i = 0; i < foes.Count && mouthful.Count < 8; i++)
            {
                UnitRef f = foes[i];
                // Only small, living, non-titan units not already held can be bitten. The size
                // limit is 2·S.
                if (f.unit == null || f.Dead || Titan(f) || FoeSize(f) > 2f * S || mouthful.Contains(f)) continue;
                if ((f.Center - m).magnitude > 1.6f * S) continue;
                mouthful.Add(f); BiteAudio(m);
            }
            if (Random.value < 0.4f) Fx3D.DustPuff(OnGround(m) + Vector3.up * 0.3f, 1.4f * S);
            yield return null;
        }
        stride = Vector3.zero; jawWant = 0.35f; quad = false;
        // Jaws shut on nobody: back to bipedal without the throw.
        if (mouthful.Count == 0)
        {
            headBusy = false;
            pause = Wait(0.7f);
            while (pause.MoveNext()) yield return null;
            yield break;
        }
        // Raise it with the head, slowly.
        tt = 0f;
        while (tt < 0.75f) { tt += Time.deltaTime; headAim = NeckBase + Vector3.up * (1.2f * S) + fwd * (1.6f * S); headLook = headAim + fwd * 4f; yield return null; }
        // Load the fling: the head goes up and back and hangs.
        tt = 0f;
        while (tt < 0.3f)
        {
            tt += Time.deltaTime; headAim = NeckBase + Vector3.up * (1.8f * S) - fwd * (1.2f * S);
            headLook = headAim + Vector3.up * 3f - fwd; pitchAdd = 10f; yield return null;
        }
        Sfx.Play(Sfx.Whoosh, headPos, 1f, 0.6f);
        tt = 0f;
        while (tt < 0.12f)
        {
            tt += Time.deltaTime; headAim = NeckBase + Vector3.up * (2.6f * S) + fwd * (1f * S);
            headLook = headAim + Vector3.up * 5f; pitchAdd = -4f; yield return null;
        }
        // The mouthful is copied before clearing so the list is empty before the fling. The copy
        // goes to each throw as the group thrown together.
        List<UnitRef> thrown = new List<UnitRef>(mouthful); mouthful.Clear(); jawWant = 1f;
        for (int i = 0; i < thrown.Count; i++)
        {
            UnitRef f = thrown[i];
            // Units can die or vanish during the roughly 1.2 s of lifting.
            if (f.unit == null || f.Dead) continue;
            // The forward part runs from -3 to 9, so a unit can be flung slightly behind.
            Hydra.Fling(f, Vector3.up * Random.Range(20f, 27f) + fwd * Random.Range(-3f, 9f) + right * Random.Range(-7f, 7f));
            // For example, MaxHealth 400 takes 180 + 100 = 280.
            HyFall.Throw(this, f, 180f + 0.25f * f.MaxHealth, thrown, 2.2f);
        }
        Roar(0.6f);
        headBusy = false; pitchAdd = 0f;
        pause = Wait(0.6f);
        while (pause.MoveNext()) yield return null;
    }

    // The eye on the side of the head that faces the camera, and the direction it looks out.
    void EyeView(out Vector3 eye, out Vector3 outward)
    {
        Vector3 head = headT.right; int which = 1;
        var c = ScreenFx.Cam;
        // A camera behind headT.right picks the other eye, index 0, and flips the outward side.
        if (c != null && Vector3.Dot(c.transform.position - headPos, head) < 0f) { head = -head; which = 0; }
        eye = EyePoint(which);
        outward = head * 0.85f + headDir * 0.5f;
    }

    // Picks which ray attack to make and at what.
    private IEnumerator RayChoice()
    {
        // A fighting hydra on the ground and close by gets the finisher.
        for (int i = 0; i < foes.Count; i++)
        {
            UnitRef f = foes[i];
            if (f.hydra == null || !f.hydra.Fighting || f.hydra.LastHead() < 0 || f.hydra.Aloft)
                continue;
            // Priority order is finisher first, then beam clash, then a plain or spiral ray.
            if (Flat(f.hydra.GroundPos, pos) < 50f * S) return Finisher(f);
        }
        // A free hydra with its breath ready, at mid range and with room between, meets the
        // ray in a beam clash.
        for (int i = 0; i < foes.Count; i++)
        {
            UnitRef f = foes[i];
            if (f.hydra == null || !f.hydra.Free || !f.hydra.BreathReady) continue;
            float d = Flat(f.hydra.GroundPos, pos);
            // The clash needs the hydra between 14·S and 85·S away, with room between them.
            if (d > 14f * S && d < 85f * S && Titans.ClashRoom(f.hydra.GroundPos, pos, 0f))
                return BeamClash(f);
        }
        // Find a target worth hitting: a fighting hydra in range first, else a big target.
        UnitRef best = null;
        for (int i = 0; i < foes.Count; i++)
            if (foes[i].hydra != null && foes[i].hydra.Fighting && Flat(foes[i].hydra.GroundPos, pos) < 110f * S) best = foes[i];
        if (best == null && target != null && Big(target)) best = target;
        Vector3 at = best != null ? Aim(best) : Knot(focus, 45f * S, out _);
        // Only the fallback point is checked for being too close; a chosen mark is never swapped.
        if (best == null && Flat(at, pos) < 14f * S)
        {
            // A default point at its own feet is not a target: take the farthest unit within
            // range instead, and failing that aim out ahead.
            UnitRef clear = null; float cd0 = 14f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                float d = Flat(foes[i].Center, pos);
                if (foes[i].unit != null && d > cd0 && d < 90f * S) { cd0 = d; clear = foes[i]; }
            }
            at = clear != null ? clear.Center : pos + fwd * (22f * S);
        }
        // A stored spiral fires the spiral ray instead of the plain one.
        return spiralReady ? SpiralRay(at, best) : Ray(at, best);
    }

    // One quill lights.
    private void LightQuill(int i)
    {
        spWant[i] = 1f;
        Vector3 tip = spineTip[i];
        Fx.Star(tip, 1.5f * S, BePal.RayCore, 0.1f);
        Fx3D.Flash(tip, BePal.Ray, 8f * S, 3f, 0.12f);
        // The fallback thump rises 0.05 in pitch per quill, up to 1.35 on the last.
        if (Sfx.BeCharge == null) Sfx.Play(Sfx.Thump, tip, 0.35f, 0.8f + i * 0.05f);
    }

    // The quills go dark one by one, last to first.
    private IEnumerator Retract()
    {
        // 0.05 s per quill and at least one frame each, about 0.6 s in all.
        for (int i = 11; i >= 0; i--) { spWant[i] = 0f; for (float t = 0f; t < 0.05f; t += Time.deltaTime) yield return null; }
    }

    // Everything a ray leaves behind when it ends: beam off, charge gone, the cost paid,
    // the eyes dimmed and the quills retracted.
    private void AfterRay()
    {
        if (beam != null) beam.Off();
        // Every ray costs a tenth of max health and sets heat to full.
        StopRayAudio(); rayCharge = 0f; Spend(0.1f * maxHp); heat = 1f;
        eyeWant = 0f; StartCoroutine(Retract());
        // Heat that wisps from the mouth.
        for (int i = 0; i < 5; i++) Fx3D.Puff(Mouth() + UnityEngine.Random.insideUnitSphere * (0.5f * S), headDir * 3f + Vector3.up * 2f, 0.6f * S, 2.4f * S, UnityEngine.Random.Range(0.8f, 1.4f), new Color(0.9f, 0.85f, 0.8f, 0.6f), new Color(0.4f, 0.4f, 0.4f, 0f));
    }

    // THE RAY. The quills light one by one while it turns onto the mark, the head rears back
    // charging at the mouth, snaps forward and the beam holds until it detonates. A dodging
    // hydra makes the beam sweep past it; an evader or a leviathan that turns the beam takes
    // the blast elsewhere.
    private IEnumerator Ray(Vector3 at, UnitRef mark, bool lying = false)
    {
        // While the mark is gone, at stays where it was last aimed.
        bool Live() => mark != null && mark.unit != null && !mark.Dead;
        // Warnings go out before the charge, so targets get the whole charge to react.
        if (mark != null && mark.hydra != null) mark.hydra.RayWarning();
        Titans.Warn(mark, u, Mouth());
        float tt = 0f;
        BeginRayCharge();
        // Charge: one quill per step, sparks drawn in to the chest.
        for (int q = 0; q < 12; q++)
        {
            LightQuill(q);
            tt = 0f;
            while (tt < 0.16f)
            {
                float dt = Time.deltaTime; tt += dt;
                if (Live()) at = Aim(mark);
                // c runs 0 to 1 across the whole 1.92 s charge (12 quills × 0.16 s). For example,
                // halfway through quill 5 gives 5.5 / 12 ≈ 0.46.
                float c = (q + tt / 0.16f) / 12f;
                if (!lying) { Face(at, 90f, dt); pitchAdd = 6f * c; crouch = 0.4f * c; }
                eyeNarrow = c;
                if (Random.value < 0.5f)
                {
                    // The folded y keeps the drawn-in sparks level or above the chest.
                    Vector3 d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.4f;
                    Vector3 bp = chest + d.normalized * (Random.Range(6f, 12f) * S);
                    Fx.Line(bp, Vector3.Lerp(bp, chest, 0.35f), 0.07f * S, Pal.A(BePal.Ray, 0.5f), 0.14f, true);
                }
                yield return null;
            }
        }
        eyeWant = 1f;
        for (int e = 0; e < 2; e++) Fx.Star(EyePoint(e), 2.2f * S, BePal.RayCore, 0.16f);
        headBusy = true;
        // Rear back with the mouth open, the charge gathering at the muzzle.
        tt = 0f;
        while (tt < 0.9f)
        {
            float dt = Time.deltaTime; tt += dt; float a = Mathf.Clamp01(tt / 0.9f);
            if (Live()) at = Aim(mark);
            if (!lying) { Face(at, 90f, dt); pitchAdd = 6f + 10f * a; crouch = 0.4f - 0.25f * a; }
            Vector3 toward = at - NeckBase; toward.y = 0f; toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : fwd;
            headAim = NeckBase + Vector3.up * (2.3f * S) - toward * (1.1f * S * Fx.SS(0f, 1f, a));
            headLook = headAim + Vector3.up * 3f + toward * 2f;
            jawWant = 1f;
            Vector3 m = Mouth();
            for (int l = 0; l < 3; l++)
            {
                Vector3 br = m + Random.onUnitSphere * (Random.Range(5f, 11f) * S);
                Fx.Line(br, Vector3.Lerp(br, m, 0.6f), 0.12f * S, Pal.A(l == 0 ? BePal.RayCore : BePal.Ray, 0.75f), 0.1f, true);
            }
            if (Random.value < 0.5f) Fx.Ring(m, Fx.Face(m, Vector3.up), (4f - 3f * a) * S, 0.3f * S, 0.1f, Pal.A(BePal.Ray, 0.7f), true, true);
            VfxKit.Charge(m, headDir, a, 1f * S, BeamStyle.Atomic, GetInstanceID() * 8 + 1);
            Fx.Star(m, (0.8f + 2f * a) * S, BePal.RayCore, 0.05f);
            if (Random.value < 0.4f)
            {
                Vector3 g = OnGround(pos + Random.onUnitSphere * (12f * S));
                Fx.Line(g + Vector3.up * 0.3f, Vector3.Lerp(g, OnGround(pos), 0.4f) + Vector3.up * 0.3f, 0.3f * S, Pal.A(BePal.Dust, 0.5f), 0.2f, false);
            }
            yield return null;
        }
        // The jaw snaps shut on the charge.
        jawWant = 0f; jaw = 0f;
        Fx.Star(Mouth(), 3f * S, BePal.RayCore, 0.1f);
        Fx3D.Flash(Mouth(), BePal.Ray, 20f * S, 4f, 0.15f);
        ScreenFx.Shake(0.8f, 0.2f); sagVel -= 1f * S;
        tt = 0f;
        while (tt < 0.38f)
        {
            float dt = Time.deltaTime; tt += dt; float a = Mathf.Clamp01(tt / 0.38f);
            if (Live()) at = Aim(mark);
            if (!lying) { Face(at, 120f, dt); pitchAdd = 16f - 8f * a; crouch = 0.15f + 0.35f * a; }
            // The quills lie flat by 0.25 s, before the 0.38 s hold ends.
            quillFlat = Fx.SS(0f, 1f, Mathf.Clamp01(tt / 0.25f));
            headAim = NeckBase + Vector3.up * (1.9f * S) - fwd * (0.9f * S);
            headLook = at;
            Vector3 m = Mouth();
            if (Random.value < 0.6f) Fx.Line(m, m + headT.right * ((Random.value < 0.5f ? -1f : 1f) * 1.4f * S) + Random.insideUnitSphere * (0.3f * S), 0.12f * S, Pal.A(BePal.RayCore, 0.8f), 0.06f, true);
            for (int r = 0; r < 2; r++)
            {
                float side = r == 0 ? -1f : 1f;
                armAim[r] = Shoulder(r) + right * (side * 3.2f * S) - fwd * (0.6f * S) + Vector3.up * (0.2f * S);
                armW[r] = lying ? 0f : Fx.SS(0f, 1f, a);
            }
            yield return null;
        }
        // The head snaps forward toward the mark.
        tt = 0f;
        while (tt < 0.16f)
        {
            tt += Time.deltaTime; float a = Mathf.Clamp01(tt / 0.16f);
            if (Live()) at = Aim(mark);
            headAim = NeckBase + (at - NeckBase).normalized * (2.7f * S * Fx.Out(a)) + Vector3.up * (1.9f * S * (1f - a));
            headLook = at;
            if (!lying) { pitchAdd = Mathf.Lerp(8f, -8f, a); crouch = 0.5f; }
            yield return null;
        }
        Vector3 mouth = Mouth();
        // The three outcomes are exclusive and checked in order: a dodge rules out an evader, and
        // either rules out a turner. Mouth is sampled once here for all three checks.
        bool dodged = mark != null && mark.hydra != null && mark.hydra.TryRayDodge(mouth);
        bool air = mark != null && mark.hydra != null && mark.hydra.Aloft;
        IBeamEvader evader = dodged ? null : Titans.Evader(mark);
        Leviathan turner = !dodged && evader == null && mark != null && mark.levi != null && mark.levi.TurnBeam(u, mouth) ? mark.levi : null;
        Vector3 first = at, last = at;
        if (dodged)
        {
            // A dodged beam overshoots past the mark and drags on into the ground beyond.
            Vector3 along = (at - mouth).normalized;
            Vector3 flat = along; flat.y = 0f; flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : fwd;
            // First is 40·S past the mark along the beam. Last is ground found below a point 45·S
            // beyond the mark's flat distance, searched downward from 20·S up.
            first = at + along * (40f * S);
            last = Fx.Ground(pos + flat * (Flat(at, pos) + 45f * S) + Vector3.up * (20f * S), 80f * S, out _);
        }
        Fx.Star(mouth, 6f * S, BePal.RayCore, 0.14f);
        BeImpact(mouth, Element.Steel, 1.5f, true);
        ScreenFx.Hitstop(0.07f, 0.05f);
        Sfx.Play(Sfx.FireBurst, mouth, 1f, 0.45f);
        FireRayAudio();
        bool detonated = false;
        // Dodged and decoyed beams hold longer so the sweep or the decoy has time to play out.
        float fxT = 0f, hold = dodged || evader != null ? 1.5f : 1.1f;
        tt = 0f;
        while (tt < hold)
        {
            float dt = Time.deltaTime; tt += dt;
            Vector3 from = Mouth();
            float reach = Mathf.Clamp01(tt / 0.12f);
            if (!detonated && !dodged && evader == null && turner == null && Live())
                at = Vector3.Lerp(at, Aim(mark), 1f - Mathf.Exp(-10f * dt));
            // The dodged sweep runs from first to last between 35% and 80% of the hold, 0.525 s to
            // 1.2 s, so it lands on last just as the detonation is due.
            Vector3 aimAt = dodged ? Vector3.Lerp(first, last, Fx.SS(0.35f, 0.8f, tt / hold)) : at;
            if (evader != null) { evader.BeamOn(from, BePal.Ray); aimAt = evader.Decoy; }
            if (turner != null) { turner.TurnBeam(u, from); aimAt = turner.ShieldPoint; }
            Vector3 end = Vector3.Lerp(from, aimAt, reach);
            beam.Set(from, end, 1.15f * S);
            if (turner != null && reach >= 1f) turner.Turned(BePal.Ray, BePal.RayCore, 1.3f * S, 0f);
            headAim = NeckBase + (aimAt - NeckBase).normalized * (2.7f * S);
            headLook = aimAt;
            jawWant = 1f;
            if (!lying)
            {
                pitchAdd = -8f + Random.Range(-1f, 1f); crouch = 0.5f; Face(aimAt, 60f, dt);
                for (int r = 0; r < 2; r++)
                {
                    armAim[r] = Shoulder(r) + right * ((r == 0 ? -3.2f : 3.2f) * S) - fwd * (0.8f * S) + Vector3.up * (0.2f * S);
                    armW[r] = 1f;
                }
                // The recoil pushes it back while there is ground behind to stand on.
                Vector3 back = pos - fwd * (1.3f * S * dt);
                if (CanStand(back - fwd * (2f * S)))
                {
                    SlideFeet(new Vector3(back.x - pos.x, 0f, back.z - pos.z));
                    pos = new Vector3(back.x, pos.y, back.z);
                }
            }
            ScreenFx.Shake(0.9f, 0.12f);
            fxT -= dt;
            if (fxT <= 0f)
            {
                fxT = 0.04f;
                Vector3 dir = (end - from).normalized; Quaternion rot = Fx.Rot(dir, Vector3.up);
                Fx.Star(from, 3.4f * S, BePal.RayCore, 0.07f);
                Fx.Ring(from + dir * (1.5f * S), rot, 0.6f * S, 3.2f * S, 0.14f, Pal.A(BePal.Ray, 0.8f), true, true);
                Fx.Ring(Vector3.Lerp(from, end, Random.value), rot, 0.5f * S, 2.4f * S, 0.12f, Pal.A(BePal.RayCore, 0.7f), true, true);
                Fx3D.Sparks(from, dir, 5, 14f, BePal.RayCore, BePal.Ray, 0.05f);
                Fx3D.Flash(from, BePal.Ray, 22f * S, 5f, 0.08f);
                Fx3D.DustPuff(OnGround(pos + right * (Random.Range(-2f, 2f) * S)) + Vector3.up * 0.3f, 2f * S);
            }
            // A dodged or decoyed beam detonates at 80% of the hold, 1.2 s of 1.5 s. A plain or
            // turned beam detonates the frame its reach hits 1, about 0.12 s after firing.
            bool due = dodged || evader != null ? tt / hold >= 0.8f : reach >= 1f;
            if (!detonated && due)
            {
                detonated = true;
                // A beam turned back also costs the behemoth a 0.2 share.
                if (turner != null) { Detonate(turner.TurnedTo, null, false); if (turner.TurnedBack) TakeShare(0.2f); }
                else if (evader != null) Detonate(evader.Decoy, null, false);
                else Detonate(dodged ? last : at, dodged ? null : mark, air && !dodged);
            }
            yield return null;
        }
        beam.Off(); StopRayAudio(); headBusy = false; jawWant = 0.5f;
        if (!lying) pitchAdd = 0f;
        eyeNarrow = 0f; armW[0] = 0f; armW[1] = 0f;
        AfterRay();
        IEnumerator rest = Wait(1f);
        while (rest.MoveNext()) yield return null;
    }

    // One burst at a point: fireballs, rings, streaks, smoke, sparks and embers.
    private void Burst(Vector3 c, float k)
    {
        BeImpact(c, Element.Steel, 1.8f); ScreenFx.Hitstop(0.1f); ScreenFx.Shake(2f * k, 0.9f);
        Fx.Star(c, 16f * S * k, Color.white, 0.18f); Fx3D.Flash(c, Pal.FlameYellow, 70f * S, 8f, 0.4f);
        Fx3D.Fireball(c, 5f * S * k, false);
        for (int i = 0; i < 5; i++)
        {
            Fx3D.Fireball(c + Random.insideUnitSphere * (4f * S * k), Random.Range(2f, 3.5f) * S * k, false);
            Fx.Ring(c, Random.rotation, 1f * S, (9f + 4f * i) * S * k, 0.4f + 0.1f * i,
                    Pal.A(i % 2 == 0 ? Pal.FlameYellow : Pal.FlameOrange, 0.85f), true, i > 0);
        }
        for (int i = 0; i < 14; i++)
        {
            Vector3 rv = Random.onUnitSphere;
            Fx.Line(c, c + rv * (Random.Range(8f, 18f) * S * k), 0.3f * S, Pal.FlameYellow, 0.16f);
            Fx3D.Puff(c + rv * (2f * S), rv * 8f + Vector3.up * 3f, 2f * S, 6f * S * k,
                Random.Range(1f, 1.8f), new Color(0.35f, 0.3f, 0.28f, 1f), new Color(0.1f, 0.09f, 0.09f, 1f));
        }
        Fx3D.Sparks(c, Vector3.up, 30, 22f, Pal.FlameYellow, Pal.FlameOrange, 0.08f);
        Fx3D.Embers(c, 30, 6f * S * k);
        Sfx.Play(Sfx.FireBurst, c, 1f, 0.35f); Sfx.HydraSound(Sfx.BeBlast != null ? Sfx.BeBlast : Sfx.Boom, c);
    }

    private void Detonate(Vector3 at, UnitRef direct = null, bool inAir = false)
    {
        // ONE detonation at ONE point, on the ground found straight below it.
        Vector3 n; Vector3 gp = Fx.Ground(new Vector3(at.x, at.y + 3f, at.z), 200f, out n);
        // In the air, or on a direct victim standing clear of the ground, the burst goes off at
        // the hit point; otherwise it sits just above the ground.
        Vector3 c = inAir || (direct != null && at.y - gp.y > 2f * S) ? at : gp + Vector3.up * 2f * S;
        Burst(c, 1.6f);
        Sfx.Cue(KaijuCue.Explosion, c, 1f);
        if (!inAir)
        {
            Fx.GroundCrack(gp, n, 16f * S, true);
            Fx.Scorch(gp, n, 14f * S); Fx.Debris(gp, 30, 18f); Fx.Blast(gp, 30f * S, 20f);
            for (int i = 0; i < 12; i++)
            {
                // Twelve rocks 30° apart, each jittered by up to 0.3 rad. They are launched with 0
                // damage.
                float a = i * Mathf.PI / 6f + UnityEngine.Random.value * 0.3f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                HyRock.Launch(this, gp + d * 2f * S + Vector3.up, d * UnityEngine.Random.Range(10f, 22f) + Vector3.up * UnityEngine.Random.Range(14f, 26f),
                    UnityEngine.Random.Range(0.6f, 1.8f) * S, 0f);
            }
        }
        // Direct victim: 15% of its health plus a flat 600.
        if (direct != null && direct.unit != null && !direct.Dead)
        {
            // For example, MaxHealth 2000 takes 0.15 × 2000 + 600 = 900.
            HurtRay(direct, 0.15f * direct.MaxHealth + 600f, Vector3.zero);
            // A hydra is knocked away from the behemoth.
            if (direct.hydra != null) { Vector3 from = direct.hydra.GroundPos - pos; direct.hydra.Knock(from); }
        }
        // The blast runs even in the air, taking both the ground point and the burst centre.
        StartCoroutine(Blast(gp, c, direct));
    }
}
