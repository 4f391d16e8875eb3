/*
 * Animates one clash between two UltCast sides and then resolves it with an outcome fixed the
 * moment the clash starts. The static Start pairs the sides, decides aWins and spawns a GameObject
 * carrying the component. Update runs a timed struggle through three phases and moves a shared
 * push value between the sides. Tick places the meeting front one of three ways: both sides
 * moving, one moving, or neither. When time runs out the Resolve coroutine plays an ending, and
 * Finish releases everything and destroys the object. Finish runs at most once, and Update does
 * nothing after it has run.
 */
namespace FennoVio {
internal sealed class UltimateClash : UnityEngine.MonoBehaviour {
    /// <summary>
    /// The kind of a side is read from which UnitRef field is set; Other covers a null unit or none
    /// of the checked fields. Only Who.Godzilla and Who.Ghidorah get a ray in Power, and each kind
    /// picks its own branch in Burst.
    /// </summary>
    private enum Who { Godzilla, Anguirus, Rodan, Mothra, Ghidorah, Other }
    /// <summary>
    /// Each clash is added here in Start and removed in OnDestroy, so the list holds every clash
    /// whose object has not yet been destroyed.
    /// </summary>
    private static readonly System.Collections.Generic.List<UltimateClash> live
        = new System.Collections.Generic.List<UltimateClash>();

    /// <summary>
    /// a and b are fixed by Start and keep their order; the sign of push is read from a's side
    /// throughout.
    /// </summary>
    private UltCast a, b;
    private Who wa, wb;
    /// <summary>
    /// resolving stops Update once Resolve has started; over is set only by Finish and makes Finish
    /// idempotent.
    /// </summary>
    private bool aWins, over, resolving;
    private bool ready, moverA, moverB;
    /// <summary>
    /// flash, crack, spark, frenzyT, lev, pulseT, rumbleT, slideT and waveT are countdown timers:
    /// each is lowered by dt and reset once it reaches zero. push is positive when a leads and
    /// negative when b leads. Its targets stay below 1 in size, so push does too.
    /// </summary>
    private float age, push, flash, lastSign, crack, spark, frenzyT, lev, pulseT, rumbleT, slideT, waveT;
    /// <summary>
    /// posA and posB are the tracked positions of the sides moved through place, and are only read
    /// where that side is a mover. front is the meeting point that this frame's Tick computed.
    /// </summary>
    private UnityEngine.Vector3 axis, meet, posA, posB, front, frontS;
    private bool frontSet;
    private VfxDome domeA, domeB;
    // The close-ups of the two faces while they strain; null when they could not be shown.
    private ClashCinema cine;

    internal bool Over => over;

    /// <summary>
    /// The fields are checked in a fixed order and the first one that is not null decides the kind,
    /// so a unit with several of them set counts as the earliest.
    /// </summary>
    private static Who Of(UltCast c) {
        UnitRef w = c.who;
        if (w == null) return Who.Other;
        if (w.beast != null)  return Who.Godzilla;
        if (w.levi != null)   return Who.Anguirus;
        if (w.phoenix != null) return Who.Rodan;
        if (w.mothra != null) return Who.Mothra;
        if (w.hydra != null)  return Who.Ghidorah;
        return Who.Other;
    }
    /// <summary>
    /// Girth is clamped to at least 1, so every size derived from it stays above zero.
    /// </summary>
    private static float G(UltCast c) => UnityEngine.Mathf.Max(1f, KaijuOps.Girth(c.who));
    /// <summary>
    /// Sc is the girth relative to 2.35: a girth of 4.7 gives a scale of 2, and girths below 1
    /// still give about 0.43 because G clamps them.
    /// </summary>
    private static float Sc(UltCast c) => G(c) / 2.35f;
    /// <summary>
    /// The point is lifted 40 units before it goes to Fx.Ground with a distance of 80, so points
    /// slightly below the surface still resolve. The out value is discarded.
    /// </summary>
    private static UnityEngine.Vector3 Ground(UnityEngine.Vector3 p) => Fx.Ground(p + UnityEngine.Vector3.up * 40f, 80f, out _);
    private static UnityEngine.Vector3 Foot(UltCast c) => Behemoth.Foot(c.who);

    /// <summary>
    /// Ticked on every Update that runs the struggle, after Tick, with the same growth and dt.
    /// </summary>
    private readonly ClashCrossfire crossfire = new ClashCrossfire();

    // ----- start -----
    internal static void Start(UltCast first, UltCast second) {
        // A side that is already in a clash keeps it: the call does nothing and creates no object.
        if (first.clash != null || second.clash != null) return;
        // Both sides are linked to the new clash before anything else runs, so another Start call
        // for either side returns early.
        UltimateClash c = new UnityEngine.GameObject("TAE_UltimateClash").AddComponent<UltimateClash>();
        c.a = first; c.b = second;
        first.clash = c; second.clash = c;
        first.open = second.open = false;
        // The winner is decided here, once, and is never changed afterwards; the struggle in
        // Update only animates towards this result.
        c.aWins = KaijuOps.Wins(KaijuOps.Pool(first.who), second.who);
        live.Add(c);
        // The value 18 goes to Combat.Steadfast for both units; Finish undoes it with
        // Combat.Unsteadfast.
        Combat.Steadfast(first.who, 18f); Combat.Steadfast(second.who, 18f);
        KaijuMusic.Moment(first.who, false);
        UnityEngine.Vector3 mid = (first.At + second.At) * 0.5f;
        Anime.ImpactFrames(mid, UnityEngine.Color.white, 2, 0.1f);
        ScreenFx.Hitstop(0.2f, 0.03f);
        ScreenFx.Shake(1f, 0.4f);
        ScreenFx.Wash(new UnityEngine.Color(0.02f, 0.02f, 0.06f), 0.38f, 1.2f, 5.5f, 0.4f);
        Sfx.Cue(KaijuCue.PowerBlast, mid, 0.8f);
    }

    private void Setup() {
        // Setup is called from the first Update and not from Start, because Start assigns a and b
        // only after AddComponent has returned.
        wa = Of(a); wb = Of(b);
        // Only Rodan or Mothra sides that also have a place callback count as movers. Movers are
        // positioned every frame through place, and other sides are only pushed with Slide.
        moverA = a.place != null && (wa == Who.Rodan || wa == Who.Mothra);
        moverB = b.place != null && (wb == Who.Rodan || wb == Who.Mothra);
        posA = a.At; posB = b.At;
        UnityEngine.Vector3 d = posB - posA;
        // Two sides standing at the same point would give no direction, so forward is used instead
        // of a zero axis.
        axis = d.sqrMagnitude > 0.001f ? d.normalized : UnityEngine.Vector3.forward;
        meet = (posA + posB) * 0.5f;
        // the meeting point is lifted above the ground by the larger girth
        float lo = Ground(meet).y + UnityEngine.Mathf.Max(G(a), G(b)) * 2.5f;
        // For example, with the ground at height 0 and girths of 2 and 3, the meeting point is
        // raised to at least 7.5.
        if (meet.y < lo) meet.y = lo;
        // ClashCinema.Begin may return null; every later use of cine checks for that.
        cine = ClashCinema.Begin(a.who, b.who, a.col, b.col);
    }

    // ----- the struggle over time: build, strain, climax, then resolve -----
    private const float Build = 2.2f, Strain = 3.3f, Climax = 0.6f;
    /// <summary>
    /// Ground points under each side's foot, refreshed each Tick; the ground ending in Resolve
    /// reuses them to size the final dome holds.
    /// </summary>
    private UnityEngine.Vector3 anchorA, anchorB;

    /// <summary>
    /// Per frame: end early if a side is gone, advance age, choose a target push for the current
    /// phase, ease push towards it, then drive Tick, crossfire and Atmosphere. Resolve starts at
    /// 6.1 seconds.
    /// </summary>
    private void Update() {
        // Once Resolve has started or Finish has run, the struggle is not ticked again; the
        // coroutine owns the clash from then on.
        if (over || resolving) return;
        if (!ready) { ready = true; Setup(); }
        bool okA = a.who != null && a.who.unit != null && !a.who.Dead;
        bool okB = b.who != null && b.who.unit != null && !b.who.Dead;
        // A side that dies or loses its unit during the struggle ends the clash at once through
        // Finish, with no Resolve ending.
        if (!okA || !okB) { Finish(); return; }

        float dt = UnityEngine.Time.deltaTime;
        age += dt;
        float tp;
        // During Build the target stays at zero, so push eases back towards an even hold.
        if (age < Build) tp = 0f;
        else if (age < Build + Strain) {
            // the push wanders both ways, while the decided side slowly takes over
            float sg = (age - Build) / Strain;
            // The sine makes 1.75 full swings over the Strain phase, and its amplitude drops from
            // 0.45 to 0.27. At sg = 1 the sine is -1, so the swing is -0.27.
            float wander = UnityEngine.Mathf.Sin(sg * UnityEngine.Mathf.PI * 3.5f) * 0.45f * (1f - 0.4f * sg);
            // The decided side's term grows with sg squared, up to 0.5. At the end of Strain a
            // winning a gets a target of 0.5 - 0.27 = 0.23.
            float pressed = (aWins ? 1f : -1f) * 0.5f * sg * sg;
            tp = wander + pressed;
        } else {
            // In the Climax the target moves from 0.5 towards 0.95 in the winner's direction, so
            // the lean always ends on the decided side.
            tp = (aWins ? 1f : -1f) * UnityEngine.Mathf.Lerp(0.5f, 0.95f, Fx.SS(0f, 1f, (age - Build - Strain) / Climax));
        }
        // Exponential easing that does not depend on frame rate. At 60 fps the factor is 1 -
        // e^-0.1 ≈ 0.095, so push covers about a tenth of the gap each frame.
        push = UnityEngine.Mathf.Lerp(push, tp, 1f - UnityEngine.Mathf.Exp(-6f * dt));
        // grow is the 0-to-1 build-up over the first Build seconds; Tick, Power, Contact and
        // Atmosphere scale their strength and their triggers by it.
        float grow = Fx.SS(0f, Build, age);
        if (cine != null) { cine.push = push; cine.heat = grow; }

        Tick(grow, dt);
        if (!resolving) crossfire.Tick(a, b, grow, dt);
        Atmosphere(grow, dt);

        // The flag is set before the coroutine starts, so Update's first check stops any further
        // frames from starting a second Resolve.
        if (age >= Build + Strain + Climax) { resolving = true; StartCoroutine(Resolve()); }
    }

    // ----- the three joins: two fliers, one flier, or two on the ground -----
    private void Tick(float grow, float dt) {
        // Each frame recomputes the meeting front and then hands it to the sides' roles, their
        // poses or the effect drivers below.
        float ga = G(a), gb = G(b);
        // Movers are measured from their tracked positions and other sides from their live
        // positions.
        UnityEngine.Vector3 ra = moverA ? posA : a.At, rb = moverB ? posB : b.At;
        anchorA = Ground(Foot(a)); anchorB = Ground(Foot(b));

        UnityEngine.Vector3 off = rb - ra;
        // The axis turns towards the current line between the sides with rate 2, so a sudden jump
        // in position swings it over several frames rather than one.
        if (off.sqrMagnitude > 0.001f)
            axis = UnityEngine.Vector3.Slerp(axis, off.normalized, 1f - UnityEngine.Mathf.Exp(-2f * dt));

        // climax rises with grow, starting at 0.55; it controls how far the one-mover front has
        // closed in and how strong Contact is.
        float climax = Fx.SS(0.55f, 1f, grow);
        if (moverA && moverB) {                      // two fliers meet at a shifting point between them
            // For example, with both girths at 2 the step is 4.6, and a push of 0.5 moves the
            // front 1.38 units from meet towards b.
            float step = (ga + gb) * 1.15f;
            front = meet + axis * (push * step * 0.6f);
            // Each mover is held 1.25 girths short of the front on its own side, so the two bodies
            // do not overlap the point.
            UnityEngine.Vector3 nearA = front - axis * (ga * 1.25f), nearB = front + axis * (gb * 1.25f);
            posA = Approach(posA, nearA, dt, grow);
            posB = Approach(posB, nearB, dt, grow);
            // The losing flag passed to Drive is true for a when push is below zero and true for b
            // when push is above zero.
            a.place(posA, (front - posA).normalized, Drive(grow, push < 0f));
            b.place(posB, (front - posB).normalized, Drive(grow, push > 0f));
        } else if (moverA != moverB) {               // exactly one flier
            // When moverA is set, flier is b and earth is a, and the reverse otherwise. fp is the
            // tracked position of the moving side, and earth.place is the call that moves it.
            UltCast flier = moverA ? b : a, earth = moverA ? a : b;
            UnityEngine.Vector3 fix = flier.At;
            float gf = G(flier), ge = G(earth);
            UnityEngine.Vector3 fp = moverA ? posA : posB;
            UnityEngine.Vector3 toG = fp - fix;
            UnityEngine.Vector3 flat = new UnityEngine.Vector3(toG.x, 0f, toG.z);
            // If fp sits straight above or below fix there is no horizontal direction, so the axis
            // is used instead, flipped by side. forward is the last fallback.
            if (flat.sqrMagnitude < 0.001f)
                flat = new UnityEngine.Vector3(axis.x, 0f, axis.z) * (moverA ? -1f : 1f);
            if (flat.sqrMagnitude < 0.001f) flat = UnityEngine.Vector3.forward;
            // the aim leans a little with the height difference, within a capped band
            float upward = toG.sqrMagnitude > 0.001f ? UnityEngine.Mathf.Clamp(toG.normalized.y, -0.10f, 0.22f) : 0f;
            // The vertical part of the aim is clamped to between -0.10 and 0.22 before it is added
            // back and the vector renormalised.
            toG = (flat.normalized + UnityEngine.Vector3.up * upward).normalized;
            // lean is push seen from the flier's side: positive when the flier leads.
            float lean = flier == a ? push : -push;
            // The lean is mapped from -1..1 to 0..1. Without a role, a girth of 2 gives a reach
            // from 5.2 up to 12 units. With a role the role's ClashReach is scaled between 0.75x
            // and 1.35x.
            float gain = flier.role != null
                ? flier.role.ClashReach * UnityEngine.Mathf.Lerp(0.75f, 1.35f, 0.5f + 0.5f * lean)
                : UnityEngine.Mathf.Lerp(gf * 2.6f, gf * 6f, 0.5f + 0.5f * lean);
            float sep = UnityEngine.Vector3.Distance(fix, fp);
            // Early on the front stays about a body length from the mover, or at gain if that is
            // further. As climax reaches 1 the distance settles at gain.
            float dist = UnityEngine.Mathf.Lerp(
                UnityEngine.Mathf.Max(gain, sep - ge * 1.25f), gain, climax);
            front = fix + toG * dist;
            float floor = Ground(front).y + ge * 0.8f;
            // The front is kept at least 0.8 girths of earth above the ground and at most 1.3
            // girths above fix; ceil never drops below floor.
            float ceil = UnityEngine.Mathf.Max(floor, fix.y + gf * 1.3f);
            front.y = UnityEngine.Mathf.Clamp(front.y, floor, ceil);
            // Role-driven fronts are smoothed, because a role reads front every frame and a raw
            // front would jump with the lean.
            if (flier.role != null) front = Smooth(front, dt);
            // The moving side aims for a point 1.25 of its own girths past the front, on the far
            // side from fix.
            UnityEngine.Vector3 flierAt = front + toG * (ge * 1.25f);
            fp = Approach(fp, flierAt, dt, grow);
            if (moverA) posA = fp; else posB = fp;
            // Drive treats earth as losing when the flier leads, which gives it the 1.15 boost.
            earth.place(fp, (front - fp).normalized, Drive(grow, lean > 0f));
            if (flier.role != null) {
                RoleTick(flier, earth, front, lean, grow, dt);
            } else {
                // The pose value is 0.5 plus however far the flier is losing, clamped to 1.
                flier.pose?.Invoke(front, UnityEngine.Mathf.Clamp01(0.5f + UnityEngine.Mathf.Max(0f, -lean)));
                UnityEngine.Vector3 foot = Ground(Foot(flier));
                Power(flier, Of(flier), flier == a ? domeA : domeB, foot, UnityEngine.Vector3.Distance(foot, front), front, grow, dt);
            }
        } else {                                     // two on the ground: the old equal-weight hold
            UnityEngine.Vector3 ca = a.At, cb = b.At;
            // A side without a role weighs 1, so two sides without roles meet at the midpoint
            // before push is applied.
            float wtA = a.role != null ? a.role.ClashWeight : 1f;
            float wtB = b.role != null ? b.role.ClashWeight : 1f;
            // The denominator is kept at 0.01 or more, so weights that add up to zero do not
            // divide by zero.
            float weight = wtA / UnityEngine.Mathf.Max(0.01f, wtA + wtB);
            // a single role side places the point by its own reach
            float span = UnityEngine.Vector3.Distance(ca, cb);
            // When only one side has a role, that side's reach replaces the weight. With
            // ClashReach 30 and a span of 100, frac is 0.3: the front sits 30 units from the role
            // side, whichever side it is.
            if (span > 1f && (a.role != null) != (b.role != null)) {
                float crest = (a.role != null ? a.role : b.role).ClashReach;
                float frac = UnityEngine.Mathf.Clamp(crest / span, 0.12f, 0.88f);
                weight = a.role != null ? frac : 1f - frac;
            }
            // the push is scaled by how balanced the weights are, and the point stays clear of both bodies
            float lead = 2f * UnityEngine.Mathf.Min(weight, 1f - weight);
            // lo and hi are fractions of the line from a to b. The front must stay 2.4 girths
            // clear of each body.
            float lo = 0.06f, hi = 0.94f;
            if (span > 1f) {
                lo = UnityEngine.Mathf.Max(lo, ga * 2.4f / span);
                hi = UnityEngine.Mathf.Min(hi, 1f - gb * 2.4f / span);
                // When the bodies are too close for both limits to hold, the two limits collapse
                // onto one point set by the girth difference. With a span of 8 and girths of 2 and
                // 3 this gives 0.5 - 0.0625 = 0.4375.
                if (lo > hi) lo = hi = UnityEngine.Mathf.Clamp(0.5f + (ga - gb) * 0.5f / span, 0.06f, 0.94f);
            }
            // lead is 1 for an even weight and shrinks towards 0 for a lopsided one, so push moves
            // the front at most 0.36 of the span. Example: weight 0.5 and push 0.5 give 0.68,
            // before the lo/hi clamp.
            front = UnityEngine.Vector3.Lerp(ca, cb, UnityEngine.Mathf.Clamp(weight + push * 0.36f * lead, lo, hi));
            // Smoothing is used only when a role is involved, as in the one-mover branch.
            if (a.role != null || b.role != null) front = Smooth(front, dt);
            if (a.role != null) RoleTick(a, b, front, push, grow, dt);
            else {
                a.pose?.Invoke(front, UnityEngine.Mathf.Clamp01(0.5f + UnityEngine.Mathf.Max(0f, -push)));
                Power(a, wa, domeA, anchorA, UnityEngine.Vector3.Distance(anchorA, front) * UnityEngine.Mathf.Lerp(0.30f, 1f, grow), front, grow, dt);
            }
            if (b.role != null) RoleTick(b, a, front, -push, grow, dt);
            else {
                b.pose?.Invoke(front, UnityEngine.Mathf.Clamp01(0.5f + UnityEngine.Mathf.Max(0f, push)));
                Power(b, wb, domeB, anchorB, UnityEngine.Vector3.Distance(anchorB, front) * UnityEngine.Mathf.Lerp(0.30f, 1f, grow), front, grow, dt);
            }
            // The seam effects run only when neither side has a role; a role side draws its own
            // part.
            if (a.role == null && b.role == null) Seam(front, grow, dt);
        }

        // ----- position: the losing side is pushed back across the ground a little at a time -----
        slideT -= dt;
        // Every 0.25 s after Build, a ground side without a role that is behind by more than 0.25
        // is shoved once.
        if (slideT <= 0f && age > Build) {
            slideT = 0.25f;
            // -push is passed so Slide always receives a positive strength for the losing side.
            if (!moverA && a.role == null && push < -0.25f) Slide(a, -axis, -push);
            if (!moverB && b.role == null && push > 0.25f) Slide(b, axis, push);
        }

        if (a.role == null && b.role == null) {
            // Before grow reaches 0.55 only loose reaching bolts are drawn; after that the full
            // contact burst takes over. Both run only when neither side has a role.
            if (grow >= 0.55f) Contact(front, axis, a.col, b.col, UnityEngine.Mathf.Max(ga, gb), climax, dt);
            else Reach(grow, dt);
        }
    }

    // The meeting front runs low-passed when a role drives it.
    private UnityEngine.Vector3 Smooth(UnityEngine.Vector3 f, float dt) {
        // The first call seeds the smoothed value with the raw front, so it does not ease in from
        // the origin.
        if (!frontSet) { frontS = f; frontSet = true; }
        // Rate 5 gives a factor of about 0.08 per frame at 60 fps.
        frontS = UnityEngine.Vector3.Lerp(frontS, f, 1f - UnityEngine.Mathf.Exp(-5f * dt));
        return frontS;
    }

    // Role moments run under their own Combat.Actor; a role's exception never breaks the clash.
    private static void RoleTick(UltCast me, UltCast foe, UnityEngine.Vector3 front, float push, float grow, float dt) {
        // The previous actor is saved and restored in finally, so other code never sees this side
        // as Combat.Actor once the call has returned, whether it returned normally or threw.
        UnitRef prev = Combat.Actor;
        Combat.Actor = me.who;
        // A role that throws only loses its own frame; the clash keeps ticking and the warning
        // goes to Plugin.WarnOnce under the key clashrole.
        try { me.role.ClashTick(me, foe, front, push, grow, dt); }
        catch (System.Exception e) { Plugin.WarnOnce("clashrole", "Ultimate clash part error: " + e); }
        finally { Combat.Actor = prev; }
    }

    /// <summary>
    /// Combat.Actor is set only around each MoveNext step and restored in finally, so it is never
    /// left set across a frame. Whatever the inner ending yields is ignored: each step waits
    /// exactly one frame. An exception ends that ending as if it had finished.
    /// </summary>
    // A step the ending yields (an IEnumerator) runs to its end before the ending goes on.
    private static System.Collections.IEnumerator RoleRun(UnitRef who, System.Collections.IEnumerator e) {
        // The stack holds the outer ending and any nested enumerators it yields. Only the top one
        // is advanced.
        var steps = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
        steps.Push(e);
        while (steps.Count > 0) {
            bool more;
            UnitRef prev = Combat.Actor;
            Combat.Actor = who;
            try { more = steps.Peek().MoveNext(); }
            catch (System.Exception ex) { Plugin.WarnOnce("clashroleend", "Ultimate clash ending error: " + ex); yield break; }
            finally { Combat.Actor = prev; }
            // When a nested step finishes it is popped and the outer one is advanced at once, in
            // the same frame, with no wait in between.
            if (!more) { steps.Pop(); continue; }
            // A yielded IEnumerator is run before its parent goes on. For example, an ending that
            // yields a sub-sequence of three nulls waits three frames and then carries on where it
            // left off.
            if (steps.Peek().Current is System.Collections.IEnumerator inner) { steps.Push(inner); continue; }
            // Any other yielded value, null or a wait object, becomes exactly one frame here.
            yield return null;
        }
    }

    // A flier closes toward its target point, trembling slightly near the peak.
    private static UnityEngine.Vector3 Approach(UnityEngine.Vector3 from, UnityEngine.Vector3 to, float dt, float grow) {
        // Speed rises from 12 to 40 units per second with grow; at 60 fps and grow 0 that is 0.2
        // units per frame.
        float speed = UnityEngine.Mathf.Lerp(12f, 40f, grow);
        UnityEngine.Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.0001f) return to;
        // The step is capped at the remaining distance, so the mover never overshoots the target.
        // Only the jitter added after it can move it off the target.
        float step = UnityEngine.Mathf.Min(len, speed * dt);
        // Above grow 0.9 a random offset of up to 0.08 units is added each frame; this is the
        // trembling.
        return from + (d / len) * step + (grow > 0.9f ? UnityEngine.Random.insideUnitSphere * 0.08f : UnityEngine.Vector3.zero);
    }
    /// <summary>
    /// The drive goes from 0.5 to 1 as grow rises, and a losing side gets 15% more; at full grow a
    /// losing side gets 1.15.
    /// </summary>
    private static float Drive(float grow, bool losing) => UnityEngine.Mathf.Lerp(0.5f, 1f, grow) * (losing ? 1.15f : 1f);

    // The losing ground fighter is shoved back along the line.
    private void Slide(UltCast c, UnityEngine.Vector3 dir, float k) {
        // The shove is kept horizontal; a direction that is straight up or down has nothing left
        // and is skipped.
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();
        // Example: 0.6 × k 0.5 × Sc 2 moves the fighter 0.6 units per 0.25 s tick.
        KaijuOps.Shift(c.who, dir * (0.6f * k * Sc(c)));
        UnityEngine.Vector3 g = Ground(Foot(c));
        // the gait leaving a furrow and a cloud behind it, so the ground visibly changes
        VfxKit.Furrow(g, UnityEngine.Vector3.up, dir, G(c) * 0.8f, G(c) * 0.5f);
        Fx3D.DustPuff(g + UnityEngine.Vector3.up * 0.3f, G(c) * 0.8f);
    }

    // Drives one side's power while they hold: its dome, its ray and the effects around it.
    private void Power(UltCast c, Who w, VfxDome dome, UnityEngine.Vector3 g0, float r, UnityEngine.Vector3 fr, float grow, float dt) {
        float sc = G(c);
        // The dome is sized to reach r, divided by 0.82 and reduced by 5% for every kind except
        // Godzilla, and it is never smaller than the girth. Its strength is 0.8, or 0.45 for
        // Ghidorah, multiplied by between 0.3 and 1 as grow rises.
        if (dome != null) dome.Hold(g0, UnityEngine.Mathf.Max(sc, r / 0.82f * (w == Who.Godzilla ? 1f : 0.95f)),
            (w == Who.Ghidorah ? 0.45f : 0.8f) * UnityEngine.Mathf.Lerp(0.3f, 1f, grow));
        // Only these two kinds get the chest ray and the ground cracks; the other kinds get the
        // thin line at the end of this method.
        if (w == Who.Godzilla || w == Who.Ghidorah) {
            // the ray from the chest to the meeting point
            UnityEngine.Vector3 chest = c.At + UnityEngine.Vector3.up * sc * 0.4f;
            // The end of the ray moves from the chest out to the front as grow rises, so the ray
            // extends while the clash builds up.
            UnityEngine.Vector3 muzzle = UnityEngine.Vector3.Lerp(chest, fr, grow), d = muzzle - chest;
            float dl = d.magnitude;
            // A ray shorter than 0.5 units is not drawn, and this also keeps d from being divided
            // by a near-zero length.
            if (dl > 0.5f) {
                d /= dl;
                UnityEngine.Color col = w == Who.Godzilla ? BePal.Ray : c.col, hot = w == Who.Godzilla ? BePal.RayCore : c.core;
                // Adding Random.value before rounding turns a fractional count into an occasional
                // extra particle. At 60 fps and full grow the base is 130/60 ≈ 2.17, so each frame
                // emits 2 or 3.
                for (int i = UnityEngine.Mathf.RoundToInt(dt * (40f + 90f * grow) + UnityEngine.Random.value), k = 0; k < i; k++) {
                    UnityEngine.Vector3 p = chest + d * (dl * UnityEngine.Random.Range(0f, 0.85f)) + UnityEngine.Random.insideUnitSphere * sc * 0.7f;
                    float size = sc * UnityEngine.Random.Range(0.7f, 1.5f);
                    Particles.Emit(true, p, d * sc * UnityEngine.Random.Range(10f, 18f), UnityEngine.Color.Lerp(hot, UnityEngine.Color.white, 0.3f), col, size, size * 0.5f, UnityEngine.Random.Range(0.15f, 0.25f), 0f, 1f, 1f);
                }
                Glyphs.Line(chest, muzzle, sc * (1.2f + 0.4f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 30f)) * grow, Pal.A(col, 0.35f));
                Glyphs.Line(chest, muzzle, sc * 0.4f * grow, Pal.A(hot, 0.8f));
                waveT -= dt;
                if (waveT <= 0f && grow > 0.3f) {
                    waveT = 0.16f;
                    for (int k = 0; k < 6; k++) { // rings travelling along the ray
                        // Six rings are spread evenly from the chest (k = 0) to the muzzle (k =
                        // 5), and each is 0.5 girths wider than the one before.
                        UnityEngine.Vector3 rp = UnityEngine.Vector3.Lerp(chest, muzzle, k / 5f);
                        float rr = sc * (1.4f + 0.5f * k);
                        // rp and rr are declared inside the loop body, so each delayed lambda
                        // keeps its own position and radius. The 0.035 s stagger makes the rings
                        // seem to run along the ray.
                        Vfx.After(k * 0.035f, () => { Glyphs.Ring(rp, Fx.Rot(d, UnityEngine.Vector3.up), rr * 0.6f, rr, 0.18f, Pal.A(hot, 0.6f), true, 0.85f, 0.1f, 0); });
                    }
                }
                // Random.value < dt * rate gives about rate events per second whatever the frame
                // rate, as long as dt * rate stays below 1. Here that is about 8 flares per
                // second.
                if (UnityEngine.Random.value < dt * 8f) Anime.Flare(chest, col, sc * 1.5f, 0.05f);
            }

            // About 5 cracks per second, each placed within 4 girths of the side's anchor point.
            if (UnityEngine.Random.value < dt * 5f) { // the breath biting the ground under it
                UnityEngine.Vector3 p = Ground(g0 + UnityEngine.Random.insideUnitSphere * sc * 4f);
                Fx.GroundCrack(p, UnityEngine.Vector3.up, sc * UnityEngine.Random.Range(1f, 2f), true,
                              w == Who.Ghidorah, w == Who.Godzilla);
                Chunks.Emit(ChunkKind.Rock, p + UnityEngine.Vector3.up * 0.3f,
                    UnityEngine.Vector3.up * UnityEngine.Random.Range(2f, 6f) + UnityEngine.Random.insideUnitSphere * 2f,
                    Vfx.Dust(p), new UnityEngine.Color(0.30f, 0.28f, 0.26f),
                    UnityEngine.Random.Range(0.3f, 0.9f), 0.2f, 2f, 10f, 0.3f, float.NaN);
            }
        }
        if (w == Who.Godzilla) {
            // a pulsing ring on the ground around the dome
            pulseT -= dt;
            if (pulseT <= 0f) {
                // The pulse speeds up from every 0.5 s to every 0.28 s as grow rises.
                pulseT = UnityEngine.Mathf.Lerp(0.5f, 0.28f, grow);
                float ring = UnityEngine.Mathf.Max(sc * 2f, r / 0.82f);
                Glyphs.Ring(g0 + UnityEngine.Vector3.up * 0.4f, Fx.Rot(UnityEngine.Vector3.up, UnityEngine.Vector3.forward), sc, ring * 1.05f, 0.35f, Pal.A(BePal.RayCore, 0.55f), true, 0.9f, 0.1f, 1);
                VfxKit.Skirt(g0, ring * 0.6f, ring, Vfx.Dust(g0), Vfx.N(12f, g0, 4), UnityEngine.Vector3.zero, 0f);
                ScreenFx.Shake(0.3f, 0.12f);
            }
        } else if (w == Who.Ghidorah) {
            // a volley of bolts toward the meeting point
            for (int i = UnityEngine.Mathf.RoundToInt(dt * (10f + 26f * grow) + UnityEngine.Random.value), k = 0; k < i; k++) {
                // The volley rate rises from 10 to 36 bolts per second. Each bolt starts near the
                // body and its end moves out to the front as grow rises.
                UnityEngine.Vector3 o = c.At + UnityEngine.Random.insideUnitSphere * (sc * 1.6f) + UnityEngine.Vector3.up * sc * 0.5f,
                                   tgt = UnityEngine.Vector3.Lerp(o, fr, grow) + UnityEngine.Random.insideUnitSphere * sc * 0.5f;
                Anime.Bolt(o, tgt, 0.14f * sc, Pal.A(UnityEngine.Random.value < 0.7f ? c.col : new UnityEngine.Color(1f, 0.55f, 0.12f), 1f), c.core, 1f * sc, 2, 0.1f);
            }
        } else {
            // Kinds without their own branch get about 20 flickering lines per second from the
            // body towards the front.
            if (UnityEngine.Random.value < dt * 20f) Glyphs.Line(c.At, UnityEngine.Vector3.Lerp(c.At, fr, grow), sc * 0.4f, Pal.A(c.col, 0.6f), 0.06f);
        }
    }

    private void Reach(float grow, float dt) {
        UnityEngine.Vector3 ra = moverA ? posA : a.At, rb = moverB ? posB : b.At;
        // These bolts fire 6 times per second at grow 0, rising to 26. They start somewhere on the
        // middle 60% of the line between the sides and point in random directions.
        if (UnityEngine.Random.value < dt * (6f + 20f * grow)) {
            // lightning between the two that are not yet touching - reaching, not yet harming
            UnityEngine.Vector3 p = UnityEngine.Vector3.Lerp(ra, rb, UnityEngine.Random.Range(0.2f, 0.8f)) + UnityEngine.Random.insideUnitSphere * 4f;
            Anime.Bolt(p, p + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(4f, 10f), 0.15f,
                Pal.A(UnityEngine.Random.value < 0.5f ? a.col : b.col, 0.9f), UnityEngine.Color.white, 1.2f, 1, 0.08f);
        }
    }

    // The ground between two ground fighters breaking once they are locked together:
    // a seam of bolts along the line between them, cracks and flung stone.
    private void Seam(UnityEngine.Vector3 fr, float grow, float dt) {
        // Matches the 0.55 threshold at which Tick switches from Reach to Contact.
        if (grow < 0.55f) return; // nothing broken yet while they are still drawing together
        float sc = UnityEngine.Mathf.Max(G(a), G(b));
        UnityEngine.Vector3 g = Ground(fr), dn = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, axis).normalized;
        // half covers the whole column from the ground up to the front, plus 3 girths. With sc = 2
        // and a front 10 units up it is max(8, 16) = 16.
        float half = UnityEngine.Mathf.Max(sc * 4f, fr.y - g.y + sc * 3f);
        // About 30 bolts per second, scattered across the line through the front that is
        // perpendicular to the axis and up to half in height.
        for (int i = UnityEngine.Mathf.RoundToInt(dt * 30f + UnityEngine.Random.value), k = 0; k < i; k++) {
            UnityEngine.Vector3 p = g + dn * UnityEngine.Random.Range(-half, half) * 0.8f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0f, half);
            Anime.Bolt(p, p + (UnityEngine.Random.onUnitSphere * 0.5f + dn * UnityEngine.Random.Range(-1f, 1f)).normalized * sc * UnityEngine.Random.Range(2f, 5f), 0.12f * sc, Pal.A(UnityEngine.Random.value < 0.5f ? a.col : b.col, 1f), UnityEngine.Color.white, 0.8f * sc, 1, 0.1f);
        }
        // The pillar brightens as the lean becomes more decided, with alpha going from 0.3 to 0.5.
        Glyphs.Line(g, g + UnityEngine.Vector3.up * half, sc * 1.2f, Pal.A(UnityEngine.Color.white, 0.3f + 0.2f * UnityEngine.Mathf.Abs(push)), 0f);
        crack -= dt;
        if (crack <= 0f) {
            // A crack every 0.08 s; about 30% of them also hit the world with fire and crush
            // damage.
            crack = 0.08f;
            UnityEngine.Vector3 cp = Ground(g + dn * UnityEngine.Random.Range(-half, half) + axis * UnityEngine.Random.Range(-2f, 2f));
            Fx.GroundCrack(cp, UnityEngine.Vector3.up, sc * UnityEngine.Random.Range(1.5f, 3f), true, false, false);
            Chunks.Emit(ChunkKind.Rock, cp + UnityEngine.Vector3.up * 0.5f, UnityEngine.Vector3.up * UnityEngine.Random.Range(6f, 14f) + UnityEngine.Random.insideUnitSphere * 4f,
                Vfx.Dust(cp), new UnityEngine.Color(0.30f, 0.28f, 0.26f), UnityEngine.Random.Range(0.6f, 1.8f), 0.4f, 2.5f, 16f, 0.4f, float.NaN);
            if (UnityEngine.Random.value < 0.3f) KaijuWorld.Hit(cp, sc * 1.2f, 50f, UnityEngine.Vector3.down, Harm.Fire, Blow.Crush);
        }
    }

    // Where the two actually meet: energy bursting out of the contact point, scaled by how
    // decided the lean is, with sparks, bolts, embers and anything small nearby thrown aside.
    private void Contact(UnityEngine.Vector3 c, UnityEngine.Vector3 ax, UnityEngine.Color ca, UnityEngine.Color cb, float g, float touch, float dt) {
        // favoursA runs from 0 (b fully leading) to 1 (a fully leading); burst goes from 0.6 to 1
        // with how decided the lean is.
        float burst = 0.6f + 0.4f * UnityEngine.Mathf.Abs(push), favoursA = 0.5f + 0.5f * push, favoursB = 1f - favoursA;
        // touch is the climax value from Tick, so the particle rate rises from 0 to about 120 per
        // second as the lock tightens.
        int n = UnityEngine.Mathf.RoundToInt(dt * 120f * touch + UnityEngine.Random.value);
        UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(ax, UnityEngine.Vector3.up);
        // If the axis is vertical, crossing it with up gives nothing, so right is used to find the
        // side direction.
        if (side.sqrMagnitude < 0.0001f) side = UnityEngine.Vector3.Cross(ax, UnityEngine.Vector3.right);
        side.Normalize();
        UnityEngine.Vector3 twin = UnityEngine.Vector3.Cross(ax, side);
        for (int i = 0; i < n; i++) {
            // The chance of a particle going to a's side is 0.3 when b leads fully and 0.7 when a
            // leads fully, so even a lopsided clash shows some of both colours.
            bool toA = UnityEngine.Random.value < 0.3f + 0.4f * favoursA;
            float along = toA ? -1f : 1f;
            UnityEngine.Color col = toA ? ca : cb;
            // the favoured side's energy flies further
            float speed = g * UnityEngine.Random.Range(1f, 2.1f) * (toA ? 0.7f + 0.6f * favoursA : 0.7f + 0.6f * favoursB);
            // Particles start between 1.2 and 3 girths out along the axis on their own side,
            // spread up to half a girth sideways, and are sent back in towards the contact point.
            UnityEngine.Vector3 at = c + ax * (along * g * UnityEngine.Random.Range(1.2f, 3f)) + (side * UnityEngine.Random.Range(-1f, 1f) + twin * UnityEngine.Random.Range(-1f, 1f)) * g * 0.5f;
            Particles.Emit(true, at, -ax * along * g * UnityEngine.Random.Range(6f, 10f), UnityEngine.Color.Lerp(col, UnityEngine.Color.white, 0.35f), col, speed, speed * 0.4f, UnityEngine.Random.Range(0.16f, 0.28f), 0f, 3f, 0.8f);
            UnityEngine.Vector3 swirl = side * UnityEngine.Mathf.Cos(i * 2.4f + UnityEngine.Time.time * 7f) + twin * UnityEngine.Mathf.Sin(i * 2.4f + UnityEngine.Time.time * 7f), flung = swirl.normalized;
            Particles.Emit(true, c + flung * g * 0.5f, flung * g * UnityEngine.Random.Range(8f, 15f) - ax * along * g * 2f * (toA ? favoursA : favoursB), UnityEngine.Color.white, col, g * UnityEngine.Random.Range(0.4f, 0.8f), g * 0.1f, UnityEngine.Random.Range(0.25f, 0.4f), 0f, 2f, 1.2f);
        }
        Glyphs.Glow(c, g * 0.5f, g * (2.4f + 1.6f * burst) * touch, Pal.A(UnityEngine.Color.white, 0.5f));
        Anime.Flare(c, UnityEngine.Color.Lerp(ca, cb, 0.5f + 0.5f * push), g * (1.6f + 1.2f * burst) * touch);
        Vfx.Light(c, UnityEngine.Color.Lerp(ca, cb, 0.5f + 0.5f * push), g * 25f, 6f * burst, 0f);
        spark -= dt;
        if (spark <= 0f) {
            // A ring and a spray of 12 sparks every 0.09 s, each in a colour picked at random from
            // the two sides.
            spark = 0.09f;
            Fx.Ring(c, Fx.Rot(ax, UnityEngine.Vector3.up), g * 0.5f, g * (4f + 3f * burst), 0.3f, Pal.A(UnityEngine.Random.value < 0.5f ? ca : cb, 0.5f), true, true);
            UnityEngine.Vector3 rand = UnityEngine.Vector3.Cross(ax, UnityEngine.Random.onUnitSphere);
            Fx3D.Sparks(c, rand.normalized, 12, 20f, UnityEngine.Color.white, UnityEngine.Random.value < 0.5f ? ca : cb, 0.07f);
        }
        // About 10 large bolts per second, fired across the axis with some random spread.
        if (UnityEngine.Random.value < dt * 10f) {
            UnityEngine.Vector3 rand = UnityEngine.Vector3.Cross(ax, UnityEngine.Random.onUnitSphere);
            rand = rand.normalized + UnityEngine.Random.insideUnitSphere * 0.3f;
            UnityEngine.Vector3 dir = rand.normalized;
            Anime.Bolt(c, c + dir * g * UnityEngine.Random.Range(5f, 11f), 0.3f * g, Pal.A(UnityEngine.Random.value < 0.5f ? ca : cb, 1f), UnityEngine.Color.white, 1.2f * g, 2, 0.12f, 0);
        }
        if (UnityEngine.Random.value < dt * 25f) {
            Anime.Embers(c + UnityEngine.Random.insideUnitSphere * g, UnityEngine.Random.value < 0.5f ? ca : cb, 2, g);
        }
        UnityEngine.Vector3 gr = Ground(c);
        // Dust and cracks are added only while the contact point is within 8 girths of the ground.
        if (c.y - gr.y < g * 8f && UnityEngine.Random.value < dt * 6f) {
            VfxKit.Skirt(gr, g, g * 6f, Vfx.Dust(gr), Vfx.N(10f, gr, 4), UnityEngine.Vector3.zero, 0f);
            Fx.GroundCrack(Ground(gr + UnityEngine.Random.insideUnitSphere * g * 2f), UnityEngine.Vector3.up, g * UnityEngine.Random.Range(1f, 2f), true, false, false);
        }
        // About 4 times per second, each side's kaiju hurts every non-Giant unit that
        // Ultimate.Around returns within 14 units of the contact point, for 300, and throws it
        // outwards and up.
        if (UnityEngine.Random.value < dt * 4f) { // anything caught in the meeting point gets thrown
            var caught = Ultimate.Around(a.who, c, 14f);
            for (int i = 0; i < caught.Count; i++)
                if (!caught[i].Giant && a.kaiju != null) a.kaiju.Hurt(caught[i], 300f, (Ultimate.Mid(caught[i]) - c).normalized * 20f + UnityEngine.Vector3.up * 10f);
            caught = Ultimate.Around(b.who, c, 14f);
            for (int i = 0; i < caught.Count; i++)
                if (!caught[i].Giant && b.kaiju != null) b.kaiju.Hurt(caught[i], 300f, (Ultimate.Mid(caught[i]) - c).normalized * 20f + UnityEngine.Vector3.up * 10f);
        }
    }

    private void Atmosphere(float grow, float dt) {
        flash -= dt;
        // Every 0.25 s the screen is washed faintly in the leading side's colour; a tied push
        // counts for a.
        if (flash <= 0f) { flash = 0.25f; ScreenFx.Wash(push >= 0f ? a.col : b.col, 0.05f + 0.06f * UnityEngine.Mathf.Abs(push), 0.03f, 0.05f, 0.18f); }
        ScreenFx.Shake(0.2f + 0.5f * grow * (0.6f + 0.4f * UnityEngine.Mathf.Abs(push)), 0.1f);
        frenzyT -= dt;
        // Frenzy is refreshed every 0.4 s once grow has passed 0.5; Resolve and Finish end it.
        if (frenzyT <= 0f && grow > 0.5f) { frenzyT = 0.4f; ScreenFx.Frenzy(front, 0.8f); }
        rumbleT -= dt;
        if (rumbleT <= 0f) {
            // The random interval of 0.4 to 0.7 s keeps the thumps from falling into a steady
            // beat.
            rumbleT = UnityEngine.Random.Range(0.4f, 0.7f);
            Sfx.Play(Sfx.Thump, front, 0.3f + 0.4f * grow, UnityEngine.Random.Range(0.25f, 0.35f));
        }
        lev -= dt;
        if (lev <= 0f) {
            // stones lifting off the ground around the meeting point
            lev = UnityEngine.Mathf.Lerp(0.15f, 0.03f, grow);
            // Each stone rises from a random point in a 60 by 60 square around the front. The
            // interval shrinks from 0.15 s to 0.03 s as grow rises.
            UnityEngine.Vector3 e = Ground(front + new UnityEngine.Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * 30f);
            Chunks.Emit(ChunkKind.Rock, e + UnityEngine.Vector3.up * 0.3f, UnityEngine.Vector3.up * UnityEngine.Random.Range(1f, 3f) + UnityEngine.Random.insideUnitSphere * 0.5f,
                Vfx.Dust(e), new UnityEngine.Color(0.28f, 0.26f, 0.25f), UnityEngine.Random.Range(0.3f, 1.4f), 0.3f, UnityEngine.Random.Range(2.5f, 4.5f), -0.5f, 0.9f, float.NaN);
        }
        // the lean changing side: a short impact beat in the leading side's colour
        float side = UnityEngine.Mathf.Sign(push);
        // Mathf.Sign returns 1 for zero, and lastSign starts at 0, so the first frame after Build
        // where the lean passes 0.08 always plays the beat, in either direction.
        if (age > Build && side != lastSign && UnityEngine.Mathf.Abs(push) > 0.08f) {
            lastSign = side;
            UnityEngine.Color winCol = side > 0f ? a.col : b.col;
            Anime.ImpactFrames(front, winCol, 2, 0.07f);
            ScreenFx.Hitstop(0.09f, 0.04f);
            Anime.Flare(front, winCol, 6f, 0.2f);
            Anime.BurstLines(front, UnityEngine.Color.white, 30f, 30, 0.2f);
            Sfx.Cue(KaijuCue.PowerBlast, front, 0.5f);
        }
    }


    // ----- resolution -----
    private System.Collections.IEnumerator Resolve() {
        // The ending follows aWins from Start, not the final push, although the Climax phase has
        // already pulled push to the winner's side.
        UltCast win = aWins ? a : b, lose = aWins ? b : a;
        Who ww = Of(win);
        // The cinema learns the outcome first; Finish closes it half a second later.
        if (cine != null) cine.Resolve(aWins);
        bool winMoves = win == a ? moverA : moverB, loseMoves = lose == a ? moverA : moverB;

        ScreenFx.EndFrenzy();
        ScreenFx.Hitstop(0.35f, 0.02f);
        Anime.ImpactFrames(front, win.col, 4, 0.08f);
        Sfx.Cue(KaijuCue.ClashExplosion, front, 1f);
        ScreenFx.Wash(UnityEngine.Color.white, 0.8f, 0.01f, 0.1f, 0.5f);
        Anime.Flare(front, win.col, 16f, 0.5f);
        Anime.BurstLines(front, win.core, 70f, 60, 0.4f);
        // Both sides are unwarded before any ending damage is applied.
        Ultimate.Unward(a.who); Ultimate.Unward(b.who);

        // If either side has a role: the domes are dropped, the loser's ending runs first, then
        // the winner's. A winner with a role finishes here. A loser with a role but a winner
        // without one falls through to ending (b) or (c).
        if (win.role != null || lose.role != null) { // a role side plays its own ending
            if (domeA != null) { domeA.Release(0.5f); domeA = null; }
            if (domeB != null) { domeB.Release(0.5f); domeB = null; }
            UnityEngine.Vector3 rf = front; // frame locked here, then each side's own ending runs
            // Each ending runs only if its side is still alive when it starts; RoleRun turns its
            // steps into single frames of this coroutine.
            if (lose.role != null && lose.who != null && lose.who.unit != null && !lose.who.Dead) {
                System.Collections.IEnumerator e = RoleRun(lose.who, lose.role.ClashLose(lose, win, rf));
                while (e.MoveNext()) yield return null;
            }
            if (win.role != null) {
                if (win.who != null && win.who.unit != null && !win.who.Dead) {
                    System.Collections.IEnumerator e = RoleRun(win.who, win.role.ClashWin(win, lose, rf));
                    while (e.MoveNext()) yield return null;
                }
                // The generic ending below is skipped entirely, so the role's ClashWin must cover
                // the strike and fling itself.
                Finish(); yield break;
            }
        }
        UnityEngine.Vector3 co = Ultimate.Mid(lose.who), cw = Ultimate.Mid(win.who);
        UnityEngine.Vector3 away = co - cw; away.y = 0f;
        // If both centres line up vertically there is no horizontal direction away, so the clash
        // axis is used instead.
        away = away.sqrMagnitude > 0.0001f ? away.normalized : axis;
        System.Action fling;

        // Ending (a) applies when neither side is moved through place and the loser has no role.
        // Ending (b) applies when the winner stays put. Ending (c) applies when the winner is a
        // mover.
        if (!winMoves && !loseMoves && lose.role == null) {   // situation (a): two on the ground
            UnityEngine.Vector3 g = Ground(front);
            float sc = UnityEngine.Mathf.Max(Sc(a), Sc(b));
            // Each dome is held briefly at 2.5 times its reach to the front and then released, and
            // is nulled so the cleanup below does not release it again.
            if (domeA != null) { domeA.Hold(anchorA, UnityEngine.Vector3.Distance(anchorA, front) * 2.5f, 1.3f); domeA.Release(0.7f); domeA = null; }
            if (domeB != null) { domeB.Hold(anchorB, UnityEngine.Vector3.Distance(anchorB, front) * 2.5f, 1.3f); domeB.Release(0.7f); domeB = null; }
            Burst(wa, front, g, sc, a); Burst(wb, front, g, sc, b);
            GroundShock(g, 70f * sc, UnityEngine.Color.Lerp(a.col, b.col, 0.5f), sc);
            KaijuWorld.Hit(g, 30f * sc, 180f, UnityEngine.Vector3.down, Harm.Fire, Blow.Crush);
            // In the ground ending both sides burst and both are set alight; the winner also
            // passes 0.12 to KaijuOps.Share with the loser's unit.
            Ultimate.Strike(win.kaiju, win.who, lose.who, 3000f, UnityEngine.Vector3.zero);
            Afire.On(win.who, lose.who, 7f, BlastKind.Fire, 0f, 0f);
            KaijuOps.Share(lose.who, win.who, 0.12f);
            Afire.On(lose.who, win.who, 4f, BlastKind.Fire, 0f, 0f);
            UnityEngine.Vector3 la = co - front, winOff = cw - front;
            UnitRef lw = lose.who, wwho = win.who;
            // Both sides are flung apart from the front. The loser goes further, 70 against 40,
            // and each side is checked for being alive when the lambda runs.
            fling = () => { if (lw != null && lw.unit != null && !lw.Dead) Flung.Send(lw, la, 70f, 24f, 1.6f); if (wwho != null && wwho.unit != null && !wwho.Dead) Flung.Send(wwho, winOff, 40f, 14f, 1.2f); };
        } else if (!winMoves) {                               // situation (b): the ground one wins
            UnityEngine.Vector3 gw = Ground(Foot(win));
            VfxDome dm = win == a ? domeA : domeB;
            // cap is the loser's distance from the winner's feet plus 3 of the loser's girths; the
            // dome and shock rings are sized from it.
            float cap = UnityEngine.Vector3.Distance(gw, co) + G(lose) * 3f;
            if (dm != null) { dm.Hold(gw, cap * 1.3f, 1.4f); dm.Release(0.8f); }
            if (win == a) domeA = null; else domeB = null;
            if (ww == Who.Godzilla) {
                Burst(Who.Godzilla, Ultimate.Mid(win.who), gw, Sc(win), win);
                GroundShock(gw, cap * 1.4f, BePal.Ray, Sc(win));
                // the hit on the loser lands as the shock ring reaches it
                float at = 0.45f * UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Distance(gw, co) / (cap * 1.4f));
                UnitRef lw = lose.who;
                // at is the fraction of the ring's radius that the loser stands at, times 0.45 s.
                // With a distance of 30 and a losing girth of 2, cap is 36, the ring radius is
                // 50.4 and the hit lands after about 0.27 s.
                Vfx.After(at, () => { if (lw != null && lw.unit != null) { UnityEngine.Color bc, hc; Anime.ColOf(win.who, out bc, out hc); Anime.Hit(Ultimate.Mid(lw), G(lose), bc, hc); } });
            } else {
                // Winners of other kinds strike with 14 heavy bolts from their body to the loser,
                // then burst at the loser's position rather than their own.
                for (int k = 0; k < 14; k++)
                    Anime.Bolt(Ultimate.Mid(win.who) + UnityEngine.Random.insideUnitSphere * G(win) * 1.5f, co + UnityEngine.Random.insideUnitSphere * G(lose),
                        0.6f * Sc(win), Pal.A(win.col, 1f), win.core, 2.5f * Sc(win), 3, 0.35f);
                Burst(ww, co, Ground(co), Sc(win), win);
            }
            Ultimate.Strike(win.kaiju, win.who, lose.who, 3000f, UnityEngine.Vector3.zero);
            Afire.On(win.who, lose.who, 6f, ww == Who.Godzilla ? BlastKind.Atomic : ww == Who.Ghidorah ? BlastKind.Electric : BlastKind.Fire, 0f, 0f);
            UnitRef lw2 = lose.who; UnityEngine.Vector3 aw = away;
            fling = () => { if (lw2 != null && lw2.unit != null && !lw2.Dead) Flung.Send(lw2, aw, 65f, 22f, 1.6f); };
        } else {                                            // situation (c): the mover drives into the loser
            // The loser's dome fades fast, in 0.2 s, so the run-in is not hidden behind it.
            VfxDome ld = lose == a ? domeA : domeB;
            if (ld != null) { ld.Release(0.2f); if (lose == a) domeA = null; else domeB = null; }
            UnityEngine.Vector3 wp = win == a ? posA : posB;
            float t = 0f;
            // Over 0.28 s the winner moves from its tracked position to 1.1 of the loser's girths
            // short of the loser's centre. The centre is re-read each frame, so a loser who is
            // moving is still followed.
            while (t < 0.28f) { // run in close, shoulder first
                co = Ultimate.Mid(lose.who);
                UnityEngine.Vector3 mid = co - (co - wp).normalized * G(lose) * 1.1f,
                        np = UnityEngine.Vector3.Lerp(wp, mid, Fx.SS(0f, 1f, t / 0.28f));
                win.place(np, (co - np).normalized, 1.3f);
                // A moving loser is held at its last tracked position, facing the winner, with a
                // drive of -1.
                if (loseMoves) lose.place(lose == a ? posA : posB, (np - co).normalized, -1f);
                yield return null;
                t += UnityEngine.Time.deltaTime;
            }
            co = Ultimate.Mid(lose.who);
            UnityEngine.Vector3 g = Ground(co);
            Burst(ww, co, g, Sc(win), win);
            Ultimate.Strike(win.kaiju, win.who, lose.who, 3000f, UnityEngine.Vector3.zero);
            Afire.On(win.who, lose.who, 5f, BlastKind.Fire, ww == Who.Rodan ? 0.08f : 0f, 0f);
            // After the strike the winner holds 2 of the loser's girths back for 0.25 s before the
            // fling is scheduled.
            UnityEngine.Vector3 hold = co - (co - wp).normalized * G(lose) * 2f;
            t = 0f;
            while (t < 0.25f) { win.place(hold, (co - hold).normalized, 0.6f); yield return null; t += UnityEngine.Time.deltaTime; }
            // The fling follows the winner's horizontal approach, and falls back to away when the
            // approach was vertical.
            UnitRef lw = lose.who; UnityEngine.Vector3 dir = co - wp; dir.y = 0f; dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : away;
            fling = () => { if (lw != null && lw.unit != null && !lw.Dead) Flung.Send(lw, dir, 60f, 18f, 1.5f); };
        }

        // Releases any dome that the chosen ending did not already release and null.
        if (domeA != null) { domeA.Release(0.5f); domeA = null; }
        if (domeB != null) { domeB.Release(0.5f); domeB = null; }
        // everything small near the ending is thrown aside and set alight
        var near = Ultimate.Around(win.who, front, 40f);
        // Every non-Giant unit within 40 units of the front is hurt for 3000 and set alight by the
        // winner; giants are left to the strike above.
        for (int i = 0; i < near.Count; i++) {
            if (!near[i].Giant && win.kaiju != null) {
                win.kaiju.Hurt(near[i], 3000f, Ultimate.Throw(front, near[i], 40f, 22f));
                Afire.On(win.who, near[i], 6f, BlastKind.Fire, 0f, 30f);
            }
        }
        // Finish runs before the fling, so the units are released and unsteadied before Flung.Send
        // moves them.
        Finish();
        // The fling is scheduled through Vfx.After, 0.12 s later, and the lambda checks that the
        // unit is still alive itself.
        Vfx.After(0.12f, fling);
    }

    // What the ending looks like, per kind.
    // sc is the winner's scale: reach must not be a constant
    private static void Burst(Who w, UnityEngine.Vector3 at, UnityEngine.Vector3 g, float sc, UltCast c) {
        // A burst within 10 scales of the ground counts as grounded; only a grounded burst raises
        // dust, hits the world, or scars the ground.
        bool atGround = at.y - g.y < 10f * sc;
        Anime.ImpactFrames(at, c.col, 3, 0.09f);
        Anime.Flare(at, c.col, 14f * sc, 0.7f);
        Anime.BurstLines(at, c.core, 80f * sc, 70, 0.45f);
        Anime.Embers(at, c.col, 120, 10f * sc);
        ScreenFx.Hitstop(0.25f, 0.02f);
        ScreenFx.Shake(2f, 0.9f);
        Sfx.Cue(KaijuCue.PowerBlast, at, 1f);
        Sfx.Play(Sfx.FireBurst, at, 1f, 0.6f);
        if (atGround) {
            Fx3D.DustBlast(g, 5f * sc * Titans.Smoke);
            VfxKit.Skirt(g, 4f * sc, 40f * sc, Vfx.Dust(g), Vfx.N(50f, g, 12), UnityEngine.Vector3.zero, 0f); // the air RUSHING outward on release
            // an airburst that never reached the ground destroys nothing
            KaijuWorld.Hit(g, 18f * sc, 160f, UnityEngine.Vector3.down, Harm.Fire, Blow.Crush);
            // Twelve bolts fan out at 30-degree steps with up to 20 degrees of jitter, each
            // landing 20 to 50 scales away on the ground.
            for (int k = 0; k < 12; k++) Anime.Bolt(at, Ground(at + UnityEngine.Quaternion.Euler(0f, k * 30f + UnityEngine.Random.value * 20f, 0f) * UnityEngine.Vector3.forward * UnityEngine.Random.Range(20f, 50f) * sc), 0.6f * sc, Pal.A(c.col, 1f), c.core, 3.5f * sc, 2, 0.35f);
        }
        VfxKit.CondensationRing(at, UnityEngine.Vector3.up, 6f * sc, 60f * sc);
        // After the shared flash, each kind adds its own finish; kinds without a case get only one
        // extra flash.
        switch (w) {
            case Who.Godzilla: {
                ScreenFx.Wash(BePal.RayCore, 0.7f, 0.01f, 0.2f, 1f);
                GroundShock(g, 48f * sc, BePal.Ray, sc);
                if (atGround) VfxKit.Explosion(at, 18f * sc, BlastKind.Atomic);
                Fx3D.Flash(at, BePal.Ray, 260f * sc, 12f, 1.2f);
                Glyphs.Line(at, at + UnityEngine.Vector3.up * (120f * sc), sc * 5f, Pal.A(BePal.Ray, 0.6f), 0.8f);
                if (atGround) KaijuWorld.Scar(g, 30f * sc, true);
                break;
            }
            case Who.Rodan: {
                ScreenFx.Wash(PhPal.Flame, 0.5f, 0.01f, 0.2f, 1.2f);
                Fx3D.Flash(at, PhPal.Flame, 220f * sc, 10f, 1.2f);
                if (atGround) {
                    VfxKit.Explosion(g + UnityEngine.Vector3.up * (2f * sc), 14f * sc, BlastKind.Fire);
                    // Fourteen puffs are stacked 4.5 scales apart, so each rises faster and grows
                    // larger than the one below it. The lowest five are pale, and only the first
                    // nine get true as their last argument.
                    for (int k = 0; k < 14; k++) Fx3D.Puff(g + UnityEngine.Vector3.up * (k * 4.5f * sc), UnityEngine.Vector3.up * ((9f + k) * sc), (3.5f + 0.3f * k) * sc, (8f + 0.6f * k) * sc, 1.8f + 0.1f * k, k < 5 ? PhPal.Pale : PhPal.Flame, new UnityEngine.Color(0.22f, 0.18f, 0.16f), k < 9);
                    KaijuWorld.Scar(g, 16f * sc, true);
                } else for (int k = 0; k < 50; k++) {
                    UnityEngine.Vector3 o = UnityEngine.Random.onUnitSphere; // the body burst entirely, not only at the feet
                    Particles.Emit(true, at + o * (2f * sc), o * (UnityEngine.Random.Range(10f, 24f) * sc), PhPal.Pale, PhPal.Flame, UnityEngine.Random.Range(3f, 7f) * sc, 1f * sc, UnityEngine.Random.Range(0.5f, 1.1f), 0f, 1.5f, 0f);
                }
                for (int k = 0; k < 30; k++) {
                    // Folding y to be positive and adding 0.4 makes every fire chunk leave
                    // upwards.
                    UnityEngine.Vector3 o = UnityEngine.Random.onUnitSphere; o.y = UnityEngine.Mathf.Abs(o.y) + 0.4f;
                    Chunks.Emit(ChunkKind.Fire, at + UnityEngine.Vector3.up * sc, o * (UnityEngine.Random.Range(14f, 30f) * sc), PhPal.Pale, PhPal.Flame, 0.8f * sc, 0.2f * sc, 2.4f, 12f, 0.2f, float.NaN);
                }
                break;
            }
            case Who.Mothra:
                Anime.Divine(at, g, sc, MoPal.Gold, MoPal.GoldHot);
                break;
            case Who.Ghidorah:
                ScreenFx.Wash(c.col, 0.6f, 0.01f, 0.2f, 1f);
                Fx3D.Flash(at, c.col, 240f * sc, 12f, 1f);
                for (int k = 0; k < 24; k++) {
                    // Directions that point below 0.2 upwards are snapped to the ground 40 scales
                    // out and leave a crack; the rest end in the air between 20 and 45 scales
                    // away.
                    UnityEngine.Vector3 o = UnityEngine.Random.onUnitSphere, at2 = o.y < 0.2f ? Ground(at + o * (40f * sc)) : at + o * (UnityEngine.Random.Range(20f, 45f) * sc);
                    Anime.Bolt(at, at2, 0.5f * sc, Pal.A(c.col, 1f), c.core, 3f * sc, 3, 0.3f);
                    if (o.y < 0.2f) Fx.GroundCrack(at2, UnityEngine.Vector3.up, 3f * sc, true, true, false);
                }
                break;
            default:
                Fx3D.Flash(at, c.col, 240f * sc, 10f, 1f);
                break;
        }
    }

    // A ground shock: three flat rings expanding in quick succession, then a dust skirt.
    private static void GroundShock(UnityEngine.Vector3 g, float r, UnityEngine.Color col, float sc) {
        UnityEngine.Quaternion flat = Fx.Rot(UnityEngine.Vector3.up, UnityEngine.Vector3.forward);
        for (int i = 0; i < 3; i++) {
            // A C# for-loop variable is shared by all iterations, so i is copied into ii; without
            // the copy every delayed lambda would see 3. The radii come out as r, 0.82r and 0.64r.
            int ii = i; float rr = r * (1f - 0.18f * ii);
            Vfx.After(ii * 0.07f, () => {
                Glyphs.Ring(g + UnityEngine.Vector3.up * 0.5f, flat, 2f * sc, rr, 0.55f,
                    Pal.A(ii == 0 ? UnityEngine.Color.white : col, 0.7f - 0.15f * ii), true, 0.9f, 0.1f, 1);
            });
        }
        // The skirt is spawned at once, while the rings arrive at 0, 0.07 and 0.14 s.
        VfxKit.Skirt(g, r * 0.35f, r, Vfx.Dust(g), Vfx.N(40f, g, 10), UnityEngine.Vector3.zero, 0f);
    }

    // ----- end -----
    private void Finish() {
        // Update, Resolve and the role path can each call Finish; this guard makes every call
        // after the first do nothing.
        if (over) return;
        over = true;
        // The domes are released but their fields keep their references; over stops every path
        // that could use them again.
        if (domeA != null) domeA.Release(0.4f);
        if (domeB != null) domeB.Release(0.4f);
        ScreenFx.EndFrenzy();
        // The close-ups stay a moment so the winner's panel is seen taking the frame.
        ClashCinema cc = cine;
        // The cinema is captured in a local and closed 0.5 s later through Vfx.After, after this
        // object has already been destroyed.
        if (cc != null) Vfx.After(0.5f, () => { if (cc != null) cc.End(); });
        if (a.who != null) Combat.Unsteadfast(a.who);
        if (b.who != null) Combat.Unsteadfast(b.who);
        // Both sides are unsteadied and ended even when one died during the clash; only the
        // Unsteadfast calls check for a null unit.
        Ultimate.End(a); Ultimate.End(b);
        // The 0.1 s delay lets this frame's calls finish before the object goes.
        UnityEngine.Object.Destroy(gameObject, 0.1f);
    }

    /// <summary>
    /// Removing the clash here, rather than in Finish, keeps it in the list until its object is
    /// actually destroyed.
    /// </summary>
    private void OnDestroy() => live.Remove(this);
}
}
