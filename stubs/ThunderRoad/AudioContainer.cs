// Stand-in for the game (ThunderRoad): a bank of sound clips, as the catalog serves it.
using System.Collections.Generic;
using UnityEngine;

namespace ThunderRoad
{
    public class AudioContainer
    {
        public string id;
        public List<AudioClip> sounds = new List<AudioClip>();

        public AudioClip PickAudioClip() => sounds.Count == 0 ? null : sounds[Random.Range(0, sounds.Count)];
    }
}
