using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static FennoVio.KaijuOps;
using static FennoVio.Titans;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // Destoroyah's body: the form rebuilds, the health bars above it, the
    // combat box ring, the glow it wears, the ambient effects, the heavy
    // blows and the way it dies.
    internal partial class Destoroyah
    {
        internal float BodyBio => bodyBio;

        /// <summary>
        /// The cinema is only offered to a fighting perfect form that is idle, standing, not in the
        /// air and not held by anything.
        /// </summary>
        internal bool CinemaReady => Fighting && form == DeForm.Perfect && !busy && downT <= 0f
            && !cineHeld && !held && !aloft;
        internal Vector3 CinemaFace => HeadPos;

        // rebuilds the body for a form; the Bio it is worth defaults to the
        // form's cost (a perfect form takes what the hive has left).
        private void Rebuild(DeForm f, float bio = -1)
        {
            if (bodyT != null)
                Object.Destroy(bodyT.gameObject);
            // Clearing rig and poseSet makes BoxAt return P3 and PlaceBoxes skip until the new
            // model has posed.
            rig = null;
            poseSet = false;
            form = f;
            if (bio < 0)
            {
                // A perfect is worth whatever the hive has not lost, so after 10 lost it is worth
                // 32.
                bio = form == DeForm.Perfect && hive != null ? 42f - hive.lost : Hive.Cost(f);
            }
            // The clamp keeps bodyBio within 1 to 42 even when the hive has lost everything.
            bodyBio = Mathf.Clamp(bio, 1f, 42f);
            // the organism's own pool scales with the Bio it is worth
            maxHp = Mathf.Max(50f, Plugin.DeHealth.Value) * Mathf.Clamp(bio, 1f, 42f) / 42f;
            // A perfect always gets the full 100 energy, even when the hive has lost Bio. Other
            // forms get their cost's share of 100.
            maxEnergy = form == DeForm.Perfect ? 100f : 100f * Hive.Cost(f) / 42f;
            // Current hp and energy are only capped to the new pools, never refilled, so a rebuild
            // cannot heal.
            hp = Mathf.Min(hp, maxHp);
            energy = Mathf.Min(energy, maxEnergy);
            BuildModel();
            ResizeBoxes();
            SetupParts();
        }
        private void ClearPose()
        {
            if (root != null)
                Object.Destroy(root.gameObject);
            root = null;
            rig = null;
        }

        // the bars ride above the kaiju, turned to the camera: grey frame, hp,
        // energy under it, the hive's biomass, and the ult bar on a perfect.
        private Renderer Bar()
        {
            var go = new GameObject("bar");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = barQuad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill;
            r.enabled = false;
            return r;
        }
        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            frac = Mathf.Clamp01(frac);
            var t = r.transform;
            // Shifting the centre left by half the empty width keeps the fill's left edge fixed.
            // For example, width 5 at frac 0.4 gives scale 2 and a shift of 1.5, so the left edge
            // stays at centre minus 2.5.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            // The 0.001 floor keeps the scale non-zero when frac is 0, so an empty bar is never a
            // degenerate transform.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled)
                r.enabled = true;
        }
        private void UpdateBars()
        {
            if (barBg == null)
                return;
            var cam = ScreenFx.Cam;
            // Every bar is hidden while either cinema plays and once the body is dying or gone.
            if (cam == null || !Plugin.KaijuBarsOn || dead || dying || gone || mpb == null || EyeCinema.Active || RoarCinema.Active)
            {
                barBg.enabled = false;
                barFill.enabled = false;
                barEnergy.enabled = false;
                barHive.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }
            var ct = cam.transform;
            // the bars are sized to the form's own proportions
            float width = (form == DeForm.Perfect ? 5f : form == DeForm.Flying ? 3.6f : form == DeForm.Aggregate ? 2.2f : 1.3f) * S;
            float height = Mathf.Max(0.12f, 0.3f * S * Mathf.Sqrt(Girth01));
            // Dividing by at least 1 guards against a zero maxHp.
            float frac = hp / Mathf.Max(1f, maxHp);
            Vector3 head = HeadPos + Vector3.up * ((form == DeForm.Perfect ? 4.2f : form == DeForm.Crawl ? 1.2f : 2.4f) * S);
            PutBar(barBg, ct, head, width * 1.05f, height * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // The fill flashes white while hurt and turns icy blue when frozen. Otherwise it fades
            // from red to green as frac rises.
            PutBar(barFill, ct, head, width, height, frac, hurtT > 0f ? Color.white : Frozen ? new Color(0.6f, 0.85f, 1f) : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), frac));
            float pulse = UltWanted ? 0.5f + 0.5f * Mathf.Sin(Time.time * 8f) : 0f;
            PutBar(barEnergy, ct, head - ct.up * (height * 1.1f), width, height * 0.35f, Energy01, Color.Lerp(DePal.Blade, Color.white, pulse));
            // the hive's biomass shows on its core body once the hive is more
            // than a whole perfect form
            if (hive != null && hive.Core == this && (form != DeForm.Perfect || hive.lost > 0.01f || hive.Living > 1))
                PutBar(barHive, ct, head - ct.up * (height * 1.6f), width, height * 0.3f, hive.Alive / 42f, Pal.A(DePal.Crimson, 0.95f));
            else
                barHive.enabled = false;
            if (hive != null && form == DeForm.Perfect)
                UltBar.Show(ref ultBar, root, u, ct, head - ct.up * (height * 2.05f), width, height * 0.35f, Mathf.Min(Ultimate.HpNear(hive.TotalHp, Mathf.Max(1f, Plugin.DeHealth.Value)), Ultimate.Elapsed >= 25f ? 1f : Energy01), UltWanted, hive.ultUsed);
            else
                UltBar.Hide(ultBar);
        }

        // ---- combat proxies: the ring of hit boxes for every form ----
        private bool BoxUsed(int i)
        {
            switch (form)
            {
                case DeForm.Perfect: return true;
                // On a flying form, box 4 falls to BoxAt's default, which is the pincer tip.
                case DeForm.Flying: return i <= 4;
                case DeForm.Aggregate: return i <= 4 || i == 7;
                // Crawl and any other form keep only the mouth, the fore joint and the tail box.
                default: return i <= 1 || i == 7;
            }
        }
        private float BoxRadius(int i)
        {
            // a gameplay box, not a model: head/jaws, the torso, the wings,
            // the arms, the tail - and the radius scales with S
            float mul = S;
            switch (form)
            {
                case DeForm.Perfect:
                    switch (i)
                    {
                        case 0: return 1.4f * mul;
                        case 1: return 2.4f * mul;
                        case 2: return 2.2f * mul;
                        case 3: case 4: return 2.4f * mul;
                        case 5: case 6: return 1f * mul;
                        case 7: return 1.4f * mul;
                        default: return 1.1f * mul;
                    }
                case DeForm.Flying:
                    switch (i)
                    {
                        case 0: return 0.9f * mul;
                        case 1: return 1.6f * mul;
                        case 2: case 3: return 1.6f * mul;
                        default: return 0.8f * mul;
                    }
                case DeForm.Aggregate:
                    switch (i)
                    {
                        case 0: return 0.8f * mul;
                        case 1: return 1.2f * mul;
                        case 2: return 1.2f * mul;
                        case 3: case 4: return 0.7f * mul;
                        default: return 0.7f * mul;
                    }
                default:
                    return (i == 1 ? 0.75f : 0.55f) * mul;
            }
        }
        private void BuildBoxes()
        {
            if (u == null || u.go == null)
                return;
            var bd = new GameObject("TAE_DestoroyahBody");
            boxRoot = bd.transform;
            boxRoot.SetParent(u.go.transform, false);
            // dividing out the root's scale keeps each box at its BoxRadius in
            // metres whatever the character's own scale or parent chain is
            var ls = boxRoot.lossyScale;
            // The largest absolute axis of the lossy scale is used, floored at 0.01 so the
            // divisions in ResizeBoxes never divide by zero.
            boxScale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            var p = u.Center;
            // Always nine boxes, indexed 0 to 8. boxRb and boxCol must hold at least nine entries,
            // and BoxUsed decides which of them a form keeps.
            for (int i = 0; i < 9; i++)
            {
                var go = new GameObject("part" + i) { layer = layer };
                go.transform.SetParent(boxRoot, false);
                go.transform.position = p;
                var rb = go.AddComponent<Rigidbody>();
                // The body is kinematic with no gravity, so it only moves through MovePosition in
                // PlaceBoxes and physics never pushes it.
                rb.isKinematic = true;
                rb.useGravity = false;
                var col = go.AddComponent<SphereCollider>();
                var hb = go.AddComponent<HyBox>();
                hb.owner = this;
                hb.part = i;
                boxRb[i] = rb;
                boxCol[i] = col;
            }
            ResizeBoxes();
        }
        private void ResizeBoxes()
        {
            for (int i = 0; i < 9; i++)
            {
                // Boxes not yet built are skipped, so Rebuild can call this before BuildBoxes has
                // run.
                if (boxCol[i] == null)
                    continue;
                // the collider is in the proxy's scaled space, so the metre
                // radius is divided by the root scale it lives under
                boxCol[i].radius = BoxRadius(i) / boxScale;
                boxCol[i].enabled = BoxUsed(i);
            }
        }
        private Vector3 BoxAt(int i)
        {
            if (rig == null)
                return P3;
            switch (form)
            {
                case DeForm.Perfect:
                    switch (i)
                    {
                        case 0: return rig.At(bHead, DpEye * 0.8f, S);       // head/jaws
                        case 1: return Chest;                                // throat/chest
                        case 2: return rig.joint[bSpine];                    // belly/spine
                        case 3: case 4:                                      // wing boxes
                            // i - 3 maps boxes 3 and 4 to wings 0 and 1. Each box sits 60% of the
                            // way from a wing's first joint to its third.
                            return Vector3.Lerp(rig.joint[bWing[i - 3][0]], rig.joint[bWing[i - 3][2]], 0.6f);
                        case 5: case 6:                                      // forearms
                            return rig.joint[bArm[i - 5][2]];
                        // The index is clamped so a tail shorter than four joints still yields its
                        // last joint.
                        case 7: return rig.joint[bTail[Mathf.Min(3, bTail.Length - 1)]]; // tail
                        default: return PincerTip;                           // pincers
                    }
                case DeForm.Flying:
                    switch (i)
                    {
                        case 0: return HeadPos;
                        case 1: return rig.joint[bSpine];
                        case 2: case 3: return Vector3.Lerp(rig.joint[bWing[i - 2][0]], rig.joint[bWing[i - 2][2]], 0.7f);
                        default: return PincerTip;
                    }
                case DeForm.Aggregate:
                    switch (i)
                    {
                        case 0: return HeadPos;
                        case 1: return rig.joint[bChest];
                        case 2: return rig.joint[bPelvis];
                        case 3: case 4: return rig.joint[bScy[i - 3][2]];
                        default: return rig.joint[bTail[Mathf.Min(3, bTail.Length - 1)]];
                    }
                default:
                    switch (i)
                    {
                        case 0: return Mouth;
                        case 1: return rig.joint[bFore];
                        default: return rig.joint[bTail[Mathf.Min(1, bTail.Length - 1)]];
                    }
            }
        }
        private void PlaceBoxes()
        {
            if (boxRoot == null || !poseSet)
                return;
            for (int i = 0; i < 9; i++)
            {
                if (boxRb[i] == null)
                    continue;
                // Unused boxes, and every box once the body is gone, are parked 80 m under the
                // body so nothing can strike them there.
                boxRb[i].MovePosition(gone || !BoxUsed(i) ? pos + Vector3.down * 80f : BoxAt(i));
            }
        }
        // the used box nearest a point
        private int NearestBox(Vector3 at)
        {
            // Box 1 is used in every form, so this fallback is always a valid box even if nothing
            // is closer.
            int best = 1;
            float bestD = float.MaxValue;
            for (int i = 0; i < 9; i++)
            {
                if (!BoxUsed(i))
                    continue;
                float d = (BoxAt(i) - at).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        // the organism glows from the inside: horn, chest core and eyes on a
        // perfect or flying form, the mouth on a perfect, and cinders across
        // the body as it is hurt.
        private void ShowLight(float dt)
        {
            if (rig == null)
                return;
            float ho = Mathf.Clamp01(hornS_.x), mo = Mathf.Clamp01(mouthS_.x), ey = Mathf.Clamp01(eyeS_.x);
            // the warmth fades through the death seconds
            float cool = dying || dead ? Mathf.Clamp01(deathT / 2.5f) : 0f;
            // Full frost while frozen. Otherwise chill adds frost at 0.6 per unit, which caps at 1
            // once chill reaches about 1.67.
            float frostL = Frozen ? 1f : Mathf.Clamp01(chill * 0.6f);
            var kt = Color.Lerp(Color.white, new Color(0.7f, 0.86f, 1.15f), frostL);
            // the skin's cluster groups for this form
            int cores = form == DeForm.Perfect ? 500 : form == DeForm.Flying ? 520 : form == DeForm.Aggregate ? 540 : 560;
            if (form == DeForm.Perfect || form == DeForm.Flying)
            {
                int coreHorn = form == DeForm.Perfect ? 501 : 521;
                int chestCore = form == DeForm.Perfect ? 502 : 522;
                // A broken horn part keeps whatever tint it last had.
                if (!PartBroken(0))
                    Tint(coreHorn, 1, Color.Lerp(kt, new Color(1.4f, 1.15f, 0.8f), ho), Color.Lerp(new Color(0.25f, 0.12f, 0.02f), DePal.BladeHot, ho) * ((0.25f + 2.6f * ho) * (1f - cool)));
                Tint(chestCore, 2, kt, DePal.Eye * ((0.8f + 1.8f * ey + (hurtT > 0f ? 0.6f : 0f)) * (1f - cool)));
                float em = (0.75f + 0.5f * ey + (hurtT > 0f ? 0.25f : 0f)) * (1f - cool) * (1f - 0.7f * frostL);
                rig.skin.GlowOverlay(chestCore, DePal.EyeGlow * em);
                // a small glow behind each eye, dimmed by frost and the death
                if (em > 0.05f && poseSet && !gone)
                {
                    Vector3 eyePos = form == DeForm.Perfect ? DpEye : DfEye;
                    float eyeSep = form == DeForm.Perfect ? 0.33f : 0.14f;
                    float r0 = (form == DeForm.Perfect ? 0.55f : 0.25f) * S;
                    var eyeGlow = Pal.A(DePal.EyeGlow, 0.22f * em);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 c = rig.At(bHead, eyePos + new Vector3(side * eyeSep, 0.02f, 0.05f), S);
                        Glyphs.Glow(c, r0 * 0.35f, r0 * (1.6f + 0.6f * ey), eyeGlow, 0f, true);
                    }
                }
                // a perfect's mouth glows with the charge
                if (form == DeForm.Perfect)
                    Tint(511, 3, kt, DePal.Violet * ((0.08f + 0.9f * mo + 0.25f * chargeS_.x) * (1f - cool)));
            }
            // This is the missing share of health, not Bio. Cinders only show once it times 1.2
            // exceeds 0.3, and they flicker between 60% and 100% at 3 rad/s.
            float bio = 1f - hp / Mathf.Max(1f, maxHp);
            var cinder = Color.Lerp(Color.black, DePal.VioletDeep * 0.35f, Mathf.Clamp01(bio * 1.2f - 0.3f) * (0.6f + 0.4f * Mathf.Sin(Time.time * 3f)));
            Tint(cores, 4, kt, cinder * (1f - cool));
            if (form == DeForm.Perfect)
                Tint(503, 5, kt, cinder * (1f - cool));
        }
        // tints a whole group; only applied when the value actually moved.
        private void Tint(int group, int slot, Color tint, Color emission)
        {
            float sig = emission.r + emission.g * 3.1f + emission.b * 7.3f + tint.r * 0.1f + tint.b * 0.37f;
            // Changes smaller than 0.02 in the weighted signature are skipped. Each call site
            // passes its own slot, so the groups never overwrite each other's cached value.
            if (Mathf.Abs(sig - shown[slot]) < 0.02f)
                return;
            shown[slot] = sig;
            rig.skin.TintGroup(group, tint, emission);
        }
        // ambient life around the monster: sparks off the chest, a halo on a
        // charging perfect, ichor and bolts leaking as the body fails, and
        // glints along the horn.
        private void Aura(float dt)
        {
            if (dead || gone || !poseSet || dying || rig == null)
                return;
            var ce = Chest;
            if (!Vfx.Seen(ce, 20f * S * Girth01))
                return;
            float pow = Mathf.Clamp01(0.2f + 0.8f * chargeS_.x + 0.6f * mouthS_.x);
            float g01 = Girth01;
            // The mote timer drains faster as girth grows. Below 0.3 it drains at a slow
            // fixed 0.15.
            moteT -= dt * (g01 < 0.3f ? 0.15f : 0.4f + g01);
            // One mote is emitted per 0.06 s of drained timer, so a long frame emits several in a
            // row.
            while (moteT <= 0f)
            {
                moteT += 0.06f;
                Vector3 o = ce + Random.insideUnitSphere * (3.5f * S * g01) + Vector3.up * (1f * S * g01);
                Chunks.Emit(ChunkKind.Spark, o, Random.insideUnitSphere * 0.5f + Vector3.up * 0.6f,
                    Random.value < 0.6f ? DePal.Violet : DePal.Magenta, DePal.VioletDeep, 0.07f * S * Mathf.Max(0.4f, g01), 0.01f, Random.Range(1f, 2f), -0.15f, 0.9f, groundY);
            }
            if (form == DeForm.Perfect && pow > 0.3f)
                Glyphs.Glow(ce, 1.2f * S, (4f + 3f * pow) * S, Pal.A(DePal.Violet, 0.04f + 0.08f * pow), 0f, true);

            float bio = 1f - hp / Mathf.Max(1f, maxHp);
            // Leaking starts only once more than a quarter of health is gone, and its timer drains
            // faster the more is missing.
            if (bio > 0.25f)
            {
                leakT -= dt * bio * 3f;
                if (leakT <= 0f)
                {
                    leakT = Random.Range(0.15f, 0.4f);
                    var p = CrackPoint();
                    if (PerF(0.55f))
                        Chunks.Emit(ChunkKind.Blood, p, Random.insideUnitSphere * 1.5f + Vector3.down,
                            DePal.Ichor, DePal.IchorDark, 0.12f * S * Mathf.Max(0.5f, g01), 0.05f * S, 1.4f, 9f, 0.2f, groundY);
                    else
                        Glyphs.Bolt(p, p + Random.onUnitSphere * (Random.Range(0.6f, 1.6f) * S * g01),
                            0.05f * S, Pal.A(DePal.Violet, 0.8f), DePal.Core, 0.3f * S * g01, 0, 0.08f, 0);
                }
            }

            // glints run up the horn while it charges
            if (hornS_.x > 0.4f && form != DeForm.Crawl && form != DeForm.Aggregate && !PartBroken(0))
            {
                glintT -= dt;
                if (glintT <= 0f)
                {
                    glintT = Random.Range(0.04f, 0.1f);
                    Fx.Star(Vector3.Lerp(HornBase, HornTip, Random.Range(0.3f, 1f)), (0.6f + 1.2f * hornS_.x) * S, DePal.BladeHot, 0.1f);
                }
            }
        }
        private Vector3 CrackPoint()
        {
            if (form == DeForm.Perfect)
            {
                // Up to four random parts are tried for a damaged one before falling back to a
                // point near the chest.
                for (int t = 0; t < 4; t++)
                {
                    int i = Random.Range(0, PartN);
                    if (partStage[i] > 0)
                        return PartPoint(i) + Random.insideUnitSphere * (0.6f * S);
                }
            }
            return Chest + Random.insideUnitSphere * (GirthM * 0.8f);
        }
        // the freeze lands: a cold puff and sparks at the chest.
        private void FrostFx(float k)
        {
            if (!poseSet)
                return;
            var p = Chest;
            Fx3D.Puff(p, Vector3.up * 1.5f, GirthM * 0.6f, GirthM * 2f * k, 1.4f, new Color(0.85f, 0.95f, 1f, 0.6f), new Color(0.7f, 0.85f, 1f, 0f), false);
            // The spark count truncates, so k 0.5 gives 5 sparks and anything below 0.1 gives
            // none.
            for (int i = 0; i < (int)(10f * k); i++)
                Chunks.Emit(ChunkKind.Spark, p + Random.insideUnitSphere * GirthM, Random.insideUnitSphere * 3f,
                    Color.white, new Color(0.6f, 0.85f, 1f), 0.08f * S, 0.02f, 1f, 2f, 0.5f, groundY);
        }
        // just over a grabbed monster's throat.
        private Vector3 NeckOf(UnitRef t) => Aim(t) + Vector3.up * (KaijuOps.Girth(t) * 0.55f);

        // the shared impact of the brute blows: a smack (and a heavy thud on a
        // big one), sparks, burst lines, shake and a hitstop on a hard hit.
        private void BruteImpact(Vector3 at, float k)
        {
            Sfx.Cue(KaijuCue.Smack, at, 0.8f + 0.2f * k);
            // With k at 1 the blow plays both cues, 16 sparks, 30 burst lines and a 0.18 s
            // hitstop.
            if (k > 0.6f)
                Sfx.Cue(KaijuCue.HugeImpact, at, k);
            Fx3D.Sparks(at, Vector3.up, (int)(6f + 10f * k), 10f + 8f * k, DePal.Crimson, DePal.Blood, 0.06f);
            Anime.BurstLines(at, DePal.Crimson, (6f + 14f * k) * S, (int)(10f + 20f * k), 0.2f);
            ScreenFx.ShakeAt(at, 0.4f + 1f * k, 0.15f + 0.2f * k);
            if (k > 0.5f)
                ScreenFx.Hitstop(0.06f + 0.12f * k, 0.03f);
        }

        // the ground answer the earth-shaking blows share: crack, dust, blast,
        // a hit on the world, a scar, flying rock, a ring, a thud and a hit
        // on anything small nearby.
        private void Crater(Vector3 g, float r)
        {
            Fx.GroundCrack(g, Vector3.up, r * 1.4f);
            Fx3D.DustBlast(g, r * 0.9f * Titans.Smoke);
            Fx.Blast(g, r * 2f, 12f);
            KaijuWorld.Hit(g, r * 1.3f, 120f, Vector3.down, Harm.Blunt, Blow.Crush);
            KaijuWorld.Scar(g, r, false);
            for (int i = 0; i < 12; i++)
                Chunks.Emit(ChunkKind.Rock, g + Vector3.up * 0.5f, Vector3.up * Random.Range(10f, 22f) + Random.insideUnitSphere * 10f, Vfx.Dust(g), Pal.Ink, Random.Range(0.3f, 1f) * S, 0.2f, 2.2f, 16f, 0.3f);
            Fx.Ring(g + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), r * 0.5f, r * 3f, 0.4f, Pal.A(Vfx.Dust(g), 0.6f), false, true);
            Sfx.GroundHit(g, 1f);
            HitSmall(g, r * 1.2f, 500f, Vector3.up * 10f);
        }

        // laughs now and then for the given seconds, then drops the roar.
        private IEnumerator Laugh(float seconds, Vector3 at)
        {
            // The chatter starts on the first step because next starts at 0.
            var laugh = new RoarStep { body = this, at = at };
            var run = Over(seconds, laugh.Chatter);
            while (run.MoveNext())
                yield return null;
            // This is reached only if the coroutine runs to its end. Stopping it early leaves
            // roarK as it was.
            roarK = 0f;
        }

        // the uppercut connects: every close giant in front of the fist is
        // hit and knocked back, small ones nearby take 700
        private void UppercutLands(Vector3 fist, Vector3 dir)
        {
            // bruteHit is a shared list, so it is cleared before each uppercut fills it.
            bruteHit.Clear();
            for (int i = 0; i < foes.Count; i++)
            {
                var t = foes[i];
                if (!Alive(t) || !t.Giant)
                    continue;
                var to = Aim(t) - Chest;
                float d = Flat(to).magnitude - KaijuOps.Girth(t);
                // The reach is measured from the chest to the foe's surface. It counts within 12 *
                // S inside a 65 degree cone about dir, or at any angle within 2 * S.
                if (d <= 12f * S && (Vector3.Angle(Flat(to), dir) <= 65f || d <= 2f * S))
                    bruteHit.Add(t);
            }
            var at = fist;
            for (int i = 0; i < bruteHit.Count; i++)
            {
                var t = bruteHit[i];
                var p = Aim(t);
                Share(t, 0.07f);
                Bleeding.Inflict(t, u, p, Vector3.up);
                var d = Flat(p - pos);
                // A foe standing exactly on the body has no flat direction, so the swing's
                // direction is used instead.
                if (d.sqrMagnitude < 0.0001f)
                    d = dir;
                if (t.bio != null)
                {
                    KaijuOps.Reel(t, d);
                    Shove.Send(t, d, 3f * S);
                }
                else
                    Flung.Send(t, d.normalized, 38f * S, 20f * S, 1.4f);
                Anime.Hit(p, KaijuOps.Girth(t), DePal.Crimson, DePal.Core);
                Fx3D.Flash(p, DePal.Magenta, 40f * S, 6f, 0.3f);
                // The impact effects play at the last foe struck, or at the fist when nobody was
                // hit.
                at = p;
            }
            SmallIn(Chest + dir * (6f * S), 9f * S, scratch, 24);
            for (int i = 0; i < scratch.Count; i++)
                Hurt(scratch[i], Dmg(700f), dir * 10f + Vector3.up * 30f);
            // A miss uses k 0.5, which is below both the huge-impact threshold (0.6) and the
            // hitstop threshold (0.5 is not greater than 0.5), so it plays only the lighter
            // effects.
            BruteImpact(at, bruteHit.Count > 0 ? 1f : 0.5f);
            if (bruteHit.Count > 0)
                Anime.ImpactFrames(at, DePal.Crimson);
            Fx.Ring(fist, Fx.Rot(Vector3.up, Fwd), 1f * S, 14f * S, 0.35f, Pal.A(DePal.Magenta, 0.6f), true, true);
            if (!Airborne)
                Fx3D.DustBlast(OnGround(fist), 3f * S * Titans.Smoke);
        }

        // ---- the death ----
        //
        // The body's Bio goes back to the hive. A frozen body shatters, the
        // last body of the hive plays the extinction, any other shrivels.
        private void BeginDeath(UnitRef by)
        {
            // The guard makes a second kill during or after the death a no-op.
            if (dying || dead || gone)
                return;
            StopBeamSound();
            ClearProxies(true);
            // A killer-less death is credited to the last hitter if that hit landed within 3 s.
            if (by == null && lastHitBy != null && Time.time - lastHitAt < 3f)
                by = lastHitBy;
            // the hive's living count still includes this body
            bool lastBio = hive == null || hive.Living <= 1;
            // A chill above 0.85 counts as frozen. A frozen death shatters even when it is the
            // hive's last body.
            bool frozen = Frozen || chill > 0.85f;
            // Running coroutines are stopped before DeathRun starts at the end of this method, so
            // the death sequence itself is not stopped.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            UltCleanup();
            Combat.EndActor(u);
            dying = true;
            deathT = 0f;
            busy = true;
            staying = false;
            downT = 0f;
            headBusy = false;
            deathHold = true;
            hp = 0f;
            if (hive != null)
            {
                // The lost Bio is capped at 42, so repeated deaths cannot push the hive's
                // remainder below zero.
                hive.lost = Mathf.Min(42f, hive.lost + bodyBio);
                if (lastBio)
                    hive.extinct = true;
            }
            // hold the host up until the death sequence finishes it
            try { if (u != null && u.unit != null && !u.Dead) u.Health = Mathf.Max(1f, u.Health); } catch { }
            var death = (frozen ? Shatter() : lastBio ? Extinction(by) : Shrivel(by));
            StartCoroutine(DeathRun(death));
            Plugin.Log.LogInfo($"Destoroyah organism ({form}) died" + (frozen ? " frozen (shattered)" : "") + (lastBio ? " - the hive is extinct." : $"; hive biomass {(hive != null ? (42f - hive.lost).ToString() : "?")}/42."));
        }

        // plays a death sequence to its end with the combat actor set to this
        // body each step, then marks the body dead and finishes the host.
        private IEnumerator DeathRun(IEnumerator seq)
        {
            for (; ; )
            {
                bool more;
                var prev = Combat.Actor;
                Combat.Actor = u;
                // The combat actor is swapped in only for the length of one step and restored in
                // finally, even if the step throws.
                try { more = seq.MoveNext(); }
                catch (System.Exception e) { Plugin.WarnOnce("dedeath", "Destoroyah error (death): " + e); more = false; }
                finally { Combat.Actor = prev; }
                if (!more)
                    break;
                yield return null;
            }
            dying = false;
            dead = true;
            deathHold = false;
            takeRaw = true;
            // The body leaves the hive only after the sequence, so the hive's count still includes
            // it while it dies.
            if (hive != null)
                hive.members.Remove(this);
            // Health is set to 1 first so the single large hit always finishes the host.
            try { if (u != null && u.unit != null && !u.Dead) { u.Health = 1f; u.Damage(1000000f, Vector3.down, u); } } catch (System.Exception e) { Plugin.WarnOnce("dedeath2", "Could not finish Destoroyah's host: " + e.Message); }
        }

        // the body melting away: crimson and violet puffs, sparks, a ghost
        // blink, and the model hides.
        private void Dissolve(float k)
        {
            var pos0 = Chest;
            float girth = GirthM;
            Fx3D.Puff(pos0, Vector3.up * 2f, girth * 0.8f, girth * 3f * k, 1.8f, new Color(0.55f, 0.07f, 0.1f, 0.6f), new Color(0.3f, 0.03f, 0.06f, 0f), false);
            Fx3D.Puff(pos0, Vector3.up * 3f, girth * 0.5f, girth * 2f * k, 1.4f, new Color(0.6f, 0.3f, 0.9f, 0.4f), new Color(0.3f, 0.1f, 0.5f, 0f), true);
            for (int i = 0; i < 16; i++)
                Chunks.Emit(ChunkKind.Spark, pos0 + Random.insideUnitSphere * girth,
                    Vector3.up * Random.Range(1f, 4f) + Random.insideUnitSphere, DePal.Oxy(), DePal.Crimson, 0.08f * S * Mathf.Max(0.4f, Girth01), 0.01f, Random.Range(0.8f, 1.8f), -0.5f, 0.6f, groundY);
            if (rig != null)
                rig.skin.Ghost(Pal.A(DePal.Crimson, 0.35f), 0.6f);
            // Only the model is hidden here. The rig stays assigned.
            if (root != null)
                root.gameObject.SetActive(false);
        }

        // Frozen solid, the body shakes, then shatters into ice chunks and
        // hides.
        private IEnumerator Shatter()
        {
            // Keeping the freeze for 10 s means it cannot thaw partway through the shatter.
            frozenUntil = Time.time + 10f;
            var run = Over(0.6f, (q, k) => {
                poseOwn = true;
                poseOwnLegs = true;
                // The second argument is the frame step, as in Laugh, so at 60 fps or slower the
                // shake has its full 0.02 amplitude.
                Recoil(Random.onUnitSphere, 0.02f * Mathf.Min(1f, k * 60f));
                if (Per(0.6f, k))
                    Fx3D.Sparks(Chest + Random.insideUnitSphere * GirthM, Random.onUnitSphere, 2, 4f, Color.white, new Color(0.7f, 0.9f, 1f), 0.04f);
            });
            while (run.MoveNext())
                yield return null;
            var p = Chest;
            float girth = GirthM;
            Fx3D.Flash(p, new Color(0.7f, 0.9f, 1f), 30f * S * Girth01, 5f, 0.3f);
            // At Girth01 of 1 this throws 50 chunks, and one in three of them is crimson.
            for (int i = 0; i < (int)(20f + 30f * Girth01); i++)
                Chunks.Emit(ChunkKind.Rock, p + Random.insideUnitSphere * girth,
                    Random.insideUnitSphere * 10f * Mathf.Max(0.4f, Girth01) + Vector3.up * 4f,
                    i % 3 == 0 ? DePal.Crimson : new Color(0.75f, 0.9f, 1f), new Color(0.5f, 0.7f, 0.9f),
                    0.35f * S * Mathf.Max(0.4f, Girth01), 0.15f * S, 2.5f, 14f, 0.3f, groundY);
            Fx3D.Puff(p, Vector3.up, girth, girth * 3f, 1.2f, new Color(0.85f, 0.95f, 1f, 0.6f), new Color(0.7f, 0.85f, 1f, 0f), false);
            Sfx.Cue(KaijuCue.SwordClang, p, 0.9f);
            Sfx.Cue(KaijuCue.Explosion, p, 0.4f * Girth01 + 0.2f);
            ScreenFx.ShakeAt(Chest, 0.8f * Girth01 + 0.2f, 0.3f);
            if (root != null)
                root.gameObject.SetActive(false);
            // The half second after hiding lets the debris fly before DeathRun marks the body
            // dead.
            run = Wait(0.5f);
            while (run.MoveNext())
                yield return null;
        }
    }
}
