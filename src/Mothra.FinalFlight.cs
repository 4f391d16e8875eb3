using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// Mothra's own moves against the kaiju: the wind of her wings, the shove that walks a
    /// Titan back out of it, and the ultimate - the wings at full stretch, the plunge, the
    /// burst - after which she is gone to a pile of dust. Also the sky hold, where another
    /// kaiju carries and poses her.
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        private float lastHurtAt = -100f;
        private readonly List<UnitRef> foes = new List<UnitRef>(64);
        private readonly List<UnitRef> friends = new List<UnitRef>(16);
        private readonly Sfx.Calls calls = new Sfx.Calls();
        private int hitPart = 1;                                 // 0 horn, 1 stinger, 2 mandible
        private float hitPartAt = -100f;
        private float orbitDir = 1f;
        private float lastSlash = -100f;
        private float lastFlurry = -100f;
        private float lastGust = -100f;
        private float lastCounter = -100f;
        private float lastSilk = -100f;
        private float lastWeave = -100f;
        private float lastGrab = -100f;
        private float lastPass = -100f;
        private float lastRays = -100f;
        private float lastEntangle = -100f;
        private float lastSting = -100f;
        private float lastScales = -100f;
        private float lastTempest = -100f;
        private float lastGrace = -100f;
        private float lastDuel = -100f;
        private float lastLunge = -100f;
        private float lastPounce = -100f;
        private readonly float[] wingHp = new float[4];
        private readonly float[] wingMax = new float[4];
        private readonly int[] wingStage = new int[4];          // Fx.Wear index fed to the mesh
        private float wingLife = 1f;
        private float lastBeamOn = -100f;
        // The warning and the actual muzzle are two players and separate throttles.
        private float beamWarnAt = -100f;
        private float lastMuzzle = -100f;
        private readonly List<Vector3> wrapOff = new List<Vector3>(64);
        private readonly Transform[] boneT = new Transform[43];
        private readonly Vector3[] restHead = new Vector3[43];
        private readonly Vector3[] restOff = new Vector3[43];
        private readonly Vector3[] restAxis = new Vector3[43];
        private readonly Quaternion[] restRot = new Quaternion[43];
        private readonly Quaternion[] local = new Quaternion[43];
        private readonly Quaternion[] world = new Quaternion[43];
        private readonly Vector3[] joint = new Vector3[43];      // each bone's origin
        private readonly float[] boneK = new float[43];          // per-bone gain, this moment
        private float S = 1f;                                    // scale
        private float flapRate = 1.5f;
        private float flapAmp = 50f;
        private float flapMid = -8f;
        private float stingShown = -1f;
        private readonly float[] wingGlow = new float[4];
        private readonly Vector3[] legAim = new Vector3[6];
        private readonly Vector3[] legDir = new Vector3[6];
        private readonly float[] legW = new float[6];
        private readonly float[] legSnap = new float[6];
        private float rateEff = 1.2f;
        private Vector3 headDir = Vector3.forward;
        private Quaternion bodyQ = Quaternion.identity;
        private readonly OrSpring[] legWS = new OrSpring[6];
        private readonly OrSpring3[] legS = new OrSpring3[6];
        private readonly bool[] legSet = new bool[6];
        private readonly float[] glowShown = { -1f, -1f, -1f, -1f };
        private float bodyGlowShown = -1f;
        private float eyeShown = -1f;
        private readonly Tread6[] feet = { new Tread6(), new Tread6(), new Tread6(), new Tread6(), new Tread6(), new Tread6() };
        private readonly Rigidbody[] boxRb = new Rigidbody[7];
        private readonly SphereCollider[] boxCol = new SphereCollider[7];
        private float cineRoar = -1f;                            // change gate (minus one = never set)

        private readonly List<UnitRef> carried = new List<UnitRef>(8);
        /// The ultimate's per-frame collection buffers - reused, never new'd per tick.
        private readonly List<UnitRef> struck = new List<UnitRef>(32);
        private readonly List<UnitRef> scratch = new List<UnitRef>(64);
        private readonly List<Vector3> carryAt = new List<Vector3>(8);
        private readonly Ribbon[] trail = new Ribbon[2];

        public static readonly Dictionary<int, Mothra> ByHealth = new Dictionary<int, Mothra>();
        internal static readonly List<Mothra> All = new List<Mothra>();
        private static readonly int[] WingRoot = { 33, 36, 39, 41 };
        private static readonly int[] WingLen = { 3, 3, 2, 2 };
        private static readonly string[] BoneName = MakeNames();
        private static readonly int[] Parent = MakeParents();
        internal static readonly Color CinemaColor = new Color(0.55f, 0.82f, 1f);
        private static readonly Vector3[] TipRest =
        {
            new Vector3(-0.368f, -2.849f, 2.203f),
            new Vector3(-0.278f, -1.527f, 1.938f),
            new Vector3(-0.557f, -2.594f, -2.529f)
        };
        private static readonly Vector3 MoHeadOff = new Vector3(0f, -0.034f, 0.177f);
        private static readonly Vector3 MoMouthOff = new Vector3(0f, -0.261f, 0.173f);
        private static readonly Vector3 MoAbdTipOff = new Vector3(0f, -0.097f, -0.344f);

        // Each of her six feet steps, lands and holds while the body carries over it.
        private class Tread6 { public Vector3 cur, from, to; public bool set; public float stepT = -1f; }

        /// <summary>A wind of her wings from <paramref name="from"/> along <paramref name="dir"/>.</summary>
        private void Wind(Vector3 from, Vector3 dir, float range, float k)
        {
            var rot = Fx.Rot(dir, Vector3.up);
            // Five rings spaced from 0.08 to 0.88 of range, each one wider and longer-lived than
            // the one before.
            for (int ring = 0; ring < 5; ring++)
                Fx.Ring(from + dir * (range * (0.08f + 0.2f * ring)), rot,
                    (1.5f + 1.2f * ring) * S, (6f + 3.5f * ring) * k * S,
                    0.35f + 0.08f * ring, Pal.A(Color.white, 0.5f - 0.07f * ring), true, true);
            var side = Vector3.Cross(Vector3.up, dir);
            for (int i = 0; i < 26; i++)
            {
                var p = from + side * (Random.Range(-5f, 5f) * S)
                    + Vector3.up * (Random.Range(-4f, 4f) * S)
                    + dir * (Random.Range(0f, 0.4f) * range);
                var d = (dir + side * Random.Range(-0.3f, 0.3f)).normalized;
                Fx.Line(p, p + d * (Random.Range(6f, 14f) * S), Random.Range(0.06f, 0.18f) * S,
                    Pal.A(Random.value < 0.25f ? MoPal.Gold : Color.white, 0.5f), Random.Range(0.25f, 0.5f), true);
                // Sparks on every other streak: 13 of the 26.
                if (i % 2 == 0)
                    Chunks.Emit(ChunkKind.Spark, p, d * Random.Range(20f, 40f), MoPal.Any(), MoPal.Gold, 0.12f * S, 0.02f, 1.1f, 1f, 0.5f, groundY);
            }
            // Dust at one eighth to seven eighths of range, straying further sideways the further
            // out it lies.
            for (int i = 1; i <= 7; i++)
            {
                var d = OnGround(from + dir * (range * i / 8f) + side * (Random.Range(-1f, 1f) * i * 0.8f * S));
                Fx3D.DustPuff(d + Vector3.up * 0.4f, (2f + 0.5f * i) * S * Titans.Smoke);
                if (i % 2 == 0)
                    Fx3D.Puff(d + Vector3.up * S, dir * 12f + Vector3.up * 3f, 1.5f * S, 5f * S, 1f,
                        Pal.A(BePal.Dust, 0.4f * Titans.Smoke), Pal.A(BePal.DustDark, 0f), false);
            }
            Fx.Blast(from + dir * (range * 0.3f), range * 0.4f, 6f);
        }

        /// <summary>Push <paramref name="t"/> <paramref name="dist"/> along <paramref name="dir"/>,
        /// and optionally knock it flat - a Titan walks out of the wind and keeps its feet.</summary>
        private void Shove(UnitRef t, Vector3 dir, float dist, float seconds, bool fall)
        {
            // A missing or dead target is ignored, as is a push with no horizontal part, such as
            // one straight down.
            if (t == null || t.unit == null || t.Dead) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return;
            // A Titan takes the step itself, for long enough to be pushed rather than snatched.
            if (t.Giant)
            {
                // A Titan's push runs as a coroutine on Silk.Host rather than on her.
                Silk.Host.StartCoroutine(ShoveOn(t, dir.normalized, dist, seconds, fall));
                return;
            }
            // Speed is distance over time, raised by 1.3, with the time floored at 0.1: 10 metres
            // over 0.5 s launches at 26.
            Skid.Launch(t, dir.normalized, dist / Mathf.Max(0.1f, seconds) * 1.3f, seconds,
                Hydra.SizeOf(t), Hydra.Weight(t), fall);
        }

        /// <summary>A Titan walked back out of her wind: it is moved along the push over
        /// <paramref name="seconds"/>, posed leaning into it while held, and its feet tear
        /// the ground as it goes.</summary>
        private IEnumerator ShoveOn(UnitRef t, Vector3 dir, float dist, float seconds, bool fall)
        {
            // bid decides both the pose writes and the Unbid at the end.
            bool bid = KaijuOps.Bid(t);
            float moved = 0f, trench = 0f;
            float tt = 0f;
            float sc = KaijuOps.ScaleOf(t);
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                tt += Time.deltaTime;
                float q = Mathf.Clamp01(tt / seconds);
                // want is the eased distance so far and mv only the part not yet applied. The
                // steps therefore always sum to want, however uneven the frame times, and the
                // trench counter grows by the same amounts.
                float want = dist * Fx.Out(q);
                float mv = want - moved;
                moved += mv;
                trench += mv;
                KaijuOps.BidMove(t, dir * mv);
                if (bid)
                {
                    KaijuOps.BidPose(t, Foot(t) - dir * 10f,
                        true, Aim(t) - dir * (4f * sc) + Vector3.up * (1.5f * sc), 0.9f - 0.4f * q);
                }
                // A trench every couple of metres along the whole push.
                if (trench > 2.2f * sc)
                {
                    // The counter is reset rather than reduced, so any distance past the threshold
                    // is dropped and cracks land at least 2.2 scale units apart.
                    trench = 0f;
                    var foot = Foot(t);
                    Fx.GroundCrack(foot, Vector3.up, 2.6f * sc, false, false, false);
                    Fx3D.DustPuff(foot + Vector3.up * 0.4f, 2.4f * sc * Titans.Smoke);
                }
                yield return null;
            }
            if (bid) KaijuOps.Unbid(t);
            // The fall comes only if the Titan is still alive when the push ends.
            if (fall && t.unit != null && !t.Dead) KaijuOps.Floor(t, dir, 4f);
        }

        private IEnumerator Reel(Vector3 away)
        {
            calls.Play(KaijuCue.MothraPain, C, 1.5f, 0.9f);
            var to = T3 + away * (5f * S) + Vector3.up * (1f * S);
            Jolt(away, 1f);
            for (var e = Over(0.6f, (q, h) =>
            {
                FlyTo(to, 5f * S, h, false);
            }); e.MoveNext();)
                yield return null;
            // The bank is cleared once the reel ends.
            bankAdd = 0f;
        }

        // =====================================================================
        // FINAL FLIGHT - the ultimate, once per fight, at or under Crit of her health.
        // She charges with her wings at full stretch, plunges at the target and bursts
        // into a nova, then dies.
        // =====================================================================
        private float NovaR => 34f * S;

        private bool CanUlt => Fighting && !ultUsed && !ultOn && Ultimate.On && !gone;

        /// The end of a spent ultimate, and the check that starts it.
        private void UltTick()
        {
            if (ultOn && !busy && Fighting)
            {
                // The ultimate has run its course - and then she drops.
                ultOn = false; ultDust = true; invulnUntil = 0f; Combat.Unsteadfast(u); hp = 0f;
                BeginDeath();
                return;
            }
            if (!CanUlt) return;
            // A rival found by Ultimate.Rival within 420, once she is under 95% health, starts the
            // ultimate early, and even while she is busy.
            bool rescued = hp < 0.95f * maxHp && Ultimate.Rival(u, 420f) != null;
            if (hp <= Crit * maxHp || rescued || Ultimate.Forced(hp, maxHp, ultUsed))
            {
                Ultimate.Tell(u, MoPal.Gold, 4f * S);
                if (!busy || rescued) StartUlt(false);
            }
        }

        /// True when a hit at or under Crit of her health started the ultimate instead.
        private bool UltOnHit(UnitRef attacker)
        {
            if (!CanUlt || hp > Crit * maxHp) return false;
            // Without this a lethal hit would leave her at 0 health just as the ultimate starts.
            if (hp <= 0f) hp = 1f;                      // the launch stands for her
            bool beam = attacker != null && attacker.unit != null && KaijuStatus.Beaming(attacker);
            StartUlt(beam);
            return true;
        }

        private void StartUlt(bool beam)
        {
            // Checked again because both UltTick and UltOnHit reach here; setting ultUsed below
            // keeps it to once per fight.
            if (!CanUlt) return;
            var t = target;
            if (t == null || t.unit == null || t.Dead) t = Nearest();
            // With no living foe nothing is set, so the ultimate can still start later.
            if (t == null) return;
            ultOn = true;
            ultUsed = true;
            Interrupt();
            StartCoroutine(Run(FinalFlight(t, beam)));
        }

        /// The nearest living foe, with a Titan counted as closer than it is.
        private UnitRef Nearest()
        {
            UnitRef best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                if (f.unit == null || f.Dead) continue;
                // The squared distance is scaled, so a Titan 50 away scores 750 and beats a
                // fighter 30 away, which scores 900.
                var d = (Ultimate.Mid(f) - C).sqrMagnitude * (f.Giant ? 0.3f : 1f);
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }

        private IEnumerator FinalFlight(UnitRef t, bool beam)
        {
            // Thirty seconds outlast the whole ultimate; each end shown here sets invulnUntil back
            // to 0 and calls Unsteadfast.
            invulnUntil = Time.time + 30f;
            Combat.Steadfast(u, 30f);
            headBusy = true;
            Settle();
            if (beam)
            {
                // A beam started it: she takes the beam first, then burns.
                var hold = C;
                for (var e = Over(1.5f, (q, h) =>
                {
                    // The beam she takes, pulsing along her as she holds it.
                    Glyphs.Line(hold, hold + fwd * (20f * S), 3.2f * S,
                        Pal.A(new Color(1f, 0.5f, 0.12f), 0.7f + 0.3f * Mathf.Sin(q * 10f * Mathf.PI)));
                    Glyphs.Line(hold, hold + fwd * (18f * S), 1.3f * S, Pal.A(Color.white, 0.85f));
                    Vfx.Light(hold, MoPal.GoldHot, 26f * S, 3f, 0f, 0f);
                    ScreenFx.Shake(0.1f + 0.3f * q, 0.1f);
                }); e.MoveNext();)
                    yield return null;
                Fx3D.Flash(C, MoPal.GoldDeep, 60f * S, 6f, 0.5f);
                VfxKit.Explosion(C, 4f * S, BlastKind.Fire);
                calls.Play(KaijuCue.MothraRoar, C, 0.1f, 1f);
            }

            // -- the wings at stretch: the charge, backing off from the target ---------------
            var cast = Ultimate.Begin(u, this, MoPal.Gold, MoPal.GoldHot, "Final Flight",
                FlightClashPose);
            cast.place = FlightPlace;
            calls.Play(KaijuCue.MothraGodray, C, 0.1f, 1f);
            var toT = Flat(Foot(t) - pos);
            // Standing on the target's foot gives no direction, so she backs off along her own
            // facing.
            if (toT.sqrMagnitude < 1e-4f) toT = fwd;
            // The charge point lies on her side away from the target, 34 * S along toT.
            var back = pos - toT * (34f * S);
            for (float tt = 0f; tt < 2.4f;)
            {
                // A rival ultimate clashed with hers: the clash decides, and she ends with it.
                if (cast.clash != null)
                {
                    // The clash path ends in FlightClashed, and the yield break skips the plunge
                    // and the burst entirely.
                    for (var e = FlightClashed(cast); e.MoveNext();)
                        yield return null;
                    yield break;
                }
                float dt = Time.deltaTime;
                tt += dt;
                float q = tt / 2.4f;
                if (t.unit == null || t.Dead)
                {
                    t = Nearest();
                    // With no foe left the charge stops early; the plunge then finds none either
                    // and aims 30 * S straight ahead.
                    if (t == null) break;
                }
                TurnTo(Foot(t), 200f, dt);
                // Hover height is raised by 1.4, and the approach speed falls from 26 to 6 (times
                // S) over the 2.4 s.
                FlyTo(new Vector3(back.x, groundY + HoverH * 1.4f, back.z), Mathf.Lerp(26f, 6f, q) * S, dt, true);
                flapRate = Mathf.Lerp(2.5f, 1.2f, q);
                flapAmp = 55f;
                headLook = Aim(t);
                Aura(q, beam);
                // Motes drawn in toward her.
                int em = Mathf.RoundToInt(dt * (20f + 60f * q) + Random.value);
                for (int i = 0; i < em; i++)
                {
                    var p = C + Random.onUnitSphere * (Random.Range(10f, 20f) * S);
                    Glyphs.Line(p, Vector3.Lerp(p, C, 0.7f), 0.12f * S, Pal.A(MoPal.GoldHot, 0.55f), 0.07f, true);
                }
                // About eight rings a second on average, whatever the frame rate.
                if (Random.value < dt * 8f)
                    Fx.Ring(C, Random.rotation, 1f * S, (6f + 6f * q) * S, 0.3f,
                        Pal.A(MoPal.Gold, 0.5f), true, true);
                Vfx.Light(C, MoPal.Gold, 30f * S, 2f + 6f * q, 0f, 0f);
                ScreenFx.Shake(0.1f + 0.3f * q, 0.1f);
                yield return null;
            }
            Ultimate.End(cast);
            // After the charge, steadfastness is set again at ten seconds for the plunge.
            Combat.Steadfast(u, 10f);

            // -- the plunge: wings folded, straight at the target ------------------------------
            if (t == null || t.unit == null || t.Dead) t = Nearest();
            UnityEngine.Vector3 lastC = C;
            // With no foe she dives at a point 30 * S straight ahead.
            var hitAt = t != null ? Aim(t) : C + fwd * (30f * S);
            ScreenFx.Wash(MoPal.GoldHot, 0.25f, 0.01f, 0.05f, 0.2f);
            VfxKit.CondensationRing(C, toT, 2f * S, 12f * S);
            calls.Play(KaijuCue.MothraRoar, C, 0.1f, 1f);
            for (float tt = 0f; tt < 2f; )
            {
                float dt = Time.deltaTime;
                tt += dt;
                // A dead target leaves her diving at the place it was last aimed at.
                if (t != null && t.unit != null && !t.Dead) hitAt = Aim(t);
                TurnTo(hitAt, 900f, dt);
                var y = FlyTo(hitAt, 150f * S, dt, true);
                flapRate = 0f;
                wingFold = 0.6f;
                Aura(1f, beam);
                Glyphs.Line(lastC, C, 3.2f * S, Pal.A(beam ? new Color(1f, 0.55f, 0.15f) : MoPal.Gold, 0.8f), 0.7f, true);
                Glyphs.Line(lastC, C, 1.1f * S, Pal.A(Color.white, 0.9f), 0.4f, true);
                Rush(lastC, C);
                lastC = C;
                // The plunge ends on time (2 s) or when FlyTo's returned value drops under 3 * S,
                // widened by the girth of a Titan target; either way the burst follows.
                if (y < 3f * S + (t != null && t.Giant ? KaijuOps.Girth(t) : 0f)) break;
                yield return null;
            }

            // -- the burst: the nova where she arrived -------------------------------------
            var at = C;
            var ground = OnGround(at);
            ScreenFx.Hitstop(0.25f, 0.02f);
            Sfx.Cue(KaijuCue.PowerBlast, at, 1f);
            Anime.Divine(at, ground, S, MoPal.Gold, MoPal.GoldHot);
            Fx.Blast(ground, NovaR, 60f);
            KaijuWorld.Hit(ground, NovaR * 0.6f, 140f, Vector3.down, Harm.Fire, Blow.Crush);
            var list = Ultimate.Around(u, at, NovaR);
            for (int i = 0; i < list.Count; i++)
            {
                var f = list[i];
                var away = Ultimate.Mid(f) - at;
                away.y = 0f;
                if (f.Giant)
                {
                    Ultimate.Strike(this, u, f, 0f, Vector3.zero);
                    Afire.On(u, f, 5f, beam ? BlastKind.Plasma : BlastKind.Fire, 0f, 0f);
                    // A Titan is flung by the blast rather than struck down.
                    if (!f.Dead) Flung.Send(f, away, 42f * S, 16f * S, 1.2f);
                    continue;
                }
                // A fighter caught in the nova: struck, burned, thrown.
                Ultimate.Strike(this, u, f, 4000f, Ultimate.Throw(at, f, 40f, 24f));
                Afire.On(u, f, 5f, BlastKind.Plasma, 0f, 30f);
            }

            // The burst is her end.
            Combat.Unsteadfast(u);
            ultDust = true;
            ultOn = false;
            hp = 0f;
            invulnUntil = 0f;
            BeginDeath();
        }

        /// The glow around Mothra: her light, the glints off her wings, and embers and
        /// smoke when she is burning.
        private void Aura(float q, bool burning)
        {
            Glyphs.Glow(C, 2.0f * S, (5f + 7f * q) * S, Pal.A(MoPal.Gold, 0.25f + 0.35f * q));
            Glyphs.Glow(C, 1.0f * S, (2.5f + 3f * q) * S, Pal.A(MoPal.GoldHot, 0.4f + 0.4f * q));
            if (Random.value < 0.8f) Shed(2, 0.5f, Vector3.up * S);
            // A glint per wing grows likelier with q, from a 30% to a 70% chance each frame.
            for (int w = 0; w < 4; w++)
                if (Random.value < 0.3f + 0.4f * q)
                    Glyphs.Glow(WingPoint(w, Random.Range(0.3f, 1f)), 0.6f * S, 2.4f * S,
                        Pal.A(MoPal.Gold, 0.4f), 0.06f);
            if (burning && Random.value < 0.8f)
            {
                Fx3D.Embers(C + Random.insideUnitSphere * (2f * S), 3, 2f * S, false);
                Fx3D.Puff(C + Random.insideUnitSphere * (1.5f * S), Vector3.up * (3f * S), 1f * S,
                    2.6f * S, 0.4f,
                    new Color(1f, 0.5f, 0.15f),
                    new Color(0.3f, 0.1f, 0.04f), true);
            }
        }

        /// A few quick streaks behind the plunge.
        private void Rush(Vector3 from, Vector3 to)
        {
            var d = to - from;
            // A frame with no movement gives no direction to normalize, so it draws no streaks.
            if (d.sqrMagnitude < 1e-4f) return;
            for (int i = 0; i < 3; i++)
            {
                var p = C + Random.insideUnitSphere * (4f * S);
                Glyphs.Line(p, p - d.normalized * (Random.Range(6f, 14f) * S), 0.08f * S,
                    Pal.A(Color.white, 0.6f), 0.06f, true);
            }
        }

        private void FlightClashPose(Vector3 front, float strain)
        {
            TurnTo(front, 200f, Time.deltaTime);
            flapRate = 2.6f;
            flapAmp = 55f + 10f * strain;
            headBusy = true;
            headLook = front;
            Aura(0.7f + 0.3f * strain, false);
        }

        private void FlightPlace(Vector3 at, Vector3 face, float st)
        {
            // Only the ground position is taken from at; its height goes to alt, floored at 0.5
            // above ground.
            pos = new Vector3(at.x, pos.y, at.z);
            alt = Mathf.Max(0.5f, at.y - groundY);
            flyVel = Vector3.zero;
            var f = face;
            f.y = 0f;
            if (f.sqrMagnitude > 1e-4f) TurnTo(pos + f * 10f, 500f, Time.deltaTime);
            headBusy = true;
            // A negative st drops her to a slow, shallow beat with no aura.
            if (st >= 0f)
            {
                flapRate = Mathf.Lerp(2.2f, 3.2f, st);
                flapAmp = 60f;
                headLook = at + face * 10f;
                Aura(0.8f + 0.2f * st, false);
            }
            else
            {
                flapRate = 0.2f;
                flapAmp = 12f;
            }
        }

        private IEnumerator FlightClashed(UltCast cast)
        {
            while (cast.clash != null && !cast.clash.Over && !dying && !dead) yield return null;
            ultOn = false; ultDust = true; Combat.Unsteadfast(u); invulnUntil = 0f;
            // If she is already dying or dead, her death is not started again.
            if (!dying && !dead) { hp = 0f; BeginDeath(); }
        }

        /// After the ultimate she does not leave a body: she vanishes into gold dust.
        private IEnumerator Dusted()
        {
            var c = C;
            Vanish();
            // Ninety sparks burst outward from where she stood, lifted by 2 * S.
            for (int i = 0; i < 90; i++)
            {
                var p = c + Random.insideUnitSphere * (5f * S);
                Chunks.Emit(ChunkKind.Spark, p, (p - c) * Random.Range(0.4f, 1.2f)
                    + Vector3.up * (2f * S) + Random.insideUnitSphere * S,
                    Random.value < 0.7f ? MoPal.Gold : MoPal.GoldHot, MoPal.GoldDeep, 0.16f * S, 0.04f * S,
                    Random.Range(1.6f, 3.2f), -0.4f, 0.6f, groundY - 50f);
            }
            for (int i = 0; i < 8; i++)
                Fx3D.Puff(c + Random.insideUnitSphere * (3f * S), Random.insideUnitSphere * (2f * S) + Vector3.up * S,
                    2f * S, 6f * S, 2.4f, MoPal.Gold, new Color(0.5f, 0.4f, 0.25f), true);
            // The coroutine ends 0.3 s after she vanishes.
            for (var e = Wait(0.3f); e.MoveNext();)
                yield return null;
        }

        // =====================================================================
        // THE SKY HOLD - while a flying kaiju holds her, her body is posed by it:
        // it writes her place, heading, pitch and roll, and where her legs strike.
        // =====================================================================
        internal bool SkyReady => Fighting && !busy && downT <= 0f && !held && !gone;

        internal bool SkyHeld => skyHeld && Fighting;

        /// Take her, or proceed (self) toward being held.
        internal bool SkyHold(bool self)
        {
            // A self call only refreshes the hold flags; only an outside take interrupts her,
            // starts SkyHeldOn and binds her.
            if (!Fighting || gone) return false;
            if (!self)
            {
                // Combat.May can refuse the take.
                if (!Combat.May(u)) return false;
                Interrupt();
            }
            // The takeoff call plays only when she leaves the ground.
            if (grounded) { grounded = false; calls.Play(KaijuCue.Takeoff, C, 1.6f, 0.85f); }
            skyHeld = true;
            inSky = true;
            skyAt = Time.time;
            // The hold starts once it is flagged: its first step runs at once and would otherwise
            // find nothing held.
            if (!self)
            {
                StartCoroutine(Run(SkyHeldOn()));
                Combat.Bind(u, Combat.Kind.Sky);
            }
            return true;
        }

        private IEnumerator SkyHeldOn()
        {
            // The hold lapses by itself once skyAt goes a full second without a refresh. SkyPose
            // and a self SkyHold both refresh it, so a holder must pose her at least once a
            // second.
            while (skyHeld && Fighting && Time.time - skyAt < 1f) { inSky = true; yield return null; }
            skyHeld = false;
        }

        /// The holder's pose for her: chest position in world, yaw, roll, pitch off level,
        /// how much she flies and flaps, how far her legs strike, and where they strike at.
        internal void SkyPose(Vector3 chest, float yawDeg, float rollDeg, float pitchDeg, float fly,
            float flap, float strike, Vector3 strikeAt)
        {
            // Poses are ignored once the hold has lapsed or been released.
            if (!skyHeld) return;
            skyAt = Time.time;
            inSky = true; grounded = false;
            Place(chest);
            yaw = yawDeg;
            poseOwn = true;
            // fly 0 pitches her 34 degrees and fly 1 only 6, before pitchDeg is added.
            pitchAdd = Mathf.Lerp(34f, 6f, fly) + pitchDeg;
            // The bank is the roll with its whole turns taken off.
            var turns = Mathf.Floor(Mathf.Abs(rollDeg) / 360f) * 360f * Mathf.Sign(rollDeg);
            // The roll keeps its sign but loses its whole turns: 400 gives a bank of 40 and -730
            // gives -10. The clamp never bites, since the remainder is already inside one turn.
            bankAdd = Mathf.Clamp(rollDeg - turns, -360f, 360f);
            flapRate = Mathf.Lerp(1.6f, 3.2f, flap);
            flapAmp = Mathf.Lerp(44f, 56f, flap);
            flapMid = -8f;
            wingFold = 0f; wingHold = 0f; headBusy = true;
            headLook = strikeAt;
            frontFree = true;
            // The front legs reach from their rest toward where she strikes.
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                var rest = joint[0] + bodyQ * (new Vector3(side * 1.8f, 1.2f, 1.5f) * S);
                var strikeDir = (strikeAt - C).normalized;
                // strike 0 keeps the leg at rest; strike 1 puts it 4.5 * S from her centre toward
                // strikeAt.
                legAim[s] = Vector3.Lerp(rest, C + strikeDir * (4.5f * S), strike);
                legDir[s] = Vector3.Slerp(bodyQ * new Vector3(0f, 0.8f, 0.6f), strikeDir, strike);
                legW[s] = 1f; legSnap[s] = strike;
            }
            // The wing trails are on while she strikes, and off otherwise.
            if (strike > 0.5f) { TrailOn(0); TrailOn(1); }
            else StopTrails();
        }

        /// <summary>
        /// A release keeps her invulnerability and does not knock her; SkyFall clears the one and
        /// does the other.
        /// </summary>
        internal void SkyRelease()
        {
            skyHeld = false; poseOwn = false; frontFree = false;
            StopTrails();
        }

        /// The hold broke: she falls, knocked along <paramref name="dir"/>.
        internal void SkyFall(Vector3 dir)
        {
            skyHeld = false; poseOwn = false; frontFree = false;
            invulnUntil = 0f;
            Knock(dir);
        }

        /// A taunt refocuses her on whoever made it.
        internal void TauntedBy(UnitRef by)
        {
            // A taunt outside a fight is ignored.
            if (Fighting) target = by;
        }
    }
}
