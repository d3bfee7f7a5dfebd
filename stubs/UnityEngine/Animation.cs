// Stand-in for the Unity engine: animators, controllers and clips as a plain state machine.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public class AnimationClip : Object
    {
        public AnimationClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; }
    }

    public class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController(AnimationClip[] clips, string[] layerNames)
        {
            animationClips = clips ?? new AnimationClip[0];
            this.layerNames = layerNames ?? new string[0];
        }
        public AnimationClip[] animationClips { get; }
        public string[] layerNames { get; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip, float weight) { this.clip = clip; this.weight = weight; }
        public AnimationClip clip { get; }
        public float weight { get; }
    }

    public class Animator : Behaviour
    {
        class LayerState { public int hash; public AnimationClip clip; public float normalizedTime; }

        readonly Dictionary<int, LayerState> states = new Dictionary<int, LayerState>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, AnimationClip> stateClips = new Dictionary<int, AnimationClip>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        /// <summary>
        /// Always zero here, so no root motion reaches callers; Unity reports the animator's root
        /// motion delta for the last evaluated frame.
        /// </summary>
        public Vector3 deltaPosition => Vector3.zero;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // A negative layer always means layer 0 here, whereas Unity plays the first state it
            // finds with that hash on any layer.
            if (layer < 0) layer = 0;
            var s = new LayerState { hash = stateNameHash, normalizedTime = float.IsInfinity(normalizedTime) ? 0f : normalizedTime };
            var ctrl = runtimeAnimatorController;
            if (stateClips.TryGetValue(stateNameHash, out var set)) s.clip = set;
            else if (ctrl != null)
            {
                string layerName = layer < ctrl.layerNames.Length ? ctrl.layerNames[layer] : null;
                // States are matched by hashing clip names, bare or prefixed with the layer name,
                // instead of the states of a controller's state machine that Unity uses.
                foreach (var clip in ctrl.animationClips)
                {
                    if (clip == null) continue;
                    if (StringToHash(clip.name) == stateNameHash || (layerName != null && StringToHash(layerName + "." + clip.name) == stateNameHash))
                    {
                        s.clip = clip;
                        break;
                    }
                }
            }
            states[layer] = s;
        }

        // Host: sets the clip a named state ("Layer.State") plays, or none; layers in that state switch to it.
        public void SetStateClip(string stateName, AnimationClip clip)
        {
            int hash = StringToHash(stateName);
            if (clip == null) stateClips.Remove(hash);
            else stateClips[hash] = clip;
            foreach (var s in states.Values) if (s.hash == hash) s.clip = clip;
        }

        public void Update(float deltaTime)
        {
            foreach (var s in states.Values)
            {
                float len = s.clip != null && s.clip.length > 0f ? s.clip.length : 1f;
                s.normalizedTime += deltaTime * speed / len;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { normalizedTime = states.TryGetValue(layerIndex, out var s) ? s.normalizedTime : 0f };

        /// <summary>
        /// No transitions exist in this stub: the next state is always empty and IsInTransition is
        /// always false, unlike Unity during a cross-fade.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            states.TryGetValue(layerIndex, out var s) && s.clip != null
                ? new[] { new AnimatorClipInfo(s.clip, 1f) }
                : new AnimatorClipInfo[0];

        public int GetLayerIndex(string layerName)
        {
            var ctrl = runtimeAnimatorController;
            return ctrl == null ? -1 : System.Array.IndexOf(ctrl.layerNames, layerName);
        }

        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;

        // CRC32 of the UTF-8 string.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }
    }
}
