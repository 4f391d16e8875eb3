/*
 * Drives two timed moves of the creature as coroutines that change its shared pose and motion
 * fields (pos, vel, air, under, squash, head and jaw targets) on every frame. Leap digs in,
 * tunnels toward a target, jumps in a tracked arc, then lands with blasts and damage and throws
 * the giant foes it beat. LivingBulwark holds a guard while enough crew stay unsevered and the
 * target keeps beaming, then lowers it and may follow with acid. Nested steps run through Over or
 * another routine, stepped by MoveNext with one frame yielded per step, so each phase finishes
 * before the next begins.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio;

internal partial class Biollante
{
	private sealed partial class LeapState
	{
		public Biollante owner;

		public UnitRef t;

		public Vector3 start;

		public List<Flung> flung;
	}

	private sealed partial class BulwarkState
	{
		public Biollante owner;

		public Vector3 from;
	}

	private IEnumerator Leap(UnitRef t)
	{
		// The dig and the rise after the landing run from the burrow's shared step state.
		BurrowRun state = new BurrowRun();
		state.bio = this;
		state.t = t;
		calls.Play(KaijuCue.BioDig, C, 0.5f, 1f);
		// The time is stamped before the target check, so even a leap that aborts at once counts
		// as the last one.
		lastLeap = Time.time;
		if (!Alive(state.t))
		{
			yield break;
		}
		state.g0 = GroundPos;
		Fx.GroundCrack(state.g0, Vector3.up, 11.591f * S, false, false, false);
		calls.Play(KaijuCue.Stomp, C, 0.5f, 0.9f);
		TearRoots(6);
		rooted = false;
		stillT = 0f;
		// Over steps Dig for 0.75 s; only MoveNext is used, so whatever the inner routine yields
		// is replaced by a plain one-frame wait.
		IEnumerator sink = Over(0.75f, state.Dig);
		while (sink.MoveNext())
		{
			yield return null;
		}
		// under marks the body as buried; it is added to the arc height during flight and zeroed
		// at takeoff.
		under = 1f;
		Fx3D.DustBlast(state.g0, 3f * S * Titans.Smoke);
		for (int i = 0; i < tendrilsLeft; i++)
		{
			tendrils[i].w = 0f;
		}
		float speed = 5f * S;
		float elapsed = 0f;
		float trail = 0f;
		// The tunnel lasts at most 3.2 s and ends early if the target dies.
		while (elapsed < 3.2f && Alive(state.t))
		{
			float dt = Time.deltaTime;
			elapsed += dt;
			// Speed starts at 5S and gains 16S per second up to 30S, so it reaches the cap after
			// about (30-5)/16 ≈ 1.56 s.
			speed = Mathf.Min(30f * S, speed + 16f * S * dt);
			Vector3 toTarget = Foot(state.t) - pos;
			toTarget.y = 0f;
			float dist = toTarget.magnitude;
			// The 0.6 s minimum stops a target that is already close from ending the tunnel on the
			// first frame.
			if (dist < 31.591f * S && elapsed > 0.6f)
			{
				break;
			}
			Vector3 dir = dist > 0.001f ? toTarget / dist : fwd;
			// The step is clamped to the remaining distance, so the body never passes the target's
			// foot.
			pos = pos + dir * Mathf.Min(dist, speed * dt);
			TurnTo(pos + dir, 360f, dt);
			vel = Vector3.zero;
			// pace runs from about 0.17 at the starting speed to 1 at the cap, and scales every
			// trail effect below.
			float pace = speed / (30f * S);
			trail += dt;
			// Trail effects fire about every 0.05 s; the leftover time is dropped on reset rather
			// than carried over.
			if (trail > 0.05f)
			{
				trail = 0f;
				Vector3 ground = OnGround(pos);
				VfxKit.Furrow(ground, Vector3.up, dir, (5f + 5f * pace) * S, (2.4f + 1.2f * pace) * S);
				Fx3D.DustPuff(ground + Random.insideUnitSphere * (2f * S), (1.6f + 1.6f * pace) * S * Titans.Smoke);
				Fx3D.Pebbles(ground, Vector3.up + dir * pace, (int)(3f + 6f * pace), 8f + 10f * pace, 0.9f * S);
				// Rock chunks appear only above pace 0.4, that is above 12S of speed.
				if (pace > 0.4f)
				{
					for (int k = 0; k < 2; k++)
					{
						Chunks.Emit(ChunkKind.Rock, ground + Random.insideUnitSphere * (2f * S), Vector3.up * (8f + 8f * pace) + dir * (6f * pace) + Random.insideUnitSphere * 4f, Vfx.Dust(ground), BiPal.BarkDark, 0.5f * S, 0.2f * S, 1.6f, 22f, 0.1f, groundY);
					}
				}
				if (Random.value < 0.35f)
				{
					Fx.GroundCrack(OnGround(pos + dir * ((6f + 6f * pace) * S)), Vector3.up, (3f + 3f * pace) * S, false, false, false);
				}
				if (Random.value < 0.25f)
				{
					Vector3 spearAt = ground - dir * (4f * S) + Vector3.Cross(Vector3.up, dir) * (Random.Range(-4f, 4f) * S);
					SpearUp(spearAt, (Vector3.up - dir * 0.4f).normalized, (3f + 3f * pace) * S, 0.12f, true);
				}
				KaijuWorld.Hit(ground, (2.5f + 1.5f * pace) * S, 14f, Vector3.up, Harm.Blunt, Blow.Press);
				HitSmall(ground, 4f * S, 90f, Vector3.up * (10f + 8f * pace), 10);
			}
			ScreenFx.Shake(0.25f + 0.45f * pace, 0.1f);
			yield return null;
		}
		// With the target gone the creature only surfaces; no leap follows.
		if (!Alive(state.t))
		{
			IEnumerator surface = Surface();
			while (surface.MoveNext())
			{
				yield return null;
			}
			yield break;
		}
		Vector3 launch = new Vector3(pos.x, 0f, pos.z);
		Vector3 aimAt = Foot(state.t);
		Vector3 span = aimAt - launch;
		span.y = 0f;
		float reach = span.magnitude;
		leapDir = reach > 0.001f ? span / reach : fwd;
		// The apex grows with the horizontal reach: for a reach of 40S it is (13 + 7.2)S = 20.2S.
		float height = (13f + 0.18f * reach / S) * S;
		// The flight time is 0.75 + reach/60S, clamped to 0.95–1.35 s; a reach of 40S gives 1.42,
		// which is clamped to 1.35.
		float duration = Mathf.Clamp(0.75f + reach / (60f * S), 0.95f, 1.35f);
		Vector3 takeoff = OnGround(launch);
		Fx3D.DustBlast(takeoff, 4.5f * S * Titans.Smoke);
		VfxKit.Impact(takeoff, Vector3.up * 24f, 2.6f * S, GroundHit.Crash);
		Fx.GroundCrack(takeoff, Vector3.up, 13.591f * S, false, false, false);
		Fx.Blast(takeoff, 12f * S, 26f);
		KaijuWorld.Hit(takeoff, 6f * S, 40f, Vector3.up, Harm.Blunt, Blow.Blast);
		for (int i = 0; i < 22; i++)
		{
			Chunks.Emit(ChunkKind.Rock, takeoff + Random.insideUnitSphere * (BiGirth * S), (Vector3.up * 1.4f + Random.insideUnitSphere) * Random.Range(10f, 22f), Vfx.Dust(takeoff), BiPal.BarkDark, Random.Range(0.5f, 1.1f) * S, 0.3f * S, 2.2f, 24f, 0.05f, groundY);
		}
		HitSmall(takeoff, 10f * S, 260f, Vector3.up * 20f, 30);
		ScreenFx.Shake(1.5f, 0.45f);
		ScreenFx.Hitstop(0.06f, 0.08f);
		calls.Play(KaijuCue.Stomp, takeoff, 0.3f, 1f);
		under = 0f;
		List<UnitRef> beaten = new List<UnitRef>();
		List<UnitRef> dodged = new List<UnitRef>();
		bool sorted = false;
		Vector3 landAt = aimAt;
		float airT = 0f;
		while (airT < duration)
		{
			float dt = Time.deltaTime;
			airT += dt;
			float k = Mathf.Clamp01(airT / duration);
			// The landing point follows the target only during the first 60% of the flight, and is
			// smoothed by Damp.
			if (Alive(state.t) && k < 0.6f)
			{
				landAt = Vector3.Lerp(landAt, Foot(state.t), Damp(2.5f, dt));
			}
			// The ground path ends 2.2364S short of the landing point along the leap direction.
			Vector3 flat = Vector3.Lerp(launch, landAt - leapDir * (2.2364001f * S), k);
			pos = new Vector3(flat.x, pos.y, flat.z);
			vel = Vector3.zero;
			// The term 4h·k(1−k) is zero at both ends and equals the full height at k = 0.5.
			air = 4f * height * k * (1f - k) + under;
			airPitch = Mathf.Lerp(-28f, 42f, Fx.SS(0.15f, 0.95f, k));
			squash = Mathf.Lerp(squash, 0.2f, Damp(10f, dt));
			squashVel = 0f;
			TurnTo(landAt, 240f, dt);
			headBusy = true;
			headAim = (Alive(state.t) ? Aim(state.t) : landAt) + Vector3.down * (2f * S);
			headReach = 0.9f;
			headLift = -0.2f;
			jawWant = 1f;
			coreWant = 1.1f;
			// For small frames this gives roughly 20 chunks a second on average; the sap test
			// below gives about 30 drips a second.
			if (Random.value < dt * 20f)
			{
				Chunks.Emit(ChunkKind.Rock, C + Random.insideUnitSphere * (BiGirth * S), Vector3.down * 3f + Random.insideUnitSphere * 3f, Vfx.Dust(takeoff), BiPal.BarkDark, 0.4f * S, 0.15f * S, 1.6f, 22f, 0.05f, groundY);
			}
			if (Random.value < dt * 30f)
			{
				SapDrip(C + Random.insideUnitSphere * (BiGirth * S), 1.2f);
			}
			// Foes are sorted once, on the first frame past 45% of the flight, against the landing
			// point at that moment: foes for which Wins is true are kept to be thrown, and the
			// rest are shoved to a random side.
			if (!sorted && k > 0.45f)
			{
				sorted = true;
				for (int i = 0; i < foes.Count; i++)
				{
					UnitRef foe = foes[i];
					if (Alive(foe) && foe.Giant && Hydra.Flat(Foot(foe), landAt) <= 11.591f * S + KaijuOps.Girth(foe))
					{
						if (Wins(foe))
						{
							beaten.Add(foe);
						}
						else
						{
							dodged.Add(foe);
							Vector3 side = Vector3.Cross(Vector3.up, leapDir) * (Random.value < 0.5f ? -1f : 1f);
							ShoveAway(foe, side - leapDir * 0.3f, 14.9456005f * S + KaijuOps.Girth(foe), 0.35f);
							Fx3D.DustBlast(Foot(foe), 1.6f * KaijuOps.Girth(foe));
						}
					}
				}
			}
			yield return null;
		}
		air = 0f;
		airPitch = 0f;
		Vector3 land = GroundPos;
		squash = -0.05f;
		squashVel = -3.2f;
		tiltXv += 140f;
		ScreenFx.Hitstop(0.14f, 0.05f);
		ScreenFx.Shake(2.2f, 0.7f);
		Fx3D.Flash(land + Vector3.up * (3f * S), new Color(1f, 0.85f, 0.6f), 60f * S, 3f, 0.3f);
		VfxKit.Impact(land, Vector3.down * 30f, 3.2f * S, GroundHit.Crash);
		Fx3D.DustBlast(land, 5f * S * Titans.Smoke);
		Fx.GroundCrack(land, Vector3.up, 15.591f * S, false, false, false);
		Fx.Ring(land + Vector3.up * S, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 34f * S, 0.6f, Pal.A(Vfx.Dust(land), 0.6f), false, false);
		Fx.Blast(land, 16f * S, 34f);
		KaijuWorld.Hit(land, 8f * S, 52f, Vector3.down, Harm.Blunt, Blow.Crush);
		for (int i = 0; i < 18; i++)
		{
			Chunks.Emit(ChunkKind.Rock, land + Random.insideUnitSphere * (7.591f * S), (Vector3.up + Random.insideUnitSphere) * Random.Range(8f, 18f), Vfx.Dust(land), BiPal.BarkDark, Random.Range(0.4f, 1f) * S, 0.25f * S, 2f, 24f, 0.05f, groundY);
		}
		calls.Play(KaijuCue.Stomp, land, 0.2f, 1f);
		calls.Play(KaijuCue.Smack, land, 0.2f, 0.9f);
		// SmallIn refills the reused scratch list, and each entry is hurt and knocked outward and
		// up.
		SmallIn(land, 14f * S, scratch, 60);
		for (int i = 0; i < scratch.Count; i++)
		{
			UnitRef small = scratch[i];
			Vector3 away = Flat(small.Center - land);
			Hurt(small, Dmg(520f), away * 22f + Vector3.up * 18f);
		}
		// leapFlung is reused and cleared, so no entries from an earlier leap remain.
		state.flung = leapFlung;
		state.flung.Clear();
		for (int i = 0; i < beaten.Count; i++)
		{
			UnitRef foe = beaten[i];
			// Beaten foes are checked again at the real landing spot with a slightly larger
			// radius, 12.591S plus girth.
			if (Alive(foe) && Hydra.Flat(Foot(foe), land) <= 12.591f * S + KaijuOps.Girth(foe))
			{
				ForceShare(foe, 0.09f);
				// The throw direction mixes away-from-impact and the leap direction in equal
				// parts, flattened.
				Vector3 throwDir = Flat(Foot(foe) - land) * 0.5f + leapDir * 0.5f;
				throwDir = Flat(throwDir);
				Flung fling = new Flung();
				fling.o = foe;
				fling.from = Foot(foe);
				fling.to = OnGround(fling.from + throwDir * (Random.Range(45f, 60f) * S));
				fling.len = 1.5f;
				fling.h = 16f * S;
				fling.spin = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
				fling.held = KaijuOps.Take(foe);
				// If the foe cannot be taken it is floored and shoved instead; it stays in the
				// list, but FlingEnd below runs only for held entries.
				if (!fling.held)
				{
					KaijuOps.Floor(foe, throwDir, 22f);
					ShoveAway(foe, throwDir, 30f * S, 0.7f);
				}
				state.flung.Add(fling);
				VfxKit.Strike(Aim(foe), throwDir + Vector3.up, 2.8f * S, BiPal.Tooth);
			}
		}
		IEnumerator settle = Over(1.6f, state.Rise);
		while (settle.MoveNext())
		{
			yield return null;
		}
		for (int i = 0; i < state.flung.Count; i++)
		{
			if (state.flung[i].held)
			{
				FlingEnd(state.flung[i]);
			}
		}
		state.flung.Clear();
		headBusy = false;
	}

	private IEnumerator LivingBulwark(UnitRef a)
	{
		// The wall is lowered by the unbracing step.
		Unbrace state = new Unbrace();
		state.owner = this;
		// As in Leap, the cooldown is stamped before the check that may abort.
		lastBulwark = Time.time;
		if (Muster(false, 0f, 4) < 2)
		{
			yield break;
		}
		// bulwarkTook is measured against 10% of max hp: after taking 0.05·maxHp the strain is
		// 0.5.
		bulwarkTook = 0f;
		state.from = Aim(a);
		float raise = 0f;
		float began = Time.time;
		while (Time.time - began < 5f)
		{
			float dt = Time.deltaTime;
			float held = Time.time - began;
			if (Alive(a))
			{
				state.from = Aim(a);
			}
			TurnTo(state.from, 80f, dt);
			vel = Vector3.MoveTowards(vel, Vector3.zero, 10f * S * dt);
			// The guard is fully raised in 0.35 s, and bulwarkUp turns true once raise passes 0.6,
			// after about 0.21 s.
			raise = Mathf.MoveTowards(raise, 1f, dt / 0.35f);
			bulwarkUp = raise > 0.6f;
			float strain = Mathf.Clamp01(bulwarkTook / (0.1f * maxHp));
			BulwarkPose(raise, strain, state.from);
			headBusy = true;
			headAim = state.from;
			headLift = -0.3f;
			jawWant = 0.2f;
			squash = Mathf.Lerp(squash, -0.06f, Damp(4f, dt));
			int standing = 0;
			for (int i = 0; i < crew.Count; i++)
			{
				if (!crew[i].severed)
				{
					standing++;
				}
			}
			// && binds tighter than ||: the guard drops at once if fewer than two crew stand, and
			// after 1.6 s it drops once the target is dead or no longer beaming.
			if (standing < 2 || held > 1.6f && (!Alive(a) || !KaijuStatus.Beaming(a)))
			{
				break;
			}
			yield return null;
		}
		bulwarkUp = false;
		IEnumerator lower = Over(0.3f, state.Step);
		while (lower.MoveNext())
		{
			yield return null;
		}
		// Every crew entry is unclaimed, severed or not.
		for (int i = 0; i < crew.Count; i++)
		{
			Unclaim(crew[i]);
		}
		if (!Alive(a))
		{
			yield break;
		}
		// With its head intact, at least 0.35 acid and the target within 70S, the creature follows
		// with the torrent, and that ends the routine.
		if (!headGone && headAcid >= 0.35f && Hydra.Flat(Foot(a), pos) < 70f * S)
		{
			IEnumerator torrent = AcidTorrent(a);
			while (torrent.MoveNext())
			{
				yield return null;
			}
			yield break;
		}
		for (int i = 0; i < 4; i++)
		{
			Vine vine = vines[i];
			if (vine.Whole && vine.acid >= 0.3f)
			{
				// At most 0.5 acid is spent per vine, and the spit strength is spend/0.5: a vine
				// with 0.4 acid spends it all and spits at strength 0.8.
				float spend = Mathf.Min(vine.acid, 0.5f);
				vine.acid -= spend;
				Spit(vine.MouthAt, Aim(a), spend / 0.5f, false, -1f);
			}
		}
	}
}
