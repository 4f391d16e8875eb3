/*
 * Builds a mechanoid creature out of procedurally generated meshes, assembles them into a
 * transform hierarchy, poses parts between world points and drives a foot-planting gait. The
 * static mesh builders each fill an MB with lofts, boxes, drums and spikes and bake a named mesh.
 * BuildModel calls Mats.Init first, then those builders, and creates every part through Part,
 * keeping transforms and renderers in fields. Orient, OrientR and Stretch set a part's world pose
 * from two points at scale S. Each frame StepLegs computes rest targets for legs and paws and
 * passes them to StepLimb, which runs each step and calls Footfall or Handfall when the limb
 * lands.
 */
using UnityEngine;

namespace FennoVio
{
internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
{
    /// <summary>
    /// The loft gets six z stations from -0.25 to 2.6, and its matching per-station arrays mostly
    /// shrink toward the snout, so the head narrows forward from a broad back.
    /// </summary>
    private static Mesh HeadMesh()
    {
        var m = new MB();
        // broad wedge head, long forward-thrusting snout
        Hydra.Loft(m, new[] { -0.25f, 0.3f, 0.9f, 1.5f, 2.1f, 2.6f }, new[] { 0.55f, 0.68f, 0.62f, 0.50f, 0.40f, 0.20f },
            new[] { 0.55f, 0.66f, 0.48f, 0.34f, 0.26f, 0.12f }, new[] { 0.06f, 0.10f, 0.09f, 0.07f, 0.06f, 0.04f },
            MePal.Plate, MePal.Hull, MePal.Joint, 6);
        // s takes only -1 and 1, so every part in this loop is mirrored across x: x offsets and
        // the y and z Euler angles are multiplied by s.
        for (int s = -1; s <= 1; s += 2)
        {
            // offset crest blocks - arrow silhouette in profile
            BoxR(m, new Vector3(s * 0.42f, 0.68f, 0.85f), new Vector3(0.2f, 0.07f, 0.42f), Quaternion.Euler(-8, s * 14, s * -18), MePal.HullDark, MePal.Hull);
            BoxR(m, new Vector3(s * 0.36f, 0.72f, 0.1f), new Vector3(0.12f, 0.06f, 0.45f), Quaternion.Euler(-16, s * -6, s * -10), MePal.Plate, MePal.Hull);
            // slab cheekbones
            BoxR(m, new Vector3(s * 0.66f, 0.34f, 0.35f), new Vector3(0.05f, 0.18f, 0.34f), Quaternion.Euler(0, s * -6, 0), MePal.Hazard, MePal.HullDark);
            // gnaw-mouth teeth
            for (int i = 0; i < 3; i++)
            {
                // Each tooth steps 0.03 down and 0.22 forward, so on the +x side i=0 sits at (0.3,
                // 0.33, 1.55) and i=2 at (0.3, 0.27, 1.99).
                BoxR(m, new Vector3(s * 0.3f, 0.33f - 0.03f * i, 1.55f + 0.22f * i),
                    new Vector3(0.11f, 0.02f, 0.06f), Quaternion.Euler(0, 0, s * -20), MePal.Joint, MePal.Joint);
            }
            // long-axis serrated nose spikes
            for (int i = 0; i < 7; i++)
            {
                // Seven spikes run from z 0.75 to 0.75 + 6*0.26 = 2.31, and dividing i by 6 makes
                // the last spike land exactly on a spread of 0.24.
                float fwdZ = 0.75f + i * 0.26f;
                float spread = Mathf.Lerp(0.56f, 0.24f, i / 6f);
                // Spike tips point down, to y -0.26 at i=0 and -0.14 at i=6, and sit slightly
                // inside the base spread (×0.95).
                Behemoth.Spike(m, new Vector3(s * spread, 0.02f, fwdZ), new Vector3(s * spread * 0.95f, -0.26f + 0.02f * i, fwdZ + 0.04f), 0.06f, MePal.Joint, MePal.Tooth);
            }
        }
        Box(m, new Vector3(0, 0.6f, 1.3f), new Vector3(0.06f, 0.03f, 0.75f), MePal.Hazard, MePal.Hazard); // center crest line
        Box(m, new Vector3(0, 0, 1.2f), new Vector3(0.45f, 0.02f, 0.95f), MePal.Joint, MePal.Joint);      // jaw seam
        return m.ToMesh("tae_me_head");
    }

    private static Mesh JawMesh()
    {
        var m = new MB();
        // long lower jaw, seam edge up front, serrated upward
        Hydra.Loft(m, new[] { -0.05f, 0.6f, 1.2f, 1.8f, 2.35f }, new[] { 0.48f, 0.5f, 0.42f, 0.32f, 0.17f },
            new[] { 0.05f, 0.05f, 0.04f, 0.04f, 0.03f }, new[] { 0.3f, 0.3f, 0.24f, 0.16f, 0.08f }, MePal.Joint, MePal.Hull, MePal.HullDark, 6);
        for (int s = -1; s <= 1; s += 2)
        {
            for (int i = 0; i < 6; i++)
            {
                // Six spikes from z 0.7 to 2.05. The lerp uses i/5, so the spread goes from 0.44
                // down to exactly 0.18, and tips point up from y 0.26 to 0.16.
                float fwdZ = 0.7f + i * 0.27f;
                float spread = Mathf.Lerp(0.44f, 0.18f, i / 5f);
                Behemoth.Spike(m, new Vector3(s * spread, 0.03f, fwdZ), new Vector3(s * spread * 0.95f, 0.26f - 0.02f * i, fwdZ + 0.04f), 0.055f, MePal.Joint, MePal.Tooth);
            }
        }
        Box(m, new Vector3(0, -0.2f, 2.0f), new Vector3(0.12f, 0.05f, 0.25f), MePal.Hazard, MePal.Hazard); // jaw line
        return m.ToMesh("tae_me_jaw");
    }

    private static Mesh ThroatMesh()
    {
        var m = new MB();
        // The throat, eye and core meshes keep white vertex colours, unlike the palette-coloured
        // parts. BuildModel keeps their renderers, so Tint can give them a colour.
        Box(m, Vector3.zero, new Vector3(0.3f, 0.14f, 0.12f), Color.white, Color.white);       // core line
        Box(m, new Vector3(0, 0, 0.14f), new Vector3(0.16f, 0.08f, 0.04f), Color.white, Color.white); // hot notch at front
        return m.ToMesh("tae_me_throat");
    }

    private static Mesh NeckMesh()
    {
        var m = new MB();
        // four neck barrels, joint ring after each, strip on top
        for (int i = 0; i < 4; i++)
        {
            // Barrels start at z 0, 0.25, 0.5 and 0.75, each followed by a ring 0.16 further on.
            // Barrel colour alternates Hull/HullDark by index parity.
            float z = i * 0.25f;
            Drum(m, new Vector3(0, 0, z), Quaternion.identity, 0.16f, 0.62f, 0.6f, i % 2 == 0 ? MePal.Hull : MePal.HullDark);
            Drum(m, new Vector3(0, 0, z + 0.16f), Quaternion.identity, 0.09f, 0.45f, 0.45f, MePal.Joint);
        }
        Box(m, new Vector3(0, 0.58f, 0.5f), new Vector3(0.12f, 0.06f, 0.48f), MePal.Hazard, MePal.HullDark);
        return m.ToMesh("tae_me_neck");
    }

    private static Mesh EyeMesh()
    {
        var m = new MB();
        Box(m, Vector3.zero, new Vector3(0.05f, 0.07f, 0.17f), Color.white, Color.white);
        return m.ToMesh("tae_me_eye");
    }

    private static Mesh CoreMesh()
    {
        var m = new MB();
        Drum(m, Vector3.zero, Quaternion.identity, 0.3f, 0.6f, 0.45f, Color.white);
        return m.ToMesh("tae_me_core");
    }

    private static Mesh PodMesh()
    {
        var m = new MB();
        Drum(m, new Vector3(0, -0.1f, 0), Quaternion.Euler(-90, 0, 0), 0.35f, 0.42f, 0.38f, MePal.Joint); // mount collar
        Block(m, new Vector3(0, 0.55f, 0.15f), new Vector2(0.48f, 1.05f), new Vector2(0.42f, 0.95f), 0.8f, MePal.Hull, MePal.Hull);
        Box(m, new Vector3(0, 0.55f, 1.21f), new Vector3(0.44f, 0.36f, 0.04f), MePal.HullDark, MePal.HullDark); // blast door
        Box(m, new Vector3(0.49f, 0.55f, 0.1f), new Vector3(0.02f, 0.06f, 0.8f), MePal.Hazard, MePal.Hazard);
        Box(m, new Vector3(-0.49f, 0.55f, 0.1f), new Vector3(0.02f, 0.06f, 0.8f), MePal.Hazard, MePal.Hazard);
        // Rail barrel at z 1.2, sleeves at z 1.4, 1.85 and 2.3, muzzle ring at 3.45 and glowing
        // tip at 3.68.
        Drum(m, new Vector3(0, 0.45f, 1.2f), Quaternion.identity, 2.4f, 0.2f, 0.17f, MePal.Barrel); // rail barrel
        for (int b = 0; b < 3; b++) Drum(m, new Vector3(0, 0.45f, 1.4f + 0.45f * b), Quaternion.identity, 0.16f, 0.28f, 0.28f, MePal.HullDark);
        Drum(m, new Vector3(0, 0.45f, 3.45f), Quaternion.identity, 0.25f, 0.27f, 0.3f, MePal.Joint);
        Drum(m, new Vector3(0, 0.45f, 3.68f), Quaternion.identity, 0.04f, 0.24f, 0.24f, MePal.Glow); // shell tip
        for (int s = 0; s < 2; s++)
        {
            for (int i = 0; i < 5; i++)
            {
                // Two rows at x ±0.2, each with five roof tiles from z -0.65 to 0.55, alternating
                // HullDark and Joint.
                Box(m, new Vector3(s == 0 ? -0.2f : 0.2f, 0.97f, -0.65f + 0.3f * i), new Vector3(0.12f, 0.02f, 0.11f), i % 2 == 0 ? MePal.HullDark : MePal.Joint, MePal.Hazard);
            }
        }
        return m.ToMesh("tae_me_pod");
    }

    // chassis limb along +z (hinge drum at the origin; optional plate on top)
    private static Mesh LimbMesh(float len, float w, float d, Color col, bool plate)
    {
        // The hinge drum is turned 90° to lie across x. It starts at x = -w - 0.05 with length 2w
        // + 0.1, so it is 0.05 wider than the limb on each side. The body lies along +z, which is
        // the axis Orient and Stretch aim from point a toward point b.
        var m = new MB();
        Drum(m, new Vector3(-w - 0.05f, 0, 0), Quaternion.Euler(0, 90, 0), 2 * w + 0.1f, w * 0.75f, w * 0.75f, MePal.Joint);
        Block(m, new Vector3(0, 0, len * 0.5f), new Vector2(w, len * 0.42f), new Vector2(w * 0.85f, len * 0.42f), 2 * d, col, MB.Mul(col, 0.92f));
        if (plate) Box(m, new Vector3(0, d + 0.04f, len * 0.45f), new Vector3(w * 0.7f, 0.06f, len * 0.3f), MePal.Plate, MePal.Hazard);
        return m.ToMesh("tae_me_limb");
    }

    private static Mesh HandMesh()
    {
        var m = new MB();
        Box(m, new Vector3(0, 0, 0.35f), new Vector3(0.45f, 0.3f, 0.35f), MePal.HullDark, MePal.HullDark); // paw block
        for (int f = 0; f < 3; f++)
        {
            // Three fingers at x -0.3, 0 and 0.3, each with an outer segment bent further down
            // (55°) than the inner one (20°).
            float x = (f - 1) * 0.3f;
            BoxR(m, new Vector3(x, -0.05f, 0.95f), new Vector3(0.1f, 0.12f, 0.3f), Quaternion.Euler(20, 0, 0), MePal.Joint, MePal.Joint);
            BoxR(m, new Vector3(x, -0.3f, 1.3f), new Vector3(0.08f, 0.1f, 0.25f), Quaternion.Euler(55, 0, 0), MePal.Hazard, MePal.Joint);
        }
        BoxR(m, new Vector3(0, 0.1f, 0.85f), new Vector3(0.1f, 0.1f, 0.3f), Quaternion.Euler(-30, 0, 0), MePal.Joint, MePal.Joint);
        return m.ToMesh("tae_me_hand");
    }

    private static Mesh BladeMesh()
    {
        var m = new MB();
        // BuildModel gives the blade a z scale of 0.001 and disables its renderer, so the blade
        // starts collapsed and hidden.
        Box(m, new Vector3(0, 0, 1.7f), new Vector3(0.035f, 0.2f, 1.7f), MePal.Plate, MePal.Plate);
        Box(m, new Vector3(0, 0.2f, 1.7f), new Vector3(0.05f, 0.03f, 1.7f), MePal.Gold, MePal.Gold);
        BoxR(m, new Vector3(0, 0.02f, 3.5f), new Vector3(0.03f, 0.14f, 0.2f), Quaternion.Euler(35, 0, 0), MePal.Gold, MePal.Plate);
        return m.ToMesh("tae_me_blade");
    }

    private static Mesh TipMesh()
    {
        var m = new MB();
        Drum(m, new Vector3(0, 0, -0.25f), Quaternion.identity, 0.55f, 0.32f, 0.26f, MePal.Joint);
        Drum(m, new Vector3(0, 0, 0.25f), Quaternion.identity, 0.1f, 0.3f, 0.3f, MePal.Hazard);
        return m.ToMesh("tae_me_tip");
    }

    private static Mesh TipBladeMesh()
    {
        var m = new MB();
        BoxR(m, new Vector3(0, 0.02f, 0.45f), new Vector3(0.05f, 0.15f, 0.45f), Quaternion.Euler(-6, 0, 0), MePal.Plate, MePal.Hazard);
        BoxR(m, new Vector3(0, -0.06f, 1.1f), new Vector3(0.04f, 0.11f, 0.32f), Quaternion.Euler(16, 0, 0), MePal.Tooth, MePal.Plate);
        return m.ToMesh("tae_me_tipblade");
    }

    private static Mesh FootMesh()
    {
        var m = new MB();
        Box(m, new Vector3(0, 0.2f, 0.15f), new Vector3(0.55f, 0.2f, 0.5f), MePal.HullDark, MePal.HullDark); // central shoe
        for (int k = 0; k < 3; k++) // three splayed spokes
        {
            // Spoke yaw is -24°, 0° and +24°. Rotating the offset by the same rot puts each spoke
            // and its end block along that spoke's own heading.
            var rot = Quaternion.Euler(0, (k - 1) * 24f, 0);
            BoxR(m, rot * new Vector3(0, 0.15f, 1.0f), new Vector3(0.22f, 0.15f, 0.55f), rot, MePal.Hull, MePal.Hull);
            BoxR(m, rot * new Vector3(0, 0.1f, 1.6f), new Vector3(0.18f, 0.1f, 0.12f), rot, MePal.Joint, MePal.Joint);
        }
        Box(m, new Vector3(0, 0.15f, -0.6f), new Vector3(0.18f, 0.15f, 0.3f), MePal.Hull, MePal.Hull); // heel pad
        return m.ToMesh("tae_me_foot");
    }

    private static Mesh PelvisMesh()
    {
        var m = new MB();
        Block(m, Vector3.zero, new Vector2(0.9f, 0.6f), new Vector2(1.15f, 0.75f), 0.8f, MePal.HullDark, MePal.HullDark);
        for (int s = 0; s < 2; s++)
        {
            // x is -1 or 1. The hip drums are yawed ±90° so they face outward on each side.
            float x = s == 0 ? -1f : 1f;
            Drum(m, new Vector3(x * 0.85f, -0.1f, 0), Quaternion.Euler(0, x * 90, 0), 0.45f, 0.5f, 0.5f, MePal.Joint);   // hip ball
            BoxR(m, new Vector3(x * 1.3f, 0.05f, 0.1f), new Vector3(0.12f, 0.55f, 0.6f), Quaternion.Euler(0, 0, x * 8), MePal.Plate, MePal.Hull);
        }
        Drum(m, new Vector3(0, 0.05f, -0.55f), Quaternion.Euler(0, 180, 0), 0.35f, 0.4f, 0.32f, MePal.Joint);            // tail mount
        return m.ToMesh("tae_me_pelvis");
    }

    /// <summary>
    /// Every part shares one material, Mats.Solid2, and a possibly shared mesh, so per-part colour
    /// changes have to go through the property block in Tint. SetParent with worldPositionStays
    /// false keeps the new child's local transform relative to its parent.
    /// </summary>
    private Transform Part(string name, Mesh m, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        go.AddComponent<MeshRenderer>().sharedMaterial = Mats.Solid2;
        return go.transform;
    }

    private void BuildModel()
    {
        // Must run before any Part call, because Part reads Mats.Solid2.
        Mats.Init();
        var body = new GameObject("TAE_Mechanoid");
        root = body.transform;
        // One property block is reused for all renderers. Tint overwrites its colour before each
        // SetPropertyBlock call.
        mpb = new MaterialPropertyBlock();
        pelvisT = Part("pelvis", PelvisMesh(), root);
        torsoMesh = TorsoMesh();
        torsoT = Part("torso", torsoMesh, root);
        // chestFrame is an empty transform between the torso and the core and doors. Its 14° pitch
        // is inherited by everything parented under it.
        var cf = new GameObject("chestframe"); chestFrame = cf.transform;
        chestFrame.SetParent(torsoT, false); // chest plate tilts up; the core sits inside it
        chestFrame.localPosition = ChestAt;
        chestFrame.localRotation = Quaternion.Euler(14, 0, 0);
        coreT = Part("core", CoreMesh(), chestFrame);
        coreT.localPosition = new Vector3(0, 0.2f, 0.72f);
        coreRend = coreT.GetComponent<MeshRenderer>();
        packT = Part("pack", PackMesh(), torsoT);
        neckT = Part("neck", NeckMesh(), root);
        headMesh = HeadMesh();
        headT = Part("head", headMesh, root);
        jawT = Part("jaw", JawMesh(), headT);
        jawT.localPosition = new Vector3(0, -0.02f, 0.12f);
        throatT = Part("throat", ThroatMesh(), headT);
        throatT.localPosition = new Vector3(0, -0.04f, 0.45f);
        throatRend = throatT.GetComponent<MeshRenderer>();
        // Each limb mesh is built once and shared by both sides. All of them carry the same mesh
        // name, "tae_me_limb".
        var meshT = LimbMesh(ThighL, 0.6f, 0.55f, MePal.Hull, true);
        var meshS = LimbMesh(ShinL, 0.45f, 0.5f, MePal.Hull, true);
        var meshM = LimbMesh(MetaL, 0.35f, 0.35f, MePal.HullDark, false);
        var meshU = LimbMesh(UpperL, 0.45f, 0.45f, MePal.Hull, false);
        var meshF = LimbMesh(ForeL, 0.6f, 0.6f, MePal.Hull, true);
        var meshH = HandMesh();
        var meshFt = FootMesh();
        var meshPd = PodMesh();
        var meshBl = BladeMesh();
        var meshEy = EyeMesh();
        for (int s = 0; s < 2; s++)
        {
            float sx = s == 0 ? -1f : 1f;
            // Limbs, feet, hands and pods are parented straight to root rather than chained
            // together, so their world pose has to be set directly, the way Orient, OrientR and
            // Stretch do.
            thighT[s] = Part("thigh", meshT, root);
            shinT[s] = Part("shin", meshS, root);
            metaT[s] = Part("meta", meshM, root);
            footT[s] = Part("foot", meshFt, root);
            upperT[s] = Part("upperarm", meshU, root);
            foreT[s] = Part("forearm", meshF, root);
            handT[s] = Part("hand", meshH, root);
            bladeT[s] = Part("blade", meshBl, foreT[s]);
            bladeT[s].localPosition = new Vector3(0, 0.72f, 1.3f);
            bladeT[s].localScale = new Vector3(1, 1, 0.001f);
            bladeRend[s] = bladeT[s].GetComponent<MeshRenderer>();
            bladeRend[s].enabled = false;
            podT[s] = Part("pod", meshPd, root);
            podRend[s] = podT[s].GetComponent<MeshRenderer>();
            // Doors are the only per-side parts that get their own mesh, since DoorMesh takes the
            // side sign sx.
            doorT[s] = Part("door", DoorMesh(sx), chestFrame);
            doorT[s].localPosition = new Vector3(sx * 1.28f, 0.2f, 1.06f);
            eyeT[s] = Part("eye", meshEy, headT);
            eyeT[s].localPosition = new Vector3(sx * 0.6f, 0.5f, 0.95f);
            eyeT[s].localRotation = Quaternion.Euler(0, sx * 22f, sx * -14f);
            eyeRend[s] = eyeT[s].GetComponent<MeshRenderer>();
        }
        // Tail ring colour is chosen by ring index r: multiples of 3 give Hazard, other even rings
        // give HullDark, and the rest give Barrel. So r = 0..5 gives Hazard, Barrel, HullDark,
        // Hazard, HullDark, Barrel.
        tailTube = new Tube("tae_me_tail", TailN, 6, false,
            (r, _) => r % 3 == 0 ? MePal.Hazard : r % 2 == 0 ? MePal.HullDark : MePal.Barrel, root, false, false);
        tipT = Part("tailtip", TipMesh(), root);
        var meshTb = TipBladeMesh();
        for (int k = 0; k < 3; k++) tipBlade[k] = Part("tipblade", meshTb, tipT);
        BuildKiryu();
    }

    /// <summary>
    /// Projects a point onto the terrain with KaijuTerrain.Foot, using groundY and the scale S.
    /// </summary>
    private Vector3 OnGround(Vector3 p) { return KaijuTerrain.Foot(p, groundY, S); }

    private void Orient(Transform t, Vector3 a, Vector3 b, Vector3 upHint)
    {
        Vector3 d = b - a;
        t.position = a;
        // If the two points coincide, the previous rotation is kept. If the direction is within
        // |dot| > 0.98 (about 11°) of upHint, fwd is used as the up vector so LookRotation gets a
        // usable up axis.
        if (d.sqrMagnitude > 1e-6f)
            t.rotation = Quaternion.LookRotation(d, Mathf.Abs(Vector3.Dot(d.normalized, upHint)) > 0.98f ? fwd : upHint);
        t.localScale = Vector3.one * S;
    }

    private void OrientR(Transform t, Vector3 a, Vector3 b, Vector3 rightHint)
    {
        Vector3 d = b - a;
        t.position = a;
        if (d.sqrMagnitude > 1e-6f)
        {
            // The up vector is d × rightHint, which keeps the part's local x near rightHint. If d
            // is parallel to rightHint, the cross product vanishes and world up is used instead.
            Vector3 u = Vector3.Cross(d.normalized, rightHint);
            if (u.sqrMagnitude < 1e-6f) u = Vector3.up;
            t.rotation = Quaternion.LookRotation(d, u);
        }
        t.localScale = Vector3.one * S;
    }

    private void Stretch(Transform t, Vector3 a, Vector3 b, float thick, Vector3 upHint)
    {
        Vector3 d = b - a;
        float len = d.magnitude;
        t.position = a;
        if (len > 1e-4f)
            t.rotation = Quaternion.LookRotation(d / len, Mathf.Abs(Vector3.Dot(d / len, upHint)) > 0.98f ? fwd : upHint);
        // Thickness scales x and y. z scale is the raw distance from a to b, floored at 0.01 so
        // the transform never gets zero scale.
        t.localScale = new Vector3(thick, thick, Mathf.Max(0.01f, len));
    }

    private void Tint(Renderer r, Color c) { mpb.SetColor(Mats.ColorId, c); r.SetPropertyBlock(mpb); }

    // one planted foot; mayStep = partner is planted and no step already underway
    private void StepLimb(Limb L, Vector3 rest, float reach, bool mayStep, float dt, float dur, float lift, bool heavy)
    {
        // The first call plants the limb at its current rest point. stepT of -1 means the limb is
        // planted and not stepping.
        if (!L.set) { L.set = true; L.planted = rest; L.cur = rest; L.stepT = -1f; }
        if (L.stepT >= 0)
        {
            // stepT advances by dt/dur, so a step lasts dur seconds. For example, dur 0.4 with dt
            // 0.02 takes 20 frames.
            L.stepT += dt / dur;
            float q = Mathf.Clamp01(L.stepT);
            // The target follows rest on every frame, so the step lands wherever rest is at the
            // moment q reaches 1.
            L.to = rest;
            // Horizontal motion is smoothstepped, and height follows a sine arc that peaks at lift
            // when q = 0.5 and returns to 0 at landing.
            L.cur = Vector3.Lerp(L.from, L.to, Fx.SS(0f, 1f, q)) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * lift);
            if (q >= 1f)
            {
                L.stepT = -1f; L.planted = L.to; L.cur = L.to;
                if (heavy) Footfall(L.planted); else Handfall(L.planted);
            }
        }
        else
        {
            L.cur = L.planted;
            // A new step starts only when the planted point has drifted more than reach from rest.
            // The comparison uses squared lengths.
            if (mayStep && (L.planted - rest).sqrMagnitude > reach * reach) { L.stepT = 0f; L.from = L.planted; }
        }
    }

    private void StepLegs(float dt)
    {
        int crip = LegsLost, crt = CrutchArm;
        float duck = crip == 1 ? 1f : 0f; // one leg lost: narrow stance, slower step
        float f = berserk ? 1f : 0f;
        // Walking with runK 0, intact and not berserk: dur 0.55 s, lift 0.9S, reach 1.5S. Full run
        // with runK 1: 0.3 s, 1.5S and 3.2S. One lost leg adds 0.15 s and multiplies reach by 0.7.
        float dur = Mathf.Lerp(0.55f, 0.3f, runK) + 0.15f * duck + 0.08f * f * (1f - runK);
        float lift = Mathf.Lerp(0.9f, 1.5f, runK) * S * (1f + 0.25f * f);
        float reachFt = Mathf.Lerp(1.5f, 3.2f, runK) * S * (1f - 0.3f * duck);
        // Speed is capped at 22S, and the rest point leads the body by the distance covered in
        // 0.55 of a step.
        Vector3 lead = fwd * (Mathf.Min(bodySpeed, 22f * S) * dur * 0.55f);
        Vector3 trail = -fwd * (1.6f * S * quadNow);
        for (int s = 0; s < 2; s++)
        {
            // gone[4] and gone[5] are the legs, and gone[2] and gone[3] are the arms. A torn-off
            // leg is kept out of the stepping state.
            if (gone[4 + s]) { legs[s].stepT = -1; continue; } // torn off
            float side = s == 0 ? -1f : 1f;
            var L = legs[s];
            float st = crip == 1 ? 0.65f : 1.9f;
            Vector3 rest = OnGround(new Vector3(pos.x, groundY, pos.z) + right * (side * (st * S) + weaveNow * 0.4f) + lead + trail);
            // With both legs intact, a leg may step only while the other is planted, which keeps
            // them alternating. A crutch arm replaces that rule, and in quadruped stance each leg
            // also waits for its own side's paw.
            bool may = crip == 0 ? legs[1 - s].stepT < 0 : true;
            if (crt >= 0) may = paws[crt].stepT < 0; // partner arm mid-step? wait
            if (quadNow > 0.5f) may = may && paws[s].stepT < 0;
            StepLimb(L, rest, reachFt, may, dt, dur, lift, true);
        }
        bool crouch = crip == 2;
        for (int s = 0; s < 2; s++)
        {
            // A paw is stepped only if its arm remains and it is the crutch arm, or the body is
            // crouching with both legs lost, or quadNow is above 0.4. Otherwise it is reset, so it
            // replants at rest next time.
            if (gone[2 + s] || (s != crt && !crouch && quadNow <= 0.4f)) { paws[s].set = false; continue; }
            float side = s == 0 ? -1f : 1f;
            var L = paws[s];
            // Forward offset is 3.6S when crouching, 3S in quadruped stance and 0.6S otherwise.
            // The crutch arm stands wider, at 2.3S instead of 1.9S.
            Vector3 rest = OnGround(new Vector3(pos.x, groundY, pos.z) + right * (side * ((s == crt ? 2.3f : 1.9f) * S)) + fwd * ((crouch ? 3.6f : (quadNow > 0.4f ? 3f : 0.6f)) * S) + lead * (crouch ? 1.4f : 1f));
            bool may;
            if (s == crt)
            {
                int leg = 1 - s;
                // The crutch arm waits until the opposite leg is planted or gone.
                may = gone[4 + leg] || legs[leg].stepT < 0;
            }
            else
                may = paws[1 - s].stepT < 0 || gone[3 - s];
            // Paw reach is 1.6S when crouching, otherwise 2S, plus 1.2S·runK.
            StepLimb(L, rest, (crouch ? 1.6f : 2f) * S + runK * 1.2f * S, may, dt, crouch ? 0.42f : Mathf.Lerp(0.38f, 0.22f, runK), (crouch ? 1.2f : 1f) * S, false);
        }
    }

    private void Footfall(Vector3 p)
    {
        // Contact may move p onto the surface. If it reports no contact, the landing makes no
        // impulse and no effects.
        if (!KaijuTerrain.Contact(ref p, out _)) return;
        float amp = berserk ? 1.3f : 1f;
        // Downward body impulse: 1.4S at a walk and 2.2S at a full run, multiplied by 1.4 with one
        // leg lost and by 1.3 when berserk.
        sagVel -= Mathf.Lerp(1.4f, 2.2f, runK) * S * (LegsLost == 1 ? 1.4f : 1f) * amp;
        if (berserk) { spasmPitch += 1.5f; ScreenFx.Shake(0.2f, 0.1f); }
        Fx3D.DustPuff(p + Vector3.up * 0.3f, Mathf.Lerp(1.6f, 2.4f, runK) * S * amp);
        Fx3D.Pebbles(p + Vector3.up * 0.1f, Vector3.up, 4, 6f, S);
        Fx.Blast(p, (3f + 1.5f * runK) * S, 4f + 4f * runK);
        // A ground crack always forms when runK is above 0.5, otherwise with a 40% chance.
        if (runK > 0.5f || Random.value < 0.4f)
            Fx.GroundCrack(p, Vector3.up, (1.6f + 1.0f * runK) * S * amp, false, false, false);
        ScreenFx.Shake(0.25f + 0.3f * runK, 0.12f);
        if (runK > 0.5f) jetKick = 1f;
    }

    private void Handfall(Vector3 p)
    {
        if (!KaijuTerrain.Contact(ref p, out _)) return;
        // A hand landing hits harder with one leg lost (2.2S instead of 1.2S), and berserk
        // multiplies it by 1.35.
        sagVel -= (LegsLost == 1 ? 2.2f : 1.2f) * S * (berserk ? 1.35f : 1f);
        Fx3D.DustPuff(p + Vector3.up * 0.3f, (berserk ? 2.1f : 1.6f) * S);
        if (Random.value < 0.5f) Fx3D.Pebbles(p + Vector3.up * 0.1f, Vector3.up, 3, 5f, S);
        if (berserk || runK > 0.5f) Fx.GroundCrack(p, Vector3.up, 1.5f * S, false, false, false);
        ScreenFx.Shake(0.18f, 0.1f);
    }
}
}
