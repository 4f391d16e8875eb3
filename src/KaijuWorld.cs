/*
 * Turns cut building cells into debris: rigid pieces, grit rocks, dust and effects. Debris sorts
 * the removed cells into ones that are always crumbled and ones that may become pieces. Sections
 * splits the candidate cells into face-connected components and Voronoi parts, and SpawnPiece
 * builds each part's mesh and rigidbody from a pooled object taken with Rent. A piece's collisions
 * come back through PieceHit and OnPieceHit, which can add an impact to the building that was
 * struck or mark the piece for Shatter. Shatter splits the piece into next-generation pieces and
 * hands the original back to the pool with Return. Non-forced spawns share the framePieces counter
 * with the FramePieceMax cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace FennoVio
{
	// Structures as physical objects. Each building is voxelized and its colour is read back from off-screen
	// captures. Cutting carves the voxel solid; a cut spawns a bounded budget of pieces split by Voronoi, and
	// what is too small to split becomes grit and dust. Pieces carry their own cells, so a second hit shatters
	// them into finer pieces with no special casing.
	internal sealed partial class KaijuWorld : MonoBehaviour
	{
		/// <summary>
		/// Once framePieces reaches this cap, SpawnPiece refuses non-forced spawns. Forced spawns
		/// from Shatter get past the cap but still raise the counter.
		/// </summary>
		private const int FramePieceMax = 10;
		private int framePieces;
		/// <summary>
		/// Earliest Time.time at which OnPieceHit may emit another dust-and-gravel burst. Bursts
		/// are at least 0.06 s apart across all pieces.
		/// </summary>
		private float impactT;

		// A piece keeps colliding after its impact, so latch once.
		internal static void PieceHit(KaijuPieceHit h, Collision c)
		{
			// Static entry point from the collision component, using the single live instance. Any
			// exception from handling goes to Fail and does not escape the physics callback.
			if (inst == null || h == null) { return; }
			try { inst.OnPieceHit(h.piece as Piece, c); }
			catch (Exception x) { Fail(x); }
		}

		// Offer a big piece's impact back to the voxel chain: the building chips right where it was struck.
		private void OnPieceHit(Piece pc, Collision c)
		{
			// Returned pieces have null vox and cells, so late collisions after Return are
			// ignored. A queued piece is not queued a second time.
			if (pc == null || pc.settled || pc.queued || pc.vox == null || pc.cells == null || c == null) { return; }
			float rv = c.relativeVelocity.magnitude;
			// When the collision reports no contacts, the piece's centre of mass stands in for the
			// hit point.
			Vector3 hitAt = c.contactCount > 0 ? c.GetContact(0).point : pc.rb.worldCenterOfMass;
			// Only big pieces chain, once per 0.35 s, into a shown building, and only while fewer
			// than 16 impacts are pending.
			if (pc.big && rv > 4f && c.collider != null && Time.time > pc.chainT && impacts.Count < 16
				&& colVox.TryGetValue(c.collider.GetInstanceID(), out Vox hitVox) && hitVox.shown)
			{
				pc.chainT = Time.time + 0.35f;
				// m is the piece's volume in world units: cells times v cubed. Example: 400 cells
				// at v = 0.25 give m = 6.25, whose cube root is about 1.84, so R is about 1.66,
				// clamped between 2v and 4. A relative speed of 10 gives power 6.
				float m = pc.cells.Length * pc.vox.v * pc.vox.v * pc.vox.v;
				impacts.Add(new Impact { x = hitVox, at = hitAt, dir = Flat(c.relativeVelocity),
					R = Mathf.Clamp(Mathf.Pow(m, 0.333f) * 0.9f, hitVox.v * 2f, 4f),
					power = Mathf.Clamp(rv * 0.6f, 2f, 12f) });
			}
			// && binds tighter than ||. Only generation-0 pieces can be queued: those with 200 or
			// more cells above speed 5, or 50 or more cells above speed 9 while fewer than 5
			// pieces have spawned. Shatter reads hitAt as the centre for its effects and its hurt
			// sphere. Children are generation 1 or higher, so they never queue.
			if (pc.gen < 1 && pc.cells.Length >= 200 && rv > 5f || (pc.gen < 1 && pc.cells.Length >= 50 && rv > 9f && framePieces < 5))
			{ pc.queued = true; pc.hitAt = hitAt; return; }
			// Chip effects only. They are skipped when the level-of-detail factor at the hit is
			// zero, and their radius is half the piece size, clamped to 0.3–1.5.
			if (rv > 7f && pc.cells.Length >= 8 && Time.time > impactT)
			{ impactT = Time.time + 0.06f; if (Vfx.Lod(hitAt) > 0f) { Dust(hitAt, Mathf.Clamp(pc.size * 0.5f, 0.3f, 1.5f), pc.vox); Gravel(pc.vox, pc.cells, hitAt, Vector3.up, 2.5f, 3); } }
		}

		// Pieces need a layer that collides with itself and with the ground. If every landable layer is ignored,
		// pieces fall through the map forever, so check the matrix and fall back to Default, then the ground layer.
		private int PieceLayer(int l)
		{
			// A negative groundLayer means no ground layer is known, so the requested layer is
			// kept unchanged.
			if (groundLayer < 0) { return l; }
			if (!Physics.GetIgnoreLayerCollision(l, l) && !Physics.GetIgnoreLayerCollision(l, groundLayer)) { return l; }
			// Default is accepted only if it collides with itself, with the ground and with the
			// requested layer, so pieces still meet the other objects on that layer.
			if (!Physics.GetIgnoreLayerCollision(0, 0) && !Physics.GetIgnoreLayerCollision(0, groundLayer) && !Physics.GetIgnoreLayerCollision(0, l)) { return 0; }
			if (!Physics.GetIgnoreLayerCollision(groundLayer, groundLayer) && !Physics.GetIgnoreLayerCollision(groundLayer, l)) { return groundLayer; }
			// When no candidate passes, the requested layer is used as it is.
			return l;
		}

		// ----- pieces -----

		private Piece Rent()
		{
			while (pool.Count > 0)
			{
				Piece r = pool.Pop();
				// Pool entries whose GameObject has been destroyed are dropped, and the loop tries
				// the next one.
				if (r.go == null) { continue; }
				r.go.SetActive(true); r.rb.isKinematic = false;
				return r;
			}
			GameObject o = new GameObject("TAE_Piece");
			Track(o);
			Piece pc = new Piece { go = o, tr = o.transform };
			// Both colliders start disabled, and SpawnPiece enables one of them. The mesh is
			// marked dynamic because every reuse rewrites it.
			pc.hull = o.AddComponent<MeshCollider>(); pc.hull.convex = true; pc.hull.enabled = false;
			pc.mesh = new Mesh { name = "tae_piece" }; pc.mesh.MarkDynamic(); TrackAsset(pc.mesh);
			MeshFilter mf = o.AddComponent<MeshFilter>(); mf.sharedMesh = pc.mesh;
			pc.mr = o.AddComponent<MeshRenderer>(); pc.mr.receiveShadows = true;
			pc.box = o.AddComponent<BoxCollider>(); pc.box.enabled = false;
			pc.rb = o.AddComponent<Rigidbody>(); pc.rb.drag = 0.05f; pc.rb.angularDrag = 0.35f;
			pc.rb.sleepThreshold = 0.15f; pc.rb.maxDepenetrationVelocity = 4f;
			pc.rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
			pc.hit = o.AddComponent<KaijuPieceHit>(); pc.hit.piece = pc;
			return pc;
		}

		private void Return(Piece pc)
		{
			// Clearing vox and cells first makes OnPieceHit ignore this piece even if its
			// GameObject is gone and it is not pooled.
			pc.vox = null; pc.cells = null; pc.queued = false; pc.settled = false;
			if (pc.go == null) { return; }
			// The hull's mesh is detached and the body made kinematic before deactivation, so a
			// pooled piece holds no collider data until it is spawned again.
			pc.rb.isKinematic = true; pc.box.enabled = false; pc.hull.enabled = false; pc.hull.sharedMesh = null;
			pc.go.SetActive(false);
			pool.Push(pc);
		}

		private Piece SpawnPiece(Vox x, IList<int> cells, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 ang, bool hot, int gen, bool force)
		{
			// Returns null for empty cells, for a spent budget on non-forced calls, or for an
			// empty mesh. The counter rises before the mesh check, so an empty mesh still uses up
			// one spawn.
			if (cells.Count == 0 || (!force && framePieces >= FramePieceMax)) { return null; }
			framePieces++;
			// FillPiece and Mesher fill the shared mesh buffers (mt, mv) that WriteMesh reads. All
			// three must run in this order with no other meshing in between.
			FillPiece(x, cells);
			Mesher(x, 0, 0, 0);
			if (mt.Count == 0) { return null; }
			Piece pc = Rent();
			WriteMesh(pc.mesh);
			pc.verts = mv.Count;
			pc.go.layer = PieceLayer(x.layer);
			// The mesh is in building-local voxel units, so callers pass the building's origin and
			// rotation (Sections) or the parent piece's pose (Shatter). This keeps the cells where
			// they were.
			pc.tr.SetPositionAndRotation(pos, rot);
			pc.mr.sharedMaterial = x.mat;
			int ncells = cells.Count;
			pc.big = ncells >= 40;
			float density = x.st != null ? x.st.density : 1f;
			if (!force)
			{
				// Larger pieces leave the cut more slowly.
				float ns = Mathf.Clamp(2.2f / (1f + 0.25f * Mathf.Sqrt(ncells)), 0.45f, 1.5f);
				vel *= ns; ang *= ns;
			}
			pc.mr.shadowCastingMode = ncells >= 12 ? ShadowCastingMode.On : ShadowCastingMode.Off;

			Bounds b = pc.mesh.bounds;
			if (ncells >= 150)
			{
				pc.box.enabled = false;
				// Pieces of 150 cells or more get a convex hull of their own mesh. Nulling the
				// mesh first makes the collider take up the rewritten mesh. Smaller pieces use a
				// box.
				pc.hull.sharedMesh = null; pc.hull.sharedMesh = pc.mesh; pc.hull.enabled = true;
			}
			else
			{
				pc.hull.enabled = false;
				pc.box.center = b.center;
				// The box is 85% of the mesh bounds but at least 0.8 voxel on each side, so thin
				// pieces keep a collider with some thickness.
				pc.box.size = Vector3.Max(b.size * 0.85f, Vector3.one * (x.v * 0.8f));
				pc.box.enabled = true;
			}
			pc.rb.interpolation = pc.big ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
			pc.rb.isKinematic = false;
			// Mass is volume × 450 × density. Example: 100 cells at v = 0.25 give 1.5625 × 450 ≈
			// 703, inside the 0.5–1200 clamp.
			pc.rb.mass = Mathf.Clamp(ncells * x.v * x.v * x.v * 450f * density, 0.5f, 1200f);
			pc.rb.drag = ncells < 30 ? 0.12f : 0.02f;
			pc.rb.angularDrag = ncells >= 150 ? 0.9f : 0.3f;
			pc.rb.velocity = Vector3.ClampMagnitude(vel, 40f);
			pc.rb.angularVelocity = ang;
			pc.rb.WakeUp();

			pc.vox = x;
			// The piece gets its own copy of the cells, so later changes to the caller's list do
			// not affect it. Shatter and Gravel read these cells.
			pc.cells = new int[ncells];
			cells.CopyTo(pc.cells, 0);
			pc.gen = gen;
			pc.age = 0f; pc.fx = 0f; pc.dustT = 0f; pc.stillT = 0f; pc.chainT = 0f; pc.trailT = 0f;
			pc.hot = hot; pc.settled = false; pc.queued = false;
			// size is the largest bounds extent. It sets the dust radius in OnPieceHit and the
			// dust and hurt radii in Shatter.
			pc.size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
			flying.Add(pc);
			dirty = true;
			return pc;
		}

		// Random seeds among the cells; each cell joins its nearest seed under a random metric weighted toward the vertical.
		private static List<int>[] Voronoi(Vox x, IList<int> cells, int seeds)
		{
			int nx = x.nx, slab = x.nx * x.ny;
			// Seeds are drawn with replacement and may coincide, leaving some parts empty. Callers
			// skip or crumble small and empty parts.
			seeds = Mathf.Clamp(seeds, 1, cells.Count);
			Vector3[] centres = new Vector3[seeds];
			for (int s = 0; s < seeds; s++)
			{
				int idx = cells[Random.Range(0, cells.Count)];
				// A cell index is x + nx·(y + ny·z). Example: nx = 4, ny = 3, idx = 29 gives x =
				// 1, y = 1, z = 2. The half-cell jitter breaks distance ties between seeds.
				centres[s] = new Vector3(idx % nx, idx / nx % x.ny, idx / slab) + Random.insideUnitSphere * 0.5f;
			}
			List<int>[] parts = new List<int>[seeds];
			for (int s = 0; s < seeds; s++) { parts[s] = new List<int>(); }
			// With a single seed every cell goes to part 0, and the distance pass is skipped.
			if (seeds == 1) { parts[0].AddRange(cells); return parts; }
			// The vertical weight (1.2–2.2) is larger than the horizontal ones (0.5–1.2). Cells
			// therefore join seeds that are close in height, and parts come out wider than they
			// are tall.
			Vector3 w = new Vector3(Random.Range(0.5f, 1.2f), Random.Range(1.2f, 2.2f), Random.Range(0.5f, 1.2f));
			for (int i = 0; i < cells.Count; i++)
			{
				int idx = cells[i];
				Vector3 p = new Vector3(idx % nx, idx / nx % x.ny, idx / slab);
				int best = 0; float bestD = float.MaxValue;
				for (int s = 0; s < seeds; s++)
				{
					Vector3 d = p - centres[s];
					float dd = d.x * d.x * w.x + d.y * d.y * w.y + d.z * d.z * w.z;
					if (dd < bestD) { bestD = dd; best = s; }
				}
				parts[best].Add(idx);
			}
			return parts;
		}

		private static Vector3 CellLocal(Vox x, int idx)
		{
			int nx = x.nx, slab = x.nx * x.ny;
			// Returns the cell's centre, offset by half a voxel, in building-local world units.
			// CellWorld applies the building's origin and rotation to it.
			return new Vector3((idx % nx + 0.5f) * x.v, (idx / nx % x.ny + 0.5f) * x.v, (idx / slab + 0.5f) * x.v);
		}

		private static Vector3 CellWorld(Vox x, int idx)
		{
			return x.o + x.q * CellLocal(x, idx);
		}

		// Average of the captured views that see the cell; the building's tone when none do.
		private static Color ColorOf(Vox x, int idx)
		{
			Vector3 lp = CellLocal(x, idx);
			Color sum = Color.black;
			int views = 0;
			// Only slots 0, 2 and 4 of the captures are sampled. A slot with no pixel data is
			// skipped.
			for (int d = 0; d < 5; d += 2)
			{
				Color32[] px = x.pix[d];
				if (px == null) { continue; }
				// The matrix maps local points to the −1..1 range. These are remapped to pixels
				// and clamped, so a cell outside a capture takes the nearest edge pixel.
				Vector3 h = x.ndc[d].MultiplyPoint(lp);
				int u = Mathf.Clamp(Mathf.FloorToInt((h.x * 0.5f + 0.5f) * x.rw[d]), 0, x.rw[d] - 1);
				int w = Mathf.Clamp(Mathf.FloorToInt((h.y * 0.5f + 0.5f) * x.rh[d]), 0, x.rh[d] - 1);
				sum += (Color)px[u + x.rw[d] * w];
				views++;
			}
			// Every available slot contributes one pixel with equal weight. Alpha is forced to 1
			// after averaging.
			if (views == 0) { return x.tone; }
			sum /= views;
			sum.a = 1f;
			return sum;
		}

		private void Shatter(Piece pc)
		{
			Vox x = pc.vox;
			// A piece missing its data is just pooled, with no effects.
			if (x == null || pc.cells == null || pc.go == null) { Return(pc); return; }
			Vector3 pos = pc.tr.position; Quaternion rot = pc.tr.rotation;
			Vector3 vel = pc.rb.velocity, com = pc.rb.worldCenterOfMass;
			int ncells = pc.cells.Length;
			// Example: 300 cells give 2 parts, 1000 cells give 4, and 3000 or more are capped at
			// 8.
			List<int>[] parts = Voronoi(x, pc.cells, Mathf.Clamp(ncells / 250, 2, 8));
			// The floor is 10 cells, or 0.06 world volume, whichever is more. At v =
			// 0.25 that gives 10. At v = 0.1 it gives 60.
			int minCells = Mathf.Max(10, Mathf.RoundToInt(0.06f / (x.v * x.v * x.v)));
			List<int> small = new List<int>();
			for (int i = 0; i < parts.Length; i++)
			{
				List<int> part = parts[i];
				if (part.Count == 0) { continue; }
				// Parts below the minimum become no pieces. Their count only raises the gravel
				// amount below.
				if (part.Count < minCells) { small.AddRange(part); continue; }
				Vector3 c = Vector3.zero;
				for (int j = 0; j < part.Count; j++) { c += CellLocal(x, part[j]); }
				// Each child is pushed from the parent's centre of mass towards its own centroid,
				// flattened, plus a random lift. Children are forced past the frame cap and are
				// one generation deeper.
				Vector3 dir = pos + rot * (c / part.Count) - com;
				dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Random.onUnitSphere;
				Vector3 v = vel * 0.3f + Flat(dir) * Random.Range(1f, 2.5f) + Vector3.up * Random.Range(0.2f, 1.2f);
				SpawnPiece(x, part, pos, rot, v, Random.insideUnitSphere * 1.2f, pc.hot, pc.gen + 1, true);
			}
			Vector3 at = pc.hitAt;
			float m = ncells * x.v * x.v * x.v;
			float l = Vfx.Lod(at);
			if (l > 0f)
			{
				// Example: 1000 cells at full detail give 5 rings. Fewer than 600 cells give the
				// minimum of 3.
				int rings = Mathf.Clamp(Mathf.RoundToInt(ncells / 200f * l), 3, 12);
				float rr = Mathf.Clamp(Mathf.Sqrt(ncells) * x.v * 0.25f, 0.8f, 5f);
				DustRing(at, Mathf.Max(pc.size * 0.6f, rr), x.tone, rings);
				if (ncells > 400) { for (int i = 0; i < 3; i++) { Dust(at + Random.insideUnitSphere * pc.size * 0.3f, rr * 0.8f, x); } }
				// Example: 1000 cells with 40 small-part cells give 12 + 10 = 22 gravel bits,
				// clamped to 4–26.
				Gravel(x, pc.cells, at, Vector3.up, 3f, Mathf.Clamp(ncells / 80 + small.Count / 4, 4, 26));
			}
			ShakeAt(at, Mathf.Clamp(m * 0.012f, 0.05f, 0.7f));
			// Units near the impact are hurt once each, scaled by the piece's mass.
			int hurt = Physics.OverlapSphereNonAlloc(at, Mathf.Max(1f, pc.size * 0.7f), hurtCols, -1, QueryTriggerInteraction.Ignore);
			// A unit with several colliders in range is hurt only once. Giants and dead units are
			// skipped, and damage is mass × 3, capped at 5000.
			hurtSeen.Clear();
			for (int i = 0; i < hurt; i++)
			{
				UnitRef u = Game.UnitOf(hurtCols[i]);
				if (u != null && !u.Giant && !u.Dead && hurtSeen.Add(u)) { u.Damage(Mathf.Min(5000f, pc.rb.mass * 3f), Vector3.down); }
			}
			// A null WdSounds setting counts as sounds being enabled.
			if (ncells > 700) { if (Plugin.WdSounds == null || Plugin.WdSounds.Value) Sfx.Play(Sfx.Thump, at, Mathf.Clamp01(0.3f + m * 0.004f), Random.Range(0.4f, 0.55f)); }
			Return(pc);
		}

		// ----- debris -----

		// Split the cells into face-connected components; small components become grit, larger ones are cut
		// into Voronoi pieces within the budget. The queue and the per-building mark stamps are reused.
		private void Sections(Vox x, List<int> cells, int target, int budget, Vector3 aW, Vector3 bW, float R, float power, Vector3 dirN, bool hot, Blow blow, List<int> grit)
		{
			int nx = x.nx, ny = x.ny, nz = x.nz, slab = nx * ny;
			// Each cell is marked done when it is enqueued, so it enters the queue at most once. A
			// queue sized to the whole grid cannot overflow.
			if (queue.Length < x.s.Length) { queue = new int[x.s.Length]; }
		// Each call takes two fresh stamp values, so marks left by earlier calls never match and
		// the mark array need not be cleared. It is cleared only when the stamp nears
		// int.MaxValue.
		x.stamp += 2;
		if (x.stamp >= int.MaxValue - 2) { Array.Clear(x.mark, 0, x.mark.Length); x.stamp = 2; }
		int todo = x.stamp - 1, done = x.stamp;
		for (int i = 0; i < cells.Count; i++) { x.mark[cells[i]] = todo; }
		List<List<int>> comps = new List<List<int>>();
		for (int i = 0; i < cells.Count; i++)
		{
			int start = cells[i];
			if (x.mark[start] != todo) { continue; }
			List<int> acc = new List<int>();
			int qh = 0, qt = 0; queue[qt++] = start; x.mark[start] = done;
			while (qh < qt)
			{
				int idx = queue[qh++]; acc.Add(idx);
				int px = idx % nx, py = idx / nx % ny, pz = idx / slab;
				// Each boundary test keeps a neighbour step from wrapping onto the next row or
				// slab.
				if (px > 0 && x.mark[idx - 1] == todo) { x.mark[idx - 1] = done; queue[qt++] = idx - 1; }
				if (px < nx - 1 && x.mark[idx + 1] == todo) { x.mark[idx + 1] = done; queue[qt++] = idx + 1; }
				if (py > 0 && x.mark[idx - nx] == todo) { x.mark[idx - nx] = done; queue[qt++] = idx - nx; }
				if (py < ny - 1 && x.mark[idx + nx] == todo) { x.mark[idx + nx] = done; queue[qt++] = idx + nx; }
				if (pz > 0 && x.mark[idx - slab] == todo) { x.mark[idx - slab] = done; queue[qt++] = idx - slab; }
				if (pz < nz - 1 && x.mark[idx + slab] == todo) { x.mark[idx + slab] = done; queue[qt++] = idx + slab; }
			}
			comps.Add(acc);
		}

		// Largest first, so the budget goes to the masonry a player sees, rather than to whichever blob the
		// iteration happened to reach first.
		comps.Sort((p, q) => q.Count.CompareTo(p.Count));
		int minCells = Mathf.Max(10, Mathf.RoundToInt(0.06f / (x.v * x.v * x.v)));
		for (int ci = 0; ci < comps.Count; ci++)
		{
			List<int> comp = comps[ci];
			// Components below the minimum, and every component once the budget is spent, go to
			// the caller's grit list.
			if (comp.Count < minCells || budget <= 0)
			{
				grit.AddRange(comp);
				continue;
			}
			// target is cells per piece. Example: 300 cells with target 60 ask for 5 seeds,
			// limited by the remaining budget.
			int seeds = Mathf.Clamp(Mathf.CeilToInt(comp.Count / (float)target), 1, budget);
			List<int>[] parts = Voronoi(x, comp, seeds);
			for (int p = 0; p < parts.Length; p++)
			{
				List<int> acc = parts[p];
				// Parts below half the minimum are crumbled as well. Empty parts from coincident
				// seeds add nothing.
				if (acc.Count < minCells / 2 || budget <= 0) { grit.AddRange(acc); continue; }
				Vector3 c = Vector3.zero; for (int i = 0; i < acc.Count; i++) { c += CellLocal(x, acc[i]); }
				Vector3 pieceW = x.o + x.q * (c / acc.Count);
				// away0 points from the nearest point on the cut segment to the part's centre. It
				// is a random direction when the part sits on the segment.
				Vector3 away0 = pieceW - Closest(aW, bW, pieceW); float h = away0.magnitude; away0 = h > 0.001f ? away0 / h : Random.onUnitSphere;
				Vector3 dirP = dirN.sqrMagnitude > 0f ? dirN : Flat(away0);
				// Knock-back fades with distance. Example: R = 2 and h = 1.6 give proxP = 0.5 and
				// knockP = 0.65. At 1.6R or more it bottoms out at 0.3.
				float proxP = Mathf.Clamp01(1f - h / (R * 1.6f));
				float knockP = Mathf.Lerp(0.3f, 1f, proxP);
				Vector3 vel;
				switch (blow)
				{
					case Blow.Blast: vel = (away0 + Vector3.up * 0.3f + Random.insideUnitSphere * 0.25f) * (power * Random.Range(0.5f, 1f)); break;
					case Blow.Swipe: vel = (dirP * 1.1f + away0 * 0.2f + Vector3.up * 0.3f + Random.insideUnitSphere * 0.15f) * (power * Random.Range(0.6f, 1.1f)); break;
					default: vel = (dirP * 0.8f + away0 * 0.3f + Vector3.up * 0.15f + Random.insideUnitSphere * 0.2f) * (power * Random.Range(0.3f, 0.7f)); break;
				}
				vel *= knockP;
				Vector3 ang = Random.insideUnitSphere * (Random.Range(0.5f, 2.5f) * (acc.Count > 200 ? 0.5f : 1f));
				// The budget is spent even if the spawn fails, and a failed part falls back to
				// grit.
				budget--;
				if (SpawnPiece(x, acc, x.o, x.q, vel, ang, hot, 0, false) == null) { grit.AddRange(acc); }
			}
		}
		}

		private void Debris(Vox x, List<int> gone, List<int> crack, Vector3 aW, Vector3 bW, float R, float power, Vector3 dir, Harm harm, Blow blow)
		{
			int n = gone.Count + crack.Count;
			Vector3 pos = Vector3.zero; int ck = 0;
			// At most about 64 samples are taken from each list: 640 cells step by 10. The average
			// only places the effects.
			for (int i = 0; i < gone.Count; i += Mathf.Max(1, gone.Count / 64)) { pos += CellWorld(x, gone[i]); ck++; }
			for (int i = 0; i < crack.Count; i += Mathf.Max(1, crack.Count / 64)) { pos += CellWorld(x, crack[i]); ck++; }
			pos /= Mathf.Max(1, ck);
			float f = Vfx.Lod(pos);
			bool burn = harm == Harm.Fire;

			Vector3 fly = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero;
			Quaternion inv = Quaternion.Inverse(x.q);
			// The cut segment is moved into building-local space, where SegDist measures the
			// cells.
			Vector3 a = inv * (aW - x.o), b = inv * (bW - x.o);
			List<int> pieceGone = new List<int>(gone.Count);
			List<int> pieceCrack = new List<int>(gone.Count + crack.Count);
			// Beam and Press blows, or a zero detail factor, crumble every cell and make no
			// pieces.
			bool seg = blow == Blow.Beam || blow == Blow.Press || f <= 0f;
			float band = 0.55f * R;
			for (int i = 0; i < gone.Count; i++)
			{
				// Removed cells within 0.55R of the cut stay crumbled. Farther ones, and all crack
				// cells, become piece candidates.
				if (seg || SegDist(CellLocal(x, gone[i]), a, b) < band) { pieceGone.Add(gone[i]); }
				else { pieceCrack.Add(gone[i]); }
			}
			if (seg) { pieceGone.AddRange(crack); } else { pieceCrack.AddRange(crack); }
			// With a zero detail factor, nothing beyond this point is emitted.
			if (f <= 0f) { return; }

			// Example: a Blast of power 5 gives 70. Power 20 gives 10, which is raised to 20.
			int budget = blow == Blow.Blast ? Mathf.Clamp(Mathf.RoundToInt(90 - 4f * power), 20, 80)
				: blow == Blow.Swipe ? 60 : 120;
			int dust = seg ? 0 : Mathf.Max(1, Mathf.RoundToInt(6f * f * (Vfx.Rich ? 1f : 0.6f)));
			// The value named budget is passed as Sections' target cells per piece, and dust as
			// its piece count. Leftovers are added to pieceGone, so they are emitted as rocks
			// below.
			if (pieceCrack.Count > 0) { Sections(x, pieceCrack, budget, dust, aW, bW, R, power, fly, burn && Random.value < 0.4f, blow, pieceGone); }

			// Example: 60 crumbled cells at full detail give 60 / 6 + 4 = 14 rocks, capped at 32.
			// Cells are drawn with replacement.
			int gn = Mathf.RoundToInt(Mathf.Min(pieceGone.Count / 6f + 4f, 32f) * f);
			if (pieceGone.Count > 0)
			{
				for (int pinch = 0; pinch < gn; pinch++)
				{
					int cand = pieceGone[Random.Range(0, pieceGone.Count)];
					Vector3 w = CellWorld(x, cand);
					Vector3 away = Flat(w - Closest(aW, bW, w)) + Random.insideUnitSphere * 0.6f;
					Vector3 gv;
					switch (blow)
					{
						case Blow.Press: gv = (away * 0.6f + Vector3.up) * Random.Range(1.5f, 3.5f); break;
						case Blow.Beam: gv = (away + Vector3.up) * Random.Range(2f, 6f); break;
						default:
							gv = (away * 0.8f + fly * 0.7f + Vector3.up * 0.7f) * Random.Range(0.4f, 1f) * Mathf.Clamp(power, 3f, 18f);
							break;
					}
					Color cc = ColorOf(x, cand);
					if (burn && Random.value < 0.4f) { cc = MB.Mul(cc, 0.3f); }
					float cs = x.v * Random.Range(0.35f, 0.9f);
					Chunks.Emit(ChunkKind.Rock, w, gv, MB.Mul(cc, Random.Range(0.85f, 1.1f)), MB.Mul(cc, 0.75f), cs, cs * 0.9f, Random.Range(1.3f, 2.4f), 18f, 0.15f, x.o.y + x.v);
				}
			}

			// Example: 400 cells at full detail give 8 puffs. Press is limited to 2.
			int dusts = Mathf.Clamp(Mathf.RoundToInt(n / 50f * f), 1, blow == Blow.Press ? 2 : 8);
			float dr = Mathf.Clamp(R * 0.55f, 0.5f, 4.5f);
			for (int i = 0; i < dusts; i++)
			{
				// Picks come from the removed cells when there are any, otherwise from the crack
				// cells.
				int pick = gone.Count > 0 ? gone[Random.Range(0, gone.Count)] : crack[Random.Range(0, crack.Count)];
				Vector3 p = CellWorld(x, pick);
				if (burn) { Chunks.EmitX(ChunkKind.Smoke, p, Vector3.up * Random.Range(1.5f, 3f) + fly * 0.5f, SmokeA, SmokeB, dr * 0.4f, dr * 1.8f, Random.Range(2f, 3.5f), -0.7f, 0.6f, float.NaN, 0.5f, 0); }
				else if (i % 2 == 0)
				{
					Vector3 g = new Vector3(p.x, x.o.y + x.v, p.z);
					Vector3 away = Flat(p - Closest(aW, bW, p));
					RollDust(g, (away + fly).sqrMagnitude > 0.0001f ? (away + fly).normalized : Flat(Random.insideUnitSphere), dr * Random.Range(0.7f, 1.1f), Color.Lerp(x.tone, DustBase, 0.45f));
				}
				else { Dust(p, dr * Random.Range(0.5f, 0.9f), x); }
			}
			if (blow == Blow.Beam)
			{
				// Beams add mist when the harm is ice and embers otherwise, with 10 particles at
				// full detail.
				for (int i = 0; i < Mathf.RoundToInt(10f * f); i++)
				{
					int pick = gone.Count > 0 ? gone[Random.Range(0, gone.Count)] : crack[Random.Range(0, crack.Count)];
					Vector3 p = CellWorld(x, pick);
					if (harm == Harm.Ice)
					{ Chunks.Emit(ChunkKind.Smoke, p, Random.insideUnitSphere * 1.2f, new Color(0.9f, 0.96f, 1f, 0.6f), new Color(0.85f, 0.92f, 1f, 0.2f), R * 0.3f, R * 1.1f, Random.Range(1f, 1.8f), -0.2f, 1.6f, float.NaN); }
					else { Chunks.Emit(ChunkKind.Ember, p, Random.insideUnitSphere * 3f + Vector3.up * 2f, Pal.FlameYellow, Pal.FlameOrange, 0.06f, 0.015f, Random.Range(0.6f, 1.3f), -0.4f, 0.9f, float.NaN); }
				}
				if (harm == Harm.Fire && gone.Count > 0 && Random.value < 0.4f) { AddBurn(CellWorld(x, gone[Random.Range(0, gone.Count)]), Mathf.Clamp(R * 0.45f, 0.3f, 2.5f), Random.Range(4f, 8f)); }
			}
			else if (harm == Harm.Fire && gone.Count > 0 && Random.value < 0.6f) { AddBurn(CellWorld(x, gone[Random.Range(0, gone.Count)]), Mathf.Clamp(R * 0.35f, 0.3f, 2f), Random.Range(3f, 6f)); }
			// Blows of more than 150 cells shake the camera by volume × 0.004, clamped to
			// 0.04–0.35, except for Press.
			if (n > 150 && blow != Blow.Press) { ShakeAt(pos, Mathf.Clamp(n * x.v * x.v * x.v * 0.004f, 0.04f, 0.35f)); }
		}

		private static System.Type fadingFoliage;

		/// <summary>
		/// The single instance that the static PieceHit forwards collisions to.
		/// </summary>
		private static KaijuWorld inst;
		private static bool busy;

		private bool scanned;
		private bool dirty;

		private float phaseT;
		private float crushT;

		private int stampNow;
		private int hitStampNow;

		private int heapVerts;
		private float burnLightT;
		private bool leavesFound;
		private const int GC = 48;
		private IEnumerator groundIt;
		private Ground groundPrep;
		private float groundScanT;

		private static Camera capCam;
		private static Texture2D readTex;

		private UnityEngine.Rendering.AmbientMode savedMode;
		private Color savedAmbient;
		private SphericalHarmonicsL2 savedProbe;
		private bool savedFog;
		private float savedRefl;
		private int frameCaptures;
		private const byte VOut = 0, VSolid = 1, VRoom = 2, VBroken = 3, VBurnt = 4, VIce = 5, VFail = 6;
		private const int CS = 16;
		private int frameRebuilds;
		private int frameStrikes;
		private IEnumerator prepIt;
		private Vox prepVox;
		private float prepScanT;

		private int cvNow;
		private static UnityEngine.Shader voxShader;
		private static bool voxShaderLooked;

		private int gsx, gsy, gsz;
		private int gox, goy, goz;
		private const float Cell = 16f;

		private float bakeT;
	}
}
