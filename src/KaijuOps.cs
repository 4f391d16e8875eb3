using UnityEngine;

namespace FennoVio
{
    // One set of kaiju verbs for people.
    internal static class KaijuOps
    {
        // The value lives in one place. What changes is only how each kaiju shows how close it is to it.
        internal const float LastLegs = 0.1f;


        internal static bool Energetic(UnitRef t)
        {
            // A dead or unlinked unit is never energetic. Among the fronts, only these seven
            // count.
            return t != null && t.unit != null && (t.beast != null || t.mech != null || t.phoenix != null || t.mothra != null || t.gigan != null || t.sgod != null || t.hydra != null);
        }


        internal static Color EnergyColor(UnitRef t)
        {
            if (t == null)
            {
                // White covers a null ref, plain bodies and every front without an energy colour
                // of its own.
                return Color.white;
            }
            if (t.beast != null)
            {
                return BePal.Ray;
            }
            if (t.mech != null)
            {
                return MePal.Beam;
            }
            if (t.phoenix != null)
            {
                return PhPal.Flame;
            }
            if (t.mothra != null)
            {
                return MoPal.Gold;
            }
            if (t.gigan != null)
            {
                return GiPal.Crimson;
            }
            if (t.sgod != null)
            {
                return SgPal.Psy;
            }
            if (t.hydra != null)
            {
                return new Color(1f, 0.85f, 0.35f);
            }
            return Color.white;
        }


        /// <summary>
        /// Only these five fronts drain. Any other front and any plain body is left as it was, and
        /// k reaches the front without being clamped.
        /// </summary>
        internal static void Drain(UnitRef t, float k)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            // If a ref carries more than one front, the first match in this order wins. The order
            // is not the same in every method.
            if (t.beast != null)
            {
                t.beast.DrainEnergy(k);
            }
            else if (t.mech != null)
            {
                t.mech.DrainEnergy(k);
            }
            else if (t.gigan != null)
            {
                t.gigan.DrainEnergy(k);
            }
            else if (t.hydra != null)
            {
                t.hydra.DrainEnergy(k);
            }
            else if (t.sgod != null)
            {
                t.sgod.DrainEnergy(k);
            }
        }


        // A point for a beam to come from and reach. Hydra's heads answer closest to the beam.
        internal static System.Func<Vector3> Face(UnitRef t, Vector3 near)
        {
            if (t == null)
            {
                return null;
            }
            if (t.hydra != null)
            {
                int pick = 0;
                float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    // Squared distance orders the heads the same way true distance would, so no
                    // square root is needed.
                    float d = (t.hydra.HeadPoint(i) - near).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        pick = i;
                    }
                }
                // The head index is fixed when Face is called, but its position is read again
                // every time the delegate runs. The beam stays on the chosen head even if another
                // one later comes closer.
                return delegate
                {
                    return t.hydra.HeadPoint(pick);
                };
            }
            if (t.beast != null)
            {
                // These delegates capture t and read its front each time they run. A front that is
                // set or cleared later changes what they return.
                return delegate
                {
                    return t.beast.FacePoint;
                };
            }
            if (t.levi != null)
            {
                return delegate
                {
                    return t.levi.FacePoint;
                };
            }
            if (t.phoenix != null)
            {
                return delegate
                {
                    return t.phoenix.FacePoint;
                };
            }
            if (t.mech != null)
            {
                return delegate
                {
                    return t.mech.FacePoint;
                };
            }
            if (t.orga != null)
            {
                return delegate
                {
                    return t.orga.FacePoint;
                };
            }
            if (t.gigan != null)
            {
                return delegate
                {
                    return t.gigan.FacePoint;
                };
            }
            if (t.mothra != null)
            {
                return delegate
                {
                    return t.mothra.FacePoint;
                };
            }
            if (t.sgod != null)
            {
                return delegate
                {
                    return t.sgod.FacePoint;
                };
            }
            if (t.bio != null)
            {
                return delegate
                {
                    return t.bio.FacePoint;
                };
            }
            if (t.ext != null)
            {
                // The external giant is copied to a local, so this delegate keeps the one seen now
                // even if t.ext changes afterwards.
                IGiant g = t.ext;
                return delegate
                {
                    return g.FacePoint;
                };
            }
            // Callers must handle null: a null ref, or a body with no front, has no face point.
            return null;
        }

        // Whether a beam off to the side of a side-on kaiju gets lensed by it on the way through:
        // yes for Mechagodzilla's shield and Gigan's internal plates.
        internal static bool Lensed(UnitRef t)
        {
            return t != null && (t.mech != null || t.gigan != null);
        }


        // Last legs is a kaiju's measured fight: under a tenth of its own health. Everything that words it words it through this.
        internal static bool OnLastLegs(float hp, float maxHp)
        {
            // A maxHp of zero or less never counts as last legs. At a max of 400, anything under
            // 40 counts, and exactly 40 does not.
            return maxHp > 0f && hp < LastLegs * maxHp;
        }


        // The snap point of the damage queue: at or below this, health counts as empty.
        internal static bool AtNothing(float hp, float maxHp)
        {
            // The floor is the larger of 1.5 points and 0.2% of max. At a max of 1000 the
            // threshold is 2; at any max up to 750 it stays at 1.5.
            return hp <= Mathf.Max(1.5f, 0.002f * maxHp);
        }


        // Whether health has sat at nothing for longer than a second and a half outside a last stand. The count resets the moment health shows anything again.
        internal static bool StuckAtNothing(ref float zeroFor, float hp, float maxHp, bool lastStand, float dt)
        {
            if (lastStand || !AtNothing(hp, maxHp))
            {
                zeroFor = 0f;
                return false;
            }
            // zeroFor belongs to the caller and must be kept per kaiju between frames. It only
            // grows while health stays at nothing, and the test is strictly greater than 1.5
            // seconds.
            zeroFor += dt;
            return zeroFor > 1.5f;
        }


        // The number the size and the weight are drawn from. Where a kaiju front shows its own
        // health it is used; where it does not, the unit's health stands in.
        internal static float Pool(UnitRef o)
        {
            if (o == null)
            {
                return 0f;
            }
            if (o.hydra != null)
            {
                // Hydra answers with its TotalHp rather than a single Hp.
                return o.hydra.TotalHp;
            }
            if (o.beast != null)
            {
                return o.beast.Hp;
            }
            if (o.levi != null)
            {
                return o.levi.Hp;
            }
            if (o.phoenix != null)
            {
                return o.phoenix.Hp;
            }
            if (o.mech != null)
            {
                return o.mech.Hp;
            }
            if (o.orga != null)
            {
                return o.orga.Hp;
            }
            if (o.gigan != null)
            {
                return o.gigan.Hp;
            }
            if (o.mothra != null)
            {
                return o.mothra.Hp;
            }
            if (o.sgod != null)
            {
                return o.sgod.Hp;
            }
            if (o.bio != null)
            {
                return o.bio.Hp;
            }
            if (o.ext != null)
            {
                return o.ext.Hp;
            }
            // A plain unit's health is floored at zero, so a pool is never negative.
            return Mathf.Max(0f, o.Health);
        }


        // Whether mine, a number of the same kind, beats t's. A bigger kaiju takes a small one, not always but often: the chance is even at equal weight, 15% at worst and 85% at best.
        internal static bool Wins(float mine, UnitRef t)
        {
            float theirs = Pool(t);
            // Worked numbers: at 300 against 100 the chance is 0.5 + 0.6 × 200 / 400 = 0.8; at
            // equal weight it is 0.5; at 1000 against 0 it would be 1.1 and is clamped to 0.85.
            // The Max(1, sum) keeps two empty pools from dividing by zero, and they come out at an
            // even 0.5.
            return Random.value < Mathf.Clamp(0.5f + 0.6f * (mine - theirs) / Mathf.Max(1f, mine + theirs), 0.15f, 0.85f);
        }

        // A fraction of a kaiju's health. Each kaiju has its own health, so one number serves all of them and the fronts keep their own.
        internal static void Share(UnitRef by, UnitRef t, float frac)
        {
            if (t == null || t.unit == null || t.Dead)
            {
                return;
            }
            // Clamping here comes first, so a negative or oversized frac never reaches the Bastion
            // or a front.
            frac = Mathf.Clamp01(frac);
            // A Bastion is consulted before anything else, so a smashing and a bite and a beam
            // all go through the one seam.
            if (t.Giant && by != null && Bastion.Up && Bastion.Absorb(by, t, frac * Pool(t)))
            {
                return;
            }
            // A Corrossion kaiju outputs less damage the further its own health has fallen;
            // applied once here so every damage channel that ends at Share adopts it together.
            if (by != null && by.Giant)
            {
                // Only a kaiju attacker is scaled. A human or a null attacker hits at the full
                // clamped fraction.
                frac *= Corrosion.Output(by);
            }
            // Corrossion and the micro-oxygen reserve both shrink what arrives. Composed rather
            // than one clobbering the other: Corrossion scales the outgoing kaiju, MicroOxygen the
            // incoming one, and they act on different ends of the same calculation.
            if (t.Giant)
            {
                frac *= MicroOxygen.Taken(t);
            }
            // The kaiju's music asks how well it is doing before the blow and again after, and changes choir when that answer changes. Only a kaiju's music asks, so a human hitting a kaiju costs nothing here, and what is asked before is a number the kaiju already has rather than a poll.
            float mood = t.Giant ? KaijuMusic.Before(by, t) : 0f;
            if (t.hydra != null)
            {
                // Hydra and Godzilla take the blow through TakeShare and return early. Every other
                // front goes through LoseShare below, and both routes end with the same music
                // call.
                t.hydra.TakeShare(frac);
                if (t.Giant)
                {
                    KaijuMusic.Hit(by, t, mood);
                }
                return;
            }
            if (t.beast != null)
            {
                t.beast.TakeShare(frac);
                if (t.Giant)
                {
                    KaijuMusic.Hit(by, t, mood);
                }
                return;
            }
            if (t.levi != null)
            {
                t.levi.LoseShare(frac);
            }
            else if (t.phoenix != null)
            {
                t.phoenix.LoseShare(frac);
            }
            else if (t.mech != null)
            {
                t.mech.LoseShare(frac);
            }
            else if (t.orga != null)
            {
                t.orga.LoseShare(frac);
            }
            else if (t.gigan != null)
            {
                t.gigan.LoseShare(frac);
            }
            else if (t.mothra != null)
            {
                t.mothra.LoseShare(frac);
            }
            else if (t.sgod != null)
            {
                t.sgod.LoseShare(frac);
            }
            else if (t.bio != null)
            {
                t.bio.LoseShare(frac);
            }
            else if (t.ext != null)
            {
                t.ext.LoseShare(frac);
            }
            else
            {
                // A plain unit takes the fraction as hit points off its MaxHealth. For example,
                // 0.25 of 120 is 30.
                t.Damage(frac * t.MaxHealth, Vector3.down, by);
            }
            if (t.Giant)
            {
                KaijuMusic.Hit(by, t, mood);
            }
        }


        // A fraction of a kaiju's health, bled through each front's own Bleed. A body with no front never bleeds below one point of its own health, so a bleed alone cannot kill it.
        internal static void Bleed(UnitRef by, UnitRef t, float frac)
        {
            // A dead target or a missing unit takes nothing and triggers no music.
            if (t == null || t.unit == null || t.Dead)
            {
                return;
            }
            frac = Mathf.Clamp01(frac);
            // Sampled before the blow and read after it; see Share, and KaijuMusic.Hit.
            float mood = t.Giant ? KaijuMusic.Before(by, t) : 0f;
            if (t.hydra != null)
            {
                t.hydra.Bleed(frac);
            }
            else if (t.beast != null)
            {
                t.beast.Bleed(frac);
            }
            else if (t.levi != null)
            {
                t.levi.Bleed(frac);
            }
            else if (t.phoenix != null)
            {
                t.phoenix.Bleed(frac);
            }
            else if (t.mech != null)
            {
                t.mech.Bleed(frac);
            }
            else if (t.orga != null)
            {
                t.orga.Bleed(frac);
            }
            else if (t.mothra != null)
            {
                t.mothra.Bleed(frac);
            }
            else if (t.sgod != null)
            {
                t.sgod.Bleed(frac);
            }
            else if (t.bio != null)
            {
                t.bio.Bleed(frac);
            }
            else if (t.ext != null)
            {
                t.ext.Bleed(frac);
            }
            else if (t.gigan != null)
            {
                // Gigan does not bleed.
                return;
            }
            else
            {
                // Worked numbers: at Health 30, MaxHealth 200 and frac 0.5 the blow is min(100,
                // 29) = 29, which leaves exactly 1. At Health 1 or below the blow is 0.
                t.Damage(Mathf.Min(frac * t.MaxHealth, Mathf.Max(0f, t.Health - 1f)), Vector3.down, by);
                return;
            }
            // A plain body returns before this, so only the front branches reach the music call.
            if (t.Giant)
            {
                KaijuMusic.Hit(by, t, mood);
            }
        }


        // The fraction of the kaiju's maximum that a number of its own kind corresponds to. The same damage reads as more on the smaller one, which is the point.
        internal static void ShareOfMax(UnitRef by, UnitRef t, float fracOfMax)
        {
            if (t == null || t.unit == null || t.Dead)
            {
                return;
            }
            float pool = Pool(t);
            float max = Mathf.Max(1f, t.MaxHealth);
            // The fraction of max is turned into a fraction of the pool Share works in. For
            // example, 0.2 of a MaxHealth of 500 against a pool of 2000 gives 0.05. A pool under 1
            // counts as 1, and the result is capped at 0.9 before Share scales it further.
            Share(by, t, Mathf.Clamp(fracOfMax * max / Mathf.Max(1f, pool), 0f, 0.9f));
        }


        // Whether t can be lifted at all, before what it takes.
        internal static bool Liftable(UnitRef t)
        {
            // Unlike Take, this does not ask whether t is a kaiju or in flight.
            return t != null && t.unit != null && !t.Dead;
        }


        internal static bool Take(UnitRef t)
        {
            // Only a living kaiju that is not in flight can be taken. The front's own answer
            // decides the rest, so false may also mean the front refused.
            if (t == null || t.unit == null || t.Dead || !t.Giant || Flung.Flying(t))
            {
                return false;
            }
            if (t.hydra != null)
            {
                // Hydra and Godzilla are seized, while the other fronts are carried. Let and Hold
                // follow the same split.
                return t.hydra.SeizeBy();
            }
            if (t.beast != null)
            {
                return t.beast.SeizeBy();
            }
            if (t.levi != null)
            {
                return t.levi.CarryBy();
            }
            if (t.phoenix != null)
            {
                return t.phoenix.CarryBy();
            }
            if (t.mech != null)
            {
                return t.mech.CarryBy();
            }
            if (t.orga != null)
            {
                return t.orga.CarryBy();
            }
            if (t.gigan != null)
            {
                return t.gigan.CarryBy();
            }
            if (t.mothra != null)
            {
                return t.mothra.CarryBy();
            }
            if (t.sgod != null)
            {
                return t.sgod.CarryBy();
            }
            if (t.bio != null)
            {
                return t.bio.CarryBy();
            }
            return t.ext != null && t.ext.CarryBy();
        }


        // Held where it was taken: the place passed in is the part it closed round. Hydra and Godzilla take roll and flip as one angle; the rest take them apart.
        internal static void Hold(UnitRef t, Vector3 at, float rollDeg, float flipDeg = 0f)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            // This test comes before any front test, so a ref that is not Giant is always posed as
            // a plain body, whatever fronts it has.
            if (!t.Giant)
            {
                // Not a kaiju: posed by Hydra's own carry code.
                Hydra.Carry(t, at);
                return;
            }
            if (t.hydra != null)
            {
                // For example, a roll of 30 and a flip of 180 reach Hydra and Godzilla as one
                // angle of 210.
                t.hydra.SeizedPose(at, rollDeg + flipDeg);
                return;
            }
            if (t.beast != null)
            {
                t.beast.SeizedPose(at, rollDeg + flipDeg);
                return;
            }
            if (t.levi != null)
            {
                t.levi.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.mech != null)
            {
                t.mech.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.orga != null)
            {
                t.orga.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.bio != null)
            {
                t.bio.CarryPose(at, rollDeg, flipDeg);
                return;
            }
            if (t.ext != null)
            {
                t.ext.CarryPose(at, rollDeg, flipDeg);
            }
        }


        // Set down or thrown. A body that is not a kaiju is flung, and leaves a crater when set down.
        internal static void Let(UnitRef t, Vector3 vel, bool down = false)
        {
            // Let has no Giant test, so a body with a front is always released through that front.
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.SeizeEnd(vel, down);
                return;
            }
            if (t.beast != null)
            {
                t.beast.SeizeEnd(vel, down);
                return;
            }
            if (t.levi != null)
            {
                t.levi.CarryEnd(vel, down);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.CarryEnd(vel, down);
                return;
            }
            if (t.mech != null)
            {
                t.mech.CarryEnd(vel, down);
                return;
            }
            if (t.orga != null)
            {
                t.orga.CarryEnd(vel, down);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.CarryEnd(vel, down);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.CarryEnd(vel, down);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.CarryEnd(vel, down);
                return;
            }
            if (t.bio != null)
            {
                t.bio.CarryEnd(vel, down);
                return;
            }
            if (t.ext != null)
            {
                t.ext.CarryEnd(vel, down);
                return;
            }
            // The fling has to start before the crater is tracked. The crater is only tracked when
            // the body is set down, not when it is thrown.
            Hydra.Fling(t, vel);
            if (down)
            {
                Crater.Track(t, Hydra.SizeOf(t));
            }
        }


        // Lying on it. Standing up again is each front's own delay, so a given set can be on the ground a while without being down.
        internal static bool Downed(UnitRef t)
        {
            // The dead never count as downed.
            if (t == null || t.unit == null || t.Dead)
            {
                return false;
            }
            if (t.beast != null)
            {
                return t.beast.Downed;
            }
            if (t.hydra != null)
            {
                // Not any head down, but the lot: a hydra pinned with two of its necks up is a hydra still coming at somebody.
                return t.hydra.Downed;
            }
            if (t.levi != null)
            {
                return t.levi.FloorDown;
            }
            if (t.mech != null)
            {
                return t.mech.FloorDown;
            }
            if (t.orga != null)
            {
                return t.orga.FloorDown;
            }
            if (t.gigan != null)
            {
                return t.gigan.FloorDown;
            }
            if (t.mothra != null)
            {
                return t.mothra.FloorDown;
            }
            if (t.sgod != null)
            {
                return t.sgod.FloorDown;
            }
            if (t.phoenix != null)
            {
                return t.phoenix.FloorDown;
            }
            return t.ext != null && t.ext.FloorDown;
        }


        // A cry of pain. Different in kind from a death rattle.
        internal static void Cry(UnitRef t, Vector3 at, float gain = 1f)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.beast != null)
            {
                Sfx.Cue(KaijuCue.GodzillaPain, at, gain);
            }
            else if (t.levi != null)
            {
                Sfx.Cue(KaijuCue.AnguirusPain, at, gain);
            }
            else if (t.phoenix != null)
            {
                Sfx.Cue(KaijuCue.RodanPain, at, gain);
            }
            else if (t.gigan != null)
            {
                Sfx.Cue(KaijuCue.GiganPain, at, gain);
            }
            else if (t.mothra != null)
            {
                Sfx.Cue(KaijuCue.MothraPain, at, gain);
            }
            else if (t.orga != null)
            {
                Sfx.Cue(KaijuCue.OrgaPain, at, gain);
            }
            else if (t.sgod != null)
            {
                Sfx.Cue(KaijuCue.SgodRoar, at, gain);
            }
            else if (t.bio != null)
            {
                Sfx.Cue(KaijuCue.BioPain, at, gain);
            }
            else if (t.mech != null)
            {
                // Mechagodzilla and Hydra cry through their own sound paths instead of a kaiju
                // cue. The sgod front uses its roar as its pain cry.
                Sfx.MechSound(MechCue.Roar2, at, gain);
            }
            else if (t.hydra != null)
            {
                Sfx.HydraSound(Sfx.HydraLoss, at, null, gain);
            }
            else if (t.ext != null)
            {
                // External giants supply their own cry.
                t.ext.Cry(at, gain);
            }
        }


        // Knocks a standing kaiju down and away, and does nothing to one already in the air. A body that is not a kaiju is sent skidding instead.
        internal static void Floor(UnitRef t, Vector3 away, float speed)
        {
            // A dead body, or one already flung, is left untouched.
            if (t == null || t.unit == null || t.Dead || Flung.Flying(t))
            {
                return;
            }
            // The knock is made horizontal before any front sees it, so a hit from above never
            // drives a kaiju into the ground.
            away.y = 0f;
            if (t.hydra != null)
            {
                t.hydra.Knock(away);
                return;
            }
            if (t.beast != null)
            {
                // Only Godzilla receives the speed, along with its own 3. The other fronts take
                // the direction alone.
                t.beast.Knock(away, speed, 3f);
                return;
            }
            if (t.levi != null)
            {
                t.levi.Knock(away);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.Knock(away);
                return;
            }
            if (t.mech != null)
            {
                t.mech.Knock(away);
                return;
            }
            if (t.orga != null)
            {
                t.orga.Knock(away);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.Knock(away);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.Knock(away);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.Knock(away);
                return;
            }
            if (t.bio != null)
            {
                t.bio.Knock(away);
                return;
            }
            if (t.ext != null)
            {
                t.ext.Knock(away);
                return;
            }
            // A direction shorter than 0.01 cannot be normalised, so a plain body then skids
            // straight along world forward.
            Skid.Launch(t, away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward, speed, 1.2f, Hydra.SizeOf(t), Hydra.Weight(t), true);
        }


        // The softer shove for when it is a man that met it rather than a kaiju.
        internal static bool Reel(UnitRef t, Vector3 away)
        {
            if (t == null || t.unit == null || t.Dead || Flung.Flying(t))
            {
                return false;
            }
            away.y = 0f;
            if (t.beast != null)
            {
                return t.beast.StaggerBy(away);
            }
            if (t.hydra != null)
            {
                return t.hydra.StaggerBy(away);
            }
            if (t.levi != null)
            {
                return t.levi.StaggerBy(away);
            }
            // Mechagodzilla, Rodan's front, Orga, Gigan, Mothra, the sgod front and bio always
            // report that they reeled. The other fronts report their own answer.
            if (t.mech != null)
            {
                t.mech.Freeze(1f);
                return true;
            }
            if (t.phoenix != null)
            {
                t.phoenix.Freeze(1f, away);
                return true;
            }
            if (t.orga != null)
            {
                // Orga has no stagger here and takes a full knock even from the softer shove.
                t.orga.Knock(away);
                return true;
            }
            if (t.gigan != null)
            {
                t.gigan.StaggerBy(away);
                return true;
            }
            if (t.mothra != null)
            {
                t.mothra.StaggerBy(away);
                return true;
            }
            if (t.sgod != null)
            {
                t.sgod.StaggerBy(away);
                return true;
            }
            if (t.bio != null)
            {
                t.bio.StaggerBy(away);
                return true;
            }
            return t.ext != null && t.ext.StaggerBy(away);
        }


        // Moved from where it stands without being knocked over. Godzilla and Hydra are nudged, the other fronts pushed, and a plain body shoved.
        internal static void Shift(UnitRef t, Vector3 d)
        {
            if (t == null || t.unit == null || t.Dead || Flung.Flying(t))
            {
                return;
            }
            // Flattened, so a shift never lifts or sinks a kaiju.
            d.y = 0f;
            if (t.beast != null)
            {
                t.beast.Nudge(d);
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.Nudge(d);
                return;
            }
            if (t.levi != null)
            {
                t.levi.Pushed(d);
                return;
            }
            if (t.phoenix != null)
            {
                t.phoenix.Pushed(d);
                return;
            }
            if (t.mech != null)
            {
                t.mech.Pushed(d);
                return;
            }
            if (t.orga != null)
            {
                t.orga.Pushed(d);
                return;
            }
            if (t.gigan != null)
            {
                t.gigan.Pushed(d);
                return;
            }
            if (t.mothra != null)
            {
                t.mothra.Pushed(d);
                return;
            }
            if (t.sgod != null)
            {
                t.sgod.Pushed(d);
                return;
            }
            if (t.bio != null)
            {
                t.bio.Pushed(d);
                return;
            }
            if (t.ext != null)
            {
                t.ext.Pushed(d);
                return;
            }
            // A plain body is always shoved at a speed of 10 plus 3 upward, whatever the length of
            // d. A d of zero normalises to zero in Unity, which leaves only the lift.
            t.Push(d.normalized * 10f + Vector3.up * 3f);
        }


        // Whether a kaiju answers to being directed at all. Only Hydra and Godzilla do.
        internal static bool Bid(UnitRef t)
        {
            // Dead bodies never answer a bid.
            if (t == null || t.unit == null || t.Dead)
            {
                return false;
            }
            if (t.hydra != null)
            {
                return t.hydra.Direct();
            }
            if (t.beast != null)
            {
                return t.beast.Direct();
            }
            return false;
        }


        // Both heads taken by the same bid, so a direct carries the same answer whatever the kaiju carries: Hydra turns its own necks, Godzilla turns its body. The ignored extra values are the arguments Godzilla's bid takes that Hydra's one does not.
        internal static void BidPose(UnitRef t, Vector3 face, bool hands, Vector3 handsAt, float crouchK)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.Face(face);
                // The hands flag only sets how strongly the heads turn toward handsAt: 0.8 with
                // hands and 0.2 without. crouchK never reaches Hydra.
                t.hydra.DirectHeads(handsAt, hands ? 0.8f : 0.2f, false);
                return;
            }
            if (t.beast != null)
            {
                t.beast.DirectPose(face, hands, handsAt, crouchK, 0f);
            }
        }


        // A bid body translated: Hydra and Godzilla move by their own direct move, and the rest are taken by Shift.
        internal static void BidMove(UnitRef t, Vector3 d)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.DirectMove(d);
                return;
            }
            if (t.beast != null)
            {
                t.beast.DirectMove(d);
                return;
            }
            // Bodies that cannot take a bid fall through to Shift, which also skips the dead and
            // the flung. The Hydra and Godzilla branches above do not.
            Shift(t, d);
        }


        // Ends a bid, handing the body back to its own authored motion. Only the two fronts that take a bid do anything: Godzilla and Hydra.
        internal static void Unbid(UnitRef t)
        {
            if (t == null || t.unit == null)
            {
                return;
            }
            if (t.hydra != null)
            {
                t.hydra.Undirect();
                return;
            }
            if (t.beast != null)
            {
                t.beast.Undirect();
            }
        }


        // The width of a kaiju at its own scale. The shove and the mat shapes are sized from it.
        internal static float Girth(UnitRef t)
        {
            if (t == null)
            {
                return 1f;
            }
            if (t.beast != null)
            {
                return 2.3f * t.beast.Scale;
            }
            if (t.hydra != null)
            {
                return 2.6f * t.hydra.Scale;
            }
            if (t.levi != null)
            {
                return 2.4f * t.levi.Scale;
            }
            if (t.phoenix != null)
            {
                return 1.7f * t.phoenix.Scale;
            }
            if (t.mech != null)
            {
                return 2.2f * t.mech.Scale;
            }
            if (t.orga != null)
            {
                return 2.6f * t.orga.Scale;
            }
            if (t.gigan != null)
            {
                return 2f * t.gigan.Scale;
            }
            if (t.mothra != null)
            {
                return 1.2f * t.mothra.Scale;
            }
            if (t.sgod != null)
            {
                return 2.3f * t.sgod.Scale;
            }
            if (t.bio != null)
            {
                return 5.6f * t.bio.Scale;
            }
            if (t.ext != null)
            {
                return t.ext.Girth;
            }
            // For a plain body this is 0.35 of its size, floored at 0.4. For example, size 10
            // gives 3.5 and size 1 gives 0.4.
            return Mathf.Max(0.4f, 0.35f * Hydra.SizeOf(t));
        }


        // The scale a kaiju is drawn at; a body that is not a kaiju gets one from its size.
        internal static float ScaleOf(UnitRef t)
        {
            if (t == null)
            {
                return 1f;
            }
            if (t.beast != null)
            {
                return t.beast.Scale;
            }
            if (t.hydra != null)
            {
                return t.hydra.Scale;
            }
            if (t.levi != null)
            {
                return t.levi.Scale;
            }
            if (t.phoenix != null)
            {
                return t.phoenix.Scale;
            }
            if (t.mech != null)
            {
                return t.mech.Scale;
            }
            if (t.orga != null)
            {
                return t.orga.Scale;
            }
            if (t.gigan != null)
            {
                return t.gigan.Scale;
            }
            if (t.mothra != null)
            {
                return t.mothra.Scale;
            }
            if (t.sgod != null)
            {
                return t.sgod.Scale;
            }
            if (t.bio != null)
            {
                return t.bio.Scale;
            }
            if (t.ext != null)
            {
                return t.ext.Scale;
            }
            // For a plain body this is a tenth of its size, floored at 0.2. For example, size 30
            // gives 3 and size 1 gives 0.2.
            return Mathf.Max(0.2f, Hydra.SizeOf(t) / 10f);
        }


        // Whether a kaiju is in condition to bleed, which for Mechagodzilla is berserk; Gigan never is. Gates the whole cut.
        internal static bool Bleeds(UnitRef t)
        {
            if (t == null || t.unit == null || t.Dead)
            {
                return false;
            }
            if (t.mech != null)
            {
                return t.mech.Berserk;
            }
            if (t.gigan != null)
            {
                return false;
            }
            // Every front other than Mechagodzilla, Gigan and external giants bleeds, and so does
            // a plain body.
            return t.ext == null || t.ext.Bleeds;
        }


        // Which way a kaiju is pointing, as a unit vector in the plane.
        internal static Vector3 Facing(UnitRef t)
        {
            Vector3 f = Vector3.forward;
            if (t == null)
            {
                return f;
            }
            if (t.beast != null)
            {
                f = t.beast.Facing;
            }
            else if (t.hydra != null)
            {
                f = t.hydra.Facing;
            }
            else if (t.levi != null)
            {
                f = t.levi.Facing;
            }
            else if (t.phoenix != null)
            {
                f = t.phoenix.Facing;
            }
            else if (t.mech != null)
            {
                f = t.mech.Facing;
            }
            else if (t.orga != null)
            {
                f = t.orga.Facing;
            }
            else if (t.gigan != null)
            {
                f = t.gigan.Facing;
            }
            else if (t.mothra != null)
            {
                f = t.mothra.Facing;
            }
            else if (t.sgod != null)
            {
                f = t.sgod.Facing;
            }
            else if (t.bio != null)
            {
                f = t.bio.Facing;
            }
            else if (t.ext != null)
            {
                f = t.ext.Facing;
            }
            else if (t.torso != null)
            {
                f = t.torso.transform.forward;
            }
            // Flattened before normalising. A facing that points straight up or down, or is zero,
            // falls back to world forward.
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }


        // The transform that carries the kaiju's whole body, as squeeze found it. Falls back to the unit's own object only where squeeze has found no root.
        internal static Transform VisualRoot(UnitRef o)
        {
            if (o == null)
            {
                return null;
            }
            // Squeeze's root is preferred even when the unit has its own object.
            Transform root = KaijuSqueeze.RootOf(o);
            if (root != null)
            {
                return root;
            }
            return o.go != null ? o.go.transform : null;
        }


        // A cry that names what it reacts to. By is whoever it turned on.
        internal static void Taunt(UnitRef t, UnitRef by)
        {
            // Hydra, the sgod front, external giants and plain bodies are left silent here.
            if (t == null || t.unit == null || t.Dead)
            {
                return;
            }
            if (t.beast != null)
            {
                t.beast.TauntedBy(by);
            }
            else if (t.levi != null)
            {
                t.levi.TauntedBy(by);
            }
            else if (t.phoenix != null)
            {
                t.phoenix.TauntedBy(by);
            }
            else if (t.mech != null)
            {
                t.mech.TauntedBy(by);
            }
            else if (t.orga != null)
            {
                t.orga.TauntedBy(by);
            }
            else if (t.gigan != null)
            {
                t.gigan.TauntedBy(by);
            }
            else if (t.mothra != null)
            {
                t.mothra.TauntedBy(by);
            }
            else if (t.bio != null)
            {
                t.bio.TauntedBy(by);
            }
        }
    }
}
