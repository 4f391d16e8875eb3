using System.Collections;
using UnityEngine;

namespace FennoVio
{
    // Being wrestled by another titan, letting go of one we wrestle, the taunt, and the small pose
    // helpers the moves share.
    internal partial class Mechanoid
    {
        /// <summary>
        /// WrestleReady requires not busy. WrestleBy accepts a busy mechanoid and interrupts its
        /// move instead.
        /// </summary>
        internal bool WrestleReady => Fighting && !busy && downT <= 0f && LegsLost == 0 && !carried;
        internal bool Wrestled => wrestled && Fighting && downT <= 0f;

        internal bool WrestleBy()
        {
            if (!Fighting || downT > 0f || carried || LegsLost > 0) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            // wrestledAt is a heartbeat: WrestleRun and WrestlePose refresh it on every call, and
            // Wrestled_ ends the wrestle once 1.2 s pass without one.
            wrestledAt = Time.time;
            StartCoroutine(Run(Wrestled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        private IEnumerator Wrestled_()
        {
            wrestled = true;
            while (wrestled && Fighting && Time.time - wrestledAt < 1.2f)
                yield return null;
            wrestled = false;
            twist = 0f;
            roll = 0f;
        }

        /// <summary>Driven toward the wrestler while it closes in; near runs 0..1 with the gap.</summary>
        internal void WrestleRun(Vector3 at, float near, float dt)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            // 12 × S units per second toward the wrestler.
            DrawnToward(at, 12f * S, near, dt);
        }

        /// <summary>Locked with the wrestler: hands on its grip point, shaking with the strain.</summary>
        internal void WrestlePose(Vector3 otherChest, Vector3 handsAt, float shake)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            TurnTo(otherChest, 300f, Time.deltaTime);
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = handsAt + right * ((i == 0 ? -1.3f : 1.3f) * S) + Vector3.up * (shake * 0.2f * S);
                armW[i] = ArmOk(i) ? 1f : 0f;
            }
            lean = 22f + shake * 2.5f;
            crouch = 0.6f;
            twist = shake * 4f;
            roll = shake * 1.5f;
            headBusy = true;
            headLook = otherChest + Vector3.up * (2f * S);
            mouthOpen = berserk ? 0.55f + 0.2f * Mathf.Abs(shake) : 0f;
        }

        internal void WrestleMove(Vector3 delta)
        {
            if (wrestled) MoveBy(delta, false);
        }

        internal void WrestleEnd()
        {
            // Clearing the flag makes Wrestled_ exit on its next frame.
            wrestled = false;
        }

        internal void TauntedBy(UnitRef by)
        {
            // Taunts are ignored when not fighting.
            if (Fighting) target = by;
        }

        /// <summary>
        /// Lets go of a unit taken by WrestleBegin, each kind by its own means. A missing unit is
        /// skipped, so release is safe after the rival is gone.
        /// </summary>
        private void WrestleRelease(UnitRef t)
        {
            if (t == null || t.unit == null) return;
            if (t.beast != null) t.beast.Undirect();
            else if (t.levi != null) t.levi.WrestleEnd();
            else if (t.bio != null) t.bio.WrestleEnd();
            else if (t.sgod != null) t.sgod.WrestleEnd();
            else if (t.orga != null) t.orga.WrestleEnd();
            else if (t.dest != null) t.dest.WrestleEnd();
        }

        /// <summary>
        /// Poses both sides of a wrestle we lead: our hands on a grip point between the chests,
        /// the rival posed against it by its own means. shake is the strain, -1..1.
        /// </summary>
        private void WrestleLock(UnitRef t, Vector3 line, float shake)
        {
            if (t == null || t.unit == null) return;
            Vector3 hold = chest + line * (2.6f * S) + Vector3.up * (0.4f * S);
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = hold + right * ((i == 0 ? -1.3f : 1.3f) * S) + Vector3.up * (shake * 0.2f * S);
                armW[i] = ArmOk(i) ? 1f : 0f;
            }
            lean = 22f + shake * 2.5f;
            crouch = 0.6f;
            twist = shake * 4f;
            roll = shake * 1.5f;
            headBusy = true;
            headLook = Aim(t) + Vector3.up * (2f * S);
            mouthOpen = berserk ? 0.55f + 0.2f * Mathf.Abs(shake) : 0f;
            if (Random.value < 0.15f)
                Fx3D.Sparks(hold + Random.insideUnitSphere * S, Vector3.up, 3, 6f, Color.white, MePal.Hazard, 0.03f);
            if (t.beast != null) t.beast.DirectPose(chest, true, hold, 0.6f, -shake * 3f);
            else if (t.levi != null) t.levi.WrestlePose(chest, hold, shake);
            else if (t.bio != null) t.bio.WrestlePose(chest, hold, shake);
            else if (t.sgod != null) t.sgod.WrestlePose(chest, hold + line * (1.5f * S), shake);
            else if (t.orga != null) t.orga.WrestlePose(chest, hold, shake);
            else if (t.dest != null) t.dest.WrestlePose(chest, hold, shake);
        }

        /// <summary>
        /// Aims the head at a point and stretches the neck toward it. reach is in neck lengths of
        /// 2.6*S and never carries the mouth past the point; open sets the jaw, 1 for a full gape.
        /// </summary>
        private void MouthTo(Vector3 at, float reach, float open)
        {
            headBusy = true;
            headLook = at;
            float gap = (at - mouthPos).magnitude / (2.6f * S);
            headReach = Mathf.Min(reach, headReachNow + gap);
            mouthOpen = Mathf.Clamp01(open);
        }

        /// <summary>
        /// One step of being hurled back onto the heels: q is the progress 0..1, back the flat push
        /// direction and k its strength. The shove fades over the push while the body hops back
        /// and rocks onto its heels.
        /// </summary>
        private void HurlClimb(float q, Vector3 back, float k)
        {
            float dt = Time.deltaTime;
            float arc = Mathf.Sin(Mathf.Clamp01(q) * Mathf.PI);
            MoveBy(back * (6f * k * S * (1f - q) * dt), false);
            air = Mathf.Max(air * (1f - q), 0.5f * k * S * arc);
            lean = -14f * arc;
            crouch = 0.35f * q;
            spasmPitch -= 12f * k * dt;
        }

        /// <summary>Maps x from [a0, a1] onto [b0, b1], clamped at both ends.</summary>
        private static float Remap(float x, float a0, float a1, float b0, float b1)
        {
            float t = Mathf.Abs(a1 - a0) < 1e-6f ? (x >= a1 ? 1f : 0f) : Mathf.Clamp01((x - a0) / (a1 - a0));
            return Mathf.Lerp(b0, b1, t);
        }
    }
}
