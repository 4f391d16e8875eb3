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
Settle(); headBusy = true; float alt0 = alt; float top = Mathf.Max(alt0, 26f * S);
calls.Play(KaijuCue.MothraRoar, C); IEnumerator run = Over(2.2f, (k, _) =>
{
Vector3 bp = pos; bp += Vector3.up * (Mathf.Pow(k, 0.55f) * 2.6f * S); bp -= right * (Mathf.Sin(k * Mathf.PI) * 1.2f * S); bp -= fwd * (Mathf.Sin(k * Mathf.PI * 0.5f) * 3f * S);
Settle(bp, Quaternion.AngleAxis(Mathf.Sin(k * Mathf.PI * 2f) * 2f, right) * basefwd, 3f);
// The radius ramps from 0.3 at k = 0 to 1 at k = 0.85, then drops linearly to 0 at k = 1. For
// example, k = 0.925 gives 0.5.
float r = k < 0.85f ? 0.3f + 0.7f * Mathf.Pow(k / 0.85f, 1.6f) : (1f - k) / 0.15f;
Vector3 ct = T3 + Vector3.up * (16f * S);
foreach (int e in Titans.Patch(ct, 1f, S, streaks, de, 0.08f, 22))
{
// Taking acos of evenly spaced values spaces the streaks evenly in cosine, not in angle, so they
// bunch toward the sideways direction. The sin(k * 60) term wobbles every streak by up to 0.4 rad.
float th = Mathf.Acos(Mathf.Lerp(-1f, 1f, (e + 0.5f) / 22f)) + Mathf.Sin(k * 60f) * 0.4f;
float sn = Mathf.Sin(th), cs = Mathf.Cos(th); Vector3 d = (-up * cs + right * sn).normalized; float len = Mathf.Lerp(12f, Mathf.Max(24f, alt0 * 1.3f), r) * S;
// Past k = 0.85 the sideways part and the length shrink together, so the streaks close up into the
// up axis as the burst ends.
if (k >= 0.85f) { float f = 1f - (k - 0.85f) / 0.15f; sn *= f; d = (-up * cs + right * sn).normalized; len *= f; }
Fx3D.Beam(ct, d * len, new Vector3(0.6f * S, 14f * S * r, 0.6f * S), Color.white, de, 1.5f * r, Pal.A(MoPal.Gold, 0.8f), 0.03f);
}
});
while (run.MoveNext()) yield return null;
calls.Play(KaijuCue.MothraGodray, C);
ScreenFx.Wash(MoPal.Gold, 0.3f, 0.4f, 2.6f, 1.2f); Fx.Star(C, 16f * S, MoPal.GoldHot, 0.5f); Fx3D.Flash(C, MoPal.Gold, 160f * S, 7f, 0.8f);
float flow = 0f;
run = Over(3.4f, (k, _) =>
{
float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k / 0.45f));
Vector3 o = right * (eyeDx * 0.8f * S + t * 22f * S) + fwd * (t * 14f * S) + V3(0f, t * 13f * S - Mathf.Sin(t * Mathf.PI) * 20f * S + (1f - t) * 3.4f * S, 0f);
Settle(pos + o, Quaternion.AngleAxis((1f - t) * 16f, right) * basefwd * (k < 0.5f ? 1f : 0.6f + 0.4f * k), 3.4f);
if (k >= 0.5f)
go.transform.localPosition = A(V3(0f, -65f * (k - 0.5f) * 0.5f * S, 20f * S * Mathf.Pow((k - 0.5f) / 0.5f, 1.3f)), -pitch, right);
float f01 = Mathf.Clamp01(k / 0.25f);
for (int l = 0; l < 4; l++) { wingO[l] = f01 * (k < 0.08f ? k / 0.08f : 1f); wingA[l] = Pal.A(l % 2 == 0 ? Color.white : MoPal.Gold, 0.92f * wingO[l]); }
wingHold = k;
Vector3 tgt = T3 + V3(0f, 14f * S, 0f);
foreach (int i in Titans.Patch(tgt, 1f, S, streaks, de, 0.25f, 20))
{
float th = Mathf.Acos(Mathf.Lerp(-1f, 1f, (i + 0.5f) / 20f)) + Mathf.Sin(k * 60f) * 0.4f; float sn = Mathf.Sin(th);
// vis is 1 when the streak tip lies within 0.05 flat of camp.pos and 0 beyond 0.35.
float vis = Mathf.Clamp01(Mathf.InverseLerp(0.35f, 0.05f, Hydra.Flat(tgt + (-up * Mathf.Cos(th) + right * sn).normalized * (18f * S), camp.pos)));
// With k at or below 0.5 this is -log(1.5), about -0.41, and at k = 1 it is -log(512), about
// -6.24, so the streak length (18 - ln) * S grows from about 18.4S to 24.2S.
float ln = -Mathf.Log(Mathf.Lerp(1.5f, 512f, Mathf.Pow(Mathf.Max(0f, k - 0.5f) / 0.5f, 1.8f)));
Fx3D.Beam(tgt, (-up * Mathf.Cos(th) + right * sn).normalized * ((18f - ln) * S), new Vector3(0.16f, ln, 0.16f) * S, Color.white, de, 0.9f * vis, Pal.A(MoPal.Gold, 0.75f * vis), 0.04f);
}
foreach (int i in Titans.Patch((k < 0.6f ? T3 : T3 + V3(-65f * Mathf.Sin(((k - 0.5f) / 0.5f) * 1.2f) * S, -Mathf.Sin(Mathf.PI / 4f - ((k - 0.5f) / 0.5f) * 1.2f) * 65f * S, 20f * S)), 1f, S, sp3, de, 0.5f, 6))
{
float th = Mathf.Acos(Mathf.Lerp(-1f, 1f, (i + 0.5f) / 6f)), sn = Mathf.Sin(th); Vector3 d = (-up * Mathf.Cos(th) + right * sn).normalized;
Fx3D.Beam(T3, d * (UnityEngine.Random.Range(0.2f, 8f) * S), Vector3.one * 0.1f * S, Color.white, de, 0.8f, Pal.A(MoPal.GoldHot, 0.8f), 0.04f);
}
foreach (int i in Titans.Patch(T3, 1f, S, ring, de, 0.9f, 32))
{
float u = Mathf.Acos(Mathf.Lerp(-1f, 1f, (i + 0.5f) / 32f)); Vector3 p = A(HX.RingPos(Mathf.PI * 0.5f - u, k * k * 4000f), -pitch, right);
Vector3 y = A(V3(0f, Mathf.Max(0f, 6f * (k - 0.9f) / 0.1f), 0f), -pitch, right); Vector3 ls = A(HX.RingScale(Mathf.PI * 0.5f - u), -pitch, right);
Fx3D.Beam(T3 + p * S, y * S, new Vector3(ls.x, 0.2f, ls.z) * S, Color.white, de, (1.2f - k) * k, Pal.A(MoPal.Gold, 0.85f), 0.03f);
}
foreach (int i in Titans.Patch(T3, 0.85f, S, sp2, de, 0.85f, 10))
{
// 2.39996 rad is the golden angle, which spreads the 10 streaks around the centre without lining
// them up.
float tt = ((i + 0.5f) / 10f + k * 0.7f) % 1f; float a = i * 2.39996f; Vector3 b = right * Mathf.Cos(a) - fwd * Mathf.Sin(a);
Vector3 p = T3 + b * (Mathf.Lerp(28f, 80f, k) * S) + Vector3.up * (tt * 46f * S);
Fx3D.Beam(p, -Vector3.up * (90f * S), new Vector3(0.2f, 180f * (1f - tt) * S, 0.2f), Color.white, de, Mathf.Sin(tt * Mathf.PI) * (1f - k) * 0.8f, Pal.A(MoPal.Gold, Mathf.Sin(tt * Mathf.PI) * 0.9f), 0.04f);
}
// Ground streaks fade in between k = 0.07 and 0.5 and are skipped entirely before that.
float liftD = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.07f, 0.5f, k));
if (liftD > 0.001f) foreach (int i in Titans.Patch(T3, 0.85f, S, sp2, de, 0.1f, 14))
{
float tt = (i + 0.5f) / 14f, ph = ((1f - k * 0.3f) * (1f + Mathf.Sin(i * 13f) * 0.35f) * 2f + flow) % 1f;
float a = i * 1.7f + 0.5f + Mathf.Sin(tt * 3.1f) * 0.7f, rd = Mathf.Lerp(11f, Mathf.Lerp(78f, 88f, k), Mathf.Sin(tt * Mathf.PI * 0.5f)) * S;
Vector3 b = right * Mathf.Cos(a) - fwd * Mathf.Sin(a);
Vector3 p = T3 + b * rd + Vector3.up * (groundY - T3.y + ph * 175f * S);
Fx3D.Beam(p, -Vector3.up * (235f * S), new Vector3(0.18f, 200f * (1f - ph * 0.5f) * S, 0.18f), Color.white, de, Mathf.Sin(ph * Mathf.PI) * liftD, Pal.A(MoPal.Gold, Mathf.Sin(ph * Mathf.PI) * 0.9f), 0.05f);
// Nothing records who was hit, so a foe caught in the band (within 1.5S of the radius and 5S in
// height) takes Dmg(12f) on every frame it stays there.
foreach (UnitRef g in foes) if (Mathf.Abs(rd - Hydra.Flat(Foot(g), T3) - KaijuOps.Girth(g)) < 1.5f * S && Mathf.Abs(p.y - Foot(g).y) < 5f * S) { Hurt(g, Dmg(12f), Vector3.zero); Fx.Poof(Kaijus.Mid(g) + V3(UnityEngine.Random.insideUnitSphere.x, 2f, UnityEngine.Random.insideUnitSphere.z), 2f * S, MoPal.GoldHot, 0.14f); }
}
});
while (run.MoveNext()) yield return null;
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
Vector3 line = Flat(c - pos), biasLat = c - line * (22f * S) + Vector3.up * (4f * S), end = c + line * (26f * S) + Vector3.up * (4f * S);
// The approach gives up after 2 s of frame time even if it never gets within 4S.
for (float w = 0f; w < 2f;) { w += Time.deltaTime; if (FlyTo(biasLat, 50f * S, Time.deltaTime, true) < 4f * S) break; yield return null; }
struck.Clear();
Vector3 sideV = Vector3.Cross(Vector3.up, line);
// Speed is fixed at 64S per second, so a 96S path takes 1.5 s.
float fxT = 0f; Vector3 p0 = T3; float dur = (end - p0).magnitude / (64f * S);
VfxKit.SonicBoom(C, line, 0.8f, S, groundY);
IEnumerator run = Over(dur, (k, dt) =>
{
Vector3 pp = Vector3.Lerp(p0, end, k);
foreach (UnitRef g in foes)
{
if (struck.Contains(g)) continue;
if (!closeEnough(Hydra.Flat(Foot(g), pp), g)) continue;
struck.Add(g); Hurt(g, Dmg(240f), line * 60f + up * 10f); VfxKit.PassCharge(g, S);
Crater.Track(g, Hydra.SizeOf(g));
}
});
while (run.MoveNext()) yield return null;
poseOwn = false; wingHold = 0f;
Vector3 exit = T3 + line * (16f * S) + Vector3.up * (8f * S);
run = Over(0.6f, (k, _) => { });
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
float reach = Mathf.Max(3f * S, Hydra.Flat(Foot(t), pos) - (t.Giant ? KaijuOps.Girth(t) + 3.5f * S : 1f * S));
Vector3 to = from + dir * Mathf.Min(reach, 20f * S);
grounded = false;
run = Over(0.32f, (k, _) => { });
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
Vector3 back = pos - dir * (9f * S);
grounded = false;
Func<Vector3, Vector3, float, float, IEnumerator> hop = (p0, p1, arc, time) => Over(time, (k, _) => { });
Vector3 src = T3, dst = OnGround(back) + Vector3.up * StandH;
Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
IEnumerator run = hop(src, dst, 3f * S, 0.3f);
while (run.MoveNext()) { poseOwn = true; pitchAdd = 16f; yield return null; }
Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
if (target.unit == null || target.Dead) { poseOwn = false; grounded = true; ResetFeet(); yield break; }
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
