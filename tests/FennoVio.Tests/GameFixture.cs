using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoVio.Tests
{
    // The engine and the game are one per process, as in the game: one session, loaded once, plays every battle.
    public sealed class GameFixture
    {
        public readonly Session Session;
        public readonly string ConfigFile;
        readonly StringWriter log = new StringWriter();

        public GameFixture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fennovio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            ConfigFile = Path.Combine(dir, Plugin.Guid + ".cfg");
            // A name stored by an older version, which Awake renames.
            File.WriteAllText(ConfigFile, "[Hydra]\nName = Tatsumaki\n\n[Leviathan]\nName = My Anguirus\n");
            // The same random draws every run, so a battle a test plays is the same each time.
            UnityEngine.Random.InitState(1);
            Engine.Rendering += SeedTheModsOwnGenerators;
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                Session = Session.Start(dir, typeof(Plugin).Assembly);
                Session.Run(3f);
            }
            finally { Console.SetOut(console); }
        }

        // Some kaiju draw from System.Random generators of their own (an idle pose's phase, blinks), which the clock
        // seeds; each new one is seeded in turn before the kaiju's first frame, so those draws too are the same every run.
        readonly HashSet<Component> seeded = new HashSet<Component>();
        int seeds;

        void SeedTheModsOwnGenerators()
        {
            foreach (var u in Object.FindObjectsOfType<Unit>())
                foreach (var c in u.GetComponents<MonoBehaviour>())
                    if (c.GetType().Assembly == typeof(Plugin).Assembly && seeded.Add(c))
                        foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (f.FieldType == typeof(System.Random)) f.SetValue(c, new System.Random(++seeds));
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>Places both sides, lets the mod attach, runs the battle, and gives back every unit placed.</summary>
        public List<Unit> Fight(string red, string blue, float seconds, Action<List<Unit>> atStart = null)
        {
            Clear();
            var units = Session.Place(Team.Red, red, 0).Concat(Session.Place(Team.Blue, blue, 0)).ToList();
            Session.Run(1f);
            Session.StartBattle();
            atStart?.Invoke(units);
            Session.Run(seconds);
            return units;
        }

        /// <summary>Runs the session in short steps until done holds, at most seconds; true when it did.</summary>
        public bool RunUntil(float seconds, Func<bool> done)
        {
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                if (done()) return true;
                Session.Run(0.1f);
            }
            return done();
        }

        public void Clear()
        {
            Session.State.EnterPlacementState();
            foreach (var u in Object.FindObjectsOfType<Unit>()) Object.Destroy(u.gameObject);
            Session.Run(1f);
        }

        public static T Part<T>(Unit u) where T : Component => u.GetComponent<T>();

        /// <summary>A member of the mod's by name, private ones too, through the mod's own lookups.</summary>
        public static T Field<T>(object o, string name) => (T)Reflect.Get(o, name);
        public static void SetField(object o, string name, object value) => Assert.True(Reflect.Set(o, value, name), name);

        /// <summary>What the mod prints while act runs.</summary>
        public static string Logged(Action act)
        {
            var was = Console.Out;
            var into = new StringWriter();
            Console.SetOut(into);
            try { act(); }
            finally { Console.SetOut(was); }
            return into.ToString();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
