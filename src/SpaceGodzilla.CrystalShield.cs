using System; using System.Collections; using System.Collections.Generic; using UnityEngine;

namespace FennoVio {
internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
	// ── CONSUMPTION: aggro — his crystals answer whoever breaks one ───────────────────────────────────
	internal void CrystalBroken(SpaceCrystal c, UnitRef by, bool answer) {
		if (crystals.Remove(c)) {
			// Only crystals outside a pool strain the column.
			if (Fighting && c.pool == null) {
				// one of his own crystals gone: the levitation column is strained for a while
				levStrain = Mathf.Min(1.2f, levStrain + 0.3f); crystalLossT = Time.time + 6f;
				Glyphs.Line(c.Mid, C, 0.3f * S, Pal.A(SgPal.Magenta, 0.5f), 0.25f, true);
				if (!busy) Recoil(Flat(c.Base - pos), 0.25f);
			}
		}
		// A crystal is removed even when no one answers for it. Retaliation needs a live enemy
		// while he fights.
		if (!answer || by == null || by.unit == null || by.Dead || !Fighting || !u.IsEnemyOf(by)) return;
		if (Time.time - lastRetaliate < 5f) return;
		lastRetaliate = Time.time;
		// up to three crystals still standing near the broken one fire back
		int bolts = 0; Vector3 aim = Aim(by);
		// Bolts come from the first three in list order within 35*S, not the nearest three. The
		// broken crystal was already removed above.
		for (int i = 0; i < crystals.Count && bolts < 3; i++) {
			SpaceCrystal cr = crystals[i];
			if (cr == null || cr.broken || Hydra.Flat(cr.Base, c.Base) > 35f * S) continue;
			bolts++;
			CoronaArc(cr.Top, aim + UnityEngine.Random.insideUnitSphere * 1.5f * S, UnityEngine.Random.insideUnitSphere * 3f * S, 0.22f * S, 0.25f);
			Fx.Star(cr.Top, 2f * S, SgPal.Psy, 0.15f);
		}
		// With no crystal in range nothing fires, but the 5s cooldown is already spent.
		if (bolts == 0) return;
		// Giants lose 0.012 energy per bolt. Others take 160 per bolt before Dmg, e.g. 480 for
		// three.
		if (by.Giant) EnergyShare(by, 0.012f * bolts); else Hurt(by, Dmg(160f * bolts), Vector3.up * 8f);
		Fx3D.Flash(aim, SgPal.Corona, 20f * S, 3f, 0.2f);
	}
	// ── CONSUMPTION: eat crystals whole — pulled in along an arc, devoured, mended ───
	private IEnumerator Absorption() {
		lastAbsorb = Time.time; absorbing = true; absorbBroken = false;
		if (stance == Stance.Flight) SetStance(Stance.Levitate);
		// nearest crystals first, lifted one at a time
		List<SpaceCrystal> pick = new List<SpaceCrystal>(crystals);
		// Sorted on a copy, so removing eaten crystals from crystals below does not disturb this
		// walk.
		pick.Sort((a, b) => Hydra.Flat(a.Base, pos).CompareTo(Hydra.Flat(b.Base, pos)));
		// At most five are swallowed per absorption.
		int n = Mathf.Min(5, pick.Count);
		staying = true;
		for (int q = 0; q < n; q++) {
			SpaceCrystal cr = pick[q];
			// dead or already-shattered entry: skip it, do NOT abort the whole swallow
			if (cr == null || cr.broken) continue;
			cr.Lift(); liftedCrystals.Add(cr);
			Vector3 from = cr.Mid;
			// a short pull along an arc into a shoulder, unless the swallow is broken
			float tt = 0f; bool broke = false;
			while (tt < 0.55f) { tt += Time.deltaTime;
				if (absorbBroken) { broke = true; break; }
				float r = tt / 0.55f;
				// Shoulder 0 gone sends everything to 1, even if 1 is also gone, in which case the
				// next line aims at C.
				int ws = shoulderGone[0] ? 1 : (shoulderGone[1] ? 0 : q % 2);        // a surviving shoulder, else alternate
				Vector3 tip = shoulderGone[ws] ? C : ShoulderTip(ws);
				// r*r starts the pull slowly. The sine lift peaks at 4*S halfway, r = 0.5.
				Vector3 p = Vector3.Lerp(from, tip, r * r) + Vector3.up * Mathf.Sin(r * Mathf.PI) * 4f * S;
				cr.PlaceAt(p, Quaternion.Euler(r * 300f, r * 200f, 0)); psyK = 1f; charge = 0.5f + 0.5f * r;
				for (int k = 0; k < 2; k++) { armAim[k] = C + right * (Side(k) * 3f * S) + Vector3.up * 1.5f * S; armW[k] = 1f; }
				Glyphs.Line(p, tip, 0.3f * S, Pal.A(SgPal.Psy, 0.4f), 0, true);
				yield return null;
			}
			// Taken off the lifted list before it shatters or is eaten, so ReleaseLifted never
			// handles it a second time.
			liftedCrystals.Remove(cr);
			// broken mid-pull: the crystal shatters and the swallow stops; otherwise it is eaten and mends him
			if (broke) { cr.Shatter(null, false); break; }
			crystals.Remove(cr); cr.Consume();
			Mend(0.03f * AbsorbK);
			Fx.Star(C, 4f * S, SgPal.Crystal, 0.2f); Fx3D.Flash(C, SgPal.Psy, 25f * S, 3f, 0.25f);
		}
		// Flags drop before the 0.3s arm fade, so the fade does not count as absorbing.
		staying = false; absorbing = false;
		IEnumerator e = Over(0.3f, (q, h) => { for (int a = 0; a < 2; a++) armW[a] = 1 - q; psyK = 1 - q; });
		while (e.MoveNext()) yield return null;
	}
	// whatever is still in the air shatters
	private void ReleaseLifted() {
		for (int i = 0; i < liftedCrystals.Count; i++) if (liftedCrystals[i] != null) liftedCrystals[i].Shatter(null, false);
		liftedCrystals.Clear();
	}
	// ── CONSUMPTION: crystal prison ─
	// Every tick: the bars wear down and the prisoner is held on the anchor; any ending clears the prison.
	private void PrisonTick(float dt) {
		if (prisoner == null) return;
		UnitRef p = prisoner;
		if (p.unit == null || p.Dead || Time.time > prisonUntil
			|| prisonPool == null || prisonPool.broken || dead || dying) { ClearPrison(true); return; }
		// Wear alone empties full bars in 7 seconds.
		prisonPool.hp -= prisonPool.max / 7f * dt;                         // bars wear down — the clutch buys seconds
		if (prisonPool.hp <= 0f) { ClearPrison(true); return; }
		// held fast: hindered, slowed, pulled flat onto the anchor
		KaijuAid.Hinder(p, 0.3f); KaijuStatus.Slow(p, 0.3f, 0.9f);
		Vector3 d = prisonAnchor - Foot(p);
		d.y = 0f;
		// Stops within 0.2 units. Each tick closes min(1, 6*dt) of the gap, about a tenth at 60
		// fps.
		if (d.sqrMagnitude > 0.04f) KaijuOps.Shift(p, d * Mathf.Min(1f, 6f * dt));
		// the clutch reads as a cage: sparks running the bars
		if (UnityEngine.Random.value < dt * 6f) {
			SpaceCrystal bar = prisonBars.Count > 0 ? prisonBars[UnityEngine.Random.Range(0, prisonBars.Count)] : null;
			if (bar != null && !bar.broken) Fx3D.Sparks(bar.Mid, UnityEngine.Random.onUnitSphere, 3, 5f, SgPal.Crystal, SgPal.Psy, 0.04f);
		}
	}
	// the bars' pool broke before time ran out
	internal void PrisonBroken(SpaceCrystal.Pool p, UnitRef by) { if (ReferenceEquals(p, prisonPool)) ClearPrison(true); }
	// Release the clutch: whatever bars still stand go down.
	//   shatter   — the bars break apart.
	//   !shatter  — the bars are consumed.
	private void ClearPrison(bool shatter) {
		for (int i = 0; i < prisonBars.Count; i++) {
			SpaceCrystal b = prisonBars[i];
			if (b == null || b.broken) continue;
			if (shatter) b.Shatter(null, false); else b.Consume();
		}
		prisonBars.Clear(); prisoner = null; prisonPool = null;
	}
	// ── CONSUMPTION: shield — his aura as a barrier ────────────────
	private float ShieldRad { get { return 9.5f * S; } }                    // the barrier's radius
	// The point on the surface facing the current actor (or the last threat). Nobody → facing forward.
	private Vector3 ShieldPoint {
		get {
			// His own actions never aim the barrier point at himself.
			UnitRef a = Combat.Actor != null && !ReferenceEquals(Combat.Actor, u) ? Combat.Actor : shieldThreat;
			Vector3 b = a != null && a.unit != null ? (Aim(a) - C).normalized : fwd;
			return C + b * ShieldRad;
		}
	}
	// Whether `p` is inside the barrier while it is up.
	internal bool ShieldCovers(Vector3 p) { return shieldUp && Hydra.Flat(p, pos) < ShieldRad * 1.4f; }

	// On: about a third of his HP as barrier, with a point-blank burst.
	private void ShieldOn() {
		// The barrier holds 35% of his max HP.
		shieldUp = true; shieldMax = 0.35f * maxHp; shieldHp = shieldMax; shieldReflected = 0f;
		shieldSince = Time.time; shieldLastHit = -100f; shieldFlare = 1f;
		if (shieldMesh == null) BuildShieldMesh();
		if (shieldObj == null) {
			var g = new GameObject("TAE_SgShield"); shieldObj = g.transform;
			g.AddComponent<MeshFilter>().sharedMesh = shieldMesh;
			shieldR = g.AddComponent<MeshRenderer>(); shieldR.sharedMaterial = Mats.Add; Fx.NoShadow(shieldR);
			var inn = new GameObject("inner"); shieldInner = inn.transform; shieldInner.SetParent(shieldObj, false);
			inn.AddComponent<MeshFilter>().sharedMesh = shieldMesh;
			shieldInnerR = inn.AddComponent<MeshRenderer>(); shieldInnerR.sharedMaterial = Mats.Add; Fx.NoShadow(shieldInnerR);
			shieldMpb = new MaterialPropertyBlock();
		}
		shieldObj.gameObject.SetActive(true);
		Vector3 c = C;
		Fx.Star(c, 12f * S, Color.white, 0.3f); Fx3D.Flash(c, SgPal.Psy, 50f * S, 6f, 0.4f);
		for (int i = 0; i < 3; i++) Fx.Ring(c, UnityEngine.Random.rotation, ShieldRad * 0.5f, ShieldRad * (1.3f + 0.3f * i), 0.4f + 0.1f * i, Pal.A(i == 0 ? Color.white : SgPal.Psy, 0.7f), true, true);
		HitSmall(c, ShieldRad * 1.2f, 60f, Vector3.up * 6f, 24);
		ScreenFx.Shake(0.5f, 0.2f);
	}

	// Off. Two endings: shattered (bursts outward) and collapsed (a quiet fade).
	private void ShieldOff(bool shattered) {
		// Already down with nothing built: nothing to do.
		if (!shieldUp && shieldObj == null) return;
		// Effects play only if it was actually up. The object is still hidden or destroyed either
		// way.
		bool was = shieldUp; shieldUp = false;
		if (shieldObj != null) {
			if (was && poseSet) {
				Vector3 c = C;
				// A shattering bursts 34 fast sparks, a collapse 14 slow ones.
				int n = shattered ? 34 : 14;
				for (int i = 0; i < n; i++) {
					Vector3 from = c + UnityEngine.Random.onUnitSphere * ShieldRad;
					Chunks.Emit(ChunkKind.Spark, from, (from - c).normalized * (shattered ? 10f : 2.5f), Color.white, SgPal.Psy,
						0.16f * S, 0.02f, 0.9f, shattered ? 8f : -1f, 0.3f, groundY);
				}
				if (shattered) {
					SpaceCrystal.Fragments(c + fwd * ShieldRad, fwd, 2f * S, 10);
					Fx.Star(c, 12f * S, Color.white, 0.25f); ScreenFx.Shake(0.7f, 0.2f);
				} else {
					// the collapse: a single fading ring
					Fx.Ring(c, Fx.Rot(Vector3.up, Vector3.forward), ShieldRad, ShieldRad * 1.4f, 0.4f, Pal.A(SgPal.Psy, 0.5f), true, true);
				}
			}
			// gone for good once he is dead; otherwise hidden for reuse
			if (dead || u == null) { UnityEngine.Object.Destroy(shieldObj.gameObject); shieldObj = null; return; }
			shieldObj.gameObject.SetActive(false);
		}
	}

	// The barrier: an icosahedron with each face split in four, tinted at random, plus its edge list
	// for the wire overlay. Built once.
	private static void BuildShieldMesh() {
		float ph = (1f + Mathf.Sqrt(5f)) * 0.5f;
		List<Vector3> v = new List<Vector3> {
			new Vector3(-1, ph, 0), new Vector3(1, ph, 0), new Vector3(-1, -ph, 0), new Vector3(1, -ph, 0),
			new Vector3(0, -1, ph), new Vector3(0, 1, ph), new Vector3(0, -1, -ph), new Vector3(0, 1, -ph),
			new Vector3(ph, 0, -1), new Vector3(ph, 0, 1), new Vector3(-ph, 0, -1), new Vector3(-ph, 0, 1)
		};
		for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
		int[] t = {
			0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
			3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
		};
		// the ACTUAL edge set, either index order, counted once
		List<Vector3> ea = new List<Vector3>(), eb = new List<Vector3>();
		var seen = new HashSet<long>();
		for (int i = 0; i < t.Length; i += 3) for (int k = 0; k < 3; k++) {
			int p0 = t[i + k], p1 = t[i + (k + 1) % 3];
			// Indices are below 12, so min*64 + max is unique per unordered pair: edge 5–11 and
			// 11–5 both give 331. The 20 faces yield 60 directed edges and 30 keys survive.
			long key = (long)Mathf.Min(p0, p1) * 64 + Mathf.Max(p0, p1);
			if (!seen.Add(key)) continue;
			ea.Add(v[p0]); eb.Add(v[p1]);
		}
		shieldEdgeA = ea.ToArray(); shieldEdgeB = eb.ToArray();
		var b = new MB(); b.Begin();
		// Fixed seed: every build tints the faces the same way.
		System.Random r = new System.Random(77);
		for (int i = 0; i < t.Length; i += 3) {
			Vector3 a = v[t[i]], bb = v[t[i + 1]], c = v[t[i + 2]];
			Vector3 m01 = (a + bb).normalized, m12 = (bb + c).normalized, m20 = (c + a).normalized;
			// Edge midpoints are pushed back onto the unit sphere, so each face becomes four
			// curved-in triangles, 80 in all.
			foreach (Vector3[] tri in new Vector3[][] { new[] { a, m01, m20 }, new[] { m01, bb, m12 }, new[] { m20, m12, c }, new[] { m01, m12, m20 } }) {
				double roll = r.NextDouble();
				Color col = roll < 0.5 ? SgPal.Psy : roll < 0.8 ? SgPal.Magenta : Color.white;
				// Face alpha ranges from 0.1 to 0.3.
				col.a = 0.1f + 0.2f * (float)r.NextDouble();
				b.TriF(tri[0], tri[1], tri[2], col);
			}
		}
		b.End(false);
		shieldMesh = b.ToMesh("tae_sg_shield");
	}

	private void ShieldTick(float dt) {
		if (!shieldUp || shieldObj == null) return;
		bool deadHim = dead || dying;
		// Dying drops it with the quiet collapse, not the burst.
		if (deadHim) { ShieldOff(false); return; }                             // his death waits for no shield
		Vector3 c = C; float t = Time.time;
		shieldFlare = Mathf.Max(0, shieldFlare - dt * 2.5f);
		// The floor of 1 keeps the fraction finite if shieldMax is zero.
		float f = shieldHp / Mathf.Max(1f, shieldMax);
		// Counts as "hit" for 0.25s after the last hit.
		float hit = t - shieldLastHit < 0.25f ? 1f : 0f;
		float scale = 1f + 0.03f * Mathf.Sin(t * 7f) + 0.06f * shieldFlare;
		shieldObj.position = c;
		shieldObj.rotation = Quaternion.Euler(t * 9f, t * 23f, 0);
		shieldObj.localScale = Vector3.one * (ShieldRad * scale);
		shieldInner.localRotation = Quaternion.Euler(-t * 31f, -t * 17f, t * 11f);
		shieldInner.localScale = Vector3.one * 0.8f;
		// alpha breathes, brighter on a hit or a flare
		float breathe = 0.6f + 0.25f * Mathf.Sin(t * 3f) + 0.5f * hit + 0.8f * shieldFlare;
		// 1.0 at full strength, 0.55 when empty.
		float wane = 0.55f + 0.45f * f;                                        // worn thin → see-through
		shieldMpb.SetColor(Mats.ColorId, new Color(1, 1, 1, Mathf.Clamp01(breathe * wane)));
		shieldR.SetPropertyBlock(shieldMpb);
		// The same block is applied to the outer renderer first, then retinted to 60% alpha for
		// the inner shell.
		shieldMpb.SetColor(Mats.ColorId, new Color(1, 1, 1, Mathf.Clamp01(breathe * wane) * 0.6f));
		shieldInnerR.SetPropertyBlock(shieldMpb);
		// the network: all 30 edges, every frame, brighter when hit
		if (shieldEdgeA != null) {
			Quaternion shRot = shieldObj.rotation; float rr = ShieldRad * scale * 1.01f;
			for (int i = 0; i < shieldEdgeA.Length; i++)
				Glyphs.Line(c + shRot * shieldEdgeA[i] * rr, c + shRot * shieldEdgeB[i] * rr, (0.07f + 0.08f * hit) * S,
					Pal.A(Color.white, 0.35f + 0.35f * hit + 0.3f * shieldFlare), 0, true);
		}
		Glyphs.Glow(c, ShieldRad * 0.4f, ShieldRad * 1.25f, Pal.A(SgPal.Psy, 0.12f + 0.15f * hit), 0, true);
		if (UnityEngine.Random.value < dt * 10f) Fx.Star(c + UnityEngine.Random.onUnitSphere * ShieldRad, 1.2f * S, Color.white, 0.1f);
		// worn thin: cracks flicker across the surface, more often the weaker it gets
		if (f < 0.5f && UnityEngine.Random.value < dt * (f < 0.25f ? 14f : 6f)) {
			Vector3 p = c + UnityEngine.Random.onUnitSphere * ShieldRad;
			Glyphs.Line(p, p + UnityEngine.Random.onUnitSphere * (ShieldRad * 0.4f), 0.06f * S, Pal.A(Color.white, 0.9f), 0.2f, true);
		}
	}

	// A sustained hit on the barrier: it wears down and, within a cap, arcs energy back at the attacker.
	private void ShieldTakes(Vector3 from, Color col) {
		float dt = Time.deltaTime; float t = Time.time;
		shieldLastHit = t;
		Vector3 p = ShieldPoint; Vector3 nrm = (p - C).normalized;
		Fx.Star(p, 5f * S, Color.Lerp(col, Color.white, 0.5f), 0);
		Glyphs.Glow(p, 0.5f * S, 5f * S, Pal.A(Color.white, 0.5f), 0, true);
		if (UnityEngine.Random.value < 0.5f) Fx.Ring(p, Fx.Rot(nrm, Vector3.up), 0.5f * S, 7f * S, 0.18f, Pal.A(SgPal.Psy, 0.7f), true, true);
		if (UnityEngine.Random.value < 0.4f) for (int i = 0; i < 3; i++)
				Chunks.Emit(ChunkKind.Spark, p, Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, nrm).normalized * 14f + nrm * 3f,
					Color.Lerp(col, Color.white, 0.5f), SgPal.Psy, 0.14f * S, 0.02f, 0.5f, 0, 0.2f, groundY);
		// 4% of max HP per second of sustained hits. A fresh 35% barrier lasts about 8.75s under
		// constant fire.
		shieldHp -= 0.04f * maxHp * dt;
		// the retaliation: at the current attacker, capped overall and at most once per 0.2s
		UnitRef en = Combat.Actor;
		if (!Desperate && en != null && en.unit != null && !ReferenceEquals(en, u) && u.IsEnemyOf(en)
			&& shieldReflected < 0.15f && t > shieldReflectT) {
			shieldReflectT = t + 0.2f; shieldReflected += 0.02f;
			Vector3 a2 = Aim(en);
			CoronaArc(p, a2 + UnityEngine.Random.insideUnitSphere * KaijuOps.Girth(en), UnityEngine.Random.insideUnitSphere * 4f * S, 0.34f * S, 0.15f);
			Glyphs.Line(p, a2, 0.5f * S, Pal.A(SgPal.Psy, 0.6f), 0.12f, true);
			KaijuOps.ShareOfMax(u, en, 0.02f);
			Fx3D.Flash(a2, SgPal.Psy, 22f * S, 3f, 0.12f);
		}
		if (shieldHp <= 0f) ShieldOff(true);
	}
	// One big blow: the barrier takes a quarter of it, and a giant attacker close by is reeled off.
	private void ShieldTakesBlow(Vector3 from, float dmg) {
		float t = Time.time; shieldLastHit = t; shieldFlare = Mathf.Min(1f, shieldFlare + 0.5f);
		// A blow from the exact centre falls back to facing forward.
		Vector3 dir = (from - C).sqrMagnitude > 0.0001f ? (from - C).normalized : fwd;
		Vector3 p = C + dir * ShieldRad;
		Fx.Star(p, 6f * S, Color.white, 0.15f); Fx.Ring(p, Fx.Rot(dir, Vector3.up), 0.5f * S, 8f * S, 0.25f, Pal.A(SgPal.Psy, 0.8f), true, true);
		// a quarter of the blow lands on the barrier
		shieldHp -= dmg * 0.25f;
		UnitRef eater = Combat.Actor;
		if (eater != null && eater.unit != null && !ReferenceEquals(eater, u) && eater.Giant && u.IsEnemyOf(eater)
			&& t > shieldBounceT && Hydra.Flat(Foot(eater), pos) < ShieldRad + KaijuOps.Girth(eater) + 4f * S) {
			shieldBounceT = t + 1.5f;
			KaijuOps.Reel(eater, Flat(Foot(eater) - pos));
			Fx3D.Flash(p, SgPal.Psy, 30f * S, 4f, 0.2f);
		}
		if (shieldHp <= 0f) ShieldOff(true);
	}
	// HURRICANE: expanding psychic rings around him — one on the ground, four from the sky. Giants are
	// drained and reeled (machines harder); smaller units are hurt.
	private IEnumerator Hurricane(UnitRef t, bool flight) {
		// If the stance change did not take, he falls back to the ground ring.
		if (flight) { lastHurricane = Time.time; SetStance(Stance.Flight); if (stance != Stance.Flight) flight = false; }
		else lastPulse = Time.time;
		// From the sky the ring reaches 48*S at full strength, on the ground 30*S at half.
		float R = (flight ? 48f : 30f) * S; float K = flight ? 1f : 0.5f;
		Vector3 at = t.unit != null ? Foot(t) : pos;
		// Closes in above the target for at most 2s, or until within 10*S.
		if (flight) for (float tt = 0; tt < 2f && MoveTo(at + Vector3.up * FlyH * 0.8f, 34f * S, Time.deltaTime, true) > 10f * S;) { tt += Time.deltaTime; yield return null; }
		int rings = flight ? 4 : 1;                                            // the stream from the sky is the long one
		IEnumerator e = Over(0.6f, (q, h) => { psyK = q; charge = q; eyeK = q; crouch = 0.3f * q;
			for (int k = 0; k < 2; k++) { armAim[k] = C + right * (Side(k) * 4.5f * S) + Vector3.up * 1f * S; armW[k] = q; } });
		while (e.MoveNext()) yield return null;
		// Shared across all rings and only giants are recorded, so a giant is struck once per cast
		// while smaller units in the band roll for damage every frame.
		HashSet<int> done = new HashSet<int>();
		for (int w = 0; w < rings; w++) {
			// Each ring is recentred on him, since he may have moved.
			at = C;
			Fx3D.Flash(at, SgPal.Psy, R, 5f, 0.3f);
			for (float tt = 0; tt < 0.5f; ) { tt += Time.deltaTime; float r = tt / 0.5f;
				float R0 = Mathf.Lerp(2f * S, R, Fx.Out(r)); lean = -10f * Mathf.Sin(r * Mathf.PI);
				Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), R0 * 0.95f, R0, 0.1f, Pal.A(SgPal.Psy, 0.5f * (1 - r)), true, true);
				Vector3 g = new Vector3(at.x, GroundAt(at), at.z);
				// bolts flicker up along the ring
				if (UnityEngine.Random.value < 0.5f) {
					float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f); Vector3 q = g + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * R0 + Vector3.up * UnityEngine.Random.Range(0.5f, 4f) * S;
					Glyphs.Bolt(q, q + UnityEngine.Random.onUnitSphere * 4f * S, 0.1f * S, Pal.A(SgPal.Psy, 0.8f), SgPal.Tip, 0.6f * S, 1, 0.08f, 0);
				}
				for (int i = 0; i < foes.Count; i++) { UnitRef f = foes[i];
					if (f.unit == null || f.Dead || done.Contains(f.id)) continue;
					float d = Hydra.Flat(Foot(f), g);
					// Only foes in the 8*S band just inside the expanding edge are touched.
					if (d > R0 || d < R0 - 8f * S) continue;                   // only the band's leading edge
					if (f.Giant) {
						Vector3 a = Aim(f);
						done.Add(f.id);                                        // once per cast
						if (KaijuAid.Machine(f)) {                             // machines: drained harder, blinded, beam sapped, hindered, slowed
							EnergyShare(f, 0.1f * K); KaijuStatus.Blind(f, 5f * K); KaijuAid.SapBeam(f);
							KaijuAid.Hinder(f, 1.5f * K); KaijuStatus.Slow(f, 6f * K, 0.4f);
							Fx3D.Sparks(a, UnityEngine.Vector3.up, 20, 12f, UnityEngine.Color.white, SgPal.Tip, 0.05f);
						} else EnergyShare(f, 0.05f * K);
						KaijuOps.Reel(f, Flat(Foot(f) - g));                   // reeled away from the centre
						Discharge(a, 1);
					}
					else if (UnityEngine.Random.value < 0.6f) Hurt(f, Dmg(140f * K), Flat(f.Center - g) * 14f + Vector3.up * 8f); }
				yield return null; }
		}
		e = Over(0.4f, (q, h) => { psyK = 1 - q; charge = 1 - q; });
		while (e.MoveNext()) yield return null;
	}

	private static string[] MakeNames() {
		string[] n = new string[BoneN];
		string[] core = { "Hips","Spine","Chest","Neck","Head","Jaw","Crown","ArmL0","ArmL1","HandL","ArmR0","ArmR1","HandR","LegL0","LegL1","FootL","LegR0","LegR1","FootR" };
		for (int i = 0; i < core.Length; i++) n[i] = core[i];
		for (int i = 0; i < 12; i++) n[T0 + i] = "T" + i;
		n[ShL] = "ShL"; n[ShR] = "ShR";
		for (int i = 0; i < 3; i++) n[Sail0 + i] = "Sail" + i;
		return n;
	}
	private static int[] MakeParents() {
		int[] pa = new int[BoneN];
		// The hips are the root. Head and crown both hang from the neck's child, bone 4.
		pa[0] = -1; pa[1] = 0; pa[2] = 1; pa[3] = 2; pa[4] = 3; pa[5] = 4; pa[6] = 4;
		for (int s = 0; s < 2; s++) { int a0 = s == 0 ? 7 : 10, l0 = s == 0 ? 13 : 16;
			pa[a0] = 2; pa[a0 + 1] = a0; pa[a0 + 2] = a0 + 1; pa[l0] = 0; pa[l0 + 1] = l0; pa[l0 + 2] = l0 + 1; }
		// The tail is a chain: the first segment hangs from the hips, each next from the one
		// before.
		for (int i = 0; i < 12; i++) pa[T0 + i] = i == 0 ? 0 : T0 + i - 1;
		pa[ShL] = 2; pa[ShR] = 2;
		pa[Sail0] = 1; pa[34] = 1; pa[35] = 2;
		return pa;
	}
	// bone indices and sign per side
	private static int Arm(int side) { return side == 0 ? 7 : ArmR0; }
	private static int Leg(int side) { return side == 0 ? 13 : LegR0; }
	private static float Side(int side) { return side == 0 ? -1f : 1f; }
	private Vector3 fwd { get { return Quaternion.Euler(0, yaw, 0) * Vector3.forward; } }
	private Vector3 right { get { return Quaternion.Euler(0, yaw, 0) * Vector3.right; } }
	private Vector3 P3 { get { return new Vector3(pos.x, groundY + alt, pos.z); } }
	// body centre: the chest joint once posed
	private Vector3 C { get { return poseSet ? joint[2] : P3 + Vector3.up * 1.1f * S; } }
	float StandH { get { return 3.8f * S; } }
	// levitation height: lower while the column is strained
	float LevH { get { return 3.8f * S + (6f - 3.5f * Mathf.Clamp01(levStrain)) * S; } }
	float FlyH { get { return 20f * S; } }
	float LevK { get { return Mathf.Clamp01(levS.x); } }
	float FlyK { get { return Mathf.Clamp01(flyS.x); } }
	private Vector3 HeadPos { get { return poseSet ? joint[4] + world[4] * (SgHeadOff * S) : C + Vector3.up * 1.6f * S; } }
	private Vector3 Mouth { get { return poseSet ? joint[4] + world[4] * (SgMouthOff * S) : C + fwd * S; } }
	private Vector3 CrownTip { get { return poseSet ? joint[6] + world[6] * (restAxis[6] * SgCrownLen * S) : HeadPos; } }
	private Vector3 Hand(int side) { int hi = Arm(side) + 2; return poseSet ? joint[hi] + world[hi] * (restAxis[hi] * (SgHandLen * S)) : C + fwd * 2f * S; }
	private Vector3 ShoulderTip(int side) {
		int hi = side == 0 ? ShL : ShR;
		return poseSet ? joint[hi] + world[hi] * (restAxis[hi] * (SgShoulderLen * S * boneK[hi])) : C + Vector3.up * 2f * S;
	}
	/// <summary>
	/// Out-of-range indices clamp to the first or last tail segment.
	/// </summary>
	private Vector3 TailPoint(int i) { i = Mathf.Clamp(i, 0, 11); return poseSet ? joint[T0 + i] : P3 - fwd * (1 + i) * S; }
	private Vector3 back { get { return -fwd; } }
	// the tail's root, where it leaves the hips
	private Vector3 TailRoot { get { return TailPoint(0); } }
	// the tail's length and the height of its root above the ground, both in units of S
	private float TailReach { get { float n = 0f; for (int i = 0; i < 12; i++) n += tLen[i]; return n > 0.01f ? n / S : 12f; } }
	private float TailHip { get { return (TailRoot.y - groundY) / S; } }
}
}
