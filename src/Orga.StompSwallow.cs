using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    #region Hydra

    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        // stomp - close foot, small hit
        private System.Collections.IEnumerator Stomp()
        {
            lastStomp = Time.time;
            striking = true;
            int side = Random.value < 0.5f ? 0 : 1;
            // If the chosen leg's part is gone, the stomp switches to the other leg.
            if (partGone[side == 0 ? 10 : 11]) side = 1 - side;
            Limb L = limbs[side];
            // legHold stays set while L.cur is driven here, and is cleared only after the foot
            // returns.
            legHold[side] = true;
            Vector3 from = L.cur;
            Vector3 down = OnGround(pos + fwd * 3.5f * S + right * (side == 0 ? -1.6f : 1.6f) * S);
            var m = new StompMove { owner = this, limb = L, from = from, down = down, side = side };
            yield return Over(0.5f, m.Raise);
            yield return Over(0.12f, m.Stomp);
            L.cur = down;
            sagVel -= 2.2f * S;
            Thud(down, 2.6f);
            Fx3D.DustBlast(down, 4f * S * Titans.Smoke);
            if (mutated[3]) RodanBlaze(down + Vector3.up * 0.6f * S, 0.8f);
            SmallHit(down, 5f * S, 380f, Vector3.up * 14f, 40);
            yield return Over(0.4f, (h, u) => { m.Settle(h, u); L.cur = Vector3.Lerp(down, from, h); });
            legHold[side] = false;
        }

        // LEAP STOMP — close in, then slam a foothold
        private System.Collections.IEnumerator Stomp(UnitRef v)
        {
            int side = partGone[11] ? 0 : 1; // right stomps; left if gone
            if (LegsLost >= 2) side = -1;    // both front legs gone
            // With no live target, the leap aims 8*S straight ahead.
            Vector3 at = v != null && v.unit != null ? Aim(v) : pos + fwd * 8f * S;
            Vector3 g = OnGround(at);
            // Only the distance beyond 5.5*S is closed. For example, with S = 1 and a target 20
            // away, want is 14.5.
            float want = Mathf.Max(0f, Hydra.Flat(g, pos) - 5.5f * S); // land a foothold within a leg's reach
            Vector3 dir = Flat(g - pos);
            var st = new StompScope { orga = this, want = want, dir = dir, g = g, at = at, v = v };
            yield return Over(0.3f, st.Approach);
            // no front leg: hammer instead, capped at 0.5 hp
            if (side < 0) { yield return Hammer(v, 1.4f, 0.5f - ultDealt); yield break; }
            // a rearing slam: claw lifts, up, then down on the foothold
            Limb L = limbs[side];
            legHold[side] = true;
            Vector3 from = L.cur;
            st.top = g + Vector3.up * 8.5f * S - dir * 1f * S;
            st.sg = side == 0 ? -1f : 1f;
            st.limb = L; st.from = from;
            // The claw rises to the peak over the target, pulled back along the approach.
            yield return Over(0.5f, st.Raise);
            ScreenFx.Hitstop(0.1f, 0.25f);
            g = st.g;
            Vector3 down = g;
            st.down = down;
            yield return Over(0.11f, st.Stamp);
            L.cur = down;
            roarK = 0f;
            sagVel -= 3.5f * S;
            Kick(Vector3.down, 2f);
            Thud(down, 4.5f);
            Fx3D.DustBlast(down, 9f * S * Titans.Smoke);
            Fx.GroundCrack(down, Vector3.up, 14f * S, false, false, false);
            VfxKit.Impact(down, Vector3.down * 50f, 6f * S, GroundHit.Stomp);
            VfxKit.Skirt(down, 4f * S, 34f * S, Vfx.Dust(down), Vfx.N(40f, down, 10));
            Fx.Debris(down + Vector3.up, 30, 22f);
            KaijuWorld.Hit(down, 12f * S, 200f, Vector3.down, Harm.Blunt, Blow.Crush);
            KaijuWorld.Scar(down, 12f * S, true);
            Anime.ImpactFrames(down, Color.white, 3, 0.07f);
            ScreenFx.Impact(down, Element.Still, 1.8f, true);
            ScreenFx.Shake(2.6f, 0.7f);
            Sfx.Cue(KaijuCue.Stomp, down);
            Sfx.Cue(KaijuCue.UltOrgaSlam, down);
            Sfx.Cue(KaijuCue.Explosion, down, 0.8f);
            if (v != null && v.unit != null && !v.Dead)
            {
                // Example: if ultDealt is 0.3, o is 0.2 and ultDealt becomes 0.5. After that, o is
                // 0 on every later leap.
                float o = Mathf.Max(0f, 0.5f - ultDealt); // cap the lifetime at 0.5 hp
                Ultimate.Wound(this, u, v, o, 0f, Vector3.zero, true);
                ultDealt += o;
                KaijuOps.Cry(v, Aim(v));
                // The fling happens only if the unit survives the wound.
                if (!v.Dead) Flung.Send(v, dir, 72f * S, 22f * S, 1.4f);
            }
            // knock back every unit hurt
            SmallIn(down, 20f * S, caught, 60);
            for (int i = 0; i < caught.Count; i++)
            {
                // The pushback is horizontal and away from the stomp, plus a fixed upward 22.
                Vector3 kb = Flat(caught[i].Center - down);
                Hurt(caught[i], Dmg(900f), kb * 26f + Vector3.up * 22f);
            }
            yield return Over(0.5f, (h, u) => { st.Settle(h, u); L.cur = Vector3.Lerp(down, from, h); });
            legHold[side] = false;
        }

        // SWALLOW COMBO — lunge, open the hinged jaw, swallow a whole unit
        private System.Collections.IEnumerator Swallow(UnitRef t, Vector3 dir)
        {
            calls.Play(KaijuCue.OrgaMutate, C, 0.5f, 0.9f);
            // Lifted in the gape, tossed back, chewed, then slammed down and let go.
            var sw = new SwallowScope { orga = this, t = t };
            sw.liftStep = sw.Lift; sw.tossStep = sw.Toss; sw.chewStep = sw.Chew; sw.slamStep = sw.Slam;
            yield return Over(1f, sw.liftStep);
            yield return Over(1.1f, sw.tossStep);
            if (t.Giant) Pool(t);
            yield return Over(0.9f, sw.chewStep);
            Vector3 spat = OnGround(pos + dir * 20f * S);
            yield return Over(0.28f, sw.slamStep);
            wrapOn = false;
            if (t.Giant)
            {
                Share(t, 0.5f);
                Hurl(t, spat, 7f * S, 0.75f, 270f);
                AddDna(t, 3);
            }
            else
            {
                // The heal is clamped to maxHp. For example, hp 800 of 1000 plus 500 gives 1000,
                // not 1300.
                hp = Mathf.Min(maxHp, hp + 0.5f * maxHp); // the swallow heals 50% of max HP
                // The OrDamage divisor is floored at 0.01, so a zero setting cannot divide by
                // zero.
                Hurt(t, t.MaxHealth * 0.5f / Mathf.Max(0.01f, Plugin.OrDamage.Value), Vector3.zero);
                Hydra.Fling(t, dir * 30f + Vector3.up * 12f);
                Crater.Track(t, Hydra.SizeOf(t));
            }
            Chunks.Emit(ChunkKind.Blood, Mouth, dir * 8f + Vector3.up * 3f, OrPal.Flesh, OrPal.Tissue, 0.3f * S, 0.06f, 0.9f, 18f, 0.5f, groundY);
            ScreenFx.Shake(1.4f, 0.3f);
            yield return CloseGape(0.5f);
            yield return Roar(0.9f, spat);
        }

        // HIP SWING — one foreleg plants, body rotates around it, the free leg sweeps in
        private System.Collections.IEnumerator Swung(UnitRef t, int side)
        {
            bool bid = Bid(t);
            Vector3 c = Foot(t);
            // The radius is kept at no less than 7*S, so a foot right under the body still gives a
            // real arc.
            float r = Mathf.Max(7f * S, Hydra.Flat(pos, c));
            float a0 = Mathf.Atan2(pos.x - c.x, pos.z - c.z) * Mathf.Rad2Deg; // where the body starts in the arc
            Fx.Clash(HandPos(side), fwd, true);
            ScreenFx.Hitstop(0.1f, 0.05f);
            // Circles the pivot with the foe held, then vaults off.
            var cm = new CircleMove { owner = this, t = t, side = side, bid = bid, c = c, r = r, a0 = a0 };
            cm.circleStep = cm.Circle; cm.vaultStep = cm.Vault;
            yield return Over(1f, cm.circleStep);
            if (bid) Unbid(t);
            // release: drop the body and slide out — the unit goes with the swing a few more steps
            Vector3 sd = Flat(pos - c);
            Vector3 from = pos;
            // The body slides 18*S outward along the radius it ended on.
            Vector3 to = from + sd * 18f * S;
            cm.from = from; cm.to = to;
            yield return Over(0.8f, cm.vaultStep);
            lift = 0f;
            pitch = 0f;
            Thud(C, 3.6f);
            LoseShare(0.1f);
            yield return Down(sd, 1.6f);
        }

        // TAIL-SPIN ATTACK — spins in place, flings anyone within reach

        private System.Collections.IEnumerator TailSpin()
        {
            lastSpin = Time.time;
            striking = true;
            List<UnitRef> hit = new List<UnitRef>();
            float y0 = yaw;
            float dir = Random.value < 0.5f ? -1f : 1f;
            yield return Over(0.35f, (h, u) => { tailCurl = Mathf.Min(1f, tailCurl + 5f * u); });
            yield return Over(1.3f, (h, u) =>
            {
                // The angle is taken from y0 rather than added each step. 540 degrees is one and a
                // half turns, so the spin ends facing opposite to where it started.
                yaw = y0 + 540f * dir * h;
            });
            yield return Over(0.5f, (h, u) => { tailCurl = Mathf.Max(0f, tailCurl - 4f * u); });
        }

        // TAIL SWEEP — low tail swing to one side
        private System.Collections.IEnumerator TailSweep()
        {
            lastSweep = Time.time;
            striking = true;
            float sg = Random.value < 0.5f ? -1f : 1f;
            caught.Clear();
            List<UnitRef> hit = new List<UnitRef>();
            var ts = new TailSweepMove { owner = this, sg = sg, hit = hit };
            ts.coilStep = ts.Coil; ts.sweepStep = ts.Sweep; ts.returnStep = ts.Return;
            yield return Over(0.4f, ts.coilStep);
            yield return Over(0.55f, ts.sweepStep);
            if (hit.Count > 0) ScreenFx.Shake(0.8f, 0.2f);
            yield return Over(0.45f, ts.returnStep);
        }
    }

    #endregion
}
