/*
 * Runs the mech's close-range and clash attacks as coroutines, each split into timed phases. Each
 * phase hands a helper object's step method to Over and pumps the returned enumerator inline, so
 * the phases play one after another across frames. The helper objects (Cyclone, StompStep,
 * DecoyScope, StormScope, SwipeStep) carry per-attack values between phases, while fields such as
 * carry, clashing, headBusy and decoy are shared with the rest of the class. StormClash may hand
 * off to StormFire when no beam arrives.
 */
namespace FennoVio;

using System.Collections;
using UnityEngine;

internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
{
	/// <summary>
	/// Titan targets go to ThrowTitan instead. Otherwise it grabs nearby non-titan foes up to a
	/// cap, whirls them, then flings them outward in a spread of directions.
	/// </summary>
	IEnumerator SpinningThrow(UnitRef t)
	{
		IEnumerator run;
		Sfx.MechSound(MechCue.RocketGrab, chest, 1f);
		lastThrow = Time.time;
		Say("We'll hit 'em where it hurts!", 0);
		var titan = IsTitan(t);
		var whirl = new Cyclone { owner = this, t = t, titan = titan };
		run = Over(0.35f, whirl.Gather);
		while (run.MoveNext()) yield return null;
		if (titan)
		{
			run = ThrowTitan(t);
			while (run.MoveNext()) yield return null;
			yield break;
		}
		// Each working arm adds 4 to the cap, and the total is limited to 7. Two arms give 8,
		// clamped to 7; one arm gives 4; no arms give 0, so nothing is grabbed and the mech lets
		// go.
		var cap = Mathf.Min(7, (ArmOk(0) ? 4 : 0) + (ArmOk(1) ? 4 : 0));
		for (var i = 0; i < foes.Count && carry.Count < cap; i++)
		{
			var f = foes[i];
			if (!f.unit || f.Dead || IsTitan(f)) continue;
			// Reach grows with foe size: with S = 1 and size 2, the range is 3.6 + 0.6 = 4.2.
			var range = 3.6f * S + 0.3f * Hydra.SizeOf(f);
			// A foe is skipped only when it is out of reach of both hands.
			if ((f.Center - handPos[0]).magnitude > range && (f.Center - handPos[1]).magnitude > range) continue;
			carry.Add(f);
			Hurt(f, 60f, Vector3.zero);
		}
		if (carry.Count == 0)
		{
			run = Over(0.3f, whirl.LetGo);
			while (run.MoveNext()) yield return null;
			yield break;
		}
		Fx3D.DustBlast(OnGround(pos), 3f * S);
		Fx.Blast(OnGround(pos), 9f * S, 6f);
		crouch = 0f;
		lean = 0f;
		whirl.l0 = handPos[0];
		whirl.l1 = handPos[1];
		run = Over(1.25f, whirl.Whirl);
		while (run.MoveNext()) yield return null;
		// A random start angle is advanced by 360/count ± 20 per unit, so 4 carried units land
		// roughly 90° apart. Units that are gone are skipped without advancing the angle.
		var ang = Random.Range(0f, 360f);
		for (var i = 0; i < carry.Count; i++)
		{
			var u = carry[i];
			if (!u.unit) continue;
			ang += 360f / carry.Count + Random.Range(-20f, 20f);
			var dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
			Hurt(u, 240f, Vector3.zero);
			Hydra.Fling(u, dir * 34f + Vector3.up * 8f);
			Crater.Track(u, Hydra.SizeOf(u));
			Fx.Line(chest, chest + dir * (14f * S), 0.7f * S, Pal.A(Color.white, 0.5f), 0.25f, true);
		}
		// Emptying carry here keeps the cap check on the next throw starting from zero.
		carry.Clear();
		Fx.Ring(chest, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 14f * S, 0.3f, Pal.A(Color.white, 0.6f), true, true);
		ScreenFx.Shake(0.9f, 0.3f);
		run = Over(0.6f, whirl.Descend);
		while (run.MoveNext()) yield return null;
		air = 0f;
		Thud(pos, 1.6f);
		run = Over(0.35f, whirl.Settle);
		while (run.MoveNext()) yield return null;
	}

	IEnumerator Stomp(int leg, UnitRef t)
	{
		IEnumerator run;
		var sg = leg == 0 ? -1f : 1f;
		// Tempo is read once, so the cooldown and all three phases scale by the same factor.
		var tempo = Tempo;
		nextStrikeAt = Time.time + 1.5f * tempo;
		var stomp = new StompStep { owner = this, t = t, leg = leg, sg = sg };
		run = Over(0.3f * tempo, stomp.Raise);
		while (run.MoveNext()) yield return null;
		// The foot aims at the target's foot on the horizontal plane, but lands at most 4.2*S from
		// the body and is then snapped to the ground.
		var g = Foot(t) - pos;
		g.y = 0f;
		g = OnGround(pos + Vector3.ClampMagnitude(g, 4.2f * S));
		stomp.up0 = footPos[leg];
		stomp.g = g;
		run = Over(0.1f * tempo, stomp.Drop);
		while (run.MoveNext()) yield return null;
		Thud(g, 1.6f);
		Smash(g, 3.2f * S, 300f, Vector3.up * 11f, true, t);
		// An extra 300 damage applies only if the target's foot is within 6*S (giant) or 3.2*S of
		// the impact. Titans get no upward push.
		if (t.unit && !t.Dead && Hydra.Flat(Foot(t), g) < (t.Giant ? 6f : 3.2f) * S)
			Hurt(t, 300f, IsTitan(t) ? Vector3.zero : Vector3.up * 10f);
		run = Over(0.35f * tempo, stomp.Recover);
		while (run.MoveNext()) yield return null;
		legs[leg].set = false;
		boosted = false;
	}

	/// <summary>
	/// Each available part (head, an arm, the cannons) costs 16.6 when Spend succeeds. q counts the
	/// parts paid for, and zero parts cancels the clash.
	/// </summary>
	IEnumerator StormClash(UnitRef att)
	{
		IEnumerator run;
		clashing = true;
		lastStorm = Time.time;
		Say("Give me power, Kiryu!", 1);
		var q = 0;
		var m = false;
		var a = false;
		var g = false;
		if (HeadOk && Spend(16.6f)) { m = true; q++; }
		if (AnyMechArm && Spend(16.6f)) { a = true; q++; }
		if (CannonsFree && Spend(16.6f)) { g = true; q++; }
		if (q == 0) { clashing = false; yield break; }
		BladesIn();
		StormHold(g);
		var t = 0f;
		// Charges for up to 7 seconds while waiting for a beam. The decoy stays midway between the
		// chest front and the beam source, the pose ramps in over 0.5 s and the glow over 2 s.
		while (!beamSeen && t < 7f && att.unit && !att.Dead)
		{
			t += Time.deltaTime;
			decoy = Vector3.Lerp(chestFront, beamFrom, 0.5f);
			StormPose(decoy, m, a, g, Mathf.Clamp01(t / 0.5f));
			StormGlow(m, a, g, Mathf.Clamp01(t / 2f));
			yield return null;
		}
		// If no beam came, the stored charge is released as a StormFire at the attacker, provided
		// it is still alive.
		if (!beamSeen)
		{
			clashing = false;
			if (att.unit && !att.Dead)
			{
				run = StormFire(att, m, a, g, q);
				while (run.MoveNext()) yield return null;
			}
			yield break;
		}
		if (g) Sfx.MechSound(MechCue.Cannon, (muzzle[0] + muzzle[1]) * 0.5f, 1f);
		// The bias passed to Wins is 0.09*(q-2): -0.09 for one part, 0 for two, +0.09 for three.
		var win = Wins(att, 0.09f * (q - 2));
		var hold = new DecoyScope { mech = this, win = win, m = m, a = a, g = g, k = 0.5f };
		Fx.Ring(decoy, Fx.Rot(Vector3.up, Vector3.forward), S * 1.0f, S * 16f, 0.4f, Pal.A(Color.white, 0.7f), true, true);
		ScreenFx.Hitstop(0.12f, 0.05f);
		run = Over(1f, hold.Hold);
		while (run.MoveNext()) yield return null;
		hold.k0 = hold.k;
		run = Over(0.18f, hold.Resolve);
		while (run.MoveNext()) yield return null;
		var c2 = win ? beamFrom : chestFront;
		var away = Foot(att) - pos;
		away.y = 0f;
		// Falls back to fwd when the attacker's foot is almost directly at pos, which avoids
		// normalizing a near-zero vector.
		away = away.sqrMagnitude > 0.0001f ? away.normalized : fwd;
		decoy = c2;
		if (m) Sfx.MechSound(MechCue.BeamImpact, c2, 1f);
		Blast(c2, 4.5f, win ? MePal.Beam : beamCol);
		for (var i = 0; i < 3; i++) Fx.Ring(c2, i == 1 ? Fx.Rot(away, Vector3.up) : Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * S, (14f + 6f * i) * S, 0.35f + 0.1f * i, Pal.A(Color.white, 0.8f - 0.2f * i), true, true);
		for (var i = 0; i < 8; i++)
		{
			Fx3D.Fireball(c2 + UnityEngine.Random.insideUnitSphere * (5f * S), 2f * S, false);
		}
		Fx3D.Flash(c2, Color.white, 60f * S, 8f, 0.35f);
		ScreenFx.Shake(3f, 0.8f);
		ScreenFx.Hitstop(0.16f, 0.05f);
		StormEnd();
		mouthOpen = 0;
		headBusy = false;
		armW[0] = armW[1] = 0;
		invulnUntil = Time.time + 1.6f;
		if (win)
		{
			Share(att, 0.18f);
			Floor(att, away, 12f);
			run = Over(0.5f, hold.Recover);
			while (run.MoveNext()) yield return null;
			clashing = false;
			yield break;
		}
		// On a loss, clashing is cleared before Down runs, so the knockdown plays out of clash
		// state.
		LoseShare(0.18f);
		run = Wait(0.3f);
		while (run.MoveNext()) yield return null;
		clashing = false;
		run = Down(-away, 1.6f, false);
		while (run.MoveNext()) yield return null;
	}

	/// <summary>
	/// Scales with n parts: n = 3 gives damage 330 over radius 8.8*S.
	/// </summary>
	IEnumerator StormFire(UnitRef t, bool m, bool a, bool g, int n)
	{
		IEnumerator run;
		StormHold(g);
		// With no target unit, it aims 20*S ahead of the chest.
		var at = t.unit ? Aim(t) : chest + fwd * (20f * S);
		var storm = new StormScope { mech = this, t = t, at = at, m = m, a = a, g = g };
		run = Over(0.6f, storm.WindUp);
		while (run.MoveNext()) yield return null;
		if (m || g)
		{
			Fx.Ring(chestFront, Fx.Rot(fwd, Vector3.up), 1f * S, 9f * S, 0.25f, Pal.A(MePal.BeamCore, 0.7f), true, true);
			ScreenFx.Shake(0.8f + 0.3f * n, 0.4f);
		}
		if (g) Sfx.MechSound(MechCue.Cannon, (muzzle[0] + muzzle[1]) * 0.5f, 1f);
		run = Over(1.2f, storm.Fire);
		while (run.MoveNext()) yield return null;
		// The impact point is read back from the scope after Fire, so the effects use its final
		// value.
		at = storm.at;
		if (m) Sfx.MechSound(MechCue.BeamImpact, at, 1f);
		Blast(at, 1.5f + 0.7f * n, MePal.Beam);
		for (var i = 0; i < n; i++)
		{
			Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), S * (1f + i), S * (7f + 4f * i), 0.3f + 0.1f * i, Pal.A(MePal.Beam, 0.7f - 0.15f * i), true, true);
		}
		var g2 = OnGround(at);
		// Ground cracks and debris appear only when the impact is within 4*S of the ground.
		if (at.y - g2.y < 4 * S)
		{
			Fx.GroundCrack(g2, Vector3.up, S * (3f + 1.5f * n), true, false, false);
			Fx.Debris(g2, 8 + 4 * n, 9f);
		}
		Smash(at, (4f + 1.6f * n) * S, 110f * n, Vector3.up * 10f, true, null);
		if (t.unit && !t.Dead && IsTitan(t) && (Aim(t) - at).magnitude < 7 * S) Share(t, 0.03f * n);
		StormEnd();
		run = Over(0.4f, storm.Recover);
		while (run.MoveNext()) yield return null;
		headBusy = false;
	}

	IEnumerator Swipe(UnitRef t, int side, bool hit)
	{
		IEnumerator run;
		// Falls back to the other arm, and does nothing if neither arm works.
		if (!ArmOk(side)) side = 1 - side;
		if (!ArmOk(side)) yield break;
		var sg = side == 0 ? -1f : 1f;
		var swipe = new SwipeStep { owner = this, t = t, side = side, sg = sg };
		run = Over(0.16f, swipe.Cock);
		while (run.MoveNext()) yield return null;
		swipe.last = handPos[side];
		run = Over(0.12f, swipe.Rake);
		while (run.MoveNext()) yield return null;
		// A hit strikes at the target. A miss draws a streak across the hand's path instead.
		if (hit) Struck(Aim(t), fwd, 2f);
		else Fx.Line(handPos[side] - right * (sg * 4f * S), handPos[side] + right * (sg * 2f * S), 1.5f * S, Pal.A(Color.white, 0.5f), 0.2f, true);
		run = Over(0.12f, swipe.Recover);
		while (run.MoveNext()) yield return null;
	}
}
