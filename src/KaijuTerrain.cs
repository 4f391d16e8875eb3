/*
 * Keeps a large character's base on walkable ground and coordinates its ultimate moves.
 * KaijuTerrain's static queries (Floor, Sweep, Depenetrate) filter raycast and capsule hits
 * through Map and Dug. Each instance's Resolve moves a position one frame at a time, measured from
 * the point it stored on the previous call, and sets the support height the body stands on. The
 * flags AllowDrop, Ghost and Climb are one-frame requests that Resolve reads and then clears.
 * Ultimate is a static registry that gates ultimates by battle time and health, tracks open casts
 * that enemies can answer, holds wards, and caps damage to giants per attacker.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FennoVio
{
	internal sealed class KaijuTerrain
	{
		/// <summary>
		/// Set by Resolve: true when lift is under 0.3·s and the body is either not falling or has
		/// been airborne for less than 0.18 s.
		/// </summary>
		internal bool Grounded { get; private set; }

		/// <summary>
		/// True only after a Resolve call that took the climb branch and returned early.
		/// </summary>
		internal bool Climbing { get; private set; }

		/// <summary>
		/// True while a drop or climb request is still waiting for the next Resolve.
		/// </summary>
		internal bool Loose
		{
			get
			{
				return this.AllowDrop || this.Climb;
			}
		}

		/// <summary>
		/// Clearing initialized makes the next Resolve re-seed previous, support and lift from its
		/// arguments. Setting climbedAt to -10 closes the 0.7 s window in which a climb can
		/// continue.
		/// </summary>
		internal void Reset()
		{
			this.initialized = false;
			this.fallSpeed = (this.airTime = 0f);
			this.AllowDrop = (this.Ghost = (this.Climb = (this.Climbing = false)));
			this.climbedAt = -10f;
		}

		/// <summary>
		/// The Floor ray starts 2.6·s above groundY and runs 5.1·s, so it reaches 2.5·s below
		/// groundY. For example, with s = 2 it starts at groundY + 5.2 and ends at groundY − 5. If
		/// that ray finds nothing, DugAbove can still accept the point.
		/// </summary>
		internal static bool Standable(Vector3 p, float groundY, float s)
		{
			Vector3 point;
			Vector3 normal;
			return KaijuTerrain.Floor(new Vector3(p.x, groundY + 2.6f * s, p.z), 5.1f * s, out point, out normal) || KaijuTerrain.DugAbove(p, groundY, s);
		}

		/// <summary>
		/// The ray runs from 14·s above groundY down 17·s, ending 3·s below it, and it does not
		/// check slope. A hit counts only if it passes Map and is either dug ground or a
		/// TerrainCollider. NonAlloc returns at most 64 hits, so any further hits are not seen.
		/// </summary>
		private static bool DugAbove(Vector3 p, float groundY, float s)
		{
			float top = 14f * s;
			int count = Physics.RaycastNonAlloc(new Vector3(p.x, groundY + top, p.z), Vector3.down, KaijuTerrain.hits, top + 3f * s, -1, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < count; i++)
			{
				if (i < KaijuTerrain.hits.Length)
				{
					Collider collider = KaijuTerrain.hits[i].collider;
					if (!(collider == null) && KaijuTerrain.Map(collider) && (KaijuTerrain.Dug(collider) || collider is TerrainCollider))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Rejects null colliders, triggers, colliders on non-kinematic rigidbodies, anything under
		/// a HyBox, anything Game.UnitOf maps to a unit, and anything whose transform or an
		/// ancestor is named with the "TAE_" prefix. That prefix also covers the probe that
		/// Depenetrate creates.
		/// </summary>
		internal static bool Map(Collider c)
		{
			if (c == null || c.isTrigger || (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic))
			{
				return false;
			}
			if (c.GetComponentInParent<HyBox>() != null || Game.UnitOf(c) != null)
			{
				return false;
			}
			Transform transform = c.transform;
			while (transform != null)
			{
				if (transform.name.StartsWith("TAE_", StringComparison.Ordinal))
				{
					return false;
				}
				transform = transform.parent;
			}
			return true;
		}

		/// <summary>
		/// Walks the parent chain looking for the "KW_Ground" prefix. Sweep never lets such
		/// colliders block movement.
		/// </summary>
		internal static bool Dug(Collider c)
		{
			if (c == null)
			{
				return false;
			}
			Transform transform = c.transform;
			while (transform != null)
			{
				if (transform.name.StartsWith("KW_Ground", StringComparison.Ordinal))
				{
					return true;
				}
				transform = transform.parent;
			}
			return false;
		}

		/// <summary>
		/// The default minUp of 0.55 rejects surfaces whose normal is tilted more than about 56.6°
		/// from vertical.
		/// </summary>
		internal static bool Floor(Vector3 from, float down, out Vector3 point, out Vector3 normal)
		{
			return KaijuTerrain.Floor(from, down, out point, out normal, 0.55f);
		}

		/// <summary>
		/// Returns the nearest qualifying hit below the origin. If NonAlloc fills all 64 slots,
		/// some hits may be missing, so the cast is repeated with RaycastAll. When nothing
		/// qualifies, it returns false with point = from and normal = up.
		/// </summary>
		internal static bool Floor(Vector3 from, float down, out Vector3 point, out Vector3 normal, float minUp)
		{
			int count = Physics.RaycastNonAlloc(from, Vector3.down, KaijuTerrain.hits, down, -1, QueryTriggerInteraction.Ignore);
			RaycastHit[] results = ((count < KaijuTerrain.hits.Length) ? KaijuTerrain.hits : Physics.RaycastAll(from, Vector3.down, down, -1, QueryTriggerInteraction.Ignore));
			if (results != KaijuTerrain.hits)
			{
				count = results.Length;
			}
			float best = float.PositiveInfinity;
			point = from;
			normal = Vector3.up;
			for (int i = 0; i < count; i++)
			{
				RaycastHit hit = results[i];
				// A hit is skipped if it is no nearer than the current best, is too steep for
				// minUp, or is filtered out by Map.
				if (!(hit.distance >= best) && !(hit.normal.y < minUp) && KaijuTerrain.Map(hit.collider))
				{
					best = hit.distance;
					point = hit.point;
					normal = hit.normal;
				}
			}
			return best < float.PositiveInfinity;
		}

		/// <summary>
		/// Probes from 1.3·scale above y down 4.2·scale, which reaches 2.9·scale below y. If no
		/// ground is found, the foot stays at height y.
		/// </summary>
		internal static Vector3 Foot(Vector3 p, float y, float scale)
		{
			Vector3 point;
			Vector3 normal;
			if (!KaijuTerrain.Floor(new Vector3(p.x, y + 1.3f * scale, p.z), 4.2f * scale, out point, out normal))
			{
				return new Vector3(p.x, y, p.z);
			}
			return point;
		}

		/// <summary>
		/// Searches from 0.65 above p to 1 below p. On a miss, p is left unchanged and Floor has
		/// already set n to up.
		/// </summary>
		internal static bool Contact(ref Vector3 p, out Vector3 n)
		{
			Vector3 point;
			if (!KaijuTerrain.Floor(p + Vector3.up * 0.65f, 1.65f, out point, out n))
			{
				return false;
			}
			p = point;
			return true;
		}

		/// <summary>
		/// Drapes a mesh (vertices v, triangle indices t) onto the ground and returns whether any
		/// triangle is left. Vertices are grouped into 0.25-unit world cells, and each cell gets
		/// one ray shared by all its vertices. For example, x = 1.1 and x = 1.2 round to cells 4
		/// and 5, so they get separate rays.
		/// </summary>
		internal static bool FitMark(MB mark, Vector3 origin, Quaternion rotation)
		{
			Dictionary<Vector2Int, float> offsets = new Dictionary<Vector2Int, float>();
			bool[] fitted = new bool[mark.v.Count];
			Quaternion inverse = Quaternion.Inverse(rotation);
			for (int i = 0; i < mark.v.Count; i++)
			{
				Vector3 world = origin + rotation * mark.v[i];
				Vector2Int cell = new Vector2Int(Mathf.RoundToInt(world.x * 4f), Mathf.RoundToInt(world.z * 4f));
				float offset;
				if (!offsets.TryGetValue(cell, out offset))
				{
					Vector3 point;
					Vector3 normal;
					// NaN is cached for a cell that has no ground between 0.65 above and 1 below
					// the vertex, so the other vertices in that cell are skipped without another
					// ray.
					offset = (KaijuTerrain.Floor(world + Vector3.up * 0.65f, 1.65f, out point, out normal) ? (point.y - world.y) : float.NaN);
					offsets.Add(cell, offset);
				}
				if (!float.IsNaN(offset))
				{
					fitted[i] = true;
					// The world-space vertical offset is rotated back into the mark's local frame,
					// because v holds local coordinates.
					mark.v[i] += inverse * (Vector3.up * offset);
				}
			}
			// Compacts t in place and keeps only triangles whose three vertices all found ground.
			// Vertices that found no ground remain in v but are no longer referenced.
			int kept = 0;
			for (int j = 0; j < mark.t.Count; j += 3)
			{
				int first = mark.t[j];
				int second = mark.t[j + 1];
				int third = mark.t[j + 2];
				if (fitted[first] && fitted[second] && fitted[third])
				{
					mark.t[kept++] = first;
					mark.t[kept++] = second;
					mark.t[kept++] = third;
				}
			}
			mark.t.RemoveRange(kept, mark.t.Count - kept);
			return kept > 0;
		}

		/// <summary>
		/// The capsule's lower sphere is centred at step + radius, so the capsule's lowest point is
		/// at step height and anything lower passes beneath it. The top is clamped so it never sits
		/// below the bottom. The cast is 0.04 longer than the move to act as a skin. It returns the
		/// nearest blocking hit.
		/// </summary>
		internal static bool Sweep(Vector3 basePoint, float radius, float height, float step, Vector3 delta, out RaycastHit block, bool nav = false)
		{
			float length = delta.magnitude;
			block = default(RaycastHit);
			if (length < 0.0001f)
			{
				return false;
			}
			Vector3 dir = delta / length;
			Vector3 bottom = basePoint + Vector3.up * (step + radius);
			Vector3 top = basePoint + Vector3.up * Mathf.Max(step + radius, height - radius);
			int count = Physics.CapsuleCastNonAlloc(bottom, top, radius, dir, KaijuTerrain.hits, length + 0.04f, -1, QueryTriggerInteraction.Ignore);
			RaycastHit[] results = ((count < KaijuTerrain.hits.Length) ? KaijuTerrain.hits : Physics.CapsuleCastAll(bottom, top, radius, dir, length + 0.04f, -1, QueryTriggerInteraction.Ignore));
			if (results != KaijuTerrain.hits)
			{
				count = results.Length;
			}
			float best = float.PositiveInfinity;
			for (int i = 0; i < count; i++)
			{
				RaycastHit hit = results[i];
				// A hit is ignored if it is a zero-distance hit at the origin point, if it is not
				// facing against the motion (dot > −0.02), or if it is a walkable surface
				// (normal.y ≥ 0.55) while the motion is not clearly downward. Unmapped hits, dug
				// ground, and breakables during navigation are also ignored.
				if ((!(hit.distance <= 0f) || !(hit.point == Vector3.zero)) && !(hit.distance >= best) && !(Vector3.Dot(hit.normal, dir) > -0.02f) && (!(hit.normal.y >= 0.55f) || !(dir.y >= -0.05f)) && KaijuTerrain.Map(hit.collider) && (!nav || !KaijuWorld.Breakable(hit.collider)) && !KaijuTerrain.Dug(hit.collider))
				{
					best = hit.distance;
					block = hit;
				}
			}
			return best < float.PositiveInfinity;
		}

		/// <summary>
		/// Measures the overlaps of the same capsule shape and returns a horizontal push out of
		/// them. Each overlap is tested against one hidden trigger capsule parked at y = −50000.
		/// The push ignores near-floor directions (y ≥ 0.55) and directions with no horizontal
		/// part, and adds 0.02 to each collider's penetration before summing.
		/// </summary>
		internal static Vector3 Depenetrate(Vector3 basePoint, float radius, float height, float step)
		{
			Vector3 bottom = basePoint + Vector3.up * (step + radius);
			Vector3 top = basePoint + Vector3.up * Mathf.Max(step + radius, height - radius);
			int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, KaijuTerrain.inside, -1, QueryTriggerInteraction.Ignore);
			if (count == 0)
			{
				return Vector3.zero;
			}
			if (KaijuTerrain.probe == null)
			{
				GameObject gameObject = new GameObject("TAE_TerrainProbe");
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
				gameObject.transform.position = new Vector3(0f, -5e+4f, 0f);
				KaijuTerrain.probe = gameObject.AddComponent<CapsuleCollider>();
				KaijuTerrain.probe.isTrigger = true;
				KaijuTerrain.probe.direction = 1;
			}
			KaijuTerrain.probe.radius = radius;
			// The full capsule height equals the distance between the two sphere centres plus
			// 2·radius. Direction 1 is the Y axis.
			KaijuTerrain.probe.height = top.y - bottom.y + 2f * radius;
			KaijuTerrain.probe.center = Vector3.zero;
			Vector3 center = (bottom + top) * 0.5f;
			Vector3 push = Vector3.zero;
			for (int i = 0; i < count; i++)
			{
				if (i < KaijuTerrain.inside.Length)
				{
					Collider collider = KaijuTerrain.inside[i];
					if (!(collider == null) && !(collider == KaijuTerrain.probe) && KaijuTerrain.Map(collider))
					{
						bool overlapping;
						Vector3 direction;
						float distance;
						try
						{
							// If ComputePenetration throws, only that collider is skipped.
							overlapping = Physics.ComputePenetration(KaijuTerrain.probe, center, Quaternion.identity, collider, collider.transform.position, collider.transform.rotation, out direction, out distance);
						}
						catch
						{
							continue;
						}
						if (overlapping && !(direction.y >= 0.55f) && !(distance <= 0f))
						{
							Vector3 flat = new Vector3(direction.x, 0f, direction.z);
							if (!(flat.sqrMagnitude < 0.0001f))
							{
								push += flat.normalized * (distance + 0.02f);
							}
						}
					}
				}
			}
			return push;
		}

		/// <summary>
		/// pos supplies the wanted x/z and gets the accepted x/z back; its y is never written.
		/// ground receives the support height, and lift is the height above support. All motion is
		/// measured from the stored previous position. The steps run in order: climb (which may
		/// return early), depenetrate, sweep and slide, land on a higher surface, probe the floor,
		/// try a step-up, guard against cliffs, then update support and Grounded.
		/// </summary>
		internal void Resolve(ref Vector3 pos, ref float ground, ref float lift, float s, float halfWidth, float height, float dt)
		{
			if (!this.initialized)
			{
				this.previous = pos;
				this.support = ground;
				this.previousLift = lift;
				this.initialized = true;
			}
			// Each request flag is consumed on every call, so callers must set it again for every
			// frame it should apply. Ghost cancels climbing, depenetration and sweeping. Climbing
			// also allows dropping.
			bool canDrop = this.AllowDrop;
			this.AllowDrop = false;
			bool ghost = this.Ghost;
			this.Ghost = false;
			float step = 0.85f * s;
			float radius = halfWidth * s;
			// For example, with s = 1 and height = 10, rise = max(2.2, 3) = 3.
			float rise = Mathf.Max(2.2f * s, 0.3f * height * s);
			bool climb = this.Climb && !ghost;
			this.Climb = false;
			canDrop |= climb;
			this.Climbing = false;
			// A climb needs horizontal movement and lift under 0.3·s. The probe looks at least
			// 0.7·radius ahead and accepts nearly vertical faces (minUp 0.05). A ledge more than
			// one step above support slows the move to 0.4, or to 0.16 if it is more than 3 steps
			// up. Within 0.7 s of the last climb, with no floor near support under pos, the body
			// keeps clinging at 0.7 speed.
			if (climb)
			{
				float dx = pos.x - this.previous.x;
				float dz = pos.z - this.previous.z;
				float moved = Mathf.Sqrt(dx * dx + dz * dz);
				if (moved > 0.0001f && lift < 0.3f * s)
				{
					float reach = Mathf.Max(moved, 0.7f * radius);
					Vector3 ahead = new Vector3(this.previous.x + dx / moved * reach, 0f, this.previous.z + dz / moved * reach);
					float probeHeight = 16f * rise;
					Vector3 ledge;
					Vector3 ledgeNormal;
					if (KaijuTerrain.Floor(new Vector3(ahead.x, this.support + probeHeight, ahead.z), probeHeight + step, out ledge, out ledgeNormal, 0.05f) && ledge.y > this.support - step)
					{
						bool higher = ledge.y > this.support + step;
						if (higher || (Time.time - this.climbedAt < 0.7f && !KaijuTerrain.Floor(new Vector3(pos.x, this.support + step, pos.z), 2.2f * step, out ledge, out ledgeNormal, 0.05f)))
						{
							float slow = (higher ? ((ledge.y - this.support > 3f * step) ? 0.16f : 0.4f) : 0.7f);
							pos.x = this.previous.x + dx * slow;
							pos.z = this.previous.z + dz * slow;
							if (higher)
							{
								// Support rises toward the ledge by at most max(0.15·s, 7·s·dt)
								// per frame. For example, with s = 1 and dt = 0.02 that is
								// max(0.15, 0.14) = 0.15.
								this.support = Mathf.Min(ledge.y, this.support + Mathf.Max(0.15f * s, 7f * s * dt));
							}
							this.fallSpeed = (this.airTime = 0f);
							this.Grounded = true;
							this.Climbing = true;
							this.climbedAt = Time.time;
							ground = this.support;
							this.previous = pos;
							this.previousLift = lift;
							return;
						}
					}
				}
			}
			if (!ghost)
			{
				Vector3 push = KaijuTerrain.Depenetrate(new Vector3(this.previous.x, this.support + this.previousLift, this.previous.z), radius, height * s, step);
				if (push.sqrMagnitude > 1E-08f)
				{
					// The push is clamped per frame, so deep overlaps resolve over several frames.
					// It moves both previous and pos, so the sweep then starts outside the
					// obstacle.
					push = Vector3.ClampMagnitude(push, Mathf.Max(0.05f * s, 14f * s * dt));
					this.previous += push;
					pos.x += push.x;
					pos.z += push.z;
				}
			}
			Vector3 start = new Vector3(this.previous.x, this.support + this.previousLift, this.previous.z);
			Vector3 delta = new Vector3(pos.x - this.previous.x, lift - this.previousLift, pos.z - this.previous.z);
			RaycastHit block;
			// If KaijuWorld.Ram returns true for the hit, the move is kept unchanged.
			if (!ghost && KaijuTerrain.Sweep(start, radius, height * s, step, delta, out block, false) && !KaijuWorld.Ram(block, start, delta, dt, radius, height * s))
			{
				// The body travels up to the hit, less 0.045 of skin, and the rest of the move is
				// projected onto the hit plane.
				Vector3 travel = delta.normalized * Mathf.Clamp(block.distance - 0.045f, 0f, delta.magnitude);
				Vector3 rest = delta - travel;
				Vector3 slide = Vector3.ProjectOnPlane(rest, block.normal);
				// Against wall-like normals, the vertical part of the leftover move is kept. If
				// the slide keeps less than 8% of the squared leftover length (about 28% of its
				// length, so nearly head-on), a sideways push of 0.52 × the horizontal leftover is
				// added along the wall. That push always goes to the same side relative to the
				// normal.
				if (Mathf.Abs(block.normal.y) < 0.5f)
				{
					slide.y = rest.y;
					if (slide.sqrMagnitude < rest.sqrMagnitude * 0.08f)
					{
						slide += Vector3.Cross(Vector3.up, block.normal).normalized * new Vector2(rest.x, rest.z).magnitude * 0.52f;
					}
				}
				RaycastHit slideBlock;
				// The slide is clipped by a second sweep. There is no second slide after that.
				if (KaijuTerrain.Sweep(start + travel, radius, height * s, step, slide, out slideBlock, false))
				{
					slide = slide.normalized * Mathf.Clamp(slideBlock.distance - 0.045f, 0f, slide.magnitude);
				}
				delta = travel + slide;
				lift = Mathf.Max(0f, this.previousLift + delta.y);
			}
			Vector3 target = this.previous + new Vector3(delta.x, 0f, delta.z);
			// Lets a descending jump land on a surface more than one step above current support.
			// The probe runs from just above the current height down by the descent plus 0.22·s.
			if (this.previousLift > 0.25f * s && delta.y < 0f)
			{
				Vector3 landing;
				Vector3 landingNormal;
				if (KaijuTerrain.Floor(new Vector3(target.x, start.y + 0.1f * s, target.z), -delta.y + 0.22f * s, out landing, out landingNormal) && landing.y > this.support + step)
				{
					this.support = landing.y;
					lift = 0f;
					this.fallSpeed = 0f;
				}
			}
			// lead raises the ray origin in proportion to speed (1.3 × the horizontal move, capped
			// at 3·s). The ray is at least 100 long, so ground far below is still found.
			float lead = Mathf.Min(1.3f * new Vector2(target.x - this.previous.x, target.z - this.previous.z).magnitude, 3f * s);
			Vector3 floor;
			Vector3 floorNormal;
			bool found = KaijuTerrain.Floor(new Vector3(target.x, this.support + rise + lead + 0.12f * s, target.z), Mathf.Max(100f, 12f * s) + lead + rise, out floor, out floorNormal);
			bool stepUp = false;
			// If nothing was found, or the floor is more than 0.5·s below support, a second probe
			// from 3.2·rise up with minUp 0.25 accepts a steeper surface 0.2·s to 3.2·rise above
			// support as a step-up.
			if (!found || floor.y < this.support - 0.5f * s)
			{
				if (lift < 0.3f * s)
				{
					Vector3 stepPoint;
					Vector3 stepNormal;
					if ((target - this.previous).sqrMagnitude > 1E-06f && KaijuTerrain.Floor(new Vector3(target.x, this.support + 3.2f * rise, target.z), 3.2f * rise + 0.5f * s, out stepPoint, out stepNormal, 0.25f) && stepPoint.y > this.support + 0.2f * s && stepPoint.y - this.support <= 3.2f * rise)
					{
						floor = stepPoint;
						floorNormal = stepNormal;
						found = true;
						stepUp = true;
					}
				}
			}
			if (found)
			{
				// Cliff guard: when not stepping up, not allowed to drop, and on the ground, a
				// floor more than 2.4·s below support cancels the move if there is ground under
				// previous.
				if (!stepUp && !canDrop && lift < 0.3f * s && this.support - floor.y > 2.4f * s && delta.sqrMagnitude > 0.001f)
				{
					Vector3 back;
					if (KaijuTerrain.Floor(new Vector3(this.previous.x, this.support + step, this.previous.z), step + 1.5f * s, out back, out floorNormal))
					{
						target = this.previous;
						floor = back;
					}
				}
				float travelled = new Vector2(target.x - this.previous.x, target.z - this.previous.z).magnitude;
				// Tolerance for stepping down without falling. For example, with s = 1, travelled
				// = 0.3 and step = 0.85, snap = 0.12 + min(0.54, 0.85) = 0.66.
				float snap = 0.12f * s + ((lift < 0.3f * s && this.fallSpeed <= 0.001f) ? Mathf.Min(1.8f * travelled, step) : 0f);
				if (floor.y > this.support + step)
				{
					// Support is eased upward by max(0.2·s, 9·s·dt) per frame, or 6·s·dt for a
					// step-up. A step-up also covers only 55% of the horizontal move.
					this.support = Mathf.Min(floor.y, this.support + Mathf.Max(0.2f * s, (stepUp ? 6f : 9f) * s * dt));
					this.fallSpeed = 0f;
					if (stepUp)
					{
						target = this.previous + (target - this.previous) * 0.55f;
					}
				}
				else if (floor.y >= this.support - snap)
				{
					this.support = floor.y;
					this.fallSpeed = 0f;
				}
				else
				{
					// Falling speed grows by 24 per second, capped at 80, and support never drops
					// below the found floor. For example, with dt = 0.02 the first frame gives
					// speed 0.48 and a drop of 0.0096.
					this.fallSpeed = Mathf.Min(this.fallSpeed + 24f * dt, 80f);
					this.support = Mathf.Max(floor.y, this.support - this.fallSpeed * dt);
					if (this.support <= floor.y + 0.001f)
					{
						this.fallSpeed = 0f;
					}
				}
			}
			else
			{
				// With no floor found and the body grounded and moving, the move is reverted if
				// there is ground under previous. Otherwise the code tries probes from 10·s up at
				// the target, then at previous. If both miss, it falls with no floor limit.
				if (lift < 0.3f * s && (target - this.previous).sqrMagnitude > 1E-06f)
				{
					if (KaijuTerrain.Floor(new Vector3(this.previous.x, this.support + step, this.previous.z), step + 1.5f * s, out floor, out floorNormal))
					{
						target = this.previous;
						this.support = floor.y;
						this.fallSpeed = 0f;
					}
					else if (KaijuTerrain.Floor(new Vector3(target.x, this.support + 10f * s, target.z), 10f * s + step, out floor, out floorNormal) || KaijuTerrain.Floor(new Vector3(this.previous.x, this.support + 10f * s, this.previous.z), 10f * s + step, out floor, out floorNormal))
					{
						this.support = floor.y;
						this.fallSpeed = 0f;
					}
					else
					{
						this.fallSpeed = Mathf.Min(this.fallSpeed + 24f * dt, 80f);
						this.support -= this.fallSpeed * dt;
					}
				}
				else if (KaijuTerrain.Floor(new Vector3(target.x, this.support + 10f * s, target.z), 10f * s + step, out floor, out floorNormal) || KaijuTerrain.Floor(new Vector3(this.previous.x, this.support + 10f * s, this.previous.z), 10f * s + step, out floor, out floorNormal))
				{
					this.support = floor.y;
					this.fallSpeed = 0f;
				}
				else
				{
					this.fallSpeed = Mathf.Min(this.fallSpeed + 24f * dt, 80f);
					this.support -= this.fallSpeed * dt;
				}
			}
			// Grounded stays true for up to 0.18 s of air time while lift is low.
			bool settled = lift < 0.3f * s && this.fallSpeed <= 0.001f;
			this.airTime = (settled ? 0f : (this.airTime + dt));
			this.Grounded = settled || (lift < 0.3f * s && this.airTime < 0.18f);
			pos.x = target.x;
			pos.z = target.z;
			ground = this.support;
			this.previous = pos;
			this.previousLift = lift;
		}

		public KaijuTerrain()
		{
		}

		/// <summary>
		/// Shared by Floor, DugAbove and Sweep. Each query overwrites it, and each of those methods
		/// reads its results before returning.
		/// </summary>
		private static readonly RaycastHit[] hits = new RaycastHit[64];

		/// <summary>
		/// Overlap buffer for Depenetrate. Overlaps beyond 32 are dropped.
		/// </summary>
		private static readonly Collider[] inside = new Collider[32];

		private Vector3 previous;

		/// <summary>
		/// Ground height under the body. It is eased rather than snapped when rising by more than a
		/// step or falling below the snap tolerance.
		/// </summary>
		private float support;

		private float previousLift;

		/// <summary>
		/// Downward speed in units per second, capped at 80 and zeroed whenever a floor is taken as
		/// support.
		/// </summary>
		private float fallSpeed;

		private float airTime;

		private bool initialized;

		/// <summary>
		/// One-frame permission to walk off a drop deeper than 2.4·s.
		/// </summary>
		internal bool AllowDrop;

		internal bool Ghost;

		internal bool Climb;

		/// <summary>
		/// Created on first use, kept across scene loads, and shared by all instances.
		/// </summary>
		private static CapsuleCollider probe;

		/// <summary>
		/// Time of the last climb frame. It opens a 0.7 s window for continuing a climb.
		/// </summary>
		private float climbedAt = -10f;
	}
	internal static class Ultimate
	{
		/// <summary>
		/// A null config entry counts as enabled. Ultimates also stay closed for the first 13 s of
		/// battle.
		/// </summary>
		internal static bool On
		{
			get
			{
				return (Plugin.Ultimates == null || Plugin.Ultimates.Value) && Ultimate.Elapsed >= OpenAfter;
			}
		}

		internal static bool Enabled
		{
			get
			{
				return Plugin.Ultimates == null || Plugin.Ultimates.Value;
			}
		}

		/// <summary>
		/// Returns 0 at full health and rises linearly to 1 at half health, then stays there. For
		/// example, 75/100 gives 0.25 / 0.5 = 0.5. A maxHp of 0 or less gives 0.
		/// </summary>
		internal static float HpNear(float hp, float maxHp)
		{
			if (maxHp <= 0f)
			{
				return 0f;
			}
			return Mathf.Clamp01((1f - hp / maxHp) / 0.5f);
		}

		internal static float Elapsed
		{
			get
			{
				BattleClock.Ensure();
				return BattleClock.Seconds;
			}
		}

		/// <summary>
		/// Same as Gate, but only after 25 s of battle.
		/// </summary>
		internal static bool Forced(float hp, float maxHp, bool used)
		{
			return Ultimate.On && !used && Ultimate.Elapsed >= ForceAfter && maxHp > 0f && hp > 0f && hp < HpGate * maxHp;
		}

		/// <summary>
		/// Stores an expiry time per unit id, and a later call overwrites it. Warded compares it to
		/// Time.time, so expired entries stay until Unward removes them.
		/// </summary>
		internal static void Ward(UnitRef u, float seconds)
		{
			if (u == null)
			{
				return;
			}
			Ultimate.ward[u.id] = Time.time + seconds;
		}

		internal static void Unward(UnitRef u)
		{
			if (u == null)
			{
				return;
			}
			Ultimate.ward.Remove(u.id);
		}

		internal static bool Warded(UnitRef u)
		{
			float until;
			return u != null && Ultimate.ward.TryGetValue(u.id, out until) && Time.time < until;
		}

		internal static bool Gate(float hp, float maxHp, bool used)
		{
			return Ultimate.On && !used && maxHp > 0f && hp > 0f && hp < HpGate * maxHp;
		}

		/// <summary>
		/// Dead or warded targets are ignored. A giant takes half its current pool, capped by the
		/// attacker's remaining budget. Non-giants take unitDmg through the owner.
		/// </summary>
		internal static void Strike(IKaiju owner, UnitRef by, UnitRef t, float unitDmg, Vector3 push)
		{
			if (t == null || t.unit == null || t.Dead || Ultimate.Warded(t))
			{
				return;
			}
			if (t.Giant)
			{
				Color color;
				Color core;
				Anime.ColOf(by, out color, out core);
				Anime.Hit(Ultimate.Mid(t), KaijuOps.Girth(t), color, core);
				Ultimate.Tally tally = Ultimate.Mark(by, t);
				Ultimate.Deal(by, t, Mathf.Min(KaijuOps.Pool(t) * 0.5f, tally.Left), tally);
				return;
			}
			if (owner != null)
			{
				owner.Hurt(t, unitDmg, push);
			}
		}

		/// <summary>
		/// A giant takes fracOfMax of the pool recorded when the tally started, capped by the
		/// budget. A fracOfMax of 0 or less deals nothing to a giant. A non-giant takes unitDmg
		/// only when it is positive.
		/// </summary>
		internal static void Wound(IKaiju owner, UnitRef by, UnitRef t, float fracOfMax, float unitDmg, Vector3 push, bool flash)
		{
			if (t == null || t.unit == null || t.Dead || Ultimate.Warded(t))
			{
				return;
			}
			if (t.Giant)
			{
				if (flash)
				{
					Color color;
					Color core;
					Anime.ColOf(by, out color, out core);
					Anime.Hit(Ultimate.Mid(t), KaijuOps.Girth(t), color, core);
				}
				if (fracOfMax > 0f)
				{
					Ultimate.Tally tally = Ultimate.Mark(by, t);
					Ultimate.Deal(by, t, Mathf.Min(fracOfMax * tally.pool0, tally.Left), tally);
					return;
				}
			}
			else if (owner != null && unitDmg > 0f)
			{
				owner.Hurt(t, unitDmg, push);
			}
		}

		/// <summary>
		/// The attacker id goes in the upper 32 bits and the target id in the lower 32. The uint
		/// cast stops a negative target id from overwriting the upper bits. A null attacker uses 0.
		/// A tally resets 20 s after creation, because at is never updated.
		/// </summary>
		private static Ultimate.Tally Mark(UnitRef by, UnitRef t)
		{
			long key = ((long)(by != null ? by.id : 0) << 32) ^ (uint)t.id;
			Ultimate.Tally tally;
			if (!Ultimate.tallies.TryGetValue(key, out tally) || Time.time - tally.at > 20f)
			{
				tally = new Ultimate.Tally
				{
					pool0 = KaijuOps.Pool(t),
					dealt = 0f,
					at = Time.time
				};
				Ultimate.tallies[key] = tally;
			}
			return tally;
		}

		/// <summary>
		/// Deal adds to dealt before applying damage. If the hit would leave the pool below 12% of
		/// max health, only the part above that floor is shared and UltDoom gets (pool −
		/// hp)/maxHealth. For example, pool 200, max 1000 and hp 150 give floor 120, a share of
		/// 80/200 = 0.4, and UltDoom 0.05.
		/// </summary>
		private static void Deal(UnitRef by, UnitRef t, float hp, Ultimate.Tally m)
		{
			if (hp <= 0f)
			{
				return;
			}
			m.dealt += hp;
			float pool = Mathf.Max(1f, KaijuOps.Pool(t));
			float maxHealth = Mathf.Max(1f, t.MaxHealth);
			float floorHp = 0.12f * maxHealth;
			if (pool - hp < floorHp)
			{
				float shared = pool - floorHp;
				if (shared > 0f)
				{
					KaijuOps.Share(by, t, shared / pool);
				}
				UltDoom.Add(by, t, (pool - hp) / maxHealth);
				return;
			}
			KaijuOps.Share(by, t, hp / pool);
		}

		/// <summary>
		/// A null unit gives zero. A giant without sgod falls back to Behemoth.Aim.
		/// </summary>
		internal static Vector3 Mid(UnitRef o)
		{
			if (o == null)
			{
				return Vector3.zero;
			}
			if (!o.Giant)
			{
				return o.Center;
			}
			if (o.sgod != null)
			{
				return o.sgod.BodyCenter;
			}
			return Behemoth.Aim(o);
		}

		/// <summary>
		/// Returns enemies of by whose Mid is within r plus their girth (0.5 for non-giants), with
		/// the vertical offset scaled by 0.6. For example, girth 5 at a flat distance of 12 with r
		/// = 8 gives 7 ≤ 8, so it is included. The list is sorted nearest first by unscaled
		/// distance.
		/// </summary>
		internal static List<UnitRef> Around(UnitRef by, Vector3 c, float r)
		{
			List<UnitRef> result = new List<UnitRef>();
			List<UnitRef> units = Game.Units;
			if (units == null || by == null)
			{
				return result;
			}
			for (int i = 0; i < units.Count; i++)
			{
				UnitRef other = units[i];
				if (other != null && !(other.unit == null) && !other.Dead && by.IsEnemyOf(other))
				{
					float girth = (other.Giant ? KaijuOps.Girth(other) : 0.5f);
					Vector3 offset = Ultimate.Mid(other) - c;
					offset.y *= 0.6f;
					if (offset.magnitude - girth <= r)
					{
						result.Add(other);
					}
				}
			}
			result.Sort((UnitRef a, UnitRef b) => (Ultimate.Mid(a) - c).sqrMagnitude.CompareTo((Ultimate.Mid(b) - c).sqrMagnitude));
			return result;
		}

		/// <summary>
		/// If the target is directly above or below, a random direction is used. y is zeroed again
		/// because insideUnitSphere has a vertical part.
		/// </summary>
		internal static Vector3 Throw(Vector3 from, UnitRef o, float speed, float lift)
		{
			Vector3 flat = Ultimate.Mid(o) - from;
			flat.y = 0f;
			if (flat.sqrMagnitude < 0.0001f)
			{
				flat = UnityEngine.Random.insideUnitSphere;
			}
			flat.y = 0f;
			return flat.normalized * speed + Vector3.up * lift;
		}

		/// <summary>
		/// Registers the cast, keeps the caster steadfast for 30 s, and plays a beam and a ring. A
		/// caster with levi gets a closed cast that cannot be answered. Otherwise, the nearest open
		/// enemy cast within 420 starts a clash.
		/// </summary>
		internal static UltCast Begin(UnitRef who, IKaiju kaiju, Color col, Color core, string name, Action<Vector3, float> pose)
		{
			Ultimate.Prune();
			UltCast cast = new UltCast
			{
				who = who,
				kaiju = kaiju,
				col = col,
				core = core,
				name = name,
				since = Time.time,
				pose = pose
			};
			Ultimate.casts.Add(cast);
			Combat.Steadfast(who, 30f);
			KaijuMusic.Moment(who, false);
			Vector3 mid = Ultimate.Mid(who);
			Glyphs.Line(mid, mid + Vector3.up * 120f, 3f, Pal.A(col, 0.5f), 0.6f, true);
			Fx.Ring(mid, Fx.Rot(Vector3.up, Vector3.forward), 2f, 40f, 0.7f, Pal.A(col, 0.6f), true, true);
			if (who.levi != null)
			{
				cast.open = false;
				return cast;
			}
			UltCast rival = Ultimate.Rival(who, AnswerRange);
			if (rival != null)
			{
				UltimateClash.Start(rival, cast);
			}
			return cast;
		}

		/// <summary>
		/// Needs health below 95% of max, an answerable enemy cast within AnswerRange, and
		/// Combat.Free.
		/// </summary>
		internal static bool Answer(UnitRef me, float hp, float maxHp, bool used)
		{
			return Ultimate.On && !used && me != null && maxHp > 0f && hp > 0f && hp < AnswerBelow * maxHp && Ultimate.Rival(me, AnswerRange) != null && Combat.Free(me);
		}

		internal static void End(UltCast c)
		{
			if (c == null)
			{
				return;
			}
			c.open = false;
			if (c.who != null)
			{
				Combat.Unsteadfast(c.who);
			}
			Ultimate.casts.Remove(c);
		}

		/// <summary>
		/// Picks the nearest open, unclashed enemy cast strictly within range. Casts are skipped if
		/// either side has levi.
		/// </summary>
		internal static UltCast Rival(UnitRef me, float range)
		{
			Ultimate.Prune();
			UltCast best = null;
			float bestSq = range * range;
			for (int i = 0; i < Ultimate.casts.Count; i++)
			{
				UltCast cast = Ultimate.casts[i];
				if (cast.open && !(cast.clash != null) && cast.who != me && me != null && !(me.levi != null) && !(cast.who.levi != null) && me.IsEnemyOf(cast.who))
				{
					float distSq = (cast.At - Ultimate.Mid(me)).sqrMagnitude;
					if (distSq < bestSq)
					{
						bestSq = distSq;
						best = cast;
					}
				}
			}
			return best;
		}

		/// <summary>
		/// Drops casts whose caster is gone, dead or older than 20 s, and releases steadfast. It
		/// iterates backward so RemoveAt does not skip entries.
		/// </summary>
		private static void Prune()
		{
			for (int i = Ultimate.casts.Count - 1; i >= 0; i--)
			{
				UltCast cast = Ultimate.casts[i];
				if (cast.who == null || cast.who.unit == null || cast.who.Dead || Time.time - cast.since > 20f)
				{
					if (cast.who != null)
					{
						Combat.Unsteadfast(cast.who);
					}
					Ultimate.casts.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Like Answer, but with a caller-given range and without the Combat.Free check.
		/// </summary>
		internal static bool GateOrAnswer(UnitRef me, float hp, float maxHp, bool used, float range)
		{
			return Ultimate.Gate(hp, maxHp, used) || (Ultimate.On && !used && maxHp > 0f && hp > 0f && hp < AnswerBelow * maxHp && Ultimate.Rival(me, range) != null);
		}

		internal static void Tell(UnitRef me, Color col, float size)
		{
			if (me == null || me.unit == null)
			{
				return;
			}
			// The hash offsets the phase so that different units pulse out of step. Sparks appear
			// on average about 6 times per second.
			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f + me.GetHashCode());
			Glyphs.Glow(Ultimate.Mid(me), size * 0.6f, size * (1.2f + 0.25f * pulse), Pal.A(col, 0.05f + 0.06f * pulse), 0f, true);
			if (UnityEngine.Random.value < Time.deltaTime * 6f)
			{
				Fx3D.Sparks(Ultimate.Mid(me) + UnityEngine.Random.insideUnitSphere * size, Vector3.up, 2, 3f, Color.white, col, 0.05f);
			}
		}

		private static readonly Dictionary<int, float> ward = new Dictionary<int, float>();

		private static readonly Dictionary<long, Ultimate.Tally> tallies = new Dictionary<long, Ultimate.Tally>();

		private static readonly List<UltCast> casts = new List<UltCast>();

		/// <summary>
		/// Gate, Forced and Answer all require hp above 0. The first two also require hp below
		/// HpGate·maxHp.
		/// </summary>
		internal const float HpGate = 0.5f;

		internal const float OpenAfter = 13f;

		internal const float ForceAfter = 25f;

		internal const float AnswerRange = 420f;

		internal const float AnswerBelow = 0.95f;

		/// <summary>
		/// Tally is a class, so updating dealt in Deal changes the stored entry. Left is half of
		/// pool0 minus dealt, never below 0.
		/// </summary>
		private sealed class Tally
		{
			public float Left
			{
				get
				{
					return Mathf.Max(0f, this.pool0 * 0.5f - this.dealt);
				}
			}

			public float pool0;

			public float dealt;

			public float at;
		}
	}
}
