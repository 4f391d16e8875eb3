// Stand-in for the game's code: what the game does at start-up (loading its content, building the battle scene).
using Landfall.TABS.GameState;
using UnityEngine;

namespace Landfall.TABS
{
    public static class GameSetup
    {
        /// <summary>
        /// Loads the stock content into ContentDatabase.Instance(): the factions Tribal (Clubber),
        /// Farmer (Halfling), Medieval (Squire) and Asia (Samurai), all on the default hotbar, and
        /// every blueprint and faction in the asset loader.
        /// </summary>
        public static ContentDatabase CreateContent()
        {
            var db = new ContentDatabase();
            AddFaction(db, "Tribal", Blueprint(db, "Clubber", 80f, 70, 25f, 1.3f, 1.2f, 3.2f));
            AddFaction(db, "Farmer", Blueprint(db, "Halfling", 40f, 50, 10f, 1f, 0.8f, 3.5f));
            AddFaction(db, "Medieval", Blueprint(db, "Squire", 150f, 140, 40f, 1.4f, 1.1f, 3f));
            AddFaction(db, "Asia", Blueprint(db, "Samurai", 300f, 450, 70f, 1.6f, 1f, 3.5f));
            ContentDatabase.instance = db;
            return db;
        }

        private static UnitBlueprint Blueprint(ContentDatabase db, string unitName, float health, int cost,
            float damage, float reach, float cooldown, float speed)
        {
            var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.name = unitName;
            bp.Entity.Name = unitName;
            bp.Entity.GenerateNewID();
            bp.health = health;
            bp.forceCost = cost;
            bp.damage = damage;
            bp.reach = reach;
            bp.attackCooldown = cooldown;
            bp.moveSpeed = speed;
            db.m_unitBlueprints[bp.Entity.GUID] = bp;
            db.AssetLoader.m_nonStreamableAssets[bp.Entity.GUID] = bp;
            return bp;
        }

        private static void AddFaction(ContentDatabase db, string factionName, params UnitBlueprint[] units)
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = factionName;
            faction.Entity.Name = factionName;
            faction.Entity.GenerateNewID();
            faction.Units = units;
            db.m_factions[faction.Entity.GUID] = faction;
            db.AssetLoader.m_nonStreamableAssets[faction.Entity.GUID] = faction;
            db.m_defaultHotbarFactionIds.Add(faction.Entity.GUID);
        }

        /// <summary>
        /// Builds the battle scene in placement: a flat ground (a 500 m box collider whose top is
        /// y = 0), the main camera, the game state manager, and the placement UI with its faction
        /// bar (spawned from the content, so call CreateContent first). Returns the state manager.
        /// </summary>
        public static GameStateManager CreateScene()
        {
            var ground = new GameObject("Ground");
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(500f, 1f, 500f);
            box.center = new Vector3(0f, -0.5f, 0f);

            var eye = new GameObject("Main Camera");
            eye.tag = "MainCamera";
            eye.AddComponent<Camera>();
            eye.transform.position = new Vector3(0f, 12f, -30f);
            eye.transform.rotation = Quaternion.Euler(20f, 0f, 0f);

            var state = new GameObject("GameStateManager").AddComponent<GameStateManager>();

            var ui = new GameObject("PlacementUI");
            var placement = ui.AddComponent<PlacementUI>();
            var group = new GameObject("UnitLayoutGroup");
            group.transform.SetParent(ui.transform, false);
            placement.unitLayoutGroup = group.transform;
            var bar = new GameObject("FactionBar");
            bar.transform.SetParent(ui.transform, false);
            bar.AddComponent<PlacementFactionBar>().Spawn();
            return state;
        }
    }
}
