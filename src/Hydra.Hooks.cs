/*
 * Hooks that other combat code calls to query the three-headed Hydra and take control of it. State
 * flags (`seized`, `heldDown`, `directed`) gate one another through `Fighting` and `Free`. Entry
 * points such as `SeizeBy`, `HoldDown` and `Direct` set their flag, interrupt the current move and
 * lock beams. The matching per-frame pose setters work only while that flag holds and restamp
 * `vsAt` or `heldAt`. Release methods clear the flag, call `EndMove` and may start a knockdown or
 * get-up coroutine through `Run`. Heads are indexed 0 to 2 with 1 as the middle, and the outer
 * heads are offset by `(i - 1)` to either side.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Reacts to an incoming ray by taking off, but only when free, airborne-capable (not
        /// grounded, not already aloft, not held) and above half health.
        /// </summary>
        internal void RayWarning()
        {
            if (!Free || grounded || Aloft || heldDown || HealthFrac() <= 0.5f) return;
            StartCoroutine(Run(Scramble()));
        }
        /// <summary>
        /// Switches to flight aiming for 10*S altitude, fires ground effects at the point under the
        /// body, then keeps `flapBoost` up for 4.2 seconds before dropping `flapRate` from 12 to 9.
        /// </summary>
        IEnumerator Scramble()
        {
            lastFly = Time.time;
            stance = Stance.Fly;
            stanceSince = Time.time;
            altWant = 10f * S;
            altRate = 3.4f;
            flapRate = 12f;
            Vector3 g0 = OnGround(pos);
            Fx3D.DustBlast(g0, 3.4f * S);
            Fx.Debris(g0, 12, 9f);
            Fx.Blast(pos, 9f * S, 8f);
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.45f);
            float t = 0f;
            while (t < 4.2f)
            {
                t += Time.deltaTime;
                flapBoost = 1f;
                // Nose-up pitch fades linearly over the first second, e.g. 8 at t=0, 4 at t=0.5
                // and 0 from t=1 on.
                pitchAdd = 8f * Mathf.Clamp01(1f - t);
                yield return null;
            }
            flapRate = 9f;
        }

        internal Vector3 BodyCenter { get { return chest; } }
        internal Vector3 GroundPos { get { return pos; } }
        internal float Scale { get { return S; } }
        internal float Frac { get { return HealthFrac(); } }
        internal bool Fighting { get { return inited && started && !dying && !dead; } }
        /// <summary>
        /// Free means fighting with no control mode active, no knockdown timer running and nothing
        /// pinning the body.
        /// </summary>
        internal bool Free { get { return Fighting && !busy && !seized && !directed && downT <= 0f && pinned == null; } }
        /// <summary>
        /// Flight stance alone is not enough; altitude must also exceed 3*S.
        /// </summary>
        internal bool Aloft { get { return stance == Stance.Fly && alt > 3f * S; } }
        /// <summary>
        /// Dead heads are skipped and negative hp counts as zero.
        /// </summary>
        internal float TotalHp { get { float t = 0f; for (int i = 0; i < 3; i++) if (heads[i].alive) t += Mathf.Max(0f, heads[i].hp); return t; } }
        internal int HeadsAlive { get { int n = 0; for (int i = 0; i < 3; i++) if (heads[i].alive) n++; return n; } }
        /// <summary>
        /// Returns the index of the single living head, or -1 when none or more than one are alive.
        /// </summary>
        internal int LastHead()
        {
            int one = -1, n = 0;
            for (int i = 0; i < 3; i++) if (heads[i].alive) { n++; one = i; }
            return n == 1 ? one : -1;
        }
        /// <summary>
        /// Needs the body to be Free and at least one living, idle head above 0.75 charge whose
        /// `beamT` and `primeT` are both negative.
        /// </summary>
        internal bool ChargeClashReady
        {
            get
            {
                if (!Free) return false;
                for (int i = 0; i < 3; i++)
                    if (heads[i].alive && heads[i].charge > 0.75f && heads[i].beamT < 0f && heads[i].primeT < 0f && !heads[i].busy)
                        return true;
                return false;
            }
        }
        /// <summary>
        /// Unlike the clash check, this ignores Free and needs a full charge of 1.
        /// </summary>
        internal bool BreathReady
        {
            get
            {
                for (int i = 0; i < 3; i++)
                    if (heads[i].alive && heads[i].charge >= 1f && heads[i].beamT < 0f) return true;
                return false;
            }
        }

        /// <summary>
        /// Turns yaw toward a horizontal target at up to 240 degrees per second and ignores targets
        /// within 1 unit. The step uses 0.3 of unscaled time as a floor, so with time scale 0 and a
        /// 0.016 s frame it still turns about 1.15 degrees.
        /// </summary>
        internal void Face(Vector3 at)
        {
            Vector3 d = at - pos;
            d.y = 0f;
            if (d.sqrMagnitude > 1f)
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 240f * Mathf.Max(Time.deltaTime, Time.unscaledDeltaTime * 0.3f));
        }
        internal Vector3 NeckPoint(int h, float s)
        {
            // Maps s from 0..1 onto the 20 neck samples; s=0.5 gives 9.5, which rounds to 10, and
            // values outside the range clamp to the ends.
            return neckPts[h][Mathf.Clamp(Mathf.RoundToInt(s * 19f), 0, 19)];
        }
        /// <summary>
        /// Picks a head and places an eye point on the side of it that faces the camera, with an
        /// outward direction blending that side and the head's forward.
        /// </summary>
        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            // Prefers the middle head, then head 0; head 2 is used as the last fallback without an
            // alive check.
            int h = heads[1].alive ? 1 : (heads[0].alive ? 0 : 2);
            Vector3 o = Vector3.Cross(Vector3.up, heads[h].dir);
            // The side vector collapses when the head points straight up or down, so the body's
            // `right` is used instead.
            o = o.sqrMagnitude > 0.0001f ? o.normalized : right;
            Camera cam = ScreenFx.Cam;
            if (cam != null && Vector3.Dot(cam.transform.position - heads[h].pos, o) < 0f) o = -o;
            float s = 1.25f * S;
            eye = heads[h].pos + heads[h].dir * (0.75f * s) + o * (0.46f * s) + Vector3.up * (0.22f * s);
            outward = o * 0.85f + heads[h].dir * 0.5f;
        }
        internal void RoarNow()
        {
            if (Sfx.RoarClip != null) Sfx.HydraSound(Sfx.RoarClip, chest, root, 1f);
            Roar(0.8f);
        }
        /// <summary>
        /// Seizing works even when the body is busy or directed, but fails if already seized or if
        /// `Combat.May` refuses. A flying Hydra is dropped into biped stance.
        /// </summary>
        internal bool SeizeBy()
        {
            if (!Fighting || seized) return false;
            if (!Combat.May(u)) return false;
            Combat.Bind(u, Combat.Kind.Seize);
            Interrupt();
            directed = false;
            seized = true;
            vsAt = Time.time;
            busy = true;
            beamsLocked = true;
            if (stance == Stance.Fly) { stance = Stance.Biped; lastFly = Time.time; }
            stanceSince = Time.time;
            return true;
        }
        /// <summary>
        /// Keeps the body attached to the grabber's chest point. The ground position sits 2.5*S
        /// behind it along facing, and altitude is derived from the chest height. For example, with
        /// S=1 and the chest 5 above ground, alt becomes 2.8. `altWant` is matched so the altitude
        /// controller does not pull away.
        /// </summary>
        internal void SeizedPose(Vector3 chestAt, float rollDeg)
        {
            if (!seized) return;
            vsAt = Time.time;
            terrain.Ghost = true;
            terrain.AllowDrop = true;
            pos = new Vector3(chestAt.x - fwd.x * 2.5f * S, pos.y, chestAt.z - fwd.z * 2.5f * S);
            alt = Mathf.Max(0f, chestAt.y - groundY - 2.2f * S);
            altWant = alt;
            roll = rollDeg;
            rollNow = rollDeg;
            crouch = 2f;
            pitchAdd = -30f * wB;
            stride = Vector3.zero;
        }
        /// <summary>
        /// Spreads the gripped heads apart by k (0..1). Near zero it releases every grip and
        /// returns. Otherwise each living head blends from a low forward point to a rip point above
        /// and outward.
        /// </summary>
        internal void SeizedSplay(float k, float jawOpen)
        {
            if (!seized) return;
            vsAt = Time.time;
            splayK = Mathf.Clamp01(k);
            if (splayK <= 0.01f) { for (int r = 0; r < 3; r++) heads[r].gripped = false; return; }
            // Thrash is a 17 rad/s sideways wobble multiplied later by i+1, so head 2 swings three
            // times as far as head 0.
            float thrash = Mathf.Sin(Time.time * 17f) * 0.35f * S * splayK;
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive) continue;
                float dx = i - 1;
                Vector3 st = h.basePos;
                // The middle head (dx=0) is pulled more steeply upward, weight 1.4 against 0.9 for
                // the side heads.
                Vector3 rip = (Vector3.up * (i == 1 ? 1.4f : 0.9f) + right * (dx * 1.3f) + fwd * 0.35f).normalized;
                Vector3 from = st + fwd * (3f * S) + Vector3.down * (2.5f * S) + right * (dx * 1.5f * S);
                Vector3 ripAt = st + rip * (5.6f * S) + right * thrash * (i + 1);
                HeadHeld(i, Vector3.Lerp(from, ripAt, splayK), ripAt + rip * (6f * S), Mathf.Lerp(0.2f, jawOpen, splayK));
            }
        }
        /// <summary>
        /// Clears the seize and grips and restores terrain before ending the move. The knockdown
        /// runs only when requested and the Hydra is still fighting, falling away from the grabber
        /// or backward if no direction is given.
        /// </summary>
        internal void SeizeEnd(Vector3 away, bool down)
        {
            if (!seized) return;
            seized = false;
            splayK = 0f;
            terrain.Reset();
            for (int i = 0; i < 3; i++) heads[i].gripped = false;
            EndMove();
            if (!down || !Fighting) return;
            away.y = 0f;
            lastDown = Time.time;
            recent = 0f;
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
        }
        internal void Knock(Vector3 away)
        {
            // `Combat.MayKnock` is asked first; a seized or already downed Hydra is then ignored.
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || seized || downT > 0f) return;
            away.y = 0f;
            lastDown = Time.time;
            recent = 0f;
            directed = false;
            Interrupt();
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
        }
        /// <summary>
        /// Puts one head under external control. There is no alive or range check on h, so callers
        /// pick the index.
        /// </summary>
        internal void HeadHeld(int h, Vector3 at, Vector3 look, float jawOpen)
        {
            HyHead hd = heads[h];
            hd.gripped = true;
            hd.busy = true;
            hd.aim = at;
            hd.look = look;
            hd.jawWant = jawOpen;
        }
        /// <summary>
        /// Kills outright: frees control modes, severs every living head while not already dying,
        /// then begins death if needed.
        /// </summary>
        internal void Obliterate()
        {
            if (!Fighting) return;
            seized = false;
            directed = false;
            for (int i = 0; i < 3; i++)
            {
                heads[i].gripped = false;
                if (heads[i].alive && !dying) Sever(heads[i]);
            }
            if (!dying && !dead) BeginDeath();
        }
        /// <summary>
        /// Unlike seize or hold, directing requires the body to be Free.
        /// </summary>
        internal bool Direct()
        {
            if (!Free) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            directed = true;
            vsAt = Time.time;
            busy = true;
            beamsLocked = true;
            Combat.Bind(u, Combat.Kind.Direct);
            return true;
        }
        internal void Undirect()
        {
            if (!directed) return;
            directed = false;
            // Only bolts of heads not currently beaming are switched off.
            for (int i = 0; i < 3; i++) if (heads[i].beamT < 0f && heads[i].bolt != null) heads[i].bolt.Off();
            EndMove();
        }
        /// <summary>
        /// Timed roar choreography driven by seconds since the roar began. Heads pull back in the
        /// first 0.25 s. Each one bursts out to its lifted pose from 0.27 s plus its own
        /// `RoarDelay`, then all settle into a hold aimed at `look` between 2.1 and 2.7 s. w blends
        /// the result over the current aim, and dead, solo or beaming heads are left alone.
        /// </summary>
        void RoarPose(Vector3 look, float since, float w = 1f)
        {
            Vector3 d = look - chest;
            d.y = 0f;
            d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
            Vector3 rt = Vector3.Cross(Vector3.up, d);
            float rise = Fx.SS(0f, 0.25f, since);
            float settle = 1f - Fx.SS(2.1f, 2.7f, since);
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive || h.solo || h.beamT >= 0f) continue;
                h.busy = true;
                float t = since - 0.27f - RoarDelay[i];
                float reveal = Fx.SS(0f, 0.16f, t);
                // A single bump over 0.4 s: sin(x*pi)*(1-x) with x=t/0.4. At t=0.1 it is about
                // 0.71*0.75=0.53, and it is zero at start and after 0.4 s.
                float jolt = t > 0f ? Mathf.Sin(Mathf.Clamp01(t / 0.4f) * Mathf.PI) * (1f - Mathf.Clamp01(t / 0.4f)) : 0f;
                // Outer heads fan out up to 18 degrees to either side over 0.3 to 1.8 s; the
                // middle head stays centred.
                float tilt = (i - 1) * 18f * Fx.SS(0.3f, 1.8f, t);
                Vector3 lift = Quaternion.AngleAxis(RoarYaw[i] + tilt, Vector3.up) * d;
                lift = Quaternion.AngleAxis(-RoarRise[i], Vector3.Cross(Vector3.up, lift)) * lift;
                float ph = since * (19f + 5f * i) + h.phase * 3f;
                Vector3 shake = (rt * Mathf.Sin(ph) * 0.45f + Vector3.up * Mathf.Sin(ph * 1.37f) * 0.35f + d * Mathf.Sin(ph * 0.7f) * 0.25f) * S * reveal;
                Vector3 rest = h.basePos - d * (1.2f * S) - Vector3.up * (0.4f * S) + rt * ((i - 1) * 1.5f * S);
                Vector3 open = h.basePos + lift * ((5f + 1.4f * jolt) * S) + rt * ((i - 1) * 1f * S) + shake;
                Vector3 hold = h.basePos + (look - h.basePos).normalized * (3f * S) + Vector3.up * (1.6f * S)
                    + rt * ((i - 1) * 1.8f * S) + (rt * Mathf.Sin(since * 2.1f + i * 2f) + Vector3.up * 0.5f * Mathf.Sin(since * 1.4f + i)) * (0.8f * S);
                Vector3 p = Vector3.Lerp(h.basePos + Vector3.up * (1.2f * S), rest, rise);
                p = Vector3.Lerp(p, open, reveal);
                // `settle` falls from 1 to 0 late in the roar, handing the pose over to the hold
                // position.
                p = Vector3.Lerp(hold, p, settle);
                h.aim = Vector3.Lerp(h.aim, p, w);
                h.look = Vector3.Lerp(look, h.aim + lift * (10f * S) + Vector3.up * (1f * S * Mathf.Sin(ph * 0.5f)), reveal * settle);
                float belly = 0.18f * rise * (1f - reveal);
                // A small jaw opening during the pull-back keeps the mouth from snapping shut
                // before the reveal.
                h.jawWant = Mathf.Max(belly, Mathf.Lerp(0.25f, 0.92f + 0.08f * Mathf.Sin(ph * 2.3f), reveal * settle));
            }
            RoarBody(since, w);
        }
        void RoarBody(float since, float w)
        {
            float rise = Fx.SS(0.27f, 0.45f, since);
            // Crouch dip peaks at 0.25 s (rise still 0) and is gone by 0.45 s when rise reaches 1.
            float dip = Fx.SS(0f, 0.25f, since) * (1f - rise);
            float settle = 1f - Fx.SS(2.1f, 2.7f, since);
            // Gain is zero both before the rise and after settling, so the arch, wing spread and
            // twist exist only mid-roar.
            float gain = rise * settle;
            float arch = stance == Stance.Quad ? 26f : 14f;
            pitchAdd = Mathf.Lerp(pitchAdd, Mathf.Lerp(-7f * dip, arch + 2f * Mathf.Sin(since * 9f), gain), w);
            crouch = Mathf.Lerp(crouch, Mathf.Lerp(0.6f * dip, 0.15f, gain), w);
            wingAct = Mathf.Lerp(wingAct, Mathf.Lerp(0.7f * dip, 1f, gain), w);
            wingSweep = Mathf.Lerp(wingSweep, Mathf.Lerp(-0.75f * dip, 0.45f + 0.06f * Mathf.Sin(since * 7f), gain), w);
            twist = Mathf.Lerp(twist, 4f * Mathf.Sin(since * 2.3f) * gain, w);
        }
        internal void DirectHeads(Vector3 look, float jawOpen, bool rear)
        {
            if (!directed) return;
            vsAt = Time.time;
            if (rear)
            {
                // The roar clock starts on the first rear call and keeps running until a non-rear
                // call clears `roarPosing`.
                if (!roarPosing) { roarPosing = true; roarPoseAt = Time.time; }
                RoarPose(look, Time.time - roarPoseAt, 1f);
                return;
            }
            roarPosing = false;
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive) continue;
                Vector3 d = look - h.basePos;
                d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
                h.busy = true;
                // In this branch each head aims 3.6*S toward the target and 2.6*S up, with side
                // heads spread 1.8*S apart.
                h.aim = h.basePos + d * ((rear ? 2.2f : 3.6f) * S) + Vector3.up * ((rear ? 5f : 2.6f) * S) + right * ((i - 1) * 1.8f * S);
                h.look = look;
                h.jawWant = jawOpen;
            }
        }
        internal void ClashBeams(Vector3 to, float width)
        {
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                // Every living head with a bolt draws its beam from the mouth to the clash point,
                // with width scaled by body size.
                if (h.alive && h.bolt != null) h.bolt.Set(Mouth(h), to, width * S, 0.5f * S);
            }
        }
        internal void ClashSpend()
        {
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                // Charge and priming are reset on every head, dead ones included.
                h.charge = 0f;
                h.primeT = -1f;
                if (h.beamT < 0f && h.bolt != null) h.bolt.Off();
            }
        }
        internal void TakeBlast(float frac, Vector3 away)
        {
            if (!Fighting) return;
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive) continue;
                // Blast damage is proportional and floored at 1 hp, so it never kills a head. For
                // example, 200 hp at frac 0.3 becomes 140.
                h.hp = Mathf.Max(1f, h.hp * (1f - frac));
                h.hurtT = 0.3f;
                h.hurtAt = Time.time;
            }
            // Knock may still refuse through its own checks.
            Knock(away);
        }
        internal bool TryRayDodge(Vector3 from)
        {
            // Only an airborne Hydra above half health dodges, gaining 3.2 s of invulnerability
            // and rolling sideways to a random side of the ray's direction.
            if (!Fighting || seized || directed || !Aloft || downT > 0f || pinned != null || HealthFrac() <= 0.5f) return false;
            lastDodge = Time.time;
            invulnUntil = Time.time + 3.2f;
            Vector3 d = pos - from;
            d.y = 0f;
            d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
            Vector3 rt = Vector3.Cross(Vector3.up, d) * (Random.value < 0.5f ? 1f : -1f);
            StartCoroutine(DodgeRoll(rt, from, true));
            return true;
        }
        internal void CinematicRoar()
        {
            if (Sfx.HydraIntro != null) Sfx.HydraSound(Sfx.HydraIntro, BodyCenter, root, 1f);
            else RoarNow();
        }
        internal void Bleed(float frac)
        {
            if (!Fighting) return;
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive) continue;
                // Bleeding cannot take a head below a quarter of its max. With max 100, hp 40 and
                // frac 0.5 the result is max(25, 20)=25, while a head already at 20 stays at 20.
                h.hp = Mathf.Max(Mathf.Min(h.hp, 0.25f * h.max), h.hp * (1f - Mathf.Clamp01(frac)));
            }
        }
        internal Vector3 Facing { get { return fwd; } }
        internal Transform VisualRoot { get { return root; } }
        /// <summary>
        /// Moves only horizontally and has no `CanStand` check, unlike `HeldSlide` and `ShoveOn`.
        /// </summary>
        internal void Nudge(Vector3 delta)
        {
            if (!Fighting || seized || heldDown || Aloft) return;
            delta.y = 0f;
            pos += delta;
        }
        internal bool StaggerBy(Vector3 away)
        {
            if (!Combat.MayKnock(u)) return false;
            // Stagger is refused in every control mode, while down, or in the air.
            if (!Fighting || seized || heldDown || downT > 0f || directed || Aloft) return false;
            away.y = 0f;
            Interrupt();
            StartCoroutine(Run(Stagger(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
            return true;
        }
        internal bool DodgeFrom(UnitRef a)
        {
            // Checks `Combat.Free` for this unit rather than the Hydra's own `Free`. A biped hops
            // away 60% of the time with 0.45 s of invulnerability, otherwise it dodges.
            if (!Fighting || a == null || a.unit == null || !Combat.Free(u)) return false;
            Interrupt();
            if (stance == Stance.Biped && Random.value < 0.6f)
            {
                invulnUntil = Time.time + 0.45f;
                StartCoroutine(Run(HopAway(a)));
            }
            else Dodge(a);
            return true;
        }
        /// <summary>
        /// Requires `downT` above 1, not merely positive, and excludes a held body.
        /// </summary>
        internal bool Downed { get { return Fighting && downT > 1f && !seized && !heldDown; } }
        internal float Energy
        {
            get
            {
                float s = 0f;
                int n = 0;
                for (int i = 0; i < 3; i++)
                    if (heads[i].alive) { s += Mathf.Clamp01(heads[i].charge); n++; }
                // Average clamped charge of the living heads, or 0 when none are alive.
                return n <= 0 ? 0f : s / n;
            }
        }
        /// <summary>
        /// Only extends an existing knockdown, never shortens or starts one, and is ignored while
        /// held.
        /// </summary>
        internal void StayDown(float seconds) { if (downT > 0f && !heldDown) downT = Mathf.Max(downT, seconds); }
        internal bool HoldDown()
        {
            if (!Fighting || seized || heldDown) return false;
            if (!Combat.May(u)) return false;
            Combat.Bind(u, Combat.Kind.Hold);
            Interrupt();
            directed = false;
            heldDown = true;
            heldAt = Time.time;
            busy = true;
            beamsLocked = true;
            // 99 seconds serves as an open-ended timer while held; `HeldPose` restamps it on each
            // call.
            downT = 99f;
            if (stance == Stance.Fly) { stance = Stance.Biped; lastFly = Time.time; }
            stanceSince = Time.time;
            HeldPose();
            return true;
        }
        internal void HeldPose()
        {
            if (!heldDown) return;
            heldAt = Time.time;
            downT = 99f;
            // The body rolls 80 degrees toward the side stored in `downSide`.
            roll = -downSide * 80f;
            crouch = 2.2f;
            pitchAdd = -(wB * 30f + wF * 8f);
            altWant = 0f;
            altRate = 8f;
            stride = Vector3.zero;
        }
        /// <summary>
        /// Slides the pinned body horizontally, keeping height, and only onto spots where
        /// `CanStand` passes.
        /// </summary>
        internal void HeldSlide(Vector3 delta)
        {
            delta.y = 0f;
            Vector3 p = pos + delta;
            if (CanStand(p)) pos = new Vector3(p.x, pos.y, p.z);
        }
        internal void HoldRelease(bool getUp)
        {
            if (!heldDown) return;
            heldDown = false;
            // Zeroing `downT` ends the knockdown at once instead of letting it run out.
            downT = 0f;
            EndMove();
            if (getUp && Fighting) StartCoroutine(Run(GetUp()));
        }
        /// <summary>
        /// Over 0.9 s, e eases from 1 to 0, unrolling the body, raising the crouch from 2.2 to 0.6
        /// and removing the pitch. The wings pulse with a peak at the halfway point.
        /// </summary>
        IEnumerator GetUp()
        {
            const float tr = 0.9f;
            float t = 0f;
            while (t < tr)
            {
                t += Time.deltaTime;
                float e = 1f - Fx.SS(0f, 1f, t / tr);
                roll = -downSide * 80f * e;
                crouch = 2.2f * e + 0.6f * (1f - e);
                pitchAdd = -(wB * 30f) * e;
                wingAct = 0.6f * Mathf.Sin(Mathf.Clamp01(t / tr) * Mathf.PI);
                yield return null;
            }
            roll = 0f;
        }
        internal void TakeShare(float frac)
        {
            if (!Fighting) return;
            // Last-legs is judged on the total before this hit; if true, every living head is set
            // to 0 instead of taking proportional damage floored at 1.
            bool kill = KaijuOps.OnLastLegs(TotalHp, TotalMax());
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive) continue;
                h.hp = kill ? 0f : Mathf.Max(1f, h.hp * (1f - frac));
                h.hurtT = 0.3f;
                h.hurtAt = Time.time;
            }
        }
        internal void Thrash()
        {
            // Each living head gets a random velocity kick with an upward bias.
            for (int i = 0; i < 3; i++) if (heads[i].alive) heads[i].vel += Random.insideUnitSphere * (7f * S) + Vector3.up * (4f * S);
        }
        internal int AnyHead() { return heads[1].alive ? 1 : (heads[0].alive ? 0 : 2); }
        internal void Shove(Vector3 dir, float dist)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f || !Fighting) return;
            StartCoroutine(ShoveOn(dir.normalized, dist));
        }
        /// <summary>
        /// Each frame steps to the eased target distance minus what has already moved, so the total
        /// tracks dist despite uneven frames. A step blocked by `CanStand` still counts as moved,
        /// so that distance is lost.
        /// </summary>
        IEnumerator ShoveOn(Vector3 dir, float dist)
        {
            float t = 0f, moved = 0f;
            while (t < 0.7f && !dying && !dead)
            {
                float dt = Time.deltaTime;
                t += dt;
                float step = dist * Fx.Out(t / 0.7f) - moved;
                moved += step;
                Vector3 p = pos + dir * step;
                if (CanStand(p)) pos = new Vector3(p.x, pos.y, p.z);
                if (Random.value < 0.6f)
                    Fx3D.DustPuff(OnGround(pos + Random.insideUnitSphere * (3f * S)) + Vector3.up * 0.3f, 2f * S);
                yield return null;
            }
        }
        /// <summary>
        /// Returns the first foe with a beast that is Downed within 60*S by `Flat`, or null.
        /// </summary>
        UnitRef FallenTitan()
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef r = foes[i];
                if (r.unit == null || r.beast == null) continue;
                if (r.beast.Downed && Flat(r.beast.GroundPos, pos) < 60f * S) return r;
            }
            return null;
        }

        void PounceFx(Vector3 at, float k)
        {
            Vector3 gn;
            // Probes for ground from 2 units above the point, reaching 30 units. k scales the
            // dust, crack, blast, ring and shake; debris count truncates, e.g. k=0.5 gives 10.
            Vector3 g = Fx.Ground(at + Vector3.up * 2f, 30f, out gn);
            Fx3D.DustBlast(g, 4f * S * k);
            Fx.GroundCrack(g, gn, 9f * S * k, false, false, false);
            Fx.Debris(g, (int)(20f * k), 13f);
            Fx.Blast(g, 12f * S * k, 13f);
            Fx.Ring(g + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 12f * S * k, 0.5f, Pal.A(Color.white, 0.7f), true, true);
            Sfx.Play(Sfx.Thump, g, 1f, 0.35f);
            Sfx.GroundHit(g, 1f);
            ScreenFx.Impact(g + Vector3.up * S, Element.Steel, 1.4f, true, HyPal.BoltCore, 1f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            ScreenFx.Shake(1.6f * k, 0.5f);
            // A downward kick to the sag velocity makes the body dip on landing.
            sagVel -= 2f * S;
        }
    }
}
