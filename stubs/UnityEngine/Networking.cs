// Stand-in for the Unity engine: web requests that load OGG Vorbis audio from local file URIs.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, DataProcessingError = 4 }

        static readonly List<UnityWebRequest> pending = new List<UnityWebRequest>();

        readonly string uri;
        int sentFrame = -1;
        internal AudioClip clip;

        internal UnityWebRequest(string uri) { this.uri = uri; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal bool isDone => result != Result.InProgress;

        /// <summary>
        /// Sending again here only returns another operation, unlike Unity, which throws when a
        /// request is sent a second time.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            if (sentFrame < 0)
            {
                sentFrame = Time.frameCount;
                pending.Add(this);
            }
            return new AsyncOperation { done = () => isDone };
        }

        public void Dispose() { pending.Remove(this); }

        internal static void ClearPending() => pending.Clear();

        internal static void AdvanceAll()
        {
            foreach (var r in pending.ToArray())
            {
                if (r.sentFrame >= Time.frameCount) continue;
                pending.Remove(r);
                r.Complete();
            }
        }

        void Complete()
        {
            string path;
            try { path = new Uri(uri).LocalPath; }
            catch (Exception) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            try
            {
                using (var vorbis = new NVorbis.VorbisReader(path))
                {
                    int ch = vorbis.Channels, rate = vorbis.SampleRate;
                    var all = new List<float>();
                    var buf = new float[4096 * Math.Max(ch, 1)];
                    int n;
                    while ((n = vorbis.ReadSamples(buf, 0, buf.Length)) > 0)
                        for (int i = 0; i < n; i++) all.Add(buf[i]);
                    int frames = all.Count / ch;
                    if (frames == 0) throw new InvalidDataException("no audio data");
                    var c = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, ch, rate, false);
                    c.SetData(all.GetRange(0, frames * ch).ToArray(), 0);
                    clip = c;
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                Fail(Result.DataProcessingError, "Error decoding audio: " + e.Message);
            }
        }

        void Fail(Result r, string message) { result = r; error = message; }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored in this stub, and every file is decoded as Ogg Vorbis,
        /// unlike Unity, which picks the decoder from audioType.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null || www.result != UnityWebRequest.Result.Success)
                throw new InvalidOperationException("Cannot get content from an unsuccessful UnityWebRequest");
            return www.clip;
        }
    }
}
