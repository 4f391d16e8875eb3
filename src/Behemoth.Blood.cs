/*
 * Draws blood and wound effects for the kaiju and exposes the combat entry points other systems
 * call on it. Ground stains come from cached procedural spatter meshes and share a static ring of
 * pools with a per-frame deposit budget; flying drops go through EmitBloodDrop, which both the
 * burst helper Blood and the per-limb BleedFrom use. UpdateCutFaces drives the per-limb wound
 * stages and stump caps each frame, and both feed BleedFrom, which keeps its own per-part timers
 * and tracked port positions. Most external calls check Fighting first, then Interrupt and start a
 * coroutine through Run, so only one scripted action owns the pose fields at a time.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Builds a spatter mesh once per kind*4+variant slot and returns it from stainShapes after
        /// that. Callers pass a variant from 0 to 3 and a kind from KindOf, also 0 to 3, so slots 0
        /// to 15 are used. Each of the six rings is a fan: a centre point plus 15 rim points and 15
        /// triangles.
        /// </summary>
        private static Mesh StainShape(int variant, int kind = 0)
        {
            int index = kind * 4 + variant;
            if (stainShapes[index] != null) return stainShapes[index];
            var m = new MB();
            // The centre colour is more opaque (0.92) than the rim colour (0.7).
            Color blood = Bleeding.Hue(kind, new Color(0.3f, 0.012f, 0.025f, 0.92f));
            int N = 6, K = 15;
            for (int ring = 0; ring < N; ring++)
            {
                float rot = variant * 1.62f + ring * 2.4f;
                // Ring 0 is the main blob, with radius 1 at the origin. The other rings are small
                // droplets, 0.08 to 0.155 across. For example, variant 1, ring 1 gives rot 4.02,
                // sin about -0.77, and radius about 0.138.
                float radius = ring == 0 ? 1f : 0.08f + 0.075f * Mathf.Abs(Mathf.Sin(rot));
                Vector3 oval = ring == 0 ? Vector3.zero : new Vector3(Mathf.Cos(rot) * 1.2f, Mathf.Sin(rot) * 1.35f, 0f);
                // start is the index returned for the centre point, and the 15 rim points follow
                // as start+1..start+15. The Tri loop below depends on that order.
                int start = m.V(oval, blood);
                for (int k = 0; k < K; k++)
                {
                    float theta = k * 2f * Mathf.PI / K;
                    // The two harmonics move each rim point between about 0.66 and 1.14 of the
                    // radius, which gives a lumpy outline.
                    float wiggle = radius * (0.9f + 0.12f * Mathf.Sin(theta * 3f + rot) + 0.12f * Mathf.Cos(theta * 5f - rot));
                    m.V(oval + new Vector3(Mathf.Cos(theta) * wiggle, Mathf.Sin(theta) * wiggle, 0f),
                        Bleeding.Hue(kind, new Color(0.37f, 0.026f, 0.035f, 0.7f)));
                }
                // The modulo joins rim point 14 back to rim point 0 and closes the fan.
                for (int k = 0; k < K; k++) m.Tri(start, start + 1 + k, start + 1 + (k + 1) % K);
            }
            return stainShapes[index] = m.ToMesh("Godzilla blood spatter " + index);
        }

        /// <summary>
        /// Either grows an existing pool near the hit point or places a new stain in the next ring
        /// slot. The default colour is all zero and maps to kind 0.
        /// </summary>
        internal static void BloodStain(Vector3 point, Vector3 velocity, float radius, Color blood = default)
        {
            // At most six deposits are allowed per frame. The count rises before TryGround, so a
            // deposit with no ground hit still uses up budget.
            if (depositFrame != Time.frameCount) { depositFrame = Time.frameCount; deposits = 0; }
            if (deposits >= 6) return;
            deposits++;
            if (!Fx.TryGround(point + Vector3.up * 0.7f, 2.8f, out Vector3 at, out Vector3 normal)) return;
            for (int i = 0; i < pools.Length; i++)
            {
                var pool = pools[i];
                // A pool can only take this deposit if it faces the same way as the ground normal
                // (dot product at least 0.9). Empty slots are skipped.
                if (pool == null || Vector3.Dot(normal, pool.transform.forward) < 0.9f) continue;
                Vector3 d = at - pool.transform.position;
                // The hit must lie within 0.73 of the pool's x scale plus the drop radius, and no
                // more than 0.11 off its plane.
                if (d.sqrMagnitude > Mathf.Pow(pool.transform.localScale.x * 0.73f + radius, 2f) ||
                    Mathf.Abs(Vector3.Dot(d, normal)) > 0.11f) continue;
                Vector3 feed = pool.transform.localScale;
                // Growth per drop is capped at 0.85 or 8 times the radius, whichever is smaller,
                // and Max never lets a pool shrink. For radius 0.05, cap is 0.4 and x goes from
                // 0.3 to 0.311.
                float cap = Mathf.Min(0.85f, radius * 8f);
                feed.x = Mathf.Max(feed.x, Mathf.Min(cap, feed.x + radius * 0.22f));
                feed.y = Mathf.Max(feed.y, Mathf.Min(cap * 1.6f, feed.y + radius * 0.28f));
                pool.transform.localScale = feed;
                // Setting age to 0 restarts the merged pool's age, and the return means no new
                // decal is made.
                pool.age = 0f;
                return;
            }
            // Sheared sprayers are pressed along the ground they hit. Keeping them flat gives a spatter pattern instead of competing standing decals.
            Vector3 flow = Vector3.ProjectOnPlane(velocity, normal);
            // When the velocity along the ground is almost zero, as for a drop falling straight
            // down, Vector3.right is used as the stain's direction.
            Quaternion rotation = Fx.Rot(normal, flow.sqrMagnitude > 0.001f ? flow : Vector3.right);
            // pools is a ring buffer: the oldest stain in this slot is destroyed before it is
            // reused, which caps the number of live stains at pools.Length.
            if (pools[nextPool] != null) Object.Destroy(pools[nextPool].gameObject);
            // The stain is lifted 0.019 along the normal and gets DryMark as its per-frame tint
            // callback.
            var stain = Fx.Make("Godzilla blood", StainShape(Random.Range(0, 4), KindOf(blood)), Mats.Alpha, at + normal * 0.019f, rotation, 1f, 18f, DryMark);
            float spread = radius * Random.Range(2.3f, 3.7f);
            // The stain is stretched along the flow by up to 2.6 times. For flow speed 5, the
            // factor is 1 + 0.6 = 1.6.
            stain.transform.localScale = new Vector3(spread, spread * (1f + Mathf.Clamp(flow.magnitude * 0.12f, 0f, 1.6f)), 1f);
            pools[nextPool] = stain;
            nextPool = (nextPool + 1) % pools.Length;
        }

        /// <summary>
        /// Order matters: all-zero input gives 0, blue above red gives 1, then green above 0.6 red
        /// gives 2 before the 0.3 test can give 3. For example, (0.3, 0.2, 0.1) gives 2.
        /// </summary>
        private static int KindOf(Color c)
        {
            if (c.r <= 0f && c.g <= 0f && c.b <= 0f) return 0;
            if (c.b > c.r) return 1;
            if (c.g > 0.6f * c.r) return 2;
            if (c.g > 0.3f * c.r) return 3;
            return 0;
        }
        /// <summary>
        /// When dry is 1, the tint is (0.51, 0.72, 0.82), so red drops the most. Alpha is driven
        /// only by the last part of t, from 0.75 to 1.
        /// </summary>
        private static void DryMark(FxObj mark, float t)
        {
            float dry = Fx.SS(0.05f, 0.68f, t);
            mark.Tint(new Color(1f - 0.49f * dry, 1f - 0.28f * dry, 1f - 0.18f * dry, 1f - Fx.SS(0.75f, 1f, t)));
        }

        /// <summary>
        /// Does nothing when 3D effects are off. The clamped value grows with height above floor:
        /// at 10 units it is 1.7 + sqrt(1.8), about 3.04. Below 0.5 units the 1.7 base is clamped
        /// up to 2.
        /// </summary>
        internal static void EmitBloodDrop(Vector3 point, Vector3 velocity, float radius, float floor)
        {
            if (!Plugin.Effects3D.Value) return;
            Chunks.Emit(ChunkKind.Blood, point, velocity, new Color(0.52f, 0.015f, 0.038f), new Color(0.17f, 0.009f, 0.025f),
                radius, radius * 0.76f, Mathf.Clamp(1.7f + Mathf.Sqrt(Mathf.Max(0f, point.y - floor) * 0.18f), 2f, 5f), 18f, 0.17f, floor + 0.025f);
        }

        /// <summary>
        /// Every third drop (i = 0, 3, 6 and so on) is a fine spray: smaller (0.028 to 0.054 of
        /// scale), more scattered, and up to 8.7 times scale in speed. The rest are heavier drops
        /// of 0.06 to 0.14. A drops value of zero or less emits nothing.
        /// </summary>
        internal static void Blood(Vector3 point, Vector3 outward, float scale, int drops, float floor)
        {
            if (!Plugin.Effects3D.Value) return;
            for (int i = 0; i < drops; i++)
            {
                bool spray = i % 3 == 0;
                // The constant upward term makes drops arc before they fall.
                Vector3 velocity = outward * Random.Range(0.45f, 1.1f) + Random.insideUnitSphere * (spray ? 0.94f : 0.42f) + Vector3.up * 0.25f;
                EmitBloodDrop(point + Random.insideUnitSphere * (scale * 0.085f), velocity * scale * Random.Range(2f, spray ? 8.7f : 5.8f), scale * (spray ? Random.Range(0.028f, 0.054f) : Random.Range(0.06f, 0.14f)), floor);
            }
        }

        /// <summary>
        /// Builds the stump cap for a part once and keeps it in tornFaces; UpdateCutFaces asks for
        /// parts 0 to 4. Five rings of 17 points go from an outer lip set back at depth -0.52 to a
        /// small inner ring, and the inner ring is closed to a recess point. Nine strands are added
        /// on top.
        /// </summary>
        private static Mesh TornFace(int part)
        {
            if (tornFaces[part] != null) return tornFaces[part];
            var mesh = new MB();
            float offset = part * 2.37f;
            int[,] ring = new int[5, 17];
            float[] radius = { 0.87f, 1f, 0.78f, 0.45f, 0.12f };
            float[] depth = { -0.52f, 0.02f, 0.11f, 0.035f, 0.08f };
            Color[] color = { new Color(0.19f,0.12f,0.1f), new Color(0.32f,0.1f,0.085f),
                new Color(0.61f,0.125f,0.12f), new Color(0.32f,0.038f,0.057f), new Color(0.23f,0.035f,0.046f) };
            for (int r = 0; r < 5; r++)
            {
                for (int k = 0; k < 17; k++)
                {
                    float theta = k * 2f * Mathf.PI / 17f;
                    // offset shifts the ragged pattern for each part, so the five caps don't look
                    // the same.
                    float ragged = Mathf.Sin(3f * theta + offset) * 0.07f + Mathf.Cos(7f * theta - offset) * 0.08f;
                    float y = radius[r] * (1f + ragged);
                    // Ring 1 is the lip, and its depth follows the ragged pattern 1.7 times, so it
                    // is the most uneven edge.
                    float z = depth[r] + ragged * (r == 1 ? 1.7f : 0.45f);
                    // The 0.83 factor makes the cap oval. Brightness per point varies from 0.74 to
                    // 1.02 times the ring colour.
                    ring[r, k] = mesh.V(new Vector3(y * Mathf.Cos(theta), 0.83f * y * Mathf.Sin(theta), z),
                        MB.Mul(color[r], 0.88f + 0.14f * Mathf.Cos(k * 2.7f + r)));
                }
            }
            int recess = mesh.V(new Vector3(0f, 0f, 0.09f), color[4]);
            for (int k = 0; k < 17; k++)
            {
                int a = k, b = (k + 1) % 17;
                // Four bands of quads join each ring to the next, and a triangle closes the
                // innermost ring to the recess.
                for (int r = 0; r < 4; r++) mesh.Quad(ring[r, a], ring[r, b], ring[r + 1, b], ring[r + 1, a]);
                mesh.Tri(ring[4, a], ring[4, b], recess);
            }
            for (int n = 0; n < 9; n++)
            {
                // The 2.4 radian step spreads the nine strands around the rim. Strands 0, 3 and 6
                // start further out at 0.69, with a paler colour and a width of 0.049; the others
                // start at 0.48 with a width of 0.123.
                float theta = offset + n * 2.4f;
                var outward = new Vector3(Mathf.Cos(theta), 0.83f * Mathf.Sin(theta), 0f);
                bool heavy = n % 3 == 0;
                var start = outward * (heavy ? 0.69f : 0.48f);
                var bend = start + outward * 0.07f + Vector3.forward * (heavy ? 0.36f : 0.24f);
                var end = bend + new Vector3(-0.08f * Mathf.Sin(theta), -0.09f, 0.1f + 0.12f * Mathf.Sin(n + offset));
                AddStrand(mesh, start, bend, end, heavy ? 0.049f : 0.123f, heavy ? new Color(0.78f, 0.52f, 0.42f) : new Color(0.54f, 0.087f, 0.108f));
            }
            return tornFaces[part] = mesh.ToMesh("Godzilla torn tissue " + part);
        }

        /// <summary>
        /// Adds a tapered five-sided tube through three points, with widths of 1.2, 0.75 and 0.16
        /// times width, and closes only the far end.
        /// </summary>
        private static void AddStrand(MB mesh, Vector3 start, Vector3 bend, Vector3 end, float width, Color color)
        {
            // ring is read before 15 new points are added. The indices below are offsets from it,
            // so they assume those points take consecutive indices from ring.
            int ring = mesh.v.Count;
            for (int station = 0; station < 3; station++)
            {
                Vector3 at = station == 0 ? start : station == 1 ? bend : end;
                float amount = width * (station == 0 ? 1.2f : station == 1 ? 0.75f : 0.16f);
                for (int k = 0; k < 5; k++)
                {
                    float a = k * 2f * Mathf.PI / 5f;
                    mesh.V(at + new Vector3(Mathf.Cos(a) * amount, Mathf.Sin(a) * amount, 0f), MB.Mul(color, 0.86f + 0.14f * Mathf.Cos(a)));
                }
            }
            for (int station = 0; station < 2; station++)
                for (int k = 0; k < 5; k++)
                {
                    int a = ring + station * 5 + k, b = ring + station * 5 + (k + 1) % 5;
                    // Each quad joins one point of a station to the matching point of the next
                    // station, which sits 5 indices later.
                    mesh.Quad(a, b, b + 5, a + 5);
                }
            // Three triangles fan from ring+10 and fill the last pentagon. The start end is left
            // open, where it sits against the cap.
            for (int k = 1; k < 4; k++) mesh.Tri(ring + 10, ring + 10 + k, ring + 11 + k);
        }

        private float CutRadius(int p) { return S * cutRadius[p]; }

        /// <summary>
        /// Works out how badly limb p is damaged and swaps its muscle display group to match. While
        /// the limb is attached and damaged, it bleeds from the wound port.
        /// </summary>
        private void UpdateLimbWound(int p)
        {
            // A limb with no max health is skipped, which also avoids dividing by zero below.
            if (rMax[p] <= 0f) return;
            // A lost limb's loss falls as rGrow rises. An attached limb's loss is the share of
            // health missing; at 40 percent health, loss is 0.6.
            float loss = rLost[p] ? 1f - rGrow[p] : 1f - Mathf.Clamp01(rHp[p] / rMax[p]);
            // loss 0.6 gives 1.8, which rounds to stage 2.
            int stage = Mathf.Clamp(Mathf.RoundToInt(3f * loss), 0, 3);
            if (stage != limbStage[p])
            {
                // Limb p owns four consecutive groups starting at 50 + 4p, one per stage. The old
                // stage is hidden before the new one is shown.
                int muscle = 50 + 4 * p;
                godzilla.SetGroupVisible(muscle + limbStage[p], false);
                godzilla.SetGroupVisible(muscle + stage, true);
                limbStage[p] = stage;
            }
            if (!rLost[p] && stage > 0)
            {
                var arm = godzilla.Bone(woundBones[p]);
                // Even limbs spray toward -bRight and odd limbs toward +bRight.
                BleedFrom(p, arm.TransformPoint(limbPort[p]), (p % 2 == 0 ? -1f : 1f) * bRight, loss);
            }
        }

        /// <summary>
        /// Runs every frame for parts 0 to 4. Part 4 has a cap but no limb stage.
        /// </summary>
        private void UpdateCutFaces()
        {
            for (int p = 0; p <= 4; p++)
            {
                if (p < 4) UpdateLimbWound(p);
                // A cap appears only for a lost part. It shrinks as rGrow rises and is hidden once
                // grow drops below 0.01.
                float grow = rLost[p] ? 1f - Fx.SS(0.02f, 0.5f, rGrow[p]) : 0f;
                if (grow < 0.01f)
                {
                    if (cuts[p] != null && cuts[p].gameObject.activeSelf) cuts[p].gameObject.SetActive(false);
                    continue;
                }
                var bone = godzilla.Bone(retainedBone[p]);
                Vector3 point = bone.TransformPoint(stumpPort[p]);
                // The cap object is created on first need and reused after that.
                if (cuts[p] == null) cuts[p] = Part("exposed cut", TornFace(p), root, Mats.Solid2);
                var cut = cuts[p];
                if (!cut.gameObject.activeSelf) cut.gameObject.SetActive(true);
                cut.position = point;
                cut.rotation = bone.rotation;
                // The cap follows the retained bone each frame, scaled by the part's cut radius
                // times grow.
                cut.localScale = Vector3.one * (CutRadius(p) * grow);
                BleedFrom(p, point + bone.forward * (0.14f * CutRadius(p)), bone.forward, grow);
            }
        }

        /// <summary>
        /// Sends drops from a wound. How many and how fast depends on time since lastInjury, how
        /// exposed the wound is, and how fast the port is moving.
        /// </summary>
        private void BleedFrom(int p, Vector3 point, Vector3 normal, float exposure)
        {
            float now = Time.time;
            float age = Mathf.Max(0f, now - lastInjury[p]);
            // Gush decays with a 4.4 s time constant for parts 0 to 4 and 2.7 s for others. Part 0
            // at 4.4 s gives about 0.37 times exposure.
            float gush = Mathf.Exp(-age / (p <= 4 ? 4.4f : 2.7f)) * exposure;
            // The port's velocity comes from its last tracked position and is capped at 5 S. It is
            // zero on the first call for a part.
            Vector3 port = portTracked[p] ? Vector3.ClampMagnitude((point - lastPort[p]) / Mathf.Max(0.001f, Time.deltaTime), 5f * S) : Vector3.zero;
            // Tracking is updated before the early return, so velocity stays correct on frames
            // that emit nothing.
            lastPort[p] = point;
            portTracked[p] = true;
            // Bleeding stops on death, below 0.12 exposure, more than 18 s after the injury, and
            // between scheduled bursts.
            if (dead || dying || exposure < 0.12f || age > 18f || now < bleedDue[p] || !Plugin.Effects3D.Value) return;
            bool fresh = gush > 0.22f;
            // Fresh wounds spurt every 0.48 to 0.68 s. Older ones trickle, and low exposure
            // stretches the gap by up to about 4.5 times.
            bleedDue[p] = now + (fresh ? Random.Range(0.48f, 0.68f) : Random.Range(0.8f, 1.6f) / Mathf.Max(0.22f, exposure));
            // A gush of 0.5 gives 2 + 3 = 5 drops.
            int amount = fresh ? 2 + Mathf.RoundToInt(6f * gush) : 1;
            for (int i = 0; i < amount; i++)
            {
                // Outward speed falls across the burst, so the last drop leaves at about 0.42 of
                // the first drop's speed.
                float outward = fresh ? Mathf.Lerp(1.1f, 8.5f, gush) * (1f - 0.58f * i / amount) : 0.3f;
                var velocity = port * 0.65f + S * (normal * outward + Random.insideUnitSphere * (fresh ? 0.65f : 0.12f) + Vector3.down * 0.42f);
                // Drops keep 65 percent of the port's motion and are stacked a little apart along
                // the normal.
                EmitBloodDrop(point + normal * (S * 0.03f * i), velocity, S * Random.Range(0.045f, 0.105f), groundY);
            }
        }
        internal void GravityGrip(BlackHole h)
        {
            if (!Fighting) return;
            Interrupt();
            // The struggle runs until the hole ends, lets go, or fighting stops. Nothing resets
            // the pose when it finishes.
            StartCoroutine(Run(GravityStruggle(h)));
        }
        private IEnumerator GravityStruggle(BlackHole h)
        {
            float fx = 0f;
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                float er = Gravity.Strain(h, u);
                Vector3 pull = Gravity.Toward(h, pos);
                Face(pos + pull * 20f, 120f, dt);
                crouch = 0.75f + 0.2f * er;
                pitchAdd = -14f * (0.6f + 0.4f * er) + Mathf.Sin(Time.time * 17f) * 3f * er;
                tailLift = 0.4f;
                jawWant = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.time * 1.6f));
                eyeNarrow = 1f;
                headBusy = true;
                headAim = NeckBase + Vector3.up * (1.6f * S) - pull * (0.6f * S) + pull * (0.8f * S * er);
                for (int q = 0; q < 2; q++)
                {
                    float q0 = q == 0 ? -1f : 1f;
                    // Each arm's phase loops faster as strain rises, from 0.8 to 2 cycles per
                    // second. The half-cycle offset makes the two claws alternate.
                    float ph = Mathf.Repeat(Time.time * (0.8f + 1.2f * er) + q * 0.5f, 1f);
                    armAim[q] = OnGround(pos + pull * ((2.6f + 1.2f * ph) * S) + right * (q0 * 1.6f * S)) + Vector3.up * (GzHandDrop * S);
                    armW[q] = 1f;
                }
                fx -= dt;
                // Furrows, pebbles, dust and the 8 percent roar chance are run in batches, once
                // every 0.08 s at most.
                if (fx <= 0f)
                {
                    fx = 0.08f;
                    for (int q = 0; q < 2; q++)
                    {
                        Vector3 claw = OnGround(armAim[q]);
                        VfxKit.Furrow(claw, Vector3.up, pull, 2f * S, 0.6f * S);
                        if (Random.value < 0.5f) Fx3D.Pebbles(claw + Vector3.up * 0.3f, -pull + Vector3.up, 3, 7f, S * 0.7f);
                    }
                    Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 1.8f * S * Titans.Smoke);
                    if (Random.value < 0.08f) Sfx.Cue(KaijuCue.GodzillaRoar, chest, 0.6f);
                }
                yield return null;
            }
        }
        internal void HorizonSurvived(UnitRef by)
        {
            if (!Fighting) return;
            // Health is set to 4 percent of max health, with a floor of 1, whatever it was before.
            // For max health 5000 that is 200.
            hp = Mathf.Max(1f, 0.04f * maxHp);
            Afire.On(by, u, 12f, BlastKind.Atomic, 0f, 0f);
            Sfx.Cue(KaijuCue.GodzillaPain, chest, 1f);
            new GameObject("TAE_HorizonAftermath").AddComponent<HorizonAftermath>().Set(this);
        }
        internal bool HorizonReady { get { return Fighting && !busy && !Downed; } }
        internal void HorizonSpent()
        {
            if (!Fighting) return;
            Interrupt();
            StartCoroutine(Run(Spent()));
        }
        private IEnumerator Spent()
        {
            Sfx.Cue(KaijuCue.GodzillaGrowl, chest, 0.8f);
            // Runs for 4.5 s. The quench only starts after 75 percent (3.375 s), so the hunched,
            // steaming pose holds until then and then eases back.
            for (float t = 0f; t < 4.5f; t += Time.deltaTime)
            {
                float q = t / 4.5f;
                float dt = Time.deltaTime;
                float quench = Fx.SS(0.75f, 1f, q);
                float draft = Mathf.Sin(Time.time * 3.2f);
                crouch = Mathf.Lerp(0.95f, 0.2f, quench);
                pitchAdd = Mathf.Lerp(12f, 0f, quench) + draft * 2f;
                jawWant = 0.45f + 0.35f * Mathf.Max(0f, draft);
                eyeNarrow = 1f - quench;
                headBusy = true;
                headAim = NeckBase + fwd * (1.2f * S) - Vector3.up * (Mathf.Lerp(1.4f, -1f, quench) * S) + Vector3.up * (0.2f * S * draft);
                for (int k = 0; k < 2; k++)
                {
                    armAim[k] = OnGround(pos + fwd * (2.6f * S) + right * ((k == 0 ? -1.4f : 1.4f) * S)) + Vector3.up * (0.4f * S);
                    armW[k] = 1f - quench;
                }
                // The chance grows with frame time, so steam comes out about ten times a second
                // whatever the frame rate.
                if (Random.value < dt * 10f) Fx3D.Steam(chest + Random.insideUnitSphere * (2f * S), 2, 2f * S);
                if (Random.value < dt * 6f) Fx3D.Puff(chest + Random.insideUnitSphere * (2.5f * S), Vector3.up * (2f * S), 1f * S, 4f * S, 2f, new Color(0.2f, 0.19f, 0.2f), new Color(0.1f, 0.1f, 0.1f), false);
                yield return null;
            }
        }
        /// <summary>
        /// k is clamped to 0..1, so 0.3 leaves 70 percent of the charge.
        /// </summary>
        internal void DrainEnergy(float k) { rayCharge *= 1f - Mathf.Clamp01(k); }

        private void StopRayAudio()
        {
            rayCharging = false;
            // The audio object is destroyed as well as stopped, so each charge or fire starts on a
            // fresh source.
            if (rayAudio != null) { rayAudio.Stop(); Object.Destroy(rayAudio.gameObject); rayAudio = null; }
        }
        private void BeginRayCharge()
        {
            StopRayAudio();
            rayCharging = true;
            rayAudio = Sfx.HydraSound(Sfx.BeCharge, headPos, headT, 1f);
        }
        private void FireRayAudio()
        {
            StopRayAudio();
            rayAudio = Sfx.HydraSound(Sfx.BeBreath != null ? Sfx.BeBreath : Sfx.RayClip, Mouth(), headT, 1f);
        }
        private void BiteAudio(Vector3 at)
        {
            // Bites play sound at most every 0.15 s, and fall back to the crunch clip when there
            // is no bite clip.
            if (Time.time < nextBiteAudio) return;
            nextBiteAudio = Time.time + 0.15f;
            if (Sfx.BeBite != null) Sfx.HydraSound(Sfx.BeBite, at, root, 1f);
            else Sfx.Play(Sfx.Crunch, at, 1f, 0.8f);
        }
        /// <summary>
        /// Health is scaled down but never below 1, so this can't kill: 300 with frac 0.1 becomes
        /// 270.
        /// </summary>
        internal void Bleed(float frac) { if (Fighting) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac))); }
        internal Vector3 Facing { get { return fwd; } }
        internal Transform VisualRoot { get { return root; } }
        internal bool RayFull { get { return Fighting && rayCharge >= 1f; } }
        internal void SpendRay() { rayCharge = 0f; }
        internal void Nudge(Vector3 delta)
        {
            if (!Fighting || seized || falling || heldDown) return;
            // Only the horizontal push is kept, tripled into heave, and the body sags a little.
            delta.y = 0f; heave += delta * 3f; sagVel -= 1.2f * S;
        }
        internal bool StaggerBy(Vector3 away)
        {
            if (!Combat.MayKnock(u) || !Fighting || seized || falling || heldDown || downT > 0f || directed) return false;
            away.y = 0f; Interrupt();
            // If the push has almost no horizontal part, the stagger goes backward along -fwd.
            StartCoroutine(Run(Stagger(away.sqrMagnitude > 1e-4f ? away.normalized : -fwd)));
            return true;
        }
        internal bool Downed { get { return Fighting && downT > 1f && !seized && !falling && !heldDown; } }
        internal float Energy { get { return Mathf.Clamp01(rayCharge); } }
        internal Vector3 HeadPoint { get { return headPos; } }
        /// <summary>
        /// Only extends downtime that is already running, and never while held down.
        /// </summary>
        internal void StayDown(float seconds) { if (downT > 0f && !heldDown) downT = Mathf.Max(downT, seconds); }
        internal bool HoldDown()
        {
            if (!Fighting || seized || falling || heldDown) return false;
            if (!Combat.May(u)) return false;
            // downT of 99 keeps the body down until HoldRelease clears it.
            Interrupt(); heldDown = true; heldAt = Time.time; busy = true; downT = 99f;
            HeldPose();
            Combat.Bind(u, Combat.Kind.Hold);
            return true;
        }
        internal void HeldPose()
        {
            if (!heldDown) return;
            // Each call refreshes heldAt and puts the pinned pose back.
            heldAt = Time.time; downT = 99f;
            roll = -downSide * 82f;
            crouch = 1.9f;
            pitchAdd = -38f;
            altWant = 0f; stride = Vector3.zero;
        }

        internal void HeldSlide(Vector3 delta)
        {
            delta.y = 0f;
            Vector3 slid = pos + delta;
            // The move is only made where CanStand allows, and height is kept.
            if (CanStand(slid)) pos = new Vector3(slid.x, pos.y, slid.z);
        }

        internal void HoldRelease(bool getUp)
        {
            if (!heldDown) return;
            heldDown = false; downT = 0f; EndMove();
            // GetUp starts from the same roll, crouch and pitch HeldPose sets, so the body doesn't
            // pop when it rises.
            if (getUp && Fighting) StartCoroutine(Run(GetUp(-downSide * 82f, 1.9f, -38f)));
        }

        private IEnumerator GetUp(float roll0, float crouch0, float pitch0)
        {
            float t = 0f;
            while (t < 0.9f)
            {
                t += Time.deltaTime;
                // a goes from 1 to 0 over 0.9 s. Crouch ends at 0.6, not 0, and arm 0 braces on
                // the ground.
                float a = 1f - Fx.SS(0f, 1f, t / 0.9f);
                roll = roll0 * a; crouch = crouch0 * a + 0.6f * (1f - a); pitchAdd = pitch0 * a;
                armAim[0] = OnGround(pos - right * (2f * S) + fwd * (1f * S)) + Vector3.up * (GzHandDrop * S); armW[0] = a;
                yield return null;
            }
            roll = 0f; armW[0] = 0f;
        }

        internal void TakeShare(float frac)
        {
            if (!Fighting) return;
            float before = hp;
            // On its last legs the body dies outright. Otherwise it loses 80 percent of frac, with
            // a floor of 1.
            hp = KaijuOps.OnLastLegs(hp, maxHp) ? 0f : Mathf.Max(1f, hp * (1f - frac * 0.8f));
            // Part damage gets whichever is larger, the real loss or 0.6 frac of max health. With
            // max 1000, hp 500 and frac 0.25, the real loss is 100 and 150 is reported.
            hurtT = 0.3f; PartDamage(Mathf.Max(before - hp, frac * maxHp * 0.6f), null);
            calls.Play(KaijuCue.GodzillaPain, headPos, 1f, 1f);
        }
        internal void Thrash() { headVel += Random.insideUnitSphere * (5f * S); sagVel -= 0.4f * S; }
        internal void ThrowOffRider(UnitRef rider)
        {
            if (!Fighting || rider == null || rider.hydra == null) return;
            heldDown = false; downT = 0f; EndMove();
            StartCoroutine(Run(SwatOff(rider)));
        }
        /// <summary>
        /// Phases run in order: 0.38 s tail wind-up, 0.12 s tail snap and knock, 0.55 s aiming, 0.4
        /// s beam, then getting up.
        /// </summary>
        private IEnumerator SwatOff(UnitRef rider)
        {
            var hy = rider.hydra; float r0 = -downSide * 76f;
            Vector3 away = hy.GroundPos - pos; away.y = 0f;
            // If the rider is within 1 unit horizontally, the body swats sideways along downSide.
            // Normalize always runs.
            if (away.sqrMagnitude < 1f) away = right * downSide; away.Normalize();
            for (float t = 0f; t < 0.38f;)
            {
                t += Time.deltaTime;
                float a = Fx.Out(t / 0.38f);
                roll = r0; crouch = 1.8f; pitchAdd = -36f; tailLift = 1.5f * a; tailStretch = 1f + 0.4f * a;
                yield return null;
            }
            Sfx.Play(Sfx.Whoosh, tailPts[13], 1f, 0.5f);
            for (float t = 0f; t < 0.12f;)
            {
                t += Time.deltaTime;
                roll = r0; crouch = 1.8f; pitchAdd = -36f; tailLift = Mathf.Lerp(1.5f, -0.2f, t / 0.12f); tailStretch = 1.5f;
                yield return null;
            }
            tailLift = 0f; tailStretch = 1f;

            if (hy.Fighting)
            {
                Vector3 body = hy.BodyCenter;
                Fx.Clash(body, away, true);
                Fx.Ring(body, Fx.Rot(away, Vector3.up), 1f * S, 8f * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
                BeImpact(body, Element.Steel, 1.4f, true);
                ScreenFx.Hitstop(0.08f, 0.05f); ScreenFx.Shake(1.2f, 0.4f);
                Sfx.Play(Sfx.Thump, body, 1f, 0.45f);
                hy.Knock(away);
            }
            headBusy = true;
            for (int i = 0; i < 12; i++) spWant[i] = 1f;
            eyeWant = 1f;
            Fx.Star(spineTip[11], 2f * S, BePal.RayCore, 0.12f);
            for (float t = 0f; t < 0.55f;)
            {
                t += Time.deltaTime;
                roll = r0 * 0.7f; crouch = 1.6f; pitchAdd = -30f;
                Vector3 tp = hy.BodyCenter;
                headAim = NeckBase + (tp - NeckBase).normalized * (2.2f * S); headLook = tp;
                jawWant = 0.15f;
                yield return null;
            }
            Vector3 m0 = Mouth();
            Fx.Star(m0, 4f * S, BePal.RayCore, 0.12f);
            Sfx.Play(Sfx.FireBurst, m0, 1f, 0.5f);
            bool burst = false;
            for (float t = 0f; t < 0.4f;)
            {
                t += Time.deltaTime;
                roll = r0 * 0.7f; crouch = 1.6f; pitchAdd = -30f;
                Vector3 tp = hy.Fighting ? hy.BodyCenter : m0 + headDir * (12f * S);
                headAim = NeckBase + (tp - NeckBase).normalized * (2.2f * S); headLook = tp;
                jawWant = 1f;
                // The beam tip sweeps from the mouth to the target over the first 0.1 s.
                beam.Set(Mouth(), Vector3.Lerp(Mouth(), tp, Mathf.Clamp01(t / 0.1f)), 0.75f * S);
                ScreenFx.Shake(0.6f, 0.1f);
                // The burst flag makes the hit and the 25 percent health share land only once.
                if (!burst && t >= 0.1f)
                {
                    burst = true;
                    Fx.Star(tp, 8f * S, Color.white, 0.14f);
                    Fx3D.Fireball(tp, 3f * S, false); Fx3D.Flash(tp, BePal.RayCore, 40f * S, 6f, 0.3f);
                    Fx.Ring(tp, Fx.Rot(away, Vector3.up), 1f * S, 9f * S, 0.35f, Pal.A(BePal.Ray, 0.8f), true, true);
                    Fx3D.Sparks(tp, away, 18, 16f, BePal.RayCore, BePal.Ray, 0.07f);
                    ScreenFx.Shake(1.3f, 0.4f);
                    if (hy.Fighting)
                    {
                        // The music calls wrap TakeShare, so KaijuMusic sees the health from
                        // before and after the hit.
                        float h = KaijuMusic.Before(u, hy.MusicUnit);
                        hy.TakeShare(0.25f);
                        KaijuMusic.Hit(u, hy.MusicUnit, h);
                        hy.Shove(away, 13f * S);
                    }
                }
                yield return null;
            }
            beam.Off(); headBusy = false; jawWant = 0.4f;
            // The counterattack costs 0.35 ray charge and raises heat to at least 0.5.
            rayCharge = Mathf.Max(0f, rayCharge - 0.35f); heat = Mathf.Max(heat, 0.5f);
            eyeWant = 0f;
            StartCoroutine(Retract());
            // GetUp is stepped inside this coroutine, so SwatOff only ends once the body has
            // risen.
            var rise = GetUp(r0 * 0.7f, 1.6f, -30f);
            while (rise.MoveNext()) yield return null;
        }
        /// <summary>
        /// Runs only while fighting, and interrupts any current action before the knockback starts.
        /// </summary>
        internal void KickedOff(Vector3 away) { if (Fighting) { Interrupt(); StartCoroutine(Run(KickedBack(away))); } }
    }
}
