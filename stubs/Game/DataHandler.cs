// Stand-in for the game's code: a unit's state (health, death, body parts, weapons, falling).
using UnityEngine;

namespace Landfall.TABS
{
    public class DataHandler : MonoBehaviour
    {
        public float health;
        public float maxHealth;
        public bool Dead;
        public HealthHandler healthHandler;
        public WeaponHandler weaponHandler;

        public Rigidbody mainRig;
        public Rigidbody hip;
        public Rigidbody torso;
        public Rigidbody head;

        /// <summary>Seconds the unit stays down; it neither walks nor strikes meanwhile.</summary>
        public float fallTime;
        public float cantFallForSeconds;
        public bool canFall = true;
        public float ragdollControl = 1f;
        public float muscleControl = 1f;
        public float immunityForSeconds;

        private void Update()
        {
            float dt = Time.deltaTime;
            fallTime = Mathf.Max(0f, fallTime - dt);
            cantFallForSeconds = Mathf.Max(0f, cantFallForSeconds - dt);
            immunityForSeconds = Mathf.Max(0f, immunityForSeconds - dt);
            // Control comes back over a second once the unit is up again.
            if (fallTime <= 0f)
            {
                ragdollControl = Mathf.MoveTowards(ragdollControl, 1f, dt);
                muscleControl = Mathf.MoveTowards(muscleControl, 1f, dt);
            }
        }
    }
}
