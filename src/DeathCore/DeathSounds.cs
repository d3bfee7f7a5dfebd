/*
 * Loads and picks the death sounds: the gurgle and bone clips come from .ogg files in the mod's
 * Sounds folder, and the exhausted voice clips come from two game audio banks. LoadSoundsFrom
 * filters and sorts the file list once, then hands it to the LoadClips coroutine, which loads one
 * file at a time and sorts each clip into the gurgle list, the bone list, the heavy bone slot or
 * the last-gurgle slot. Every gurgle-side clip also gets a loudness envelope, which EnvelopeLevel
 * reads back by playback time. Until loading finishes, the pick methods return null or fall back
 * to what is already loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ThunderRoad;
using UnityEngine;
using UnityEngine.Networking;

namespace DeathCore
{
    internal static class DeathSounds
    {
        /// <summary>
        /// Holds the clips whose names start with "gurgle", in sorted file order, except one ending
        /// in "_last"; only LoadClips adds to it.
        /// </summary>
        static readonly List<AudioClip> gurgles = new List<AudioClip>();
        static readonly List<AudioClip> boneClips = new List<AudioClip>();
        /// <summary>
        /// Keyed by clip instance, so EnvelopeLevel only finds an envelope for a clip object that
        /// LoadClips itself produced.
        /// </summary>
        static readonly Dictionary<AudioClip, float[]> envelopes = new Dictionary<AudioClip, float[]>();
        internal static AudioClip LastClip() { return lastClip; }
        internal static int GurgleCount() { return gurgles.Count; }
        internal static AudioClip HeavyBoneClip() { return heavyBoneClip; }
        static void SetHeavyBoneClip(AudioClip clip) { heavyBoneClip = clip; }
        internal static int BoneCount()
        {
            // The heavy bone clip is kept apart from the list but counts as one more, so two
            // regular clips plus a heavy one gives 3.
            return boneClips.Count + ((HeavyBoneClip() != null) ? 1 : 0);
        }

        /// <summary>
        /// Seconds of unscaled time LoadClips waits for one file before it gives up and reports it
        /// as taking too long.
        /// </summary>
        const float LoadTimeout = 10f;
        /// <summary>
        /// Each envelope entry covers 0.02 s, so one second of audio gives 50 entries;
        /// BuildEnvelope and EnvelopeLevel must use the same step or the levels drift out of time
        /// with the sound.
        /// </summary>
        const float EnvelopeStep = 0.02f;
        static int gurgleIndex;
        static AudioClip lastClip;
        /// <summary>
        /// These two flags make LoadSoundsFrom and EnsureBanksLoaded one-shot, so repeated calls
        /// don't start a second load.
        /// </summary>
        static bool soundsRequested;
        static bool banksRequested;
        static AudioClip heavyBoneClip;
        internal static AudioClip PickBoneClip()
        {
            // With no regular bone clips, the heavy clip is used, which is null if none was loaded
            // either.
            if (boneClips.Count <= 0) return HeavyBoneClip();
            return boneClips[UnityEngine.Random.Range(0, boneClips.Count)];
        }

        internal static AudioClip PickGurgleClip()
        {
            if (gurgles.Count == 0) return null;
            // The index moves forward 1 to 3 places at random, wrapping around; with 5 clips and
            // the index at 4, a step of 2 gives (4 + 2) % 5 = 1. With four or more clips the same
            // clip never plays twice in a row, but with two or three clips the step can equal the
            // count and repeat it.
            gurgleIndex = (gurgleIndex + 1 + UnityEngine.Random.Range(0, Mathf.Min(3, gurgles.Count))) % gurgles.Count;
            return gurgles[gurgleIndex];
        }

        const string GurglePrefix = "gurgle";
        static bool IsGurgleFile(string name) { return name.StartsWith(GurglePrefix, StringComparison.OrdinalIgnoreCase); }
        const string BonePrefix = "bone";
        static bool IsBoneFile(string name) { return name.StartsWith(BonePrefix, StringComparison.OrdinalIgnoreCase); }
        static readonly string[] bankIds = new string[]
        {
            "Bas.AudioGroup.Voice.Male.Exhausted",
            "Bas.AudioGroup.Voice.Female.Exhausted",
        };

        /// <summary>
        /// Slot 0 holds the male bank and slot 1 the female one, matching bankIds; each stays null
        /// until its async load calls back.
        /// </summary>
        static readonly AudioContainer[] banks = new AudioContainer[2];
        internal static AudioClip PickVoiceClip(bool female)
        {
            return PickVoiceClipAt(female ? 1 : 0);
        }

        static AudioClip PickVoiceClipAt(int bank)
        {
            EnsureBanksLoaded();
            AudioContainer container = banks[bank];
            // Returns null while the bank is still loading, failed to load or has no sounds.
            if (container == null || container.sounds == null || container.sounds.Count == 0) return null;
            // If the container's own picker throws, a uniform random pick from its sound list is
            // used instead.
            try { return container.PickAudioClip(); }
            catch (Exception) { return container.sounds[UnityEngine.Random.Range(0, container.sounds.Count)]; }
        }

        internal static void EnsureBanksLoaded()
        {
            if (banksRequested) return;
            banksRequested = true;
            for (int i = 0; i < bankIds.Length; i++)
            {
                // The loop index is copied so that each callback writes to its own slot and not to
                // whatever i holds when it runs.
                int index = i;
                try
                {
                    Catalog.LoadAssetAsync<AudioContainer>(bankIds[i], delegate (AudioContainer loaded)
   {
       banks[index] = loaded;
       if (loaded == null) ModLogger.LogWarning("Voice bank missing: " + bankIds[index]);
   }, "RealisticDeaths");
                }
                catch (Exception e)
                {
                    ModLogger.LogError("banks", e);
                    // Clearing the flag lets a later call try all the banks again, which would not
                    // happen if the flag stayed set after a failed request.
                    banksRequested = false;
                }
            }
        }

        internal static string BankStatus()
        {
            string summary = "banks";
            for (int i = 0; i < banks.Length; i++)
            {
                // A loaded bank shows its sound count and a missing one shows "-", e.g. "banks 12
                // -" while the female bank is still loading.
                summary += " " + ((banks[i] != null && banks[i].sounds != null) ? banks[i].sounds.Count.ToString() : "-");
            }
            return summary;
        }

        internal static void LoadSoundsFrom(string folder)
        {
            if (soundsRequested || string.IsNullOrEmpty(folder)) return;
            // The flag is set before the folder is read, so a failed or empty scan is not retried
            // on later calls.
            soundsRequested = true;
            string[] files;
            try
            {
                string path = Path.Combine(folder, "Sounds");
                // Only .ogg files whose names start with "gurgle" or "bone" (any case) are kept,
                // and a missing Sounds folder yields an empty list.
                files = Directory.Exists(path) ? Array.FindAll(Directory.GetFiles(path, "*.ogg"), (string file) => IsGurgleFile(Path.GetFileName(file)) || IsBoneFile(Path.GetFileName(file))) : new string[0];
            }
            catch (Exception e)
            {
                ModLogger.LogError("sounds", e);
                return;
            }
            if (files.Length == 0)
            {
                ModLogger.LogWarning("No gurgle sounds found in the mod's Sounds folder.");
                return;
            }
            // Sorting by name fixes the order of the gurgle and bone lists and decides which of
            // several "_last" or "_heavy" files wins, since a later one overwrites the slot.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            CoroutineRunner.StartRoutine(LoadClips(files));
        }

        static IEnumerator LoadClips(string[] files)
        {
            foreach (string file in files)
            {
                UnityWebRequest request = null;
                try
                {
                    // The local path is turned into a file URI because the web request loader
                    // takes a URI, not a plain path.
                    request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.OGGVORBIS);
                    request.SendWebRequest();
                }
                catch (Exception e)
                {
                    ModLogger.LogError("sounds", e);
                    request = null;
                }
                if (request == null) continue;

                float waited = 0f;
                // Unscaled time keeps the timeout running even when game time is slowed or paused;
                // after 10 s the request is abandoned while still in progress.
                while (request.result == UnityWebRequest.Result.InProgress && waited < LoadTimeout)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }

                try
                {
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                        if (clip != null)
                        {
                            clip.name = Path.GetFileNameWithoutExtension(file);
                            if (IsBoneFile(clip.name))
                            {
                                // The name check runs on the file name without extension, so
                                // "bone_heavy.ogg" fills the heavy slot and "bone2.ogg" joins the
                                // list.
                                if (clip.name.EndsWith("_heavy", StringComparison.OrdinalIgnoreCase)) SetHeavyBoneClip(clip);
                                else boneClips.Add(clip);
                            }
                            else
                            {
                                // The envelope is stored for the "_last" clip as well as the
                                // ordinary gurgles; a clip whose envelope fails keeps playing and
                                // falls back to the shaped curve in EnvelopeLevel.
                                float[] envelope = BuildEnvelope(clip);
                                if (envelope != null) envelopes[clip] = envelope;
                                if (clip.name.EndsWith("_last", StringComparison.OrdinalIgnoreCase)) lastClip = clip;
                                else gurgles.Add(clip);
                            }
                        }
                    }
                    else
                    {
                        // A request that is still in progress at this point has hit the timeout,
                        // so it is reported as too slow and not with its error text.
                        ModLogger.LogWarning("Could not load " + Path.GetFileName(file) + ": " + (request.result == UnityWebRequest.Result.InProgress ? "took too long" : request.error));
                    }
                }
                catch (Exception e)
                {
                    ModLogger.LogError("sounds", e);
                }
                finally
                {
                    // Disposal sits in finally so that each request is released whether the clip
                    // loaded, failed or threw while being read.
                    request.Dispose();
                }
            }
            ModLogger.LogDebug("gurgles loaded " + gurgles.Count + (lastClip != null ? " +last" : "") + " envelopes " + envelopes.Count + " bones " + BoneCount());
        }

        internal static float EnvelopeLevel(AudioClip clip, float time)
        {
            if (clip == null) return 0f;
            float[] envelope;
            if (!envelopes.TryGetValue(clip, out envelope) || envelope.Length == 0)
            {
                // Without an envelope, the level rises six times as fast as it falls and peaks at
                // one seventh of the clip: in a 2 s clip, t = 0.1 gives min(0.3, 0.95) = 0.3 and t
                // = 1.8 gives min(5.4, 0.1) = 0.1. A zero-length clip counts as finished and gives
                // 0.
                float progress = clip.length > 0f ? time / clip.length : 1f;
                return Mathf.Clamp01(Mathf.Min(progress * 6f, (1f - progress)));
            }
            // Time is turned into an entry index and clamped, so t = 0.45 reads entry 22, and
            // times before the start or past the end hold the first or last level.
            int index = Mathf.Clamp((int)(time / EnvelopeStep), 0, envelope.Length - 1);
            return envelope[index];
        }

        static float[] BuildEnvelope(AudioClip clip)
        {
            try
            {
                int channels = Mathf.Max(1, clip.channels);
                // Clip data is interleaved, so a stereo clip of 44100 samples per channel needs an
                // array of 88200 floats.
                int total = clip.samples * channels;
                if (total <= 0) return null;
                float[] samples = new float[total];
                if (!clip.GetData(samples, 0)) return null;
                // The window is 0.02 s of frames times the channel count: 44100 Hz stereo gives
                // round(882) × 2 = 1764 floats, and 88200 floats give 50 entries, with any partial
                // last window rounded up into its own entry.
                int window = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * EnvelopeStep)) * channels;
                int frames = (total + window - 1) / window;
                float[] envelope = new float[frames];
                float peak = 0f;
                for (int i = 0; i < frames; i++)
                {
                    int start = i * window;
                    int end = Mathf.Min(total, start + window);
                    double sum = 0.0;
                    for (int j = start; j < end; j++) sum += samples[j] * samples[j];
                    // Each entry is the RMS of its window, dividing by the real length of a short
                    // final window and not by the full window size.
                    envelope[i] = Mathf.Sqrt((float)(sum / Mathf.Max(1, end - start)));
                    peak = Mathf.Max(peak, envelope[i]);
                }
                // A fully silent clip gets no envelope and so uses the fallback curve.
                if (peak <= 0f) return null;
                // Levels are scaled so that 80% of the loudest window already reads as 1: with a
                // peak RMS of 0.5, a window at 0.3 gives 0.3 / 0.4 = 0.75, and anything above 0.4
                // is clamped to 1.
                for (int k = 0; k < frames; k++) envelope[k] = Mathf.Clamp01(envelope[k] / (peak * 0.8f));
                return envelope;
            }
            catch (Exception e)
            {
                ModLogger.LogError("envelope", e);
                return null;
            }
        }


    }
}
