// The start: plays the game's part. It loads the built mod folder as the game does, then plays a
// scenario (from the file named first, else from standard input), one command a line; the game
// log goes to standard output. `walk` hands a creature to the game's AI, whose movement is the
// stand-in's plain approximation of the game's physics and AI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThunderRoad;
using UnityEngine;

static class Program
{
    static readonly Dictionary<string, Creature> creatures = new Dictionary<string, Creature>(StringComparer.OrdinalIgnoreCase);
    static ModManager.ModData mod;

    static int Main(string[] args)
    {
        string folder = args.Length > 1 ? args[1] : Path.Combine("src", "bin", "Debug");
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        mod = ModManager.LoadModFolder(Path.GetFullPath(folder));
        int number = 0;
        for (string line; (line = input.ReadLine()) != null;)
        {
            number++;
            string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try { Run(words); }
            catch (Exception e) when (e is ArgumentException || e is KeyNotFoundException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("line " + number + ": " + e.Message);
                return 1;
            }
        }
        return 0;
    }

    static void Run(string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
            case "set": // set <option label> = <value>
                int eq = Array.IndexOf(w, "=");
                SetOption(string.Join(" ", w, 1, eq - 1), string.Join(" ", w.Skip(eq + 1)));
                break;
            case "show": // show [<option label>]
                string label = string.Join(" ", w.Skip(1));
                foreach (var option in mod.modOptions.Where(o => label.Length == 0 || o.name == label))
                    Console.WriteLine("option " + option.name + " = " + (option.currentValueIndex >= 0 ? option.parameterValues[option.currentValueIndex].name : ""));
                break;
            case "seed":
                UnityEngine.Random.InitState(int.Parse(w[1]));
                break;
            case "spawn": // spawn <name> male|female <x> <y> <z> [yaw <deg>] [weapon] [health <h>]
                creatures[w[1]] = Creature.Spawn(w[1], w[2] == "female", new Vector3(F(w[3]), F(w[4]), F(w[5])),
                    Word(w, "yaw", 0f), w.Contains("weapon"), Word(w, "health", 50f));
                break;
            case "player": // player <x> <y> <z> [yaw <deg>]
                creatures["player"] = Player.Spawn(new Vector3(F(w[1]), F(w[2]), F(w[3])), Word(w, "yaw", 0f)).creature;
                break;
            case "hit": // hit <creature> <part> <type> <damage> [depth <m>] [by <creature>] [speed <m/s>] [status]
            case "slice": // slice <creature> <part> [by <creature>]
                Creature target = creatures[w[1]];
                bool slice = w[0] == "slice";
                int by = Array.IndexOf(w, "by");
                Creature attacker = by > 0 ? creatures[w[by + 1]] : null;
                var collision = CollisionInstance.Hit(target, 0, slice ? DamageType.Slash : (DamageType)Enum.Parse(typeof(DamageType), w[3], true),
                    slice ? float.PositiveInfinity : F(w[4]), Word(w, "depth", 0f), attacker, Word(w, "speed", 5f), slice, w[2]);
                collision.damageStruct.isStatus = w.Contains("status"); // damage from a status: burning
                target.Damage(collision);
                break;
            case "walk": // walk <creature> <x> <z>
                Creature walker = creatures[w[1]];
                walker.WalkTo(new Vector3(F(w[2]), walker.transform.position.y, F(w[3])));
                break;
            case "kill":
                creatures[w[1]].Kill();
                break;
            case "despawn":
                creatures[w[1]].Despawn();
                break;
            case "unload":
                GameLoop.UnloadLevel();
                break;
            case "wait":
                GameLoop.Wait(F(w[1]));
                break;
            default:
                throw new ArgumentException("unknown command " + w[0]);
        }
    }

    static void SetOption(string label, string value)
    {
        if (!mod.TryGetModOption(label, out ModOption option)) throw new ArgumentException("no option " + label);
        int index = Array.FindIndex(option.parameterValues, p => string.Equals(p.name, value, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Convert.ToString(p.value, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new ArgumentException("option " + label + " has no value " + value);
        option.Apply(index);
        option.RefreshUI();
    }

    static float Word(string[] w, string key, float fallback)
    {
        int i = Array.IndexOf(w, key);
        return i >= 0 ? F(w[i + 1]) : fallback;
    }

    static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
