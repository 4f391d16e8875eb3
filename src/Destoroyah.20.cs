namespace FennoVio;

using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
{
	private IEnumerator Down(Vector3 away, float seconds)
	{
		downT = seconds;
		// Crash-dive: when aloft, the whole body falls and its own weight blasts the ground.
		if(Airborne && !carriedFly && form == DeForm.Grounded)
		{
			OnGround(pos + away * (6 * S));
			// Starts 30*S above ground whatever the current height; k*k makes the fall speed up,
			// covering a quarter of the drop by k=0.5.
			yield return Over(0.7f, (_, k) => pos.y = Mathf.Lerp(GroundPos.y + 30 * S,
				GroundPos.y + 0.2f, k * k));
			aloft = false;
			Fx3D.DustBlast(GroundPos, 4 * S * Titans.Smoke);
			KaijuWorld.Hit(GroundPos, 5 * S, 30, Vector3.down, Harm.Blunt, Blow.Crush);
			ScreenFx.ShakeAt(Chest, 1.2f, 0.4f);
		}
		// A dot of exactly zero counts as the right side.
		float side = Vector3.Dot(away, Right) >= 0 ? 1 : -1;
		float flyAlt = form == DeForm.Flying ? 3 * S : RestAlt * 0.45f;
		yield return Over(0.4f, (_, k) =>
		{
			pitch = Mathf.Lerp(3, -13, K.Ease(k)) * DegToRad;
			tailSwing = Mathf.Lerp(0, -12 * side, K.Ease(k)) * DegToRad;
			twist = Mathf.Lerp(-10 * side, 0, K.Ease(k)) * DegToRad;
			if(form == DeForm.Flying) pos.y = Mathf.Lerp(pos.y, GroundPos.y + flyAlt, k * 4 * Time.deltaTime);
		});
		if(form == DeForm.Grounded)
		{
			Fx3D.DustBlast(GroundPos, 3 * S * Titans.Smoke);
			Sfx.Cue(KaijuCue.Stomp, GroundPos, 0.9f);
		}
		Cry(0.8f);
		// The first phase takes 0.4s, so this fills out the rest of seconds; e.g. 1s leaves 0.6s,
		// while under 0.6s the 0.2 floor makes the move overrun.
		yield return Over(Mathf.Max(0.2f, seconds - 0.4f), (_, k) =>
		{
			tailSwing = Mathf.Lerp(-12 * side, -5 * side, K.Ease(k)) * DegToRad;
			if(form == DeForm.Flying) pos.y = Mathf.Lerp(pos.y, GroundPos.y + flyAlt, 5 * Time.deltaTime);
		});
		ResetFeet();
	}

	// ===== Energy predation: the long, helpless moment =====================
	private IEnumerator EnergyPredation(UnitRef t)
	{
		Use("predation");
		// Use runs before this check, so it happens even when the move aborts.
		if(!PincerUp) yield break;
		Vector3 c0 = Aim(t);
		float ps = Random.value < 0.5f ? -1 : 1;
		yield return Over(0.5f, (_, k) =>
		{
			pitch = Mathf.Lerp(PG.pitch, -10, k) * DegToRad;
			twist = ps * Mathf.Lerp(PG.twist, -14, k) * DegToRad;
		});
		yield return Over(0.22f, (_, k) =>
		{
			Vector3 seek = Vector3.Lerp(c0, Aim(t), K.OutQ(k));
			yaw = Turn(yaw, Atan2Deg(Right.x * (seek - pincerBase).x + Fwd.x * (seek - pincerBase).z,
				Right.z * (seek - pincerBase).x + Fwd.z * (seek - pincerBase).z), 3 * Time.deltaTime * 60);
			LookAtCarry(seek);
			SwingArmToward(seek);
		});
		twist = tailSwing = 0;
		// the wager has teeth: by the time the grip lands, the subject may have slipped free
		if(!Alive(t) || (PincerTip - Aim(t)).magnitude > KaijuOps.Girth(t) + 10 * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
		bool win = Wins(t);
		GripStart(t, GripBy.Pincer, win ? 0.55f : 1);
		Vector3 hold = Aim(t) + Vector3.up * (KaijuOps.Girth(t) * 0.2f);
		Sfx.Cue(KaijuCue.Smack, PincerTip, 1); calls.Play(KaijuCue.DesGrowl, Chest, 1f, 0.9f);
		// A win holds 1.8s; a loss breaks free after a random 0.6 to 1s.
		float length = win ? 1.8f : Random.Range(0.6f, 1f);
		float drained = 0;
		yield return Over(length, (dt, k) =>
		{
			yaw = Turn(yaw, Atan2Deg(Right.x * (Aim(t) - pincerBase).x + Fwd.x * (Aim(t) - pincerBase).z,
				Right.z * (Aim(t) - pincerBase).x + Fwd.z * (Aim(t) - pincerBase).z), 3 * Time.deltaTime * 60);
			LookAtCarry(Aim(t)); SwingArmToward(Aim(t));
			pitch = Mathf.Lerp(pitch * RadToDeg, -8, dt * 3) * DegToRad;
			// Drain accrues fractionally and fires one SapBeam per whole unit, carrying the
			// remainder; e.g. drained 2.7 fires two beams and keeps 0.7.
			drained += 30 * Health.Max(t) * dt;
			if(drained >= 1)
			{
				int whole = (int)drained; drained -= whole;
				for(int i = 0; i < whole; i++) KaijuAid.SapBeam(t);
			}
		});
		if(!win) // the subject broke free mid-feed
		{
			GripEnd(Flat(Aim(t) - pos) * (3 * S), false, 0.5f); Recoil(-Flat(Aim(t) - pos), 0.5f);
			tailWhip = 1; yield return Countered(t, 0.08f);
			yield break;
		}
		for(int i = 0; i < 3; i++) KaijuAid.SapBeam(t);
		GripEnd(Flat(Foot(t) - pos) * 3, false, 0.5f); KaijuAid.Hinder(t, 1.5f); // spent: slowed
		Fx.Ring(Chest, Fx.Rot(Vector3.up, Vector3.forward), 1 * S, 10 * S, 0.4f, Pal.A(DePal.Violet, 0.5f), true, true);
		yield return Over(0.4f, (_, k) => { pitch = Mathf.Lerp(PG.pitch, 0, K.Ease(k)) * DegToRad;
			twist = Mathf.Lerp(PG.twist, 0, K.Ease(k)) * DegToRad; });
	}

	// ===== Executioner's tail: close with each lash, the strike that ends it =
	private IEnumerator ExecutionersTail(UnitRef t)
	{
		Use("exectail");
		if(!PincerUp) yield break;
		// Subjects with a bio are slammed and dropped; others are spun and flung.
		bool replay = t.bio != null;
		Vector3 c = Aim(t);
		float xs = Random.value < 0.5f ? -1 : 1;
		yield return Over(0.55f, (_, k) =>
		{
			yaw = Turn(yaw, Atan2Deg(Right.x * (c - pincerBase).x + Fwd.x * (c - pincerBase).z,
				Right.z * (c - pincerBase).x + Fwd.z * (c - pincerBase).z), 4 * Time.deltaTime * 60);
			// The aim point chases the subject faster as the wind-up goes on.
			c = Vector3.Lerp(c, Aim(t), 0.12f * k);
			LookAtCarry(c); SwingArmToward(c);
			pitch = Mathf.Lerp(6, -12, k) * DegToRad;
			twist = -xs * Mathf.Lerp(8, 24, k) * DegToRad;
		});
		yield return Over(0.24f, (_, k) =>
		{
			pitch = Mathf.Lerp(-12, -7, k) * DegToRad; twist = -xs * Mathf.Lerp(24, 14, k) * DegToRad;
		});
		twist = tailSwing = 0;
		if(!Alive(t) || (PincerTip - Aim(t)).magnitude > KaijuOps.Girth(t) + 10 * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
		bool win = Wins(t);
		GripStart(t, GripBy.Pincer, win ? 0.35f : 1); Sfx.Cue(KaijuCue.Smack, PincerTip, 1);
		float girth = KaijuOps.Girth(t);
		Vector3 c0 = Foot(t);
		if(!win)
		{
			Vector3 c1 = Aim(t);
			yield return Over(0.75f, (_, k) => { pitch = Mathf.Lerp(-7, 8, K.Ease(k)) * DegToRad; });
			Vector3 k0 = Flat(Aim(t) - PincerTip);
			GripEnd(k0 * (4 * S), false, 0.5f); Recoil(-k0, 0.8f); tailWhip = 1;
			Fx3D.Sparks(PincerTip, -k0, PartN, 9 * S, DePal.BladeHot, DePal.Sheath, 0.1f * S);
			yield return Countered(t, 0.12f);
			yield break;
		}
		Roar(Chest, 0.9f, false);
		Vector3 c0r = Aim(t);
		yield return Over(0.35f, (_, k) => { bodyRot -= Snap((Atan2Deg(c0r.x - pos.x, c0r.z - pos.z) - Din(yaw)) / RadToDeg * S) * Time.deltaTime; });
		// The grip can drop during the turn; stop rather than move a subject no longer held.
		if(!GripOn) yield break;
		if(replay)
		{
			// lift them off to one side and slam them into the ground
			Vector3 side = Right * (Random.value < 0.5f ? -1f : 1f);
			Vector3 start = OnGround(c0);
			yield return Over(1.3f, (_, k) =>
			{
				gripC = Vector3.Lerp(start, start + side * (6 * S), K.Ease(k))
					+ Vector3.up * (girth * 0.5f + 10 * S * Mathf.Sin(k * Mathf.PI));
			});
			GripEnd(side * 6, true, 0.6f);
			Share(t, 0.17f);
			Fx3D.DustBlast(Foot(t), 5 * S * Titans.Smoke);
			ScreenFx.ShakeAt(Chest, 1.4f, 0.4f);
			yield break;
		}
		// the kill: spin them round and let go mid-spin
		float y0 = yaw, swing = Random.value < 0.5f ? -1f : 1f;
		// Spin radius grows with girth; e.g. S=1, girth 10 gives 22.
		float R = 14 * S + girth * 0.8f;
		Vector3 lastWant = gripC;
		yield return Over(1.5f, (dt, k) =>
		{
			float ea = K.OutQ(k);
			if(Flash) LookAtCarry(Aim(t)); else for(int pass = 0; pass < 3; pass++)
				KaijuReach.Aim(info, arm, KA.Right, KA.Up, PG.clavicle, Foot(t) + Up * (girth * 0.3f * (1 - ea)) - Chest, 0);
			// Spin angle in degrees from y0: at k=1 it is +680 when swing is 1 but -200 when swing
			// is -1, so the two directions differ in reach.
			Vector3 side = Rot(Vector3.right, Vector3.up * ((y0 + (k * 440 + swing * k * k * 240) * swing) * DegToRad));
			// Follow rate rises from 0.12 to 0.37 per frame as the ease grows, so the hold drifts
			// wide early and tracks tightly late.
			gripC = Lerp(gripC, Chest + side * R + Up * (1.5f * S + girth * 0.2f * ea), 0.12f + 0.25f * ea);
			pitch = Mathf.Lerp(pitch * RadToDeg, 18, ea) * DegToRad;
		});
		// Release direction is wherever the held subject sits at the end of the spin.
		Vector3 throwDir = Flat(gripC - pos);
		GripEnd(throwDir * (8 * S) + Vector3.up * (4 * S), false, 0.9f);
		Share(t, 0.17f);
		Flung.Send(t, throwDir, 40 * S, 10 * S, 1.2f); Recoil(-throwDir, 0.5f); tailWhip = 1;
		ScreenFx.ShakeAt(Chest, 1, growFromBud);
		yield return Over(0.55f, (_, k) => { pitch = Mathf.Lerp(18, PG.pitch, K.Ease(k)) * DegToRad; });
	}

	// ===== Extinction: it walks off the end of the world =====================
	private IEnumerator Extinction(UnitRef by)
	{
		Combat.TryCinematic(4.5f);
		KaijuMusic.Moment(by != null ? by : u, false);
		// With no attacker unit, aim at a point 20*S ahead of the chest.
		Vector3 at = by != null && by.unit != null ? Aim(by) : Chest + Fwd * (20 * S);
		if(Airborne && !carriedFly && form == DeForm.Grounded)
		{
			yield return Over(0.9f, (_, k) => pos.y = Mathf.Lerp(GroundPos.y + 30 * S,
				GroundPos.y + 0.2f, k * k));
			aloft = false;
			Fx3D.DustBlast(GroundPos, 4 * S * Titans.Smoke);
			ScreenFx.ShakeAt(Chest, 1.2f, 0.4f);
		}
		Roar(Chest, 1, true);
		yield return Over(1.6f, (_, k) =>
		{
			pitch = Mathf.Lerp(0, 20, K.Ease(k)) * DegToRad;
			neck = Deg(18, k);
			jawRot = Deg(0, PG.mix * (1 - k) + k); target = Aim() + Up * (18 * S);
			if(Random.value < 0.3f)
				Fx3D.Sparks(Mouth, Fwd + Up, 4, 1 + 3 * k, DePal.AbyssCore, Harm.Ash, 0.07f);
		});
		Fx3D.Flash(Chest, DePal.Violet, 80 * S * Mathf.Max(0.4f, Girth01), 7, 0.8f);
		ScreenFx.Wash(DePal.VioletDeep, 0.35f, 0.05f, 0.6f, 1.2f);
		ScreenFx.ShakeAt(Chest, 1.4f, 0.6f);
		yield return Over(1.8f, (dt, k) =>
		{
			if(k < 0.5f) stepLen += 70 * Mathf.SmoothStep(0.3f, 1.8f, Mathf.PingPong(Time.time + u.seed, 1)) * dt;
			else
			{
				pitch = Mathf.Lerp(20, 2, K.OutQ(k)) * DegToRad;
				neck = Deg((1 - k) * 5);
				// Shuffle scale falls from 8.25 at k=0.5 to zero at k=1, so the stagger dies out.
				float s = (1 - k) * 16.5f; pos += new Vector3(Swing(1.02f) - Swing(0.5f), 0, Swing(1.3f) - Swing(1.7f)) * s * S;
			}
		});
		Dissolve(1.4f);
		// Pairs with the TryCinematic call at the start.
		Combat.CinematicDone();
		yield return Wait(1);
	}
}
