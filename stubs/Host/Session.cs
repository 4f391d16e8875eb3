// The start's engine: plays the BepInEx loader (the plug-in's GameObject, its folder and its config) and the game
// (content, scene, placement of units for two sides, the battle), and advances frames at a fixed step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed class Session
    {
        public const float Step = 0.02f;

        public GameStateManager State { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public float Seconds { get; private set; }

        /// <summary>Loads the game's content and scene, then the plug-in as the loader does, with its config in configFolder.</summary>
        public static Session Start(string configFolder, Assembly pluginAssembly)
        {
            var s = new Session();
            GameSetup.CreateContent();
            s.State = GameSetup.CreateScene();
            BaseUnityPlugin.ConfigFolder = configFolder;
            Directory.CreateDirectory(configFolder);
            Type pluginType = pluginAssembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
            var go = new GameObject(pluginType.GetCustomAttribute<BepInPlugin>().GUID);
            Object.DontDestroyOnLoad(go);
            s.Plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
            return s;
        }

        public void Run(float seconds, Action<float> every = null, float period = 0f)
        {
            float next = Seconds + period;
            for (float end = Seconds + seconds; Seconds < end - 1e-4f;)
            {
                Engine.Frame(Step);
                Seconds += Step;
                if (every != null && period > 0f && Seconds >= next - 1e-4f) { every(Seconds); next += period; }
            }
        }

        /// <summary>A blueprint by display name or by blueprint name, as the game's unit list shows it.</summary>
        public static UnitBlueprint Blueprint(string name)
        {
            var db = ContentDatabase.Instance();
            return db?.m_unitBlueprints.Values.FirstOrDefault(b => b != null
                && (string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(b.Entity.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Places "Name" or "Name*count" for a side, in a row across the field, facing the other side.</summary>
        public List<Unit> Place(Team team, string spec, int row)
        {
            int star = spec.LastIndexOf('*');
            int count = star > 0 ? int.Parse(spec.Substring(star + 1), CultureInfo.InvariantCulture) : 1;
            string name = star > 0 ? spec.Substring(0, star).Trim() : spec.Trim();
            var bp = Blueprint(name) ?? throw new ArgumentException("no unit named " + name);
            float z = (team == Team.Red ? -1f : 1f) * (25f + 6f * row);
            var facing = Quaternion.LookRotation(new Vector3(0f, 0f, -Mathf.Sign(z)));
            var placed = new List<Unit>();
            for (int i = 0; i < count; i++)
                placed.Add(bp.Spawn(new Vector3((i - (count - 1) * 0.5f) * 3f, 0f, z), facing, team));
            return placed;
        }

        public void StartBattle() => State.EnterBattleState();

        public static IEnumerable<Unit> Units() =>
            Object.FindObjectsOfType<Unit>().OrderBy(u => u.Team).ThenBy(u => u.GetInstanceID());

        /// <summary>The mod's components on a unit (the kaiju behaviour once it is attached).</summary>
        public static string ModParts(Unit u, Assembly mod) =>
            string.Join(",", u.GetComponents<Component>().Where(c => c != null && c.GetType().Assembly == mod)
                .Select(c => c.GetType().Name));

        public static string Describe(Unit u, Assembly mod)
        {
            var d = u.data;
            var p = d != null && d.mainRig != null ? d.mainRig.transform.position : u.transform.position;
            string parts = ModParts(u, mod);
            return string.Format(CultureInfo.InvariantCulture, "{0} [{1}] {2} health {3:0.#}/{4:0.#} {5} at ({6:0.0}, {7:0.0}, {8:0.0}){9}",
                u.name, u.unitBlueprint != null ? u.unitBlueprint.name : "?", u.Team, d?.health ?? 0f, d?.maxHealth ?? 0f,
                d != null && d.Dead ? "dead" : "alive", p.x, p.y, p.z, parts.Length > 0 ? " mod: " + parts : "");
        }

        /// <summary>Clicks the on-screen control whose text starts with text; true when one was found.</summary>
        public bool Press(string text)
        {
            var c = GUIRecord.Controls.FirstOrDefault(k => k.Text != null && k.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (c == null) return false;
            GUIRecord.QueueClick(c.Rect.center);
            // The click is taken in the next frame; the one after shows the controls as they are then.
            Run(2 * Step);
            return true;
        }
    }
}
