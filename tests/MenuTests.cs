/*
 * Checks mod loading and the options menu against the shared game fixture. The constructor gives
 * each test a freshly reset level. Tests change options by their labels with Set, read them back
 * with Shown, and judge the mod by its debug lines and the game log.
 */
using System.Linq;
using ThunderRoad;
using Xunit;

namespace RealisticDeaths.Tests
{
    /// <summary>Loading the mod, and its menu.</summary>
    [Collection("game")]
    public sealed class MenuTests
    {
        readonly ModFixture game;

        public MenuTests(ModFixture game)
        {
            this.game = game;
            // The fixture and the mod's static state are shared across the whole collection, so
            // Reset runs first in every test. Without it, one test's options and creatures would
            // carry into the next.
            game.Reset();
        }

        [Fact]
        public void LoadingRegistersHandlersLoadsSoundsAndRequestsBanks()
        {
            // LoadLog is captured once, when the fixture is built, so the log clearing done by
            // Reset does not affect these checks.
            Assert.Contains("[RealisticDeaths] gurgles loaded 3 +last envelopes 0 bones 3", game.LoadLog);
            Assert.Contains("[game] loaded Bas.AudioGroup.Voice.Male.Exhausted for RealisticDeaths", game.LoadLog);
            Assert.Contains("[game] loaded Bas.AudioGroup.Voice.Female.Exhausted for RealisticDeaths", game.LoadLog);
            // The kill handler is registered: a kill starts throes.
            var goblin = game.Spawn("goblin");
            goblin.Kill();
            Assert.Single(game.Lines("throes start goblin"));
        }

        [Fact]
        public void PresetSetsItsOptionsAndTurnsCustomOnAnEdit()
        {
            Assert.Equal("Normal", game.Shown("Preset"));

            game.Set("Preset", "Brutal");
            // Picking Brutal writes thirteen settings at once. The expected array lists them in
            // the same order as the Settings fields below, so the position of any mismatch names
            // the wrong setting.
            Assert.Equal(new object[] { 100, 15f, 40f, 1.5f, 80, 60, 600, 90, 150, 2, 3, 60, 10 }, new object[]
            {
                Settings.Chance, Settings.MinDuration, Settings.MaxDuration, Settings.Strength, Settings.CrawlChance,
                Settings.SeizureChance, Settings.BloodLasts, Settings.BleedOut, Settings.WoundBleed, Settings.Knockouts,
                Settings.WillToFight, Settings.PlayingPossum, Settings.Groggy,
            });
            Assert.Equal(40f, game.Shown("Longest"));
            Assert.Equal("Brutal", game.Shown("Preset"));

            game.Set("Chance", 50);
            // Moving a single option away from the preset's values turns the Preset row to Custom.
            Assert.Equal("Custom", game.Shown("Preset"));

            game.Set("Preset", "Custom");
            // Choosing Custom applies nothing, so the edited Chance of 50 and Brutal's MinDuration
            // of 15 both stay.
            Assert.Equal(50, Settings.Chance);
            Assert.Equal(15f, Settings.MinDuration);

            // Editing back to a preset's row shows that preset again.
            game.Set("Chance", 100);
            Assert.Equal("Brutal", game.Shown("Preset"));
        }

        [Fact]
        public void AboutRowShowsTheBrandLine()
        {
            Assert.Equal(DeathCore.Branding.GetBrandLine(), game.Shown("Credit"));
        }

        [Fact]
        public void EnabledOffStopsReactionsAndDebugLogHidesTheLines()
        {
            game.Set("Enabled", false);
            var goblin = game.Spawn("goblin");
            game.Hit(goblin, "Chest", DamageType.Pierce, 80f, 0.12f, game.Player, 4f);
            game.Set("Enabled", true);
            Assert.True(goblin.isKilled);
            // With Enabled off, the hit still kills, but no throes start.
            Assert.Empty(game.Lines("throes start"));

            game.Set("Debug Log", false);
            var orc = game.Spawn("orc");
            orc.Kill();
            // The one-second wait gives any throes time to log, so an empty result is not just too
            // early.
            GameLoop.Wait(1f);
            Assert.DoesNotContain("[RealisticDeaths]", game.Log);
        }
    }
}
