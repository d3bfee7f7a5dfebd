// Stand-in for the game (ThunderRoad): game options, build content flags and audio mixer settings.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace ThunderRoad
{
    public static class GameManager
    {
        public static Options options = new Options();

        public static bool CheckContentActive(BuildSettings.ContentFlag flag, BuildSettings.ContentFlagBehaviour behaviour = default)
            => flag != BuildSettings.ContentFlag.Blood || options.blood;

        public class Options
        {
            public bool enableCharacterReveal = true;
            public int maxDecals = 100;
            // The player's blood setting.
            public bool blood = true;
        }
    }

    public static class BuildSettings
    {
        public enum ContentFlag { Blood }

        public enum ContentFlagBehaviour { Discard }
    }

    public enum AudioMixerName { Master, Effect, Music, Ambient, Voice, UI }

    public static class ThunderRoadSettings
    {
        static readonly Dictionary<AudioMixerName, AudioMixerGroup> groups = new Dictionary<AudioMixerName, AudioMixerGroup>();

        public static AudioMixerGroup GetAudioMixerGroup(AudioMixerName name)
        {
            AudioMixerGroup group;
            if (!groups.TryGetValue(name, out group))
            {
                // Makes a group named after the enum on first request and caches it, whereas Unity
                // gives AudioMixerGroup no public constructor and its groups come only from an
                // AudioMixer asset.
                group = new AudioMixerGroup(name.ToString());
                groups[name] = group;
            }
            return group;
        }
    }
}
