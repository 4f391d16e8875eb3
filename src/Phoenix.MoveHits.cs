/*
 * Poses the legs and emits the glow each frame, moves the body on the ground and in the air, and
 * plays the effects, sounds and damage of the beak, wing, talon, slam and fire-ring attacks.
 * Horizontal movement goes through MoveBy and SetCentre, which change pos only when CanStand
 * accepts the spot; height is kept apart in alt. Steer, FlyTo, TakeOff, Land and AirWeave write
 * the shared pose fields yaw, pitch, bank, wingOpen, tuck, crouch and the tail values. The
 * coroutines step nested enumerators by hand with MoveNext and yield one frame per step, so the
 * phases run in order inside one outer coroutine. The hit methods scan foes and filter by
 * distance; titans get different radii, damage and no knockback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
	internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
	{
		/// <summary>
		/// Legs step only when grounded, with airNow and limpNow under half and flip exactly zero;
		/// otherwise both legs' set flags are cleared. The foot target is chosen in order of
		/// priority: the stepped position, else a blend from plant to fold by tuckNow. The limp
		/// pose replaces that, and footWNow then pulls the foot toward footAimS. Hydra.Elbow takes
		/// f by ref, so the segments and footPos use f as it is after the knee solve, not the foot
		/// value.
		/// </summary>
		void UpdateLegs(float dt)
		{
			bool ok = (terrain.Grounded && airNow < 0.5f && limpNow < 0.5f && flip == 0f);
			if (ok) StepLegs(dt);
			else legs[0].set = legs[1].set = false;
			for (int i = 0; i < 2; i++)
			{
				// sd is -1 for leg 0 and +1 for leg 1, mirroring the hip, limp offset and knee
				// hint across bodyRight.
				float sd = i == 0 ? -1f : 1f;
				Vector3 hip = C + bodyRight * (sd * RdHip.x * S) + bodyUp * (RdHip.y * S) + bodyFwd * (RdHip.z * S);
				Vector3 fold = hip - bodyFwd * (1.46073f * S) - bodyUp * (0.57159f * S);
				Vector3 plant = hip - bodyUp * (2.09583f * S) + bodyFwd * (0.31755f * S);
				Vector3 foot = ok ? legs[i].cur : Vector3.Lerp(plant, fold, tuckNow);
				if (limpNow > 0.5f) foot = hip - bodyFwd * (0.76212007f * S) + bodyRight * (sd * 1.5f * RdLegK * S) - bodyUp * (0.95265f * S);
				if (footWNow[i] > 0.01f) foot = Vector3.Lerp(foot, footAimS[i], footWNow[i]);
				Vector3 f = foot;
				Vector3 knee = Hydra.Elbow(hip, ref f, ThighL * S, ShankL * S, -bodyFwd + bodyRight * (sd * 0.25f));
				Seg(legT[i * 2], hip, knee, 0.95f * S, bodyUp);
				Seg(legT[i * 2 + 1], knee, f, 0.36f * S, bodyUp);
				footPos[i] = f;
				footT[i].position = f;
				Vector3 shin = f - knee;
				// A shin shorter than 0.001 units has no usable direction, so the foot falls back
				// to pointing straight down.
				shin = shin.sqrMagnitude > 1e-6f ? shin.normalized : -bodyUp;
				// A foot counts as planted when legs are not stepping or when more than half its
				// weight is on the aim point.
				bool planted = !ok || footWNow[i] > 0.5f;
				Vector3 toe = planted ? (shin + bodyFwd * 0.5f).normalized : fwd;
				footT[i].rotation = Quaternion.LookRotation(toe, planted ? Vector3.Cross(toe, bodyRight) : Vector3.up);
				// During a step the foot pitches by 65 times the sine of the clamped stepT times
				// pi, so 0 degrees at stepT 0 and 1 and 65 at 0.5. A negative stepT skips this.
				if (!planted && legs[i].stepT >= 0f) footT[i].rotation = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(65f * Mathf.Sin(Mathf.Clamp01(legs[i].stepT) * Mathf.PI), 0f, 0f);
				footT[i].localScale = Vector3.one * S;
			}
		}

		void UpdateGlow(float dt)
		{
			// Below glowNow 0.06 nothing is emitted. Above it the glowFxT countdown gives one
			// burst every 0.07 seconds; glowNow 0.5 gives 2 + 2 = 4 embers.
			if (glowNow < 0.06f) return;
			glowFxT -= dt;
			if (glowFxT > 0f) return;
			glowFxT = 0.07f;
			Fx3D.Embers(C + UnityEngine.Random.insideUnitSphere * (2.5f * S), 2 + (int)(4f * glowNow), 2.5f * S, false);
			Fx3D.Flash(C, PhPal.Fire, 18f * S, 2.5f * glowNow, 0.1f);
			Pal.A(PhPal.FireCore, 0.3f * glowNow);
			for (int i = 0; i < 2; i++)
			{
				Fx.Star(eyeT[i].position, (1f + 1.4f * glowNow) * S, PhPal.FireCore, 0.08f);
				if (UnityEngine.Random.value < 0.6f) Fx3D.Embers(Vector3.Lerp(wrist[i], wingTip[i], UnityEngine.Random.value), 2, 1.5f * S, false);
			}
		}

		/// <summary>
		/// Turns yaw toward the target's horizontal bearing by at most rate times dt degrees.
		/// Targets within 0.5 units horizontally (squared 0.25) are ignored, because Atan2 of such
		/// a short vector swings widely.
		/// </summary>
		void TurnTo(Vector3 at, float rate, float dt)
		{
			Vector3 flat = at - pos;
			flat.y = 0f;
			if (flat.sqrMagnitude > 0.25f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, rate * dt);
		}

		/// <summary>
		/// The vertical part is dropped and near-zero moves report success. The probe point lies
		/// 3*S past the destination along the move, so a blocked spot just ahead rejects the whole
		/// move, leaving pos unchanged and returning false; pos.y is always kept.
		/// </summary>
		bool MoveBy(Vector3 delta)
		{
			delta.y = 0f;
			if (delta.sqrMagnitude < 1e-10f) return true;
			Vector3 p = pos + delta;
			if (!CanStand(p + delta.normalized * (3f * S))) return false;
			pos = new Vector3(p.x, pos.y, p.z);
			return true;
		}
		
		void SetCentre(Vector3 c)
		{
			// The horizontal part applies only if the spot is standable at ground height, but alt
			// is updated either way, floored at 1.3*S; c.y equal to groundY gives alt 1.3*S.
			if (CanStand(new Vector3(c.x, groundY, c.z))) pos = new Vector3(c.x, pos.y, c.z);
			alt = Mathf.Max(1.3f * S, c.y - groundY);
		}

		void Hover(Vector3 p, float dt)
		{
			// Exponential smoothing keeps the approach rate independent of frame rate: at dt 1/60
			// the body closes about 9.5% of the gap per frame.
			SetCentre(Vector3.Lerp(Centre, p, 1f - Mathf.Exp(-6f * dt)));
		}

		/// <summary>A negative agility turns without a limit; exact follows the goal's height at once.</summary>
		void Steer(Vector3 goal, float speed, float dt, float agility, bool exact = false)
		{
			// Yaw turns at 3.5 times the heading error per second, clamped to agility when that is
			// non-negative. Bank is 0.4 times that rate, capped at 55; a 20 degree error gives 70
			// degrees per second and 28 of bank. Within 0.5*S horizontally it stops turning and
			// levels out.
			Vector3 d = goal - Centre;
			Vector3 flat = d;
			flat.y = 0f;
			float dist = flat.magnitude;
			if (dist > 0.5f * S)
			{
				float delta = Mathf.DeltaAngle(yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg) * 3.5f;
				if (agility >= 0f) delta = Mathf.Clamp(delta, -agility, agility);
				yaw += delta * dt;
				bank = Mathf.Clamp(delta * 0.4f, -55f, 55f);
			}
			else bank = 0f;
			// Airspeed changes by at most 26*S per second toward the requested speed.
			airSpeed = Mathf.MoveTowards(airSpeed, speed, 26f * S * dt);
			Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
			// The forward step is capped at the remaining horizontal distance, so the body does
			// not pass the goal.
			MoveBy(fwd * Mathf.Min(airSpeed * dt, dist));
			// Unless exact, the vertical change per frame is limited to 0.8 of the frame's
			// airspeed travel.
			float vy = exact ? d.y : Mathf.Clamp(d.y, -airSpeed * 0.8f * dt, airSpeed * 0.8f * dt);
			alt = Mathf.Max(1.6f * S, alt + vy);
			// Pitch is the climb angle of vertical speed against airspeed (at least 1), scaled by
			// 0.8 and clamped to 45 degrees. The floor on dt avoids dividing by zero.
			pitch = Mathf.Clamp(Mathf.Atan2(vy / Mathf.Max(1e-4f, dt), Mathf.Max(1f, airSpeed)) * Mathf.Rad2Deg * 0.8f, -45f, 45f);
		}

		/// <summary>
		/// goal is evaluated again every frame, so a moving target is followed. The loop ends once
		/// within near or after seconds have been spent, and steers with agility 170. Time is added
		/// before the distance check, so a frame that arrives still counts.
		/// </summary>
		IEnumerator FlyTo(Func<Vector3> goal, float speed, float seconds, float near)
		{
			for (float spent = 0f; spent < seconds;)
			{
				spent += Time.deltaTime;
				Vector3 to = goal();
				if ((to - Centre).magnitude < near) break;
				Steer(to, speed, Time.deltaTime, 170f);
				yield return null;
			}
		}

		void Flap(float rate, float amp) { wingOpen = 1f; flapRate = rate; flapAmp = amp; }

		void Wings(float add) { wingAdd[0] = wingAdd[1] = add; }

		void Thud(Vector3 at, float k)
		{
			Vector3 g = OnGround(at);
			Fx3D.DustBlast(g, (1.6f + 1.2f * k) * S);
			Fx.GroundCrack(g, Vector3.up, (2.5f + 2.6f * k) * S, false, false, false);
			Fx.Debris(g, 6 + (int)(6f * k), 6f + 3f * k);
			Fx.Blast(g, (5f + 3f * k) * S, 5f + 3.5f * k);
			ScreenFx.Shake(0.5f + 0.6f * k, 0.25f + 0.1f * k);
		}

		/// <summary>
		/// Segments shorter than 0.01 units (squared 1e-4) are not drawn.
		/// </summary>
		void Streak(Vector3 a, Vector3 b, float width, Color col)
		{
			if ((a - b).sqrMagnitude < 1e-4f) return;
			Fx.Line(a, b, width, col, 0.14f, true);
		}

		/// <summary>
		/// Draws three parallel lines spaced 0.4*S apart, along an axis normal to both the swipe
		/// and bodyRight. A swipe parallel to bodyRight makes that cross product vanish, so up is
		/// used.
		/// </summary>
		void Claws(Vector3 a, Vector3 b, float width)
		{
			Vector3 d = b - a;
			if (d.sqrMagnitude < 1e-4f) return;
			Vector3 side = Vector3.Cross(d.normalized, bodyRight);
			if (side.sqrMagnitude < 1e-4f) side = Vector3.up;
			side = side.normalized * (0.4f * S);
			for (int j = -1; j <= 1; j++) Fx.Line(a + side * j, b + side * j, width, Pal.A(PhPal.FireCore, 0.8f), 0.2f, true);
		}

		void Rush(Vector3 v, float len)
		{
			// Only about 60% of calls draw anything. The streak starts within 4*S of C and trails
			// opposite v for 0.6 to 1.3 times len*S.
			if (v.sqrMagnitude < 1e-6f || UnityEngine.Random.value > 0.6f) return;
			v = v.normalized;
			Vector3 at = C + UnityEngine.Random.insideUnitSphere * (4f * S);
			Fx.Line(at, at - v * (len * S * UnityEngine.Random.Range(0.6f, 1.3f)), 0.2f * S, Pal.A(Color.white, 0.5f), 0.12f, true);
		}

		/// <summary>
		/// Does nothing when there is no rodanSkin.
		/// </summary>
		void Ghost(float life, Color tint) { if (rodanSkin != null) rodanSkin.Ghost(tint, life); }

		void Blaze(Vector3 at, float scale)
		{
			Fx3D.Fireball(at, scale * S, false);
			Fx3D.Embers(at, 14, 2.5f * scale * S, false);
			Fx3D.Flash(at, PhPal.Fire, 14f * scale * S, 4f, 0.2f);
			Fx.Star(at, 2.2f * scale * S, PhPal.FireCore, 0.12f);
		}

		void HeatScar(Vector3 at, float radius)
		{
			Vector3 g = OnGround(at);
			Fx.GroundCrack(g, Vector3.up, radius, true, false, false);
			Fx.Scorch(g, Vector3.up, radius * 0.8f);
		}

		void SonicBoom(Vector3 at, Vector3 dir, float k)
		{
			BoomFx(at, dir, k);
			Fx.Blast(at, 12f * k * S, 9f * k);
		}

		void Struck(Vector3 at, Vector3 dir, float k)
		{
			Fx.Clash(at, dir, true);
			VfxKit.Strike(at, dir, (1.3f + 0.4f * k) * S, PhPal.Fire);
			Fx3D.Sparks(at, dir + Vector3.up, 14, 12f, Color.white, PhPal.Fire, 0.06f);
			Fx3D.Embers(at, 10, 2f * S, false);
			ScreenFx.Shake(0.8f + 0.5f * k, 0.3f);
			ScreenFx.Hitstop(0.08f, 0.05f);
			// hurtT is set as well as the effects, so a strike also marks the body as hurt for
			// 0.3.
			hurtT = 0.3f;
		}

		void SlamFx(Vector3 at, Vector3 dir)
		{
			Vector3 across = Vector3.Cross(Vector3.up, dir);
			// j from -2 to 3 places six crack and dust points from 4.4*S behind to 6.6*S ahead
			// along dir. Crack radius shrinks with distance; j = 3 gives 2.8*S.
			for (int j = -2; j <= 3; j++)
			{
				Vector3 p = OnGround(at + dir * (j * 2.2f * S));
				Fx.GroundCrack(p, Vector3.up, (4f - 0.4f * Mathf.Abs(j)) * S, false, false, false);
				Fx3D.DustPuff(p + Vector3.up * 0.4f, 2.8f * S);
			}
			Fx3D.DustBlast(at, 4f * S);
			Fx.Debris(at, 20, 12f);
			Fx.Blast(at, 11f * S, 12f);
			Fx.Ring(at + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 11f * S, 0.35f, Pal.A(Color.white, 0.6f), true, true);
			// Six rocks are launched sideways along across, mostly forward along dir, and upward
			// at 8 to 13.
			for (int j = 0; j < 6; j++)
				HyRock.Launch(this, at + Vector3.up * 0.5f,
					(across * UnityEngine.Random.Range(-1f, 1f) + dir * UnityEngine.Random.Range(-0.4f, 1f)).normalized * UnityEngine.Random.Range(7f, 12f)
					+ Vector3.up * UnityEngine.Random.Range(8f, 13f), UnityEngine.Random.Range(0.4f, 1f) * S, 90f);
			ScreenFx.Shake(1.8f, 0.6f);
			ScreenFx.Hitstop(0.09f, 0.05f);
		}

		int Smash(Vector3 at, float radius, float dmg, Vector3 vel, bool crater, UnitRef skip)
		{
			// Counts the foes hit, skipping empty units, the dead, skip, and anything held in
			// clutch. The horizontal reach grows by half a titan's size or 0.3 of another unit's;
			// the vertical tolerance is radius plus 4*S, plus 6*S more for Giant units.
			int n = 0;
			for (int i = 0; i < foes.Count; i++)
			{
				UnitRef x = foes[i];
				if (x.unit == null || x.Dead || x == skip || clutch.Contains(x)) continue;
				bool titan = IsTitan(x);
				Vector3 dv = (titan ? Aim(x) : x.Center) - at;
				if (new Vector2(dv.x, dv.z).magnitude > radius + (titan ? 0.5f : 0.3f) * Hydra.SizeOf(x)) continue;
				if (Mathf.Abs(dv.y) > radius + 4f * S + (x.Giant ? 6f * S : 0f)) continue;
				dv.y = 0f;
				dv = dv.sqrMagnitude > 1e-4f ? dv.normalized : fwd;
				// Titans take 60% damage with no knockback. Others get vel plus 7 outward, or none
				// if vel is near zero, and a crater only when asked.
				if (titan) Hurt(x, dmg * 0.6f, Vector3.zero);
				else
				{
					Hurt(x, dmg, vel.sqrMagnitude > 1e-4f ? vel + dv * 7f : Vector3.zero);
					if (crater) Crater.Track(x, Hydra.SizeOf(x));
				}
				n++;
			}
			return n;
		}

		/// <summary>
		/// Returns the distance from p to the nearest point on segment a to b. The projection is
		/// clamped to the ends, and a degenerate segment measures from a.
		/// </summary>
		static float SegDist(Vector3 p, Vector3 a, Vector3 b)
		{
			Vector3 s = b - a;
			float l = s.sqrMagnitude;
			float t = l > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, s) / l) : 0f;
			return (p - (a + s * t)).magnitude;
		}

		float Commit(UnitRef t)
		{
			// The score starts at 0.9, rises for a titan target, a target above 60% health or own
			// health under 40%, and falls when four or more units are within 8*S or the target is
			// under 25%. Random jitter of 0.25 is added, then the result is clamped to 0.6 to 1.6.
			// A full-health titan with no other modifiers scores 1.35, giving 1.1 to 1.6.
			float c = 0.9f;
			if (IsTitan(t)) c += 0.3f;
			if (t.MaxHealth > 1f && t.Health / t.MaxHealth > 0.6f) c += 0.15f;
			if (hp < 0.4f * maxHp) c += 0.2f;
			if (CountIn(pos, 8f * S) >= 4) c -= 0.3f;
			if (t.MaxHealth > 1f && t.Health / t.MaxHealth < 0.25f) c -= 0.25f;
			return Mathf.Clamp(c + UnityEngine.Random.Range(-0.25f, 0.25f), 0.6f, 1.6f);
		}

		void Cry()
		{
			calls.Play(KaijuCue.RodanRoar, BeakTip(), 1.4f, 0.85f);
			beakWant = 1f;
			ScreenFx.Shake(0.5f, 0.7f);
			Fx.Ring(BeakTip(), Fx.Rot(headDir, Vector3.up), 0.5f * S, 9f * S, 0.5f, Pal.A(PhPal.FireCore, 0.4f), true, true);
			Fx3D.Embers(C, 12, 4f * S, false);
		}

		/// <summary>
		/// The phases run in order: a 0.5 second crouch with wings raised, a 0.12 pause, going
		/// aloft with landAt set 24 to 34 seconds ahead, a 0.16 hop, and a ground burst below. Then
		/// a 0.2 downstroke climb, and 1.1 seconds of climbing toward 11*S while speeding toward
		/// 15*S and tucking the legs.
		/// </summary>
		IEnumerator TakeOff()
		{
			IEnumerator e = Over(0.5f, (q, h) =>
			{
				float u = Fx.SS(0f, 1f, q);
				crouch = 1f * u;
				pitch = Mathf.Lerp(32f, 4f, u);
				wingOpen = 0.55f * u;
				Wings(50f * u);
				tailLift = Mathf.Lerp(22f, 5f, u);
				tailSpread = 0.8f * u;
			});
			while (e.MoveNext()) yield return null;
			e = Wait(0.12f);
			while (e.MoveNext()) yield return null;
			aloft = true;
			calls.Play(KaijuCue.Takeoff, C, 1.6f, 0.85f);
			modeSince = Time.time;
			landAt = Time.time + UnityEngine.Random.Range(24f, 34f);
			flapRate = 0f;
			e = Over(0.16f, (q, h) =>
			{
				wingOpen = Mathf.Lerp(0.55f, 1f, q); Wings(Mathf.Lerp(50f, 72f, q)); crouch = 1f - q;
				alt += 5f * S * h; MoveBy(fwd * (4f * S * h)); tuck = 0f; pitch = 10f * q;
			});
			while (e.MoveNext()) yield return null;
			Vector3 g = OnGround(pos);
			Fx3D.DustBlast(g, 4.5f * S);
			Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 16f * S, 0.4f, Pal.A(Color.white, 0.6f), true, true);
			Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 24f * S, 0.7f, Pal.A(Color.white, 0.3f), true, true);
			Fx.Blast(g, 17f * S, 12f);
			Fx3D.Pebbles(g + Vector3.up * 0.2f, Vector3.up, 16, 12f, S);
			Fx.Debris(g, 14, 9f);
			Fx.GroundCrack(g, Vector3.up, 4f * S, false, false, false);
			// Five dust puffs are spread across the body at 3.5*S spacing, from -7*S to 7*S along
			// right.
			for (int i = -2; i <= 2; i++) Fx3D.DustPuff(OnGround(pos + right * (i * 3.5f * S)) + Vector3.up * 0.4f, 3f * S);
			ScreenFx.Shake(1.2f, 0.5f);
			e = Over(0.2f, (q, h) =>
			{
				Wings(Mathf.Lerp(72f, -55f, Fx.SS(0, 1, q))); alt += 14f * S * h; MoveBy(fwd * (8f * S * h)); pitch = 16f;
				Rush(Vector3.up, 5f);
			});
			while (e.MoveNext()) yield return null;
			Wings(0f);
			// flapPhase is set before Flap so the flapping always starts from the same point of
			// the cycle.
			flapPhase = 1.5f * Mathf.PI; Flap(1.7f, 58f);
			airSpeed = 8f * S;
			e = Over(1.1f, (q, h) =>
			{
				alt = Mathf.MoveTowards(alt, 11f * S, 9f * S * h); airSpeed = Mathf.MoveTowards(airSpeed, 15f * S, 14f * S * h);
				MoveBy(fwd * (airSpeed * h)); pitch = 14f * (1f - q); tuck = q; tailSpread = 0.8f - 0.5f * q; tailLift = 0f;
			});
			while (e.MoveNext()) yield return null;
		}

		IEnumerator Land(UnitRef t)
		{
			// The approach point is recomputed each call: 6*S above ground and 10*S from the
			// target's foot, on the side the body is on now. It falls back to home when the unit
			// is gone, and to behind the body when within 1 unit horizontally.
			Func<Vector3> base_ = () =>
			{
				Vector3 foot = (t.unit != null) ? Foot(t) : home;
				Vector3 away = pos - foot;
				away.y = 0f;
				away = away.sqrMagnitude > 1f ? away.normalized : -fwd;
				return new Vector3(foot.x, groundY + 6f * S, foot.z) + away * (10f * S);
			};
			Flap(1.1f, 36f);
			IEnumerator e = FlyTo(base_, 16f * S, 3f, 5f * S);
			while (e.MoveNext()) yield return null;
			// The 0.7 second flare pitches up to 38, brakes airspeed to zero and sinks toward
			// StandH*S. Landing then clears aloft, sets an 8 to 11 second ground stay and thuds.
			e = Over(0.7f, (q, h) =>
			{
				pitch = 38f * Fx.SS(0, 1, q); Flap(2.2f, 44f); Wings(15f); tuck = 1f - q;
				airSpeed = Mathf.MoveTowards(airSpeed, 0f, 26f * S * h);
				MoveBy(fwd * (airSpeed * h)); alt = Mathf.MoveTowards(alt, StandH * S, 9f * S * h);
				tailSpread = 1f; tailLift = -15f; bank = 0f;
			});
			while (e.MoveNext()) yield return null;
			aloft = false; modeSince = Time.time; groundStay = UnityEngine.Random.Range(8f, 11f);
			alt = StandH * S; Thud(pos, 0.5f);
			e = Over(0.45f, (q, h) => { crouch = 0.6f * (1f - q); wingOpen = 1f - q; flapRate = 0f; Wings(15f * (1f - q));
				pitch = Mathf.Lerp(38f, 32f, q); tailLift = Mathf.Lerp(-15f, 22f, q); });
			while (e.MoveNext()) yield return null;
		}

		IEnumerator AirWeave(UnitRef a)
		{
			// The sidestep runs perpendicular to the line from the target, on a random side. sgn
			// matches the yaw swing and bank to whether that side lies along right.
			Vector3 rel = pos - Foot(a);
			rel.y = 0f;
			rel = rel.sqrMagnitude > 1e-4f ? rel.normalized : -fwd;
			Vector3 side = Vector3.Cross(Vector3.up, rel) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
			float sgn = Vector3.Dot(side, right) >= 0f ? 1f : -1f;
			float moved = 0f;
			Ghost(0.3f, Pal.A(Color.white, 0.35f));
			IEnumerator e = Over(0.24f, (q, h) =>
			{
				// Each frame moves only the difference between the curve's offset and the total
				// already moved, so the path follows the curve rather than adding up per-frame
				// steps.
				Vector3 delta = side * (200f * (Mathf.Sin(Mathf.PI * (q - 0.5f)) + 0.5f)) - side * moved;
				moved += Vector3.Dot(delta, side);
				yaw += sgn * 280f * Mathf.Sin(Mathf.PI * (q - 0.5f)) * h;
				alt = Mathf.MoveTowards(alt, 8f * S, 9f * S * h);
				airSpeed = Mathf.MoveTowards(airSpeed, 13f * S, 14f * S * h);
				MoveBy(delta);
				pitch = -10f;
				bank = 55f * sgn * Mathf.Sin(Mathf.PI * (q - 0.5f));
			});
			while (e.MoveNext()) yield return null;
			bank = 0f;
			e = Wait(0.15f);
			while (e.MoveNext()) yield return null;
		}

		void BeakHit(float c, UnitRef main)
		{
			Vector3 tipP = BeakTip();
			// Damage scales by c to the power 1.3, so c 1.25 gives about 1.34 times. At c 1.25 and
			// above the hit also adds hitstop and craters.
			float eff = Mathf.Pow(c, 1.3f);
			Fx.Clash(tipP, headDir, c >= 1.25f);
			Fx3D.Sparks(tipP, headDir + Vector3.up, 8, 9f, Color.white, PhPal.Fire, 0.05f);
			ScreenFx.Shake(0.3f + 0.4f * c, 0.15f);
			if (c >= 1.25f) ScreenFx.Hitstop(0.06f, 0.05f);
			for (int i = 0; i < foes.Count; i++)
			{
				UnitRef x = foes[i];
				if (x.unit == null || x.Dead) continue;
				bool titan = IsTitan(x);
				// Titans are reached within 5*S but only when they are main. Other units are
				// reached within a radius that grows with c and their size.
				if ((Aim(x) - tipP).magnitude > (titan ? 5f * S : (1.8f + 0.6f * c) * S + 0.3f * Hydra.SizeOf(x))) continue;
				if (titan && x != main) continue;
				Hurt(x, (titan ? 240f + 0.02f * x.MaxHealth : 230f) * eff, titan ? Vector3.zero : headDir * (7f + 5f * c) + Vector3.up * (6f + 4f * c));
				if (!titan && c >= 1.25f) Crater.Track(x, Hydra.SizeOf(x));
			}
		}

		void WingHit(int side, float c, UnitRef main, Vector3 going)
		{
			float eff = Mathf.Pow(c, 1.3f);
			// The wing is the segment from elbow to wing tip; dust and blast appear at 60% along
			// it, projected to the ground.
			Vector3 a = elbow[side], b = wingTip[side];
			Fx3D.DustBlast(OnGround(Vector3.Lerp(a, b, 0.6f)), (1.5f + 1.5f * c) * S);
			Fx.Blast(OnGround(Vector3.Lerp(a, b, 0.6f)), 8f * S, 4f + 4f * c);
			ScreenFx.Shake(0.4f + 0.5f * c, 0.2f);
			if (c >= 1.25f) ScreenFx.Hitstop(0.06f, 0.05f);
			// going is flattened so knockback is horizontal plus a separate upward part.
			going.y = 0f;
			for (int i = 0; i < foes.Count; i++)
			{
				UnitRef x = foes[i];
				if (x.unit == null || x.Dead) continue;
				bool titan = IsTitan(x);
				if (SegDist(Aim(x), a, b) > (titan ? 4.5f * S : 2.4f * S + 0.3f * Hydra.SizeOf(x))) continue;
				if (titan && x != main) continue;
				{
					Fx.Clash(Aim(x), going, titan);
					calls.Play(KaijuCue.Smack, Aim(x), 0.28f, 0.85f);
				}
				Hurt(x, (titan ? 260f + 0.02f * x.MaxHealth : 210f) * eff,
					titan ? Vector3.zero : going * (12f + 6f * c) + Vector3.up * (6f + 3f * c));
			}
		}

		void TalonHit(Vector3 at, UnitRef main, float dmg, float c)
		{
			// The stomp sound plays only when alt is below S, near the ground.
			if (alt < S) calls.Play(KaijuCue.Stomp, at, 0.6f, 0.85f);
			float eff = Mathf.Pow(c, 1.3f);
			Fx.Clash(at, -bodyUp, c >= 1.25f);
			Fx3D.Sparks(at, Vector3.up, 8 + (int)(6f * c), 10f, Color.white, PhPal.Fire, 0.05f);
			ScreenFx.Shake(0.3f + 0.5f * c, 0.15f);
			for (int i = 0; i < foes.Count; i++)
			{
				UnitRef x = foes[i];
				if (x.unit == null || x.Dead) continue;
				bool titan = IsTitan(x);
				if ((Aim(x) - at).magnitude > (titan ? 5f * S : 2.4f * S + 0.3f * Hydra.SizeOf(x))) continue;
				if (titan && x != main) continue;
				Hurt(x, (titan ? dmg + 0.02f * x.MaxHealth : dmg) * eff,
					titan ? Vector3.zero : fwd * (6f + 4f * c) + Vector3.down * 4f + UnityEngine.Random.insideUnitSphere * 3f);
			}
		}

		IEnumerator FireRing(Vector3 c, UnitRef main)
		{
			// The ring expands from 2*S to 14*S at 30*S per second, about 0.4 seconds. done holds
			// unit ids, so each foe is hit at most once.
			HashSet<int> done = new HashSet<int>();
			Quaternion rot = Fx.Rot(Vector3.up, Vector3.forward);
			float r = 2f * S, max = 14f * S, fxT = 0f;
			Blaze(c + Vector3.up * S, 1.2f);
			Fx.Ring(c + Vector3.up * 0.5f, rot, 1f * S, max, 0.42f, Pal.A(PhPal.Fire, 0.9f), true, false);
			Fx.Ring(c + Vector3.up * 0.8f, rot, 0.5f * S, max * 0.9f, 0.42f, Pal.A(PhPal.FireCore, 0.7f), true, true);
			ScreenFx.Shake(1f, 0.4f);
			while (r < max)
			{
				float dt = Time.deltaTime;
				r += 30f * S * dt;
				fxT -= dt;
				// Every 0.04 seconds, five random points on the current radius get embers; two
				// also get scars and one a fireball.
				if (fxT <= 0f)
				{
					fxT = 0.04f;
					for (int i = 0; i < 5; i++)
					{
						Vector3 p = OnGround(c + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * r);
						Fx3D.Embers(p + Vector3.up * 0.5f, 3, 1.2f * S, false);
						if (i < 2) HeatScar(p, 1.6f * S);
						if (i == 0) Fx3D.Fireball(p + Vector3.up * S, 0.8f * S, false);
					}
				}
				for (int i = 0; i < foes.Count; i++)
				{
					UnitRef x = foes[i];
					if (x.unit == null || x.Dead || done.Contains(x.id)) continue;
					if (!Reachable(x)) continue;
					Vector3 dv = Foot(x) - c;
					dv.y = 0f;
					// Giant units are reached when 3*S closer than their foot distance.
					if (dv.magnitude - (x.Giant ? 3f * S : 0f) > r) continue;
					done.Add(x.id);
					Vector3 out_ = dv.sqrMagnitude > 1e-4f ? dv.normalized : fwd;
					if (!IsTitan(x))
					{
						Hurt(x, 280f, Vector3.up * 24f + out_ * 5f);
						Crater.Track(x, Hydra.SizeOf(x));
						HyFall.Smolder(x, 1.5f, BlastKind.Fire);
					}
					else
					{
						// Wins picks strong or weak results for a titan: a bigger blaze, a larger
						// Share and a harder shove when it returns true.
						bool on = Wins(x);
						Blaze(Aim(x), on ? 1.6f : 0.8f);
						Fx.Clash(Aim(x), out_, true);
						Share(x, on ? 0.15f : 0.05f);
						Shove(x, out_, (on ? 13f : 4f) * S, on ? 0.9f : 0.5f, false, !on);
					}
				}
				yield return null;
			}
		}
	}
}
