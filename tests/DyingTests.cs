/*
 * Checks the death throes the mod starts when a creature dies and the cause it names for that
 * death. It does this by driving the shared game fixture and reading what the mod logs. Each test
 * changes options by their display names through game.Set and kills creatures with hits, slices or
 * Kill. It then asserts on the "throes start" line, with its byPlayer, dur, cause and stump
 * fields, and on the "throes end" line with its reason. Where the outcome hangs on a random roll,
 * the test resets the fixture with one seed after another.
 */
using System.Linq;
using System.Text.RegularExpressions;
using DeathCore;
using ThunderRoad;
using Xunit;

namespace RealisticDeaths.Tests
{
    /// <summary>Death throes and the cause of death.</summary>
    [Collection("game")]
    public sealed class DyingTests
    {
        /// <summary>
        /// Shared by every class in the "game" collection. xunit builds a new instance of this
        /// class per test, so the constructor resets the fixture before each one.
        /// </summary>
        readonly ModFixture game;

        public DyingTests(ModFixture game)
        {
            this.game = game;
            game.Reset();
        }

        /// <summary>
        /// Reads the number after " dur=" using the invariant culture, so a decimal point parses
        /// the same in any locale: " dur=8.5 cause" gives 8.5. A line without the field yields an
        /// empty string, and float.Parse throws on it.
        /// </summary>
        static float Duration(string line) => float.Parse(Regex.Match(line, @" dur=([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void AKillPlaysThroesThatEndAndCloseTheEyes()
        {
            bool closed = false, drooped = false;
            // Whether the eyes shut fully or only droop is a random roll. Seeds 1 to 12 are tried
            // until both outcomes have been seen, stopping early once they have.
            for (int seed = 1; seed <= 12 && !(closed && drooped); seed++)
            {
                game.Reset(seed);
                var goblin = game.Spawn("goblin");
                // 80 damage deep in the spine kills the goblin outright, so exactly one throes
                // line must exist, and it must credit the player.
                game.Hit(goblin, "Spine", DamageType.Pierce, 80f, 0.1f, game.Player, 4f);
                string start = Assert.Single(game.Lines("throes start goblin"));
                Assert.Contains("byPlayer=True", start);
                Assert.InRange(Duration(start), 6f, 11f);

                // Waiting the rolled duration plus 20 s gives the throes margin to finish on their
                // own, which logs reason=done.
                GameLoop.Wait(Duration(start) + 20f);
                Assert.Matches("throes end goblin reason=done clips=Laying", Assert.Single(game.Lines("throes end goblin")));
                // The eyes shut with the eye clip, or droop part shut.
                float shut = goblin.allEyes[0].closeAmount;
                // The log decides the branch: with the eye clip the eyes must be fully shut (1),
                // and without it they must rest within the droop range.
                if (game.Log.Contains("[game] eye clip CloseEyes goblin")) { Assert.Equal(1f, shut); closed = true; }
                else { Assert.InRange(shut, Throe.DroopMin, Throe.DroopMax); drooped = true; }
            }
            Assert.True(closed && drooped);
        }

        [Fact]
        public void ShortestAndLongestSetTheDuration()
        {
            game.Set("Shortest", 20f);
            game.Set("Longest", 14f);
            game.Spawn("goblin").Kill();
            // Swapped bounds still give a range, well past the defaults (6 to 11 s).
            Assert.InRange(Duration(game.Lines("throes start goblin").Single()), 14f, 20f);
        }

        [Fact]
        public void ChanceZeroGivesNoThroes()
        {
            game.Set("Chance", 0);
            game.Spawn("goblin").Kill();
            Assert.Single(game.Lines("no throes for goblin (chance)"));
            Assert.Empty(game.Lines("throes start"));
        }

        [Fact]
        public void OnlyMyKillsIgnoresKillsByOthers()
        {
            game.Set("Only My Kills", true);
            var orc = game.Spawn("orc");
            var goblin = game.Spawn("goblin");
            // The orc deals the killing blow, so with the option on the goblin dies without
            // throes. The player's later kill of the orc still gets them.
            game.Hit(goblin, "Chest", DamageType.Pierce, 80f, 0.12f, orc, 4f);
            Assert.True(goblin.isKilled);
            Assert.Empty(game.Lines("throes start"));

            game.Hit(orc, "Chest", DamageType.Pierce, 80f, 0.12f, game.Player, 4f);
            Assert.Single(game.Lines("throes start orc"));
        }

        [Fact]
        public void MostAtOnceReleasesTheOldest()
        {
            game.Set("Most At Once", 1);
            game.Spawn("goblin").Kill();
            game.Spawn("orc").Kill();
            // With room for only one, the orc's death ends the goblin's throes as released, while
            // the orc's own throes keep running.
            Assert.Matches("reason=released", Assert.Single(game.Lines("throes end goblin")));
            Assert.Single(game.Lines("throes start orc"));
            Assert.Empty(game.Lines("throes end orc"));
        }

        [Fact]
        public void CloseTheirEyesOffLeavesThemOpen()
        {
            game.Set("Close Their Eyes", false);
            var goblin = game.Spawn("goblin");
            goblin.Kill();
            // 35 s is far past the 11 s default maximum, so the throes are over and any eye
            // closing would already have happened.
            GameLoop.Wait(35f);
            Assert.Single(game.Lines("throes end goblin"));
            Assert.DoesNotContain("eye clip", game.Log);
            Assert.Equal(0f, goblin.closeAmount);
        }

        [Theory]
        [InlineData("Head", DamageType.Pierce, 0.08f, "Brain")]
        [InlineData("Head", DamageType.Blunt, 0f, "Skull")]
        [InlineData("Neck", DamageType.Slash, 0.03f, "Throat")]
        [InlineData("Neck", DamageType.Blunt, 0f, "Strangle")]
        [InlineData("Chest", DamageType.Pierce, 0.12f, "Heart")]
        [InlineData("Spine", DamageType.Pierce, 0.1f, "Gut")]
        [InlineData("Chest", DamageType.Blunt, 0f, "Body")]
        [InlineData("LeftThigh", DamageType.Slash, 0.03f, "Limb")]
        [InlineData("Chest", DamageType.Energy, 0f, "Shock")]
        public void TheFatalHitSetsTheCause(string part, DamageType type, float depth, string cause)
        {
            var goblin = game.Spawn("goblin");
            game.Hit(goblin, part, type, 80f, depth, game.Player, 4f);
            // The spaces around the cause stop one name from matching inside a longer one. The
            // table shows that part, damage type and depth pick the cause: a head pierced 0.08
            // deep gives Brain, while a blunt head blow gives Skull.
            Assert.Contains(" cause=" + cause + " ", game.Lines("throes start goblin").Single());
        }

        [Fact]
        public void ADeathWithoutAHitTakesTheLastHitAsItsCause()
        {
            // Health 200 keeps the 10-damage head blow from killing. Kill carries no hit of its
            // own, so it must take Skull from that earlier blow.
            var goblin = game.Spawn("goblin", health: 200f);
            game.Hit(goblin, "Head", DamageType.Blunt, 10f, 0f, game.Player, 2f);
            goblin.Kill();
            Assert.Contains(" cause=Skull ", game.Lines("throes start goblin").Single());

            // A fall that starts as a limb comes off takes that cut, not the earlier blow.
            var orc = game.Spawn("orc", health: 200f);
            game.Hit(orc, "Chest", DamageType.Blunt, 5f, 0f, game.Player, 2f);
            game.Slice(orc, "LeftForearm", game.Player);
            Assert.Contains(" cause=Limb ", game.Lines("fell Limb orc").Single());
        }

        [Fact]
        public void AHitWithNoPartStillEndsInThroes()
        {
            var goblin = game.Spawn("goblin");
            var hit = CollisionInstance.Hit(goblin, 0, DamageType.Pierce, 80f, 0f, game.Player, 4f, false, "Chest");
            // With the ragdoll part and collider group removed, the mod has no body part to read,
            // and the cause falls back to Body.
            hit.damageStruct.hitRagdollPart = null;
            hit.targetColliderGroup = null;
            goblin.Damage(hit);
            Assert.Contains(" cause=Body ", game.Lines("throes start goblin").Single());
        }

        [Fact]
        public void BurnAndSeverAreCauses()
        {
            var goblin = game.Spawn("goblin");
            var burn = CollisionInstance.Hit(goblin, 0, DamageType.Energy, 80f, 0f, game.Player, 1f, false, "Chest");
            // Marking the damage as a status effect makes this energy hit count as Burn instead of
            // the Shock a plain chest energy hit gives.
            burn.damageStruct.isStatus = true;
            goblin.Damage(burn);
            Assert.Contains(" cause=Burn ", game.Lines("throes start goblin").Single());

            var orc = game.Spawn("orc");
            game.Slice(orc, "Head", game.Player);
            Assert.Contains(" cause=Severed ", game.Lines("throes start orc").Single());

            // A thigh cut off (it starts no fall) kills as a lost limb, the stump on the leg.
            var imp = game.Spawn("imp");
            game.Slice(imp, "LeftThigh", game.Player);
            Assert.Contains(" cause=Limb stump=leg ", game.Lines("throes start imp").Single());
        }
    }
}
