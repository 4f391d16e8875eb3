// Stand-in for the game's code: applies damage to a unit and kills it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    public enum DamageType
    {
        Default
    }

    public class HealthHandler : MonoBehaviour
    {
        public DataHandler data;

        /// <summary>
        /// Lowers data.health by damage; at 0 or below the unit is dead. damager is the attacking unit.
        /// Not inlined, so it can be patched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType type = DamageType.Default)
        {
            if (data == null || data.Dead) return;
            data.health -= damage;
            if (data.health <= 0f)
            {
                data.health = 0f;
                data.Dead = true;
            }
        }
    }
}
