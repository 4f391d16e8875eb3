/*
 * Builds and animates a two-stage smoke-and-light burst around a moving point, rebuilding both of
 * its meshes in world coordinates on each frame that a camera is available. Gather creates the
 * object with two child renderers, an alpha smoke mesh and an additive light mesh, and seeds 70
 * billows on a shell drifting inward; while gathering, Update follows the centre through Safe. The
 * caller then ends the gather with either Release, which adds a 60-billow core, blasts all billows
 * outward and starts shafts, a tent, a flash and an expanding shell, or Fizzle, which only lets
 * the billows fade. Only the first of those two calls has any effect. Update destroys the object
 * once t passes life, or gatherFor + 4 s after start if neither was called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The finale. Two stages on one component:
    ///  — Gather (t 0..gatherSeconds): ash-coloured smoke streams in from a shell
    ///    18–30 m out while a warm aura grows at the centre.
    ///  — Release: a dense ring bursts at the centre, every billow is blasted
    ///    outward (lateral spread, lower shell downward, upper shell upward), a wash
    ///    flashes, a light tent drops toward the ground and gold shafts fan out.
    /// </summary>
    internal sealed class MothraRays : MonoBehaviour
    {
        /// <summary>
        /// One camera-facing smoke puff: size grows by grow per second, a is its alpha, and it is
        /// removed once age exceeds life. A life of 99 s holds it until Release or Fizzle sets a
        /// finite life.
        /// </summary>
        struct Billow
        {
            public Vector3 p, v;
            public float size, grow, a, seed, lit; // lit: boiling through from behind
            public float life, age;
        }

        /// <summary>
        /// One light ray from the centre; delay is the number of seconds after release before it
        /// starts growing.
        /// </summary>
        struct Shaft
        {
            public Vector3 dir;
            public float len, width, a, seed, delay;
        }

        private Func<Vector3> centre;
        private Vector3 c;
        /// <summary>
        /// S multiplies every distance, size and speed.
        /// </summary>
        private float S = 1f;
        private float t = 0f;
        private float releasedAt = -1f; // seconds since detonation, <0 while still gathering
        private float gatherFor = 1.2f;
        /// <summary>
        /// Only checked after release; Release and Fizzle overwrite it with an absolute time on the
        /// t clock.
        /// </summary>
        private float life = 5.5f;
        private Vector3 groundAt;
        private bool released, fizzled;
        private readonly List<Billow> billows = new List<Billow>(160);
        private readonly List<Shaft> shafts = new List<Shaft>(24);
        /// <summary>
        /// Both buffers are cleared and refilled every drawn frame, then applied to smokeMesh and
        /// lightMesh respectively.
        /// </summary>
        private readonly MB smoke = new MB();  // alpha pipeline: the gold boils, doesn't shine
        private readonly MB light = new MB();  // additive pipeline: auras, shafts, the tent
        private Mesh smokeMesh, lightMesh;

        static readonly Color Ash = new Color(0.30f, 0.28f, 0.27f);
        static readonly Color AshWarm = new Color(0.47f, 0.40f, 0.34f);
        static readonly Color Cream = new Color(1f, 0.94f, 0.80f);
        static readonly Color Sunlit = new Color(1f, 0.86f, 0.58f);
        static readonly Color Core = new Color(1f, 0.98f, 0.92f);

        internal static MothraRays Gather(Func<Vector3> at, float scale, float seconds)
        {
            Mats.Init();
            var go = new GameObject("TAE_MothraRays");
            var r = go.AddComponent<MothraRays>();
            r.centre = at;
            r.S = scale;
            // The floor of 0.3 s keeps the inward speed, which divides by gatherFor, bounded; for
            // example, seconds = 0 becomes 0.3.
            r.gatherFor = Mathf.Max(0.3f, seconds);
            r.c = at();
            r.smokeMesh = NewMesh();
            r.lightMesh = NewMesh();
            Sub(go, "smoke", r.smokeMesh, Mats.Alpha);
            Sub(go, "light", r.lightMesh, Mats.Add);

            for (int i = 0; i < 70; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Squashing y and adding 0.12 tilts the shell upward: y = -1 becomes -0.53 and y =
                // 1 becomes 0.77 before normalising.
                dir.y = dir.y * 0.65f + 0.12f; // mostly lifts up
                dir.Normalize();
                float dist = UnityEngine.Random.Range(18f, 30f) * scale;
                // Inward speed aims the billow from dist toward an 11·S radius within gatherFor,
                // then scales it by 0.6–0.9 so the puffs stop short. With S = 1, dist = 24 and
                // gatherFor = 1.2, that is 13/1.2 ≈ 10.8 m/s, and about 8.1 m/s at factor 0.75,
                // before drag slows it further.
                r.billows.Add(new Billow
                {
                    p = r.c + dir * dist,
                    v = -dir * (dist - 11f * scale) / r.gatherFor * UnityEngine.Random.Range(0.6f, 0.9f),
                    size = UnityEngine.Random.Range(4.5f, 8f) * scale,
                    grow = UnityEngine.Random.Range(0.4f, 1f) * scale,
                    a = 0f,
                    seed = UnityEngine.Random.value * 20f,
                    lit = 0f,
                    life = 99f
                });
            }
            return r;
        }

        /// <summary>
        /// MarkDynamic suits a mesh that is rewritten every frame. HideAndDontSave keeps it out of
        /// the hierarchy and scene saving, which is why OnDestroy must destroy it explicitly.
        /// </summary>
        private static Mesh NewMesh()
        {
            var m = new Mesh();
            m.MarkDynamic();
            m.hideFlags = HideFlags.HideAndDontSave;
            return m;
        }

        /// <summary>
        /// The child keeps an identity local transform under a root created at the origin, so
        /// vertices written in world coordinates land where they were computed.
        /// </summary>
        private static void Sub(GameObject parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            Fx.NoShadow(r);
        }

        /// <summary>The hands open: detonate a ring of billows, send every billow
        /// back out, fire the sun-tent, let the shafts spike.</summary>
        internal void Release(float groundY)
        {
            // released makes Release and Fizzle mutually exclusive, and each of them runs at most
            // once.
            if (released) return;
            released = true;
            releasedAt = t;
            c = Safe(); // one fresh read at the moment of release
            groundAt = new Vector3(c.x, groundY, c.z);

            // A horizontal camera right drives the sideways blast. It falls back to world right
            // when there is no camera or when the camera's right has almost no horizontal part.
            Vector3 camRight = Vector3.right;
            Camera cam = ScreenFx.Cam;
            if (cam != null)
            {
                camRight = cam.transform.right;
                camRight.y = 0f;
                camRight = camRight.sqrMagnitude > 0.0001f ? camRight.normalized : Vector3.right;
            }

            // 1) Detonation: a dense ring of lit billows around the hands.
            for (int i = 0; i < 60; i++) // dense hot core right at the hands
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // Reflecting off the plane whose normal is camera forward flips the forward
                // component, so a direction with dot -0.8 becomes +0.8 and the puff sits beyond
                // the centre rather than in front of the lens.
                if (cam != null && Vector3.Dot(d, cam.transform.forward) < -0.5f) d = Vector3.Reflect(d, cam.transform.forward); // never in the camera face
                billows.Add(new Billow
                {
                    p = c + d * (UnityEngine.Random.Range(7f, 13f) * S),
                    v = Vector3.zero,
                    size = UnityEngine.Random.Range(5f, 9f) * S,
                    grow = UnityEngine.Random.Range(1f, 2f) * S,
                    a = 0.85f, seed = UnityEngine.Random.value * 20f,
                    lit = 1f, life = 99f
                });
            }
            // 2) Blast every billow outward.
            for (int i = 0; i < billows.Count; i++)
            {
                // The loop also covers the 60 core billows just added, whose offset from c sets
                // their direction like any other billow.
                Billow b = billows[i];
                Vector3 from = b.p - c;
                if (from.sqrMagnitude < 0.01f) from = UnityEngine.Random.onUnitSphere;
                from.Normalize();
                // flat on the ground, then biased sideways along the camera's right so the
                // burst fans out laterally on screen
                Vector3 floor2 = new Vector3(b.p.x - c.x, 0f, b.p.z - c.z);
                floor2 = floor2.sqrMagnitude > 0.01f ? floor2.normalized : camRight;
                // horiz takes whichever of ±camRight lies on the billow's side, with ties going to
                // +camRight. A billow straight toward the camera (dot 0) therefore still fans
                // right: (0.45·floor2 + camRight) normalised.
                Vector3 horiz = (Vector3.Dot(floor2, camRight) >= 0f ? camRight : -camRight);
                Vector3 blastDir = (floor2 * 0.45f + horiz * 1.0f).normalized; // lateral spread in screen
                Vector3 mix; float u;
                // The threshold of 0.35 puts the equator and somewhat above it in the lower shell.
                // Downward weight runs from 0.35 at from.y = 0 to 0.75 at from.y = -1, and these
                // billows move about twice as fast as the upper ones.
                if (from.y < 0.35f) // the whole lower shell
                {
                    mix = blastDir * 1.0f + Vector3.down * (0.35f + 0.4f * Mathf.Clamp01(-from.y));
                    u = UnityEngine.Random.Range(38f, 56f) * S;
                }
                else // upper shell
                {
                    mix = blastDir * 0.8f + Vector3.up * 0.6f;
                    u = UnityEngine.Random.Range(18f, 28f) * S;
                }
                b.v = mix.normalized * u;
                b.lit = 1f;
                // Max only raises alpha, so faint gathering billows jump to 0.75 while the 0.85
                // core keeps its value.
                b.a = Mathf.Max(b.a, 0.75f);
                b.grow = UnityEngine.Random.Range(2.5f, 4.5f) * S;
                // life is measured on the billow's own age clock, so this grants 3–4.6 s from now
                // regardless of how old the billow already is.
                b.life = b.age + UnityEngine.Random.Range(3f, 4.6f);
                billows[i] = b;
            }

            // 3) The sun-ray fan: sixteen long shafts in random directions.
            for (int i = 0; i < 16; i++)
            {
                float az = UnityEngine.Random.Range(0f, 360f);
                // el is the y of a unit direction: x and z are scaled by sqrt(1 - el²), so most
                // shafts point downward and at most slightly upward. Normalising only absorbs
                // rounding.
                float el = UnityEngine.Random.Range(-0.95f, 0.15f);
                Vector3 dir = new Vector3(Mathf.Sin(az * Mathf.Deg2Rad) * Mathf.Sqrt(1f - el * el), el,
                                          Mathf.Cos(az * Mathf.Deg2Rad) * Mathf.Sqrt(1f - el * el));
                shafts.Add(new Shaft
                {
                    dir = dir.normalized,
                    len = UnityEngine.Random.Range(40f, 75f) * S,
                    width = UnityEngine.Random.Range(3f, 8f) * S,
                    a = UnityEngine.Random.Range(0.06f, 0.14f),
                    seed = UnityEngine.Random.value * 10f,
                    delay = UnityEngine.Random.Range(0f, 0.25f)
                });
            }

            // 4) One soft global flash, weaker with distance and when the centre
            //    is behind the camera.
            if (cam != null)
            {
                Vector3 toC = c - cam.transform.position;
                float dNear = toC.magnitude;
                // near is 1 within 40·S and falls linearly to 0 at 200·S; with S = 1 and a
                // distance of 120 it is (120 - 40)/160 → 0.5.
                float near = 1f - Mathf.Clamp01((dNear - 40f * S) / (160f * S));
                // face is 1 when the camera looks straight at the centre (0.35 + 1 clamped), 0.35
                // when the centre is at 90°, and 0 once the angle passes about 110°. Max(1, dNear)
                // avoids dividing by zero.
                float face = Mathf.Clamp01(0.35f + Vector3.Dot(cam.transform.forward, toC / Mathf.Max(1f, dNear)));
                ScreenFx.Wash(new Color(1f, 0.95f, 0.84f), 0.82f * near * face, 0.45f, 0.35f, 1.3f);
            }

            // The object dies 4.8 s after release; billows given up to 4.6 s left are gone before
            // then.
            life = t + 4.8f;
        }

        /// <summary>
        /// Ends the gather without a burst: auraGate becomes 0 and the tent, shafts and shell are
        /// skipped. Each billow keeps its velocity and gets 0.6–1.4 s left, which, being under 1.6
        /// s, starts its alpha fade at once.
        /// </summary>
        internal void Fizzle()
        {
            if (released) return;
            released = true;
            fizzled = true;
            releasedAt = t;
            float fg = Fx3D.Floor(c);
            // A NaN floor is treated as no ground and puts the clamp plane a fixed 50 units below
            // the centre, unscaled by S.
            groundAt = new Vector3(c.x, float.IsNaN(fg) ? c.y - 50f : fg, c.z);
            for (int i = 0; i < billows.Count; i++) // everything just lets go
            {
                Billow b = billows[i];
                b.life = b.age + UnityEngine.Random.Range(0.6f, 1.4f);
                b.lit = 0f;
                billows[i] = b;
            }
            life = t + 1.5f;
        }

        /// <summary>
        /// Returns centre() unless it is null, throws, or gives a NaN x; in those cases the last
        /// known c is kept. Only x is tested for NaN.
        /// </summary>
        private Vector3 Safe()
        {
            try
            {
                if (centre != null)
                {
                    Vector3 p = centre();
                    if (!float.IsNaN(p.x)) return p;
                }
            }
            catch (Exception)
            { }
            return c;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Frames with no elapsed time, such as a paused game, neither advance nor redraw, so
            // the meshes keep their last content.
            if (dt <= 0f) return;
            t += dt;

            if (!released)
            {
                c = Safe();
                // An abandoned gather cleans itself up, for example after 5.2 s when gatherFor is
                // 1.2.
                if (t > gatherFor + 4f)
                {
                    Destroy(gameObject); // a gather with no matching end
                    return;
                }
            }
            else if (t > life)
            {
                Destroy(gameObject);
                return;
            }

            Camera cam = ScreenFx.Cam;
            // Without a camera nothing is aged or drawn this frame, but t and the lifetime checks
            // above still advance.
            if (cam == null) return;
            Vector3 cp = cam.transform.position;
            Vector3 cr = cam.transform.right;
            Vector3 cu = cam.transform.up;

            smoke.Clear();
            light.Clear();

            // ---------- billows ----------
            float sinceR = released ? t - releasedAt : -1f;
            // gather ramps from 0 to 1 over gatherFor and is pinned at 1 after release; it feeds
            // gathering-time lighting and aura size.
            float gather = released ? 1f : Mathf.Clamp01(t / gatherFor);

            // Walking backward keeps RemoveAt from skipping the next billow.
            for (int i = billows.Count - 1; i >= 0; i--)
            {
                Billow b = billows[i];
                b.age += dt;
                if (b.age > b.life)
                {
                    billows.RemoveAt(i);
                    continue;
                }

                b.p += b.v * dt;
                float drag = released ? 1.6f : 0.4f; // still travel, otherwise hang
                // Exponential decay is independent of frame rate: speed keeps exp(-0.4) ≈ 67% per
                // second while gathering and exp(-1.6) ≈ 20% per second after release.
                b.v *= Mathf.Exp(-drag * dt);
                // A per-billow swirl in x and z plus a steady 0.25 upward term, scaled by 1.2·S,
                // keeps the smoke drifting after its blast speed has died away.
                b.v += new Vector3(Mathf.Sin(b.seed + t * 0.7f), 0.25f, Mathf.Cos(b.seed * 1.3f + t * 0.6f)) * (1.2f * S * dt);
                b.size += b.grow * dt;

                if (!released)
                {
                    // while gathering, alpha just rises and holds
                    b.a = Mathf.MoveTowards(b.a, 0.72f, dt * 0.9f);
                }
                else
                {
                    float left = b.life - b.age;
                    // Min only lets alpha fall after release: with 0.8 s left the cap is 0.5 × 0.8
                    // = 0.4.
                    b.a = Mathf.Min(b.a,
                        Mathf.Clamp01(left / 1.6f) * 0.8f); // fade out over the last 1.6 s, 0.8 max
                    // lit eases down toward 0.25 at 0.35 per second, so a fully lit billow settles
                    // in about 2.1 s.
                    b.lit = Mathf.MoveTowards(b.lit, 0.25f, dt * 0.35f);
                }

                // The ground clamp applies only after release; it holds the puff's centre 0.3 ×
                // size above ground and cancels downward speed.
                if (b.p.y < groundAt.y + b.size * 0.3f && released)
                {
                    b.p.y = groundAt.y + b.size * 0.3f;
                    b.v.y = Mathf.Max(0f, b.v.y);
                }

                billows[i] = b;
                DrawBillow(ref b, cp, cr, cu, gather);
            }

            // ---------- soft world auras ----------
            float auraGate = fizzled ? 0f
                : released ? Mathf.Clamp01(1f - Fx.SS(1.2f, 3f, sinceR)) * (1f + 1.4f * Mathf.Clamp01(1f - sinceR / 0.5f)) // boosts to 2.4× for the burst
                : Fx.SS(0f, 1f, gather) * 0.55f;
            // Aura radius grows from 3·S to 8·S during gathering; after release it is driven by
            // sinceR/0.8 between 9·S and 18·S.
            float auraR = (released ? Mathf.Lerp(9f, 18f, Fx.Out(Mathf.Clamp01((sinceR) / 0.8f))) : Mathf.Lerp(3f, 8f, gather)) * S;
            // Four concentric discs, larger ones fainter. The outer two take auraGate as is, so
            // they get the full burst boost; the inner two cap it at 1.
            Glow(c, auraR * 4.5f, Pal.A(Sunlit, 0.16f * auraGate), cr, cu);
            Glow(c, auraR * 2.2f, Pal.A(Cream, 0.28f * auraGate), cr, cu);
            Glow(c, auraR, Pal.A(Core, 0.6f * Mathf.Min(1f, auraGate)), cr, cu);
            Glow(c, auraR * 0.4f, Pal.A(Color.white, 0.9f * Mathf.Min(1f, auraGate)), cr, cu);

            // ---------- the sun-tent ----------
            if (released && !fizzled)
            {
                float k = Fx.Out(Mathf.Clamp01(sinceR / 0.45f)); // fast: reaches the ground in 0.45 s
                // live scales every tent, column and ground-glow alpha.
                float live = Mathf.Clamp01(1f - Fx.SS(1.3f, 3.2f, sinceR));
                // Height is at least 2 so the tent keeps some length even when the centre is at or
                // below groundAt.
                float height = Mathf.Max(2f, c.y - groundAt.y);
                Vector3 apexW = Vector3.Lerp(c, groundAt, k);
                // The apex stays at c while the base point slides down toward groundAt as k rises.
                // At release k is 0, so Tent sees a zero-length axis and draws nothing.
                Tent(c, apexW, height * 0.95f * k + 2f * S, Pal.A(Cream, 0.36f * live), cp);
                Tent(c, apexW, height * 0.4f * k + 1f * S, Pal.A(Core, 0.42f * live), cp);
                Column(c, apexW, 2.6f * S, Pal.A(Color.white, 0.5f * live), cp);
                if (k > 0.95f)
                {
                    // Passing world right and forward as axes lays this glow flat on the ground;
                    // it appears only once the tent has nearly reached the floor.
                    Glow(groundAt + Vector3.up * 0.5f, height * 0.55f, Pal.A(Sunlit, 0.18f * live),
                         Vector3.right, Vector3.forward);
                }

                // gold shafts fanning out
                for (int i = 0; i < shafts.Count; i++)
                {
                    Shaft s = shafts[i];
                    // Each shaft ramps over 0.35 s after its own delay. Before the delay, local
                    // clamps to 0 and the shaft is skipped; with delay 0.2 and sinceR 0.3, local ≈
                    // 0.29.
                    float local = Mathf.Clamp01((sinceR - s.delay) / 0.35f);
                    float fade = Mathf.Clamp01(1f - Fx.SS(0.9f, 2.6f, sinceR - s.delay));
                    float span = local * fade;
                    if (span <= 0f) continue;
                    float flick = 0.8f + 0.2f * Mathf.Sin(s.seed + t * 3f); // slow breathing of alpha
                    // flick keeps alpha between 0.6 and 1.0 of its value. The beam is a quarter
                    // width at the root and full width at the tip.
                    Beam(c + s.dir * (2f * S), c + s.dir * (s.len * (0.5f + 0.5f * Fx.Out(span))), // root just off the centre; tip grows out
                         s.width * 0.25f, s.width, Pal.A(Cream, s.a * span * flick), cp);
                }
            }

            // Terminal shell: grows out over the first second after release while
            // fading linearly.
            if (released && !fizzled)
            {
                float sk = Mathf.Clamp01(sinceR / 1f);
                if (sk < 1f)
                {
                    // The shell's radius sweeps from 3·S to 50·S during its one second, while
                    // alpha falls linearly from 0.22 (for example 0.11 at 0.5 s).
                    float r2 = Mathf.Lerp(3f, 50f, Fx.Out(sk)) * S;
                    Shell(c, r2, Pal.A(Cream, 0.22f * (1f - sk)), cp);
                }
            }

            // ---------- submit ----------
            smoke.Apply(smokeMesh);
            light.Apply(lightMesh);
            // The bounds are a 600·S cube around c: vertices are in world space and reach far from
            // the centre, so this keeps culling from dropping them.
            var b2 = new Bounds(c, Vector3.one * 600f * S); // generous cull bounds
            smokeMesh.bounds = b2;
            lightMesh.bounds = b2;
        }

        private void DrawBillow(ref Billow b, Vector3 cp, Vector3 cr, Vector3 cu, float gather)
        {
            // Near-invisible billows add no geometry.
            if (b.a <= 0.01f) return;
            Vector3 toC = c - b.p;
            float dist = toC.magnitude;
            // n is the direction from the puff toward the centre, expressed in the camera's screen
            // plane (right, up); it falls back to up when the centre is straight ahead or behind.
            Vector3 n = new Vector3(Vector3.Dot(toC, cr), Vector3.Dot(toC, cu), 0f);
            n = n.sqrMagnitude > 0.0001f ? n.normalized : Vector3.up;

            float near = 1f - Mathf.Clamp01(dist / (40f * S));
            // After release lit is b.lit·(0.2 + 0.8·near²): with b.lit = 1 and a distance of 20·S,
            // near is 0.5 and lit is 0.4. While gathering it stays at or below 0.25.
            float lit = released ? b.lit * (0.2f + 0.8f * near * near) : 0.25f * gather * near;

            Color body = Color.Lerp(Ash, AshWarm, lit);
            body = Color.Lerp(body, Sunlit, 0.45f * lit);
            // The rim reaches full Cream once lit is about 0.71 or more.
            Color rim = Color.Lerp(AshWarm, Cream, Mathf.Clamp01(lit * 1.4f));

            int cStart = smoke.V(b.p, Pal.A(body, b.a * 0.9f));
            for (int k = 0; k < 10; k++)
            {
                // Ten rim points at 36° steps; wob varies each radius between about 0.72 and 1.28
                // and drifts with age.
                float ang = k * (Mathf.PI / 5f);
                Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                float wob = 1f + 0.18f * Mathf.Sin(b.seed * 3f + k * 2.3f + b.age * 0.8f)
                               + 0.1f * Mathf.Sin(b.seed + k * 5.1f);
                // Rim points facing the centre take the rim colour and up to 0.7·a alpha, against
                // 0.25·a on the far side.
                float facing = Mathf.Max(0f, dir.x * n.x + dir.y * n.y);
                Color ring = Color.Lerp(body, rim, facing * facing);
                smoke.V(b.p + (cr * dir.x + cu * dir.y) * (b.size * wob), Pal.A(ring, b.a * (0.25f + 0.45f * facing)));
            }
            // The fan joins the centre index to consecutive rim indices, and % 10 wraps the last
            // triangle back to the first rim point.
            for (int k = 0; k < 10; k++)
                smoke.Tri(cStart, cStart + 1 + k, cStart + 1 + (k + 1) % 10);

            // gold behind the ash reads through only while lit
            if (lit > 0.15f)
            {
                // The glow sits 0.45 × size toward the centre, so the light seems to come from
                // behind the smoke on that side.
                Vector3 glowAt = b.p + (cr * n.x + cu * n.y) * (b.size * 0.45f);
                Glow(glowAt, b.size * 0.75f, Pal.A(Sunlit, 0.16f * lit * b.a), cr, cu);
            }
        }

        /// <summary>An additive aura disc (centre + ring, gradient to transparency).</summary>
        private void Glow(Vector3 p, float r, Color col, Vector3 cr, Vector3 cu)
        {
            // Fourteen rim points at PI/7 steps around p, in the plane of the two axes given.
            if (col.a <= 0.003f) return;
            int start = light.V(p, col);
            Color edge = Pal.A(col, 0f);
            for (int k = 0; k < 14; k++)
            {
                float ang = k * (Mathf.PI / 7f);
                light.V(p + (cr * Mathf.Cos(ang) + cu * Mathf.Sin(ang)) * r, edge);
            }
            for (int k = 0; k < 14; k++)
                light.Tri(start, start + 1 + k, start + 1 + (k + 1) % 14);
        }

        private void Tent(Vector3 apex, Vector3 baseC, float halfWidth, Color col, Vector3 cp)
        {
            if (col.a <= 0.003f) return;
            // An axis shorter than 0.1 is skipped, which covers the first frame after release.
            Vector3 ax = baseC - apex;
            if (ax.sqrMagnitude < 0.01f) return;
            // Crossing the axis with the direction to the camera makes the strip face the viewer
            // broadside; world right is the fallback when the camera lies on the axis line.
            Vector3 side = Vector3.Cross(ax, cp - Vector3.Lerp(apex, baseC, 0.5f));
            side = side.sqrMagnitude > 0.000001f ? side.normalized : Vector3.right;
            Color edge = Pal.A(col, 0f);
            // Indices are counted from the buffer's size before this strip adds its rows of three
            // (left, centre, right).
            int start = light.v.Count;
            int segs = 6;
            for (int s = 0; s <= segs; s++)
            {
                float k = s / (float)segs;
                Vector3 pt = Vector3.Lerp(apex, baseC, k);
                // Width grows as k^0.8 from 0.6·S at the apex to halfWidth + 0.6·S at the base.
                float w = halfWidth * Mathf.Pow(k, 0.8f) + 0.6f * S; // apex keeps a little width
                // Centre alpha thins from 100% at the apex to 55% at the base.
                float gold = Mathf.Lerp(1f, 0.55f, k * k);
                light.V(pt - side * w, edge);
                light.V(pt, Pal.A(col, col.a * gold));
                light.V(pt + side * w, edge);
            }
            for (int s = 0; s < segs; s++)
            {
                // Row s and row s + 1 are joined by two quads, left half and right half, for 12
                // quads across the six segments.
                int q = start + s * 3;
                int r = q + 3;
                light.Quad(q, r, r + 1, q + 1);
                light.Quad(q + 1, r + 1, r + 2, q + 2);
            }
        }

        private void Column(Vector3 a, Vector3 b, float halfWidth, Color col, Vector3 cp)
        {
            // A beam that widens by 1.4× from a to b.
            Beam(a, b, halfWidth, halfWidth * 1.4f, col, cp);
        }

        private void Beam(Vector3 a, Vector3 b, float w0, float w1, Color col, Vector3 cp)
        {
            if (col.a <= 0.003f) return;
            Vector3 side = Vector3.Cross(b - a, cp - Vector3.Lerp(a, b, 0.5f));
            side = side.sqrMagnitude > 0.000001f ? side.normalized : Vector3.right;
            Color edge = Pal.A(col, 0f);
            int start = light.v.Count;
            const int segs = 4;
            for (int s = 0; s <= segs; s++)
            {
                float k = s / (float)segs;
                Vector3 pt = Vector3.Lerp(a, b, k);
                float w = Mathf.Lerp(w0, w1, k);
                // Alpha along the beam is 0.3·a at the root, about 0.88·a near k = 0.12, 0.5·a at
                // mid-length, and 0 at the tip.
                float alpha = col.a * (1f - k) * Mathf.Clamp01(k * 6f + 0.3f); // fades out at the far tip
                light.V(pt - side * w, edge);
                light.V(pt, Pal.A(col, alpha));
                light.V(pt + side * w, edge);
            }
            for (int s = 0; s < segs; s++)
            {
                int q = start + s * 3;
                int r = q + 3;
                light.Quad(q, r, r + 1, q + 1);
                light.Quad(q + 1, r + 1, r + 2, q + 2);
            }
        }

        /// <summary>The terminal shell: a sphere of additive gold whose alpha peaks
        /// where the surface is seen edge-on, so it reads as a glowing rim.</summary>
        private void Shell(Vector3 p, float r, Color col, Vector3 cp)
        {
            if (col.a <= 0.003f) return;
            int start = light.v.Count;
            // Ten latitude rings from pole to pole, each with 18 points at 20° steps; each pole
            // ring collapses to one point.
            const int rings = 9, per = 18;
            for (int i = 0; i <= rings; i++)
            {
                float th = Mathf.PI * i / rings;
                for (int j = 0; j < per; j++)
                {
                    float ph = 2f * Mathf.PI * j / per;
                    Vector3 n = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                    Vector3 pt = p + n * r;
                    Vector3 toCam = (cp - pt).normalized;
                    // perpendicular to the view brightest
                    float facing = 1f - Mathf.Abs(Vector3.Dot(n, toCam));
                    // Cubing facing sharpens the rim: a surface at 60° to the view (dot 0.5) keeps
                    // only 0.125 of the alpha.
                    light.V(pt, Pal.A(col, col.a * facing * facing * facing));
                }
            }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < per; j++)
                {
                    int q = start + i * per + j;
                    int k = start + i * per + (j + 1) % per;
                    // Quads join ring i to ring i + 1, with % per closing each band, for 9 × 18 =
                    // 162 quads.
                    light.Quad(q, k, k + per, q + per);
                }
        }

        // destroying the meshes is ours; the Mats materials are shared
        private void OnDestroy()
        {
            // Both meshes were created in Gather and belong to this component alone.
            if (smokeMesh != null) Destroy(smokeMesh);
            if (lightMesh != null) Destroy(lightMesh);
        }
    }
}
