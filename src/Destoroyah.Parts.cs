using System;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah
    {
        /// <summary>Where the palm is, on the side it is being used. The posed hand if there is one, otherwise in
        /// front of the chest — so a blow caught before the pose has been laid down is still caught somewhere.</summary>
        private Vector3 PalmAt
        {
            get
            {
                // Needs a third joint on that arm. Without it the point in front of the chest is
                // used.
                if (rig == null || bArm == null || bArm[palmSide] == null || bArm[palmSide].Length <= 2)
                    return Chest + Fwd * (3f * S);
                return rig.joint[bArm[palmSide][2]];
            }
        }

        // ----------------------------------------------------------------- parts --
        /// <summary>Whether a part that exists in this form has been broken off.</summary>
        private bool PartBroken(int p) { return partMax[p] > 0f && partStage[p] >= 2; }
        /// <summary>Whether this part exists at all in the form it is in.</summary>
        private bool HasPart(int p) { return partMax[p] > 0f; }
        /// <summary>Either wing broken.</summary>
        private bool WingsCrippled { get { return PartBroken(2) || PartBroken(3); } }
        /// <summary>The legs are never crippled.</summary>
        private bool LegsCrippled { get { return false; } }
        /// <summary>Whether the horn is still attached.</summary>
        private bool HornUp { get { return HasPart(0) && !PartBroken(0); } }
        /// <summary>Whether the pincers can still be used. A broken pincer or a broken tail each take it out.</summary>
        private bool PincerUp { get { return HasPart(7) && !PartBroken(7) && !PartBroken(6); } }
        /// <summary>Whether a clamp can still be used. A broken clamp takes out its own hand's clamp.</summary>
        private bool ClawUp(int s) { int p = s == 0 ? 4 : 5; return !HasPart(p) || !PartBroken(p); }
        /// <summary>The size of the breath: smaller with the head broken.</summary>
        private float BreathK { get { return PartBroken(1) ? 0.7f : 1f; } }

        /// <summary>Lays the part hit boxes out as a fraction of the body it is in that form.</summary>
        private void SetupParts()
        {
            // One entry per part, as a share of max hp. A zero means that form has no such part,
            // and any other form gets no parts at all.
            float[] f = new float[PartN];
            if (form == DeForm.Perfect) f = new[] { 0.05f, 0.08f, 0.08f, 0.08f, 0.06f, 0.06f, 0.09f, 0.05f, 0.04f, 0.12f };
            else if (form == DeForm.Flying) f = new[] { 0.06f, 0.10f, 0.12f, 0.12f, 0f, 0f, 0.10f, 0.07f, 0f, 0f };
            else if (form == DeForm.Aggregate) f = new[] { 0f, 0.15f, 0f, 0f, 0.12f, 0.12f, 0.10f, 0f, 0f, 0f };
            for (int i = 0; i < PartN; i++)
            {
                // Every part starts whole and without a wound on each setup.
                partMax[i] = f[i] * maxHp;
                partHp[i] = partMax[i];
                partStage[i] = 0;
                partCoat[i] = null;
            }
            // Body lost before this form leaves some parts already broken.
            float left = 42f - bodyBio;
            if (form == DeForm.Perfect && left >= 3f)
            {
                int[] order = new[] { 8, 7, 2, 0, 5, 6 };   // legs, pincers, a wing, the horn, an arm, the tail
                int gone = Mathf.Clamp(Mathf.CeilToInt(left / 7f), 0, order.Length);
                for (int i = 0; i < gone; i++)
                {
                    // They are marked broken with no burst. The time is stamped so regrowth can
                    // begin.
                    partHp[order[i]] = 0f;
                    partStage[order[i]] = 2;
                    brokenAt[order[i]] = Time.time;
                }
            }
            ApplyPartsLook();
        }

        /// <summary>Which part a body hit box belongs to in the current form; -1 for none.</summary>
        private int PartOfBox(int box)
        {
            if (form == DeForm.Perfect)
            {
                // Random on each hit, so the same box wears either part.
                if (box == 0) return UnityEngine.Random.value < 0.35f ? 0 : 1;       // horn, or the head
                if (box == 1) return 9;
                if (box == 2) return UnityEngine.Random.value < 0.3f ? 8 : 9; // legs, or the body
                if (box == 3) return 2;
                if (box == 4) return 3;
                if (box == 5) return 4;
                if (box == 6) return 5;
                if (box == 7) return 6;
                // In the perfect form, every box past 7 belongs to the pincers.
                return 7;
            }
            if (form == DeForm.Flying)
            {
                if (box == 0) return UnityEngine.Random.value < 0.4f ? 0 : 1;
                if (box == 2) return 2;
                if (box == 3) return 3;
                if (box == 4) return UnityEngine.Random.value < 0.4f ? 6 : 7;
                // In the flying form, box 1 and boxes past 4 belong to no part.
                return -1;
            }
            if (form != DeForm.Aggregate) return -1;
            // Aggregate: the head end, the two sides of the middle section.
            if (box == 0) return 1;
            if (box == 3) return 4;
            if (box == 4) return 5;
            if (box == 7) return 6;
            return -1;
        }

        /// <summary>A giant's hit wears only the part its box belongs to.</summary>
        private void HurtParts(float dmg, int box, Vector3 from)
        {
            int p = PartOfBox(box);
            // A hit on a broken or absent part is dropped and not passed to another part.
            if (p < 0 || !HasPart(p) || PartBroken(p)) return;
            WearPart(p, dmg, from);
        }

        /// <summary>Other damage: most of it wears the part the box belongs to, and a big hit also wears a
        /// random part.</summary>
        private void ShareParts(float dmg, int box, Vector3 from)
        {
            int idx = PartOfBox(box);
            if (idx >= 0 && HasPart(idx) && !PartBroken(idx))
                WearPart(idx, dmg * 0.8f, from);
            // A hit over 5% of max hp also wears one random part. It may be the same part, which
            // then wears twice.
            if (dmg > 0.05f * maxHp)
            {
                int q = UnityEngine.Random.Range(0, PartN);
                if (HasPart(q) && !PartBroken(q)) WearPart(q, dmg * 0.3f, from);
            }
        }

        /// <summary>Wears a part down: at half it cracks, at nothing it breaks.</summary>
        private void WearPart(int p, float dmg, Vector3 from)
        {
            partHp[p] = Mathf.Max(0f, partHp[p] - dmg);
            // Stage 0 is whole, 1 is at half or less, 2 is at nothing. With a max of 800, falling
            // to 400 cracks it.
            int st = partHp[p] <= 0f ? 2 : partHp[p] <= partMax[p] * 0.5f ? 1 : 0;
            // Stages only rise here. They fall only through healing and regrowth.
            if (st <= partStage[p]) return;
            int was = partStage[p];
            partStage[p] = st;
            // A hit that goes straight from whole to broken cracks and then breaks, in that order.
            if (st >= 1 && was < 1) CrackPart(p, from);
            if (st >= 2) BreakPart(p, from);
        }

        /// <summary>A cracked part gets a wound, a spray of ichor and a violet spark.</summary>
        private void CrackPart(int p, Vector3 from)
        {
            Vector3 at = PartPoint(p);
            Vector3 up = (at - Chest).sqrMagnitude > 0.0001f ? (at - Chest).normalized : Vector3.up;
            float sz = PartSize(p);
            // A visible wound on that part, with its own gushing.
            try { partCoat[p] = Bleeding.Coat(u, at, sz * 1.4f, new Color(DePal.Tissue.r, DePal.Tissue.g, DePal.Tissue.b, 0.9f),
                new Color(0.25f, 0.06f, 0.18f, 0.75f), 60f); }
            catch (Exception) { }
            for (int i = 0; i < 10; i++)
                Chunks.Emit(ChunkKind.Blood, at, (up + UnityEngine.Random.insideUnitSphere * 0.6f) * UnityEngine.Random.Range(3f, 7f) * S * Girth01,
                    DePal.Ichor, DePal.IchorDark, 0.18f * S * Girth01, 0.06f * S, 1.6f, 10f, 0.2f, groundY);
            for (int k = 0; k < 4; k++)
                Chunks.Emit(ChunkKind.Rock, at, (up + UnityEngine.Random.insideUnitSphere) * UnityEngine.Random.Range(4f, 8f) * S * Girth01,
                    DePal.Blood, DePal.Black, 0.25f * S * Girth01, 0.12f * S, 2f, 14f, 0.3f, groundY);
            Glyphs.Bolt(at, at + up * (2f * S * Girth01) + UnityEngine.Random.insideUnitSphere * S, 0.08f * S, Pal.A(DePal.Violet, 0.9f), DePal.Core, 0.4f * S, 1, 0.15f);
            Fx3D.Flash(at, DePal.Violet, 10f * S * Girth01, 3f, 0.15f);
            Sfx.Cue(KaijuCue.Smack, at, 0.5f);
        }

        private void BreakPart(int p, Vector3 from)
        {
            // Starts the regrowth timer.
            brokenAt[p] = Time.time;
            Vector3 at = PartPoint(p);
            Vector3 up = (at - Chest).sqrMagnitude > 0.0001f ? (at - Chest).normalized : Vector3.up;
            float sz = PartSize(p);
            for (int i = 0; i < 24; i++)
                Chunks.Emit(ChunkKind.Blood, at, (up + UnityEngine.Random.insideUnitSphere * 0.8f) * UnityEngine.Random.Range(4f, 10f) * S * Girth01,
                    DePal.Ichor, DePal.IchorDark, 0.22f * S * Girth01, 0.08f * S, 2f, 10f, 0.2f, groundY);
            for (int k = 0; k < 9; k++)
                Chunks.Emit(ChunkKind.Rock, at, (up + UnityEngine.Random.insideUnitSphere) * UnityEngine.Random.Range(6f, 12f) * S * Girth01,
                    k % 3 == 0 && p == 0 ? DePal.Blade : DePal.Crimson, DePal.Black, sz * 0.25f, sz * 0.1f, 2.4f, 14f, 0.3f, groundY);
            for (int i = 0; i < 3; i++)
                Glyphs.Bolt(at, at + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(2f, 4f) * S * Girth01),
                    0.1f * S, Pal.A(DePal.Magenta, 0.9f), DePal.Core, 0.5f * S, 1, 0.2f);
            Fx.Star(at, 3f * S * Girth01, DePal.Violet, 0.2f);
            Fx3D.Flash(at, DePal.Magenta, 18f * S * Girth01, 5f, 0.25f);
            ScreenFx.ShakeAt(Chest, 0.5f * Girth01, 0.2f);
            Cry(1f);
            // What goes with a broken part.
            if (p == 0 && hornK > 0f)
            {
                hornK = 0f;
                // A broken horn cuts off what it was doing.
                if (busy && !staying) Interrupt();
            }
            if (p == 2 || p == 3)
            {
                // With a wing gone the perfect form can no longer stay up: it is knocked down.
                if (form == DeForm.Perfect && aloft && !staying) { Interrupt(); Knock(-Fwd); }
            }
            if (p == 7 && busy && !staying && grippedByTail)
            {
                Interrupt();   // the pincer lets go of what it held
            }
            ApplyPartsLook();
            Plugin.Log.LogInfo("Destoroyah's " + PartName[p] + " broken.");
        }

        /// <summary>Lets what has been lost come back after a while (the Regeneration)</summary>
        private void PartsTick(float dt)
        {
            // A negative setting counts as zero. When chilled, the cold setting, held to 0 to 1,
            // scales the rate.
            float r = Mathf.Max(0f, Plugin.DeRegen.Value) * (Chilled ? Mathf.Clamp01(Plugin.DeColdRegen.Value) : 1f);
            // A zero rate or a frozen body stops both healing and regrowth.
            if (r <= 0f || Frozen) return;
            for (int i = 0; i < PartN; i++)
            {
                if (!HasPart(i)) continue;
                if (partStage[i] >= 2)
                {
                    // A broken part comes back at half after 45/r s, so 45 s at r = 1 and 22.5 s
                    // at r = 2.
                    if (Time.time - brokenAt[i] > 45f / r) RegrowPart(i, 0.5f);
                }
                else if (partHp[i] < partMax[i])
                {
                    // Heals 1.2% of the part's max per second times r, about 83 s from empty at r
                    // = 1.
                    partHp[i] = Mathf.Min(partMax[i], partHp[i] + partMax[i] * 0.012f * r * dt);
                    // A crack clears only above 80%, not at half, so a part near half does not
                    // flip between stages.
                    if (partStage[i] == 1 && partHp[i] > partMax[i] * 0.8f)
                    {
                        partStage[i] = 0;
                        if (partCoat[i] != null) { Bleeding.Uncoat(partCoat[i]); partCoat[i] = null; }
                    }
                }
            }
        }
        private void RegrowPart(int p, float frac)
        {
            if (!HasPart(p)) return;
            bool was = partStage[p] >= 2;
            // Never lowers a part's hp. At frac 0.5 it comes back exactly at half, which is still
            // cracked.
            partHp[p] = Mathf.Max(partHp[p], partMax[p] * Mathf.Clamp01(frac));
            partStage[p] = partHp[p] <= partMax[p] * 0.5f ? 1 : 0;
            if (partStage[p] == 0 && partCoat[p] != null) { Bleeding.Uncoat(partCoat[p]); partCoat[p] = null; }
            // Only a part coming back from broken shows its pieces again and plays the regrowth
            // burst.
            if (!was) return;
            ApplyPartsLook();
            regrowFx[p] = 1f;
            Vector3 at = PartPoint(p);
            for (int i = 0; i < 12; i++)
                Chunks.Emit(ChunkKind.Blood, at, UnityEngine.Random.insideUnitSphere * 4f * S * Girth01, DePal.Blood, DePal.Ichor, 0.16f * S * Girth01, 0.05f * S, 1.2f, 8f, 0.3f, groundY);
            Glyphs.Glow(at, 0.5f * S, 3f * S * Girth01, Pal.A(DePal.Violet, 0.5f), 0.4f, true);
            calls.Play(KaijuCue.Regrow, at, 1f, 0.7f);
        }

        /// <summary>Where a part is on the posed body.</summary>
        private Vector3 PartPoint(int p)
        {
            // Before the body is posed, every part is placed at the chest.
            if (!poseSet || rig == null) return Chest;
            switch (p)
            {
                case 0: return Vector3.Lerp(HornBase, HornTip, 0.4f);
                case 1: return HeadPos;
                case 2: return bWing[0] != null ? Vector3.Lerp(rig.joint[bWing[0][1]], rig.joint[bWing[0][2]], 0.5f) : Chest;
                case 3: return bWing[1] != null ? Vector3.Lerp(rig.joint[bWing[1][1]], rig.joint[bWing[1][2]], 0.5f) : Chest;
                case 4: return bArm[0] != null ? rig.joint[bArm[0][1]] : (bScy[0] != null ? rig.joint[bScy[0][1]] : Chest);
                case 5: return bArm[1] != null ? rig.joint[bArm[1][1]] : (bScy[1] != null ? rig.joint[bScy[1][1]] : Chest);
                case 6: return TailPoint(bTail.Length / 2);
                case 7: return PincerTip;
                // The legs' point is picked at random between the two hind roots on each call.
                case 8: return bHind[0] != null ? Vector3.Lerp(rig.joint[bHind[0][0]], rig.joint[bHind[1][0]], UnityEngine.Random.value) : Chest;
                case 9:
                default: return Chest + Fwd * (GirthM * 0.6f);
            }
        }
        /// <summary>How big the burst for breaking that part is.</summary>
        private float PartSize(int p)
        {
            float k = S * Girth01;
            switch (p)
            {
                case 0: return 0.8f * k;
                case 1: return 1.2f * k;
                case 2: case 3: return 2.6f * k;
                case 4: case 5: case 7: return 1.2f * k;
                case 6: return 1.6f * k;
                case 8: return 1.2f * k;
                case 9: return 2.4f * k;
                default: return 1.2f * k;
            }
        }
        /// <summary>Shows or hides the pieces that can break off.</summary>
        private void ApplyPartsLook()
        {
            // Without a rig there is nothing to show or hide.
            if (rig == null) return;
            if (form == DeForm.Perfect)
            {
                rig.skin.SetGroupVisible(501, !PartBroken(0));   // horn
                rig.skin.SetGroupVisible(509, !PartBroken(7));   // pincers
                rig.skin.SetGroupVisible(510, !PartBroken(8));   // segment hangings
            }
            else if (form == DeForm.Flying)
            {
                rig.skin.SetGroupVisible(521, !PartBroken(0));   // horn
                rig.skin.SetGroupVisible(529, !PartBroken(7));   // pincers
            }
            else if (form == DeForm.Aggregate)
            {
                rig.skin.SetGroupVisible(541, !PartBroken(4));   // the two hands that are holding on to it
                rig.skin.SetGroupVisible(542, !PartBroken(5));
            }
        }
    }
}
