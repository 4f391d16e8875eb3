/*
 * Follows one unit and plays one of three effects on it: a thrown body that hits the first foe it
 * meets or crashes on landing, a burning body that rises and then explodes when it comes back
 * down, or smoke that just runs out. Throw, Burn and Smolder each make a new GameObject, attach
 * this component and set its fields. Update then runs every frame until the unit is gone, the
 * lifetime ends, or a hit or landing destroys the object. The up flag sets the order: landing is
 * only checked after the unit has risen or enough time has passed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    class HyFall : MonoBehaviour {
        IKaiju owner;
        UnitRef who;
        /// <summary>
        /// fx counts down to the next effect spawn, age is the seconds since creation, and life is
        /// the lifetime in seconds; once age passes life the object is destroyed.
        /// </summary>
        float dmg, age, life, fx;
        /// <summary>
        /// up latches true once the unit is high enough or old enough, so a unit that starts near
        /// the ground does not land at once.
        /// </summary>
        bool burning, up;
        // where the flame came from — Electric is Hydra's lightning, Atomic is
        // Behemoth's ray.  what the trail, the embers and the blast look like
        BlastKind burnStyle = BlastKind.Electric;
        /// <summary>
        /// Only matters when the owner is a Behemoth; the landing damage then goes through HurtRay.
        /// </summary>
        bool rayFire;

        /// <summary>
        /// Any style other than Electric or Atomic falls through to the fire palette.
        /// </summary>
        Color BurnHot => burnStyle == BlastKind.Electric ? HyPal.BoltCore
            : burnStyle == BlastKind.Atomic ? BePal.RayCore : PhPal.FireCore;
        Color BurnMid => burnStyle == BlastKind.Electric ? HyPal.Bolt
            : burnStyle == BlastKind.Atomic ? BePal.Ray : PhPal.Fire;
        Color BurnDeep => burnStyle == BlastKind.Electric ? HyPal.BoltDeep
            : burnStyle == BlastKind.Atomic ? BePal.RayDeep : Pal.FlameRed;

        // being thrown: it still hurts and still explodes when it lands
        bool thrown;
        /// <summary>
        /// Scales the landing crash, blast, shake and sound pitch; above 1.5 it also splashes
        /// nearby foes.
        /// </summary>
        float blast = 1f;
        /// <summary>
        /// Units left out of the mid-flight foe search; this is the list passed in and it may be
        /// null.
        /// </summary>
        List<UnitRef> skip;

        public static void Throw(IKaiju owner, UnitRef who, float damage,
                                 List<UnitRef> together, float blast = 1f) {
            if (who == null || who.unit == null) return;
            var h = new GameObject("TAE_HyThrow").AddComponent<HyFall>();
            h.owner = owner;
            h.burnStyle = owner is Hydra ? BlastKind.Electric
                        : owner is Behemoth ? BlastKind.Atomic : BlastKind.Fire;
            h.who = who; h.dmg = damage; h.thrown = true;
            h.skip = together; h.life = 8f; h.blast = blast;
        }

        void ThrownTick(Vector3 c, float dt) {
            // dust trailing behind it
            fx -= dt;
            if (fx <= 0f) {
                fx = 0.04f;
                Fx3D.Puff(c, Vector3.zero, .3f, .9f, .35f, new Color(.55f,.50f,.44f), new Color(.25f,.22f,.20f), false);
            }
            // No hit or landing checks run in the first 0.12 seconds, or at all without an owner.
            if (age < 0.12f || owner == null) return;
            // in among them it lands like any throw
            var hit = owner.FoeAt(c, 1.1f, skip);
            if (hit != null) {
                // Knockback direction is the thrown unit's flat velocity, normalised; it falls
                // back to forward when there is no body or the speed is near zero.
                Vector3 h = who.main != null ? who.main.velocity : Vector3.forward; h.y = 0; h = h.sqrMagnitude>1e-4f?h.normalized:Vector3.forward;
                // With dmg 100, the struck foe takes 80 and is knocked along the path, and the
                // thrown unit takes the full 100.
                owner.Hurt(hit, dmg * 0.8f, h * 9f + Vector3.up * 5f);
                owner.Hurt(who, dmg, Vector3.zero);
                Crater.Track(hit);
                Fx.Star(c, 2f, HyPal.BoltCore, 0.1f);
                Fx3D.DustPuff(c, 1.4f);
                Sfx.Play(Sfx.Thump, c, 0.9f, 0.8f);
                ScreenFx.Shake(0.5f, 0.15f);
                Destroy(gameObject); return;
            }
            bool onGround = Fx.TryGround(c, 200f, out Vector3 gp, out Vector3 n);
            float height = c.y - gp.y;
            // For example, a unit at height 1 and age 0.3 stays not-up until it passes 2.5 or age
            // 0.5.
            if (!up) { if (height > 2.5f || age > 0.5f) up = true; return; }   // see it off first
            if (!onGround || height > 1.2f) return;
            var v = who.main != null ? who.main.velocity : Vector3.down * 15f;
            VfxKit.Impact(gp, v, 1f * blast, GroundHit.Crash);
            Fx.Blast(gp, 4f * blast, 6f);
            // Bigger blasts sound lower: blast 4 gives pitch 0.7/2 = 0.35.
            Sfx.Play(Sfx.Thump, gp, 0.8f, 0.7f / Mathf.Sqrt(blast));
            ScreenFx.Shake(0.5f * blast, 0.2f);
            owner.Hurt(who, dmg, Vector3.up * 3f);
            // Hits up to 5 more foes within 1.4×blast, each for half damage; adding each one to
            // more stops it being hit twice.
            if (blast > 1.5f) {
                var more = new List<UnitRef>(); if (skip != null) more.AddRange(skip); more.Add(who);
                for (int i = 0; i < 5; i++) {
                    var bn = owner.FoeAt(gp, 1.4f * blast, more); if (bn == null) break; more.Add(bn);
                    Vector3 bd = bn.Center - gp; bd.y = 0;
                    owner.Hurt(bn, dmg * 0.5f, (bd.sqrMagnitude>1e-4f?bd.normalized:Vector3.forward) * 9f + Vector3.up * 7f);
                }
            }
            Destroy(gameObject);
        }

        // the look follows what lit it
        public static void Burn(IKaiju owner, UnitRef who, float landingDamage,
                                bool rayFire = false) {
            if (who == null || who.unit == null) return;
            var h = new GameObject("TAE_HyFall").AddComponent<HyFall>();
            h.owner = owner; h.rayFire = rayFire;
            h.burnStyle = owner is Hydra ? BlastKind.Electric
                        : owner is Behemoth ? BlastKind.Atomic : BlastKind.Fire;
            h.who = who; h.dmg = landingDamage; h.burning = true; h.life = 10f;
        }

        // smoke that lingers, with nothing to land
        public static void Smolder(UnitRef who, float seconds, BlastKind style = BlastKind.Electric) {
            if (who == null || who.unit == null) return;
            var h = new GameObject("TAE_HySmoke").AddComponent<HyFall>();
            h.who = who; h.life = seconds; h.burnStyle = style;
        }

        void Update() {
            if (who == null || who.unit == null) { Destroy(gameObject); return; }
            float dt = Time.deltaTime; age += dt;
            if (age > life) { Destroy(gameObject); return; }
            Vector3 c = who.Center;
            if (thrown) { ThrownTick(c, dt); return; }
            // the look of it — where it came from
            fx -= dt;
            if (fx <= 0f) {
                // Burning spawns effects every 0.03 seconds and smoke every 0.09 seconds.
                fx = burning ? .03f : .09f;
                if (burning) {
                    if (burnStyle == BlastKind.Atomic) Fx3D.AtomicEmbers(c, 3, .5f);   // ionised embers
                    else Fx3D.Embers(c, 3, .5f, burnStyle == BlastKind.Electric);
                    Fx3D.Puff(c, Vector3.up * 3f, .6f, 1.6f, .4f, BurnMid, BurnDeep, true);
                } else {
                    // trailing smoke and little arcs
                    Fx3D.Puff(c, Vector3.up * 1.5f, .3f, 1.1f, .7f, new Color(.3f,.3f,.33f), new Color(.1f,.1f,.12f), false);
                    if (Random.value < .5f) Fx3D.Sparks(c, Vector3.up, 2, 5f, BurnHot, BurnMid);
                }
            }
            if (!burning) return;
            bool onGround = Fx.TryGround(c, 200f, out var gp, out var n);
            float height = c.y - gp.y;
            // Burning needs height over 4 or age over 0.6 before landing counts.
            if (!up) { if (height > 4f || age > 0.6f) up = true; return; }   // rise first
            if (!onGround || height > 1.3f) return;
            VfxKit.Explosion(gp + Vector3.up * .5f, 1.36f, burnStyle);
            var v = who.main != null ? who.main.velocity : Vector3.down * 15f;
            VfxKit.Impact(gp, v, 1.2f, GroundHit.Fall);
            Fx.GroundCrack(gp, n, 3f, true, burnStyle == BlastKind.Electric, burnStyle == BlastKind.Atomic);
            Fx.Blast(gp, 5f, 8f);
            Sfx.Play(Sfx.FireBurst, gp, .9f, .8f);
            ScreenFx.Shake(0.7f, 0.25f);
            // Smolder sets no owner, but it never gets here; Burn with a null owner explodes and
            // deals no damage.
            if (rayFire && owner is Behemoth b) b.HurtRay(who, dmg, Vector3.up * 4f);
            else owner?.Hurt(who, dmg, Vector3.up * 4f);
            Destroy(gameObject);
        }
    }
}
