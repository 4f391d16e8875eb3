/*
 * Runs against the one loaded game held by GameFixture, which is shared with the other classes in
 * the xUnit "game" collection. The tests check that loading wrote the Kaiju settings and added the
 * host components, and that registration built a Kaiju faction of copied blueprints. They also
 * check that the kaiju tab's buttons toggle and save settings, that taking the tab off the bar is
 * persisted, and that blows on a placed kaiju land in its own health. Because the session and the
 * config file are shared, a test that flips a setting flips it back before it ends.
 */
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace FennoVio.Tests
{
    // Load and settings, registration, the kaiju tab's buttons, tracking and attaching, damage routing.
    [Collection("game")]
    public class CoreJobTests
    {
        /// <summary>
        /// The shared game: its session, log, config file path and fight helpers.
        /// </summary>
        readonly GameFixture game;
        public CoreJobTests(GameFixture game) { this.game = game; }

        [Fact]
        public void LoadBindsSettingsRenamesTheOldNameAndAddsTheSetupParts()
        {
            Assert.Equal("King Ghidorah", Plugin.HydraName.Value);
            // The config is read back from disk, so these checks prove the settings were saved,
            // not only bound.
            string cfg = File.ReadAllText(game.ConfigFile);
            Assert.Contains("[Kaiju]", cfg);
            // The leading newline makes this match only a key that starts a line, not one that
            // merely ends in HealthBars.
            Assert.Contains("\nHealthBars = ", cfg);
            var host = game.Session.Plugin.gameObject;
            Assert.NotNull(host.GetComponent<KaijuMusic>());
            Assert.NotNull(host.GetComponent<Fallen>());
            Assert.NotNull(host.GetComponent<HiveKeeper>());
        }

        [Fact]
        public void RegistrationAddsEachKaijuAsACopyInTheKaijuFaction()
        {
            Assert.Contains("Kaiju added to the game.", game.Log);
            Assert.True(Game.Registered);
            // NotSame against Squire shows registration made a new blueprint instead of renaming
            // the base one in place.
            var bp = Session.Blueprint("TAE_Behemoth");
            Assert.NotNull(bp);
            Assert.Equal(Plugin.BeName.Value, bp.Entity.Name);
            Assert.NotSame(Session.Blueprint("Squire"), bp);
            var faction = (Faction)Game.kaijuFaction;
            Assert.Equal("Kaiju", faction.Entity.Name);
            Assert.Equal(11, faction.Units.Length);
            // Its GUID among the default hotbar factions is what puts the Kaiju tab on the bar.
            Assert.Contains(faction.Entity.GUID, ContentDatabase.Instance().m_defaultHotbarFactionIds);
        }

        [Fact]
        public void HighlightingAKaijuShowsTheButtonsThatToggleAndSave()
        {
            // Clear drops the controls left over from earlier tests, so the texts below come only
            // from this highlight.
            game.Clear();
            Object.FindObjectOfType<PlacementUI>().DrawFactionUnit(Session.Blueprint("TAE_Gigan"), true);
            // A tenth of a second lets the GUI draw so GUIRecord holds the buttons.
            game.Session.Run(0.1f);
            var texts = GUIRecord.Controls.Select(c => c.Text).ToList();
            Assert.Contains(texts, t => t.StartsWith("Kaiju music"));
            Assert.Contains(texts, t => t.StartsWith("Map destruction"));
            bool before = Plugin.KaijuBars.Value;
            Assert.True(game.Session.Press("Health bars"));
            Assert.NotEqual(before, Plugin.KaijuBars.Value);
            // C# writes a bool as "True" or "False", so it is lowered to match the config's "true"
            // or "false".
            Assert.Contains("HealthBars = " + (!before).ToString().ToLowerInvariant(), File.ReadAllText(game.ConfigFile));
            // Pressed a second time to put the shared setting back for later tests.
            game.Session.Press("Health bars");
            // Moves the highlight back to an ordinary unit before the next test.
            Object.FindObjectOfType<PlacementUI>().DrawFactionUnit(Session.Blueprint("Squire"), true);
        }

        [Fact]
        public void TakingTheKaijuTabOffTheBarIsSavedSoItStaysOffUntilPutBack()
        {
            var bar = Object.FindObjectOfType<PlacementFactionBar>();
            var kaiju = (Faction)Game.kaijuFaction;
            bar.UnregisterButton(bar.factionButtons.First(b => b.GetFaction() == kaiju));
            Assert.Contains("KaijuTabRemoved = true", File.ReadAllText(game.ConfigFile));
            // Putting the tab back must both re-add it and save the flag as false, which also
            // leaves the shared config as it was.
            bar.AddFactionShard(kaiju);
            Assert.Contains("KaijuTabRemoved = false", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void APlacedKaijuGetsItsBehaviourAndTakesTheGamesHitsInItsOwnHealth()
        {
            // Fight places the first name against the second, runs 12 s and returns the units with
            // the kaiju first, which is why the soldiers are units.Skip(1).
            var units = game.Fight("TAE_Behemoth", "Squire*4", 12f);
            var giant = units[0];
            var behemoth = giant.GetComponent<Behemoth>();
            Assert.NotNull(behemoth);
            Assert.True(Plugin.DamageHooked);
            Assert.Contains(units.Skip(1), u => u.data.health < u.data.maxHealth);
            // A soldier's blow goes through the patched TakeDamage into the giant's own health, once no move holds
            // the giant invulnerable (a counter-stomp does for 0.5 s).
            Assert.True(game.RunUntil(5f, () => Time.time >= GameFixture.Field<float>(behemoth, "invulnUntil")));
            float before = behemoth.MusicHealth, host = giant.data.health;
            // (From the farthest soldier: one close by may draw a counter-stomp that ignores the hit.)
            var far = units.Skip(1).OrderByDescending(u => (u.data.mainRig.position - giant.data.mainRig.position).sqrMagnitude).First();
            giant.data.healthHandler.TakeDamage(300f, Vector3.forward, far);
            // The range allows the kaiju to shrink the blow, but at least 1 of the 300 must land
            // in MusicHealth.
            Assert.InRange(behemoth.MusicHealth, before - 300f, before - 1f);
            // The host's own health is untouched because the patched TakeDamage sends the hit
            // elsewhere.
            Assert.Equal(host, giant.data.health);
        }
    }
}
