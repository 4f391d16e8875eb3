// Stand-in for the game's code: a unit type, and the building of a unit from it.
using Landfall.TABS.GameState;
using UnityEngine;

namespace Landfall.TABS
{
    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public float health = 100f;
        public int forceCost = 100;
        public float sizeMultiplier = 1f;
        public float massMultiplier = 1f;
        public GameObject[] m_props = new GameObject[0];
        public Object[] m_propData = new Object[0];

        /// <summary>The held weapon: damage per strike, reach in metres, seconds between strikes.</summary>
        public float damage = 20f;
        public float reach = 1.2f;
        public float attackCooldown = 1f;
        /// <summary>Walking speed in metres per second.</summary>
        public float moveSpeed = 3f;

        /// <summary>
        /// Builds an active unit of this type at once: root with Unit, DataHandler, HealthHandler and
        /// WeaponHandler; Hip, Torso and Head children with a Rigidbody and a collider each; a Weapon
        /// under the torso. During a battle the unit fights straight away.
        /// </summary>
        public Unit Spawn(Vector3 position, Quaternion rotation, Team team)
        {
            string shown = Entity != null && !string.IsNullOrEmpty(Entity.Name) ? Entity.Name : name;
            var go = new GameObject(shown);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = Vector3.one * sizeMultiplier;

            Rigidbody hip = Part(go, "Hip", new Vector3(0f, 1f, 0f), 10f);
            hip.gameObject.AddComponent<SphereCollider>().radius = 0.3f;
            Rigidbody torso = Part(go, "Torso", new Vector3(0f, 1.65f, 0f), 10f);
            torso.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.6f, 0.3f);
            Rigidbody head = Part(go, "Head", new Vector3(0f, 2.2f, 0f), 3f);
            head.gameObject.AddComponent<SphereCollider>().radius = 0.2f;

            var held = new GameObject("Weapon");
            held.transform.SetParent(torso.transform, false);
            held.transform.localPosition = new Vector3(0.4f, 0f, 0.3f);
            var blade = held.AddComponent<BoxCollider>();
            blade.size = new Vector3(0.1f, 0.1f, reach);
            blade.isTrigger = true;
            held.AddComponent<MeshRenderer>();
            var weapon = held.AddComponent<Weapon>();
            weapon.damage = damage;
            weapon.reach = reach * sizeMultiplier;
            weapon.cooldown = attackCooldown;

            var data = go.AddComponent<DataHandler>();
            data.maxHealth = health;
            data.health = health;
            data.mainRig = hip;
            data.hip = hip;
            data.torso = torso;
            data.head = head;
            var healthHandler = go.AddComponent<HealthHandler>();
            healthHandler.data = data;
            data.healthHandler = healthHandler;
            var weaponHandler = go.AddComponent<WeaponHandler>();
            weaponHandler.rightWeapon = weapon;
            data.weaponHandler = weaponHandler;

            var unit = go.AddComponent<Unit>();
            unit.data = data;
            unit.unitBlueprint = this;
            unit.Team = team;

            var state = ServiceLocator.GetService<GameStateManager>();
            if (state != null && state.GameState == GameStateEnum.Battle) go.AddComponent<Soldier>();
            return unit;
        }

        private Rigidbody Part(GameObject root, string partName, Vector3 localPosition, float mass)
        {
            var go = new GameObject(partName);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = localPosition;
            var rig = go.AddComponent<Rigidbody>();
            rig.mass = mass * massMultiplier;
            return rig;
        }
    }
}
