// Stand-in for the game's code: a unit's fighting during the battle (walk at the nearest enemy, strike it).
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Added to every unit when the battle starts. Walks the body at the nearest living enemy and,
    /// within the weapon's reach, strikes it through its HealthHandler.TakeDamage.
    /// </summary>
    public class Soldier : MonoBehaviour
    {
        private const float Acceleration = 30f;

        private Unit unit;
        private Unit target;
        private float nextTargetTime;
        private float nextStrikeTime;

        private void Awake()
        {
            unit = GetComponent<Unit>();
        }

        private void FixedUpdate()
        {
            if (unit == null || unit.data == null || unit.data.mainRig == null) return;
            DataHandler data = unit.data;
            if (data.Dead || data.fallTime > 0f) return;

            if (target == null || target.data == null || target.data.Dead || Time.time >= nextTargetTime)
            {
                target = NearestEnemy(data.mainRig.transform.position);
                nextTargetTime = Time.time + 0.5f;
            }
            if (target == null) return;

            Vector3 from = data.mainRig.transform.position;
            Vector3 to = ClosestPoint(target, from);
            Vector3 toward = to - from;
            Weapon weapon = data.weaponHandler != null ? data.weaponHandler.rightWeapon : null;
            float reach = weapon != null ? weapon.reach : 1f;
            bool inReach = toward.magnitude <= reach;

            Vector3 flat = new Vector3(toward.x, 0f, toward.z);
            float speed = unit.unitBlueprint != null ? unit.unitBlueprint.moveSpeed : 3f;
            Vector3 want = inReach ? Vector3.zero : flat.normalized * speed;
            foreach (Rigidbody rig in new[] { data.hip, data.torso, data.head })
            {
                if (rig == null || rig.isKinematic) continue;
                Vector3 v = rig.velocity;
                Vector3 change = new Vector3(want.x - v.x, 0f, want.z - v.z);
                rig.AddForce(Vector3.ClampMagnitude(change, Acceleration * Time.fixedDeltaTime), ForceMode.VelocityChange);
            }

            if (inReach && weapon != null && Time.time >= nextStrikeTime)
            {
                nextStrikeTime = Time.time + weapon.cooldown;
                HealthHandler health = target.data.healthHandler;
                if (health != null) health.TakeDamage(weapon.damage, toward.normalized, unit);
            }
        }

        private Unit NearestEnemy(Vector3 from)
        {
            Unit best = null;
            float bestDistance = float.MaxValue;
            foreach (Unit other in FindObjectsOfType<Unit>())
            {
                if (other == unit || other.Team == unit.Team) continue;
                if (other.data == null || other.data.Dead || other.data.mainRig == null) continue;
                float d = (other.data.mainRig.transform.position - from).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = other;
                }
            }
            return best;
        }

        // The nearest point of the target's solid colliders, or its main body part.
        private static Vector3 ClosestPoint(Unit target, Vector3 from)
        {
            Vector3 best = target.data.mainRig.transform.position;
            float bestDistance = (best - from).sqrMagnitude;
            foreach (Collider c in target.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                Vector3 p = c.ClosestPoint(from);
                float d = (p - from).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = p;
                }
            }
            return best;
        }
    }
}
