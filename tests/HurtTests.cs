/*
 * Each test deals hits or slices through the shared fixture and sometimes advances game time with
 * GameLoop.Wait so timed effects play out. It then asserts on the mod's log lines or on state such
 * as isKilled, positions and the wound tracker. Most tests also turn the feature's option off
 * through game.Set, often after a reset, and assert that its lines then never appear. Health is
 * set high where an enemy must survive the hits, and outcomes that hang on a random roll are found
 * by looping over seeds.
 */
using System.Globalization;
using System.Linq;
using ThunderRoad;
using UnityEngine;
using Xunit;

namespace RealisticDeaths.Tests
{
    /// <summary>What wounds do to enemies that still live, and the cleanup.</summary>
    [Collection("game")]
    public sealed class HurtTests
    {
        /// <summary>
        /// Each test starts from seed 3, so its random rolls repeat from run to run.
        /// </summary>
        readonly ModFixture game;

        public HurtTests(ModFixture game)
        {
            this.game = game;
            game.Reset(3);
        }

        /// <summary>
        /// Two slashes on each thigh. The four 20-damage hits add up to 80, well under the 200
        /// health the callers give.
        /// </summary>
        void CutBothThighs(Creature target)
        {
            foreach (var part in new[] { "LeftThigh", "LeftThigh", "RightThigh", "RightThigh" })
                game.Hit(target, part, DamageType.Slash, 20f, 0.04f, game.Player);
        }

        /// <summary>
        /// Two 12-damage slashes on the right arm, the side the tests expect to go dead and to drop
        /// its weapon.
        /// </summary>
        void CutSwordArm(Creature target)
        {
            game.Hit(target, "RightForearm", DamageType.Slash, 12f, 0.03f, game.Player);
            game.Hit(target, "RightUpperArm", DamageType.Slash, 12f, 0.03f, game.Player);
        }

        [Fact]
        public void ABladeInTheBrainKillsWhateverTheHealth()
        {
            // 500 health is far above 20 damage, so only the vital-hit rule can account for the
            // kill.
            var goblin = game.Spawn("goblin", health: 500f);
            game.Hit(goblin, "Head", DamageType.Pierce, 20f, 0.06f, game.Player, 4f);
            Assert.Single(game.Lines("vital goblin Brain"));
            Assert.True(goblin.isKilled);

            // Too shallow, or with the option off, the enemy lives.
            var orc = game.Spawn("orc", health: 500f);
            // The same pierce, only 0.01 deep instead of 0.06, is too shallow to count.
            game.Hit(orc, "Head", DamageType.Pierce, 20f, 0.01f, game.Player, 4f);
            GameLoop.Wait(1f);
            // The option goes off before this neck slash, whose 0.03 depth names Throat when it
            // kills. Neither enemy may log a vital hit.
            game.Set("Vital Hits Kill", false);
            var imp = game.Spawn("imp", health: 500f);
            game.Hit(imp, "Neck", DamageType.Slash, 20f, 0.03f, game.Player, 4f);
            Assert.False(orc.isKilled || imp.isKilled);
            Assert.Empty(game.Lines("vital orc"));
            Assert.Empty(game.Lines("vital imp"));
        }

        [Fact]
        public void ALostArmDownsTheEnemyUntilItBleedsOut()
        {
            // The 40 s wait is well past the 15 s bleed-out time, so the downed goblin must have
            // died by then.
            game.Set("Bleed Out Time", 15);
            var goblin = game.Spawn("goblin");
            game.Slice(goblin, "LeftForearm", game.Player);
            Assert.Contains("living fall=Limb", game.Lines("fell Limb goblin").Single());
            Assert.False(goblin.isKilled);
            // A part already cut off, or one below it, changes nothing while the fall runs.
            game.Slice(goblin, "LeftForearm", game.Player);
            game.Slice(goblin, "LeftHand", game.Player);
            // A single fell line in all shows that the later slices started no second fall.
            Assert.Single(game.Lines("fell"));
            Assert.False(goblin.isKilled);
            GameLoop.Wait(40f);
            Assert.Single(game.Lines("bled out goblin"));
            Assert.True(goblin.isKilled);

            game.Reset();
            // With Lost Limbs off, the same cut kills at once and no fall begins.
            game.Set("Lost Limbs", false);
            var orc = game.Spawn("orc");
            game.Slice(orc, "LeftForearm", game.Player);
            Assert.True(orc.isKilled);
            Assert.Empty(game.Lines("fell"));
        }

        [Fact]
        public void CripplingWoundsPutThemDownForGood()
        {
            var goblin = game.Spawn("goblin", health: 200f);
            CutBothThighs(goblin);
            Assert.Single(game.Lines("fell Legs goblin"));

            // A blade in the lower back, from behind.
            game.Player.transform.SetPositionAndRotation(new Vector3(2f, 0f, 2.4f), Quaternion.Euler(0f, 180f, 0f));
            // The player stands 1.2 m along +z from the orc, and Euler(0, 180, 0) points its
            // forward along -z, straight at the orc.
            var orc = Creature.Spawn("orc", false, new Vector3(2f, 0f, 1.2f), 180f, true, 50f);
            game.Hit(orc, "Spine", DamageType.Pierce, 20f, 0.1f, game.Player, 4f);
            Assert.Single(game.Lines("fell Spine orc"));
            orc.Despawn();

            game.Reset();
            game.Set("Crippling Wounds", false);
            var imp = game.Spawn("imp", health: 200f);
            CutBothThighs(imp);
            Assert.Empty(game.Lines("fell"));
        }

        [Fact]
        public void WoundsSlowThemAndARuinedArmDropsTheWeapon()
        {
            var goblin = game.Spawn("goblin", health: 200f);
            game.Hit(goblin, "LeftThigh", DamageType.Slash, 20f, 0.04f, game.Player);
            game.Hit(goblin, "LeftThigh", DamageType.Slash, 20f, 0.04f, game.Player);
            Assert.Contains(game.Lines("speed goblin"), l => l.EndsWith("limp left"));
            // Walked on the hurt leg, it limps, buckles now and then, and is slower than a sound one.
            goblin.WalkTo(new Vector3(0f, 0f, -4f));
            GameLoop.Wait(4f);
            Assert.NotEmpty(game.Lines("limp rig goblin left"));
            Assert.NotEmpty(game.Lines("buckle goblin left"));
            // Distance covered toward z -4 in 4 s, measured from z 1.2. It is kept to compare with
            // the unhurt orc below.
            float walked = 1.2f - goblin.transform.position.z;
            CutSwordArm(goblin);
            GameLoop.Wait(5f);
            Assert.Single(game.Lines("dead arm goblin right"));
            Assert.NotEmpty(game.Lines("drops weapons goblin"));

            game.Reset();
            game.Set("Wounds Slow Them", false);
            var orc = game.Spawn("orc", health: 200f);
            game.Hit(orc, "LeftThigh", DamageType.Slash, 20f, 0.04f, game.Player);
            game.Hit(orc, "LeftThigh", DamageType.Slash, 20f, 0.04f, game.Player);
            Assert.Empty(game.Lines("speed orc"));
            orc.WalkTo(new Vector3(0f, 0f, -4f));
            GameLoop.Wait(4f);
            // Without slowing, the orc must cover more than 1 m beyond the goblin's distance in
            // the same 4 s.
            Assert.True(1.2f - orc.transform.position.z > walked + 1f);
        }

        [Fact]
        public void AHardBlowBreaksABoneWithACrack()
        {
            var goblin = game.Spawn("goblin", health: 300f);
            // A break is a roll, so up to four hard blows are dealt, stopping as soon as a break
            // is logged.
            for (int i = 0; i < 4 && game.Lines("broken goblin").Length == 0; i++)
                game.Hit(goblin, "Chest", DamageType.Blunt, 30f, 0f, game.Player, 20f);
            Assert.Matches(@"p=0\.\d\d", game.Lines("bone roll goblin finalalt").First());
            Assert.Single(game.Lines("broken goblin finalalt"));
            Assert.Contains("[game] sound bone", game.Log);
            // Broken ribs hurt when hit there again.
            game.Hit(goblin, "Chest", DamageType.Blunt, 5f, 0f, game.Player, 2f);
            Assert.Single(game.Lines("rib pain goblin"));

            // A light tap rolls nothing; with the option off nothing breaks.
            game.Reset();
            var orc = game.Spawn("orc", health: 300f);
            // The 2-damage tap must roll nothing, and once the option is off the 30-damage blow
            // must not roll either. The single Empty check covers both.
            game.Hit(orc, "Chest", DamageType.Blunt, 2f, 0f, game.Player, 1f);
            game.Set("Broken Bones", false);
            game.Hit(orc, "Chest", DamageType.Blunt, 30f, 0f, game.Player, 30f);
            Assert.Empty(game.Lines("bone roll"));
        }

        [Fact]
        public void ABlowToTheMouthShiftsTheJawAndBrokenRibsMayPunctureALung()
        {
            var goblin = game.Spawn("goblin", health: 500f);
            // The trailing space matches the part name final but not finalalt.
            for (int i = 0; i < 4 && game.Lines("broken goblin final ").Length == 0; i++)
            {
                var hit = CollisionInstance.Hit(goblin, 0, DamageType.Blunt, 30f, 0f, game.Player, 20f, false, "Head");
                // The contact point sits 0.11 below the eyes and 0.02 in front of them, at the
                // mouth.
                hit.contactPoint = goblin.centerEyes.position - goblin.centerEyes.up * 0.11f + goblin.centerEyes.forward * 0.02f;
                goblin.Damage(hit);
            }
            Assert.Single(game.Lines("jaw shift goblin"));

            // A rib break punctures a lung now and then, and the lung fails some seconds later.
            for (int seed = 1; seed <= 40 && game.Lines("rib puncture").Length == 0; seed++)
            {
                game.Reset(seed);
                var orc = game.Spawn("orc", health: 500f);
                for (int i = 0; i < 6; i++) game.Hit(orc, i % 2 == 0 ? "Chest" : "Spine", DamageType.Blunt, 30f, 0f, game.Player, 22f);
            }
            Assert.Single(game.Lines("rib puncture orc"));
            GameLoop.Wait(31f);
            Assert.Single(game.Lines("lung orc"));
        }

        [Fact]
        public void BloodLossMakesThemPaleThenCollapse()
        {
            game.Set("Wound Bleeding", 200);
            var goblin = game.Spawn("goblin", health: 300f);
            foreach (var part in new[] { "Chest", "Spine", "Hips", "Chest", "Spine", "Hips", "LeftUpperArm", "RightUpperArm" })
                game.Hit(goblin, part, DamageType.Slash, 8f, 0.04f, game.Player);
            // It walks off before it collapses; the fall still bleeds from the wound where it is now.
            goblin.WalkTo(new Vector3(3f, 0f, 4f));
            GameLoop.Wait(20f);
            foreach (var line in new[] { "pale goblin", "breathing hard goblin", "reel goblin", "collapse goblin", "fell Blood goblin" })
                Assert.NotEmpty(game.Lines(line));
            // Searching only after the fall line picks the bleeding effect that the fall spawned,
            // not one from the first slashes.
            string fallen = game.Log.Substring(game.Log.IndexOf("fell Blood goblin"));
            // 35 is the length of "effect PenetrationDeepBleeding at (", so the substring starts
            // at x, and the split at ")" ends it after z.
            string at = fallen.Substring(fallen.IndexOf("effect PenetrationDeepBleeding at (") + 35).Split(')')[0];
            float[] xyz = at.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // The effect must lie within 1 m of the ragdoll's root, so the blood is placed where
            // the goblin fell, not where it was cut.
            Assert.True(Vector3.Distance(new Vector3(xyz[0], xyz[1], xyz[2]), goblin.ragdoll.rootPart.transform.position) < 1f, at);

            game.Reset();
            game.Set("Wound Bleeding", 0);
            var orc = game.Spawn("orc", health: 300f);
            game.Hit(orc, "Chest", DamageType.Slash, 8f, 0.04f, game.Player);
            GameLoop.Wait(20f);
            // With bleeding at 0, the tracker records no blood loss at all.
            Assert.Equal(0f, DeathCore.WoundTracker.Find(orc).BloodLoss);
        }

        [Fact]
        public void SureFootingTurnsLightBlowsIntoStaggers()
        {
            var goblin = game.Spawn("goblin", health: 200f);
            game.Hit(goblin, "Chest", DamageType.Blunt, 15f, 0f, game.Player, 3f);
            Assert.Single(game.Lines("footing goblin push 2 -> 1"));

            game.Set("Sure Footing", false);
            game.Hit(goblin, "Chest", DamageType.Blunt, 15f, 0f, game.Player, 3f);
            // There is still only one footing line: the second blow, dealt with the option off,
            // was not softened.
            Assert.Single(game.Lines("footing"));
            // The game applies the push each blow ends with.
            Assert.Equal(new[] { "push 1", "push 2" }, game.Log.Split('\n').Where(l => l.StartsWith("[game] hit goblin")).Select(l => l.Substring(l.IndexOf("push")).TrimEnd()));
        }

        [Fact]
        public void AHardBlowToTheHeadKnocksOutThenLeavesThemGroggy()
        {
            game.Set("Groggy Time", 6);
            var goblin = game.Spawn("goblin", health: 200f);
            game.Hit(goblin, "Head", DamageType.Blunt, 30f, 0f, game.Player, 8f);
            Assert.Single(game.Lines("knocked out goblin"));
            GameLoop.Wait(16f);
            Assert.Single(game.Lines("woke goblin"));
            Assert.Single(game.Lines("groggy goblin 6s"));

            game.Set("Knockouts", 0);
            var orc = game.Spawn("orc", health: 200f);
            game.Hit(orc, "Head", DamageType.Blunt, 30f, 0f, game.Player, 8f);
            Assert.Empty(game.Lines("knocked out orc"));
        }

        [Fact]
        public void BadlyHurtEnemiesLoseTheWillToFight()
        {
            game.Set("Will To Fight", 3);
            var goblin = game.Spawn("goblin", health: 200f);
            CutSwordArm(goblin);
            game.Hit(goblin, "Chest", DamageType.Slash, 30f, 0.03f, game.Player);
            GameLoop.Wait(10f);
            Assert.NotEmpty(game.Lines("mood goblin Fight -> "));
            Assert.NotEmpty(game.Lines("cower goblin"));

            // The seed is 3 again, as in the constructor, so the orc meets the same rolls as the
            // goblin did.
            game.Reset(3);
            game.Set("Will To Fight", 0);
            var orc = game.Spawn("orc", health: 200f);
            CutSwordArm(orc);
            game.Hit(orc, "Chest", DamageType.Slash, 30f, 0.03f, game.Player);
            GameLoop.Wait(10f);
            Assert.Empty(game.Lines("mood"));
        }

        [Fact]
        public void DownedEnemiesPlayDeadWhileWatched()
        {
            // Often is a 60% roll per downed enemy.
            for (int seed = 1; seed <= 8 && game.Lines("possum").Length == 0; seed++)
            {
                game.Reset(seed);
                game.Set("Playing Possum", 60);
                game.Player.transform.position = new Vector3(0f, 0f, -2f);
                CutBothThighs(game.Spawn("goblin", health: 200f));
                GameLoop.Wait(20f);
            }
            Assert.Single(game.Lines("possum goblin plays dead"));
            // Turning the player 180 degrees points it along -z, away from the goblin, which must
            // then move again.
            game.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            GameLoop.Wait(5f);
            Assert.Single(game.Lines("possum goblin moves again (player away)"));

            game.Reset();
            game.Set("Playing Possum", 0);
            game.Player.transform.position = new Vector3(0f, 0f, -2f);
            CutBothThighs(game.Spawn("orc", health: 200f));
            GameLoop.Wait(20f);
            Assert.Empty(game.Lines("possum"));
        }

        [Fact]
        public void DespawnAndUnloadEndThroesAndForgetTheDead()
        {
            var goblin = game.Spawn("goblin");
            goblin.Kill();
            goblin.Despawn();
            Assert.Contains("reason=despawn", game.Lines("throes end goblin").Single());
            // Despawning during throes ends them with reason despawn and drops the goblin from the
            // mod's lookup.
            Assert.Null(RealisticDeaths.Throes.FindThroe(goblin));

            var orc = game.Spawn("orc", health: 200f);
            // The shallow slash leaves the living orc with a wound record, which the unload must
            // clear.
            game.Hit(orc, "Chest", DamageType.Slash, 10f, 0.03f, game.Player);
            var imp = game.Spawn("imp");
            imp.Kill();
            // Unloading ends the dead imp's throes with reason unload and empties the active list.
            GameLoop.UnloadLevel();
            Assert.Contains("reason=unload", game.Lines("throes end imp").Single());
            Assert.Empty(RealisticDeaths.Throes.activeThroes);
            Assert.Null(DeathCore.WoundTracker.Find(orc));
        }
    }
}
