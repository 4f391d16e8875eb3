/*
 * Handles the creature's body parts: it routes incoming blows to one of 13 parts, layers wound
 * meshes on them as their hp falls, and cuts a part off when its hp runs out. It also keeps the
 * per-bone shrink factors and the stump caps in step with which parts are gone. A severed part
 * becomes a Piece with a captured mesh, its own cut face, the wounds that were on it and two sets
 * of flesh strands. HurtPart drives this path: StageOf and UpdateStage add wounds, and Sever,
 * CheckDeath and BeginDeath follow once parts are lost. The same class also holds combat helpers
 * for leaps, picking a titan or a crowd, delayed collisions and an airstrike blast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Coroutine that moves t by delta over `seconds`, one share of dt/seconds per frame, and
        /// stops early if the unit goes away or dies. BidMove runs every frame, but the pose and
        /// Unbid only run when Bid succeeded at the start.
        /// </summary>
        private IEnumerator LeapOn(UnitRef t, Vector3 delta, float seconds)
        {
            bool bid = Bid(t);
            float tt = 0f;
            Fx3D.DustBlast(OnGround(Foot(t)), 3f * S * Titans.Smoke);
            while (tt < seconds && t.unit != null && !t.Dead)
            {
                float dt = Time.deltaTime; tt += dt;
                BidMove(t, delta * (dt / seconds));
                // The pose weight follows half a sine of progress: 0 at the start, 0.9 at the
                // halfway point and back to 0 at the end.
                if (bid) BidPose(t, Foot(t) + delta, false, Aim(t) + delta,
                    0.9f * Mathf.Sin(Mathf.Clamp01(tt / seconds) * Mathf.PI));
                yield return null;
            }
            if (bid) Unbid(t);
        }

        /// <summary>
        /// Returns the nearest reachable, living giant foe other than `not`, by flat distance from
        /// this creature's position. A foe must be strictly closer than `within` to count, and the
        /// method returns null when none is.
        /// </summary>
        private UnitRef OtherTitan(UnitRef not, float within)
        {
            UnitRef best = null; float d = within;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (ReferenceEquals(f, not) || f.unit == null || f.Dead || !f.Giant || !Reachable(f)) continue;
                float g = Hydra.Flat(Foot(f), pos);
                if (g < d) { d = g; best = f; }
            }
            return best;
        }

        /// <summary>
        /// Coroutine that waits `after` seconds and then, if o is still alive, smacks it, deals
        /// Dmg(250) and floors it along dir.
        /// </summary>
        private IEnumerator Collide(UnitRef o, Vector3 dir, float after)
        {
            float tt = 0f;
            while (tt < after) { tt += Time.deltaTime; yield return null; }
            if (o == null || o.unit == null || o.Dead) yield break;
            Smack(Aim(o), dir, 2f);
            Hurt(o, Dmg(250f), Vector3.zero);
            Floor(o, dir, 12f);
        }

        // Somewhere just inside `within` of him worth detonating over -- near a
        // spot where several specimens are standing.
        private Vector3 CrowdPoint(Vector3 near, float within)
        {
            // Scores each foe in the ring between 12*S and `within` by how many units stand within
            // 6*S of it, plus 6 if it is a giant. For example, a giant standing alone with CountIn
            // 1 scores 7 and beats a small foe scoring 5. Because bestN starts at 0, `near` is
            // returned when every score is 0.
            Vector3 best = near; int bestN = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead) continue;
                if (Hydra.Flat(o.Center, pos) > within || Hydra.Flat(o.Center, pos) < 12f * S) continue;
                int n = CountIn(o.Center, 6f * S) + (o.Giant ? 6 : 0);
                if (n > bestN) { bestN = n; best = o.Center; }
            }
            return OnGround(best);
        }

        // --- The airstrike itself.
        private void Detonate(Vector3 c, UnitRef mark)
        {
            // Flashes, rings and cracks at c, then hits everything small around it through
            // SmallHit.
            VfxKit.Explosion(c, 2.2f * S, BlastKind.Electric, Vector3.zero);
            Fx3D.Flash(c, OrPal.Gold, 60f * S, 8f, 0.35f);
            Fx.Star(c, 14f * S, OrPal.GoldHot, 0.18f);
            Fx.Ring(c, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 26f * S, 0.5f, Pal.A(OrPal.Gold, 0.8f), true, false);
            Fx.GroundCrack(OnGround(c), Vector3.up, 8f * S, true, true, false);
            Fx.Blast(c, 16f * S, 20f);
            ScreenFx.Shake(2.2f, 0.5f);
            SmallHit(c, 10f * S, 700f, Vector3.up * 24f, 60);
            // The marked giant is not hurt directly here; it is handled apart and the loop below
            // skips it.
            if (mark != null && mark.Giant && mark.unit != null && !mark.Dead)
            {
                Share(mark, 0.08f);
                Floor(mark, Flat(Foot(mark) - pos), 10f);
                AddDna(mark, 0);
            }
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (ReferenceEquals(o, mark) || o.unit == null || o.Dead || !o.Giant) continue;
                // Other giants take Dmg(300) only when their aim point is within 10*S of the
                // blast.
                if ((Aim(o) - c).magnitude < 10f * S) Hurt(o, Dmg(300f), Vector3.zero);
            }
        }

        /// <summary>
        /// Turns off each beam that exists and clears the clash state, so no beam fight carries on
        /// after it.
        /// </summary>
        private void BeamsOff()
        {
            if (cannonBeam != null) cannonBeam.Off();
            if (breathBeam != null) breathBeam.Off();
            for (int i = 0; i < gravBolt.Length; i++) if (gravBolt[i] != null) gravBolt[i].Off();
            if (reflectBeam != null) reflectBeam.Off();
            cannonClash = false; clashWith = null;
        }

        /// <summary>
        /// Arm 0 needs parts 4 and 6 still on; any other index needs parts 5 and 7.
        /// </summary>
        private bool ArmOk(int i)
        {
            return i == 0 ? (!partGone[4] && !partGone[6])
                          : (!partGone[5] && !partGone[7]);
        }

        /// <summary>
        /// Counts the lost legs, parts 10 and 11, as 0 to 2.
        /// </summary>
        private int LegsLost { get { return (partGone[10] ? 1 : 0) + (partGone[11] ? 1 : 0); } }
        private bool TailOk { get { return !partGone[12]; } }

        /// <summary>
        /// True only for segments k of 2 and up, and only once the tail, part 12, is gone.
        /// </summary>
        private bool TailCut(int k) { return partGone[12] && k >= 2; }

        /// <summary>
        /// The inited check keeps an hp that is still zero before setup from reading as drained.
        /// </summary>
        private bool Drained { get { return inited && hp <= 0f; } }

        private int PartsLeft
        {
            get
            {
                // Counts the parts of all 13 that are still attached; CheckDeath waits for this to
                // reach 0.
                int n = 0; for (int i = 0; i < 13; i++) if (!partGone[i]) n++; return n;
            }
        }

        private void InitParts()
        {
            for (int i = 0; i < 13; i++)
            {
                // Each part's pool is its PartShare fraction of maxHp, so maxHp must be set before
                // this runs. Growth starts at 1, which means fully formed.
                partMax[i] = PartShare[i] * maxHp;
                partHp[i] = partMax[i];
                partGrow[i] = 1f;
            }
        }

        /// <summary>
        /// The skin keys on boneK: a gone part's bones shrivel and a regrowing one swells back
        /// with its growth. Every bone is reset first, so the result follows the current parts.
        /// </summary>
        private void ApplyBoneK()
        {
            for (int b = 0; b < BoneN; b++) boneK[b] = 1f;
            for (int p = 0; p < 13; p++)
            {
                // A gone part shrinks its bones to 0.0001 rather than 0, and a growing one to its
                // growth value, which is floored the same way. Fully grown parts leave their bones
                // untouched.
                float k = partGone[p] ? 0.0001f : Mathf.Max(0.0001f, partGrow[p]);
                if (k >= 1f) continue;
                int[] bones = PartBones[p];
                // Min keeps the smallest factor when a bone is listed in several parts. For
                // example, a bone shared by a part growing at 0.4 and a gone part ends at 0.0001.
                for (int i = 0; i < bones.Length; i++) boneK[bones[i]] = Mathf.Min(boneK[bones[i]], k);
            }
        }

        // --- Being hit ---------------------------------------------------------

        private static int FirstBone(int p)
        {
            // Parts 0 and 1 both anchor at bone 3; every other part uses the first bone in its
            // list.
            return p == 0 || p == 1
                ? 3
                : PartBones[p][0];
        }

        /// <summary>
        /// Falls back to the body centre C until a pose has been set.
        /// </summary>
        private Vector3 Stump(int p) { return poseSet ? joint[FirstBone(p)] : C; }

        private void HurtPart(int box, float dmg, Vector3 from)
        {
            // near is true when the blow comes from the negative side of `right`. In box 0 it
            // chooses part 0 over part 1.
            if (!poseSet || dmg <= 0f) return;
            bool near = Vector3.Dot(from - C, right) < 0f;

            int p = -1;
            float roll = UnityEngine.Random.value;
            switch (box)
            {
                case 0:
                    // In box 0, a roll under 0.12 picks part 0 or 1 (12%), a roll under 0.42 picks
                    // part 3 (30%), and anything else picks part 2 (58%). Boxes not listed leave p
                    // at -1.
                    p = roll < 0.12f ? (near ? 0 : 1)
                      : roll < 0.42f ? 3 : 2;
                    break;
                case 3: p = roll < 0.5f ? 4 : 6; break;
                case 4: p = roll < 0.5f ? 5 : 7; break;
                case 5: p = 8; break;
                case 6: p = 9; break;
                case 7: p = 10; break;
                case 8: p = 11; break;
                case 9: p = 12; break;
            }

            // A heavy enough blow sprays hide and flesh from the box it landed on.
            if (dmg > 0.008f * maxHp)
            {
                // The spray rises past 0.8% of maxHp, with strength dmg over 3% of maxHp clamped
                // to 0.4..2. With maxHp 10000, a blow of 150 gives 0.5 and a blow of 900 is
                // clamped to 2.
                Vector3 at = box >= 0 && box < boxRb.Length && boxRb[box] != null ? boxRb[box].position : C;
                Gouge(at, (at - from).normalized, Mathf.Clamp(dmg / (0.03f * maxHp), 0.4f, 2f));
            }

            // Fully drained, blows count double and any part can be cut off.
            if (Drained)
            {
                dmg *= 2f;
                if (p < 0 || partGone[p]) p = NearestPart(from);
            }
            if (p < 0) return;

            // A blow that lands where the piece is gone goes to something still here.
            while (partGone[p])
            {
                // Walks up the holder chain. For example, a blow on gone part 8 goes to 6; if 6 is
                // gone it goes to 4. If the chain runs out, the blow is dropped unless he is
                // drained.
                int alt = Holder(p);
                if (alt < 0)
                {
                    if (!Drained) return;
                    p = NearestPart(from);
                    if (p < 0) return;
                    break;
                }
                p = alt;
            }

            // Not worth anything while it was forming (and not once he is down --
            // it has to be able to break something to let him die).
            if (partGrow[p] < 1f && !Drained) return;

            // Damage first raises the wound stage, and only then can the part break.
            partHp[p] -= dmg;
            UpdateStage(p);
            if (partHp[p] <= 0f)
            {
                // The piece flies away from the hit on the ground plane at 17..24*S, plus 10..14*S
                // upward. A hit straight above the stump falls back to -fwd.
                Vector3 away = Stump(p) - from; away.y = 0f;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
                Sever(p, away * UnityEngine.Random.Range(17f, 24f) * S + Vector3.up * UnityEngine.Random.Range(10f, 14f) * S);
            }
        }

        /// <summary>
        /// Returns -1 when all parts are gone. Up to 4 of random jitter on the squared distance
        /// lets near ties go either way.
        /// </summary>
        private int NearestPart(Vector3 from)
        {
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < 13; i++)
            {
                if (partGone[i]) continue;
                float d = (Stump(i) - from).sqrMagnitude + UnityEngine.Random.value * 4f;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // The piece whose hp decides this one's ruin -- the limb a weapon or tool
        // is held in, the body an extremity hangs off.
        private static int Holder(int p)
        {
            // Chains end at -1: 8 goes to 6 then 4, 9 goes to 7 then 5, and 0, 1 and 3 go to 2.
            switch (p)
            {
                case 0: case 1: case 3: return 2;
                case 8: return 6;
                case 9: return 7;
                case 6: return 4;
                case 7: return 5;
                default: return -1;
            }
        }

        // Digs a spray of hide and flesh along a hit -- more of them the
        // deeper it goes.
        private void Gouge(Vector3 at, Vector3 dir, float k)
        {
            // The count is 3 + 4k rounded, so k 0.4 gives 5 chunks and k 2 gives 11.
            int n = Mathf.RoundToInt(3f + 4f * k);
            for (int i = 0; i < n; i++)
            {
                Vector3 dv = (dir + UnityEngine.Random.insideUnitSphere * 0.8f).normalized
                             * UnityEngine.Random.Range(5f, 11f) + Vector3.up * 4f;
                // Even chunks are rock-type in hide colours and odd ones are blood in flesh
                // colours, so the kinds alternate.
                bool bone = (i % 2) == 0;
                Chunks.Emit(bone ? ChunkKind.Rock : ChunkKind.Blood, at, dv,
                    bone ? OrPal.Hide : OrPal.Flesh, bone ? OrPal.HideDark : OrPal.Tissue,
                    (bone ? 0.35f : 0.22f) * S * k, 0.08f * S, 1.4f, 20f, 0.3f, groundY);
            }
        }

        // =======================================================================
        // Wounds. A generated mesh per kind -- a wide shallow gouge, a deeper
        // wound, and two with bone showing through, the last also used as the
        // stump cap.

        private static void BuildWoundMeshes()
        {
            // The meshes are static and built only once, then shared by every wound object.
            if (woundMesh != null) return;
            woundMesh = new Mesh[4];
            for (int k = 0; k < 4; k++)
            {
                MB b = new MB();
                float squash = k == 0 ? 2.4f : 1f;      // a gouge is wide and shallow
                // A fixed seed per kind makes each kind's wobble come out the same on every build.
                System.Random rnd = new System.Random(k * 31 + 7);
                // hole radius and depth with the ring around it
                float[] rr = { 0f, 0.45f, 0.78f, 1f, 1.18f };
                float[] zz = { 0f, -0.18f, 0.05f, 0.16f, -0.05f };
                // The centre dips to -0.28, but only to -0.05 for kind 3, the stump cap.
                zz[0] = k == 3 ? -0.05f : -0.28f;
                Color[] col = {
                    OrPal.FleshDark, Color.Lerp(OrPal.FleshDark, OrPal.Flesh, 0.6f),
                    OrPal.Flesh, OrPal.Tissue, OrPal.Hide };

                int deepest = b.V(new Vector3(0f, 0f, zz[0]), col[0]);
                // Ring vertices start here, 18 per ring for rings 1..4. Ring r, spoke s is at
                // start + (r-1)*18 + s.
                int start = b.v.Count;
                for (int r = 1; r <= 4; r++)
                    for (int s = 0; s < 18; s++)
                    {
                        float a = s * Mathf.PI * 2f / 18f;
                        // Rings 2 and up wobble in radius by up to ±0.11*r, so the outer rim is
                        // the most ragged.
                        float wob = r >= 2 ? 1f + 0.22f * ((float)rnd.NextDouble() - 0.5f) * r : 1f;
                        float rad = rr[r] * wob;
                        b.V(new Vector3(Mathf.Cos(a) * rad * squash, Mathf.Sin(a) * rad,
                            zz[r] + 0.05f * ((float)rnd.NextDouble() - 0.5f)), col[r]);
                    }
                // A fan joins the centre vertex to ring 1, and quads then join each ring to the
                // next one out.
                for (int s = 0; s < 18; s++) b.Tri(deepest, start + (s + 1) % 18, start + s);
                for (int r = 0; r < 3; r++)
                    for (int s = 0; s < 18; s++)
                    {
                        int i0 = start + r * 18 + s, i1 = start + r * 18 + (s + 1) % 18;
                        int o0 = i0 + 18, o1 = i1 + 18;
                        b.Quad(i0, i1, o1, o0);
                    }

                // Deep wounds: bone showing through in the middle
                if (k >= 2)
                {
                    // Kind 3 gets a thick, short bone (radius 0.38, height 0.35) and kind 2 a
                    // thin, longer one (0.22, 0.55). Each top height is also randomised by
                    // 0.7..1.3.
                    float br = k == 3 ? 0.38f : 0.22f, bz = k == 3 ? 0.35f : 0.55f;
                    int boneBase = b.v.Count;
                    for (int s = 0; s < 8; s++)
                    {
                        float a = s * Mathf.PI * 2f / 8f;
                        b.V(new Vector3(Mathf.Cos(a) * br, Mathf.Sin(a) * br, -0.1f), OrPal.Bone);
                        b.V(new Vector3(Mathf.Cos(a) * br * 0.8f, Mathf.Sin(a) * br * 0.8f, bz * (0.7f + 0.6f * (float)rnd.NextDouble())),
                            Color.Lerp(OrPal.Bone, OrPal.Flesh, 0.25f));
                    }
                    for (int s = 0; s < 8; s++)
                    {
                        // The bone vertices alternate base and top, so base s sits at boneBase +
                        // 2s and its top at the next index.
                        int i0 = boneBase + s * 2, i1 = boneBase + (s + 1) % 8 * 2;
                        b.Quad(i0, i1, i1 + 1, i0 + 1);
                    }
                    int tip = b.V(new Vector3(0f, 0f, bz), new Color(0.55f, 0.2f, 0.18f));
                    // A single tip vertex at height bz closes the top of the bone tube with a fan.
                    for (int s = 0; s < 8; s++) b.Tri(tip, boneBase + s * 2 + 1, boneBase + (s + 1) % 8 * 2 + 1);
                }
                woundMesh[k] = b.ToMesh("tae_or_wound" + k.ToString());
            }
        }

        private Transform WoundObject(int kind)
        {
            // The object shares the static mesh and sits under root, so it follows the body until
            // it is reparented.
            BuildWoundMeshes();
            GameObject o = new GameObject("TAE_OrgaWound");
            o.transform.SetParent(root, false);
            var mf = o.AddComponent<MeshFilter>(); mf.sharedMesh = woundMesh[kind];
            var mr = o.AddComponent<MeshRenderer>();
            KaijuLighting.Bind(mr, woundMesh[kind]);
            return o.transform;
        }

        private float BoneLen(int b)
        {
            for (int i = 0; i < BoneN; i++)
                if (Parent[i] == b && (b != 1 || i == 2)) return restOff[i].magnitude;
            return EndLen[b] > 0 ? EndLen[b] : 1.5f;
        }

        private void AddWound(int p, int kind)
        {
            // Parts 0 and 1 get no wounds.
            if (p == 0 || p == 1) return;
            int[] bones = PartBones[p];
            int bone = bones[UnityEngine.Random.Range(0, bones.Length)];
            Vector3 axis = restAxis[bone];
            // A random normal is taken square to the bone's rest axis. If the random direction ran
            // along the axis, a cross with right stands in for it.
            Vector3 n = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, axis);
            if (n.sqrMagnitude < 0.0001f) n = Vector3.Cross(axis, Vector3.right);
            n.Normalize();
            // The wound sits 20..80% of the way along the bone and is pushed out to 0.82 of the
            // bone radius, so it rests on the surface.
            float at = UnityEngine.Random.Range(0.2f, 0.8f) * BoneLen(bone);
            Wound w = new Wound {
                part = p, bone = bone, kind = kind, n = n,
                off = axis * at + n * (BoneRad[bone] * 0.82f),
                size = BoneRad[bone] * UnityEngine.Random.Range(0.35f, 0.6f) * (kind == 0 ? 0.8f : 1f),
                t = WoundObject(kind)
            };
            // These convert the rest-space offset and facing into the bone's local frame, which
            // OnBone applies when parenting.
            w.lp = Quaternion.Inverse(restRot[bone]) * w.off;
            w.lr = Quaternion.Inverse(restRot[bone]) * Quaternion.LookRotation(n, axis);
            OnBone(w);
            wounds.Add(w);
            Vector3 at0 = joint[bone] + world[bone] * (w.off * S);
            Chunks.Emit(ChunkKind.Blood, at0, world[bone] * n * 6f + Vector3.up * 3f,
                OrPal.Flesh, OrPal.Tissue, 0.25f * S, 0.05f, 0.9f, 18f, 0.5f, groundY);
        }

        private int StageOf(int p)
        {
            // Max(1) on the pool avoids dividing by zero. Ratios of 0.85 and up give stage 0, 0.6
            // gives 1, 0.35 gives 2, 0.15 gives 3, and below that 4. For example, half hp is stage
            // 2.
            float r = partHp[p] / Mathf.Max(1f, partMax[p]);
            return r < 0.15f ? 4 : r < 0.35f ? 3 : r < 0.6f ? 2 : r < 0.85f ? 1 : 0;
        }

        private bool AncestorGone(int p)
        {
            // Reports whether any part up the holder chain is gone.
            for (int h = Holder(p); h >= 0; h = Holder(h)) if (partGone[h]) return true;
            return false;
        }

        private void UpdateStage(int p)
        {
            int s = StageOf(p);
            // The stage only climbs here, one step at a time. A jump from 0 to 3 therefore adds 1
            // + 2 + 2 wounds and three gouges.
            while (partStage[p] < s)
            {
                partStage[p]++;
                // New damage adds wounds layered on what is already there.
                switch (partStage[p])
                {
                    case 1: AddWound(p, 0); break;
                    case 2: AddWound(p, 1); AddWound(p, 0); break;
                    case 3: AddWound(p, 2); AddWound(p, 1); break;
                    default: AddWound(p, 2); AddWound(p, 1); AddWound(p, 0); break;
                }
                Gouge(Stump(p), UnityEngine.Random.onUnitSphere, 0.8f + 0.3f * partStage[p]);
            }
        }

        private void HealStage(int p)
        {
            int s = StageOf(p);
            // Only a drop in stage does anything. Each call removes at most one wound, even when
            // the stage falls by more than one.
            if (s >= partStage[p]) return;
            partStage[p] = s;
            // mending closes the most recent mark first
            for (int i = wounds.Count - 1; i >= 0; i--)
                if (wounds[i].part == p && !wounds[i].onPiece && !wounds[i].cap)
                {
                    Fx3D.Steam(wounds[i].t.position, 3, 0.8f * S);
                    UnityEngine.Object.Destroy(wounds[i].t.gameObject);
                    wounds.RemoveAt(i);
                    break;
                }
        }

        private void OnBone(Wound w)
        {
            if (w.t == null) return;
            if (w.cap)
            {
                // A stump seals over at the joint it was cut from.
                int b = w.bone, p = Parent[b] < 0 ? b : Parent[b];
                w.t.SetParent(boneT[p], false);
                Vector3 aim = Vector3.Cross(restAxis[b], Vector3.right);
                if (aim.sqrMagnitude < 0.0001f) aim = Vector3.forward; // bone along the x axis: any roll will do
                w.t.localPosition = Quaternion.Inverse(restRot[p]) * (restHead[b] - restHead[p]);
                w.t.localRotation = Quaternion.Inverse(restRot[p]) * Quaternion.LookRotation(restAxis[b], aim);
                w.t.localScale = Vector3.one * w.size;
                return;
            }
            // A surface wound hangs off its own bone, using the local pose stored by AddWound.
            w.t.SetParent(boneT[w.bone], false);
            w.t.localPosition = w.lp; w.t.localRotation = w.lr;
            w.t.localScale = Vector3.one * w.size;
        }

        private void PoseWounds()
        {
        }

        // Shows each stump cap while its part is gone (and what held it is not),
        // and each other wound while its part is still there.
        private void ShowStumps()
        {
            for (int i = 0; i < wounds.Count; i++)
            {
                Wound w = wounds[i];
                // Wounds on pieces and wounds whose object is gone are skipped. Visibility is only
                // set when it changes.
                if (w.t == null || w.onPiece) continue;
                bool should = w.cap ? partGone[w.part] && !AncestorGone(w.part) : !partGone[w.part];
                if (w.t.gameObject.activeSelf != should) w.t.gameObject.SetActive(should);
            }
        }

        /// <summary>
        /// Poses wounds in world space every call. Surface wounds are also hidden once their bone
        /// has shrunk to half size or less.
        /// </summary>
        private void PoseWoundsOld()
        {
            for (int i = 0; i < wounds.Count; i++)
            {
                Wound w = wounds[i];
                if (w.onPiece || w.t == null) continue; // already parented to its piece's object
                bool alive = w.cap ? partGone[w.part] && !AncestorGone(w.part)
                                   : !partGone[w.part] && boneK[w.bone] > 0.5f;
                if (w.t.gameObject.activeSelf != alive) w.t.gameObject.SetActive(alive);
                if (!alive) continue;
                int b = w.bone;
                if (w.cap)
                {
                    Vector3 axis = world[b] * restAxis[b];
                    w.t.position = joint[b];
                    w.t.rotation = Quaternion.LookRotation(axis, world[b] * Vector3.forward);
                    w.t.localScale = Vector3.one * (w.size * S);
                }
                else
                {
                    w.t.position = joint[b] + world[b] * (w.off * S);
                    w.t.rotation = Quaternion.LookRotation(world[b] * w.n, world[b] * restAxis[b]);
                    w.t.localScale = Vector3.one * (w.size * S);
                }
            }
        }

        private LineRenderer Strand(Transform parent)
        {
            // The strand starts disabled, with 10 world-space points and a slightly randomised
            // flesh colour. DrawStrand turns it on when it has something to draw.
            GameObject go = new GameObject("tissue");
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 10;
            lr.numCapVertices = 2;
            lr.sharedMaterial = Mats.Solid;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            Color c = Color.Lerp(OrPal.Flesh, OrPal.FleshDark, UnityEngine.Random.value * 0.5f);
            Color d = Color.Lerp(OrPal.Tissue, OrPal.Flesh, UnityEngine.Random.value * 0.5f);
            lr.startColor = c; lr.endColor = d;
            lr.enabled = false;
            return lr;
        }

        // Draws a strand from a toward b, at most `reach` long, whipping and
        // sagging less the tighter (`tight`) it is held.
        private void DrawStrand(LineRenderer lr, Vector3 a, Vector3 b, float reach, float width, float phase, float tight)
        {
            if (lr == null) return;
            Vector3 d = b - a; float L = d.magnitude;
            // The strand is hidden when the reach falls under 0.2*S or its ends meet.
            if (reach < 0.2f * S || L < 0.001f) { if (lr.enabled) lr.enabled = false; return; }
            if (!lr.enabled) lr.enabled = true;
            Vector3 dir = d / L;
            // When the reach is shorter than the gap, the strand stops short of b.
            float use = Mathf.Min(reach, L);
            Vector3 u = Vector3.Cross(dir, Vector3.up);
            // A vertical strand has no cross with up, so right is used for the side axis instead.
            if (u.sqrMagnitude < 0.0001f) u = Vector3.right;
            u.Normalize();
            Vector3 v = Vector3.Cross(u, dir);
            float t = Time.time;
            // With S 1 and a use of 8, a slack strand (tight 0) whips 1.2 + 0.08 = 1.28 and a taut
            // one (tight 1) only 0.08.
            float whip = (1f - tight) * Mathf.Min(1.2f * S, use * 0.25f) + 0.08f * S;
            for (int i = 0; i < 10; i++)
            {
                float k = i / 9f;
                // Bellies out in the middle and catches itself at both ends.
                float belly = Mathf.Sin(k * Mathf.PI) * (tight > 0.5f ? 1f : k);
                Vector3 p = a + dir * (use * k);
                p += u * (Mathf.Sin(k * 9f + t * 6f + phase) * whip * belly);
                p += v * (Mathf.Cos(k * 7f + t * 5f + phase * 1.7f) * whip * 0.7f * belly);
                // Slack strands sag at the middle by up to 12% of their length. For example, a use
                // of 10 sags 1.2.
                p += Vector3.down * ((1f - tight) * use * 0.12f * Mathf.Sin(k * Mathf.PI));
                strandPts[i] = p;
            }
            // strandPts is one shared buffer, filled and handed over on each call; it must hold 10
            // points.
            lr.SetPositions(strandPts);
            lr.startWidth = width * S; lr.endWidth = width * 0.3f * S;
        }

        // --- Severing -------------------------------------------------------

        private void Sever(int p, Vector3 vel)
        {
            // Severing is done once per part. Parts listed in PartWith fall with it.
            if (partGone[p]) return;
            Vector3 at = Stump(p);
            int[] with = PartWith[p];

            partGone[p] = true; partGoneAt[p] = Time.time;
            for (int i = 0; i < with.Length; i++) if (!partGone[with[i]])
                partGoneAt[with[i]] = Time.time;
            partHp[p] = 0f;
            for (int i = 0; i < with.Length; i++) { partGone[with[i]] = true; partHp[with[i]] = 0f; }

            // The stump leaks as it opens.
            Chunks.Emit(ChunkKind.Blood, at, vel * 0.15f + Vector3.up * 5f,
                OrPal.Flesh, OrPal.Tissue, 0.45f * S, 0.08f, 1.3f, 18f, 0.4f, groundY);
            for (int i = 0; i < 3; i++)
                Chunks.Emit(ChunkKind.Blood, at, UnityEngine.Random.onUnitSphere * 7f + Vector3.up * 3f,
                    OrPal.Flesh, OrPal.FleshDark, 0.3f * S, 0.05f, 1.1f, 18f, 0.4f, groundY);

            Gouge(at, vel.normalized, 1.8f);
            Fx.Star(at, 3f * S, OrPal.Tissue, 0.1f);
            ScreenFx.Shake(1f, 0.25f);
            ScreenFx.Hitstop(0.06f, 0.05f);
            Kick(-vel.normalized, 0.8f);
            spasmYaw += UnityEngine.Random.Range(-10f, 10f);

            // These two are not cut loose as a piece; they come back after a wait.
            if (p == 0 || p == 1)
            {
                // Parts 0 and 1 make no piece; they are set to return 9 seconds later.
                partBack[p] = Time.time + 9f;
                CheckDeath();
                return;
            }

            // A cap over the stump left behind.
            int bone = FirstBone(p);
            Wound st = new Wound {
                part = p, bone = bone, kind = 3, cap = true,
                size = BoneRad[bone] * 0.95f, t = WoundObject(3)
            };
            OnBone(st); wounds.Add(st);

            // Parts 2, 4, 5 and 10 and up fly at size 1.5, parts 3, 6 and 7 at 1.15, and the rest
            // at 0.8.
            Piece pc = new Piece { part = p, bone = bone, v = vel,
                spin = UnityEngine.Random.insideUnitSphere * 420f,
                size = p == 2 || p == 4 || p == 5 || p >= 10 ? 1.5f
                     : (p == 3 || p == 6 || p == 7 ? 1.15f : 0.8f) };
            pc.rad = BoneRad[bone] * S * 0.9f;
            // Keeps the bone's world rotation at the moment of cutting, combined with its rest
            // rotation.
            pc.captured = world[bone] * restRot[bone];

            GameObject go = new GameObject("TAE_OrgaPiece");
            go.transform.position = at;
            pc.t = go.transform;
            pc.axis = world[bone] * restAxis[bone];
            // A limb keeps the shape it was cut from.
            try
            {
                int[] bs = PartBones[p];
                string[] bones = new string[bs.Length];
                for (int i = 0; i < bs.Length; i++) bones[i] = BoneName[bs[i]];
                pc.mesh = skin.Capture(pc.t, bones);
            }
            catch (Exception e)
            {
                Plugin.WarnOnce("orpiece", "Orga: could not cut a piece away: " + e.Message);
            }
            // If the mesh capture failed, no piece flies; instead the part is set to return after
            // 10 seconds.
            if (pc.mesh == null)
            {
                UnityEngine.Object.Destroy(go);
                partBack[p] = Time.time + 10f;
                CheckDeath();
                return;
            }

            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = pc.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            KaijuLighting.Bind(mr, pc.mesh);

            // The face of the cut, sealed flat over the open end of the piece.
            int tb = bone;
            Wound cut = new Wound {
                part = p, bone = bone, kind = 3, cap = true, onPiece = true,
                size = BoneRad[tb] * 0.95f, t = WoundObject(3)
            };
            cut.t.SetParent(go.transform, false);
            cut.t.localPosition = Vector3.zero;
            // The cut face sits at the piece origin and looks back against the bone axis, over the
            // open end.
            cut.t.localRotation = Quaternion.LookRotation(-pc.axis);
            cut.t.localScale = Vector3.one * (cut.size * S);
            pc.cutFace = cut;

            // Wounds on the severed bones go with the piece.
            for (int i = 0; i < wounds.Count; i++)
            {
                Wound w = wounds[i];
                if (w.cap || w.onPiece || w.t == null) continue;
                bool mine = false;
                // Only bones of p itself are checked. The wounds keep their world pose as they
                // move onto the piece and are flagged so stump handling and healing skip them.
                foreach (int b in PartBones[p]) mine |= b == w.bone;
                if (mine)
                {
                    w.onPiece = true;
                    w.t.gameObject.SetActive(true);
                    w.t.SetParent(go.transform, true);
                }
            }

            for (int i = 0; i < pc.fromHim.Length; i++)
            {
                // One set of strands hangs from the body and one from the piece, each with a
                // random offset seed.
                pc.fromHim[i] = Strand(root);
                pc.seedHim[i] = UnityEngine.Random.insideUnitSphere * 0.7f;
            }
            for (int i = 0; i < pc.fromIt.Length; i++)
            {
                pc.fromIt[i] = Strand(pc.t);
                pc.seedIt[i] = UnityEngine.Random.insideUnitSphere * 0.5f;
            }
            pieces.Add(pc);

            // Losing part 2, 3 or 4..7 during an action while nothing is held breaks off that
            // action and makes him reel backward.
            if (busy && (p == 2 || p == 3 || (p >= 4 && p <= 7)) && held == null)
                { Interrupt(); StartCoroutine(Run(Reel(-fwd))); }
            CheckDeath();
        }

        private void MarkLow(int p)
        {
            // Flags every flying piece of part p as low.
            for (int i = 0; i < pieces.Count; i++)
                if (pieces[i].part == p) pieces[i].low = true;
        }

        // Cuts a part off and throws it on an arc that lands at `landAt`
        // after `seconds`.
        private void TearOff(int p, Vector3 landAt, float seconds)
        {
            Vector3 at = Stump(p);
            Vector3 to = landAt - at;
            float g = 26f * S;
            // The launch velocity is horizontal gap over seconds, plus vertical gap over seconds
            // plus half of 26*S times seconds. With S 1, a flat 20-unit throw over 1 second gives
            // 20 across and 13 up. Seconds must be above zero.
            Vector3 v = new Vector3(to.x, 0f, to.z) / seconds + Vector3.up * (to.y / seconds + 0.5f * g * seconds);

            Sever(p, v);
        }

        private void CheckDeath()
        {
            // Death starts only once he is drained and all 13 parts are gone, and only once.
            if (Drained && PartsLeft == 0 && !dying && !dead) BeginDeath();
        }
    }
}
