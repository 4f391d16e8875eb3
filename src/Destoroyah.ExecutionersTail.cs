/*
 * Coroutines for a knockdown reaction, two pincer-grip attacks and a death sequence, each built by
 * stepping nested Over or Wait enumerators inline with yield return null, so every phase advances
 * one frame at a time inside the outer coroutine. The lambdas and helper objects write shared pose
 * fields such as pitchAdd, tailSwing, twist, alt and jawWant from inside those phases. Both grip
 * attacks run approach and wind phases, then abort on a reach, freedom or take check, then let
 * Wins choose between a countered escape and the full move.
 */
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
		// The time splits into an optional 0.7 s crash-dive, a 0.4 s lurch and a remainder of at
		// least 0.2 s; seconds 1.0 leaves 0.6 s, while seconds 0.5 still runs 0.2 s.
		downT = seconds;
		// Crash-dive: when aloft, the whole body falls and its own weight blasts the ground.
		if(Airborne && !carriedFly && form == DeForm.Perfect)
		{
			OnGround(pos + away * (6 * S));
			// The k*k curve makes the fall start slow and speed up; at k = 0.5 altitude is about
			// 75% of 30*S.
			for (var sub = Over(0.7f, (k, _) => alt = altWant = Mathf.Lerp(30 * S, 0.2f, k * k)); sub.MoveNext();) yield return null;
			aloft = false;
			Fx3D.DustBlast(GroundPos, 4 * S * Titans.Smoke);
			KaijuWorld.Hit(GroundPos, 5 * S, 30, Vector3.down, Harm.Blunt, Blow.Crush);
			ScreenFx.ShakeAt(Chest, 1.2f, 0.4f);
		}
		// A sideways push with a dot of exactly 0 counts as right, so side is never zero and
		// always mirrors the swing and twist.
		float side = Vector3.Dot(away, Right) >= 0 ? 1 : -1;
		float flyAlt = form == DeForm.Flying ? 3 * S : RestAlt * 0.45f;
		for (var sub = Over(0.4f, (k, dt) =>
		{
			pitchAdd = Mathf.Lerp(3, -13, Fx.SS(0f, 1f, k));
			tailSwing = Mathf.Lerp(0, -12 * side, Fx.SS(0f, 1f, k));
			twist = Mathf.Lerp(-10 * side, 0, Fx.SS(0f, 1f, k));
			// The blend weight grows with k and scales with frame time, so the altitude eases
			// harder toward flyAlt as the phase ends.
			if(form == DeForm.Flying) alt = Mathf.Lerp(alt, flyAlt, k * 4 * dt);
		}); sub.MoveNext();) yield return null;
		if(form == DeForm.Perfect)
		{
			Fx3D.DustBlast(GroundPos, 3 * S * Titans.Smoke);
			Sfx.Cue(KaijuCue.Stomp, GroundPos, 0.9f);
		}
		Cry(0.8f);
		// Mathf.Max keeps this last phase at least 0.2 s even when seconds is 0.4 or less.
		for (var sub = Over(Mathf.Max(0.2f, seconds - 0.4f), (k, dt) =>
		{
			tailSwing = Mathf.Lerp(-12 * side, -5 * side, Fx.SS(0f, 1f, k));
			if(form == DeForm.Flying) alt = Mathf.Lerp(alt, flyAlt, 5 * dt);
		}); sub.MoveNext();) yield return null;
		ResetFeet();
	}

	// ===== Energy predation: the long, helpless moment =====================
	private IEnumerator EnergyPredation(UnitRef t)
	{
		Use("predation");
		if(!PincerUp) yield break;
		var drain = new PincerDrain { c = Aim(t), t = t, owner = this, ps = Random.value < 0.5f ? -1 : 1 };
		for (var sub = Over(0.5f, drain.Approach); sub.MoveNext();) yield return null;
		for (var sub = Over(0.22f, drain.Wind); sub.MoveNext();) yield return null;
		twist = tailSwing = 0;
		// the wager has teeth: by the time the grip lands, the subject may have slipped free
		if(!Alive(t) || (PincerTip - Aim(t)).magnitude > KaijuOps.Girth(t) + 10 * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
		bool win = Wins(t);
		GripStart(t, GripBy.Pincer, win ? 0.55f : 1);
		drain.win = win;
		drain.hold = Aim(t) + Vector3.up * (KaijuOps.Girth(t) * 0.2f);
		Sfx.Cue(KaijuCue.Smack, PincerTip, 1); calls.Play(KaijuCue.DesGrowl, Chest, 1f, 0.9f);
		// A win holds the full 1.8 s drain; a loss holds a random 0.6 to 1 s before the escape
		// branch.
		drain.length = win ? 1.8f : Random.Range(0.6f, 1f);
		drain.drained = 0;
		for (var sub = Over(drain.length, drain.Squeeze); sub.MoveNext();) yield return null;
		if(!win) // the subject broke free mid-feed
		{
			GripEnd(Flat(Aim(t) - pos) * (3 * S), false, 0.5f); Recoil(-Flat(Aim(t) - pos), 0.5f);
			tailWhip = 1; for (var sub = Countered(t, 0.08f); sub.MoveNext();) yield return null;
			yield break;
		}
		// The sap beam is applied three times in one step on a completed feed.
		for(int i = 0; i < 3; i++) KaijuAid.SapBeam(t);
		GripEnd(Flat(Foot(t) - pos) * 3, false, 0.5f); KaijuAid.Hinder(t, 1.5f); // spent: slowed
		Fx.Ring(Chest, Fx.Rot(Vector3.up, Vector3.forward), 1 * S, 10 * S, 0.4f, Pal.A(DePal.Violet, 0.5f), true, true);
		for (var sub = Over(0.4f, drain.Release); sub.MoveNext();) yield return null;
	}

	// ===== Executioner's tail: close with each lash, the strike that ends it =
	private IEnumerator ExecutionersTail(UnitRef t)
	{
		Use("exectail");
		if(!PincerUp) yield break;
		// A subject with a non-null bio gets the drag-and-slam ending instead of the
		// spin-and-fling kill.
		bool replay = t.bio != null;
		var toss = new TailThrow { c = Aim(t), t = t, owner = this, xs = Random.value < 0.5f ? -1 : 1 };
		for (var sub = Over(0.55f, toss.Approach); sub.MoveNext();) yield return null;
		for (var sub = Over(0.24f, toss.Wind); sub.MoveNext();) yield return null;
		twist = tailSwing = 0;
		if(!Alive(t) || (PincerTip - Aim(t)).magnitude > KaijuOps.Girth(t) + 10 * S || !Combat.Free(t) || !KaijuOps.Take(t)) yield break;
		bool win = Wins(t);
		GripStart(t, GripBy.Pincer, win ? 0.35f : 1); Sfx.Cue(KaijuCue.Smack, PincerTip, 1);
		float girth = KaijuOps.Girth(t);
		toss.girth = girth;
		// c0 is read after GripStart so the throw helper starts from the grip point that call set
		// up.
		toss.c0 = gripC;
		if(!win)
		{
			// The subject shakes the tail until it tears loose.
			var shake = new ThrowShake { c1 = Aim(t), toss = toss };
			for (var sub = Over(0.75f, shake.Shake); sub.MoveNext();) yield return null;
			Vector3 k0 = Flat(Aim(t) - PincerTip);
			GripEnd(k0 * (4 * S), false, 0.5f); Recoil(-k0, 0.8f); tailWhip = 1;
			Fx3D.Sparks(PincerTip, -k0, 10, 9 * S, DePal.BladeHot, DePal.Sheath, 0.1f * S);
			for (var sub = Countered(t, 0.12f); sub.MoveNext();) yield return null;
			yield break;
		}
		Roar(Chest, 0.9f, false);
		for (var sub = Over(0.35f, toss.Lift); sub.MoveNext();) yield return null;
		// The grip can drop during the lift; stop rather than move a subject no longer held.
		if(!GripOn) yield break;
		if(replay)
		{
			// drag them off to one side and slam them into the ground
			var drag = new ThrowDrag { start = OnGround(Foot(t)), side = Right * (Random.value < 0.5f ? -1f : 1f), toss = toss };
			for (var sub = Over(1.3f, drag.Drag); sub.MoveNext();) yield return null;
			GripEnd(drag.side * 6, true, 0.6f);
			Share(t, 0.17f);
			Fx3D.DustBlast(Foot(t), 5 * S * Titans.Smoke);
			ScreenFx.ShakeAt(Chest, 1.4f, 0.4f);
			yield break;
		}
		// the kill: spin them round and let go mid-spin
		toss.y0 = yaw;
		toss.swing = Random.value < 0.5f ? -1f : 1f;
		// The spin radius grows with the subject; with S = 1 and girth 10 it is 14 + 8 = 22.
		toss.R = 14 * S + girth * 0.8f;
		toss.lastWant = gripC;
		for (var sub = Over(1.5f, toss.Spike); sub.MoveNext();) yield return null;
		// The release direction is wherever the spin left the grip point relative to the body,
		// flattened, so the fling follows the spin's final angle.
		Vector3 throwDir = Flat(gripC - pos);
		toss.throwDir = throwDir;
		// The release push is 8*S outward plus 4*S upward.
		GripEnd(throwDir * (8 * S) + Vector3.up * (4 * S), false, 0.9f);
		Share(t, 0.17f);
		Flung.Send(t, throwDir, 40 * S, 10 * S, 1.2f); Recoil(-throwDir, 0.5f); tailWhip = 1;
		ScreenFx.ShakeAt(Chest, 1, 0.3f);
		for (var sub = Over(0.55f, toss.Recover); sub.MoveNext();) yield return null;
	}

	// ===== Extinction: it walks off the end of the world =====================
	private IEnumerator Extinction(UnitRef by)
	{
		Combat.TryCinematic(4.5f);
		KaijuMusic.Moment(by != null ? by : u, false);
		// Without a killer unit, the last look targets a point 20*S ahead of the chest.
		Vector3 at = by != null && by.unit != null ? Aim(by) : Chest + Fwd * (20 * S);
		if(Airborne && !carriedFly && form == DeForm.Perfect)
		{
			// This is the same accelerating drop as the knockdown crash-dive, stretched to 0.9 s.
			for (var sub = Over(0.9f, (k, _) => alt = altWant = Mathf.Lerp(30 * S, 0.2f, k * k)); sub.MoveNext();) yield return null;
			aloft = false;
			Fx3D.DustBlast(GroundPos, 4 * S * Titans.Smoke);
			ScreenFx.ShakeAt(Chest, 1.2f, 0.4f);
		}
		Roar(Chest, 1, true);
		for (var sub = Over(1.6f, (k, _) =>
		{
			// He slumps with the jaw opening, a last look over the one that killed him.
			pitchAdd = Mathf.Lerp(0, 20, Fx.SS(0f, 1f, k));
			jawWant = k;
			headBusy = true;
			headLook = at + Vector3.up * (18 * S);
			if(Random.value < 0.3f)
				Fx3D.Sparks(Mouth, Fwd + Vector3.up, 4, 1 + 3 * k, DePal.Violet, DePal.VioletDeep, 0.07f);
		}); sub.MoveNext();) yield return null;
		// Mathf.Max keeps the flash radius from shrinking below the 0.4 girth factor.
		Fx3D.Flash(Chest, DePal.Violet, 80 * S * Mathf.Max(0.4f, Girth01), 7, 0.8f);
		ScreenFx.Wash(DePal.VioletDeep, 0.35f, 0.05f, 0.6f, 1.2f);
		ScreenFx.ShakeAt(Chest, 1.4f, 0.6f);
		for (var sub = Over(1.8f, (k, dt) =>
		{
			// A few last steps forward, then a stagger that dies out.
			if(k < 0.5f) pos += Fwd * (2 * S * dt);
			else
			{
				pitchAdd = Mathf.Lerp(20, 2, Fx.Out(k));
				// The wobble amplitude falls linearly from 8.25 at k = 0.5 to zero at k = 1; sines
				// of mismatched frequencies make the stagger irregular.
				float s = (1 - k) * 16.5f;
				pos += new Vector3(Mathf.Sin(Time.time * 6.4f) - Mathf.Sin(Time.time * 3.1f), 0, Mathf.Sin(Time.time * 8.2f) - Mathf.Sin(Time.time * 10.7f)) * s * S * dt;
			}
		}); sub.MoveNext();) yield return null;
		// The dissolve starts before the cinematic is released, then a 1 s wait keeps the
		// coroutine alive.
		Dissolve(1.4f);
		Combat.CinematicDone();
		for (var sub = Wait(1); sub.MoveNext();) yield return null;
	}
}
