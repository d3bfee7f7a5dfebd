/*
 * Exercises what happens while an enemy dies: crawling, seizures, pressing wounds, sounds, blood
 * and finishing blows. Each test starts from a reset level and sets options by label. It then
 * wounds a spawned creature through the fixture, advances game time with GameLoop.Wait or Frame,
 * and reads the mod's debug lines by their leading words. Tests that reset partway through switch
 * to another creature kind, so filters keyed by name cannot match the earlier part. Loops over
 * seeds retry random outcomes, because Reset reseeds Unity's random generator.
 */
using System.Globalization;
using System.Linq;
using DeathCore;
using ThunderRoad;
using UnityEngine;
using Xunit;

namespace RealisticDeaths.Tests
{
    /// <summary>Crawling, seizures, holding wounds, sounds, blood and the finishing blow.</summary>
    [Collection("game")]
    public sealed class ThroesTests
    {
        readonly ModFixture game;

        public ThroesTests(ModFixture game)
        {
            this.game = game;
            game.Reset();
        }

        /// <summary>
        /// Delivers a deep spine pierce of 80 damage from the player at speed 4, against the spawn
        /// default of 50 health. The tests below expect it to start throes.
        /// </summary>
        Creature GutStabbed(string name)
        {
            var goblin = game.Spawn(name);
            game.Hit(goblin, "Spine", DamageType.Pierce, 80f, 0.1f, game.Player, 4f);
            return goblin;
        }

        [Fact]
        public void DyingEnemiesCrawlAwayFromThePlayer()
        {
            // Every one of them crawls; those that end up crawling backwards pick a goal.
            for (int seed = 1; seed <= 6 && game.Lines("goal").Length == 0; seed++)
            {
                // Each pass resets with a new seed, so the crawl is rolled afresh. The loop stops
                // at the first seed whose run logged a goal, trying at most six seeds.
                game.Reset(seed);
                game.Set("Crawl Chance", 100);
                GutStabbed("goblin");
                Assert.Contains(" crawl=True ", game.Lines("throes start goblin").Single());
                GameLoop.Wait(40f);
            }
            // Reset clears the log, so after the loop only the last seed's run remains, and it
            // must hold exactly one goal line.
            Assert.Single(game.Lines("goal Away goblin"));
            var end = game.Lines("throes end goblin").Single();
            Assert.Matches("reason=done clips=LayingInjured>CrawlBackwards.* traveled=", end);
            // The distance is the text after the nine characters of "traveled=", parsed with the
            // invariant culture so the decimal point reads the same on any locale. A value above
            // 0.3 shows the body really moved.
            Assert.True(float.Parse(end.Substring(end.IndexOf("traveled=") + 9), CultureInfo.InvariantCulture) > 0.3f, end);
        }

        [Fact]
        public void DownedCrawlersGoForTheirWeaponWhenItLiesInFront()
        {
            // Stabbed in the lower back from behind, an enemy falls on its belly, the sword it held
            // out landing a metre in front; it goes for it on the weapon roll, else it crawls away.
            for (int seed = 1; seed <= 8 && game.Lines("goal weapon").Length == 0; seed++)
            {
                game.Reset(seed);
                // The goblin spawns at 1.2 m facing the origin. Placing the player at 2.4 m,
                // turned toward minus z, puts the player behind the goblin.
                game.Player.transform.SetPositionAndRotation(new Vector3(0f, 0f, 2.4f), Quaternion.Euler(0f, 180f, 0f));
                var goblin = game.Spawn("goblin");
                // Moving the held sword 3 m toward minus z places it on the side the goblin faces.
                goblin.handRight.grabbedHandle.item.transform.position += new Vector3(0f, 0f, -3f);
                game.Hit(goblin, "Spine", DamageType.Pierce, 20f, 0.1f, game.Player, 4f);
                GameLoop.Wait(2f);
                // Every seed must log exactly one goal, of any kind, within two seconds.
                Assert.Single(game.Lines("goal"));
            }
            Assert.Single(game.Lines("goal weapon goblin Sword"));
            GameLoop.Wait(10f);
            // Ten more seconds let the crawl reach the sword, and the grab line must report
            // success.
            Assert.EndsWith(" ok=True", game.Lines("grab weapon goblin Sword").Single());
        }

        [Fact]
        public void CrawlChanceAndCrawlAwayHoldCrawlersBack()
        {
            game.Set("Crawl Chance", 0);
            GutStabbed("goblin");
            Assert.Contains(" crawl=False ", game.Lines("throes start goblin").Single());

            game.Reset();
            game.Set("Crawl Chance", 100);
            // With Crawl Away off, a certain crawler still finishes its throes within 40 s but
            // never picks a goal.
            game.Set("Crawl Away", false);
            GutStabbed("orc");
            GameLoop.Wait(40f);
            Assert.Single(game.Lines("throes end orc"));
            Assert.Empty(game.Lines("goal"));
        }

        [Fact]
        public void SeizureChanceDecidesTheFit()
        {
            game.Set("Seizure Chance", 100);
            game.Set("Crawl Chance", 0);
            GutStabbed("goblin");
            Assert.Contains(" seizure=True ", game.Lines("throes start goblin").Single());
            GameLoop.Wait(40f);
            // The end line lists the clips played, and a forced fit must include LayingSeizure.
            Assert.Contains("LayingSeizure", game.Lines("throes end goblin").Single());

            game.Reset();
            game.Set("Seizure Chance", 0);
            GutStabbed("orc");
            Assert.Contains(" seizure=False ", game.Lines("throes start orc").Single());
            // Lightning always brings a fit.
            var imp = game.Spawn("imp");
            // Seizure Chance is still 0 here, because no reset happens after the orc, yet energy
            // damage brings the fit anyway.
            game.Hit(imp, "Chest", DamageType.Energy, 80f, 0f, game.Player);
            Assert.Contains(" seizure=True ", game.Lines("throes start imp").Single());
        }

        [Fact]
        public void HurtEnemiesPressAHandOnTheWoundWhichSlowsTheBleeding()
        {
            // Health of 200 keeps the goblin alive through a shallow 10-point slash, so it can
            // press the wound.
            var goblin = game.Spawn("goblin", health: 200f);
            game.Hit(goblin, "Chest", DamageType.Slash, 10f, 0.03f, game.Player);
            GameLoop.Wait(10f);
            Assert.Single(game.Lines("press goblin left on Chest"));
            // The blood loss with pressing becomes the baseline. The orc gets the same cut and the
            // same 10 s without pressing, so its loss must be larger.
            float pressed = WoundTracker.Find(goblin).BloodLoss;

            game.Reset();
            game.Set("Hold Their Wounds", false);
            var orc = game.Spawn("orc", health: 200f);
            game.Hit(orc, "Chest", DamageType.Slash, 10f, 0.03f, game.Player);
            GameLoop.Wait(10f);
            Assert.Empty(game.Lines("press"));
            Assert.True(WoundTracker.Find(orc).BloodLoss > pressed);
        }

        [Fact]
        public void ThroatWoundsGurgleWhereOthersGroan()
        {
            var goblin = game.Spawn("goblin");
            game.Hit(goblin, "Neck", DamageType.Slash, 80f, 0.03f, game.Player);
            GameLoop.Wait(30f);
            Assert.Contains(game.Lines("sound goblin"), l => l.StartsWith("sound goblin gurgle"));

            game.Reset();
            game.Set("Crawl Chance", 0);
            GutStabbed("orc");
            GameLoop.Wait(30f);
            Assert.NotEmpty(game.Lines("say orc"));
            // A gut stab produces voice lines, but no gurgle among its sounds.
            Assert.DoesNotContain(game.Lines("sound orc"), l => l.Contains("gurgle"));

            game.Reset();
            game.Set("Choking On Blood", false);
            game.Set("Groans", false);
            var imp = game.Spawn("imp");
            game.Hit(imp, "Neck", DamageType.Slash, 80f, 0.03f, game.Player);
            GameLoop.Wait(30f);
            // With both Choking On Blood and Groans off, a throat slash makes no gurgle.
            Assert.Empty(game.Lines("sound imp gurgle"));
        }

        [Fact]
        public void StabsBleedAndPoolsGrowUpToBloodMarks()
        {
            // Blood Marks of 4 caps the floor pools, so the DropBlood count must fall between 1
            // and 4. A first decal size that differs from the last shows that pools grow.
            game.Set("Blood Marks", 4);
            var goblin = game.Spawn("goblin");
            game.Hit(goblin, "Chest", DamageType.Pierce, 80f, 0.12f, game.Player, 4f);
            GameLoop.Wait(30f);
            Assert.Contains("[game] effect PenetrationDeepBleeding at", game.Log);
            int pools = game.Log.Split('\n').Count(l => l.StartsWith("[game] effect DropBlood at"));
            Assert.InRange(pools, 1, 4);
            var sizes = game.Log.Split('\n').Where(l => l.StartsWith("[game] decal size")).ToArray();
            Assert.True(sizes.Length > 2 && sizes.First() != sizes.Last());

            game.Reset();
            game.Set("Floor Blood", false);
            game.Set("Bleeding", false);
            var orc = game.Spawn("orc");
            game.Hit(orc, "Chest", DamageType.Pierce, 80f, 0.12f, game.Player, 4f);
            GameLoop.Wait(30f);
            Assert.DoesNotContain("effect DropBlood at", game.Log);
            Assert.DoesNotContain("effect PenetrationDeepBleeding at", game.Log);

            // The mod follows the game's blood setting too.
            game.Reset();
            GameManager.options.blood = false;
            var imp = game.Spawn("imp");
            game.Hit(imp, "Chest", DamageType.Pierce, 80f, 0.12f, game.Player, 4f);
            GameLoop.Wait(30f);
            // Reset restores only the mod's options, not GameManager.options, so the game's blood
            // setting is switched back on before asserting.
            GameManager.options.blood = true;
            Assert.DoesNotContain("effect PenetrationDeepBleeding at", game.Log);
        }

        [Fact]
        public void AHardBlowFinishesTheDyingAndALightOneDoesNot()
        {
            var goblin = game.Spawn("goblin");
            goblin.Kill();
            GameLoop.Wait(3f);
            // A 5-point blunt tap at speed 1 on the forearm is too light to end the throes. The
            // 30-point head pierce at speed 5 below does end them, and its type and damage appear
            // in the reason.
            game.Hit(goblin, "LeftForearm", DamageType.Blunt, 5f, 0f, game.Player, 1f);
            GameLoop.Frame();
            Assert.Empty(game.Lines("throes end goblin"));
            game.Hit(goblin, "Head", DamageType.Pierce, 30f, 0.05f, game.Player, 5f);
            GameLoop.Frame();
            Assert.Contains("reason=hit Pierce 30", game.Lines("throes end goblin").Single());

            // The killing blade, still in the body, ends no throe; the next blow, with it out, does.
            var imp = GutStabbed("imp");
            GameLoop.Wait(4f);
            game.Hit(imp, "Chest", DamageType.Pierce, 30f, 0.01f, game.Player, 5f);
            GameLoop.Frame();
            Assert.Empty(game.Lines("throes end imp"));
            game.Hit(imp, "Chest", DamageType.Pierce, 30f, 0.01f, game.Player, 5f);
            GameLoop.Frame();
            Assert.Contains("reason=hit Pierce 30", game.Lines("throes end imp").Single());

            game.Reset();
            game.Set("Finishing Blow", false);
            var orc = game.Spawn("orc");
            orc.Kill();
            GameLoop.Wait(3f);
            // With Finishing Blow off, the same head pierce leaves the throes running.
            game.Hit(orc, "Head", DamageType.Pierce, 30f, 0.05f, game.Player, 5f);
            GameLoop.Frame();
            Assert.Empty(game.Lines("throes end orc"));
        }
    }
}
