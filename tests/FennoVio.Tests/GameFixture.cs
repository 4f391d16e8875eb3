using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                Session = Session.Start(dir, typeof(Plugin).Assembly);
                Session.Run(3f);
            }
            finally { Console.SetOut(console); }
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

        public void Clear()
        {
            Session.State.EnterPlacementState();
            foreach (var u in Object.FindObjectsOfType<Unit>()) Object.Destroy(u.gameObject);
            Session.Run(1f);
        }

        public static T Part<T>(Unit u) where T : Component => u.GetComponent<T>();
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
