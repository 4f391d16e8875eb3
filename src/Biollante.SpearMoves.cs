using System;
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    // Biollante: a vegetative colossus rooted in a crater, fighting with
    // thorn spears, acidic sap and tendrils.
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // --- SPEAR AMBUSH: a ring of ground thorns bursts up around the target;
        // a giant is seized instead and either wrapped in thorns or speared
        // through the flanks. ---
        private IEnumerator SpearAmbush(UnitRef t)
        {
            // The cooldown stamp is set before any early exit, so an aborted ambush still counts
            // as used.
            lastAmbush = Time.time;
            var at = Foot(t);
            var from = GroundPos;
            // She braces her tendrils in the ground, then a furrow runs under it from her to its
            // feet; the haul's state carries on into the losing branch.
            var haul = new Haul { prey = t, owner = this, at = at, from = from };

            yield return Over(0.5f, haul.Brace);
            yield return Over(0.8f, haul.Furrow);
            if (!Alive(t)) yield break;
            // Re-read after the wind-up, because the target may have moved during the 1.3 s of
            // bracing and the furrow.
            at = OnGround(Foot(t));

            if (!t.Giant)
            {
                // Thorns punched up out of the earth all around her.
                for (int gi = 0; gi < 10; gi++)
                {
                    // Each ground thorn lands at a random point within 9*S of the target, one
                    // every 0.07 s, 10 in all.
                    var d = UnityEngine.Random.insideUnitCircle * (9f * S);
                    var gp = OnGround(at + new Vector3(d.x, 0f, d.y));
                    SpearUp(gp, (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.35f).normalized,
                        UnityEngine.Random.Range(5f, 8f) * S, 0.5f);
                    HitSmall(gp, 3f * S, 300f, Vector3.up * 14f);
                    yield return Wait(0.07f);
                }
                yield return Wait(0.4f);
                yield break;
            }

            // A GIANT is seized: winning, she wraps it in thorns and drops it;
            // losing, spears up its flanks and she is thrown off.
            var giR = KaijuOps.Girth(t);
            bool win = Wins(t);
            var run = Flat(Foot(t) - from);
            if (!win)
            {
                // LOSING: through the SIDES — a pair of spears up either flank.
                for (int k = 0; k < 2; k++)
                    SpearUp(OnGround(at + UnityEngine.Random.insideUnitSphere * giR),
                        (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f).normalized,
                        8f * S, 0.25f);
                var aside = Vector3.Cross(Vector3.up, run) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                // It is thrown aside by the spears coming up its flank.
                var shove = new HaulAside { aside = aside, haul = haul };
                yield return Over(0.35f, shove.Push);
                // Through the flanks: both throws land, then the root rips
                // up from under her and a tendril is spent.
                if (!Alive(t)) yield break;
                {
                    for (int k = 0; k < 2; k++)
                    {
                        var h = OnGround(Foot(t) + UnityEngine.Random.insideUnitSphere * giR);
                        SpearUp(h, Vector3.up, 6f * S, 0.05f);
                        SapBurst(h + Vector3.up * (3f * S), Vector3.up, 8);
                        for (int i = 0; i < 6; i++)
                            Chunks.Emit(ChunkKind.Rock, h + Vector3.up * (3f * S),
                                UnityEngine.Random.insideUnitSphere * 8f + Vector3.up * 4f,
                                BiPal.Bark, BiPal.BarkDark, 0.3f * S, 0.15f * S, 1.6f, 16f, 0.2f, groundY);
                    }
                    // A tendril is spent only if one is left, and spending it restarts the
                    // regrowth timer.
                    if (tendrilsLeft > 0) { tendrilsLeft -= 1; tendrilRegen = 0f; }
                }
                // It comes back at her along the furrow.
                yield return Over(0.4f, haul.Reel);
                // If the target has died, the blow comes from a point 8*S ahead of her instead.
                var blow = Alive(t) ? Aim(t) : C + fwd * (8f * S);
                VfxKit.Strike(C + Flat(blow - C) * (4.4728003f * S) + Vector3.up * (4f * S), Flat(C - blow),
                    2f * S, BiPal.Sap);
                ScreenFx.Shake(0.9f, 0.3f);
                Suffer(0.07f, blow, t);
                yield break;
            }
            // If the hold cannot be taken, the winning branch ends with no thorns at all.
            if (!Restrain(t)) yield break;
            // Six thorns wrap up around the held giant.
            for (int k = 0; k < 6; k++)
            {
                if (!Alive(t)) yield break;
                // The return value is ignored here; the call only refreshes a hold that is already
                // taken.
                Restrain(t);   // keep the hold topped up
                // Thorn 1 follows her approach line. The others sit 60 degrees apart with up to 15
                // degrees of jitter.
                var dir = k == 1 ? run : Quaternion.Euler(0f, k * 60f + UnityEngine.Random.Range(-15f, 15f), 0f) * Vector3.forward;
                var b = OnGround(Foot(t) + dir * (giR * 1.1f));
                var ep = WrapPoint(t, k, 6, k);
                // Each thorn is at least 5*S long, otherwise 1*S past the wrap point. The delay
                // drops from 1.2 for thorn 0 to 0.6 for thorn 5.
                SpearUp(b, (ep - b).normalized, Mathf.Max(5f * S, (ep - b).magnitude + 1f * S), 1.2f - 0.12f * k);
                // Thorns 0 and 1 take 0.02 each and thorns 2 to 5 take 0.01 each, 0.08 in all,
                // plus 0.04 at the release.
                ForceShare(t, k < 2 ? 0.02f : 0.01f);
                // She stabs the seal's FACE — robot giants CLANG off it.
                if (KaijuAid.Machine(t))
                    Fx3D.Sparks(ep, Vector3.up, 6, 9f, Color.white, new Color(1f, 0.7f, 0.2f), 0.04f);
                else
                    VfxKit.Strike(ep, (ep - b).normalized, 0.9f * S, BiPal.Tooth);
                ScreenFx.Shake(0.4f, 0.15f);
                // The wait is stepped by hand so the hold is refreshed every frame; yielding Wait
                // directly would let it lapse.
                var hold = Wait(0.12f);
                while (hold.MoveNext()) { Restrain(t); yield return null; }
            }
            var settle = Wait(0.35f);
            while (settle.MoveNext()) { Restrain(t); yield return null; }
            if (Alive(t))
            {
                ForceShare(t, 0.04f);
                // Failures are swallowed so the release and throw below still happen.
                try { Bleeding.Mark(t, u, 1.3f); } catch (Exception) { } // her thorns WORK on him — long hurt, no damage
                LetGo();
                KaijuOps.Floor(t, -run, 7f);
                ScreenFx.Shake(0.9f, 0.3f);
            }
            // Only the tendrils still present are reset.
            for (int k = 0; k < tendrilsLeft; k++) tendrils[k].w = 0f;
            yield return Wait(0.5f);
        }

        // --- SPEAR THRUST: two or three tendril-spears fire as projectiles with
        // telegraph; spent tendrils emit Sap. ---
        private IEnumerator SpearThrust(UnitRef t)
        {
            lastThrust = Time.time;
            // done holds three flags, so tendrilsLeft must not exceed 3 here.
            int n = tendrilsLeft;
            var done = new bool[3];
            // The tendrils coil back, then lash out one after another within their reach.
            var lash = new LashRun { t = t, bio = this, n = n, done = done, reach = 24f * S };
            yield return Over(0.3f, lash.Coil);
            // The lash lengthens with the count; three tendrils give 0.25 + 0.27 = 0.52 s.
            yield return Over(0.25f + 0.09f * n, lash.Lash);
            yield return Wait(0.3f);
            // Sap drips only where a spear actually fired.
            for (int i = 0; i < n; i++) { tendrils[i].w = 0f; if (done[i]) SapDrip(tendrils[i].at, 1f); }
            yield return Wait(0.3f);
        }

        // --- TERRITORIAL SUPREMACY — the climax: she seizes the giant; losing,
        // his crystals are torn loose and a beam drives her back; winning, the
        // crystals under him burst into spears, acid burns the wounds and she
        // drops him. ---
        private IEnumerator TerritorialSupremacy(UnitRef t)
        {
            lastSpecial = Time.time;
            if (Muster(false, 0f, 4) < 2) yield break;
            // The crew plunge toward the ground at its feet, summoning what lies under him.
            var summon = new Summon { kaiju = this, g = OnGround(Foot(t)) };
            var gather = Over(0.9f, summon.Reach);
            // Stepped by hand so the move stops on the first frame the target dies.
            while (gather.MoveNext()) { if (!Alive(t)) yield break; yield return null; }
            if (!Restrain(t)) yield break;
            if (!Wins(t))
            {
                // LOSING: his crystals are torn loose and spent on her.
                int got = Biollante.HisCrystals(t, hisCrystals);
                // At most two crystals are used, and none if got is zero.
                for (int i = 0; i < got && i < 2; i++)
                {
                    var c = hisCrystals[i];
                    var h = c.Mid;
                    var a = C + UnityEngine.Random.insideUnitSphere * (3f * S);
                    Glyphs.Line(h, a, 0.5f * S, Pal.A(SgPal.Psy, 0.8f), 0.3f);
                    SpaceCrystal.Fragments(a, (a - h).normalized, 2f * S, 6);
                    c.Consume();
                }
                CrewTorn(3, 0.5f, Aim(t), t);   // the crew breaks up with it
                for (int q = 0; q < crew.Count; q++) crew[q].Stun(2.5f);
                LetGo();
                yield return BeamInto(t, BeamStyle.Electric, 0.9f, () => C + Flat(Aim(t) - C) * (S * 1.6f + 0.4f) + Vector3.up * (4f * S), 1f * S);
                var blow = Alive(t) ? Aim(t) : C + fwd * (8f * S);
                Suffer(0.15f, blow, t);
                Skid(pos - (Alive(t) ? Foot(t) : pos - fwd), 1.2f);
                yield break;
            }
            // WINNING: the crystals under his feet burst into spears while she
            // keeps her hold.
            int mine = Biollante.HisCrystals(t, hisCrystals);
            for (int i = 0; i < mine && i < 2; i++)
            {
                var gd = OnGround(hisCrystals[i].Base);
                SpearUp(gd, (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f).normalized, 7f * S, 0.6f);
                hisCrystals[i].Shatter(u, false);
                ScreenFx.Shake(0.6f, 0.2f);
                // The hold is kept through each burst, not only after.
                yield return HoldFor(t, 0.2f);   // held THROUGH the burst, not after
            }
            // She roars over him while he is held.
            var close = Over(0.7f, summon.Roar);
            while (close.MoveNext()) { if (!Alive(t)) yield break; yield return null; }
            // ACID IN THE WOUNDS: her jaws spray it into the gouges and the
            // wound keeps burning.
            if (Alive(t))
            {
                for (int i = 0; i < 2; i++) AcidSplash(t.sgod.ShoulderPoint(i), 1.6f * S);
                AcidShare(t, 0.06f, 1, 55f);
                Corrosion.Add(t, 3, 20f);
            }
            // Head-first slam, then the release.
            yield return HeadInto(t, false, 0.1f);
            // The crew keep him wrapped before he is let down.
            var hold = new HoldRun { bio = this, t = t };
            var back = Over(0.6f, hold.Hold);
            while (back.MoveNext()) { if (!Alive(t)) yield break; yield return null; }
            yield return ReleaseDown(t, true);
        }
    }
}
