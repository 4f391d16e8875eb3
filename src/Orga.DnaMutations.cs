/*
 * Grows borrowed organs on the creature: AddDna banks parts by the foe's DNA slot, three parts of
 * one slot call Mutate, and UpdateMutations then ramps that slot's grow value and poses the
 * matching grafts every frame. BuildDna must run first; it builds every graft, wing mesh and tail
 * spike hidden, from skinned models whose rest pose MakeGraft caches. BackPath and PoseAlong lay
 * the plates and shell along the spine, while the two wing pairs are posed directly. The mutated
 * and grow arrays are shared state: they decide what is shown, which moves ThinkDna may pick and
 * how BeamWarning answers a beam. The cinema snarl and roar pose also lives here.
 */
using BepInEx.Configuration;
using System.Collections;
using UnityEngine;

namespace FennoVio;

internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
{
    /// <summary>
    /// One skinned model with its rest pose cached per bone: names, positions, rotations and scales
    /// are parallel arrays in the order of skin.bones. shown mirrors the last visibility passed to
    /// SetShown, so ShowGraft can skip repeated calls.
    /// </summary>
    private class Graft
    {
        public ModelSkin skin;
        public string[] names;
        public Vector3[] p;
        public Quaternion[] r;
        public Vector3[] sc;
        public bool shown;
    }

    // A burst of the cinema's energy at his feet and from his cannon.
    internal void CinemaBurst()
    {
        // The ring, dust and crack sit at ground height under pos, while the sparks come from the
        // cannon; the crack fires on about 40% of calls.
        Vector3 at = OnGround(pos);
        Fx.Ring(at + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S, 14f * S, 0.4f, Pal.A(CinemaColor, 0.7f), true, false);
        Fx3D.Sparks(CannonPos, Vector3.up + Random.onUnitSphere * 0.5f, 6, 14f, OrPal.GoldHot, OrPal.Gold, 0.06f);
        Fx3D.DustPuff(at + Random.insideUnitSphere * (5f * S) + Vector3.up * 0.3f, 2.6f * S * Titans.Smoke);
        if (Random.value < 0.4f)
            Fx.GroundCrack(at + Random.insideUnitSphere * (4f * S), Vector3.up, 2.4f * S, true, true, false);
    }

    // The cinema pose: a hunched snarl until the roar starts, then the roar itself.
    private void CinemaTick(float dt)
    {
        // The snarl runs while cineRoar is negative; once it is zero or above, each tick advances
        // it and the roar branch runs. `to` is the flat direction to cineLook, falling back to fwd
        // when that is nearly straight up or at pos (squared length under 1e-4).
        TurnTo(cineLook, 30f, dt);
        Vector3 to = cineLook - pos;
        to.y = 0f;
        to = to.sqrMagnitude > 0.0001f ? to.normalized : fwd;
        if (cineRoar < 0f)
        {
            // cineSnarl scales the hunch: at 1 the lean is 20 and crouch 0.75, at 0 they are 14
            // and 0.45. Unscaled time keeps the pose moving when game time is slowed or paused.
            lean = 14f + 6f * cineSnarl;
            crouch = 0.45f + 0.3f * cineSnarl;
            twist = 0f;
            roll = Mathf.Sin(Time.unscaledTime * 1.7f) * 2f;
            jawWant = 0.2f + 0.45f * cineSnarl + 0.1f * Mathf.Sin(Time.unscaledTime * 3f);
            headLook = cineLook + Vector3.up * (2f * S);
            for (int a = 0; a < 2; a++)
            {
                // Arm 0 hangs out to the left and arm 1 to the right, 3.8·S below its shoulder and
                // slightly forward.
                armAim[a] = Shoulder(a) + (right * (a == 0 ? -2.6f : 2.6f) - Vector3.up * 3.8f + to * 1.4f) * S;
                armW[a] = 0.7f;
                fist[a] = 0.15f;
            }
            tailSwing = Mathf.Sin(Time.unscaledTime * 1.1f) * 20f;
            // cineFx is a countdown in unscaled seconds; each time it runs out it rearms to a
            // random 0.08–0.2 s and a star, plus sparks half the time, flashes at the cannon.
            cineFx -= Time.unscaledDeltaTime;
            if (cineFx <= 0f)
            {
                cineFx = Random.Range(0.08f, 0.2f);
                Fx.Star(CannonPos, (1.2f + 1.2f * cineSnarl) * S, OrPal.Gold, 0.08f);
                if (Random.value < 0.5f)
                    Fx3D.Sparks(CannonPos, Random.onUnitSphere, 2, 6f, OrPal.GoldHot, OrPal.Gold, 0.04f);
            }
            return;
        }
        cineRoar += dt;
        // k eases from 0 to 1 over the roar's first quarter second, swinging lean from 14 to -14
        // and crouch from 0.45 to -0.3, so he rears back out of the snarl rather than snapping.
        float k = Fx.SS(0f, 0.25f, cineRoar);
        roarK = k;
        jawWant = 1f;
        lean = Mathf.Lerp(14f, -14f, k);
        crouch = Mathf.Lerp(0.45f, -0.3f, k);
        headLook = HeadPos + to * (8f * S) + Vector3.up * (9f * S);
        for (int a = 0; a < 2; a++)
        {
            armAim[a] = Shoulder(a) + (right * (a == 0 ? -4.4f : 4.4f) + Vector3.up * 1.6f + to * 1.2f) * S;
            armW[a] = 1f;
            fist[a] = 1f;
        }
        tailLift = 18f;
        crackFlare = 1f;
        if (Random.value < 0.25f)
            Fx.Ring(Mouth, Fx.Rot(headDir, Vector3.up), 0.6f * S, 8f * S, 0.3f, Pal.A(CinemaColor, 0.5f), true, true);
    }

    /// <summary>
    /// True when slot 0 or slot 4 has mutated; both raise the same back plates and unlock the
    /// breath in ThinkDna.
    /// </summary>
    private bool Atomic
        => mutated[0] || mutated[4];

    /// <summary>
    /// Picks the slot from whichever component reference is set, checked in this order: beast 0,
    /// hydra 1, levi 2, phoenix 3, mech 4 when Berserk else 9, gigan 5, mothra 6, sgod 7, bio 8. A
    /// null unit or none of these gives -1.
    /// </summary>
    private static int DnaOf(UnitRef t)
        => t == null ? -1 : t.beast != null ? 0 : t.hydra != null ? 1 : t.levi != null ? 2 : t.phoenix != null ? 3 : t.mech != null ? (t.mech.Berserk ? 4 : 9) : t.gigan != null ? 5 : t.mothra != null ? 6 : t.sgod != null ? 7 : t.bio != null ? 8 : -1;
    /// <summary>
    /// One tint per DNA slot for sparks, flashes and rings; anything outside 0–9 is white.
    /// </summary>
    private static Color DnaColor(int i) => i == 0 ? BePal.Ray : i == 1 ? HyPal.Bolt : i == 2 ? new Color(0.75f, 0.62f, 0.38f) : i == 3 ? PhPal.Fire : i == 4 ? new Color(0.95f, 0.15f, 0.1f) : i == 5 ? new Color(0.75f, 0.8f, 0.9f) : i == 6 ? new Color(1f, 0.85f, 0.35f) : i == 7 ? new Color(0.75f, 0.45f, 1f) : i == 8 ? new Color(0.74f, 0.95f, 0.18f) : i == 9 ? new Color(0.7f, 0.9f, 1f) : Color.white;

    /// <summary>
    /// A parts count of zero still adds one, while negative counts and unknown units add nothing. A
    /// slot already mutated takes no more. The total is capped at 3 and reaching it mutates at
    /// once: dna 2 plus 1 part gives 3, and so does dna 2 plus 5 parts.
    /// </summary>
    private void AddDna(UnitRef t, int parts)
    {
        int s = DnaOf(t);
        if (s < 0 || parts < 0) return;
        if (parts == 0) parts = 1;
        if (mutated[s]) return;
        dna[s] = Mathf.Min(3, dna[s] + parts);
        Fx3D.Sparks(C, UnityEngine.Vector3.up, 4 + 2 * parts, 6f, Color.white, DnaColor(s), 0.05f);
        if (dna[s] >= 3) Mutate(s);
    }

    /// <summary>
    /// grow starts at 0.001 rather than 0, so the grow &gt; 0 checks in UpdateMutations show the
    /// organ on the next frame. The rest is a one-off flash, gore, shake and cries. UpdateMutations
    /// recomputes neckLen every frame from grow[1].
    /// </summary>
    private void Mutate(int i)
    {
        mutated[i] = true;
        KaijuMusic.Moment(u, true);
        grow[i] = 0.001f;                       // the organ starts
        sagVel -= 2.5f * S;                     // the body does not sit it out
        spasmPitch -= 12f;
        Fx3D.Flash(C, DnaColor(i), 40f * S, 6f, 0.5f);
        Fx.Star(C, 10f * S, Color.white, 0.2f);
        Fx.Ring(C, Fx.Rot(UnityEngine.Vector3.up, fwd), 1f * S, 16f * S, 0.5f, Pal.A(DnaColor(i), 0.8f), true, false);
        Fx3D.Steam(C, 14, 3f * S);
        Chunks.Emit(ChunkKind.Blood, C + UnityEngine.Vector3.up * (2f * S), UnityEngine.Vector3.up * 6f, OrPal.Flesh, OrPal.Tissue, 0.3f * S, 0.05f, 1f, 18f, 0.5f, groundY);
        ScreenFx.Shake(1.2f, 0.4f);
        if (i == 1) neckLen = 1.35f;            // the long neck
        calls.Play(KaijuCue.OrgaMutate, C, 0.5f);       // the mutation stings
        calls.Play(KaijuCue.OrgaRoar, C, 2f, 0.9f);     // and Orga says so
        Plugin.Log.LogInfo("Orga has taken enough of " + DnaName(i) + " to use it.");
    }

    // One transplanted organ, read from its rest pose and built hidden.
    private Graft MakeGraft(string name)
    {
        // Builds the skin under root, then reads each bone's rest matrix: column 3 is its
        // position, and columns 2 and 1 are its forward and up axes, turned back into a rotation.
        // Bone names must start with the graft name plus one more character, which Substring
        // strips. Any failure, including a bone name too short for that, logs a warning and
        // returns null.
        try
        {
            Graft g = new Graft { skin = new ModelSkin(name, root) };
            int n = g.skin.bones.Length;
            g.names = new string[n]; g.p = new Vector3[n]; g.r = new Quaternion[n]; g.sc = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                string local = g.skin.bones[i].name.Substring(name.Length + 1);
                g.names[i] = local;
                Matrix4x4 m = g.skin.Rest(local);
                g.p[i] = m.GetColumn(3);
                g.r[i] = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                g.sc[i] = g.skin.RestScale(local);
            }
            // Starts fully hidden, matching shown = false, so the first ShowGraft(g, true) is the
            // call that reveals it.
            g.skin.SetShown(_ => true, false);
            return g;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Orga: could not build '" + name + "': " + e.Message);
            return null;
        }
    }

    // The grafts, the two membrane wings (deformed on the CPU each frame) and
    // the tail spikes, all built hidden.
    private void BuildDna()
    {
        // Any of these is null if its model failed to build; UpdateMutations and PoseAlong skip a
        // null graft.
        plates = MakeGraft("OrgaPlates");
        shell = MakeGraft("OrgaShell");
        rwings = MakeGraft("OrgaWings");
        // One membrane wing per side, Sd 0 and 1. Its ten vertices are seeded at the origin with
        // colours only, because PoseGhidorahWing rewrites every position each frame. MarkDynamic
        // suits that per-frame SetVertices, and gWingV keeps the vertex list that the posing code
        // edits.
        for (int Sd = 0; Sd < 2; Sd++)
        {
            MB w = new MB();
            Color main = HyPal.Membrane, lt = HyPal.MembraneLight;
            Color[] cols = { main, main, MB.Mul(main, 1.1f), MB.Mul(lt, 0.8f),
                lt, MB.Mul(lt, 0.8f), lt, MB.Mul(lt, 0.8f), MB.Mul(lt, 0.9f), main };
            for (int i = 0; i < 10; i++) w.V(UnityEngine.Vector3.zero, cols[i]);
            Hydra.BuildWingFolds(w);           // the folds + the rear spur
            gWingMesh[Sd] = w.ToMesh("tae_or_wing");
            gWingMesh[Sd].MarkDynamic();
            gWingV[Sd] = new System.Collections.Generic.List<Vector3>(w.v);
            GameObject go = new GameObject("ghidorah_wing");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = gWingMesh[Sd];
            Renderer r = go.AddComponent<MeshRenderer>();
            gWingLit[Sd] = KaijuLighting.Bind(r, gWingMesh[Sd]);
            gWingR[Sd] = r;
            r.enabled = false;
        }
        // One shared spike mesh: an apex at height 1 over a hexagon of radius 0.22, with six side
        // triangles and no base. Each tail spike gets its own object and renderer but reuses this
        // mesh, scaled per frame.
        MB m = new MB();
        Color bone = new Color(0.8f, 0.7f, 0.48f), edge = new Color(0.42f, 0.34f, 0.22f);
        int apex = m.V(new UnityEngine.Vector3(0f, 1f, 0f), bone);
        for (int k = 0; k < 6; k++)
        {
            float a = k * Mathf.PI * 2f / 6f;
            m.V(new UnityEngine.Vector3(Mathf.Cos(a) * 0.22f, 0f, Mathf.Sin(a) * 0.22f), edge);
        }
        // The apex is vertex 0 and the rim is 1–6, so k = 5 joins the apex, 1 and 6 to close the
        // fan.
        for (int k = 0; k < 6; k++) m.Tri(apex, 1 + (k + 1) % 6, 1 + k);
        Mesh spike = m.ToMesh("tae_or_spike");
        for (int i = 0; i < spikeT.Length; i++)
        {
            GameObject go = new GameObject("tail_spike");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = spike;
            Renderer r = go.AddComponent<MeshRenderer>();
            KaijuLighting.Bind(r, spike);
            r.enabled = false;
            spikeT[i] = go.transform;
        }
    }

    // A path along his back, from the torso joints down the tail, lifted off
    // the spine by rise, with the up-vectors.
    private void BackPath(int count, float[] rise, Vector3[] p, Vector3[] up)
    {
        // The chain runs over torso joints 2, 1, 0, then the first four tail joints, so count must
        // be between 2 and 7. The last point extends the previous step and the first mirrors the
        // next, so both ends get a tangent.
        int[] chain = { 2, 1, 0, Tail0, Tail0 + 1, Tail0 + 2, Tail0 + 3 };
        Vector3 side = world[0] * UnityEngine.Vector3.right;
        for (int k = 0; k < count; k++)
        {
            Vector3 c = joint[chain[k]];
            Vector3 nxt = k + 1 < count ? joint[chain[k + 1]] : c + (c - joint[chain[k - 1]]);
            Vector3 prv = k > 0 ? joint[chain[k - 1]] : c - (nxt - c);
            Vector3 tan = (nxt - prv).normalized;
            // The body's right axis, from world[0], crossed with the path tangent gives a
            // direction off the back square to the spine; each rise value times S pushes the point
            // along it.
            Vector3 u = UnityEngine.Vector3.Cross(side, tan).normalized;   // the back/belly axis
            up[k] = u;
            p[k] = c + u * (rise[k] * S);
        }
    }

    // Pose a graft's bones along a path: a bone at relative position d slides to
    // the matching place on the path and turns with it, the spacing scaled to the
    // creature's own.
    private void PoseAlong(Graft g, Vector3 a0, Vector3 a1, Vector3[] path, Vector3[] ups, float kMul, float growK)
    {
        // a0 and a1 are the graft's front and back in rest space. toPath turns that rest frame so
        // its axis faces forward, letting each path segment's LookRotation carry the bone. A span
        // under 1e-4 counts as degenerate and nothing is posed.
        if (g == null) return;
        Vector3 span = a1 - a0;
        float L = span.magnitude;
        if (L < 1e-4f) return;
        Vector3 axis = span / L;
        Quaternion toPath = Quaternion.Inverse(Quaternion.LookRotation(axis, UnityEngine.Vector3.Cross(UnityEngine.Vector3.right, axis)));
        int n = path.Length;
        // cum holds the running arc length along the path. k is path length over rest length times
        // kMul: a 10-unit rest span on a 20-unit path with kMul 0.95 scales the bones by 1.9.
        float[] cum = new float[n];
        for (int i = 1; i < n; i++) cum[i] = cum[i - 1] + (path[i] - path[i - 1]).magnitude;
        float total = cum[n - 1];
        float k = total / L * kMul;
        for (int i = 0; i < g.names.Length; i++)
        {
            // Each bone splits into a fraction along the rest axis and an offset across it, and
            // the fraction maps to the same fraction of path length. Example: along 0.5 on cum {0,
            // 4, 10} gives want 5, segment 1 and f = 1/6. f is not clamped, so bones beyond a0 or
            // a1 extrapolate off the end segments.
            Vector3 d0 = g.p[i] - a0;
            float along = Vector3.Dot(d0, axis) / L;
            Vector3 across = d0 - axis * (along * L);
            float want = along * total;
            int s = 0;
            while (s < n - 2 && want > cum[s + 1]) s++;
            float seg = Mathf.Max(1e-4f, cum[s + 1] - cum[s]);
            float f = (want - cum[s]) / seg;
            Vector3 delta = (path[s + 1] - path[s]) / seg;
            Vector3 pos = path[s] + delta * (f * seg);
            // f is clamped only for the up vector, so the twist never overshoots a segment end
            // while the position still extrapolates.
            Vector3 up = Vector3.Slerp(ups[s], ups[s + 1], Mathf.Clamp01(f));
            Quaternion r = Quaternion.LookRotation(delta, up) * toPath;
            Transform b = g.skin.bones[i];
            // growK scales both the across offset and the bone scale, so a graft swells out from
            // the path as it grows. In the scale, growK is floored at 0.001.
            b.position = pos + r * (across * (k * growK));
            b.rotation = r * g.r[i];
            b.localScale = g.sc[i] * (k * Mathf.Max(0.001f, growK));
        }
    }

    /// <summary>
    /// Checks the cached shown flag so SetShown runs only when visibility actually changes.
    /// </summary>
    private void ShowGraft(Graft g, bool on)
    {
        if (g == null || g.shown == on) return;
        g.shown = on;
        g.skin.SetShown(_ => true, on);
    }

    private void UpdateMutations(float dt)
    {
        // Each mutated slot ramps linearly to 1 over 1.6 seconds from Mutate's 0.001; the sizes
        // below follow Fx.Out of that value.
        Dna2Tick(dt);
        OVinesTick(dt);
        for (int i = 0; i < 10; i++) if (mutated[i] && grow[i] < 1f) grow[i] = Mathf.Min(1f, grow[i] + dt / 1.6f);

        // his plates and his armour: the back and the flanks
        float back = Mathf.Max(mutated[0] ? grow[0] : 0f, mutated[4] ? grow[4] : 0f);
        if (plates != null)
        {
            ShowGraft(plates, back > 0f);
            if (back > 0f)
            {
                // Six points run from the chest down the first three tail joints, lifted most over
                // the shoulders (1.6). The plates are laid from their Dorsal11 bone to Dorsal00
                // and compressed slightly by 0.95.
                BackPath(6, new float[] { 0.9f, 1.6f, 1.4f, 1f, 0.7f, 0.5f }, pathP6, pathU6);
                PoseAlong(plates, PlateFront, PlateBack, pathP6, pathU6, 0.95f, Fx.Out(back));
                plates.skin.Bounds(C, 70f * S);
                // Twelve plates glow by plateGlow, which falls toward zero at 1.5 per second at
                // the end of this method, so any glow written there dies within a second.
                for (int i = 0; i < 12; i++) plates.skin.LightPlate(i, plateGlow[i], BePal.Ray);   // the atomic flare
            }
        }

        // the crystal shell
        if (shell != null)
        {
            float shK = mutated[2] ? grow[2] : 0f;
            ShowGraft(shell, shK > 0f);
            if (shK > 0f)
            {
                // The shell uses a shorter, lower four-point path over the torso and the first
                // tail joint, with a fixed rest span stretched by 1.05.
                BackPath(4, new float[] { 0.2f, 0.5f, 0.4f, 0.2f }, pathP4, pathU4);
                PoseAlong(shell, ShellFront, ShellBack, pathP4, pathU4, 1.05f, Fx.Out(shK));
                shell.skin.Bounds(C, 70f * S);
            }
        }

        // his tail: stretched with the shell, then the spikes stand up along
        // those same bones, taller toward the base.
        float tailK = mutated[2] ? grow[2] : 0f;
        // Slot 2 also lengthens tail segments Tail0+1 to Tail0+4 by up to 30%.
        for (int i = 0; i < 4; i++) stretch[Tail0 + 1 + i] = 1f + 0.30f * tailK;
        for (int s = 0; s < spikeT.Length; s++)
        {
            Transform sp = spikeT[s];
            if (sp == null) continue;
            // The spikes are shared out over four tail bones in order, so with 16 spikes, s 0–3
            // use the first bone, 4–7 the second, and so on. A spike hides whenever its tail
            // section is cut.
            int b = Mathf.Min(3, s * 4 / spikeT.Length);
            bool on = tailK > 0f && !TailCut(1 + b);
            Renderer rr = sp.GetComponent<Renderer>();
            if (rr == null) continue;
            if (rr.enabled != on) rr.enabled = on;
            if (!on) continue;
            int idx = Tail0 + 1 + b;
            // Even spikes sit 30% and odd ones 70% along the stretched bone, taking the next rest
            // offset, capped at index 21, as the bone's length.
            float at = (s % 2 == 0 ? 0.3f : 0.7f) * restOff[Mathf.Min(idx + 1, 21)].magnitude * stretch[idx];
            Vector3 along = world[idx] * restAxis[idx];                  // tail direction, now
            Vector3 side = world[0] * UnityEngine.Vector3.right;
            Vector3 outw = Vector3.Cross(side, -along).normalized;       // off the side
            // The sign flips every two spikes, tilting pairs toward opposite sides along the
            // body's right axis. Every spike also tilts back down the tail by half a unit.
            float fwdw = (s % 4 < 2 ? -1f : 1f) * 0.55f;                // half the spikes lean forward
            Vector3 rise = (outw + side * fwdw - along * 0.5f).normalized;
            // Spikes near the base stand 0.9·S off the bone and 2.6·S tall, falling linearly
            // toward 0.4 and 1.6 at the far end; height also grows with Fx.Out(tailK).
            float wide = Mathf.Lerp(0.9f, 0.4f, (float)s / spikeT.Length) * S;   // longest at the base
            sp.position = joint[idx] + along * (at * S) + rise * wide;
            sp.rotation = Quaternion.FromToRotation(UnityEngine.Vector3.up, rise);
            float ht = Mathf.Lerp(2.6f, 1.6f, (float)s / spikeT.Length) * S * Fx.Out(tailK);
            sp.localScale = new UnityEngine.Vector3(ht * 0.9f, ht, ht * 0.9f);
        }

        // his wings: the Rodan pair on his sides
        float wk = mutated[3] ? grow[3] : 0f;
        if (rwings != null)
        {
            ShowGraft(rwings, wk > 0f);
            if (wk > 0f) PoseRodanWings(dt, Fx.Out(wk));
        }
        // and his skin catching the light: heat, then the cracks
        skin.SetSurfaceHeat(wk > 0f ? (0.55f + 0.25f * Mathf.Sin(Time.time * 2.3f) + 0.3f * crackFlare) * wk : 0f);
        crackFlare = Mathf.MoveTowards(crackFlare, 0f, dt * 2f);

        // his wings: Ghidorah's gold pair on his shoulders
        float gk = mutated[1] ? grow[1] : 0f;
        // Neck length follows slot 1, from 1 with no growth to 1.35 fully grown.
        neckLen = 1f + 0.35f * Fx.Out(gk);
        for (int Sd = 0; Sd < 2; Sd++)
        {
            if (gWingR[Sd] == null) continue;
            bool on = gk > 0f;
            if (gWingR[Sd].enabled != on) gWingR[Sd].enabled = on;
            if (on) PoseGhidorahWing(Sd, Fx.Out(gk));
        }
        // flapPhase advances only in flight. wingSpread eases toward 1 in the air and 0 on the
        // ground over 0.4 s, driving both wing pairs.
        flapPhase += dt * (flying ? 7f : 0f);
        wingSpread = Mathf.MoveTowards(wingSpread, flying ? 1f : 0f, dt * 2.5f);
        for (int i = 0; i < 12; i++) plateGlow[i] = Mathf.MoveTowards(plateGlow[i], 0f, dt * 1.5f);
    }

    /// <summary>
    /// Rest-space ends for laying grafts on the back. The plate ends come from named bones, with
    /// fixed fallbacks when the graft or bone is missing; the shell ends are fixed.
    /// </summary>
    private Vector3 PlateFront => BonePos(plates, "Dorsal11", new UnityEngine.Vector3(0f, 10.8f, 0.6f));
    private Vector3 PlateBack => BonePos(plates, "Dorsal00", new UnityEngine.Vector3(0f, 1.2f, -9.3f));
    private Vector3 ShellFront => new UnityEngine.Vector3(0f, 4.27f, 3.85f);
    private Vector3 ShellBack => new UnityEngine.Vector3(0f, 4.27f, -1.9f);

    /// <summary>
    /// A linear search by local bone name in the cached rest positions.
    /// </summary>
    private static Vector3 BonePos(Graft g, string name, Vector3 fallback)
    {
        if (g == null) return fallback;
        for (int i = 0; i < g.names.Length; i++) if (g.names[i] == name) return g.p[i];
        return fallback;
    }

    // The Rodan wings: folded along his back, beating and spreading out as
    // he flies.
    private void PoseRodanWings(float dt, float growK)
    {
        // Bones are placed relative to the midpoint of the two wing-root bones and scaled by
        // 0.4·S·growK. They hang on a frame over the torso between joints 0 and 1, lifted 1.9·S
        // off the back, with forward pointing down toward the tail.
        Graft g = rwings;
        Vector3 l0 = BonePos(g, "LeftWing0", new UnityEngine.Vector3(-1f, 9f, 0f));
        Vector3 r0 = BonePos(g, "RightWing0", new UnityEngine.Vector3(1f, 9f, 0f));
        Vector3 root = (l0 + r0) * 0.5f;
        Vector3 side = world[0] * UnityEngine.Vector3.right;
        Vector3 tan = (joint[1] - joint[0]).normalized;
        Vector3 up = UnityEngine.Vector3.Cross(tan, side).normalized;        // his back
        Vector3 at = UnityEngine.Vector3.Lerp(joint[0], joint[1], 0.55f) + up * (1.9f * S);
        Quaternion R = Quaternion.LookRotation(-tan, up);                    // tip → his tail
        float k = 0.4f * S * growK;
        // On the ground beat is 0, and a flare of 62 degrees folds the wings back. In flight beat
        // swings from -30 to 50 degrees, and flare reaches 0 as wingSpread hits 1.
        float beat = flying ? 10f + 40f * Mathf.Sin(flapPhase) : 0f;
        float flare = Mathf.Lerp(62f, 0f, wingSpread);                       // 0 = spread
        for (int i = 0; i < g.names.Length; i++)
        {
            string n = g.names[i];
            Vector3 local = (g.p[i] - root) * k;
            Quaternion rot = g.r[i];
            // Only bones whose names contain "Wing" swing, each about its own side's root joint.
            // The sign is -1 for names starting with Left and +1 otherwise, so the sides mirror.
            // Other bones follow the body frame unchanged.
            if (n.Contains("Wing"))
            {
                float sgn = n.StartsWith("Left") ? -1f : 1f;
                Vector3 jt = ((sgn < 0 ? l0 : r0) - root) * k;               // the joint to turn about
                Quaternion swing = Quaternion.AngleAxis(-sgn * flare, UnityEngine.Vector3.up)
                    * Quaternion.AngleAxis(sgn * (beat - 25f * (1f - wingSpread)), UnityEngine.Vector3.forward);
                local = jt + swing * (local - jt);
                rot = swing * rot;
            }
            Transform b = g.skin.bones[i];
            b.position = at + R * local;
            b.rotation = R * rot;
            b.localScale = g.sc[i] * Mathf.Max(0.001f, k);
        }
        g.skin.Bounds(C, 80f * S);
    }

    // Ghidorah's gold pair: they span from his shoulders and sweep out over
    // his back — folded over his flanks when grounded, spread when he flies.
    private void PoseGhidorahWing(int side, float growK)
    {
        // Side 0 is his left (sgn -1). The root rides the upper torso between joints 1 and 2.
        // wingSpread blends the tip between a folded spot beside and behind the root and a point
        // on a 5.4·k circle lifted by the beat angle.
        float sgn = side == 0 ? -1f : 1f;
        Vector3 side2 = world[1] * UnityEngine.Vector3.right;                // his right, his frame
        Vector3 tan = (joint[2] - joint[1]).normalized;
        Vector3 up = UnityEngine.Vector3.Cross(tan, side2).normalized;       // off his back
        Vector3 fw = fwd;
        float k = S * growK;
        // He carries them with his body.
        Vector3 root = joint[1] + tan * (2.2f * S) + up * (1.4f * S) + side2 * (sgn * 1.4f * S);
        // beatA swings between -28 and 48 degrees, 0.6 rad ahead of flapPhase. It is computed on
        // the ground too, but only counts through wingSpread.
        float beatA = (10f + 38f * Mathf.Sin(flapPhase + 0.6f)) * Mathf.Deg2Rad;
        // folded: lying down his own back, the tips tucked toward his tail
        Vector3 fold = root + side2 * (sgn * 1.9f * k) + UnityEngine.Vector3.up * (1.4f * k) - fw * (2.2f * k);
        Vector3 beaten = root + side2 * (sgn * 5.4f * k * Mathf.Cos(beatA))
            + UnityEngine.Vector3.up * (5.4f * k * Mathf.Sin(beatA));
        Vector3 tip = Vector3.Lerp(fold, beaten, wingSpread);
        Vector3 wrist = (root + tip) * 0.5f + UnityEngine.Vector3.up * (1f * k) - fw * (0.4f * k);
        float elbow = (0.25f + 0.75f * wingSpread);
        Vector3 palm = (tip - root).normalized;
        Vector3 gripAx = (-fw * (0.5f + 0.5f * wingSpread) - UnityEngine.Vector3.up * (0.6f * (1f - wingSpread))).normalized;
        Vector3 thumbJ = joint[0] + up * (1.2f * S) + side2 * (sgn * 1.0f * S);
        // Writes the ten vertices in place: 0 root, 1 wrist, 2 tip, 3, 5 and 7 finger ends, and 9
        // a thumb point at joint 0. Vertices 4, 6 and 8 sit between neighbouring finger ends,
        // pulled 28–29% toward the tip. elbow runs from 0.25 folded to 1 spread, blending the shut
        // and open finger angles and lengthening the fingers.
        var v = gWingV[side];
        v[0] = root; v[1] = wrist; v[2] = tip;
        const int H_OFF = 3;                                                 // the first finger vertex
        v[9] = thumbJ;
        // the fingers, opening with the spread
        for (int f = 0; f < 3; f++)
        {
            float gAng = Mathf.Lerp(Hydra.fingerShut[f], Hydra.fingerOpen[f], elbow) * Mathf.Deg2Rad;
            Vector3 gd = (palm * Mathf.Cos(gAng) + gripAx * Mathf.Sin(gAng)).normalized;
            v[H_OFF + f * 2] = tip + gd * (Hydra.fingerLen[f] * 0.9f * k * (0.5f + 0.5f * elbow));
        }
        v[4] = Vector3.Lerp((v[H_OFF + 0] + v[H_OFF + 2]) * 0.5f, tip, 0.29f);
        v[6] = Vector3.Lerp((v[H_OFF + 2] + v[H_OFF + 4]) * 0.5f, tip, 0.29f);
        v[8] = Vector3.Lerp((v[H_OFF + 4] + v[9]) * 0.5f, tip, 0.28f);
        Hydra.PoseWingFolds(v, sgn);                                         // the folds + the rear spur
        // New positions go to both the mesh and the lighting rig, and the bounds are recomputed
        // because the vertices move every frame.
        gWingMesh[side].SetVertices(v);
        gWingLit[side].Deform(v);       // the lighting rig carries the same wing
        gWingMesh[side].RecalculateBounds();
    }

    // Picks one of the borrowed moves the cell has grown, each behind its own
    // cooldown, range and chance; otherwise the rest of the cell line decides.
    private IEnumerator ThinkDna(UnitRef t, float d)
    {
        // Checks run in priority order, and the first that passes returns its routine. Each needs
        // its slot, its own cooldown, a distance window scaled by S and a chance roll. Example:
        // with Atomic, 30 s since lastBreath and d = 50·S, the breath is picked 60% of the time;
        // otherwise gravity beams are tried.
        float now = Time.time;
        bool aerial = Flying(t);
        if (Atomic && now - lastBreath > 20f && d > 16f * S && d < 120f * S && !partGone[2] && Random.value < 0.6f)
            return AtomicBreath(t);
        if (mutated[1] && now - lastGravity > 16f && d > 12f * S && d < 95f * S && !partGone[2] && Random.value < 0.6f)
            return GravityBeams(t);
        if ((mutated[1] || mutated[3]) && now - lastFlight > 26f && (aerial || d > 45f * S) && Random.value < 0.6f)
            return Flight(t);
        // The tail spin needs slot 2, a target under 13·S, and either a giant target or at least
        // three units within 12·S.
        if (mutated[2] && now - lastSpin > 14f && d < 13f * S && (t.Giant || CountIn(pos, 12f * S) >= 3) && Random.value < 0.5f)
            return TailSpin();
        return ThinkDna2(t, d);
    }

    /// <summary>
    /// Reads airborne state from whichever component the unit has; dead, missing or other units
    /// count as grounded.
    /// </summary>
    private static bool Flying(UnitRef o)
    {
        if (o == null || o.unit == null || o.Dead) return false;
        if (o.hydra != null) return o.hydra.Aloft;
        if (o.phoenix != null) return o.phoenix.Aloft;
        if (o.orga != null) return o.orga.Aloft;
        if (o.mothra != null) return o.mothra.Aloft;
        if (o.sgod != null) return o.sgod.Aloft;
        return o.bio != null && o.bio.Aloft;
    }

    /// <summary>
    /// lift sinks toward zero at 8·S per second, and flying clears once it reaches the ground.
    /// </summary>
    private void FlyIdle(float dt)
    {
        lift = Mathf.MoveTowards(lift, 0f, 8f * S * dt);
        if (lift <= 0f) flying = false;
    }

    public bool Evading => evading;
    public Vector3 Decoy => decoy;

    /// <summary>
    /// Records an incoming beam's origin, colour and time, and marks it lit.
    /// </summary>
    public void BeamOn(Vector3 from, Color col)
    {
        beamFrom = from;
        beamCol = col;
        beamSeenAt = Time.time;
        beamLit = true;
    }

    // A beam is coming: brace behind the grown shell, or meet it with the cannon.
    internal void BeamWarning(UnitRef attacker, Vector3 from)
    {
        // A full-grown shell off its 10 s cooldown braces, except while busy with held or mouthful
        // set; then it returns without trying the cannon. Otherwise a full cannon with part 4
        // intact and clash room answers the beam. Both paths set evading.
        if (!Fighting || evading || downT > 0f || attacker == null) return;
        if (mutated[2] && grow[2] >= 1f && Time.time - lastShell > 10f)
        {
            if (busy && (held != null || mouthful != null)) return;
            lastShell = Time.time;
            Interrupt();
            evading = true;
            beamLit = false;
            evadeSince = Time.time;
            beamFrom = from;
            beamWho = attacker;
            StartCoroutine(Run(Brace(attacker)));
            return;
        }
        if (cannon >= 1f && !busy && !partGone[4] && Titans.ClashRoom(Foot(attacker), pos, 0f))
        {
            evading = true;
            beamLit = false;
            evadeSince = Time.time;
            beamFrom = from;
            beamWho = attacker;
            StartCoroutine(Run(CannonClash(attacker)));
        }
    }

    /// <summary>
    /// Halfway between joints 0 and 1, pushed 3·S off the back along the same side-by-tangent axis
    /// that BackPath uses.
    /// </summary>
    private Vector3 ShellPoint => UnityEngine.Vector3.Lerp(joint[0], joint[1], 0.5f) + Vector3.Cross(world[0] * UnityEngine.Vector3.right, (joint[1] - joint[0]).normalized) * (3f * S);

    /// <summary>
    /// Clears evading 10 s after it began, whatever the running brace or clash does.
    /// </summary>
    private void ShellTick(float dt)
    {
        if (!evading) return;
        if (Time.time - evadeSince > 10f) evading = false;
    }
}
