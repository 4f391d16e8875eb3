/*
 * Builds the leviathan's procedural meshes and scene hierarchy, and drives part of its motion.
 * Each mesh builder fills an MB with triangles and Hydra.Loft shells and returns it through
 * ToMesh. BuildModel calls the builders once and attaches the results under a root transform with
 * Part, so parts that reuse a mesh share it. Limb meshes run one unit along +z, so Seg can stretch
 * them between two joint points. Each frame StepLegs moves the per-leg swing state in legs, starts
 * steps with Begin and ends them with Footfall, which pushes down sagFv/sagRv. Down and Stagger
 * are per-frame coroutines that write shared pose fields such as roll, limp, pitchAdd and twist.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Knockdown coroutine lasting 3.6 s. `side` picks which way the body rolls. It first
        /// clears every pose offset so nothing stacks on the fall, then counts downT down to zero.
        /// </summary>
        IEnumerator Down(float side)
        {
            lastDown = Time.time;
            downT = 3.6f;
            tuck = 0; crouch = 0; tailCurl = 0; rear = 0; twist = 0; weave = 0; pitchAdd = 0;
            armW[0] = armW[1] = 0; headBusy = false; rollRate = 9f;
            float t = 0; bool landed = false;
            while (t < 3.6f)
            {
                float dt = Time.deltaTime;
                t += dt; downT = 3.6f - t; limp = 1f; jawWant = 0.6f;
                if (t < 2.2f)
                {
                    // The roll holds near 150° with a wobble that dies away. At t=0 it is
                    // -side*172. By t=2.2 exp(-3.52)≈0.03, so the roll is about -side*150.5, which
                    // meets the 150° start of the recovery branch with no jump.
                    roll = -side * (150f + 22f * Mathf.Exp(-1.6f * t) * Mathf.Cos(t * 6f));
                    // The `landed` flag makes the landing Thud fire once, on the first frame past
                    // 0.3 s.
                    if (!landed && t > 0.3f) { landed = true; Thud(pos, 2f); }
                }
                else
                {
                    // k runs from 0 to 1 over the last 1.4 s. The roll stays at 150° until k=0.55
                    // and then eases to 0. On top of that sits a sine rock of three half-cycles
                    // whose size shrinks with (1-k).
                    float k = (t - 2.2f) / 1.4f;
                    roll = -side * Mathf.Lerp(150f, 0f, Fx.SS(0.55f, 1f, k)) - side * 26f * Mathf.Sin(k * Mathf.PI * 3f) * (1f - k);
                    limp = 1f - Fx.SS(0.6f, 0.95f, k);
                }
                yield return null;
            }
            // Clears the downed pose, adds a second, lighter thud and pushes both chest sags down.
            limp = 0f; roll = 0f; downT = 0f;
            Thud(pos, 1.8f);
            sagFv -= 2.2f * S; sagRv -= 2.4f * S;
            // With set false, StepLegs snaps each foot back to its rest point on its next call
            // instead of stepping from where it lay during the fall.
            for (int i = 0; i < 4; i++) legs[i].set = false;
            // Drives the Wait coroutine by hand so this coroutine keeps yielding once per frame
            // until the extra 0.6 s is over.
            IEnumerator w = Wait(0.6f);
            while (w.MoveNext()) yield return null;
        }

        /// <summary>
        /// Hit reaction over 1.7 s. The body slides along `away`, the head pitches and the body
        /// twists toward the side of `away` relative to `right`.
        /// </summary>
        IEnumerator Stagger(Vector3 away)
        {
            headBusy = true; float moved = 0;
            // sgn is +1 when `away` points to the right side or straight along fwd, and -1
            // otherwise.
            float sgn = Vector3.Dot(away, right) >= 0 ? 1f : -1f;
            IEnumerator o = Over(1.7f, (ph, dt) =>
            {
                // Each callback receives the phase `ph` that Over passes and the frame's dt. The
                // bands below split the reaction into a recoil, a slide and a settle.
                if (ph < 0.3f) { pitchAdd = 24f * dt / 0.3f; jawWant = 0.6f; }
                else if (ph < 0.75f)
                {
                    // h is a tent weight: 1 at ph=0.53, falling to 0 at 0.31 and 0.75, scaled by
                    // dt. The slide is therefore fastest in the middle of the band.
                    float h = (1f - Mathf.Abs(ph - 0.53f) / 0.22f) * dt;
                    // The per-frame step 0.14*S*h goes through MoveBy, so the move follows
                    // whatever MoveBy enforces. The same amount is added to `moved`.
                    moved += 0.14f * S * h; MoveBy(away.normalized * (0.14f * S * h), true);
                    pitchAdd = 18f * (1f - Mathf.Abs(ph - 0.53f) / 0.22f);
                    jawWant = 0.6f; twist += sgn * 2.6f * dt;
                }
                else
                {
                    // pitchAdd lerps from 18 to 0 across the last quarter of the phase, and twist
                    // is pulled back toward zero at 3 units per second.
                    pitchAdd = Mathf.Lerp(18f, 0f, (ph - 0.75f) / 0.25f);
                    twist = Mathf.MoveTowards(twist, 0f, 3f * dt);
                }
            });
            while (o.MoveNext()) yield return null;
        }

        // Three-sided cone from base `a` to `tip`; the first face gets the full colour, the others a darker shade
        static void Tooth(MB mb, Vector3 a, Vector3 tip, float r, Color c)
        {
            // f is the cone axis. The helper vector switches to Vector3.right when f is almost
            // along z, so the cross product never collapses to zero.
            Vector3 f = (tip - a).normalized;
            Vector3 side = Vector3.Cross(f, Mathf.Abs(f.z) > 0.9f ? Vector3.right : Vector3.forward).normalized;
            Vector3 s2 = Vector3.Cross(f, side);
            for (int n = 0; n < 3; n++)
            {
                // The base triangle's three corners sit 120° apart on a circle of radius r around
                // `a`. Each loop draws one side face from two neighbouring corners to the tip, and
                // no base cap is drawn.
                float a0 = n * Mathf.PI * 2f / 3f, a1 = (n + 1) * Mathf.PI * 2f / 3f;
                mb.TriF(a + (side * Mathf.Cos(a0) + s2 * Mathf.Sin(a0)) * r,
                        a + (side * Mathf.Cos(a1) + s2 * Mathf.Sin(a1)) * r, tip, n == 0 ? c : MB.Mul(c, 0.82f));
            }
        }

        // linear interp along a zs->vs control curve, clamped at both ends
        static float Along(float[] zs, float[] vs, float z)
        {
            // zs must be ascending and as long as vs. For zs {0,1,2} and vs {0,10,30}: z=1.5 gives
            // 20, z=-1 gives 0 and z=5 gives 30.
            if (z <= zs[0]) return vs[0];
            for (int i = 1; i < zs.Length; i++)
                if (z <= zs[i]) return Mathf.Lerp(vs[i - 1], vs[i], (z - zs[i - 1]) / (zs[i] - zs[i - 1]));
            return vs[vs.Length - 1];
        }

        /// <summary>
        /// Parametric shell surface. u (about -1..1) runs along the length to z=3.1u. v scales a
        /// sweep angle of up to ±78°. The cross-section shrinks toward the ends by a |u|³ taper.
        /// </summary>
        static Vector3 Dome(float u, float v, float off)
        {
            float ua = Mathf.Abs(u), s3 = ua * ua * ua;
            float ang = v * 78f * Mathf.Deg2Rad;
            // For u=0, v=0 this gives (0, 0.8, 0). For u=1, v=0 the height falls to 0.9*0.5-0.1 =
            // 0.35 at z=3.1.
            Vector3 p = new Vector3(1.55f * (1f - .4f * s3) * Mathf.Sin(ang), .9f * (1f - .5f * s3) * Mathf.Cos(ang) - .1f, u * 3.1f);
            // A non-zero off pushes the point outward along a rough surface normal. BandMesh uses
            // it to raise plates and keels above the shell.
            if (off != 0) p += new Vector3(Mathf.Sin(ang) * .7f, Mathf.Cos(ang), u * ua * .3f).normalized * off;
            return p;
        }

        /// <summary>
        /// Builds one of five shell bands, indexed by k from 0 to 4. Each band covers two of the
        /// ten plate rows along u. Bands 1 and 3 get a 0.05 keel lift.
        /// </summary>
        static Mesh BandMesh(int k)
        {
            MB mb = new MB();
            float keel = k == 1 || k == 3 ? 0.05f : 0f;
            // bv is the u at the centre of band k's two rows, for example -0.736 for k=0. Shifting
            // by -bv*3.1 in z, the opposite of the z Dome gives that u, centres the band's
            // geometry on its own pivot.
            float bv = Mathf.Lerp(-0.92f, 0.92f, (k + 0.5f) / 5f);
            mb.xf = Matrix4x4.Translate(new Vector3(0, 0, -bv * 3.1f));
            // plate half-extents along u and v
            const float th = 0.097519994f, inR = 0.18047999f;
            for (int il = k * 2; il < k * 2 + 2; il++)
            {
                for (int b = 0; b < 5; b++)
                {
                    float u0 = Mathf.Lerp(-0.92f, 0.92f, (il + 0.5f) / 10f), v0 = Mathf.Lerp(-0.94f, 0.94f, (b + 0.5f) / 5f);
                    // The four plate corners are placed ±th along u and ±inR along v around the
                    // row and column centre, all on the keel-lifted dome.
                    Vector3 oU = Dome(u0 + th, v0 - inR, keel), iU = Dome(u0 + th, v0 + inR, keel);
                    Vector3 iL = Dome(u0 - th, v0 + inR, keel), oL = Dome(u0 - th, v0 - inR, keel);
                    // the plates rise most at the middle latitude of each whorl
                    float dv = (b == 2 ? 0.8f : (b == 1 || b == 3 ? 0.56f : 0.38f)) * (0.82f + 0.18f * Mathf.Sin(il * 2.1f + b * 1.3f));
                    // cU is the raised peak of the four-faced plate. It sits slightly back along u
                    // and slightly out along v, with its height taken from dv.
                    Vector3 cU = Dome(u0 - th * 0.7f, v0 * 1.04f, keel + dv);
                    // Plate colours form a checkerboard over row and column. The four faces are
                    // shaded differently so each plate reads as faceted.
                    Color pl = (il + b) % 2 == 0 ? LePal.Plate : LePal.PlateDark;
                    mb.TriF(oU, iU, cU, MB.Mul(pl, 1.1f));
                    mb.TriF(iU, iL, cU, Color.Lerp(pl, LePal.Keel, 0.45f));
                    mb.TriF(iL, oL, cU, MB.Mul(pl, 0.72f));
                    mb.TriF(oL, oU, cU, Color.Lerp(pl, LePal.Keel, 0.7f));
                }
                // seam faces along each side of the band
                for (int sd = -1; sd <= 1; sd += 2)
                {
                    // ua and ub are the u edges of this row. The seam wedge hangs from the shell
                    // rim at v=±0.96 and angles outward and down.
                    float ua = Mathf.Lerp(-0.92f, 0.92f, il / 10f), ub = Mathf.Lerp(-0.92f, 0.92f, (il + 1f) / 10f);
                    Vector3 a = Dome(ua, sd * 0.96f, keel), b = Dome(ub, sd * 0.96f, keel);
                    Vector3 shelf = new Vector3(0f, -0.3f, 0f);
                    Vector3 m = (a + b) * 0.5f + new Vector3(sd * 0.65f, -0.26f, -0.1f);
                    mb.TriF(a, b, m, il % 2 == 0 ? LePal.PlateDark : LePal.Plate);
                    mb.TriF(a, m, a + shelf, MB.Mul(LePal.PlateDark, .8f));
                    mb.TriF(b, b + shelf, m, MB.Mul(LePal.PlateDark, .8f));
                }
            }
            if (k == 0 || k == 4)
            {
                // end plates capping the first and last band
                float sgn = k == 0 ? -1f : 1f;
                for (int j = 0; j < 5; j++)
                {
                    // The end cap splits v into five strips at u=±0.94. Each strip gets a triangle
                    // pointing 0.55 further out along z.
                    float v0 = Mathf.Lerp(-0.94f, 0.94f, j / 5f), v1 = Mathf.Lerp(-0.94f, 0.94f, (j + 1f) / 5f);
                    Vector3 a = Dome(sgn * 0.94f, v0, keel), b = Dome(sgn * 0.94f, v1, keel);
                    Vector3 m = (a + b) * 0.5f + new Vector3(0f, -0.1f, sgn * 0.55f);
                    mb.TriF(a, b, m, j % 2 == 0 ? LePal.Plate : LePal.PlateDark);
                }
            }
            // shell loft through this band
            float z0 = Mathf.Lerp(-0.92f, 0.92f, k * 2f / 10f), z1 = Mathf.Lerp(-0.92f, 0.92f, (k * 2f + 2f) / 10f);
            // The base loft uses the same |z|³ taper as Dome, with radius 1.5. It is stretched
            // 0.12 past each end so neighbouring bands overlap and leave no gap.
            float r0 = 1.5f * (1f - .4f * Mathf.Abs(z0 * z0 * z0)), r1 = 1.5f * (1f - .4f * Mathf.Abs(z1 * z1 * z1));
            Hydra.Loft(mb, new float[] { z0 * 3.1f - .12f, z1 * 3.1f + .12f }, new float[] { r0, r1 }, new float[] { .1f, .1f }, new float[] { .3f, .3f }, LePal.PlateDark, LePal.HideDark, LePal.HideDark, 8);
            // mb.xf is reset before ToMesh, so the translation only applies to geometry added
            // while building this band.
            mb.xf = Matrix4x4.identity;
            return mb.ToMesh("tae_le_band");
        }

        static Mesh HeadMesh()
        {
            MB mb = new MB();
            Hydra.Loft(mb, HZ, HRX, HUP, HDN, LePal.HideDark, LePal.Hide, LePal.MouthDark, 10);
            // s runs through -1 and +1. Everything in this loop is built once for each side,
            // mirrored in x.
            for (int s = -1; s <= 1; s += 2)
            {
                // sail fin behind the ear cheek
                mb.xf = Matrix4x4.Translate(new Vector3(s * 0.7f, 0.6f, 0.55f));
                Hydra.Loft(mb, new float[] { -.5f, -.15f, .3f, .6f }, new float[] { .06f, .3f, .24f, .05f }, new float[] { .05f, .2f, .16f, .04f }, new float[] { .02f, .05f, .05f, .02f }, LePal.HideDark, LePal.HideDark, LePal.Hide, 6);
                // paired ear fin angling off the side of the skull
                mb.xf = Matrix4x4.Translate(new Vector3(s * 0.9f, 0.08f, -0.15f));
                Hydra.Loft(mb, new float[] { -.45f, 0f, .5f }, new float[] { .05f, .2f, .05f }, new float[] { .05f, .3f, .05f }, new float[] { .05f, .26f, .05f }, LePal.Hide, LePal.Hide, LePal.HideDark, 6);
                mb.xf = Matrix4x4.identity;
                // two rows of cheek spikes
                for (int t = 0; t < 4; t++)
                {
                    float tz = 0.2f + t * 0.24f, tz2 = -0.6f + t * 0.22f;
                    Tooth(mb, new Vector3(s * 0.78f, 0.74f, tz), new Vector3(s * 0.95f, 0.98f - 0.04f * t, tz - 0.16f), 0.07f, t % 2 == 0 ? LePal.Plate : LePal.PlateDark);
                    Tooth(mb, new Vector3(s * 0.46f, 0.68f, tz2), new Vector3(s * 0.6f, 1.14f - 0.08f * t, tz2 - 0.3f), 0.1f, t % 2 == 0 ? LePal.PlateDark : LePal.Plate);
                }
                // a fringe of pale lip spikes down each side of the mouth line
                for (int t = 0; t < 6; t++)
                {
                    // Along(HZ, HRX, tz) gives the head's width profile at tz, so each lip spike
                    // sits on the head's side surface.
                    float tz = 1.0f + t * 0.36f, x = Along(HZ, HRX, tz);
                    mb.TriF(new Vector3(s * x * .98f, 0.02f, tz - .15f), new Vector3(s * x * .98f, 0.02f, tz + .15f), new Vector3(s * (x + .08f), 0.14f, tz), t % 2 == 0 ? LePal.HideLight : LePal.Hide);
                }
                // tiny nostril
                mb.TriF(new Vector3(s * .14f, .46f, 2.8f), new Vector3(s * .27f, .42f, 2.9f), new Vector3(s * .16f, .44f, 3f), new Color(.03f, .04f, .04f));
                // upper tooth row
                for (int i = 0; i < 14; i++)
                {
                    float tz = 0.95f + i * 0.155f, x = Along(HZ, HRX, tz) * 0.93f;
                    // Tooth heights: index 5 is the fang at 0.62 and wider, 11 and 12 are 0.46, 13
                    // is 0.3, and the rest alternate between 0.2 and 0.3.
                    float h = i == 5 ? 0.62f : (i == 11 || i == 12 ? 0.46f : (i == 13 ? 0.3f : 0.2f + 0.1f * (i % 2)));
                    Tooth(mb, new Vector3(s * x, -0.02f, tz), new Vector3(s * x * 1.04f, -0.02f - h, tz + 0.04f), i == 5 ? 0.085f : 0.06f, LePal.Tooth);
                }
                // a tusk pointing down at the snout tip
                Tooth(mb, new Vector3(s * .14f, -.02f, 3.12f), new Vector3(s * .15f, -.32f, 3.12f + .04f), .055f, LePal.Tooth);
            }
            // a row of crest spikes along the snout
            for (int t = 0; t < 5; t++)
            {
                // The crest spikes are built once, outside the side loop, centred at x=0. Their
                // height follows the HUP profile.
                float tz = 1.2f + t * 0.3f, h = Along(HZ, HUP, tz);
                mb.TriF(new Vector3(-.1f, h * .96f, tz), new Vector3(.1f, h * .96f, tz), new Vector3(0f, h + .1f, tz + .12f), t % 2 == 0 ? LePal.Plate : LePal.PlateDark);
            }
            return mb.ToMesh("tae_le_head");
        }

        static Mesh JawMesh()
        {
            MB mb = new MB();
            // lower jaw
            Hydra.Loft(mb, JZ, JRX, new float[] { .06f, .06f, .06f, .06f, .06f, .06f, .06f, .06f }, new float[] { .30f, .52f, .48f, .36f, .30f, .28f, .32f, .14f },
                LePal.Mouth, LePal.Belly, LePal.BellyDark, 10);
            // inner mouth floor
            Hydra.Loft(mb, new float[] { .2f, .9f, 1.9f, 2.7f }, new float[] { .45f, .5f, .34f, .16f }, new float[] { .16f, .2f, .14f, .08f }, new float[] { 0, 0, 0, 0 },
                LePal.Mouth, LePal.MouthDark, LePal.MouthDark, 6);
            for (int s = -1; s <= 1; s += 2)
            {
                // lower tooth row along each inner jaw edge
                for (int t = 0; t < 12; t++)
                {
                    // The lower teeth span z 1.25 to 3.12. They are placed at 0.86 of the jaw's
                    // width, so they sit inside the jaw edge.
                    float z = 1.25f + t * 0.17f, x = Along(JZ, JRX, z) * 0.86f;
                    // tooth 7 is the big fang, teeth 10 and 11 are longer than the rest
                    bool heavy = t == 7;
                    float h = heavy ? 0.56f : (t >= 10 ? 0.36f : 0.18f + 0.08f * (t % 2));
                    // The fang's tip x comes from the head's width curve 0.3 back, plus 0.07, and
                    // its base sits 0.08 inward of the tip. The fang therefore follows the head's
                    // side rather than the jaw's.
                    float tipX = heavy ? Along(HZ, HRX, z - 0.3f) + 0.07f : x * 1.02f;
                    Tooth(mb, new Vector3(s * (heavy ? tipX - .08f : x), 0.04f, z), new Vector3(s * tipX, 0.04f + h, z + 0.02f), heavy ? 0.08f : 0.055f, LePal.Tooth);
                }
                // little scute notches down the outside of the jaw
                for (int t = 0; t < 6; t++)
                {
                    float z = 0.5f + t * 0.45f, x = Along(JZ, JRX, z);
                    mb.TriF(new Vector3(s * x * .97f, -0.08f, z - .18f), new Vector3(s * x * .97f, -0.08f, z + .18f), new Vector3(s * (x + .07f), -0.2f, z), t % 2 == 0 ? LePal.Belly : LePal.BellyDark);
                }
            }
            return mb.ToMesh("tae_le_jaw");
        }

        static Mesh EyeMesh()
        {
            MB mb = new MB();
            // The eye is a flat diamond in the y–z plane.
            mb.QuadF(new Vector3(0, .1f, 0), new Vector3(0, 0, .17f), new Vector3(0, -.08f, 0), new Vector3(0, 0, -.17f), LePal.Eye, MB.Mul(LePal.Eye, .8f));
            // The pupil slivers are offset ±0.004 in x so that one sits just in front of each face
            // of the diamond.
            for (int s = -1; s <= 1; s += 2)
                mb.QuadF(new Vector3(s * .004f, .085f, 0), new Vector3(s * .004f, 0, .025f), new Vector3(s * .004f, -.07f, 0), new Vector3(s * .004f, 0, -.025f), new Color(.02f, .02f, .02f), new Color(.02f, .02f, .02f));
            return mb.ToMesh("tae_le_eye");
        }

        static Mesh LimbMesh(float r0, float r1, bool upper)
        {
            MB mb = new MB();
            // The limb runs from z=0 to 1 and is meant to be stretched by Seg. The same profile q
            // is used for all three radius arrays. The upper limb bulges to 1.32·r0 at z=0.3, the
            // lower one to 1.15·r0.
            float[] z = { 0f, .3f, .7f, 1f }, q = { r0, r0 * (upper ? 1.32f : 1.15f), (r0 + r1) * .54f, r1 };
            Hydra.Loft(mb, z, q, q, q, LePal.Hide, LePal.HideDark, LePal.BellyDark, 8);
            for (int j = 0; j < 4; j++)
            {
                // The four spines spread from z 0.12 to 0.72. Their base radius lerps from the
                // bulge radius toward r1.
                float z0 = 0.12f + j * .2f, rr = Mathf.Lerp(q[1], r1, j / 3f);
                mb.TriF(new Vector3(-.08f, rr * .98f, z0), new Vector3(.08f, rr * .98f, z0), new Vector3(0, rr * 1.25f, z0 + .14f), j % 2 == 0 ? LePal.Plate : LePal.PlateDark);
            }
            return mb.ToMesh("tae_le_limb");
        }

        static Mesh FootMesh()
        {
            MB mb = new MB();
            // The four toes fan out by yaw at ±12° and ±36°. The outer two are scaled to 0.86
            // along z, so they are shorter.
            float[] toes = { -36f, -12f, 12f, 36f };
            for (int i = 0; i < 4; i++)
            {
                mb.xf = Matrix4x4.TRS(new Vector3(0, 0.02f, 0), Quaternion.Euler(0f, toes[i], 0f), new Vector3(1f, 1f, i == 1 || i == 2 ? 1f : 0.86f));
                Hydra.Loft(mb, new float[] { 0f, 0.5f, 0.95f }, new float[] { 0.19f, 0.16f, 0.10f }, new float[] { 0.26f, 0.18f, 0.11f }, new float[] { 0.02f, 0.02f, 0.02f },
                    LePal.Hide, LePal.HideDark, LePal.BellyDark, 6);
                // Each claw continues the toe from z 0.9 to 1.6, tapering almost to a point.
                Hydra.Loft(mb, new float[] { .9f, 1.6f }, new float[] { .09f, .01f }, new float[] { 0.13f, .02f }, new float[] { .02f, 0 }, LePal.Claw, LePal.Claw, LePal.Claw, 5);
            }
            mb.xf = Matrix4x4.identity;
            // The identity transform is restored first, so the pad is not rotated with the last
            // toe.
            Hydra.Loft(mb, new float[] { -.3f, .3f }, new float[] { .3f, .34f }, new float[] { .44f, .38f }, new float[] { .02f, .02f }, LePal.Hide, LePal.HideDark, LePal.BellyDark, 6);
            return mb.ToMesh("tae_le_foot");
        }

        static Mesh ScuteMesh()
        {
            MB mb = new MB();
            // The base is a diamond 0.6 long and 0.18 wide. The tip rises 1 unit and leans 0.34
            // back.
            Vector3 f = new Vector3(0, 0, .3f), b = new Vector3(0, 0, -.3f), l = new Vector3(-.09f, 0, 0), r = new Vector3(.09f, 0, 0), tip = new Vector3(0, 1f, -.34f);
            mb.TriF(f, r, tip, LePal.Plate); mb.TriF(r, b, tip, LePal.PlateDark); mb.TriF(b, l, tip, MB.Mul(LePal.PlateDark, .85f)); mb.TriF(l, f, tip, Color.Lerp(LePal.Plate, LePal.Keel, .5f));
            return mb.ToMesh("tae_le_scute");
        }

        Transform Part(string name, Mesh m, Transform parent)
        {
            GameObject go = new GameObject(name);
            // With worldPositionStays false, the child takes its default local transform relative
            // to the parent.
            go.transform.SetParent(parent, false);
            // The mesh and material are assigned as shared assets, so every part built from the
            // same Mesh uses one instance.
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = Mats.Solid2;
            return go.transform;
        }

        static Color SkinColor(int r, int s, int sides)
        {
            // a is the sine of ring position s. With sides=10: s=7 gives about -0.95, which
            // selects the belly pair. s=2 gives 0.95, which selects the plate pair. s=0 gives 0
            // and falls to the three-way hide cycle chosen by r.
            float a = Mathf.Sin(s * Mathf.PI * 2f / sides);
            if (a < -0.35f) return r % 2 == 0 ? LePal.Belly : LePal.BellyDark;
            if (a > 0.6f) return r % 2 == 0 ? LePal.Plate : LePal.PlateDark;
            return r % 3 == 0 ? LePal.HideDark : (r % 3 == 1 ? LePal.Hide : LePal.HideLight);
        }

        void BuildModel()
        {
            // Mats.Init comes first because Part reads Mats.Solid2.
            Mats.Init();
            mpb = new MaterialPropertyBlock();
            root = new GameObject("TAE_Leviathan").transform;
            trunkTube = new Tube("tae_le_trunk", 10, 10, false, (r, s) => SkinColor(r, s, 10), root);
            neckTube = new Tube("tae_le_neck", 5, 10, true, (r, s) => SkinColor(r, s, 10), root);
            tailTube = new Tube("tae_le_tail", TailN, 8, true, (r, s) => SkinColor(r, s, 8), root);
            for (int i = 0; i < 5; i++) { bandMesh[i] = BandMesh(i); bandT[i] = Part("band", bandMesh[i], root); }
            headMesh = HeadMesh();
            headT = Part("head", headMesh, root);
            // The jaw and eyes are parented to the head, so they follow it. The jaw's local offset
            // sets the hinge point.
            jawT = Part("jaw", JawMesh(), headT);
            jawT.localPosition = new Vector3(0, -0.1f, 0.30f - 0.60f);
            Mesh em = EyeMesh();
            for (int s = 0; s < 2; s++)
            {
                // The eyes mirror through sg: side 0 is -x and side 1 is +x, with opposite ±30°
                // rolls.
                float sg = s == 0 ? -1 : 1;
                eyeT[s] = Part("eye", em, headT);
                eyeT[s].localPosition = new Vector3(sg * .8f, .5f, .6f);
                eyeT[s].localRotation = Quaternion.Euler(0f, 0f, sg * 30f);
            }
            Mesh up0 = LimbMesh(.5f, .34f, true), lo0 = LimbMesh(.34f, .22f, false);
            Mesh up1 = LimbMesh(.62f, .38f, true), lo1 = LimbMesh(.38f, .24f, false);
            Mesh foot = FootMesh();
            // legSeg is indexed as leg*3 plus 0 for upper, 1 for lower and 2 for foot. Legs 0 and
            // 1 use the thinner front meshes, and 2 and 3 the thicker rear ones.
            for (int i = 0; i < 4; i++)
            {
                legSeg[i * 3] = Part("upper", i < 2 ? up0 : up1, root);
                legSeg[i * 3 + 1] = Part("lower", i < 2 ? lo0 : lo1, root);
                legSeg[i * 3 + 2] = Part("foot", foot, root);
            }
            Mesh sm = ScuteMesh();
            for (int i = 0; i < scuteT.Length; i++) scuteT[i] = Part("scute", sm, root);
            // BuildAnguirus runs last, after all the parts above exist.
            BuildAnguirus();
        }

        Vector3 OnGround(Vector3 p) { return KaijuTerrain.Foot(p, groundY, S); }
        /// <summary>
        /// Maps a body-relative offset (x along right, y up, z along fwd), scaled by S, to world
        /// space around chestP.
        /// </summary>
        Vector3 Rel(Vector3 v) { return chestP + (right * v.x + Vector3.up * v.y + fwd * v.z) * S; }
        /// <summary>
        /// Side 0 is the -chestRight shoulder and side 1 the +chestRight one. Both sit 0.25·S below
        /// the chest.
        /// </summary>
        Vector3 Shoulder(int side) { return chestP + chestRight * ((side == 0 ? -0.95f : 0.95f) * S) - chestUp * (0.25f * S); }

        void Seg(Transform t, Vector3 a, Vector3 b, float thick, Vector3 upHint)
        {
            Vector3 d = b - a; float len = d.magnitude;
            t.position = a;
            // A near-zero length keeps the previous rotation. When the direction is almost
            // parallel to upHint (|dot|>0.98), fwd becomes the up vector so LookRotation never
            // gets a degenerate pair.
            if (len > 1e-4f)
                t.rotation = Quaternion.LookRotation(d / len, Mathf.Abs(Vector3.Dot(d / len, upHint)) > .98f ? fwd : upHint);
            // The z scale is the segment length, with a floor of 0.01, which stretches the
            // unit-length limb meshes from a to b.
            t.localScale = new Vector3(thick, thick, Mathf.Max(.01f, len));
        }

        /// <summary>
        /// Compares squared distances, so this is true when the planted foot is more than dist from
        /// its rest point.
        /// </summary>
        bool Far(int i, Vector3[] rest, float dist) => (legs[i].planted - rest[i]).sqrMagnitude > dist * dist;

        void Begin(int i)
        {
            Limb l = legs[i];
            // A stepT of -1 means the foot is planted. A leg already in swing is left alone, so
            // calling Begin twice is harmless. Changes go through the local l, which only reaches
            // legs[i] if Limb is a class.
            if (l.stepT >= 0f) return;
            l.stepT = 0f; l.from = l.planted;
        }

        // Heavy footfall shake + drop the chest.
        void Footfall(int i, Vector3 p, bool heavy)
        {
            // KaijuTerrain.Contact may adjust p through ref. With no contact there is no sag or
            // effect at all.
            Vector3 n; if (!KaijuTerrain.Contact(ref p, out n)) return;
            float k = heavy ? 1.7f : 1f;
            // Front legs (0 and 1) push down the front sag. Rear legs push down the rear sag 1.1
            // times as hard.
            if (i < 2) sagFv -= k * S; else sagRv -= k * 1.1f * S;
            Fx3D.DustPuff(p + Vector3.up * 0.3f, (heavy ? 2.2f : 1.3f) * S);
            // Heavy footfalls always throw pebbles. Light ones do so 40% of the time, and a heavy
            // one also leaves a crack 60% of the time.
            if (heavy || UnityEngine.Random.value < .4f) Fx3D.Pebbles(p + Vector3.up * .1f, Vector3.up, heavy ? 5 : 2, heavy ? 6f :3.5f, S);
            Fx.Blast(p, (heavy ? 3.8f : 2.4f) * S, heavy ? 6f : 2.5f);
            if (heavy && UnityEngine.Random.value < .6f) Fx.GroundCrack(p, Vector3.up, 1.7f * S, false);
            ScreenFx.Shake(heavy ? .3f : .14f, .1f);
        }

        /// <summary>
        /// Gait controller, run once per frame. It first advances every swinging leg, then decides
        /// whether to start new steps, using the biped, running or walking rules.
        /// </summary>
        void StepLegs(float dt, Vector3[] rest, bool running, bool biped)
        {
            // Swing time in seconds. Walking goes from 0.62 at rest to 0.42 at bodySpeed 4·S. For
            // example, 2·S gives 0.52.
            float swing = running ? .22f : biped ? .4f : Mathf.Lerp(.62f, .42f, Mathf.Clamp01(bodySpeed / (4f * S)));
            float lift = (running ? 1.5f : biped ? .9f : .55f) * S;
            float minSpan = 1f;
            float hipSpan = (running | biped ? .12f : .6f) * S;
            // Leaving the running gait drops any pending lagged second step.
            if (!running) lagLeg = -1;
            int swinging = 0;
            for (int i = 0; i < 4; i++)
            {
                Limb l = legs[i];
                // An unset leg, for example after Down, snaps to its rest point and is planted.
                if (!l.set) { l.set = true; l.planted = rest[i]; l.cur = rest[i]; l.stepT = -1f; }
                // In biped mode the front legs are held at their rest points every frame and never
                // step.
                if (biped && i < 2) { l.planted = rest[i]; l.cur = rest[i]; l.stepT = -1f; continue; }
                if (l.stepT < 0f) { l.cur = l.planted; continue; }
                l.stepT += dt / swing;
                // stepT reaches 1 after `swing` seconds. The lift arc uses k^0.8, so it peaks
                // early, near k≈0.42, rather than at mid-swing.
                float k = Mathf.Clamp01(l.stepT), arc = Mathf.Sin(Mathf.Pow(k, .8f) * Mathf.PI) * lift;
                // The target is re-read from rest every frame, so a swinging foot tracks the
                // body's motion until it lands.
                l.to = rest[i];
                // Even legs bulge toward -right and odd legs toward +right by hipSpan during the
                // swing, peaking at mid-step.
                l.cur = Vector3.Lerp(l.from, l.to, Fx.SS(0f, 1f, k)) + Vector3.up * arc
                        + right * ((i % 2 == 0 ? -1f : 1f) * hipSpan * Mathf.Sin(k * Mathf.PI));
                if (k >= 1f)
                {
                    l.stepT = -1f; l.planted = l.to; l.cur = l.planted;
                    Footfall(i, l.planted, running | biped);
                }
                else
                {
                    swinging++;
                    // minSpan ends up as the least progress among the legs still swinging, or
                    // stays 1 if none are.
                    minSpan = Mathf.Min(minSpan, k);
                }
            }
            // These are distance thresholds for starting a step: gallop is 1.5·S when running and
            // 0.9·S otherwise, and triple is 2.6·S.
            float gallop = (running ? 1.5f : .9f) * S, triple = 2.6f * S;
            if (biped)
            {
                // A new biped step waits until every swinging leg is past 80% of its swing.
                if (swinging > 0 && minSpan <= .8f) return;
                int first = bipedNext ? 3 : 2, second = bipedNext ? 2 : 3; // alternate the rear legs
                // The preferred rear leg steps once it is more than gallop away, and then the
                // preference flips. The other rear leg steps only when more than triple away.
                if (Far(first, rest, gallop)) { Begin(first); bipedNext = !bipedNext; return; }
                if (Far(second, rest, triple)) Begin(second);
                return;
            }
            if (running)
            {
                // The second leg of a pair starts 0.055 s after the first. No other step starts
                // while it is pending.
                if (lagLeg >= 0) { lagT -= dt; if (lagT <= 0f) { Begin(lagLeg); lagLeg = -1; } return; }
                if (swinging > 0 && minSpan <= .72f) return;
                // The front pair (0,1) and the rear pair (2,3) alternate. A pair starts when
                // either of its legs has drifted past gallop.
                int a = pairA ? 0 : 2;
                if (!Far(a, rest, gallop) && !Far(a + 1, rest, gallop)) return;
                // The lead leg follows bit 1 of turn. turn only increments after both pairs have
                // stepped, so the lead foot switches every two full cycles.
                bool first = (turn & 2) == 0;
                Begin(first ? a : a + 1); lagLeg = first ? a + 1 : a; lagT = .055f;
                pairA = !pairA; if (pairA) turn++;
                return;
            }
            // One leg at a time, in walk order.
            if (swinging > 0 && minSpan <= .6f) return;
            // Walking tries the scheduled leg from walkOrder first, using the gallop threshold.
            int leg = walkOrder[turn & 3];
            if (legs[leg].stepT < 0f && Far(leg, rest, gallop)) { Begin(leg); turn++; return; }
            // Otherwise the first planted leg, in index order, that has drifted past triple steps.
            // The next leg in walk order needs only 1.3·gallop.
            for (int q = 0; q < 4; q++)
                if (legs[q].stepT < 0f)
                    if (Far(q, rest, q == walkOrder[(turn + 1) & 3] ? gallop * 1.3f : triple)) { Begin(q); turn++; return; }
        }
    }
}
