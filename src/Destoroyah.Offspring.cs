using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Destoroyah: grip handling, the manifested offspring and movement.
    /// </summary>
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>Grip integrator, every tick. Drops the hold when the target is dead, gone or no
        ///  longer held, when the pincer is down, or when the claws hold outside the perfect form;
        ///  otherwise the victim struggles and the body leans against its weight.</summary>
        private void GripTick(float dt)
        {
            if (!GripOn) { gripLean = Mathf.MoveTowards(gripLean, 0f, 40f * dt); return; }
            // Any of these ends the hold without a throw. This includes `gripped` being changed
            // away from the catch elsewhere.
            if (!Alive(gripOn) || gripped != gripOn || dying || dead || gone || (gripBy == GripBy.Pincer && !PincerUp) || (gripBy == GripBy.Claws && form != DeForm.Perfect)) { DropGrip(); return; }
            gripStruggleT -= dt;
            if (gripStruggleT <= 0f)
            {
                // The struggle interval runs from 0.8 s at resist 0 to 0.3 s at resist 1, jittered
                // ×0.7–1.3. At resist 0.5 that gives 0.39–0.72 s.
                gripStruggleT = Mathf.Lerp(0.8f, 0.3f, gripResist) * UnityEngine.Random.Range(0.7f, 1.3f);
                // The jolt ranges from 0.4 to 1.0 and decays at 3 per second, so a full jolt fades
                // in about a third of a second.
                gripJolt = 0.4f + 0.6f * gripResist;
                Recoil(Flat(gripC - pos), 0.08f + 0.12f * gripResist);   // a victim punches back along the line
                if (gripBy == GripBy.Pincer) tailWhip = Mathf.Max(tailWhip, 0.2f + 0.3f * gripResist);
            }
            gripJolt = Mathf.MoveTowards(gripJolt, 0f, dt * 3f);
            // Re-solves only when nothing else drove the grip this tick, so the appendage is not
            // placed twice. The small epsilon keeps a zero dt from always passing.
            if (Time.time - gripDrivenAt > dt * 0.5f + 0.0001f) { AimAppendage(); Place_(); }        // re-solve toward the catch
            var dir = gripC - pos; dir.y = 0f;
            float w = Mathf.Clamp01(gripGirth / Mathf.Max(1f, GirthM * 2f));
            // Leans away from a catch ahead and toward one behind, scaled by the victim's relative
            // girth. With S = 1, w = 1 and the catch 5 ahead, the target lean is -5/10·8 = -4, and
            // the result is clamped to ±12.
            gripLean = Mathf.Lerp(gripLean, Mathf.Clamp(-Vector3.Dot(dir, Fwd) / Mathf.Max(1f, 10f * S) * 8f * w, -12f, 12f), Damp(4f, dt));
        }
        /// <summary>Pins the tail's tip to the catch: the chain is solved back from the tip and
        ///  forward from the anchored root, three passes, and the change is fed into the previous
        ///  positions so the tail keeps the motion.</summary>
        private void PinTail(Vector3[] tp, Vector3[] tpPrev, float[] tLen, int P)
        {
            // Needs a root, at least one free link and a tip.
            if (tailPinW <= 0f || P < 3) { tailPinW = 0f; return; }
            var root = tp[0];
            // The snapshot is taken before solving, so the correction can be measured afterwards.
            var keep = new Vector3[P]; Array.Copy(tp, keep, P);
            for (int it = 0; it < 3; it++)                              // forward-kinematics chain
            {
                tp[P - 1] = tailPin;
                // tLen[i] is the length between links i and i+1. A near-zero segment falls back to
                // straight up rather than dividing by zero.
                for (int i = P - 2; i >= 1; i--) { var d = tp[i] - tp[i + 1]; float m = d.magnitude; tp[i] = tp[i + 1] + (m > 1e-5f ? d / m : Vector3.up) * tLen[i]; }
                tp[0] = root;
                // The forward pass runs last, so the root always ends exactly anchored. If the pin
                // is out of reach, the tip stops short of it.
                for (int i = 1; i < P; i++) { var d = tp[i] - tp[i - 1]; float m = d.magnitude; tp[i] = tp[i - 1] + (m > 1e-5f ? d / m : Vector3.up) * tLen[i - 1]; }
            }
            // Shifting the previous positions by the same correction leaves each link's Verlet
            // velocity (current minus previous) unchanged. The root at index 0 is anchored and
            // skipped.
            for (int i = 1; i < P; i++) tpPrev[i] += tp[i] - keep[i];    // Verlet tangent: the whip
            // The pin weight is consumed here, so it must be set again every tick to keep pinning.
            tailPinW = 0f;
        }

        /// <summary>Physical release: keep part of the held body's momentum and fling it the way the
        ///  jaws were throwing.</summary>
        private void GripEnd(Vector3 extraVel, bool down, float keepMomentum = 0.8f)
        {
            if (gripOn == null) { gripBy = GripBy.None; return; }
            // The throw velocity is taken from gripVel before the grip state is cleared.
            var t = gripOn; var v = gripVel * keepMomentum + extraVel; gripOn = null; gripBy = GripBy.None; tailPinW = 0f;
            if (gripped == t) gripped = null;
            grippedByTail = false;
            // The throw is capped at 60·S. With S = 1, gripVel 100 and keepMomentum 0.8 give 80,
            // clamped to 60.
            if (t.unit != null) KaijuOps.Let(t, Vector3.ClampMagnitude(v, 60f * S), down);
        }
        /// <summary>
        /// DropGrip is the limp release: it keeps 30% of the held velocity and never knocks the
        /// victim down.
        /// </summary>
        private void DropGrip() { if (gripOn == null) { gripBy = GripBy.None; return; } var t = gripOn; gripOn = null; gripBy = GripBy.None; tailPinW = 0f; if (gripped == t) gripped = null; grippedByTail = false; if (t.unit != null) KaijuOps.Let(t, gripVel * 0.3f, false); }

        #region THE FORMS (the manifested offspring)

        /// <summary>
        /// The list can keep Gone entries, so only live bodies are counted.
        /// </summary>
        private int ManCount { get { int n = 0; for (int i = 0; i < mans.Count; i++) if (mans[i].mode != MMode.Gone) n++; return n; } }
        private Man MakeMan(bool flyer, int i) => MakeMan(flyer ? DeForm.Flying : DeForm.Aggregate, i, true);
        private Man MakeMan(DeForm f, int i, bool spectral)
        {
            bool aero = f == DeForm.Flying;
            try
            {
                string body = f == DeForm.Crawl ? "DestoroyahCrawl" : aero ? "DestoroyahFlying" : "DestoroyahAggregate";
                var t = new GameObject(spectral ? "TAE_DestoroyahManifest" : "TAE_DestoroyahBud").transform;
                var sk = new ModelSkin(body, t);
                var m = new Man { t = t, sk = sk, flyer = aero, scale = S * (spectral ? (aero ? 0.85f : 0.9f) : 1f), phase = UnityEngine.Random.value * 6.28f };
                // chains: flyer — 0/1 wings L/R, 2/3 wing-finger L/R, 4 tail, 5 head,
                // crawler — 0/1 arms, 2 tail, 3 head, 4–11 legs (pairs)
                string[][] chains = aero ? FlyerChains : CrawlerChains;
                m.chains = new Transform[chains.Length][]; m.rp = new Vector3[chains.Length][]; m.rr = new Quaternion[chains.Length][];
                for (int ci = 0; ci < chains.Length; ci++)
                {
                    var lst = new List<Transform>();
                    // Missing bones are skipped, so a chain can be shorter or empty. Chain
                    // tolerates both.
                    foreach (var bn in chains[ci]) if (sk.HasBone(bn)) lst.Add(sk.Bone(bn));
                    m.chains[ci] = lst.ToArray(); m.rp[ci] = new Vector3[lst.Count]; m.rr[ci] = new Quaternion[lst.Count];
                    // The rest pose is stored so that Chain applies rotations on top of it.
                    for (int j = 0; j < lst.Count; j++) { m.rp[ci][j] = lst[j].localPosition; m.rr[ci][j] = lst[j].localRotation; }
                }
                // a manifestation gets its own tint on groups 520+ (flyer) / 540+ (crawler)
                if (spectral) { int s0 = aero ? 520 : 540; var gold = (i % 2 == 0 ? DePal.Violet : DePal.Crimson) * 1.3f; for (int gci = s0; gci < s0 + 16; gci++) sk.TintGroup(gci, new Color(0.72f, 0.28f, 0.50f), gold); if (aero) sk.GlowOverlay(522, DePal.EyeGlow * 0.6f); }
                // A body starts at the chest at 15% size and grows to full size.
                m.p = Chest; m.grow = 0.15f;
                t.position = m.p; t.localScale = Vector3.one * m.scale * m.grow;
                return m;
            }
            catch (Exception e) { Plugin.WarnOnce("demanifest", "Destoroyah's manifestations could not be made: " + e.Message); return null; }
        }
        /// <summary>The emergence: flyers and crawlers are born from the chest one after another,
        /// over a short spread of time.</summary>
        private void Manifest(int fliers = 2, int crawlers = 4, float spread = 0.9f)
        {
            // Earlier bodies are removed silently, without burst effects.
            ClearProxies(false);
            int n = fliers + crawlers;
            for (int i = 0; i < n; i++)
            {
                bool aero = i < fliers;
                // A failed body stops the loop, so fewer bodies than asked may appear.
                var m = MakeMan(aero, i); if (m == null) break;
                // Births are staggered by negative age. With 6 bodies and spread 0.9 the ages are
                // 0, -0.18, …, -0.9. Max(1, n-1) keeps a single body at age 0.
                m.mode = MMode.Emerge; m.age = -spread * i / Mathf.Max(1, n - 1);
                float side = i % 2 == 0 ? -1f : 1f;   // the pair bursts left and right
                m.v = aero
                    ? (Vector3.up * 1f - Fwd * 0.4f + Right * (side * 0.6f)).normalized * (14f * S)
                    : (Fwd * 0.9f + Right * (side * (0.3f + 0.25f * (i - fliers))) + Vector3.up * 0.3f).normalized * (12f * S);
                mans.Add(m);
            }
            Sfx.Cue(KaijuCue.Explosion, Chest, 0.4f);
        }
        /// <summary>A Bézier path: start→(b1,b2)→end over dur, with acceleration (0 linear,
        ///  positive eases in, negative eases out).</summary>
        private void ManPath(Man m, Vector3 b1, Vector3 b2, Vector3 end, float dur, float accel, UnitRef aimAt = null, Vector3 aimOff = default)
        { m.mode = MMode.Path; m.a = m.p; m.b1 = b1; m.b2 = b2; m.d = end; m.t0 = Time.time; m.dur = Mathf.Max(0.05f, dur); m.accel = accel; m.aimAt = aimAt; m.aimOff = aimOff; m.done = 0f; }
        /// <summary>An orbit: radius, angular rate, height.</summary>
        private void ManOrbit(Man m, Vector3 c, float R, float w, float h)
        { m.mode = MMode.Orbit; m.oc = c; m.oR = R; m.oW = w; m.oH = h; var o = m.p - c; m.oA = Mathf.Atan2(o.z, o.x); }
        private void ManRun(Man m, Vector3 goal, float speed) { m.mode = MMode.Run; m.goal = goal; m.speed = speed; m.done = 0f; }
        private void ManLeap(Man m, Vector3 to, float dur)
        { m.mode = MMode.Leap; m.done = 0f; float g = 30f * S; dur = Mathf.Max(0.2f, dur); var d = to - m.p; m.v = new Vector3(d.x / dur, d.y / dur + 0.5f * g * dur, d.z / dur); m.goal = to; }
        /// <summary>One body bursts: it fades, sprays gore and sparks where seen, and is destroyed.</summary>
        private void BurstMan(Man m, Vector3 push)
        {
            // Marking the body Gone first makes a second burst a no-op.
            if (m.mode == MMode.Gone) return; m.mode = MMode.Gone;
            if (m.t == null) return;
            // A tint failure is ignored so the body is still destroyed.
            try { m.sk.GhostGroups(g => true, new Color(0.75f, 0.3f, 1f, 0.55f), 0.35f); } catch { }
            var at = m.p; float r = m.scale * m.grow;
            // Particles are emitted only where the burst is visible.
            if (Vfx.Seen(at, 6f * r))
            {
                for (int i = 0; i < 10; i++) Chunks.Emit(ChunkKind.Blood, at + UnityEngine.Random.insideUnitSphere * 1.5f * r, push * 0.4f + UnityEngine.Random.insideUnitSphere * 6f + Vector3.up * 2f, i % 3 == 0 ? DePal.Ichor : DePal.Crimson, DePal.Black, 0.25f * r, 0.08f * r, 1f, 9f, 0.3f, groundY);
                for (int i = 0; i < 8; i++) Chunks.Emit(ChunkKind.Spark, at + UnityEngine.Random.insideUnitSphere * r, push * 0.3f + UnityEngine.Random.insideUnitSphere * 9f, DePal.Oxy(), DePal.VioletDeep, 0.12f * r, 0.02f, 0.6f, 1f, 0.5f, groundY);
            }
            UnityEngine.Object.Destroy(m.t.gameObject); m.t = null;
        }
        private void ClearProxies(bool burst)
        {
            for (int i = 0; i < mans.Count; i++) { var m = mans[i]; if (burst) BurstMan(m, Vector3.zero); else if (m.t != null) UnityEngine.Object.Destroy(m.t.gameObject); m.t = null; m.mode = MMode.Gone; }
            mans.Clear();
        }

        /// <summary>The manifestation minds:
        ///   · Path — a Bézier curve whose aim is re-solved every frame from the target's middle
        ///     plus aimOff; done → Hold;
        ///   · Orbit — the angle advances by ω·dt and the position eases toward it;
        ///   · Run / Leap — ground running and ballistic leaps that end in Hold;
        ///   · crawlers fall to the ground while running or holding;
        ///   · the pose is derived from the frame's velocity and acceleration.</summary>
        private void ManTick(float dt)
        {
            if (dt <= 0f) return;
            // burst bodies are removed unless the ultimate is running
            if (!ultOn) mans.RemoveAll(x => x.mode == MMode.Gone && x.t == null);
            for (int i = 0; i < mans.Count; i++)
            {
                var m = mans[i]; if (m.mode == MMode.Gone || m.t == null) continue;
                m.age += dt;
                // age counts from creation, emergence included, not from attachment.
                if (m.mode == MMode.Attached && m.age > 4f) { BurstMan(m, Vector3.zero); continue; }

                // ── move ──
                Vector3 prevP = m.p, v, acc;
                switch (m.mode)
                {
                    case MMode.Emerge:
                        // Before its turn, a body waits hidden at the chest. `continue` skips the
                        // pose.
                        if (m.age < 0f) { m.p = Chest; m.t.localScale = Vector3.one * 1e-4f; continue; }
                        // This runs once, on the frame age crosses zero.
                        if (m.age - dt < 0f) { Recoil(-m.v.normalized, 0.25f); Pain(Chest, 0.35f); for (int k = 0; k < 6; k++) Chunks.Emit(ChunkKind.Blood, Chest + m.v.normalized * GirthM, m.v * 0.3f + UnityEngine.Random.insideUnitSphere * 4f, DePal.Crimson, DePal.Black, 0.25f * S, 0.1f * S, 0.9f, 9f, 0.3f, groundY); }
                        // Growth from 0.15 to full takes about 0.39 s.
                        m.grow = Mathf.Min(1f, m.grow + dt * 2.2f);
                        if (m.flyer) { m.v *= 1f - Damp(1.5f, dt); m.v += Vector3.up * 4f * S * dt; }
                        else { m.v += Vector3.down * 30f * S * dt; }
                        m.p += m.v * dt;
                        if (!m.flyer) CrawlerGround(m, true);
                        break;
                    case MMode.Path:
                        {
                            // every control point is shifted toward the re-solved aim
                            var aim = m.d;
                            if (m.aimAt != null && Alive(m.aimAt)) aim = Ultimate.Mid(m.aimAt) + m.aimOff;
                            var offs = aim - m.d;
                            float u = Mathf.Clamp01((Time.time - m.t0) / m.dur);
                            // accel 1 gives u², and accel -1 gives 1-(1-u)².
                            float tt = m.accel > 0f ? Mathf.Pow(u, 1f + m.accel) : (m.accel < 0f ? 1f - Mathf.Pow(1f - u, 1f - m.accel) : u);
                            // The start stays fixed, while the middle control points follow 30%
                            // and 80% of the aim's drift and the end follows all of it. This bends
                            // the curve smoothly toward a moving target.
                            m.p = Bez(m.a, m.b1 + offs * 0.3f, m.b2 + offs * 0.8f, aim, tt);
                            m.grow = Mathf.Min(1f, m.grow + dt * 2f);
                            if (u >= 1f) { m.done = 1f; m.mode = MMode.Hold; m.goal = m.p; }
                            break;
                        }
                    case MMode.Leap:
                        m.v += Vector3.down * 30f * S * dt;
                        m.p += m.v * dt;
                        if (m.v.y < 0f && CrawlerGround(m, false)) { m.done = 1f; m.strikeT = 0.35f; m.mode = MMode.Hold; m.goal = m.p; }
                        // A second landing rule for targets above the ground: descending below
                        // goal+0.5·S within 3·S of the goal.
                        if (m.v.y < 0f && m.p.y < m.goal.y + 0.5f * S) { if ((m.p - m.goal).sqrMagnitude < 9f * S * S) { m.done = 1f; m.strikeT = 0.35f; m.mode = MMode.Hold; m.goal = m.p; } }
                        break;
                    case MMode.Run:
                        {
                            // Speed is capped at three times the flat distance, so a runner 2·S
                            // away moves at most 6·S per second.
                            var dr = m.goal - m.p; dr.y = 0f; float dm = dr.magnitude;
                            // A run ends within 1.5·S of its goal on the flat.
                            if (dm < 1.5f * S) { m.done = 1f; m.mode = MMode.Hold; m.goal = m.p; }
                            else { var want = dr / dm * Mathf.Min(m.speed, dm * 3f); m.v = Vector3.Lerp(new Vector3(m.v.x, 0f, m.v.z), want, Damp(5f, dt)); m.p += m.v * dt; }
                            break;
                        }
                    case MMode.Orbit:
                        {
                            m.oA += m.oW * dt;
                            // The orbit height bobs ±1.5·S.
                            var want = m.oc + new Vector3(Mathf.Cos(m.oA) * m.oR, m.oH + Mathf.Sin(Time.time * 1.3f + m.phase) * 1.5f * S, Mathf.Sin(m.oA) * m.oR);
                            m.p = Vector3.Lerp(m.p, want, Damp(3f, dt));
                            break;
                        }
                    case MMode.Hold:
                        if (m.flyer) m.p = Vector3.Lerp(m.p, m.goal + Vector3.up * Mathf.Sin(Time.time * 2f + m.phase) * 0.6f * S, Damp(4f, dt));
                        break;
                }
                // crawlers fall to the ground while running, or holding outside a strike
                if (!m.flyer && m.mode != MMode.Attached && (m.mode == MMode.Run || (m.mode == MMode.Hold && m.strikeT <= 0f)))
                {
                    float fy = GroundAt(m.p) + 0.05f * S;
                    // Gravity is accumulated into `fall`. A landing faster than 8·S puffs dust.
                    if (m.p.y > fy + 0.1f * S) { m.fall += 30f * S * dt; m.p.y = Mathf.Max(fy, m.p.y - m.fall * dt); if (m.p.y <= fy) { if (m.fall > 8f * S) Fx3D.DustPuff(new Vector3(m.p.x, fy, m.p.z), 1f * S * Titans.Smoke); m.fall = 0f; } }
                    else m.fall = 0f;
                }
                v = (m.p - prevP) / dt;
                // Speeds above 200·S are treated as a jump in position and zeroed.
                if (v.magnitude > 200f * S) v = Vector3.zero;         // loading hitch guard
                // acc compares against last frame's velocity.
                acc = (v - m.lastV) / dt; m.lastV = v;

                ManPose(m, v, acc, dt);
                if (v.magnitude > 25f * S && Per(0.3f, dt)) Chunks.Emit(ChunkKind.Streak, m.p, -v * 0.1f, Pal.A(DePal.Violet, 0.35f), Pal.A(DePal.VioletDeep, 0f), 0.6f * m.scale, 0.3f * m.scale, 0.3f, 0f, 1f, float.NaN);
            }
        }
        /// <summary>Grounds a crawler: snaps it to the ground when it reaches it (or, when landing,
        /// when it is close), and a fast-falling emerging crawler lands with a dust puff.</summary>
        private bool CrawlerGround(Man m, bool land)
        {
            float fy = GroundAt(m.p) + 0.05f * S;
            if (m.p.y > fy + 0.2f * S && !land) return false;
            if (m.p.y <= fy + 0.05f * S || (land && m.p.y < fy + 0.3f * S))
            {
                if (m.mode == MMode.Emerge && m.v.y < -6f * S) { Fx3D.DustPuff(new Vector3(m.p.x, fy, m.p.z), 1.2f * S * Titans.Smoke); m.mode = MMode.Hold; m.goal = m.p; m.strikeT = 0.25f; }
                m.p.y = fy; if (m.v.y < 0f) m.v.y = 0f; return true;
            }
            return false;
        }
        /// <summary>The pose, derived from velocity: the flyer heads along its velocity and banks
        /// with its sideways acceleration; the crawler heads along its flat velocity (or toward the
        /// target when still). The chains then animate wings, tail, head and legs.</summary>
        private void ManPose(Man m, Vector3 v, Vector3 acc, float dt)
        {
            float speed = v.magnitude;
            Vector3 look = m.rot * Vector3.forward;
            if (m.flyer)
            {
                if (speed > 2f * S) look = Vector3.Slerp(look, v / speed, Damp(6f, dt)); // speed gate — a still flyer does not spin
            }
            else
            {
                var flat = new Vector3(v.x, 0f, v.z);
                // A crawler moving under S per second faces its target instead of its drift.
                Vector3 targ = flat.sqrMagnitude > 1f * S * S ? flat.normalized
                    : (target != null && Alive(target) ? Flat(Foot(target) - m.p) : Flat(look));
                look = Vector3.Slerp(Flat(look), targ, Damp(8f, dt));
            }
            // a zero heading falls back to the body's forward instead of snapping upright
            if (look.sqrMagnitude < 1e-4f) look = Fwd;
            // lateral is the acceleration toward the body's right. With S = 1 and lateral 5 the
            // bank is -20 degrees, clamped to ±60.
            float lateral = Vector3.Dot(acc, Vector3.Cross(Vector3.up, look.normalized));
            m.bank = Mathf.Lerp(m.bank, m.flyer ? Mathf.Clamp(-lateral / (2f * S) * 8f, -60f, 60f) : 0f, Damp(5f, dt));
            var yaw = Quaternion.LookRotation(look.normalized, Vector3.up);
            m.rot = yaw * Quaternion.Euler(0f, 0f, m.bank);
            m.t.SetPositionAndRotation(m.p, m.rot);
            m.t.localScale = Vector3.one * (m.scale * m.grow);

            float ph = m.phase;
            if (m.flyer)
            {
                float climb = speed > 1f ? v.y / speed : 0f;
                // A stoop needs a descent steeper than -0.35 of the speed and a speed above 18·S.
                bool stoop = climb < -0.35f && speed > 18f * S;     // the divebomb: tucked
                // The beat rate rises from 9 at climb -0.5 or below to 13 at climb 0.5 or above.
                float beat = stoop ? 0f : Mathf.Lerp(9f, 13f, Mathf.Clamp01(climb + 0.5f));
                m.phase += beat * dt;
                float A = stoop ? 0f : 32f, tuck = stoop ? 1f : 0f;
                for (int s = 0; s < 2; s++)
                {
                    float sg = s == 0 ? -1f : 1f;
                    // wings: root/wrist/finger lag behind one another
                    float a1 = A * Mathf.Sin(m.phase), a2 = A * 0.55f * Mathf.Sin(m.phase - 0.6f), a3 = A * 0.35f * Mathf.Sin(m.phase - 1.1f);
                    Chain(m, s, new[] { Quaternion.Euler(0f, sg * 15f * tuck, sg * (a1 - 8f * tuck)), Quaternion.Euler(0f, sg * 40f * tuck, sg * (a2 - 20f * tuck)), Quaternion.Euler(0f, sg * 30f * tuck, sg * a3) });
                    Chain(m, 2 + s, new[] { Quaternion.Euler(0f, sg * 20f * tuck, sg * 0.7f * A * Mathf.Sin(m.phase - 0.9f)), Quaternion.Euler(0f, sg * 20f * tuck, sg * 0.5f * A * Mathf.Sin(m.phase - 1.5f)) });
                }
                TailWave(m, 4, ph, 7f, dt);
                Chain(m, 5, new[] { Quaternion.Euler(-8f * Mathf.Sin(Time.time * 3f + ph), 0f, 0f), Quaternion.identity, Quaternion.identity });
            }
            else
            {
                m.strikeT = Mathf.Max(0f, m.strikeT - dt);
                // Strikes start at 0.35 and peak halfway through. An emerging landing sets 0.25,
                // so its envelope starts partway.
                float pch = m.strikeT > 0f ? Mathf.Sin((1f - m.strikeT / 0.35f) * Mathf.PI) : 0f;   // the punch envelope
                bool launch = m.mode == MMode.Leap || (m.mode == MMode.Emerge && m.v.y < -1f);
                for (int s = 0; s < 2; s++)
                {
                    float g = 4f * Mathf.Sin(Time.time * 7f + ph + s);
                    float c1 = launch ? -35f : -10f + g, c2 = launch ? -25f : 0f + 50f * pch, c3 = 30f * pch;
                    Chain(m, s, new[] { Quaternion.Euler(c1 + 70f * pch, 0f, 0f), Quaternion.Euler(c2, 0f, 0f), Quaternion.Euler(c3, 0f, 0f) });
                }
                TailWave(m, 2, ph, 5f + 0.2f * speed / S, dt);            // the tail sways faster with speed
                Chain(m, 3, new[] { Quaternion.Euler(-6f * pch, 0f, 0f), Quaternion.identity, Quaternion.Euler(20f * pch + 8f * Mathf.Max(0f, Mathf.Sin(Time.time * 5f + ph)), 0f, 0f) }); // head low / up with the lunge
                // legs: walk cycle (alternating), each leg's lower link trails it
                float wsweep = speed / Mathf.Max(1f, 3f * S);
                // The leg phase rate is capped at 24 per second.
                m.phase += Mathf.Min(wsweep, 4f) * 6f * dt;
                for (int s = 0; s < 8; s++)
                {
                    int pair = s / 2, side = s % 2; float sg = side == 0 ? -1f : 1f;
                    // Legs whose pair and side sum to an even number move together, giving a
                    // diagonal alternating gait.
                    float stride = Mathf.Sin(m.phase + (((pair + side) % 2 == 0) ? 0f : Mathf.PI));
                    float fwd = launch ? 0f : Mathf.Min(1f, wsweep) * 18f * stride;
                    float lift = launch ? 25f : Mathf.Min(1f, wsweep) * 14f * Mathf.Max(0f, Mathf.Cos(m.phase + (((pair + side) % 2 == 0) ? 0f : Mathf.PI)));
                    Chain(m, 4 + s, new[] { Quaternion.Euler(0f, fwd, sg * lift), Quaternion.Euler(0f, 0f, sg * -0.6f * lift) });
                }
            }
        }
        /// <summary>A six-link travelling wave along a tail chain, each link a step later.</summary>
        private void TailWave(Man m, int c, float ph, float rate, float dt)
        {
            var rots = new Quaternion[6];
            for (int i = 0; i < 6; i++) rots[i] = Quaternion.Euler(3f * Mathf.Sin(Time.time * 1.7f + ph - i * 0.4f), 9f * Mathf.Sin(Time.time * rate * 0.5f + ph - i * 0.7f), 0f);
            Chain(m, c, rots);
        }
        /// <summary>Poses a chain: each link's rotation accumulates onto the previous ones (links
        /// past the given rotations stay at rest); translation = cumulative link offset.</summary>
        private static void Chain(Man m, int c, Quaternion[] q)
        {
            // Unknown chain indices are ignored.
            if (c >= m.chains.Length) return;
            var bones = m.chains[c]; if (bones.Length == 0) return;
            var acc = Quaternion.identity; var pos = m.rp[c][0];
            for (int i = 0; i < bones.Length; i++)
            {
                // Each link's offset is rotated by the rotations of the links before it only.
                if (i > 0) pos += acc * (m.rp[c][i] - m.rp[c][i - 1]);
                acc *= i < q.Length ? q[i] : Quaternion.identity;
                bones[i].localPosition = pos;
                bones[i].localRotation = acc * m.rr[c][i];
            }
        }

        #endregion
        #region HELD BODIES
        /// <summary>Release whatever the jaws hold, and fling what is carried.</summary>
        private void ReleaseAll()
        {
            DropGrip();
            // DropGrip clears `gripped` only when it equals the catch, so any other held unit is
            // let go here.
            if (gripped != null) { if (gripped.unit != null) KaijuOps.Let(gripped, Vector3.zero, false); gripped = null; }
            grippedByTail = false;
            for (int i = 0; i < carried.Count; i++) if (carried[i] != null && carried[i].unit != null) Hydra.Fling(carried[i], Vector3.down * 2f);
            carried.Clear(); carryAt.Clear(); clingOn = null;
        }
        #endregion
        #region MECHANICS (cooldowns shorten while exploiting)
        /// <summary>
        /// Cooldowns shorten by 15% while exploiting, so 10 s becomes 8.5 s.
        /// </summary>
        private float Cd(float s) => s * (Exploiting ? 0.85f : 1f);
        /// <summary>
        /// Without a hive, everything is always ready.
        /// </summary>
        private bool Ready(string key, float s) => hive == null || hive.Ready(key, Cd(s));
        private void Use(string key) { if (hive != null) hive.Use(key); }
        /// <summary>Move pos toward goal at speed: on the ground it turns toward the goal and walks
        /// (misalignment slows the pace), in the air it flies straight and sets the wanted height.</summary>
        private float MoveTo(Vector3 goal, float speed, float dt, bool face = true)
        {
            var to = goal - P3; to.y = 0f; float d = to.magnitude;
            if (!Airborne)
            {
                float tr = form == DeForm.Crawl ? 80f : (form == DeForm.Aggregate ? 200f : 320f);
                if (face) TurnTo(goal, tr, dt);
                // Full pace holds up to 10.5° off the goal for the crawler and 16.5° otherwise.
                // Pace reaches zero at 80.5° and 126.5°.
                float align = Mathf.Clamp01(1.15f - Vector3.Angle(Fwd, Flat(to)) / (form == DeForm.Crawl ? 70f : 110f));
                // Pace eases off inside 2·S·Girth01 + 0.3 of the goal.
                var wv = d > 0.05f ? Fwd * (Mathf.Min(speed, WalkSpeed) * align * Mathf.Clamp01(d / (2f * S * Girth01 + 0.3f))) : Vector3.zero;
                vel = Vector3.MoveTowards(vel, wv, (form == DeForm.Crawl ? 7f : 20f) * S * dt);
            }
            else
            {
                speed = Mathf.Min(speed, FlySpeed);
                // Flight keeps at least 10% of speed and reaches full speed 5.4·S from the goal.
                var desired = d > 0.01f ? to / d * (speed * Mathf.Clamp01(d / (6f * S) + 0.1f)) : Vector3.zero;
                vel = Vector3.MoveTowards(vel, desired, (speed * 1.3f + 8f * S) * dt);
                // banking turns: the body follows its velocity when moving fast enough
                if (face && vel.magnitude > 5f * S) TurnTo(P3 + vel, form == DeForm.Flying ? 150f : 90f, dt);
                else if (face) TurnTo(goal, 120f, dt);
                // The wanted height never drops below 3·S when flying, or 6·S otherwise, above
                // ground.
                altWant = Mathf.Max(form == DeForm.Flying ? 3f * S : 6f * S, goal.y - groundY);
            }
            pos += vel * dt;
            // Returns the flat distance measured before this step's move.
            return d;
        }
        #endregion
    }
}
