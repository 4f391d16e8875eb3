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
        /// Builds the battle scene in placement: a flat 500 m field with its ground at y = 0 (a 200 m
        /// terrain in the middle, the ground there for the map's craters to dig, framed by four box
        /// colliders), the main camera, the game state manager, and the placement UI with its
        /// faction bar (spawned from the content, so call CreateContent first). Returns the state
        /// manager.
        /// </summary>
        public static GameStateManager CreateScene()
        {
            // The field round the terrain: two 500 x 150 m boxes beyond it in z, two 150 x 200 m beside it in x, their
            // tops at y = 0. Thick, so a body pressed a little under the top is pushed back up, not out of the bottom.
            var ground = new GameObject("Ground");
            for (int i = 0; i < 4; i++)
            {
                var box = ground.AddComponent<BoxCollider>();
                float side = i % 2 == 0 ? 175f : -175f;
                box.size = i < 2 ? new Vector3(500f, 20f, 150f) : new Vector3(150f, 20f, 200f);
                box.center = i < 2 ? new Vector3(0f, -10f, side) : new Vector3(side, -10f, 0f);
            }

            // A flat terrain over the middle of the field, level with the ground round it, for the map's craters to dig into.
            var land = new GameObject("Terrain");
            land.transform.position = new Vector3(-100f, -10f, -100f);
            var data = new TerrainData { heightmapResolution = 129, size = new Vector3(200f, 20f, 200f) };
            var level = new float[data.heightmapResolution, data.heightmapResolution];
            for (int z = 0; z < level.GetLength(0); z++)
                for (int x = 0; x < level.GetLength(1); x++) level[z, x] = 0.5f;
            data.SetHeights(0, 0, level);
            land.AddComponent<Terrain>().terrainData = data;
            land.AddComponent<TerrainCollider>().terrainData = data;

            // A little village on the flanks of the field, for the map to lose.
            Building("Stone House", new Vector3(-30f, 0f, 0f), new Vector3(8f, 6f, 8f));
            Building("Wood Barn", new Vector3(30f, 0f, 6f), new Vector3(10f, 5f, 7f));
            Building("Church Tower", new Vector3(34f, 0f, -14f), new Vector3(4f, 14f, 4f));
            Building("Pine Tree", new Vector3(-24f, 0f, 14f), new Vector3(1f, 8f, 1f));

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

        private static void Building(string name, Vector3 foot, Vector3 size)
        {
            var b = new GameObject(name);
            b.transform.position = foot + new Vector3(0f, size.y * 0.5f, 0f);
            b.transform.localScale = size;
            var cube = new Mesh { name = "Cube" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            cube.vertices = v;
            cube.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            cube.RecalculateNormals();
            cube.RecalculateBounds();
            b.AddComponent<MeshFilter>().sharedMesh = cube;
            b.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            b.AddComponent<BoxCollider>();
        }
    }
}
