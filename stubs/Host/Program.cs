// The start: runs the mod in the loader's and the game's stand-ins.
//   Host --red "King Ghidorah" --blue "Squire*6" [--seconds 30] [--config DIR] [--highlight NAME] [--press TEXT]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string red = null, blue = null, config = null, highlight = null, press = null;
            float seconds = 30f;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--red": red = v; break;
                    case "--blue": blue = v; break;
                    case "--seconds": seconds = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--config": config = v; break;
                    case "--highlight": highlight = v; break;
                    case "--press": press = v; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            var mod = typeof(FennoVio.Plugin).Assembly;
            var session = Session.Start(config ?? Path.Combine(AppContext.BaseDirectory, "config"), mod);
            // The mod registers its units after 1.5 s of real time.
            session.Run(3f);
            int row = 0;
            foreach (var spec in (red ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) session.Place(Team.Red, spec, row++);
            row = 0;
            foreach (var spec in (blue ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) session.Place(Team.Blue, spec, row++);
            if (highlight != null)
            {
                var bp = Session.Blueprint(highlight) ?? throw new ArgumentException("no unit named " + highlight);
                UnityEngine.Object.FindObjectOfType<PlacementUI>().DrawFactionUnit(bp, true);
            }
            session.Run(1f);
            if (press != null)
            {
                Console.WriteLine(session.Press(press) ? "pressed: " + press : "no control on screen: " + press);
                PrintControls();
            }
            foreach (var u in Session.Units()) Console.WriteLine("placed: " + Session.Describe(u, mod));
            session.StartBattle();
            Console.WriteLine("battle started");
            float start = session.Seconds;
            session.Run(seconds, t =>
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "-- {0:0.0} s of battle", t - start));
                foreach (var u in Session.Units()) Console.WriteLine("  " + Session.Describe(u, mod));
            }, 5f);
            var alive = Session.Units().Where(u => u.data != null && !u.data.Dead).GroupBy(u => u.Team)
                .Select(g => g.Key + " " + g.Count()).ToArray();
            Console.WriteLine("result: standing " + (alive.Length > 0 ? string.Join(", ", alive) : "none"));
            PrintControls();
            return 0;
        }

        static void PrintControls()
        {
            Console.WriteLine("on screen:");
            foreach (var c in GUIRecord.Controls) Console.WriteLine("  " + c);
        }
    }
}
