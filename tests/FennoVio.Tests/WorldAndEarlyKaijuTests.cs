using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FennoVio.Tests
{
    // Jobs 6, 7 and 18-23: Hydra (King Ghidorah), Behemoth (Godzilla), ultimates and their clashes with the black hole,
    // the opening showdown, close-ups, sky duels, map destruction and craters, footing and routes.
    [Collection("game")]
    public class WorldAndEarlyKaijuTests
    {
        readonly GameFixture game;
        public WorldAndEarlyKaijuTests(GameFixture game) { this.game = game; }

        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        static void SetField(object o, string name, object value) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, value);

        // What the mod prints while act runs.
        static string Logged(Action act)
        {
            var was = Console.Out;
            var into = new StringWriter();
            Console.SetOut(into);
            try { act(); }
            finally { Console.SetOut(was); }
            return into.ToString();
        }

        [Fact]
        public void Timing()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string log = Logged(() => game.Fight("TAE_Behemoth", "Samurai*6", 8f));
            Console.WriteLine("behemoth 8s: " + sw.Elapsed);
            sw.Restart();
            log = Logged(() => game.Fight("TAE_Hydra", "Samurai*6", 8f));
            Console.WriteLine("hydra 8s: " + sw.Elapsed);
            sw.Restart();
            log = Logged(() => game.Fight("TAE_Behemoth", "TAE_Hydra", 8f));
            Console.WriteLine("both 8s: " + sw.Elapsed);
        }
    }
}
