// Stand-in for the game (ThunderRoad): the creature's brain, its modules and its voice.
// Its move cycle is the stand-in's plain approximation of the game's AI.
using System.Collections.Generic;
using UnityEngine;

namespace ThunderRoad.AI
{
    public enum State { Success, Failure, Running }
}

namespace ThunderRoad
{
    public class Brain
    {
        public BrainData instance;
        public bool isDying;
        public bool isUnconscious;
        public bool isManuallyControlled;

        public void Stop() { if (instance != null) instance.isActive = false; }
        /// <summary>
        /// Both no-stand-up calls are empty in this stub, so nothing keeps a downed creature from
        /// getting up, unlike the game, where such a modifier holds the creature down.
        /// </summary>
        public void AddNoStandUpModifier(object handler) { }
        public void RemoveNoStandUpModifier(object handler) { }
    }

    public class BrainData
    {
        public class Module
        {
            internal Creature creature;
        }

        public string id;
        public bool isActive = true;
        public List<Module> modules = new List<Module>();

        public T GetModule<T>(bool logError = true) where T : Module
        {
            foreach (Module module in modules) if (module is T found) return found;
            if (logError) Debug.LogError("[game] no brain module " + typeof(T).Name);
            return null;
        }
    }

    public class BrainModuleSpeak : BrainData.Module
    {
        public static readonly int hashDeathLong = Animator.StringToHash("DeathLong");
        public static readonly int hashHit = Animator.StringToHash("Hit");
        public static readonly int hashMuffled = Animator.StringToHash("Muffled");
        public static readonly int hashMuffledDeath = Animator.StringToHash("MuffledDeath");

        public VoiceData voiceData;
        public float jawCurrentWeight;
        public float jawTargetWeight;
        public Quaternion jawOrgLocalRotation = Quaternion.identity;
        public bool moveMouth = true;
        float speakEnd = -1f;

        public bool isSpeaking => Time.time < speakEnd;

        public void Play(int id, bool a = false, bool b = false, int c = -1, PlayerControl.Hand hand = null)
        {
            if (voiceData == null || !voiceData.TryGetDialog(id, out VoiceData.Dialog dialog)) return;
            AudioClip clip = dialog.audioContainer != null ? dialog.audioContainer.PickAudioClip() : null;
            // Play here only times the speech from the clip's length, or one second without a
            // clip, and logs the line; unlike the game, no sound is played.
            speakEnd = Time.time + (clip != null ? clip.length : 1f);
            Debug.Log("[game] say " + dialog.id + " " + creature.name);
        }

        public void StopSpeak(bool a) { speakEnd = -1f; }
    }

    public class BrainModuleDeath : BrainData.Module
    {
        public void StopDying() { if (creature != null && creature.brain != null) creature.brain.isDying = false; }
    }

    public class BrainModuleMelee : BrainData.Module
    {
        public float animationSpeedMultiplier = 1f;
    }

    public class BrainModuleMove : BrainData.Module
    {
        public enum MoveType { None, Direct, NavMesh }

        public MoveType moveType;
        internal Vector3 target;
        internal float speed;

        public void StopMove() { moveType = MoveType.None; }
        /// <summary>
        /// Turning is empty in this stub, so StopTurn, TurnTo and TurnToNavDirection leave the
        /// creature's facing unchanged, whereas the game's move module turns the creature toward
        /// the direction given.
        /// </summary>
        public void StopTurn(object handler) { }
        public void TurnTo(Vector3 direction, object handler, float speed) { }
        public void TurnToNavDirection(object handler, float speed) { }

        // Heads for the target at the speed given (the creature walks each fixed step); Success once there.
        public AI.State UpdateMoveCycle(Vector3 target, float a, float b, float speed, float runFactor, float c, bool d, float e, float f)
        {
            Vector3 toTarget = target - creature.transform.position;
            toTarget.y = 0f;
            if (toTarget.magnitude < 0.05f)
            {
                StopMove();
                return AI.State.Success;
            }
            moveType = MoveType.Direct;
            this.target = target;
            this.speed = speed;
            return AI.State.Running;
        }
    }

    public class BrainModuleFear : BrainData.Module
    {
        float cowerEnd = -1f;

        public bool isCowering => Time.time < cowerEnd;

        public void Panic(float duration)
        {
            cowerEnd = Time.time + duration;
            Debug.Log("[game] panic " + creature.name);
        }
    }

    public class BrainModuleHitReaction : BrainData.Module
    {
        public class PushBehaviour
        {
            public enum Effect { StaggerMedium = 2, StaggerFull = 3 }
        }
    }

    public class VoiceData
    {
        public class Dialog
        {
            public string id;
            public AudioContainer audioContainer;
        }

        public string id;
        public List<Dialog> dialogs = new List<Dialog>();

        public bool TryGetDialog(int id, out Dialog dialog)
        {
            foreach (Dialog d in dialogs)
            {
                if (Animator.StringToHash(d.id) == id) { dialog = d; return true; }
            }
            dialog = null;
            return false;
        }

        static readonly Dictionary<bool, VoiceData> voices = new Dictionary<bool, VoiceData>();

        // A voice whose dialogs hold blank clips, shared by all creatures of a gender.
        internal static VoiceData For(bool female)
        {
            if (voices.TryGetValue(female, out VoiceData voice)) return voice;
            string gender = female ? "Female" : "Male";
            voice = new VoiceData { id = "Voice" + gender };
            string[] ids = { "DeathLong", "Hit", "Muffled", "MuffledDeath", "muffled", "heavybreath" };
            for (int i = 0; i < ids.Length; i++)
            {
                var container = new AudioContainer { id = voice.id + "." + ids[i] };
                for (int n = 0; n <= i % 2; n++)
                    container.sounds.Add(AudioClip.Create(gender + "_" + ids[i] + "_" + (n + 1), 8000 + 2000 * ((i + n) % 4), 1, 8000, false));
                voice.dialogs.Add(new Dialog { id = ids[i], audioContainer = container });
            }
            voices[female] = voice;
            return voice;
        }
    }
}
