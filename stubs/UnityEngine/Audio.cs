// Stand-in for the Unity engine: audio clips, audio sources and mixer groups.
using System;

namespace UnityEngine
{
    public enum AudioType { OGGVORBIS = 14 }

    public class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Invalid AudioClip parameters");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[(long)lengthSamples * channels],
            };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null || this.data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(int)(((long)start + i) % this.data.Length)];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null || this.data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(int)(((long)start + i) % this.data.Length)] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing, paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        /// <summary>
        /// Read-only here, while Unity lets callers set time to seek within the clip.
        /// </summary>
        public float time { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => playing && !paused;

        public void Play()
        {
            paused = false;
            time = 0f;
            playing = clip != null;
            // Unity's Play logs nothing; this stub writes each started sound to the log, and with
            // no clip it only marks the source as not playing.
            if (playing) Debug.Log("[game] sound " + clip.name + " on " + name + " vol=" + volume.ToString("0.##"));
        }

        public void Pause() { if (playing) paused = true; }
        public void UnPause() { paused = false; }

        internal void Advance(float dt)
        {
            if (!playing || paused) return;
            if (clip == null) { playing = false; time = 0f; return; }
            time += dt * Math.Abs(pitch);
            if (time >= clip.length) { playing = false; time = 0f; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
