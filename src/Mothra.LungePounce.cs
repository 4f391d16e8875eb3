/*
 * Scripts Mothra's timed attacks and her revive as coroutines that the rest of the class starts.
 * Each one first stamps its own last-use time and sets headBusy. It then runs its phases by
 * stepping Over or Wait enumerators with MoveNext in its own loop, yielding one frame per step, so
 * the whole sequence runs as a single coroutine. Per-frame steps move her with Place or FlyTo
 * while poseOwn, pitchAdd and the wing and leg fields override her pose. The lunge and pounce end
 * by clearing poseOwn, setting grounded, calling ResetFeet and putting alt back to StandH.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace FennoVio
{
internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
{
IEnumerator LastLight(List<Fallen.Rec> back)
{
Settle(); headBusy = true;
// The scope carries the fallen list and the start altitude into the Rise and Revive steps; top is
// 26S, or the current altitude if that is higher.
Mothra.ReviveScope rv = new Mothra.ReviveScope(); rv.moth = this; rv.back = back;
rv.alt0 = alt; rv.top = Mathf.Max(rv.alt0, 26f * S);
// She rises high above the field, wings opening and lighting as she climbs.
calls.Play(KaijuCue.MothraRoar, C); IEnumerator run = Over(2.2f, rv.riseStep ?? (rv.riseStep = rv.Rise));
while (run.MoveNext()) yield return null;
calls.Play(KaijuCue.MothraGodray, C);
ScreenFx.Wash(MoPal.Gold, 0.3f, 0.4f, 2.6f, 1.2f); Fx.Star(C, 16f * S, MoPal.GoldHot, 0.5f); Fx3D.Flash(C, MoPal.Gold, 160f * S, 7f, 0.8f);
// Streams of gold run down from her wings to every fallen one, each under a rising column.
rv.flow = 0f;
run = Over(3.4f, rv.reviveStep ?? (rv.reviveStep = rv.Revive));
while (run.MoveNext()) yield return null;
// A failed revive skips its effects and its 0.12 s pause: with three fallen of which one fails,
// the log reads 2 of 3 and the loop waits 0.24 s in all. The ring sizes 1e and 12e become 3S and
// 36S for a giant.
int back_i = 0;
// Only successful revives are counted. Giants get three times the effect scale, and the 0.12 s
// stagger is skipped when just one unit comes back.
for (int i = 0; i < back.Count; i++) { Vector3 at = back[i].at; if (!Fallen.Revive(back[i])) continue; back_i++; float e = back[i].giant ? 3f * S : S; Fx.Star(at + Vector3.up * (2f * e), 6f * e, MoPal.GoldHot, 0.4f); Fx3D.Flash(at, MoPal.Gold, 40f * e, 5f, 0.5f); Fx.Ring(at + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward), 1f * e, 12f * e, 0.8f, Pal.A(MoPal.Gold, 0.6f), true, true); Fx3D.Embers(at + Vector3.up * e, 16, 3f * e, true); if (back.Count > 1) { run = Wait(0.12f); while (run.MoveNext()) yield return null; } }
Plugin.Log.LogInfo("Mothra's Last Light brought back " + back_i + " of " + back.Count + ".");
Vector3 m = C; Fx.Star(m, 12f * S, MoPal.GoldHot, 0.5f); Fx3D.Flash(m, MoPal.Gold, 80f * S, 5f, 0.7f); Fx.Ring(m, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 30f * S, 1f, Pal.A(MoPal.Gold, 0.5f), true, true);
Vanish(); run = Wait(0.8f); while (run.MoveNext()) yield return null;
}
IEnumerator LowPass(UnitRef t)
{
lastPass = Time.time; headBusy = true; Vector3 c = t.Center; c.y = groundY;
// Both points lie on the flat line through the target and sit 4S above groundY: biasLat in front
// of the target and end beyond it, so the dive carries through the target.
Vector3 line = Flat(c - pos), biasLat = c - line * (22f * S) + Vector3.up * (4f * S), end = c + line * (26f * S) + Vector3.up * (4f * S);
// The approach gives up after 2 s of frame time even if it never gets within 4S.
for (float w = 0f; w < 2f;) { w += Time.deltaTime; if (FlyTo(biasLat, 50f * S, Time.deltaTime, true) < 4f * S) break; yield return null; }
// Cleared once per pass, so the Contains check below lets each foe be hit only once during the
// dive.
struck.Clear();
Vector3 sideV = Vector3.Cross(Vector3.up, line);
// Speed is fixed at 64S per second, so a 96S path takes 1.5 s.
float fxT = 0f; Vector3 p0 = T3; float dur = (end - p0).magnitude / (64f * S);
VfxKit.SonicBoom(C, line, 0.8f, S, groundY);
IEnumerator run = Over(dur, (k, dt) =>
{
Vector3 pp = Vector3.Lerp(p0, end, k);
Place(pp); poseOwn = true; pitchAdd = -8f; wingHold = 1f; wingHoldAng = 10f;
foreach (UnitRef g in foes)
{
if (struck.Contains(g)) continue;
// The hit radius is 6S on the ground plane around the current dive point, plus the girth for
// giants: a giant of girth 5S is struck within 11S.
if (Hydra.Flat(Foot(g), pp) > 6f * S + (g.Giant ? KaijuOps.Girth(g) : 0f)) continue;
struck.Add(g); Hurt(g, Dmg(240f), line * 60f + Vector3.up * 10f); Fx.Star(g.Center, 1.4f * S, MoPal.GoldHot, 0.1f);
Crater.Track(g, Hydra.SizeOf(g));
}
});
while (run.MoveNext()) yield return null;
poseOwn = false; wingHold = 0f;
// The exit point is taken from where the dive ended, and the 0.6 s climb stops on time whether or
// not FlyTo has reached it.
Vector3 exit = T3 + line * (16f * S) + Vector3.up * (8f * S);
run = Over(0.6f, (k, dt) => { FlyTo(exit, 40f * S, dt, true); });
while (run.MoveNext()) yield return null;
}
IEnumerator Lunge(UnitRef t)
{
lastLunge = Time.time; headBusy = true;
IEnumerator run = Over(0.25f, (k, _) => { });
while (run.MoveNext()) yield return null;
// The target can die during the 0.25 s wind-up.
if (t.unit == null || t.Dead) yield break;
Vector3 from = pos, dir = Flat(Foot(t) - pos);
// Reach is the ground distance to the target's foot less a stand-off (girth + 3.5S for giants, 1S
// otherwise), then kept within 3S to 20S. A small foe 30S away gives 29S, cut to 20S; one 2S away
// gives 1S, raised to 3S.
float reach = Mathf.Max(3f * S, Hydra.Flat(Foot(t), pos) - (t.Giant ? KaijuOps.Girth(t) + 3.5f * S : 1f * S));
Vector3 to = from + dir * Mathf.Min(reach, 20f * S);
grounded = false;
// She moves along the ground with a hop of up to 4S, highest at k = 0.5.
run = Over(0.32f, (k, _) => { Place(OnGround(Vector3.Lerp(from, to, k)) + Vector3.up * (StandH + Mathf.Sin(k * Mathf.PI) * 4f * S)); });
while (run.MoveNext()) yield return null;
poseOwn = false; grounded = true; ResetFeet(); alt = StandH; sinkVel -= 3f * S;
Vector3 hit = OnGround(pos + dir * (2f * S));
LightBurst(hit + Vector3.up * S, 1f);
Fx3D.DustBlast(hit, 3f * S * Titans.Smoke);
SmallIn(hit, 9f * S, scratch, 40);
for (int i = 0; i < scratch.Count; i++)
{
UnitRef g = scratch[i]; Vector3 away = Flat(g.Center - hit);
Hurt(g, Dmg(260f), away * 22f + Vector3.up * 20f);
Crater.Track(g, Hydra.SizeOf(g));
}
// Giants within 9S plus their girth of the impact take Dmg(160) with no push, and reel away from
// Mothra's position rather than from the impact.
for (int i = 0; i < foes.Count; i++)
{
UnitRef g = foes[i];
if (!g.Giant || g.unit == null || g.Dead || Hydra.Flat(Foot(g), hit) > 9f * S + KaijuOps.Girth(g)) continue;
Hurt(g, Dmg(160f), Vector3.zero);
KaijuOps.Reel(g, Flat(Foot(g) - pos));
}
run = Over(0.4f, (k, _) => { });
while (run.MoveNext()) yield return null;
}
IEnumerator MuzzleShot(UnitRef t, Vector3 from)
{
calls.Play(KaijuCue.MothraSilk, C, 0.15f, 0.9f);
lastSilk = Time.time; headBusy = true;
var face = KaijuOps.Face(t, from);
// lastSilk and headBusy are already set, so this early exit still counts as a use.
if (face == null) yield break;
IEnumerator run = Over(0.22f, (k, _) => { });
while (run.MoveNext()) yield return null;
// Checked again after the 0.22 s wind-up; the face found before the wait is still the one passed
// to SpitAt.
if (t.unit == null || t.Dead) yield break;
Jolt(-fwd, 0.6f);
Fx.Star(Mouth, 2.4f * S, Color.white, 0.1f);
Fx3D.Puff(Mouth, fwd * 4f, 0.4f * S, 1.6f * S, 0.4f, Pal.A(Color.white, 0.5f), Pal.A(Color.white, 0f), false);
Silk.SpitAt(u, () => Mouth, t, S * 1.1f, Silk.Part.Mouth, face);
run = Over(0.3f, (k, _) => { });
while (run.MoveNext()) yield return null;
}
IEnumerator Pounce(UnitRef target)
{
// 1.6 s of invulnerability covers the 0.3 + 0.32 + 0.12 + 0.4 + 0.3 = 1.44 s of this sequence.
lastPounce = Time.time; invulnUntil = Time.time + 1.6f; headBusy = true;
Vector3 dir = Flat(Foot(target) - pos);
// back is 9S behind her, away from the target; the first and the last hop both land on this same
// point, even if the target has moved.
Vector3 back = pos - dir * (9f * S);
grounded = false;
Func<Vector3, Vector3, float, float, IEnumerator> hop = (p0, p1, arc, time) => Over(time, (k, _) => { Place(Vector3.Lerp(p0, p1, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * arc)); });
Vector3 src = T3, dst = OnGround(back) + Vector3.up * StandH;
Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
IEnumerator run = hop(src, dst, 3f * S, 0.3f);
while (run.MoveNext()) { poseOwn = true; pitchAdd = 16f; yield return null; }
Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
// If the target died during the back-hop, she lands at once; lastPounce and the 1.6 s
// invulnerability stay in force.
if (target.unit == null || target.Dead) { poseOwn = false; grounded = true; ResetFeet(); yield break; }
// The strike point stops short of the aim point by the girth plus 1.2S along dir. The hit effects
// sit closer in, at 0.7 of the girth from the aim point.
Vector3 strike = Aim(target) - dir * (KaijuOps.Girth(target) + 1.2f * S);
run = hop(T3, strike, 4f * S, 0.32f);
while (run.MoveNext())
{
poseOwn = true; pitchAdd = 30f;
for (int g = 0; g < 6; g++)
{
legW[g] = 1f;
// Legs alternate left and right by 1.4S. Pairs 0-1, 2-3 and 4-5 aim at +1.2S, 0 and -1.2S in
// height.
legAim[g] = Aim(target) + right * ((g % 2 == 0 ? -1f : 1f) * 1.4f * S) + Vector3.up * ((1 - g / 2) * 1.2f * S);
legDir[g] = dir;
}
yield return null;
}
if (target.unit != null && !target.Dead)
{
Vector3 h = Aim(target) - dir * (KaijuOps.Girth(target) * 0.7f);
Hurt(target, Dmg(240f), Vector3.zero);
Fx.Clash(h, dir, true);
Fx.Ring(h, Fx.Rot(dir, Vector3.up), 0.5f * S, 8f * S, 0.3f, Pal.A(Color.white, 0.8f), true, true);
LightBurst(h, 0.6f);
ScreenFx.Hitstop(0.1f, 0.05f);
ScreenFx.Impact(h, Element.Divine, 0.9f, true, MoPal.Gold, 0.7f);
}
run = Wait(0.12f);
while (run.MoveNext()) yield return null;
// The shove comes 0.12 s after the hit, and only if the target still lives.
if (target.unit != null && !target.Dead) Shove(target, dir, 13f * S, 0.9f, false);
run = hop(T3, OnGround(back) + Vector3.up * StandH, 4.5f * S, 0.4f);
while (run.MoveNext())
{
poseOwn = true; pitchAdd = 10f;
for (int i = 0; i < 6; i++) legW[i] = 0.3f;
yield return null;
}
poseOwn = false; grounded = true; ResetFeet(); alt = StandH; sinkVel -= 2.5f * S;
Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.6f * S * Titans.Smoke);
run = Over(0.3f, (k, _) => { });
while (run.MoveNext()) yield return null;
}
}
}
