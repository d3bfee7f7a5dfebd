using System;
using System.IO;
using System.Linq;
using ThunderRoad;
using UnityEngine;
using Xunit;

namespace RealisticDeaths.Tests
{
    /// <summary>
    /// The game side of every test: the built mod folder is loaded once, as the game loads it, and
    /// the tests share it (the mod's state is static, as in the game).
    /// </summary>
    public sealed class ModFixture
    {
        public readonly ModManager.ModData Mod;

        public ModFixture()
        {
            EngineLoop.Reset();
            var bin = new DirectoryInfo(AppContext.BaseDirectory).Parent;
            string folder = Path.GetFullPath(Path.Combine(bin.Parent.Parent.Parent.FullName, "src", "bin", bin.Name));
            Mod = ModManager.LoadModFolder(folder);
            GameLoop.Frame();
        }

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

        /// <summary>Every option back at its default, the Preset label synced, and the level clean.</summary>
        public void Reset()
        {
            GameLoop.UnloadLevel();
            foreach (var option in Mod.modOptions.Where(o => o.name != "Preset" && o.parameterValues.Length > 1))
                if (option.currentValueIndex != option.defaultValueIndex) option.Apply(option.defaultValueIndex);
            GameLoop.Frame();
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<ModFixture> { }
}
