/*
 * Runs a one-shot slow-motion showdown before a battle. Consider is polled: it picks the closest
 * eligible pair of enemy fighters, adds nearby ready units, and spawns a RoarCinema whose Setup
 * takes control of each unit, gives each one an off-screen camera and slows time. LateUpdate then
 * moves through four timed phases each frame: solo line-up, hold, staggered roars, and eye
 * close-ups. It poses the units, fires roars and bursts, and places the cameras. OnGUI draws the
 * camera feeds over a black screen, first one at a time and then as a split grid. Finish is the
 * single teardown: it restores time scale, releases the units and frees the cameras and textures.
 * The static active and done fields allow one live showdown and one try per battle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Lives on its own GameObject created by Consider. The instance owns its cameras and render
    /// textures until Finish destroys that object.
    /// </summary>
    internal sealed class RoarCinema : MonoBehaviour
    {
        /// <summary>
        /// True from a successful Setup until Finish clears the static instance.
        /// </summary>
        public static bool Active { get { return active != null; } }
        /// <summary>
        /// True once this battle's showdown has had its try.
        /// </summary>
        internal static bool Tried { get { return done; } }

        /// <summary>
        /// The running instance, or null. Finish restores time scale and clears this only while it
        /// still points at the finishing instance.
        /// </summary>
        static RoarCinema active;
        /// <summary>
        /// Set before the instance is created, so a failed Setup still uses up the battle's try. It
        /// is cleared only when Consider sees no battle running.
        /// </summary>
        static bool done;

        /// <summary>
        /// Per-unit state for one showdown: its side, its slot in the line-up, its tint, its camera
        /// and render target, and its roar and effect timers.
        /// </summary>
        sealed class Member
        {
            public UnitRef u;
            /// <summary>
            /// 0 for the anchor and anyone who is not its enemy, 1 for the anchor's enemies.
            /// </summary>
            public int team;
            /// <summary>
            /// Index after the team sort. It sets the member's solo slot, its roar delay and which
            /// side its wide shot leans to.
            /// </summary>
            public int order;
            public Color col;
            public Camera cam;
            public RenderTexture rt;
            /// <summary>
            /// Latches when this member's delayed roar fires, so Roar runs once per member.
            /// </summary>
            public bool roared;
            /// <summary>
            /// Countdown in scaled seconds to the member's next Burst; it starts at 0, so the first
            /// burst comes right after the roar.
            /// </summary>
            public float fxT;
        }

        readonly List<Member> cast = new List<Member>();
        /// <summary>
        /// Unscaled time at Setup. All phase times are measured from here, so slow motion does not
        /// stretch the sequence.
        /// </summary>
        float born;
        /// <summary>
        /// Time scale found at Setup. Both slow-motion speeds are multiplied by it and Finish puts
        /// it back.
        /// </summary>
        float prevScale = 1f;
        /// <summary>
        /// Unscaled seconds per solo shot; Setup recomputes it from the cast size.
        /// </summary>
        float Solo = 0.62f;

        /// <summary>
        /// Upper bound on picked units, counting the lead pair.
        /// </summary>
        const int MaxCast = 10;

        /// <summary>
        /// Unscaled time when Consider first saw the battle running, or -1 outside battle. It
        /// drives the 0.8 s settle delay.
        /// </summary>
        static float battleSince = -1f;

        /// <summary>
        /// A unit qualifies only if it exists, is alive, is free per Combat.Free, and its own
        /// component says it can be directed. The first component present decides; a unit with none
        /// of them is refused.
        /// </summary>
        static bool Ready(UnitRef o)
        {
            if (o == null || o.unit == null || o.Dead || !Combat.Free(o)) return false;
            if (o.beast != null) return o.beast.Ready;
            if (o.hydra != null) return o.hydra.Free;
            if (o.mech != null) return o.mech.CinemaReady;
            if (o.orga != null) return o.orga.CinemaReady;
            if (o.levi != null) return o.levi.CinemaReady;
            if (o.gigan != null) return o.gigan.CinemaReady;
            if (o.mothra != null) return o.mothra.CinemaReady;
            if (o.sgod != null) return o.sgod.CinemaReady;
            if (o.bio != null) return o.bio.CinemaReady;
            return o.dest != null && o.dest.CinemaReady;
        }

        /// <summary>
        /// Gates in order: battle running, one try per battle, nothing active, showdown setting not
        /// turned off, 0.8 s since battle start, and Combat.CinemaFree. Only then does it look for
        /// a lead pair.
        /// </summary>
        internal static void Consider()
        {
            // Leaving battle rearms the try and the settle timer for the next battle.
            if (!Game.BattleRunning) { done = false; battleSince = -1f; return; }
            if (battleSince < 0f) battleSince = Time.unscaledTime;
            if (done || active != null) return;
            if (Plugin.Showdowns != null && !Plugin.Showdowns.Value) return;
            if (Time.unscaledTime - battleSince < 0.8f) return;
            if (!Combat.CinemaFree) return;
            List<UnitRef> pool = new List<UnitRef>();
            List<UnitRef> all = Game.Units;
            for (int i = 0; i < all.Count; i++) if (Ready(all[i])) pool.Add(all[i]);
            // Copy of every ready unit, so a needy unit dropped just below can still join later as
            // an extra.
            List<UnitRef> raws = new List<UnitRef>(pool);
            // Drops each needy unit that has no enemy partner among the ready units; fewer than
            // two survivors means no showdown this poll.
            pool.RemoveAll(delegate (UnitRef o) { return Needy(o) && !pool.Exists(delegate (UnitRef g) { return Partners(o, g); }); });
            if (pool.Count < 2) return;
            // Tightest rival pair gets the lead shots.
            UnitRef a = null, b = null;
            // The first match under 180 is taken even if it is past this 140, because a == null
            // skips the tightness test; later matches must beat it.
            float tight = 140f;
            for (int i = 0; i < pool.Count; i++)
                for (int j = 0; j < pool.Count; j++)
                    if (Needy(pool[i]) && Partners(pool[i], pool[j]))
                    {
                        float d = Hydra.Flat(Behemoth.Foot(pool[i]), Behemoth.Foot(pool[j]));
                        if (d < 180f && (a == null || d < tight)) { tight = d; a = pool[i]; b = pool[j]; }
                    }
            // The plain-pair fallback below needs a strict distance under 140.
            if (a == null) tight = 140f;
            // Runs only when no needy pair was found. Starting j at i + 1 checks each unordered
            // pair once, and both units must be non-needy enemies.
            for (int i = 0; i < pool.Count && a == null; i++)
                for (int j = i + 1; j < pool.Count; j++)
                    if (pool[i].IsEnemyOf(pool[j]) && !Needy(pool[i]) && !Needy(pool[j]))
                    {
                        float d = Hydra.Flat(Behemoth.Foot(pool[i]), Behemoth.Foot(pool[j]));
                        if (d < tight) { tight = d; a = pool[i]; b = pool[j]; }
                    }
            if (a == null) return;
            // Midpoint of the two feet; the extras are ranked and limited by their flat distance
            // from it.
            Vector3 mid = (Behemoth.Foot(a) + Behemoth.Foot(b)) * 0.5f;
            pool = raws;
            pool.Remove(a); pool.Remove(b);
            pool.Sort(delegate (UnitRef x, UnitRef y)
            {
                return Hydra.Flat(Behemoth.Foot(x), mid).CompareTo(Hydra.Flat(Behemoth.Foot(y), mid));
            });
            List<UnitRef> picked = new List<UnitRef> { a, b };
            // Nearest extras first, each within 260 of the midpoint, until MaxCast is reached;
            // that allows at most eight besides the pair.
            for (int i = 0; i < pool.Count && picked.Count < MaxCast; i++)
                if (Hydra.Flat(Behemoth.Foot(pool[i]), mid) < 260f) picked.Add(pool[i]);
            // The pruning of needy units without a partner is repeated only when no extra got in.
            if (picked.Count < 3)
                for (int pass = 0; pass < 3; pass++)
                    picked.RemoveAll(delegate (UnitRef o) { return Needy(o) && !picked.Exists(delegate (UnitRef g) { return Partners(o, g); }); });
            // Both leads must survive the pruning or nothing is started.
            if (picked.Count < 2 || !picked.Contains(a) || !picked.Contains(b)) return;
            // Marked before creating the object, so a refusal inside Setup still counts as this
            // battle's try.
            done = true;
            GameObject go = new GameObject("TAE_Showdown");
            RoarCinema c = go.AddComponent<RoarCinema>();
            // A Setup that reached Finish has already destroyed the object, so it is destroyed
            // here only when Finish did not run.
            if (!c.Setup(a, picked) && !c.finished) Destroy(go);
        }


        /// <summary>
        /// Units with any of these seven components may lead only against an enemy accepted by
        /// Partners. Other units may pair with any enemy, but only in the fallback search.
        /// </summary>
        static bool Needy(UnitRef o)
        {
            return o.orga != null || o.gigan != null || o.levi != null || o.mothra != null || o.sgod != null || o.bio != null || o.dest != null;
        }

        /// <summary>
        /// Needs two distinct enemies. The rules are tried in a fixed order, and the first rule
        /// that names either side's component decides. For example, dest against beast is true at
        /// the first test, while two hydras fall to the last line and get false.
        /// </summary>
        static bool Partners(UnitRef o, UnitRef g)
        {
            if (o == null || g == null || object.ReferenceEquals(o, g) || !o.IsEnemyOf(g)) return false;
            if (o.dest != null) return g.beast != null || g.hydra != null || g.bio != null || g.sgod != null || g.mech != null || g.mothra != null || g.orga != null;
            if (g.dest != null) return o.beast != null || o.hydra != null || o.bio != null || o.sgod != null || o.mech != null || o.mothra != null || o.orga != null;
            if (o.bio != null) return g.beast != null || g.hydra != null || g.sgod != null || g.mech != null;
            if (g.bio != null) return o.beast != null || o.hydra != null || o.sgod != null || o.mech != null;
            if (o.sgod != null) return g.beast != null || g.hydra != null || g.mech != null || g.gigan != null || g.mothra != null;
            if (g.sgod != null) return o.beast != null || o.hydra != null || o.mech != null || o.gigan != null || o.mothra != null;
            if (o.mothra != null) return g.gigan != null || g.hydra != null || g.beast != null;
            if (g.mothra != null) return o.gigan != null || o.hydra != null || o.beast != null;
            if (o.orga != null) return g.beast != null;
            if (o.beast != null) return g.orga != null;
            if (o.gigan != null) return g.levi != null;
            return o.levi != null && g.gigan != null;
        }

        /// <summary>
        /// Multiplier for every camera distance and offset in Place. Some kinds add a fixed factor
        /// to their own Scale: a bio with Scale 2 gives 2.4, so its cameras sit 20% farther out.
        /// Units with no listed component get 1.
        /// </summary>
        static float ScaleOf(UnitRef o)
        {
            if (o.beast != null) return o.beast.Scale;
            if (o.hydra != null) return o.hydra.Scale;
            if (o.mech != null) return o.mech.Scale;
            if (o.orga != null) return o.orga.Scale * 1.15f;
            if (o.levi != null) return o.levi.Scale * 0.8f;
            if (o.gigan != null) return o.gigan.Scale * 1.05f;
            if (o.mothra != null) return o.mothra.Scale * 0.7f;
            if (o.sgod != null) return o.sgod.Scale;
            if (o.bio != null) return o.bio.Scale * 1.2f;
            if (o.dest != null) return o.dest.Scale;
            return 1f;
        }

        /// <summary>
        /// Tint for the panels and the eye glow. A mech, or a unit with none of these components,
        /// gets the last colour.
        /// </summary>
        static Color ColorOf(UnitRef o)
        {
            if (o.beast != null) return new Color(0.25f, 0.8f, 1f);
            if (o.hydra != null) return new Color(0.82f, 0.95f, 0.2f);
            if (o.orga != null) return Orga.CinemaColor;
            if (o.gigan != null) return Gigan.CinemaColor;
            if (o.mothra != null) return Mothra.CinemaColor;
            if (o.bio != null) return Biollante.CinemaColor;
            if (o.sgod != null) return SpaceGodzilla.CinemaColor;
            if (o.dest != null) return Destoroyah.CinemaColor;
            if (o.levi != null) return Leviathan.CinemaColor;
            return new Color(1f, 0.3f, 0.75f);
        }

        /// <summary>
        /// Asks the unit to hand itself over to direction; on false, Setup leaves it out of the
        /// cast. Release is the counterpart that Finish calls for every member.
        /// </summary>
        static bool Hold(UnitRef o)
        {
            if (o.beast != null) return o.beast.Direct();
            if (o.hydra != null) return o.hydra.Direct();
            if (o.mech != null) return o.mech.CinemaHold();
            if (o.orga != null) return o.orga.CinemaHold();
            if (o.levi != null) return o.levi.CinemaHold();
            if (o.gigan != null) return o.gigan.CinemaHold();
            if (o.mothra != null) return o.mothra.CinemaHold();
            if (o.sgod != null) return o.sgod.CinemaHold();
            if (o.bio != null) return o.bio.CinemaHold();
            return o.dest != null && o.dest.CinemaHold();
        }

        static void Release(UnitRef o)
        {
            // A unit whose object is already gone is skipped.
            if (o == null || o.unit == null) return;
            if (o.beast != null) { o.beast.Undirect(); return; }
            if (o.hydra != null) { o.hydra.Undirect(); return; }
            if (o.mech != null) { o.mech.CinemaRelease(); return; }
            if (o.orga != null) { o.orga.CinemaRelease(); return; }
            if (o.levi != null) { o.levi.CinemaRelease(); return; }
            if (o.gigan != null) { o.gigan.CinemaRelease(); return; }
            if (o.mothra != null) { o.mothra.CinemaRelease(); return; }
            if (o.sgod != null) { o.sgod.CinemaRelease(); return; }
            if (o.bio != null) { o.bio.CinemaRelease(); return; }
            if (o.dest != null) o.dest.CinemaRelease();
        }

        /// <summary>
        /// A member counts only while alive and while its component reports Fighting. This gates
        /// Alive, Centroid and each member's per-frame work in LateUpdate.
        /// </summary>
        static bool On(UnitRef o)
        {
            if (o == null || o.unit == null || o.Dead) return false;
            if (o.beast != null) return o.beast.Fighting;
            if (o.hydra != null) return o.hydra.Fighting;
            if (o.mech != null) return o.mech.Fighting;
            if (o.orga != null) return o.orga.Fighting;
            if (o.levi != null) return o.levi.Fighting;
            if (o.gigan != null) return o.gigan.Fighting;
            if (o.mothra != null) return o.mothra.Fighting;
            if (o.sgod != null) return o.sgod.Fighting;
            if (o.bio != null) return o.bio.Fighting;
            return o.dest != null && o.dest.Fighting;
        }

        /// <summary>
        /// Hydra has no single pose call: it turns the body, then drives the heads, with intensity
        /// forced to 1 while roaring.
        /// </summary>
        static void Pose(UnitRef o, Vector3 look, float snarl, bool roaring)
        {
            if (o.beast != null) { o.beast.CinemaPose(look, snarl, roaring); return; }
            if (o.hydra != null) { o.hydra.Face(look); o.hydra.DirectHeads(look, roaring ? 1f : snarl, roaring); return; }
            if (o.mech != null) { o.mech.CinemaPose(look, snarl, roaring); return; }
            if (o.orga != null) { o.orga.CinemaPose(look, snarl, roaring); return; }
            if (o.levi != null) { o.levi.CinemaPose(look, snarl, roaring); return; }
            if (o.gigan != null) { o.gigan.CinemaPose(look, snarl, roaring); return; }
            if (o.mothra != null) { o.mothra.CinemaPose(look, snarl, roaring); return; }
            if (o.sgod != null) { o.sgod.CinemaPose(look, snarl, roaring); return; }
            if (o.bio != null) { o.bio.CinemaPose(look, snarl, roaring); return; }
            if (o.dest != null) o.dest.CinemaPose(look, snarl, roaring);
        }

        static void Roar(UnitRef o)
        {
            if (o.beast != null) { o.beast.CinemaRoar(); return; }
            if (o.hydra != null) { o.hydra.CinematicRoar(); return; }
            if (o.mech != null) { o.mech.CinemaRoar(); return; }
            if (o.orga != null) { o.orga.CinemaRoar(); return; }
            if (o.levi != null) { o.levi.CinemaRoar(); return; }
            if (o.gigan != null) { o.gigan.CinemaRoar(); return; }
            if (o.mothra != null) { o.mothra.CinemaRoar(); return; }
            if (o.sgod != null) { o.sgod.CinemaRoar(); return; }
            if (o.bio != null) { o.bio.CinemaRoar(); return; }
            if (o.dest != null) o.dest.CinemaRoar();
        }

        /// <summary>
        /// A mech matches no branch here, so it gets no repeated burst.
        /// </summary>
        static void Burst(UnitRef o)
        {
            if (o.beast != null) { o.beast.CinemaBurst(); return; }
            if (o.hydra != null) { Behemoth.HydraBurst(o.hydra); return; }
            if (o.orga != null) { o.orga.CinemaBurst(); return; }
            if (o.levi != null) { o.levi.CinemaBurst(); return; }
            if (o.gigan != null) { o.gigan.CinemaBurst(); return; }
            if (o.mothra != null) { o.mothra.CinemaBurst(); return; }
            if (o.sgod != null) { o.sgod.CinemaBurst(); return; }
            if (o.bio != null) { o.bio.CinemaBurst(); return; }
            if (o.dest != null) o.dest.CinemaBurst();
        }

        static Vector3 Body(UnitRef o)
        {
            // The centre of the beast, not the ground under it.
            return Behemoth.Aim(o);
        }

        /// <summary>
        /// Target point for the phase 2 close-up. A mech uses its mouth raised by 0.6 of its scale;
        /// anything unmatched uses the body centre.
        /// </summary>
        static Vector3 Face(UnitRef o)
        {
            if (o.beast != null) return o.beast.HeadPoint;
            if (o.hydra != null) return o.hydra.HeadPoint(o.hydra.AnyHead());
            if (o.mech != null) return o.mech.RoarMouth + Vector3.up * (0.6f * o.mech.Scale);
            if (o.orga != null) return o.orga.CinemaFace;
            if (o.levi != null) return o.levi.CinemaFace;
            if (o.gigan != null) return o.gigan.CinemaFace;
            if (o.mothra != null) return o.mothra.CinemaFace;
            if (o.sgod != null) return o.sgod.CinemaFace;
            if (o.bio != null) return o.bio.CinemaFace;
            if (o.dest != null) return o.dest.CinemaFace;
            return Body(o);
        }

        /// <summary>
        /// Supplies the point and the outward direction for the final eye shot. An unmatched unit
        /// falls back to the body centre looking along world forward.
        /// </summary>
        static void Eye(UnitRef o, out Vector3 eye, out Vector3 outward)
        {
            if (o.beast != null) { o.beast.CinemaEye(out eye, out outward); return; }
            if (o.hydra != null) { o.hydra.EyeView(out eye, out outward); return; }
            if (o.mech != null) { o.mech.EyeView(out eye, out outward); return; }
            if (o.orga != null) { o.orga.EyeView(out eye, out outward); return; }
            if (o.levi != null) { o.levi.EyeView(out eye, out outward); return; }
            if (o.gigan != null) { o.gigan.EyeView(out eye, out outward); return; }
            if (o.mothra != null) { o.mothra.EyeView(out eye, out outward); return; }
            if (o.sgod != null) { o.sgod.EyeView(out eye, out outward); return; }
            if (o.bio != null) { o.bio.EyeView(out eye, out outward); return; }
            if (o.dest != null) { o.dest.EyeView(out eye, out outward); return; }
            eye = Body(o);
            outward = Vector3.forward;
        }

        /// <summary>
        /// Returns true only once time is slowed and both sides have members. After the cinematic
        /// slot is reserved, every failure hands it back, either directly or through Finish.
        /// </summary>
        bool Setup(UnitRef anchor, List<UnitRef> picked)
        {
            if (!Combat.TryCinematic(12f)) return false;
            Camera src = ScreenFx.Cam;
            // The member cameras copy this camera's settings, so without it the reservation is
            // returned at once.
            if (src == null) { Combat.CinematicDone(); return false; }
            active = this;
            born = Time.unscaledTime;
            // Runs before timeScale is read, so prevScale stores the scale as EndHitstopNow leaves
            // it.
            ScreenFx.EndHitstopNow();
            // A scale at or near zero is stored as 1, so the restored value and the slow-motion
            // multipliers are not frozen.
            prevScale = Time.timeScale > 0.01f ? Time.timeScale : 1f;
            // Render textures shrink for larger casts. For example, 1920x1080 with seven members
            // gives 1152x648 per texture; neither side goes below 64 pixels.
            float scale = picked.Count <= 4 ? 1f : (picked.Count <= 6 ? 0.75f : 0.6f);
            try
            {
                foreach (UnitRef o in picked)
                {
                    // Units that refuse Hold are skipped, so the cast can be smaller than picked
                    // and can end up with only one side; that is checked below.
                    if (!Hold(o)) continue;
                    Combat.CastIn(o);
                    Member m = new Member { u = o, team = ReferenceEquals(o, anchor) || !o.IsEnemyOf(anchor) ? 0 : 1, col = ColorOf(o) };
                    GameObject go = new GameObject("TAE_ShowdownCam");
                    go.transform.SetParent(transform, false);
                    m.cam = go.AddComponent<Camera>();
                    m.cam.CopyFrom(src);
                    m.rt = new RenderTexture(Mathf.Max(64, (int)(Screen.width * scale)), Mathf.Max(64, (int)(Screen.height * scale)), 24);
                    m.cam.targetTexture = m.rt;
                    m.cam.allowHDR = false;
                    m.cam.allowMSAA = false;
                    m.cam.useOcclusionCulling = false;
                    m.cam.nearClipPlane = 0.1f;
                    // Left off here; LateUpdate enables it only after placing it.
                    m.cam.enabled = false;
                    cast.Add(m);
                }
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("showdownSetup", "Showdown unavailable: " + ex);
                // Finish also releases the units already held and destroys this object.
                Finish();
                return false;
            }
            // Needs at least one member from each side.
            bool foe = false, ally = false;
            foreach (Member m in cast) { if (m.team == 0) ally = true; else foe = true; }
            if (!ally || !foe) { Finish(); return false; }
            // Two banks, one per side.
            cast.Sort(delegate (Member x, Member y) { return x.team.CompareTo(y.team); });
            // Team 0 gets the lower orders. List.Sort is not stable, so order within a team need
            // not follow the picked list.
            for (int i = 0; i < cast.Count; i++) cast[i].order = i;
            // Up to four members get 0.62 s each; beyond that it eases toward 0.4 at ten. Seven
            // members give 0.51 s: the line-up ends at 3.57, the roar at 4.27, the eyes at 5.77,
            // the end at 7.22 and the total at 7.42.
            Solo = cast.Count <= 4 ? 0.62f : Mathf.Lerp(0.62f, 0.4f, (cast.Count - 4) / 6f);
            tLine = cast.Count * Solo;
            tRoar = tLine + 0.7f;
            tEyes = tRoar + 1.5f;
            tEnd = tEyes + 1.45f;
            total = tEnd + 0.2f;
            // Each shard holds: x as a fraction of width, y as a fraction of height, size as a
            // fraction of height, and starting angle in degrees.
            for (int i = 0; i < shards.Length; i++)
                shards[i] = new Vector4(UnityEngine.Random.value, UnityEngine.Random.Range(0.1f, 1.1f), UnityEngine.Random.Range(0.008f, 0.035f), UnityEngine.Random.Range(0f, 360f));
            Time.timeScale = 0.12f * prevScale;
            return true;
        }

        float tLine, tRoar, tEyes, tEnd, total;
        readonly Vector4[] shards = new Vector4[18];
        bool finished;

        /// <summary>
        /// Runs once; later calls return at once. OnDestroy passes true so that Destroy is not
        /// called on an object already being destroyed.
        /// </summary>
        void Finish(bool destroying = false)
        {
            if (finished) return;
            finished = true;
            // Only the instance that applied the slow motion puts the old scale back.
            if (active == this) Time.timeScale = prevScale;
            foreach (Member m in cast)
            {
                Release(m.u);
                if (m.cam != null) { m.cam.targetTexture = null; Destroy(m.cam.gameObject); }
                if (m.rt != null) { m.rt.Release(); Destroy(m.rt); }
            }
            cast.Clear();
            Combat.CastClear();
            Combat.CinematicDone();
            if (active == this) active = null;
            if (!destroying) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // If something removes this object without going through Finish, clean up here.
            if (!finished) Finish(true);
        }

        /// <summary>
        /// Number of members on the given side that still pass On.
        /// </summary>
        int Alive(int team) { int n = 0; foreach (Member m in cast) if (m.team == team && On(m.u)) n++; return n; }

        /// <summary>
        /// Mean body centre of a side's present members, or the zero vector if none. Before tEnd an
        /// empty side ends the showdown first, so the zero case can only occur in the last 0.2 s.
        /// </summary>
        Vector3 Centroid(int team)
        {
            Vector3 c = Vector3.zero;
            int n = 0;
            foreach (Member m in cast) if (m.team == team && On(m.u)) { c += Body(m.u); n++; }
            return n > 0 ? c / n : Vector3.zero;
        }

        void LateUpdate()
        {
            if (finished) return;
            float age = Time.unscaledTime - born;
            // Ends on battle end, on reaching total, or when a side has no present member before
            // tEnd. After tEnd, losses no longer stop the final fade.
            if (!Game.BattleRunning || age >= total || (age < tEnd && (Alive(0) == 0 || Alive(1) == 0)))
            {
                Finish();
                return;
            }
            // 0.12 of the stored speed until the roar, then 0.35, applied every frame in case
            // something else changed it.
            Time.timeScale = (age < tRoar ? 0.12f : 0.35f) * prevScale;
            // Phase 0 is the line-up, 1 the hold before the roar, 2 the roar close-up, and 3 the
            // eye shot.
            int phase = age < tLine ? 0 : (age < tRoar ? 1 : (age < tEyes ? 2 : 3));
            // The member whose solo slot this is. With Solo 0.62 and age 1.3 it is order 2; it is
            // capped at the last member.
            int curOrder = Mathf.Min(cast.Count - 1, (int)(age / Solo));
            // Each member looks at the centroid of the other team.
            Vector3 foeC = Centroid(0), allyC = Centroid(1);
            float dt = Time.deltaTime;
            foreach (Member m in cast)
            {
                if (!On(m.u))
                {
                    if (m.cam != null) m.cam.enabled = false;
                    continue;
                }
                Vector3 look = m.team == 0 ? allyC : foeC;
                bool roared = phase >= 2;
                Pose(m.u, look, phase == 1 ? 0.6f : 0.25f, roared);
                // Roars are staggered by order: the member with order 5 roars 0.3 s after tRoar.
                if (roared && !m.roared && age >= tRoar + 0.06f * m.order)
                {
                    m.roared = true;
                    Roar(m.u);
                }
                if (m.roared)
                {
                    // Time.deltaTime is scaled, so at 0.35 speed and a stored scale of 1, bursts
                    // come every 0.12 scaled seconds, about 0.34 s of real time.
                    m.fxT -= dt;
                    if (m.fxT <= 0f) { m.fxT = 0.12f; Burst(m.u); }
                }
                Place(m, look, phase, age);
                // During the line-up only the member on screen renders; from the hold on, every
                // present member's camera runs for the grid.
                m.cam.enabled = phase > 0 || m.order == curOrder;
            }
            if (phase >= 2) ScreenFx.Shake(0.5f, 0.1f);
        }

        void Place(Member m, Vector3 look, int phase, float age)
        {
            float sc = ScaleOf(m.u);
            Vector3 body = Body(m.u);
            // Flattened to horizontal, with world forward as the fallback when the target is
            // straight above or below.
            Vector3 dir = look - body;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // Wide and low first, then on the face, then in close on the eye.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            Transform t = m.cam.transform;
            if (phase <= 1)
            {
                // Progress through this member's own solo slot in phase 0, or through the whole
                // hold in phase 1.
                float onto = phase == 0 ? Mathf.Clamp01((age - m.order * Solo) / Solo) : Mathf.Clamp01((age - tLine) / (tRoar - tLine));
                // The camera pushes in from 17 to 13 times the scale. With scale 1 it starts 17
                // out, 5.95 to the side and 1 below the body, looking up at a point 1 above it.
                float back = Mathf.Lerp(17f, 13f, onto) * sc;
                Vector3 at = body + Vector3.up * (1f * sc);
                // The camera sits on the side facing the opponents; even orders lean right and odd
                // orders left, so the solo shots alternate.
                t.position = at + dir * back + right * (back * 0.35f * (m.order % 2 == 0 ? 1f : -1f)) - Vector3.up * (2f * sc);
                t.rotation = Quaternion.LookRotation(at - t.position, Vector3.up);
                m.cam.fieldOfView = 42f;
                return;
            }
            if (phase == 2)
            {
                float k0 = Mathf.Clamp01((age - tRoar) / (tEyes - tRoar));
                Vector3 face = Face(m.u);
                float reach = Mathf.Lerp(6f, 4.4f, k0) * sc;
                // The small random offset each frame gives a shake scaled to the unit's size.
                t.position = face + dir * reach + right * (1.2f * sc) + Vector3.up * (0.4f * sc) + UnityEngine.Random.insideUnitSphere * (0.06f * sc);
                t.rotation = Quaternion.LookRotation(face - t.position, Vector3.up);
                m.cam.fieldOfView = 36f;
                return;
            }
            float k = Mathf.Clamp01((age - tEyes) / (tEnd - tEyes));
            Vector3 eye, outward;
            Eye(m.u, out eye, out outward);
            if (outward.sqrMagnitude < 0.0001f) outward = dir;
            // Eased by k squared, so the gap closes slowly and then fast: at k = 0.5 it is 2.225
            // times the scale.
            float gap = Mathf.Lerp(2.6f, 1.1f, k * k) * sc;
            t.position = eye + outward.normalized * gap + UnityEngine.Random.insideUnitSphere * (0.02f * sc);
            t.rotation = Quaternion.LookRotation(eye - t.position, Vector3.up);
            m.cam.fieldOfView = 30f;
        }

        /// <summary>
        /// Shared static textures, built on demand by Init and kept across instances.
        /// </summary>
        static Texture2D white, glow;

        /// <summary>
        /// Each texture is checked on its own, so one destroyed elsewhere is rebuilt on the next
        /// repaint.
        /// </summary>
        static void Init()
        {
            if (white == null)
            {
                white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
                white.hideFlags = HideFlags.HideAndDontSave;
            }
            if (glow == null)
            {
                glow = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                glow.hideFlags = HideFlags.HideAndDontSave;
                glow.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float nx = (x + 0.5f) / 64f * 2f - 1f;
                        float ny = (y + 0.5f) / 64f * 2f - 1f;
                        // Alpha is (1 - r) squared, with r the distance from the centre scaled so
                        // the edge midpoints are 1. Halfway out gives 0.25, and the corners are 0.
                        float k = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                        glow.SetPixel(x, y, new Color(1f, 1f, 1f, k * k));
                    }
                glow.Apply();
            }
        }

        /// <summary>
        /// Leaves GUI.color set to c; OnGUI restores the caller's colour at the end.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            if (c.a <= 0.003f) return;
            GUI.color = c;
            GUI.DrawTexture(r, white);
        }

        static void FillTurned(Rect r, Color c, float deg, Vector2 pivot)
        {
            // The matrix is saved and restored, so each rotation affects only this one rectangle.
            Matrix4x4 keep = GUI.matrix;
            GUIUtility.RotateAroundPivot(deg, pivot);
            Fill(r, c);
            GUI.matrix = keep;
        }

        void Panel(Member m, Rect r, float tone, float W, float H, float age)
        {
            if (m.rt == null) return;
            // These are the panel's width and height as fractions of the screen.
            float w = r.width / Mathf.Max(1f, Screen.width), h = Mathf.Min(1f, H / Mathf.Max(1f, Screen.height));
            // Scales the crop so its larger side reaches 1 and it keeps the panel's aspect ratio
            // instead of squashing the image. In two rows of three on 1920x1080, a 742-wide,
            // 540-high cell gives w 0.387 and h 0.5; k is 2, so the crop is the centre 77% by the
            // full height.
            float k = Mathf.Min(1f / h, 1f / Mathf.Max(w, 0.001f));
            w = Mathf.Min(1f, w * k); h = Mathf.Min(1f, h * k);
            Rect crop = new Rect(0.5f - w * 0.5f, 0.5f - h * 0.5f, w, h);
            Color grey = new Color(0.62f, 0.67f, 0.76f);
            Color col = Color.Lerp(Color.white, m.col, 0.75f);
            GUI.color = Color.Lerp(grey, col, tone);
            GUI.DrawTextureWithTexCoords(r, m.rt, crop);
            // Before the roar, panels show grey with a cool grey wash and no streaks.
            if (tone < 0.5f)
            {
                Fill(r, new Color(0.5f, 0.53f, 0.6f, 0.3f * (1f - tone)));
                return;
            }
            Fill(r, new Color(m.col.r, m.col.g, m.col.b, 0.3f * tone));
            // Emulsion that has come off and is falling down the frame, quantised so the picture itself is what jitters.
            for (int s = 0; s < 7; s++)
            {
                // Streak x positions jump twelve times a second while y scrolls smoothly, two and
                // a half sweeps a second.
                float sx = r.x + r.width * Mathf.Repeat(s * 0.137f + Mathf.Floor(age * 12f) * 0.31f * (s + 1), 1f);
                float by = H * Mathf.Repeat(age * 2.5f + s * 0.21f, 1f) - H * 0.4f;
                Fill(new Rect(sx, by, Mathf.Max(1f, W * 0.0015f), H * 0.4f), new Color(1f, 1f, 1f, 0.25f * tone));
            }
        }

        /// <summary>
        /// A black bar tilted 7 degrees and taller than the frame, so its ends stay off screen.
        /// Nine tabs at fixed pseudo-random offsets, alternately at 27 and -13 degrees, make its
        /// edge ragged.
        /// </summary>
        static void Divider(float x, float W, float H)
        {
            float thick = W * 0.016f;
            Vector2 pivot = new Vector2(x, H * 0.5f);
            FillTurned(new Rect(x - thick * 0.5f, -H * 0.2f, thick, H * 1.4f), Color.black, 7f, pivot);
            for (int s = 0; s < 9; s++)
            {
                float by = H * (s / 9f) + H * 0.03f * ((s * 37) % 5);
                float bw = thick * (1.2f + 0.9f * ((s * 53) % 3));
                FillTurned(new Rect(x - bw * 0.5f, by, bw, H * 0.045f), Color.black, 7f + (s % 2 == 0 ? 20f : -20f), new Vector2(x, by));
            }
        }

        void OnGUI()
        {
            // Drawing only on Repaint events keeps each frame from being drawn more than once.
            if (finished || Event.current == null || Event.current.type != EventType.Repaint) return;
            Init();
            // A lower depth draws this over other OnGUI output.
            GUI.depth = -1000;
            Color keep = GUI.color;
            float age = Time.unscaledTime - born;
            float W = Screen.width, H = Screen.height;
            // The black backdrop is the only thing drawn between tEnd and total, giving 0.2 s of
            // black before Finish.
            Fill(new Rect(0, 0, W, H), Color.black);
            int n = cast.Count;
            if (n == 0) { GUI.color = keep; return; }
            if (age < tLine)
            {
                int order = Mathf.Min(n - 1, (int)(age / Solo));
                // Unscaled seconds into the current solo slot.
                float k = age - order * Solo;
                // One at a time, full screen.
                Panel(cast[order], new Rect(0, 0, W, H), 0f, W, H, age);
                for (int i = 0; i < shards.Length; i++)
                {
                    Vector4 sh = shards[i];
                    // Shards drift up by 5% of the height and turn 25 degrees per second of the
                    // slot.
                    float sw = sh.z * H, cy = (sh.y - k * 0.05f) * H;
                    FillTurned(new Rect(sh.x * W, cy, sw * 1.4f, sw), new Color(0.13f, 0.14f, 0.17f, 0.9f), sh.w + k * 25f, new Vector2(sh.x * W, cy));
                }
                // The black sweep covers the last 0.13 s of each slot. With Solo 0.62 it starts
                // 0.49 s in and crosses left to right.
                float whip = (k - (Solo - 0.13f)) / 0.13f;
                if (whip > 0f)
                    FillTurned(new Rect(Mathf.Lerp(-W * 0.7f, W * 1.1f, whip), -H * 0.3f, W * 0.55f, H * 1.6f), Color.black, 10f, new Vector2(W * 0.5f, H * 0.5f));
                // Wash-in from the previous transition, so the first take is not hard straight off the cut either.
                if (k < 0.1f)
                    FillTurned(new Rect(Mathf.Lerp(W * 0.2f, W * 1.2f, k / 0.1f), -H * 0.3f, W * 0.55f, H * 1.6f), Color.black, 10f, new Vector2(W * 0.5f, H * 0.5f));
            }
            else if (age < tEnd)
            {
                // More than five members split into two rows. For seven, the top row has four and
                // the bottom row three, with team 0 first.
                int rows = n > 5 ? 2 : 1;
                int perRow = rows == 1 ? n : (n + 1) / 2;
                float totalH = H;
                H = totalH / rows;
                // Colour comes in over 0.08 s after the roar.
                float tone = age < tRoar ? 0f : Mathf.Clamp01((age - tRoar) / 0.08f);
                // The grid assembles over 0.25 s after the line-up ends.
                float assembly = Mathf.Clamp01((age - tLine) / 0.25f);
                // Rises from 0 to 1 over the last 0.4 s before tEnd.
                float eyesK = (age - (tEnd - 0.4f)) / 0.4f;
                for (int r = 0; r < rows; r++)
                {
                    int from = r == 0 ? 0 : perRow;
                    int count = r == 0 ? perRow : n - perRow;
                    if (count <= 0) continue;
                    float cw = W / count;
                    GUI.BeginGroup(new Rect(0, r * H, W, H));
                    for (int i = 0; i < count; i++)
                    {
                        int idx = from + i;
                        // Panels arrive in turn. With four members, panel 3 appears once assembly
                        // passes 0.45 and is in place by 0.7, about 0.11 s and 0.18 s after the
                        // line-up ends.
                        float arrive = Mathf.Clamp01(assembly * n - idx * 0.6f);
                        if (arrive <= 0f) continue;
                        // Each cell is 16% wider than its slot, overlapping its neighbours under
                        // the dividers; it slides up from 8% of the row height as it arrives.
                        Rect cell = new Rect(i * cw - cw * 0.08f, (1f - arrive) * H * 0.08f, cw * 1.16f, H);
                        Panel(cast[idx], cell, tone, W, H, age);
                    }
                    for (int j = 1; j < count; j++) Divider(j * cw, W, H);
                    // The same on every panel at once: a glow in the member's colour, a white core and turning rays.
                    if (eyesK > 0f)
                        for (int i = 0; i < count; i++)
                        {
                            Color col = cast[from + i].col;
                            float ex = (i + 0.5f) * cw, ey = H * 0.5f;
                            // The radius grows from 0.05 to 0.75 of the row height, eased by the
                            // square. Six rays turn at 40 degrees per second.
                            float r0 = Mathf.Lerp(0.05f, 0.75f, eyesK * eyesK) * H;
                            GUI.color = new Color(col.r, col.g, col.b, 0.9f);
                            GUI.DrawTexture(new Rect(ex - r0, ey - r0, r0 * 2f, r0 * 2f), glow);
                            GUI.color = new Color(1f, 1f, 1f, 0.95f);
                            GUI.DrawTexture(new Rect(ex - r0 * 0.4f, ey - r0 * 0.4f, r0 * 0.8f, r0 * 0.8f), glow);
                            for (int k = 0; k < 6; k++)
                                FillTurned(new Rect(ex, ey - H * 0.004f, r0 * 1.3f, H * 0.008f), new Color(1f, 1f, 1f, 0.7f * eyesK), k * 60f + age * 40f, new Vector2(ex, ey));
                        }
                    GUI.EndGroup();
                }
                // H was the row height inside the groups; the full height is restored for the
                // seam, the flash and the fade.
                H = totalH;
                if (rows > 1)
                {
                    // In two-row mode a black seam with twelve tilted tabs hides the join between
                    // rows.
                    Fill(new Rect(0, H * 0.5f - H * 0.009f, W, H * 0.018f), Color.black);
                    for (int t = 0; t < 12; t++)
                        FillTurned(new Rect(W * (t / 12f) + W * 0.02f * ((t * 37) % 5), H * 0.5f - H * 0.02f, W * 0.05f, H * 0.04f), Color.black, t % 2 == 0 ? 9f : -9f, new Vector2(W * (t / 12f), H * 0.5f));
                }
                float flash = age - tRoar;
                // A 0.06 s white flash marks the roar.
                if (flash >= 0f && flash < 0.06f)
                    Fill(new Rect(0, 0, W, H), new Color(1f, 1f, 1f, 0.9f));
                // Fade to white at the very end.
                if (eyesK > 0.8f) Fill(new Rect(0, 0, W, H), new Color(1f, 1f, 1f, (eyesK - 0.8f) * 4f));
            }
            // Puts back the colour the caller had, since Fill and the panels change it.
            GUI.color = keep;
        }
    }
}
