using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThunderRoad;
using UnityEngine;
using Xunit;

namespace RealisticDeaths.Tests
{
    /// <summary>
    /// The game side of every test: the built mod folder is loaded once, as the game loads it, and
    /// the tests share it (the mod's state is static, as in the game). The game log is kept.
    /// </summary>
    public sealed class ModFixture
    {
        public readonly ModManager.ModData Mod;
        public readonly string LoadLog;
        public readonly Creature Player;
        readonly StringWriter log = new StringWriter();
        readonly List<Creature> spawned = new List<Creature>();

        public ModFixture()
        {
            Console.SetOut(log);
            EngineLoop.Reset();
            var bin = new DirectoryInfo(AppContext.BaseDirectory).Parent;
            string folder = Path.GetFullPath(Path.Combine(bin.Parent.Parent.Parent.FullName, "src", "bin", bin.Name));
            Mod = ModManager.LoadModFolder(folder);
            Set("Debug Log", true);
            GameLoop.Wait(0.5f);
            LoadLog = log.ToString();
            Player = ThunderRoad.Player.Spawn(Vector3.zero).creature;
        }

        public string Log => log.ToString();

        public ModOption Option(string label)
        {
            Assert.True(Mod.TryGetModOption(label, out ModOption option), label);
            return option;
        }

        public object Shown(string label)
        {
            var option = Option(label);
            return option.parameterValues[option.currentValueIndex].value;
        }

        public void Set(string label, object value)
        {
            var option = Option(label);
            int index = Array.FindIndex(option.parameterValues, p => Equals(p.value, value));
            Assert.True(index >= 0, label + " has no value " + value);
            option.Apply(index);
        }

        /// <summary>A fresh level: no creatures but the player, options at their defaults with Debug Log on, a seeded run.</summary>
        public void Reset(int seed = 1)
        {
            foreach (var creature in spawned) if (creature != null) creature.Despawn();
            spawned.Clear();
            GameLoop.UnloadLevel();
            Player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            foreach (var option in Mod.modOptions.Where(o => o.name != "Preset" && o.parameterValues.Length > 1))
                if (option.currentValueIndex != option.defaultValueIndex) option.Apply(option.defaultValueIndex);
            Set("Debug Log", true);
            GameLoop.Frame();
            UnityEngine.Random.InitState(seed);
            log.GetStringBuilder().Clear();
        }

        /// <summary>An enemy 1.2 m in front of the player, facing it.</summary>
        public Creature Spawn(string name, bool weapon = true, float health = 50f, bool female = false)
        {
            var creature = Creature.Spawn(name, female, new Vector3(0f, 0f, 1.2f), 180f, weapon, health);
            spawned.Add(creature);
            return creature;
        }

        public void Hit(Creature target, string part, DamageType type, float damage, float depth = 0f, Creature by = null, float speed = 5f)
        {
            target.Damage(CollisionInstance.Hit(target, 0, type, damage, depth, by, speed, false, part));
        }

        public void Slice(Creature target, string part, Creature by = null)
        {
            target.Damage(CollisionInstance.Hit(target, 0, DamageType.Slash, float.PositiveInfinity, 0f, by, 5f, true, part));
        }

        /// <summary>The mod's debug lines so far that start with the given words.</summary>
        public string[] Lines(string start)
        {
            const string prefix = "[RealisticDeaths] ";
            return Log.Split('\n').Where(l => l.StartsWith(prefix + start)).Select(l => l.Substring(prefix.Length).TrimEnd()).ToArray();
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<ModFixture> { }
}
