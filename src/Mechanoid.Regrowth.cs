/*
 * Runs two systems of the same mech. The first is a mounted attack: it crouches over a target,
 * plants both live feet astride it, pins and rides it, and plays a punch combo whose effects grow
 * with the punch index. The second is per-part damage across eight indexed parts, with index 6 the
 * chassis. Hits pick a part and drain its health. A broken mechanical part sheds its pieces as
 * debris. While berserk, it regrows five seconds later as flesh, and a torn flesh part becomes
 * regrowable again the same way. Flesh meshes are built once and shared, each part's renderers are
 * kept per part, and UpdateOrganic advances growK, tints, pulses veins and draws spine glows every
 * frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>Crouch needed to sit over a target of this size.</summary>
        private float SeatCrouch(UnitRef t) {
            // Seat height is the target's aim height above ground plus one titan scale plus 0.6*S,
            // clamped to [2.6*S, 4.4*S]. With S=1, aim 2 above ground and TitanScale 1, seat is
            // 3.6. The crouch is then HipH minus seat/S, clamped to [0.4, 2.4]. If HipH were 5,
            // the crouch would be 1.4.
            float seat = Mathf.Clamp(Aim(t).y - groundY + 1f * TitanScale(t) + 0.6f * S, 2.6f * S, 4.4f * S);
            return Mathf.Clamp(HipH - seat / S, 0.4f, 2.4f);
        }
        /// <summary>Plant both live feet wide and a little behind, astride the target.</summary>
        private void Straddle(float crouchK) {
            // The crouch is set even when both legs are broken and no foot gets planted.
            crouch = crouchK;
            for (int i = 0; i < 2; i++) {
                // A broken leg is skipped, so its footAim and footW keep whatever they held
                // before.
                if (!LegOk(i)) {
                    continue;
                }
                float side = i == 0 ? -1f : 1f;
                // Leg 0 goes to the left (negative right) and leg 1 to the right, each 2.7*S out
                // to the side and 0.8*S behind the body, snapped to the ground by OnGround.
                footAim[i] = OnGround(pos + right * (side * 2.7f * S) - fwd * (0.8f * S));
                footW[i] = 1f;
            }
        }
        /// <summary>Hold the target pinned and keep the body on its mount seat.</summary>
        private void Ride(UnitRef t, bool held, Vector3 pinAt, Vector3 headWay, float writhe, float h) {
            // The pin runs first, and the seat is then computed from the same pinAt and headWay,
            // so body and hold agree on one frame's pose.
            Pin(t, held, pinAt, headWay, writhe);
            Vector3 toSeat = MountSeat(t, held, pinAt, headWay) - pos;
            // Only the horizontal gap is corrected; this move never changes the body's height.
            toSeat.y = 0f;
            // The step closes 12*h of the gap, capped at the whole gap. At h=1/60 that is 20% per
            // frame, and from h=1/12 upward it closes fully without overshooting.
            MoveBy(toSeat * Mathf.Min(1f, 12f * h), true);
            // Facing turns toward a point 10*S ahead along headWay, with 360 passed as the turn
            // rate.
            TurnTo(pos + headWay * (10f * S), 360f, h);
            headBusy = true;
        }
        /// <summary>Where punch k of a mounted combo lands on the target.</summary>
        private Vector3 MountStrike(UnitRef t, int k, float sg) {
            float scale = TitanScale(t);
            // Every third punch (k = 2, 5, 8, ...) reaches 1.6 target scales forward; the others
            // reach only 0.4.
            float reach = k % 3 == 2 ? 1.6f : 0.4f;
            // The strike sits 0.95 target scales above the aim point, shifted sideways by
            // sg*0.6*S.
            return Aim(t) + Vector3.up * (0.95f * scale) + right * (sg * 0.6f * S) + fwd * (reach * scale);
        }
        private void PunchLands(UnitRef t, bool held, Vector3 at, Vector3 dir, int k, int n) {
            // f runs from 0 on the first punch to 1 on the last. For n=5, k=0..4 gives 0, 0.25,
            // 0.5, 0.75, 1. Max(1, n-1) keeps the divisor at least 1 when n is 1 or less.
            float f = k / Mathf.Max(1f, n - 1f);
            Vector3 g = OnGround(at);
            // The cue cycles Impact, Crunch, Slam by k%3, and the third argument rises from 0.7 to
            // 1.05 over the combo.
            Sfx.MechSound((k % 3 == 0) ? MechCue.Impact : ((k % 3 == 1) ? MechCue.Crunch : MechCue.Slam), at, 0.7f + 0.35f * f);
            Fx.Clash(at, Vector3.down, k > 4);
            VfxKit.Strike(at, Vector3.down, (1.2f + 0.6f * f) * S, MePal.Rage);
            Fx3D.Sparks(at, Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, 8 + k, 12f, Color.white, MePal.Rage, 0.05f);
            Fx3D.Flash(at, MePal.Rage, (6f + 6f * f) * S, 2.5f, 0.06f);
            // The ring's outer radius grows by 0.7*S per punch. After the seventh punch (k>6) it
            // turns from dust colour to rage colour, and the flag argument flips as well.
            Fx.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, (6f + 0.7f * k) * S, 0.3f, Pal.A((k > 6) ? MePal.Rage : BePal.Dust, 0.55f), k > 6, true);
            Fx.GroundCrack(g, Vector3.up, (3f + 0.4f * k) * S, k > 6);
            for (int i = 0; i < 3; i++) {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                // Three dust puffs land at random angles on a 3.2*S circle around the ground
                // point, each snapped to the ground and lifted 0.3.
                Fx3D.DustPuff(OnGround(g + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.2f * S) + Vector3.up * 0.3f, (1.8f + 0.15f * k) * S);
            }
            // From k=6 onward, each punch throws debris with a 60% chance.
            if (k > 5 && UnityEngine.Random.value < 0.6f) {
                Fx.Debris(g, 6 + k, 9f);
            }
            // Shake grows linearly with k. Hitstop stops growing at k=8, where it reaches
            // 0.03+0.064 = 0.094.
            ScreenFx.Shake(0.7f + 0.12f * k, 0.2f);
            ScreenFx.Hitstop(0.03f + 0.008f * Mathf.Min(k, 8));
            // Each punch kicks the body's sag and spasm pitch as recoil, harder for later punches.
            sagVel -= (0.9f + 0.1f * k) * S;
            spasmPitch += 2.5f;
            Jolt(t, held, 0.8f + 0.06f * k);
            // When the target is not held, punches k=0, 4, 8, ... also floor it along dir.
            if (!held && k % 4 == 0) {
                Floor(t, dir, 0.5f);
            }
            // Each punch takes a small share, the last ones of the combo twice the first.
            Share(t, 0.01f + 0.01f * f);
        }
        private bool MechArm(int i) {
            // Arms are parts 2 and 3. An arm counts as mechanical only while ArmOk holds and it
            // has not regrown as flesh.
            return ArmOk(i) && !organic[2 + i];
        }
        private bool AnyMechArm {
            // BreakPart retracts the blades once this turns false.
            get {
                return MechArm(0) || MechArm(1);
            }
        }
        /// <summary>Branching rust-vein strips over a tube mesh. Overlapping additive strokes.</summary>
        private static Mesh VeinMesh(float r0, float r1, int seed) {
            // The mesh has six vein strips of four segments each. Three start low on the tube (y
            // 0.12, 0.20, 0.28) and three start high (0.55, 0.63, 0.71).
            MB mb = new MB();
            // The fixed seed makes the same seed produce the same vein pattern on every build.
            System.Random rnd = new System.Random(seed);
            for (int i = 0; i < 6; i++) {
                float y0 = ((i < 3) ? (0.12f + 0.08f * i) : (0.55f + 0.08f * (i - 3)));
                float a0 = (float)rnd.NextDouble() * Mathf.PI * 2f;
                for (int j = 0; j < 4; j++) {
                    // Each segment climbs 0.07 to 0.12 along the tube and turns its angle by up to
                    // ±0.45 radians. The tube's length runs along z, with the circle in x and y.
                    float y2 = y0 + 0.07f + 0.05f * (float)rnd.NextDouble();
                    float a2 = a0 + ((float)rnd.NextDouble() - 0.5f) * 0.9f;
                    // The radius tapers from r0 to r1 along the length. Mathf.Lerp clamps, so past
                    // 1 (a strip can end near 1.19) it stays r1. The 1.06 factor lifts the strips
                    // just off the tube surface.
                    float rA = Mathf.Lerp(r0, r1, y0) * 1.06f;
                    float rB = Mathf.Lerp(r0, r1, y2) * 1.06f;
                    // w is the half-width of a strip in radians around the tube.
                    float w = 0.05f;
                    Vector3 p = new Vector3(Mathf.Cos(a0 - w) * rA, Mathf.Sin(a0 - w) * rA, y0);
                    Vector3 q = new Vector3(Mathf.Cos(a0 + w) * rA, Mathf.Sin(a0 + w) * rA, y0);
                    Vector3 r = new Vector3(Mathf.Cos(a2 + w) * rB, Mathf.Sin(a2 + w) * rB, y2);
                    Vector3 s = new Vector3(Mathf.Cos(a2 - w) * rB, Mathf.Sin(a2 - w) * rB, y2);
                    mb.QuadF(p, q, r, s, Color.white, Color.white);
                    // The same quad is added again with reversed winding so the strip shows from
                    // both sides.
                    mb.QuadF(s, r, q, p, Color.white, Color.white);
                    y0 = y2;
                    a0 = a2;
                }
            }
            return mb.ToMesh("tae_me_veins");
        }
        /// <summary>Shared flesh meshes, built once.</summary>
        private static void FleshMeshes() {
            // The meshes are static and assigned together, so one null check on the first of them
            // covers the whole set for every instance.
            if (oThighM != null) {
                return;
            }
            oThighM = Behemoth.BLimb(0.7f, 0.46f, BePal.Plate, BePal.Hide, BePal.BellyDark);
            oShinM = Behemoth.BLimb(0.5f, 0.32f, BePal.Plate, BePal.HideDark, BePal.BellyDark);
            oMetaM = Behemoth.BLimb(0.36f, 0.26f, BePal.Plate, BePal.HideDark, BePal.BellyDark);
            oUpperM = Behemoth.BLimb(0.55f, 0.38f, BePal.Plate, BePal.Hide, BePal.BellyDark);
            oForeM = Behemoth.BLimb(0.42f, 0.3f, BePal.Plate, BePal.HideDark, BePal.BellyDark);
            oPawM = Behemoth.PawMesh(false);
            oHandM = Behemoth.PawMesh(true);
            // The two vein meshes use different radii and seeds, giving two distinct but
            // repeatable patterns.
            oVeinA = VeinMesh(0.6f, 0.4f, 7);
            oVeinB = VeinMesh(0.42f, 0.3f, 13);
            oQuillM = Behemoth.QuillMesh();
            oHeadM = Behemoth.HeadMesh();
            oJawM = Behemoth.JawMesh();
            oEyeM = Behemoth.EyeMesh(1f);
            oClubM = Behemoth.ClubMesh();
        }
        /// <summary>Spawn and register an opaque fleshform piece on a part, return the transform.</summary>
        private Transform Flesh(string name, Mesh m, int part) {
            // The piece is parented to root. Its renderer is recorded in the part's list, which is
            // created on first use and also serves as the "already built" mark in BuildFlesh.
            Transform tr = Part(name, m, root);
            if (oRend[part] == null) {
                oRend[part] = new List<Renderer>(8);
            }
            oRend[part].Add(tr.GetComponent<Renderer>());
            return tr;
        }
        /// <summary>Veins overlay on a flesh piece: additive.</summary>
        private void Veined(Transform seg, Mesh vein, int part) {
            GameObject vv = new GameObject("veins");
            // Parenting with worldPositionStays false leaves the overlay at the segment's local
            // origin, so it follows the segment exactly.
            vv.transform.SetParent(seg, false);
            vv.AddComponent<MeshFilter>().sharedMesh = vein;
            MeshRenderer r = vv.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.Add;
            Fx.NoShadow(r);
            // The overlay goes into both lists. veins drives its own flicker colour and excludes
            // it from TintFlesh, while oRend[part] lets ShowFlesh hide it along with the part.
            veins.Add(r);
            if (oRend[part] == null) {
                oRend[part] = new List<Renderer>(8);
            }
            oRend[part].Add(r);
        }
        /// <summary>
        /// Build the flesh for a part once, lazily.
        /// </summary>
        private void BuildFlesh(int p) {
            // Meshes are ensured first. A non-null renderer list means this part was already
            // built, so BuildMutant runs at most once per part once it has registered a renderer.
            FleshMeshes();
            if (oRend[p] != null) {
                return;
            }
            BuildMutant(p);
        }
        /// <summary>Show or hide every piece of one part's flesh build.</summary>
        private void ShowFlesh(int p, bool on) {
            if (oRend[p] == null) {
                return;
            }
            for (int i = 0; i < oRend[p].Count; i++) {
                // Null entries are skipped, and enabled is written only when it actually changes.
                if (oRend[p][i] != null && oRend[p][i].enabled != on) {
                    oRend[p][i].enabled = on;
                }
            }
        }
        /// <summary>Veins are excluded here. Their own flicker writes Tint after this every frame.</summary>
        private void TintFlesh(int p, Color c) {
            if (oRend[p] == null) {
                return;
            }
            for (int i = 0; i < oRend[p].Count; i++) {
                Renderer r = oRend[p][i];
                // Vein overlays are skipped so their pulse colour is not overwritten.
                if (r == null || veins.Contains(r)) {
                    continue;
                }
                // On the head (part 7), the two eye renderers keep their own colour.
                if (p == 7 && (r == oEyeR[0] || r == oEyeR[1])) {
                    continue;
                }
                Tint(r, c);
            }
        }
        /// <summary>The eight spines on the mutant's back, built hidden.</summary>
        private void BuildSpines() {
            // spinesBuilt makes this run once. It also lets UpdateOrganic run before berserk.
            if (spinesBuilt) {
                return;
            }
            FleshMeshes();
            spinesBuilt = true;
            for (int i = 0; i < 8; i++) {
                // The mesh cycles through "dorsal", "dorsal_1", "dorsal_2" by i%3.
                Mesh m = MutantPlateMeshes.Get((i % 3 == 0) ? "dorsal" : ("dorsal_" + (i % 3)));
                spineT[i] = Part("spine", m, root);
                spineR[i] = spineT[i].GetComponent<Renderer>();
                Transform glow = Part("spineglow", m, spineT[i]);
                glow.GetComponent<Renderer>().sharedMaterial = Mats.Add;
                // The glow is an additive copy of the spine, parented to it and scaled slightly
                // larger so it sits just outside the spine mesh.
                glow.localScale = new Vector3(1.08f, 1.02f, 1.02f);
                spineHalo[i] = glow.GetComponent<Renderer>();
                spineHalo[i].enabled = false;
                spineR[i].enabled = false;
            }
        }
        /// <summary>
        /// A broken part grows back as flesh at full part health. The chassis never regrows.
        /// </summary>
        private void Regrow(int p) {
            // The chassis (6) never regrows, and nothing regrows once death has begun.
            if (p == 6 || dying || dead) {
                return;
            }
            // Part 0 regrows without any flesh build or effects. Its health is restored and spine
            // growth restarts at zero, and it returns before growK or the renderers are touched.
            if (p == 0) {
                organic[0] = true;
                gone[0] = false;
                partHp[0] = partMax[0];
                for (int sp = 0; sp < 8; sp++) {
                    spineGrow[sp] = 0f;
                }
                regrowAt[0] = -1f;
                return;
            }
            Vector3 at = PartPos(p);
            // The push direction points from the chest (or the body position before a pose exists)
            // out to the part, falling back to straight up when the two coincide.
            Vector3 away = (at - (poseSet ? chest : pos));
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
            // A mechanical part that is still attached is first knocked off as debris (9 outward,
            // 6 up) with a blast, so the flesh never overlaps its metal.
            if (!gone[p] && !organic[p]) {
                ShedPart(p, away * 9f + Vector3.up * 6f);
                Blast(at, 0.9f, MePal.Rage);
            }
            BuildFlesh(p);
            calls.Play(KaijuCue.Regrow, at, 0.85f, 0.85f);
            organic[p] = true;
            gone[p] = false;
            // Growth restarts at zero; UpdateOrganic raises it to 1 over GrowTime.
            growK[p] = 0f;
            // -1 disarms the timer, since UpdateOrganic only fires timers greater than 0.
            regrowAt[p] = -1f;
            partHp[p] = partMax[p];
            if (p == 7) {
                // A regrown head lights eye 1 again.
                eyeOn[1] = true;
            }
            if (p == 4 || p == 5) {
                // A regrown leg clears its set flag.
                legs[p - 4].@set = false;
            }
            ShowFlesh(p, true);
            // The part starts at a bright ghost tint, which UpdateOrganic then blends toward white
            // as it grows.
            TintFlesh(p, MePal.Ghost * 2.2f);
            Fx3D.Flash(at, MePal.Ghost, 16f * S, 4f, 0.25f);
            for (int i = 0; i < 6; i++) {
                Fx3D.Puff(at + UnityEngine.Random.insideUnitSphere * S, UnityEngine.Random.onUnitSphere * 3f + Vector3.up * 2f, 0.5f * S, 2.2f * S, 1f, Pal.A(MePal.Ghost, 0.5f), Pal.A(MePal.GhostDeep, 0f), true);
            }
        }
        /// <summary>
        /// A flesh part is torn away; it can grow back again five seconds later.
        /// </summary>
        private void TearFlesh(int p) {
            Vector3 at = PartPos(p);
            // Here the flesh is only hidden and de-flagged. The caller, BreakPart, marks the part
            // gone.
            ShowFlesh(p, false);
            organic[p] = false;
            // The timer is armed for five seconds, but UpdateOrganic only acts on it while
            // berserk.
            regrowAt[p] = UnityEngine.Time.time + 5f;
            for (int i = 0; i < 10; i++) {
                Fx3D.Puff(at + UnityEngine.Random.insideUnitSphere * S, UnityEngine.Random.onUnitSphere * 7f + Vector3.up * 3f, 0.6f * S, 2.6f * S, 1.1f, Pal.A(MePal.Ghost, 0.6f), Pal.A(MePal.GhostDeep, 0f), true);
            }
            Fx3D.Sparks(at, Vector3.up, 16, 10f, Color.white, MePal.Ghost, 0.06f);
            // Losing the part 0 flesh also resets and hides all eight spines.
            if (p == 0) {
                for (int sp = 0; sp < 8; sp++) {
                    spineGrow[sp] = 0f;
                    if (spineR[sp] != null) {
                        spineR[sp].enabled = false;
                    }
                    if (spineHalo[sp] != null) {
                        spineHalo[sp].enabled = false;
                    }
                }
            }
        }
        /// <summary>Growth fraction sliced across a chain of segments: segment i is (g*n - i) grown.</summary>
        private static float SegGrow(float g, int i, int n) {
            // With g=0.5 and n=4, g*n is 2, so segments 0 and 1 are full and segments 2 and 3 are
            // 0. At g=0.6, segment 2 is 0.4 grown.
            return Mathf.Clamp01(g * n - i);
        }
        /// <summary>One flesh segment stretched from a to b at its growth fraction.</summary>
        private void FleshSeg(Transform t, Vector3 a, Vector3 b, float thick, float g, Vector3 upHint) {
            // The end point uses at least 2% of the span, so an ungrown segment keeps a tiny
            // non-zero length. Thickness rises from 25% to 100% with growth.
            Stretch(t, a, Vector3.Lerp(a, b, Mathf.Max(0.02f, g)), thick * Mathf.Lerp(0.25f, 1f, g), upHint);
        }
        /// <summary>The mutant hind leg: hip, knee, ankle, foot, toe tip. True if the leg is organic.</summary>
        private bool OrgLeg(int i, Vector3 hip, Vector3 knee, Vector3 ankle, Vector3 foot, Quaternion footRot) {
            // Legs are parts 4 and 5 but use mutantLimbs slots 2 and 3. Arms use slots 0 and 1.
            int p = 4 + i;
            if (!organic[p]) {
                return false;
            }
            // The fifth chain point is the toe tip, 1.5*S along the foot's forward direction.
            mutantLimbs[2 + i].Update(new Vector3[] { hip, knee, ankle, foot, foot + (footRot * Vector3.forward) * 1.5f * S }, S, growK[p]);
            return true;
        }
        /// <summary>The mutant front arm along its current bone direction.</summary>
        private bool OrgArm(int i, Vector3 sh, Vector3 el, Vector3 wr, Vector3 along) {
            int p = 2 + i;
            if (!organic[p]) {
                return false;
            }
            // The fourth chain point extends 1.1*S past the wrist along the bone direction.
            mutantLimbs[i].Update(new Vector3[] { sh, el, wr, wr + along.normalized * (1.1f * S) }, S, growK[p]);
            return true;
        }
        /// <summary>The mutant head, scaled by its growth. Reports mouth and eye positions.</summary>
        private bool OrgHead(Vector3 at, Quaternion rot, out Vector3 mouth, out Vector3 eyes) {
            // When the head is not flesh, both outputs fall back to the given position.
            mouth = at;
            eyes = at;
            if (!organic[7]) {
                return false;
            }
            float g = growK[7];
            oHead.position = at;
            oHead.rotation = rot;
            // The head scales from 20% to 100% of 0.975*S as it grows.
            oHead.localScale = Vector3.one * (0.975f * S * Mathf.Lerp(0.2f, 1f, g));
            mutantHead.Update(mouthNow);
            mouth = oHead.TransformPoint(MutantRest.Mouth);
            // The eye point takes x=0, so it lies on the head's midline between the two eyes.
            eyes = oHead.TransformPoint(new Vector3(0f, MutantRest.Eye.y, MutantRest.Eye.z));
            return true;
        }
        /// <summary>
        /// The mutant tail along the live tail points.
        /// </summary>
        private bool OrgTail(Vector3 tipDir) {
            if (!organic[1]) {
                return false;
            }
            mutantTail.Update(tailPts, S, growK[1]);
            return true;
        }
        /// <summary>Grow, tint and pulse the flesh parts, then the spines.</summary>
        private void UpdateOrganic(Quaternion chestQ, float dt) {
            // Nothing runs until the mech is berserk or the spines exist.
            if (!berserk && !spinesBuilt) {
                return;
            }
            float now = Time.time;
            for (int i = 0; i < 8; i++) {
                // Regrow timers fire only while berserk. A timer counts as armed only when greater
                // than 0.
                if (berserk && regrowAt[i] > 0f && now >= regrowAt[i] && !dying && !dead) {
                    Regrow(i);
                }
                // Part 0 has no growth animation here, and non-flesh parts are skipped.
                if (!organic[i] || i == 0) {
                    continue;
                }
                if (growK[i] < 1f) {
                    float g0 = growK[i];
                    // Growth rises by dt/GrowTime each frame and stops at 1.
                    growK[i] = Mathf.Min(1f, growK[i] + dt / GrowTime);
                    TintFlesh(i, Color.Lerp(MePal.Ghost * 2.4f, Color.white, Fx.SS(0.45f, 1f, growK[i])));
                    // g0 is always below 1 inside this block, so GrownFx fires exactly on the
                    // frame growth reaches 1. Every earlier frame gets the strand effects instead.
                    if (g0 < 1f && growK[i] >= 1f) {
                        GrownFx(i);
                    } else {
                        GrowFx(i, growK[i]);
                    }
                }
            }
            // veinT advances 5.2 radians per second, one beat about every 1.21 seconds. Raising
            // the clamped sine to the sixth power gives a sharp beat and leaves half of each cycle
            // at zero.
            veinT += dt * 5.2f;
            float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(veinT)), 6f);
            // Flicker varies between 0.1 and 1.0, built from two sines at different rates.
            float flicker = 0.55f + 0.25f * Mathf.Sin(now * 13f) + 0.2f * Mathf.Sin(now * 31f + 1.7f);
            Color vein = Color.Lerp(MePal.Ghost * (0.34f * flicker), MePal.Rage * 0.75f, pulse * 0.8f);
            // Alpha is forced to 1 after the blend.
            vein.a = 1f;
            for (int i = 0; i < veins.Count; i++) {
                if (veins[i] != null && veins[i].enabled) {
                    Tint(veins[i], vein);
                }
            }
            // Skin is a pale blue-white scaled by flicker, pushed up to 55% toward red at each
            // beat.
            Color skin = Color.Lerp(new Color(0.82f, 0.95f, 1f) * (0.85f + 0.3f * flicker), new Color(1.5f, 0.55f, 0.5f), pulse * 0.55f);
            for (int i = 0; i < 8; i++) {
                // Only fully grown parts take the skin colour; parts still growing keep the growth
                // tint set above.
                if (organic[i] && i != 0 && growK[i] >= 1f) {
                    TintFlesh(i, skin);
                }
            }
            if (organic[7] && mutantHead != null) {
                // The head's haunt colour uses the vein colour, plus a hot rage intensity of 1.6
                // to about 3.3 depending on pulse and a fast sine.
                mutantHead.Haunt(vein, MePal.RageHot * (1.6f + 1.2f * pulse + 0.5f * Mathf.Sin(now * 23f)));
            }
            GhostFx(dt);
            if (organic[7] && oEye[0] != null) {
                for (int e = 0; e < 2; e++) {
                    Vector3 cur = oEye[e].position;
                    // A zero trail point means no previous sample, so the first frame only records
                    // the position.
                    if (eyeTrail[e] != Vector3.zero) {
                        // Moves shorter than 0.01 world units draw no trail segment.
                        if ((cur - eyeTrail[e]).sqrMagnitude > 0.0001f) {
                            Fx.Line(eyeTrail[e], cur, 0.35f * S, Pal.A(MePal.Rage, 0.85f), 0.3f, true);
                        }
                    }
                    eyeTrail[e] = cur;
                    // Each eye has a 30% chance per frame to shed an ember puff drifting back from
                    // the head and upward.
                    if (UnityEngine.Random.value < 0.3f) {
                        Fx3D.Puff(cur, -headDir * 2f + Vector3.up, 0.15f * S, 0.6f * S, 0.35f, new Color(1f, 0.25f, 0.1f, 0.9f), new Color(0.5f, 0.02f, 0.02f, 0f), true);
                    }
                }
            }
            // Spines are handled last, after the flesh parts.
            UpdateSpines(chestQ, dt);
        }
        /// <summary>Mist off every fully grown flesh part, now and then a wisp toward the target.</summary>
        private void GhostFx(float dt) {
            // The timer makes this emit at most once per call and then wait 0.07 seconds; a long
            // dt does not trigger catch-up bursts.
            ghostFxT -= dt;
            if (ghostFxT > 0f) {
                return;
            }
            ghostFxT = 0.07f;
            for (int i = 0; i < 8; i++) {
                if (!organic[i] || i == 0 || growK[i] < 1f) {
                    continue;
                }
                Vector3 start, end;
                GrowSpan(i, 1f, out start, out end);
                // The mist starts at a random point along the part's full span, jittered by up to
                // 0.5*S.
                Vector3 at = Vector3.Lerp(start, end, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * (0.5f * S);
                Fx3D.Puff(at, Vector3.up * (2.5f + 2f * UnityEngine.Random.value) - fwd * 1.2f + UnityEngine.Random.insideUnitSphere, 0.35f * S, 1.5f * S, 0.9f, Pal.A(MePal.Ghost, 0.3f), Pal.A(MePal.GhostDeep, 0f), true);
                // Each part has an 8% chance per tick to send a wisp toward a live target, 2 to 4
                // S long.
                if (UnityEngine.Random.value < 0.08f && target != null && target.unit != null) {
                    Vector3 dir = (Behemoth.Aim(target) - at).normalized;
                    Fx.Line(at, at + dir * (UnityEngine.Random.Range(2f, 4f) * S) + UnityEngine.Random.insideUnitSphere * S, 0.14f * S, Pal.A(MePal.Rage, 0.45f), 0.18f, true);
                }
            }
        }
        /// <summary>Growth strands, mist and sparks along a part that is still growing.</summary>
        private void GrowFx(int p, float g) {
            // The refire timer here is advanced by Time.deltaTime and resets to 0.03.
            growFxT -= Time.deltaTime;
            if (growFxT > 0f) {
                return;
            }
            growFxT = 0.03f;
            Vector3 start, end;
            GrowSpan(p, g, out start, out end);
            Vector3 span = end - start;
            // A zero-length span is replaced with a short upward one so the sparks below get a
            // direction.
            if (span.sqrMagnitude < 0.0001f) {
                span = Vector3.up * 0.1f;
            }
            for (int i = 0; i < 3; i++) {
                // Each of the three strands bends through a knot 30% to 70% along the span,
                // jittered by up to 0.9*S. The first strand is near-white and thinner, with its
                // last flag false.
                Vector3 knot = Vector3.Lerp(start, end, UnityEngine.Random.Range(0.3f, 0.7f)) + UnityEngine.Random.insideUnitSphere * (0.9f * S);
                Color c = i == 0 ? new Color(0.95f, 0.98f, 1f, 0.95f) : Pal.A(MePal.Ghost, 0.8f);
                Fx.Line(start, knot, (i == 0 ? 0.16f : 0.22f) * S, c, 0.12f, i != 0);
                Fx.Line(knot, end + UnityEngine.Random.insideUnitSphere * (0.4f * S), (i == 0 ? 0.12f : 0.18f) * S, c, 0.12f, i != 0);
            }
            Fx.Line(start, end, 0.12f * S, Pal.A(MePal.Rage, 0.7f), 0.06f, true);
            if (UnityEngine.Random.value < 0.5f) {
                Fx3D.Puff(end, UnityEngine.Random.onUnitSphere * 2f + Vector3.up * 2f, 0.3f * S, 1.6f * S, 0.7f, Pal.A(MePal.Ghost, 0.5f), Pal.A(MePal.GhostDeep, 0f), true);
            }
            if (UnityEngine.Random.value < 0.4f) {
                Fx3D.Sparks(end, span.normalized, 3, 5f, new Color(1f, 0.3f, 0.25f), MePal.Crimson, 0.035f);
            }
            Fx3D.Flash(end, MePal.Rage, 6f * S, 1.5f, 0.05f);
        }
        /// <summary>Start and grown end of a part at growth fraction g.</summary>
        private void GrowSpan(int p, float g, out Vector3 start, out Vector3 end) {
            // Arms run from shoulder toward hand and legs from 1*S off the hip centre toward the
            // foot, each lerped by g. The tail and every other index are handled below.
            switch (p) {
                case 2:
                case 3:
                    start = shoulderPos[p - 2];
                    end = Vector3.Lerp(start, handPos[p - 2], g);
                    return;
                case 4:
                case 5:
                    start = hips + right * ((p == 4 ? -1f : 1f) * S);
                    end = Vector3.Lerp(start, footPos[p - 4], g);
                    return;
                case 1:
                    start = tailPts[0];
                    // The tail end is tail point floor(g*13), kept within 1..13: g=0 gives point 1
                    // and g=0.5 gives point 6.
                    end = tailPts[Mathf.Clamp((int)(g * 13f), 1, 13)];
                    return;
                default:
                    // Part 7 and any other index run from the collar toward a point 1*S past the
                    // head centre along headDir.
                    start = torsoT.position + torsoT.rotation * (KiryuRest.Collar * S);
                    end = Vector3.Lerp(start, headMid + headDir * (1f * S), g);
                    return;
            }
        }
        /// <summary>Burst when a part finishes growing.</summary>
        private void GrownFx(int p) {
            Vector3 at = PartPos(p);
            Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), 0.5f * S, 5f * S, 0.25f, Pal.A(MePal.Rage, 0.7f), true, true);
            Fx3D.Flash(at, MePal.Rage, 14f * S, 3f, 0.15f);
            Fx3D.Sparks(at, Vector3.up, 12, 9f, new Color(1f, 0.35f, 0.25f), MePal.Crimson, 0.05f);
            // The finished growth also kicks the body's sag.
            sagVel -= 0.8f * S;
        }
        /// <summary>Keep the spine meshes hidden and draw a glow at each lit spine tip.</summary>
        private void UpdateSpines(Quaternion chestQ, float dt) {
            if (!spinesBuilt) {
                return;
            }
            // The spine meshes and halos are forced off every frame, so a spine shows only as the
            // glow drawn at its tip.
            for (int i = 0; i < 8; i++) {
                if (spineR[i] != null && spineR[i].enabled) {
                    spineR[i].enabled = false;
                }
                if (spineHalo[i] != null && spineHalo[i].enabled) {
                    spineHalo[i].enabled = false;
                }
                // spineNow eases toward spineLit at 7 per second of dt. The unscaled term keeps it
                // moving slowly even when dt is zero.
                spineNow[i] = Mathf.MoveTowards(spineNow[i], spineLit[i], dt * 7f + Time.unscaledDeltaTime * 0.5f);
                Vector3 normal = chestQ * KiryuRest.BackNormals[i];
                Vector3 rootAt = torsoT.TransformPoint(KiryuRest.BackRoots[i]);
                // The tip sits 0.25*S out from the spine's root along its back normal, rotated by
                // the chest orientation.
                spineTip[i] = rootAt + normal * (0.25f * S);
                float lit = spineNow[i];
                // Spines below 0.03 lit draw nothing. Brightness flickers between 80% and 100% at
                // 29 radians per second, offset per spine.
                if (lit > 0.03f) {
                    Color c = MePal.Rage * (0.75f * lit * (0.8f + 0.2f * Mathf.Sin(Time.time * 29f + i)));
                    c.a = 0.8f * lit;
                    Glyphs.Glow(spineTip[i], 0.9f * S, 1.1f * S, c, 0f, true);
                }
            }
        }
        /// <summary>Split the total health over the eight parts.</summary>
        private void InitParts() {
            for (int i = 0; i < 8; i++) {
                // With maxHp 1000 and a share of 0.1, a part gets 100. The floor of 1 keeps every
                // part's maximum above zero.
                partMax[i] = Mathf.Max(1f, PartShare[i] * maxHp);
                partHp[i] = partMax[i];
            }
        }
        /// <summary>World position of a part.</summary>
        private Vector3 PartPos(int p) {
            if (!poseSet) {
                // Before a pose exists, every part reports the same point, 5*S above the body.
                return pos + Vector3.up * (5f * S);
            }
            switch (p) {
                case 0:
                    // Part 0 sits 2.4*S up and 1.3*S behind the torso origin, in the torso's
                    // frame.
                    return torsoT.position + torsoT.rotation * new Vector3(0f, 2.4f * S, -1.3f * S);
                case 1:
                    return tailPts[7];
                case 2:
                    return Vector3.Lerp(shoulderPos[0], handPos[0], 0.55f);
                case 3:
                    return Vector3.Lerp(shoulderPos[1], handPos[1], 0.55f);
                case 4:
                    // The legs use the midpoint between a hip offset of 1.05*S and the foot.
                    return Vector3.Lerp(hips - right * (1.05f * S), footPos[0], 0.5f);
                case 5:
                    return Vector3.Lerp(hips + right * (1.05f * S), footPos[1], 0.5f);
                case 7:
                    return headMid;
                default:
                    // The chassis (6) and any other index map to the chest.
                    return chest;
            }
        }
        /// <summary>Which part a hit lands on: the recent part, a random one, or the one nearest the attacker.</summary>
        private int PickPart(UnitRef attacker) {
            int part;
            // A hit lands on the recent part for 0.3 seconds after lastPartT.
            if (lastPart >= 0 && Time.time - lastPartT < 0.3f) {
                part = lastPart;
            } else if (attacker == null || attacker.unit == null || !poseSet || UnityEngine.Random.value < 0.3f) {
                part = UnityEngine.Random.Range(0, 8);
            } else {
                Vector3 a = Aim(attacker);
                float bestD = float.MaxValue;
                // The chassis is the fallback if every part is gone. Otherwise the nearest
                // remaining part to the attacker's aim point wins, compared by squared distance.
                part = 6;
                for (int i = 0; i < 8; i++) {
                    if (gone[i]) {
                        continue;
                    }
                    float d = (PartPos(i) - a).sqrMagnitude;
                    if (d < bestD) {
                        bestD = d;
                        part = i;
                    }
                }
            }
            // A sticky or random pick that is already gone is redirected to the chassis.
            if (!gone[part]) {
                return part;
            }
            return 6;
        }
        private void HitPart(int p, float dmg) {
            // Hits on an out-of-range index, a gone part, or a dying or dead mech are ignored.
            if (p >= 0 && p < 8 && !gone[p] && !dying && !dead) {
                partHp[p] -= dmg;
                if (p == 7 && eyeOn[1]) {
                    // A mechanical head below half health loses eye 1 once. Sparks need eyeT,
                    // which is only placed once the pose exists.
                    if (partHp[p] < 0.5f * partMax[p] && !organic[7]) {
                        eyeOn[1] = false;
                        if (poseSet) {
                            Fx3D.Sparks(eyeT[1].position, Vector3.up, 10, 8f, Color.white, MePal.Hazard, 0.05f);
                        }
                    }
                }
                if (partHp[p] <= 0f) {
                    // Overkill damage is discarded, and the break runs once because the part is
                    // then marked gone.
                    partHp[p] = 0f;
                    BreakPart(p);
                }
            }
        }
        /// <summary>
        /// Convert a live mechanical part into flying debris: reparent it out of the body, give it a
        /// velocity and a spin.
        /// </summary>
        private void Shed(Transform t, Vector3 vel, bool sheet) {
            // A null piece is a no-op, so ShedPart can pass pieces that are absent.
            if (t == null) {
                return;
            }
            if (debrisRoot == null) {
                // All shed pieces share one wreck root, created on first use.
                debrisRoot = new GameObject("TAE_MechanoidWreck").transform;
            }
            // Keeping the world pose lets the piece leave from where it was on the body.
            t.SetParent(debrisRoot, true);
            Debris d = new Debris {
                t = t, v = vel + UnityEngine.Random.insideUnitSphere * 2f, spin = UnityEngine.Random.insideUnitSphere * 220f, sheet = sheet, restY = groundY + 0.45f * S
            };
            if (sheet) {
                // The sheet case only changes the piece's rest height and velocity; it still keeps
                // the random spin.
                float lo = float.MaxValue;
                for (int i = 0; i < TailN; i++) {
                    lo = Mathf.Min(lo, tailPts[i].y);
                }
                // The tail tube drops by the lowest tail point's height above ground, less
                // 0.3*S, so it settles lying flat. It never rises.
                d.restY = t.position.y - Mathf.Max(0f, lo - groundY - 0.3f * S);
                d.v = new Vector3(0f, -2f, 0f);
            }
            debris.Add(d);
        }
        /// <summary>Shed the mechanical pieces of one part.</summary>
        private void ShedPart(int p, Vector3 vel) {
            switch (p) {
                case 0:
                    // packOff makes the backpack and both pods shed only once.
                    if (packOff) {
                        return;
                    }
                    packOff = true;
                    Shed(packT, vel, false);
                    Shed(podT[0], vel, false);
                    Shed(podT[1], vel, false);
                    break;
                case 1:
                    // The tail tube falls as a sheet and settles flat; the tip is ordinary debris.
                    Shed(tailTube.rend.transform, vel, true);
                    Shed(tipT, vel, false);
                    break;
                case 2:
                case 3:
                    int a = p - 2;
                    // Blades on the lost arm are retracted instantly.
                    bladeOut[a] = 0f;
                    Shed(upperT[a], vel, false);
                    Shed(foreT[a], vel, false);
                    Shed(handT[a], vel, false);
                    break;
                case 4:
                case 5:
                    int h = p - 4;
                    Shed(thighT[h], vel, false);
                    Shed(shinT[h], vel, false);
                    Shed(metaT[h], vel, false);
                    Shed(footT[h], vel, false);
                    break;
                case 7:
                    Shed(headT, vel, false);
                    break;
            }
        }
        /// <summary>
        /// A part comes apart: mark it gone and shed its pieces. Losing the chassis, or six parts,
        /// starts the death.
        /// </summary>
        private void BreakPart(int p) {
            // A flesh part is torn rather than shed. TearFlesh arms its own regrow timer. This
            // branch returns before the gone count below, so only a mechanical break can start
            // death here.
            if (organic[p]) {
                TearFlesh(p);
                gone[p] = true;
                partHp[p] = 0f;
                sagVel -= 1.5f * S;
                hurtT = 0.3f;
                if (p == 4 || p == 5) {
                    legs[p - 4].stepT = -1f;
                }
                return;
            }
            gone[p] = true;
            // Outside berserk, a broken mechanical part gets no timer and stays gone.
            if (berserk && p != 6) {
                regrowAt[p] = UnityEngine.Time.time + 5f;
            }
            Vector3 at = PartPos(p);
            Vector3 away = (at - (poseSet ? chest : pos));
            // The direction from chest to part aims the sparks and the shed pieces.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
            Sfx.MechSound(MechCue.MetalBreak, at);
            Blast(at, 1.3f, MePal.Missile);
            Fx3D.Sparks(at, away, 20, 12f, Color.white, MePal.Hazard, 0.06f);
            Fx3D.Steam(at, 4, 2f * S);
            sagVel -= 1.5f * S;
            hurtT = 0.3f;
            // Part 0 only cuts the guns and jet here; its pieces are shed later if it regrows.
            if (p == 0) {
                GunsOff();
                jet = 0f;
            } else {
                if (p != 6) {
                    // Pieces fly at 5 outward and 4 up, gentler than the 9/6 used in Regrow.
                    ShedPart(p, away * 5f + Vector3.up * 4f);
                }
            }
            if (p == 2 || p == 3) {
                // Blades retract once no mechanical arm remains.
                if (!AnyMechArm) {
                    BladesIn();
                }
            }
            if (p == 4 || p == 5) {
                // stepT is set to -1 on the broken leg.
                legs[p - 4].stepT = -1f;
            }
            // The count includes flesh parts that were torn away, since they are marked gone too.
            int gonein = 0;
            for (int i = 0; i < 8; i++) {
                if (gone[i]) {
                    gonein++;
                }
            }
            // Death begins on losing the chassis or once at least six of the eight parts are gone.
            if (p == 6 || gonein >= 6) {
                BeginDeath();
            }
        }
    }
}
