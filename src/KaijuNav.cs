/*
 * Steers a body toward a goal over the terrain by choosing, on each call to Steer, a point to head
 * for. It goes straight at the goal while a probe is clear, follows a path from a grid search once
 * one exists, and otherwise falls back to a short detour chosen from a fan of headings. Progress
 * is measured against an anchor position. Time spent without moving far from it escalates through
 * a climb window, a flip of the detour side and a brief ghost window. The owner reports blocking,
 * turning and climbing through Blocked, Turning and ClimbNow, which adjust the shared stuck and
 * direct-probe timers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal sealed class KaijuNav
    {
        /// <summary>
        /// Grid half-extent in cells around the start; Plan never creates a node with |x| or |z|
        /// above this.
        /// </summary>
        const int MaxRange = 64;
        const int MaxExpand = 900;
        const float DirectEvery = 0.25f;
        const float PlanEvery = 0.6f;
        const float FailedPlanEvery = 1.6f;
        /// <summary>
        /// Stuck thresholds in seconds: climbing is tried first at 1.3, the detour side flips at
        /// 2.5, drops are allowed at 5 and ghosting starts at 7.
        /// </summary>
        const float StuckFlip = 2.5f;
        const float StuckDrop = 5f;
        const float StuckGhost = 7f;
        const float GhostFor = 1.6f;
        const float StuckClimb = 1.3f;
        const float ClimbFor = 2.2f;
        const float ClimbMost = 14f;
        const float ClimbRest = 3.5f;
        const float TurnHoldMax = 1.5f;

        readonly float halfWidth;
        readonly float height;
        /// <summary>
        /// anchor and anchorT are where and when the body last made enough progress; stuck is the
        /// time since anchorT.
        /// </summary>
        Vector3 anchor;
        float anchorT;
        int failedPlans;

        /// <summary>
        /// Index into path of the waypoint currently steered at.
        /// </summary>
        int wp;
        /// <summary>
        /// Goal that the current path was planned for; Steer compares it with the live goal to spot
        /// a stale path.
        /// </summary>
        Vector3 planGoal;
        Vector3 detour;
        float stuck;
        float turnHeld;
        int used;
        /// <summary>
        /// Time of the last Steer call; a gap over 0.35 s counts as idle and rebases the anchor.
        /// </summary>
        float lastCall = -10f;
        bool directClear = true;
        float directAt = -10f;
        float blockedAt = -10f;
        float planAt = -10f;
        float sideAt = -10f;
        float detourUntil = -10f;
        float shortcutAt = -10f;
        /// <summary>
        /// Sign (+1 or -1) that mirrors the fan angles, so detours keep favouring one side until it
        /// is flipped.
        /// </summary>
        int side = 1;
        readonly List<Vector3> path = new List<Vector3>();
        float ghostUntil = -10f;
        float climbUntil = -10f;
        float climbSince = -10f;

        readonly Dictionary<int, Node> nodes = new Dictionary<int, Node>();
        readonly List<Node> pool = new List<Node>();
        readonly List<Entry> heap = new List<Entry>();
        readonly List<Vector3> raw = new List<Vector3>();
        /// <summary>
        /// One overlap buffer shared by every instance; colliders past its 48 slots are never
        /// checked.
        /// </summary>
        static readonly Collider[] overlap = new Collider[48];

        /// <summary>
        /// Headings in degrees tried by Feel in this order: straight first, then ever wider turns
        /// alternating sides, so the first clear one deviates least.
        /// </summary>
        static readonly float[] fan = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 125f, -125f, 165f, -165f };

        // 8-connectivity; diagonals are dearer below so a route is the straightest one.
        static readonly int[] nx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] nz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        public KaijuNav(float halfWidth, float height)
        {
            this.halfWidth = halfWidth;
            this.height = height;
        }

        /// <summary>
        /// Returns true while a climb window started by Steer is running. While the body is still
        /// and the climb is under ClimbMost seconds old, the window is kept at least PlanEvery
        /// ahead and anchorT moves forward by the frame time. Stuck therefore stays the same
        /// instead of growing.
        /// </summary>
        public bool ClimbNow(bool still)
        {
            float t = Time.time;
            if (t >= climbUntil)
                return false;
            if (still && t - climbSince < ClimbMost)
            {
                climbUntil = Mathf.Max(climbUntil, t + PlanEvery);
                anchorT = Mathf.Min(t, anchorT + Time.deltaTime);
            }
            return true;
        }

        /// <summary>
        /// Reads as zero once Steer has not been called for 0.35 s, so stale stuck time never
        /// triggers anything.
        /// </summary>
        public float StuckFor => Time.time - lastCall > 0.35f ? 0f : stuck;
        /// <summary>
        /// Once true, Clear and Plan accept any descent and search 40 units deep for ground instead
        /// of 6 (scaled by s).
        /// </summary>
        public bool AllowDrop => StuckFor > StuckDrop || Ghost;
        public bool Ghost => Time.time < ghostUntil;

        public bool Detouring => path.Count > 0 || Time.time < detourUntil;


        /// <summary>
        /// The anchor is not touched here; the cleared lastCall makes the next Steer call idle,
        /// which rebases it.
        /// </summary>
        public void Reset()
        {
            path.Clear();
            stuck = 0f;
            turnHeld = 0f;
            ghostUntil = -10f;
            climbUntil = climbSince = -10f;
            lastCall = -10f;
            directClear = true;
            directAt = blockedAt = planAt = sideAt = detourUntil = shortcutAt = -10f;
            failedPlans = 0;
        }

        public void Turning(float dt)
        {
            // A cap on how much turning in place can hide: at most about 1.5 s per progress window
            // is forgiven before stuck time grows again.
            if (turnHeld > TurnHoldMax)
                return;

            turnHeld += dt;
            // Moving anchorT forward, capped at now, keeps the turn time out of stuck.
            anchorT = Mathf.Min(Time.time, anchorT + dt);
        }

        // The body is standing against something: the direct step is marked blocked and
        // directAt restarts the probe clock.
        public void Blocked()
        {
            // blockedAt holds direct steering off for PlanEvery seconds, even if the next probe
            // reads clear.
            blockedAt = Time.time;
            directClear = false;
            directAt = Time.time;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Grid cell size in world units, never below 1; halfWidth 2 and s 1 give 3.
        /// </summary>
        float Cell(float s) => Mathf.Max(1f, 1.5f * halfWidth * s);

        // Whether a cell has passed a corner: its tangent plane, measured along the
        // NEXT segment.
        static bool Passed(Vector3 at, Vector3 p, Vector3 next)
        {
            // Dot product of the offset from corner p with the next segment; positive means at
            // lies beyond the line through p perpendicular to that segment.
            float dx = next.x - p.x, dz = next.z - p.z;
            return (at.x - p.x) * dx + (at.z - p.z) * dz > 0f;
        }

        public Vector3 Steer(Vector3 pos, float groundY, Vector3 goal, float stop, float s, float speed)
        {
            float t = Time.time;
            // idle is judged against the previous call's time, before lastCall is overwritten
            // below.
            bool idle = t - lastCall > 0.35f;

            Vector3 at = new Vector3(pos.x, groundY, pos.z);
            Vector3 d0 = goal - at;
            d0.y = 0f;
            float dist = d0.magnitude;
            // On arrival the path is dropped and lastCall is cleared, so the next call is treated
            // as idle and starts a fresh anchor.
            if (dist <= stop || dist < 0.5f)
            {
                path.Clear();
                lastCall = -10f;
                return goal;
            }

            if (idle)
            {
                anchor = at;
                anchorT = t;
                stuck = 0f;
                turnHeld = 0f;
            }
            lastCall = t;

            // Distance that counts as progress: what speed covers in PlanEvery, clamped to [0.15s,
            // 1.2s]. With s 1, speed 10 gives 6, clamped to 1.2; speed 1 gives 0.6.
            float progress = Mathf.Clamp(PlanEvery * speed, 0.15f * s, 1.2f * s);
            if (Flat(at, anchor) > progress)
            {
                anchor = at;
                anchorT = t;
                stuck = 0f;
                turnHeld = 0f;
            }
            else stuck = t - anchorT;

            Vector3 dir = d0 / dist;

            // During a climb window the goal is returned directly; the checks below wait until it
            // ends.
            if (t < climbUntil)
                return goal;

            // A climb starts once stuck passes 1.3 s and the last climb ended at least 3.5 s ago;
            // climbSince marks its start for the ClimbMost cap in ClimbNow.
            if (StuckFor > StuckClimb && t - climbUntil > ClimbRest)
            {
                climbSince = t;
                climbUntil = t + ClimbFor;
                return goal;
            }

            if (Ghost)
                return goal;

            // After 7 s stuck the body ghosts straight at the goal for 1.6 s, and the anchor is
            // rebased so stuck counts from zero afterwards.
            if (StuckFor > StuckGhost)
            {
                ghostUntil = t + GhostFor;
                path.Clear();
                anchor = at;
                anchorT = t;
                stuck = 0f;
                turnHeld = 0f;
                return goal;
            }

            // At most once per 2.5 s while stuck, the fan side flips. The path is dropped, planAt
            // is cleared so a replan is due at once, and a mirrored detour is held for 1.1 s.
            if (StuckFor > StuckFlip && t - sideAt > StuckFlip)
            {
                sideAt = t;
                side = -side;
                path.Clear();
                planAt = -10f;
                detour = Feel(at, dir, s);
                detourUntil = t + 1.1f;
            }

            // A detour target lies 6·s ahead along the chosen heading.
            if (t < detourUntil)
                return at + (detour * (6f * s));

            if (t - directAt > DirectEvery)
            {
                directAt = t;
                // The probe reaches dist minus half of stop, clamped to [2s, 18s]; with dist 30,
                // stop 4 and s 1 it is 28, clamped to 18.
                float probe = Mathf.Clamp(dist - 0.5f * stop, 2f * s, 18f * s);
                directClear = Clear(at, at + (dir * probe), s, AllowDrop);
            }

            // Direct steering needs a clear probe, no Blocked report in the last PlanEvery seconds
            // and less than 1.2 s stuck.
            if (directClear && t - blockedAt > PlanEvery && StuckFor < 1.2f)
            {
                path.Clear();
                return goal;
            }

            if (path.Count > 0)
            {
                // A path is replanned when the goal has moved more than max(8s, 35% of dist) from
                // planGoal, when it is over 4 s old, or after 1.5 s stuck with a plan older than
                // 1.5 s.
                bool stale = Flat(goal, planGoal) > Mathf.Max(8f * s, 0.35f * dist)
                    || t - planAt > 4f
                    || StuckFor > 1.5f && t - planAt > 1.5f;
                if (!stale)
                {
                    // A cell is reached once we are within it OR past it around its corner.
                    float reach = Mathf.Max(1.1f * Cell(s), 3f * s);
                    // Advances past reached or passed waypoints but never beyond the last one.
                    while (wp < path.Count - 1 && (Flat(at, path[wp]) < reach || Passed(at, path[wp], path[wp + 1])))
                        wp++;

                    // At most every 0.2 s, one waypoint is skipped when a straight walk to the
                    // following one is clear.
                    if (wp < path.Count - 1 && t - shortcutAt > 0.2f)
                    {
                        shortcutAt = t;
                        if (Clear(at, path[wp + 1], s, AllowDrop))
                            wp++;
                    }

                    // A path whose last waypoint is within reach has served its purpose; it is
                    // cleared and the code falls through to planning.
                    if (wp < path.Count - 1 || Flat(at, path[wp]) > reach)
                        return path[wp];
                }
                path.Clear();
            }

            // Replanning waits PlanEvery (0.6 s) normally, or FailedPlanEvery (1.6 s) after a
            // failed plan.
            if (t - planAt > (failedPlans > 0 ? FailedPlanEvery : PlanEvery))
            {
                planAt = t;
                planGoal = goal;
                if (Plan(at, goal, s))
                {
                    failedPlans = 0;
                    // path[0] is the start cell under the body, so steering begins at the next
                    // point when there is one.
                    wp = path.Count > 1 ? 1 : 0;
                    return path[wp];
                }
                failedPlans++;
            }

            // With no direct route, path or plan this call, a fan detour is held for PlanEvery.
            detour = Feel(at, dir, s);
            detourUntil = t + PlanEvery;
            return at + (detour * (6f * s));
        }

        /// <summary>
        /// Returns the first fan heading, mirrored by side, whose 6·s probe is clear; if none is,
        /// it returns the reverse of dir without probing it.
        /// </summary>
        Vector3 Feel(Vector3 at, Vector3 dir, float s)
        {
            foreach (float r in fan)
            {
                Vector3 step = Quaternion.Euler(0f, r * side, 0f) * dir;
                if (Clear(at, at + (step * 6f * s), s, AllowDrop))
                    return step;
            }

            return -dir;
        }

        static bool FoundGround(Vector3 p, float refY, float s, bool deep, out float y)
        {
            // The ground search begins 3·s above refY; on failure y keeps refY so callers still
            // get a height.
            bool ok = KaijuTerrain.Floor(new Vector3(p.x, refY + 3f * s, p.z), (deep ? 40f : 6f) * s, out Vector3 pos, out _);
            y = ok ? pos.y : refY;
            return ok;
        }

        /// <summary>
        /// Highest allowed rise over a run: 0.85·s plus 1.3 per unit of run; s 1 and run 2 give
        /// 3.45.
        /// </summary>
        float Up(float s, float run) => 0.85f * s + 1.3f * run;
        /// <summary>
        /// With drop set, any descent is accepted.
        /// </summary>
        static float Down(float s, bool drop) => drop ? 100000f : 2.2f * s;

        /// <summary>
        /// Walks the flat line from a to b in even samples, each at most max(s, halfWidth·s) long
        /// and at most 40 in total. Each sample needs ground, a rise or fall within Up and Down of
        /// the previous sample, and a Sweep from the previous sample that reports no hit. Height
        /// starts at a.y. For example, length 18 with s 1 and halfWidth 2 gives 9 samples 2 apart.
        /// </summary>
        public bool Clear(Vector3 a, Vector3 b, float s, bool drop)
        {
            Vector3 delta = b - a;
            delta.y = 0f;
            float len = delta.magnitude;
            if (len < 0.01f)
                return true;

            Vector3 flat = delta / len;
            float stepLen = Mathf.Max(1f * s, halfWidth * s);
            // The 40-sample cap makes samples longer on long segments rather than adding more of
            // them.
            int steps = Mathf.Clamp(Mathf.CeilToInt(len / stepLen), 1, 40);
            float each = len / steps;

            float from = a.y;
            float borne = 0.9f * halfWidth * s;
            Vector3 prev = new Vector3(a.x, from, a.z);

            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = a + flat * each * i;
                if (!FoundGround(p, from, s, drop, out float y))
                    return false;

                float rise = y - from;
                if (rise > Up(s, each) || -rise > Down(s, drop))
                    return false;

                Vector3 q = new Vector3(p.x, y, p.z);
                if (KaijuTerrain.Sweep(prev, borne, height * s, 0.85f * s, q - prev, out _, true))
                    return false;

                prev = q;
                from = y;
            }

            return true;
        }

        /// <summary>
        /// A cell is open when it has ground within 6·s and a capsule standing from 0.85·s above
        /// that ground up to body height overlaps no collider that KaijuTerrain.Map accepts and
        /// KaijuWorld.Breakable rejects.
        /// </summary>
        bool Open(Vector3 p, float refY, float s, out float y)
        {
            if (!FoundGround(p, refY, s, false, out y))
                return false;

            float r = 0.8f * halfWidth * s;
            float lift = 0.85f * s;
            Vector3 c0 = new Vector3(p.x, y + lift + r, p.z);
            // The Max keeps the top sphere from sitting below the bottom one when the body is
            // short.
            Vector3 c1 = new Vector3(p.x, y + Mathf.Max(lift + r, height * s - r), p.z);
            int n = Physics.OverlapCapsuleNonAlloc(c0, c1, r, overlap, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n && i < overlap.Length; i++)
                if (KaijuTerrain.Map(overlap[i]) && !KaijuWorld.Breakable(overlap[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Offsetting by 512 with a stride of 1024 keeps keys distinct for |x| and |z| under 512,
        /// well beyond MaxRange; cell (0,0) maps to 524800.
        /// </summary>
        static int Key(int x, int z) => (x + 512) * 1024 + (z + 512);

        /// <summary>
        /// Nodes are cached per cell for one plan and recycled from pool, which Plan rewinds by
        /// zeroing used. A cell's ground is probed with the refY of the neighbour that first asks
        /// for it, so its height can depend on the order of the search.
        /// </summary>
        Node Get(int x, int z, float refY, Vector3 origin, float c, float s)
        {
            if (nodes.TryGetValue(Key(x, z), out Node n))
                return n;

            if (used == pool.Count)
                pool.Add(new Node());

            n = pool[used++];
            n.x = x;
            n.z = z;
            n.g = float.PositiveInfinity;
            n.closed = false;
            n.parent = null;
            n.open = Open(origin + new Vector3(x * c, 0f, z * c), refY, s, out float y);
            n.y = y;
            nodes[Key(x, z)] = n;
            return n;
        }

        /// <summary>
        /// Binary min-heap on f, sifted up after insertion. A node may be pushed several times;
        /// older entries are skipped when popped because the node is already closed.
        /// </summary>
        void Push(Node n, float f)
        {
            heap.Add(new Entry { n = n, f = f });
            for (int i = heap.Count - 1; i > 0;)
            {
                int p = (i - 1) >> 1;
                if (heap[p].f <= heap[i].f)
                    break;
                (heap[p], heap[i]) = (heap[i], heap[p]);
                i = p;
            }
        }

        /// <summary>
        /// Moves the last entry to the root and sifts it down; callers check heap.Count first.
        /// </summary>
        Node Pop()
        {
            Node n = heap[0].n;
            int last = heap.Count - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);
            for (int i = 0; ;)
            {
                int l = i * 2 + 1, r = l + 1, m = i;
                if (l < heap.Count && heap[l].f < heap[m].f)
                    m = l;
                if (r < heap.Count && heap[r].f < heap[m].f)
                    m = r;
                if (m == i)
                    break;
                (heap[m], heap[i]) = (heap[i], heap[m]);
                i = m;
            }

            return n;
        }

        /// <summary>
        /// Octile distance in cells: the longer axis plus √2−1 of the shorter one, so (3,1) gives
        /// 3.4142.
        /// </summary>
        static float Octile(int dx, int dz)
        {
            dx = Mathf.Abs(dx);
            dz = Mathf.Abs(dz);
            return Mathf.Max(dx, dz) + 0.4142f * Mathf.Min(dx, dz);
        }

        /// <summary>
        /// A* search over a grid centred on at, with cells Cell(s) wide. It returns true and fills
        /// path with world points when it reaches the goal cell or gets at least 1.5 cells closer
        /// to it. Otherwise it returns false. The search stops after MaxExpand expansions.
        /// </summary>
        bool Plan(Vector3 at, Vector3 goal, float s)
        {
            path.Clear();
            nodes.Clear();
            heap.Clear();
            used = 0;

            float c = Cell(s);
            bool drop = AllowDrop;
            // lip is the rise allowed over a diagonal cell step, the longest step the grid takes.
            float lip = Up(s, c * 1.4142f), cliff = Down(s, drop);

            int gx = Mathf.RoundToInt((goal.x - at.x) / c);
            int gz = Mathf.RoundToInt((goal.z - at.z) / c);

            int rng = Mathf.Max(Mathf.Abs(gx), Mathf.Abs(gz));
            // Clamping to 62 keeps the goal cell inside the ±64 box; gx 124, gz 30 scale by 0.5 to
            // 62, 15.
            if (rng > 62)
            {
                // The distant leg aims in a direction rather than at far geometry.
                float f = 62f / rng;
                gx = Mathf.RoundToInt(gx * f);
                gz = Mathf.RoundToInt(gz * f);
            }

            // The start cell is forced open at the body's own height, whatever the overlap probe
            // says about it.
            Node start = Get(0, 0, at.y, at, c, s);
            start.open = true;
            start.y = at.y;
            start.g = 0f;
            Push(start, Octile(gx, gz) * c);

            // best is the closed node nearest the goal by heuristic, so a partial route can still
            // be returned.
            Node best = start;
            float bestH = Octile(gx, gz);
            int expanded = 0;

            while (heap.Count > 0 && expanded < MaxExpand)
            {
                Node cur = Pop();
                // Stale duplicate heap entries of an already expanded node are dropped here.
                if (cur.closed)
                    continue;
                cur.closed = true;
                expanded++;

                float bh = Octile(gx - cur.x, gz - cur.z);
                if (bh < bestH)
                {
                    bestH = bh;
                    best = cur;
                }

                if (cur.x == gx && cur.z == gz)
                {
                    best = cur;
                    break;
                }

                for (int i = 0; i < 8; i++)
                {
                    int x = cur.x + nx[i];
                    int z = cur.z + nz[i];
                    if (Mathf.Abs(x) > MaxRange || Mathf.Abs(z) > MaxRange)
                        continue;

                    Node nd = Get(x, z, cur.y, at, c, s);
                    if (!nd.open || nd.closed)
                        continue;

                    float dy = nd.y - cur.y;
                    if (dy > lip || -dy > cliff)
                        continue;

                    bool diag = i >= 4;
                    // A diagonal step needs both orthogonal cells beside it open, so corners are
                    // not cut.
                    if (diag && (!Get(cur.x + nx[i], cur.z, cur.y, at, c, s).open || !Get(cur.x, cur.z + nz[i], cur.y, at, c, s).open))
                        continue;

                    // Climbing costs 1.5 per unit of rise and descending 0.3 per unit of fall, on
                    // top of the cell distance.
                    float move = (diag ? 1.4142f : 1f) * c + (dy > 0f ? 1.5f * dy : 0.3f * -dy);
                    float ng = cur.g + move;
                    if (ng >= nd.g)
                        continue;

                    nd.g = ng;
                    nd.parent = cur;
                    // The heuristic is inflated by 1.15, trading a slightly longer route for fewer
                    // expansions.
                    Push(nd, ng + 1.15f * c * Octile(gx - x, gz - z));
                }
            }

            if (ReferenceEquals(best, start))
                return false;

            bool whole = best.x == gx && best.z == gz;
            // A partial result that gained less than 1.5 cells over the start is treated as
            // failure.
            if (!whole && bestH > Octile(gx, gz) - 1.5f)
                return false;

            // Collinear cells are dropped at build time.
            raw.Clear();
            for (Node n = best; n != null; n = n.parent)
                raw.Add(at + new Vector3(n.x * c, 0f, n.z * c) + Vector3.up * (n.y - at.y));
            raw.Reverse();
            path.Add(raw[0]);
            for (int i = 1; i < raw.Count - 1; i++)
            {
                Vector3 a = raw[i] - raw[i - 1];
                Vector3 b = raw[i + 1] - raw[i];
                a.y = 0f;
                b.y = 0f;
                // Interior points are kept only where the flat heading turns, when the cosine
                // between segments falls below 0.99.
                if (Vector3.Dot(a.normalized, b.normalized) < 0.99f)
                    path.Add(raw[i]);
            }

            // A complete route ends exactly at the goal's x and z, at the last cell's height.
            path.Add(whole ? new Vector3(goal.x, raw[raw.Count - 1].y, goal.z) : raw[raw.Count - 1]);
            return path.Count > 0;
        }

        /// <summary>
        /// Search cell: grid coordinates from the start, ground height, cost so far (g),
        /// passability (open), expanded flag (closed) and back link.
        /// </summary>
        sealed class Node
        {
            public int x;
            public int z;
            public float y;
            public float g;
            public bool open;
            public bool closed;
            public Node parent;
        }

        /// <summary>
        /// Heap entry pairing a node with its priority f at the time it was pushed.
        /// </summary>
        struct Entry
        {
            public Node n;
            public float f;
        }
    }
}
