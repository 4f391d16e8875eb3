/*
 * Lets the Leviathan be grabbed and steered in a wrestle, grab a ready opponent itself, and start
 * team moves with a nearby allied Behemoth, followed by shared field declarations for this class.
 * A grab enters through WrestleBy, which starts a coroutine that keeps the wrestled flag up only
 * while the grabber keeps calling WrestleRun or WrestlePose less than 1.2 seconds apart;
 * WrestleEnd or leaving the fight drops it sooner. ProvokedBy starts the answering move, where
 * LockAnswer poses both bodies around one hold point and AnswerHeld reports whether the partner is
 * alive and still wrestled. TryTeam chooses between two assist moves from distances and cooldown
 * timestamps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Scale factor multiplied into every distance, offset and speed below, so at 1 the raw
        /// numbers are world units.
        /// </summary>
        float S = 1f;
        /// <summary>
        /// Stricter than the entry check in WrestleBy: that method accepts a busy Leviathan and
        /// cancels its move, while this property reports not ready when busy.
        /// </summary>
        internal bool WrestleReady => Fighting && !busy && downT <= 0f && !evading && !armed && !deflecting;
        /// <summary>
        /// The raw flag can stay true for a frame after the fight ends or a knockdown starts, so
        /// this also requires Fighting and no down time.
        /// </summary>
        internal bool Wrestled => wrestled && Fighting && downT <= 0f;

        /// <summary>
        /// Returns false without side effects when the grab is refused; on success the Leviathan is
        /// bound to Combat as a wrestle and the 1.2 second hold timer starts from now.
        /// </summary>
        internal bool WrestleBy()
        {
            if (!Fighting || downT > 0f || evading || armed || deflecting) return false;
            if (!Combat.May(u)) return false;
            // An ongoing move is torn down first; StopAllCoroutines halts every coroutine on this
            // component, so hitstop and the move state are closed by hand afterwards.
            if (busy)
            {
                StopAllCoroutines();
                ScreenFx.EndHitstopNow();
                EndMove();
            }
            // Stamping lastCharge restarts the charge cooldown, so being grabbed also delays the
            // next charge.
            lastCharge = Time.time;
            wrestledAt = Time.time;
            StartCoroutine(Run(Wrestled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        IEnumerator Wrestled_()
        {
            wrestled = true;
            // Each WrestleRun or WrestlePose call pushes wrestledAt forward; if the grabber stops
            // calling for 1.2 seconds, the loop exits and the hold releases itself.
            while (wrestled && Fighting && Time.time - wrestledAt < 1.2f)
                yield return null;
            wrestled = false;
        }

        /// <summary>
        /// Called by the grabber each step to drag this body toward at; near scales the jaw and
        /// sets rear only above 0.6, e.g. near 0.5 gives jawWant 0.6 and no rear.
        /// </summary>
        internal void WrestleRun(Vector3 at, float near, float dt)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            TurnTo(at, 200f, dt);
            Vector3 d = at - pos;
            d.y = 0f;
            // Below 0.01 units of flat distance the direction is unreliable, so the current facing
            // is used instead.
            Vector3 dir = d.sqrMagnitude > 1e-4f ? d.normalized : fwd;
            // Moves 12 units per second times S along the flat direction.
            MoveBy(dir * (12f * S * dt), false);
            crouch = 0.4f;
            rear = near > 0.6f ? 1f : 0f;
            headBusy = true;
            headAim = NeckBase + fwd * (2.2f * S) - Vector3.up * (0.6f * S);
            headLook = at + Vector3.up * (5f * S);
            jawWant = 0.4f + 0.4f * near;
            // Rolled every call, so about 40 percent of steps raise a wake of radius 12·S.
            if (UnityEngine.Random.value < 0.4f) Wake(12f * S);
        }


        /// <summary>
        /// Grabber-driven pose: hands go 1.3·S to either side of handsAt and rise 0.15·S per unit
        /// of shake; e.g. shake 2 gives pitchAdd -7 and twist 6.
        /// </summary>
        internal void WrestlePose(Vector3 otherChest, Vector3 handsAt, float shake)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            TurnTo(otherChest, 300f, Time.deltaTime);
            Vector3 dir = otherChest - chestP;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            for (int s = 0; s < 2; s++)
            {
                // Index 0 is the left arm (negative right axis) and index 1 the right; the same
                // convention holds in LockAnswer.
                armAim[s] = handsAt + right * ((s == 0 ? -1.3f : 1.3f) * S) + Vector3.up * (shake * 0.15f * S);
                armW[s] = 1f;
            }
            rear = 1f;
            pitchAdd = -10f + shake * 1.5f;
            twist = shake * 3f;
            crouch = 0.3f;
            headBusy = true;
            headAim = NeckBase + dir * (1.8f * S) + Vector3.up * (0.8f * S);
            headLook = otherChest + Vector3.up * (2f * S);
            jawWant = 0.5f;
        }


        /// <summary>
        /// Lets the grabber shove this body; ignored once the hold has lapsed.
        /// </summary>
        internal void WrestleMove(Vector3 delta)
        {
            if (wrestled) MoveBy(delta, false);
        }

        internal void WrestleEnd()
        {
            wrestled = false;
        }

        internal void TauntedBy(UnitRef by)
        {
            if (Fighting) target = by;
        }


        readonly Transform[] eyeFrame = new Transform[2], eyeBall = new Transform[2];
        readonly Transform[] lidUp = new Transform[2], lidDown = new Transform[2];
        readonly float[] lidNow = new float[2];
        static readonly Vector3[] EyeAt =
        {
            new Vector3(-0.385f, 5.606f, 5.464f),
            new Vector3(0.637f, 5.646f, 5.488f),
        };
        readonly float[] angBlinkAt = { 2.8f, 4.1f };
        readonly float[] angBlinkStart = { -100f, -100f };
        readonly System.Random angEyeRandom = new System.Random();
        readonly float[] angAperture = { 1f, 1f };
        float stanceSince = -100f;
        static readonly Vector2 AgForeJ = new Vector2(1.716f, -0.024f), AgHindJ = new Vector2(1.189f, 0.03f);
        static readonly Vector3 AgJawAt = new Vector3(-0.139f, 0.045f, 0.599f);
        float poise = 1f;
        /// <summary>
        /// Timestamps start at -100 so every cooldown compared against Time.time reads as long
        /// elapsed on the first frames.
        /// </summary>
        float lastHop = -100f, lastSky = -100f, lastStruck = -100f, lastGuard = -100f,
            lastDown = -100f, lastWeave = -100f, lastStagger = -100f, lastSlam = -100f, lastLunge = -100f, lastFlurry = -100f, lastLeap = -100f,
            lastSpin = -100f, lastCharge = -100f, lastKick = -100f, lastSpike = -100f;
        /// <summary>
        /// Poses this Leviathan as the one holding t and pushes the matching pose onto t, so both
        /// bodies meet at one hold point 2.4·S ahead of the chest along line.
        /// </summary>
        void LockAnswer(UnitRef t, Vector3 line, float shake)
        {
            Vector3 hold = chestP + line * (2.4f * S) + Vector3.up * (0.6f * S);
            for (int s = 0; s < 2; s++)
            {
                armAim[s] = hold + right * ((s == 0 ? -1.3f : 1.3f) * S)
                    + Vector3.up * (shake * 0.2f * S);
                armW[s] = 1f;
            }
            rear = 1f;
            pitchAdd = -10f + shake * 1.5f;
            twist = shake * 4f;
            crouch = 0.3f;
            headAim = NeckBase + line * (1.8f * S) + Vector3.up * (0.8f * S);
            headLook = Aim(t) + Vector3.up * (2f * S);
            // Jaw opening grows with shake in either direction, e.g. shake -1 gives 0.9.
            jawWant = 0.5f + 0.4f * Mathf.Abs(shake);
            // A bio partner is posed at the hold itself; an sgod partner gets the hold pushed
            // 1.5·S further along line. bio is checked first when both are set.
            if (t.bio != null) t.bio.WrestlePose(chestP, hold, shake);
            else if (t.sgod != null) t.sgod.WrestlePose(chestP,
                hold + line * (1.5f * S), shake);
        }


        readonly List<UnitRef> foes = new List<UnitRef>(64);
        readonly List<UnitRef> mouthful = new List<UnitRef>(12);
        /// <summary>
        /// Only opponents with an sgod that reports WrestleReady and are free in Combat can be
        /// answered; a predator or busy Leviathan refuses.
        /// </summary>
        internal bool ProvokedBy(UnitRef t)
        {
            if (!Fighting || busy || predator || t == null ||
                t.sgod == null || !t.sgod.WrestleReady || !Combat.Free(t))
                return false;
            StartCoroutine(Run(WrestleAnswer(t)));
            return true;
        }

        bool AnswerHeld(UnitRef t) => t != null && t.unit != null && !t.Dead &&
            (t.bio != null ? t.bio.Wrestled :
                t.sgod != null && t.sgod.Wrestled);
        /// <summary>
        /// Returns the first matching unit in Game.Units order, not the nearest: a living, ready,
        /// non-enemy Behemoth within 24·S flat distance, excluding this unit.
        /// </summary>
        Behemoth Ally()
        {
            List<UnitRef> us = Game.Units;
            for (int i = 0; i < us.Count; i++)
            {
                UnitRef a = us[i];
                if (a == null || a == u || a.beast == null || a.unit == null || a.Dead ||
                    u.IsEnemyOf(a) || !a.beast.Ready) continue;
                if (Hydra.Flat(a.beast.GroundPos, pos) < 24f * S) return a.beast;
            }
            return null;
        }

        /// <summary>
        /// The first check exits only when both cooldowns are running, because &amp;&amp; binds
        /// tighter than ||; with either one elapsed, the move tests below continue.
        /// </summary>
        bool TryTeam(float now)
        {
            if (predator || target == null ||
                now - lastSpike < 30f && now - lastKick < 26f) return false;
            Behemoth b = Ally();
            if (b == null) return false;
            UnitRef t = target;
            if (!Reachable(t) || !Combat.Free(t)) return false;
            float near = Hydra.Flat(Foot(t), pos);
            float bear = Hydra.Flat(Foot(t), b.GroundPos);
            float away = Hydra.Flat(b.GroundPos, pos);
            // The spike assist is tried first and needs a titan target within 12 times the ally's
            // own scale of the ally, within 18·S of this body, and the ally within 22·S.
            if (now - lastSpike > 30f && IsTitan(t) && bear < 12f * b.Scale &&
                near < 18f * S && away < 22f * S)
            { StartCoroutine(Run(SpikeAssist(b, t))); return true; }
            // Kick assist, e.g. at S 1: ally 10 away and target 50 from the ally passes both
            // bounds once 26 seconds have passed since the last kick.
            if (now - lastKick > 26f && bear > 24f * S && bear < 110f * S && away < 16f * S)
            { StartCoroutine(Run(BallKick(b, t))); return true; }
            return false;
        }

        float rollRate = 6f;
        int lagLeg = -1;

        readonly Rigidbody[] boxRb = new Rigidbody[13];
        readonly SphereCollider[] boxCol = new SphereCollider[13];
        readonly Mesh[] bandMesh = new Mesh[5];
        readonly Limb[] legs =
        {
            new Limb(), new Limb(), new Limb(), new Limb()
        };

        readonly Transform[] legSeg = new Transform[12];
        readonly Transform[] scuteT = new Transform[20];
        readonly Transform[] eyeT = new Transform[2];
        readonly Transform[] bandT = new Transform[5];


        /// <summary>
        /// Per-side arm weights and aim points, written by the wrestle poses with index 0 left and
        /// 1 right.
        /// </summary>
        readonly float[] armW = new float[2], armNow = new float[2];
        readonly Vector3[] armAim = new Vector3[2], armAimS = new Vector3[2];
        readonly Vector3[] handPos = new Vector3[2];

        readonly Vector3[] spinePts = new Vector3[10];
        readonly Vector3[] spineUp = new Vector3[10];
        readonly Vector3[] neckPts = new Vector3[5];
        readonly Vector3[] tailPts = new Vector3[20];
        readonly float[] spineRad = new float[10];
        readonly float[] neckRad = new float[5];
        readonly float[] tailRad = new float[20];
        Vector3 tailDir = Vector3.back;
        Vector3 tailDirS = Vector3.back;
        Vector3 fwd = Vector3.forward, right = Vector3.right,
            bodyFwd = Vector3.forward, bodyUp = Vector3.up,
            chestRight = Vector3.right, pelvisRight = Vector3.right,
            chestFwd = Vector3.forward, pelvisFwd = Vector3.forward,
            chestUp = Vector3.up, pelvisUp = Vector3.up,
            headDir = Vector3.forward;
        readonly Vector3[] restBuf = new Vector3[4];


        readonly KaijuTerrain terrain = new KaijuTerrain();
        readonly KaijuNav nav = new KaijuNav(1.6f, 3.7f);
        readonly Sfx.Calls calls = new Sfx.Calls();

        /// <summary>
        /// Leg indices into legs in the order they step; it holds each of the four indices once.
        /// </summary>
        static readonly int[] walkOrder = { 2, 0, 3, 1 };

        static readonly float[] HZ = { -.7f, -.1f, .5f, 1.1f, 1.7f, 2.3f, 2.85f, 3.2f };
        static readonly float[] HRX = { .8f, 1.05f, 1f, .74f, .56f, .52f, .64f, .36f };
        static readonly float[] HUP = { .62f, .82f, .74f, .5f, .38f, .34f, .46f, .2f };
        static readonly float[] HDN = { .15f, .12f, .1f, .1f, .08f, .08f, .1f, .06f };
        static readonly float[] JZ = { -.4f, .3f, 1f, 1.6f, 2.2f, 2.7f, 3.1f, 3.38f };
        static readonly float[] JRX = { .76f, .97f, .9f, .66f, .5f, .47f, .56f, .3f };

        float cineRoar = -1f;

        float ballHopLen = .5f;

        internal static readonly Color CinemaColor = new Color(.96f, .62f, .18f);
        readonly Dictionary<int, float> skySeen = new Dictionary<int, float>();
        float placeSd = 1f;
        static readonly Color SpineCol = new Color(.95f, .88f, .7f);
        static readonly Color StormAura = new Color(1f, .82f, .45f);
        /// <summary>
        /// Static, so the table is shared by every Leviathan and keeps its entries across
        /// instances.
        /// </summary>
        public static readonly Dictionary<int, Leviathan> ByHealth =
            new Dictionary<int, Leviathan>();
        float beamSeenAt = -100f, lastDeflect = -100f, lastEvade = -100f;
        Color beamCol = Color.white;
public Leviathan() { }
    }
}
