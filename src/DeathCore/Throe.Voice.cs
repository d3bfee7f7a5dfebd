/*
 * Plays a dying creature's voice and defines the hand-written coroutines and value types used
 * elsewhere in Throe. Moans, snores, breaths and gurgles all go through PlayClip, which reuses one
 * 3D AudioSource that GetOrCreateVoiceSource builds on first use and parents to the head, and each
 * counter rises only when that call reports the sound started. A moan with no muffled-death dialog
 * falls back to a breath, and a light gurgle during the throes is dropped when it could not end
 * before GetEndTime. StopVoice detaches the shared source so the next sound builds a new one, and
 * DescribeVoice and the getters expose the counters. The iterator classes drive eye closing, a
 * delayed eye-clip restore and the per-frame throes loop, and CollisionSnapshot copies a
 * collision's fields so damage can be built from them later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ThunderRoad;
using UnityEngine;

namespace DeathCore
{
    internal sealed partial class Throe
    {
        /// <summary>
        /// Looks up the muffled-death dialog through the speak module and picks one clip from its
        /// audio container. A missing module, dialog or container leaves clip null, and so does an
        /// exception thrown during the lookup, which is only logged.
        /// </summary>
        private void PlayMoan(float volume)
        {
            AudioClip clip = null;
            BrainModuleSpeak speak = GetSpeakModule();
            VoiceData.Dialog dialog = default;
            try
            {
                // The conditions short-circuit in order, so TryGetDialog runs only when a speak
                // module exists, and audioContainer is read only after TryGetDialog has filled
                // dialog.
                if (speak != null && speak.voiceData.TryGetDialog(BrainModuleSpeak.hashMuffledDeath, out dialog) && dialog.audioContainer != null)
                {
                    clip = dialog.audioContainer.PickAudioClip();
                }
            }
            catch (Exception ex)
            {
                ModLogger.LogError("moan", ex);
            }
            // Without a clip the moan becomes a breath at pitch 0.85 and the same volume. It
            // counts toward breathCount, not moanCount, so a creature with no speak module still
            // makes a sound.
            if (clip == null)
            {
                PlayBreath(volume, 0.85f);
                return;
            }
            // Pitch is drawn between 0.92 and 1. moanCount rises only when PlayClip returns true,
            // which means a voice source existed and the clip was started.
            if (PlayClip(clip, volume, UnityEngine.Random.Range(0.92f, 1f)))
            {
                moanCount++;
            }
        }

        private void PlaySnore(float volume)
        {
            // fallTicks is the counter reported as snores in DescribeVoice. It rises only when
            // the clip actually plays.
            AudioClip clip = DeathSounds.PickVoiceClip(IsFemale());
            // Uses the same sex-based pool as PlayBreath but always at a low pitch of 0.7 to 0.78.
            // A null clip is skipped with no sound and no count.
            if (clip != null && PlayClip(clip, volume, UnityEngine.Random.Range(0.7f, 0.78f)))
            {
                fallTicks++;
            }
        }

        /// <summary>
        /// Plays a clip from the sex-based voice pool at the pitch the caller gives. PlayMoan calls
        /// this as its fallback with 0.85. breathCount counts only the clips that actually started.
        /// </summary>
        private void PlayBreath(float volume, float pitch)
        {
            AudioClip clip = DeathSounds.PickVoiceClip(IsFemale());
            if (clip != null && PlayClip(clip, volume, pitch))
            {
                breathCount++;
            }
        }

        /// <summary>
        /// Returns the time the current stage is expected to end, and PlayGurgle checks it. While
        /// suspended this is SettleTimer plus sensoryFade. For a broken fall it is float.MaxValue,
        /// so the gurgle end check can never fail. Otherwise it is ThroesStartTime plus Duration,
        /// so a start of 10 and a duration of 8 give 18.
        /// </summary>
        private float GetEndTime()
        {
            if (IsSuspended)
            {
                return SettleTimer + sensoryFade;
            }
            if (IsBrokenFall())
            {
                return float.MaxValue;
            }
            return ThroesStartTime + Duration;
        }

        /// <summary>
        /// A heavy gurgle replays DeathSounds.LastClip when there is one and otherwise picks a
        /// fresh gurgle clip. Female voices get pitch 1.12 to 1.24 and others get 0.94 to 1.04. A
        /// gurgle that plays bumps gurgleCount and passes its volume to UpdateMouthBleeding.
        /// </summary>
        private void PlayGurgle(float volume, bool heavy)
        {
            AudioClip clip = heavy && DeathSounds.LastClip() != null ? DeathSounds.LastClip() : DeathSounds.PickGurgleClip();
            if (clip == null)
            {
                return;
            }
            float pitch = IsFemale() ? UnityEngine.Random.Range(1.12f, 1.24f) : UnityEngine.Random.Range(0.94f, 1.04f);
            // A light gurgle during the throes is skipped when it would still be playing within
            // gurgleEndMargin of the end. A clip plays for length divided by pitch, so a 2 s clip
            // at pitch 1 started at 15 ends at 17, under 18 minus 0.4, and plays, while a 3 s clip
            // would end at 18 and is skipped. Heavy gurgles and any other phase skip this check.
            if (!heavy && phase == Phase.Throes && Time.time + clip.length / pitch > GetEndTime() - gurgleEndMargin)
            {
                return;
            }
            // Counting and mouth bleeding follow only a started clip, so a missing voice source
            // leaves gurgleCount and the bleeding unchanged.
            if (!PlayClip(clip, volume, pitch))
            {
                return;
            }
            gurgleCount++;
            UpdateMouthBleeding(volume);
        }

        /// <summary>
        /// All voice sounds share this one source, so a new call sets its own pitch, volume and
        /// clip and starts it in place of whatever was playing. It returns false only when no
        /// source could be created, and every caller uses that result to decide whether to count.
        /// </summary>
        private bool PlayClip(AudioClip clip, float volume, float pitch)
        {
            AudioSource source = GetOrCreateVoiceSource();
            if (source == null)
            {
                return false;
            }
            source.pitch = pitch;
            source.volume = volume;
            source.clip = clip;
            source.Play();
            ModLogger.LogDebug("sound " + creature.name + " " + clip.name);
            return true;
        }

        /// <summary>
        /// Returns the brain's BrainModuleSpeak only when the brain, its instance, the module and
        /// its voiceData are all present, and null otherwise. An exception during the lookup also
        /// gives null, so callers need only a null check before reading voiceData.
        /// </summary>
        private BrainModuleSpeak GetSpeakModule()
        {
            try
            {
                BrainModuleSpeak speak = creature.brain != null && creature.brain.instance != null ? creature.brain.instance.GetModule<BrainModuleSpeak>(false) : null;
                return speak != null && speak.voiceData != null ? speak : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lazily builds the voice source and caches it in GroanSource, and later calls return the
        /// cached one. The new GameObject is parented to headPart without keeping its world pose,
        /// so it sits at the head's origin and follows the head.
        /// </summary>
        private AudioSource GetOrCreateVoiceSource()
        {
            if (GroanSource != null)
            {
                return GroanSource;
            }
            try
            {
                GameObject voice = new GameObject("RealisticDeaths Voice");
                voice.transform.SetParent(headPart.transform, false);
                GroanSource = voice.AddComponent<AudioSource>();
                GroanSource.playOnAwake = false;
                // spatialBlend 1 makes the sound fully 3D, dopplerLevel 0 turns off pitch shift
                // from motion, and minDistance 3 keeps full volume up to 3 m. Output goes to the
                // game's Voice mixer group, so the player's voice volume setting applies.
                GroanSource.spatialBlend = 1f;
                GroanSource.dopplerLevel = 0f;
                GroanSource.minDistance = 3f;
                GroanSource.outputAudioMixerGroup = ThunderRoadSettings.GetAudioMixerGroup(AudioMixerName.Voice);
            }
            catch (Exception ex)
            {
                ModLogger.LogError("voice", ex);
                // Clearing the field after a failure means the method returns null this time and
                // tries to build a source again on the next call.
                GroanSource = null;
            }
            return GroanSource;
        }

        /// <summary>
        /// Detaches the shared source before destroying it, so any later PlayClip builds a fresh
        /// source instead of reusing one that is being destroyed. Does nothing when no source
        /// exists.
        /// </summary>
        private void StopVoice(bool letFinish)
        {
            if (GroanSource == null)
            {
                return;
            }
            GameObject voice = GroanSource.gameObject;
            bool playing = GroanSource.isPlaying;
            GroanSource = null;
            // When letFinish is set and a sound is playing, the object is destroyed after 4 s so
            // the tail can be heard. Otherwise it is destroyed at once and the sound is cut off.
            if (letFinish && playing)
            {
                UnityEngine.Object.Destroy(voice, 4f);
                return;
            }
            UnityEngine.Object.Destroy(voice);
        }

        /// <summary>
        /// Returns false without speaking when the dialog id is not in this voice, and speaks only
        /// after that check passes. An exception from Play is logged and also gives false, so true
        /// means Play returned normally. The caller must pass a non-null speak whose voiceData is
        /// set.
        /// </summary>
        private bool TrySay(BrainModuleSpeak speak, int dialogId)
        {
            VoiceData.Dialog dialog = default;
            if (!speak.voiceData.TryGetDialog(dialogId, out dialog))
            {
                return false;
            }
            try
            {
                speak.Play(dialogId, false, false, -1, (PlayerControl.Hand)null);
                ModLogger.LogDebug("say " + creature.name + " " + dialog.id);
                return true;
            }
            catch (Exception ex)
            {
                ModLogger.LogError("voice", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a one-line debug summary of space-separated key=value pairs, starting with the
        /// cause and then each counter. The snores value comes from fallTicks, which PlaySnore
        /// increments.
        /// </summary>
        internal string DescribeVoice()
        {
            return "cause=" + cause.ToString() + " gurgles=" + gurgleCount.ToString() + " breaths=" + breathCount.ToString() + " moans=" + moanCount.ToString() + " snores=" + fallTicks.ToString() + " cries=" + cryCount.ToString() + " hushes=" + hushCount.ToString() + " hushed=" + hushed.ToString();
        }

        internal int GetGurgleCount()
        {
            return gurgleCount;
        }

        internal int GetCryCount()
        {
            return cryCount;
        }

        /// <summary>
        /// Returns the PreviousProgress field.
        /// </summary>
        internal float GetLastHushTime()
        {
            return PreviousProgress;
        }

        /// <summary>
        /// Tuning values. The static fields are shared by every Throe, so changing one at runtime
        /// affects all dying creatures at once, while the instance block below can differ per
        /// creature.
        /// </summary>
        internal static float woundDripInterval = 1.7f;
        internal static float woundDripIntensity = 1f;
        internal static float mouthIntensity = 0.45f;
        internal static float mouthSlerpWeight = 0.6f;
        internal static float bloodStainMergeDistance = 0.3f;
        internal static float decalLifetimeThreshold = 0.2f;
        internal static int decalsPerThroe = 4;
        internal static float bloodStainInitialWidth = 0.16f;
        internal static float bloodStainGrowRate = 0.075f;
        internal static float throesStep = 0.25f;
        internal static float DecalDepth = 0.3f;
        internal static float revealSize = 0.05f;
        internal static float revealAlphaScale = 0.85f;
        internal static float stainGrowth = 0.012f;
        internal static int maxStains = 12;
        internal static float lerpLow = 100f;
        internal static float lerpMid = 140f;
        internal static float lerpHigh = 50f;
        internal static float followUpSpurtDelay = 0.12f;
        internal static float KinematicTimeout = 120f;
        internal static float minSeverDuration = 4f;
        internal static float maxSeverDuration = 7f;
        internal static float minTorque = 1.5f;
        internal static float maxTorque = 4f;
        internal static float strongDripInterval = 0.7f;
        internal static float sliceRadius = 1.6f;
        internal static float postureMinStrength = 0.3f;
        internal static float postureMaxStrength = 1f;
        internal static float shakeSpeed = 17f;
        internal static float shakeAmplitude = 4f;
        internal static float flinchDuration = 1.4f;
        internal static float brainSeizureChance = 0.7f;
        internal static float throatCrawlFactor = 0.5f;
        internal static float baseHealth = 0.45f;
        internal static float minHealth = 0.3f;
        internal static float minSpasmDelay = 0.08f;
        internal static float maxSpasmDelay = 0.3f;
        internal static float HeartMinDelay = 4f;
        internal static float HeartMaxDelay = 7f;
        internal static float recentHitWindow = 2f;
        internal static int minHiddenRenderers = 2;
        internal static float recentSliceWindow = 1f;
        internal static float maxTurnAngle = 35f;
        internal static float turnSpeed = 1.2f;
        internal static float crawlFacingAngle = 110f;
        internal static float crawlSpeed = 2.5f;
        /// <summary>Throes progress at which a living creature's backward crawl ends.</summary>
        internal static float crawlEnd = 0.7f;
        internal static float heldCrawlSpeedScale = 0.5f;
        internal static float crawlLift = 0.04f;
        /// <summary>Backward crawl speed in m/s used when the clip gives no root motion.</summary>
        internal static float CrawlDriveSpeed = 0.35f;
        internal static float DriveGain = 0.15f;
        internal static float DriveDownForce = 4f;
        internal static bool ArmsEnabled = true;
        internal static float awayDistance = 12f;
        internal static float weaponDistance = 3f;
        internal static float weaponChance = 0.6f;
        internal static float weaponGripRadius = 0.14f;
        internal static float weaponGripAngle = 70f;
        internal static float armReachWeight = 0.5f;
        internal static float armReachOffset = -0.02f;
        internal static float armLiftHeight = 0.1f;
        internal static float armBendWeight = 0.5f;
        internal static float armSpringScale = 1.1f;
        internal static float elbowWeight = 0.5f;
        internal static float shoulderOffset = 0.22f;
        internal static float wristWeight = 0.5f;
        internal static float handRaise = 0.2f;
        internal static float handForward = 0.2f;
        internal static float armStiffness = 14f;
        internal static float armLength = 0.26f;
        internal static float foreArmLength = 0.14f;
        internal static float maxElbowAngle = 140f;
        internal static float armDamping = 16f;
        internal static float armSwingAngle = 60f;
        internal static float armSlerpWeight = 0.6f;
        internal static float armStrength = 1f;
        // Throe.Reaching.cs reads these through this., so they are instance fields.
        internal float TurnGain = 0.015f;
        internal float MaxTurnSpeed = 0.8f;
        internal float EvadeBias = 50f;
        internal float GrabDistance = 0.1f;
        internal float ReachTimeout = 4f;
        internal float FloorClearance = 0.3f;
        internal float ReachForward = 0.45f;
        internal float ReachSide = 0.15f;
        internal float RestSide = 0.22f;
        internal float ReachTime = 0.5f;
        internal float PullBeat = 0.8f;
        internal float ReleasePlant = 0.15f;
        internal float RestChance = 0.2f;
        internal float ReachArc = 0.08f;
        internal float PullDepth = 0.15f;
        internal float LegDriveWeight = 0.5f;
        internal float DragSpring = 60f;
        internal float DragDamp = 8f;
        internal float DragMax = 25f;
        internal float PushStrength = 0.5f;
        internal float YawPreserve = 0.25f;
        internal float LegPushShare = 0.5f;
        internal float Lift = 6f;
        internal static float graceDelay = 1.2f;
        internal static float GraceTime = 1.2f;
        /// <summary>Impact speed in m/s below which a blow that is not a spell cannot end the throes.</summary>
        internal static float MinSwingSpeed = 3f;
        internal static string forcedClip = null;
        internal static float PullForce = 1.3f;
        internal static float severedDuration = 1.1f;
        internal static float pullInterval = 0.25f;
        internal static float pullReachRatio = 0.52f;
        internal static float pullMinProgress = 0.4f;
        internal static float BrokenMaxProgress = 0.5f;
        internal static float brokenMinProgress = 0.55f;
        internal static float reviveDelay = 10f;
        internal static bool allowRevive = true;
        internal static float StandingThreshold = 1.15f;
        internal static float LayingThreshold = 0.65f;
        internal static float clipStallGrace = 1.5f;
        internal static float standBlend = 0.5f;
        internal static float PullScale = 0.15f;
        internal static float pullCooldown = 2f;
        internal static float ReviveProgressThreshold = 0.8f;
        internal static float strideHeight = 0.12f;
        internal static float TorsoForceScale = 0.45f;
        internal static bool UseBlendAnim = true;
        internal static float hipLift = 0.2f;
        internal static float hipDrop = 0.2f;
        internal static float hipTurnAngle = 90f;
        internal static float hipTiltAngle = 25f;
        internal static float BellyLegScale = 0.2f;
        internal static float BellyTorsoScale = 0.8f;
        internal static float bellyOffset = 0.16f;
        internal static float bellyWidth = 0.28f;
        internal static float BellyArmScale = 0.7f;
        internal static float RollForceScale = 0.4f;
        internal static float RollDuration = 1.2f;
        /// <summary>Target spin in rad/s about the body axis while rolling, and its largest change per second.</summary>
        internal static float RollSpinSpeed = 3f;
        internal static float RollMaxStep = 10f;
        internal static float RollAngleScale = 1f;
        internal static float groundBlend = 0.6f;
        internal static float groundOffset = 0.3f;
        internal static float groundProbe = 0.42f;
        internal static float GroundHeightThreshold = 0.6f;
        /// <summary>Torso height above the ground past which the pin forces weaken.</summary>
        internal static float LiftHeight = 0.4f;
        internal static float CrawlLiftHeight = 0.55f;
        internal static float TorsoClearance = 0.16f;
        internal static float SpineClearance = 0.18f;
        internal static float HeadClearance = 0.2f;
        internal static float TorsoSupportClearance = 0.22f;
        /// <summary>Downward pull in m/s² per metre above the clearance, and its caps.</summary>
        internal static float PullStiffness = 120f;
        internal static float PullLimit = 20f;
        internal static float DefaultPullLimit = 30f;
        internal static float ForceDelay = 0.35f;
        internal static float forceRamp = 0.3f;
        internal static float heightRatioScale = 1f;
        internal static bool UseHeightRatio = true;
        internal static float MinThrowTime = 0f;
        internal static float throwScale = 1f;
        internal static float RollOverChance = 0.55f;
        internal static float injuryScale = 1.1f;
        internal static float GripSpring = 4.5f;
        internal static float GripDamping = 20f;
        internal static float GripMaxAccel = 12f;
        /// <summary>Seconds between attempts to clamp a leg stump, and how long a clamp is held.</summary>
        internal static float GripInterval = 6f;
        internal static float GripHoldTime = 3f;
        internal static float gripHoldRatio = 0.72f;
        internal static float gripReleaseRatio = 0.85f;
        internal static float armSpreadBlend = 0.4f;
        internal static float ArmSpreadAngle = 20f;
        internal static float SpreadFactor = 0.35f;
        internal static float spreadOffset = 0.14f;
        /// <summary>
        /// These static collections are shared by all instances and live for the whole session, not
        /// one creature's death.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> ClipCache = new Dictionary<string, AnimationClip>();
        private static readonly RaycastHit[] GroundHits = new RaycastHit[8];
        /// <summary>
        /// The animator names are hashed once when the type loads, so later lookups need no string
        /// hashing.
        /// </summary>
        private static readonly int SpeedParamHash = Animator.StringToHash("Injured");
        private static readonly int BreathHash = Animator.StringToHash("heavybreath");
        private static readonly int LocomotionHash = Animator.StringToHash("muffled");
        private static int FullBodyLayer = -2;
        private static readonly int PlayStateHash = Animator.StringToHash("FullBody.Dynamic Loop");
        private static readonly int ClipModeHash = Animator.StringToHash("DynamicOneShot");
        /// <summary>
        /// CheckStanding stops calling RetakeAnimation once RetakeCount reaches this value.
        /// </summary>
        internal static int MaxRetakes = 4;
        internal static float bleedScaleBlunt = 1f;
        internal static float BluntBleedScale = 2f;
        internal static float BleedScaleBlood = 0.5f;
        private static int LayerMaskCache = -1;
        internal static float SwingAmount = 0.035f;
        internal static float ReachDistance = 0.07f;
        internal static float ForceMultiplier = 0.95f;
        internal static float GripBlendSpeed = 1.6f;
        internal static float WoundHoldChance = 0.6f;
        internal static float LimbStrengthRatio = 2.5f;
        internal static float TorsoDistance = 0.26f;
        /// <summary>
        /// EyeCloseRoutine closes the eyes over twice this value. EyeClipDurationRoutine waits
        /// twice this plus 0.2 s, so 0.9 gives 1.8 s and 2.0 s.
        /// </summary>
        internal static float CloseEyesDuration = 0.9f;
        /// <summary>Chances that the eyes droop instead of closing, for head causes and for the others.</summary>
        internal static float BrainDroopChance = 0.5f;
        internal static float DroopChance = 0.25f;
        /// <summary>Range of the droop amount, the closeScale given to EyeCloseRoutine.</summary>
        internal static float DroopMin = 0.45f;
        internal static float DroopMax = 0.8f;
        /// <summary>
        /// Creatures whose eyes are being closed. EyeCloseRoutine checks membership every frame, so
        /// removing a creature from this set stops its routine.
        /// </summary>
        private static readonly HashSet<Creature> closedEyes = new HashSet<Creature>();
        internal static float tonicStart = 0.33f;
        internal static float tonicEnd = 0.83f;
        internal static float spasmBlendIn = 0.3f;
        internal static float spasmBlendOut = 0.55f;
        internal static float spasmMinGap = 0.12f;
        internal static float spasmMaxGap = 0.25f;
        internal static float spasmMaxFrequency = 9f;
        internal static float spasmMinFrequency = 5f;
        internal static float twitchMinForce = 3.5f;
        internal static float twitchMaxForce = 6f;
        internal static float twitchDecay = 0.75f;
        internal static float TwitchDuration = 2f;
        /// <summary>Chance that a leg re-roll is a kick.</summary>
        internal static float KickChance = 0.25f;
        internal static float PossumStrengthScale = 0.05f;
        internal static float throesFade = 0.85f;
        internal static float throesRampTime = 1.5f;
        /// <summary>Last share of the throes over which their strength fades out.</summary>
        internal static float FadeFraction = 0.2f;
        internal static float AssistLeadIn = 0.15f;
        /// <summary>Multiplier of the bone layering in LateTick; 0 turns it off.</summary>
        internal static float ThroesIntensity = 1f;
        internal static float TonicStrengthScale = 0.5f;
        internal static float GrabbedForceScale = 0.4f;
        /// <summary>Horizontal drag in metres of a held body that ends its throes.</summary>
        internal static float DragReleaseDistance = 1.5f;
        internal static float jitterAmount = 0.005f;
        internal static float jitterFrequency = 7f;
        internal static float JitterScale = 0.6f;
        internal static float groanInterval = 2f;
        internal static float squeezedSpurtScale = 0.3f;
        internal static float groanAngle = 110f;
        internal static float StumpBleedScale = 1.5f;
        internal static float PinnedForceScale = 0.05f;
        internal static float stumpBleedMin = 0.6f;
        internal static float RegripChance = 0.5f;
        internal static float gurgleVolume = 0.35f;
        internal static float breathVolume = 0.8f;
        internal static float PainBreathVolume = 0.8f;
        internal static float MoanVolume = 0.7f;
        internal static float snoreVolume = 0.75f;
        /// <summary>
        /// PlayGurgle drops a light gurgle during the throes if it would end less than this many
        /// seconds before GetEndTime.
        /// </summary>
        internal static float gurgleEndMargin = 0.4f;
        internal static float cryVolume = 0.55f;
        /// <summary>Seconds into settling at which heart and lung causes hush and a choking cause first gurgles.</summary>
        internal static float ChokeThreshold = 1f;
        /// <summary>Ratio of progress to FallProgressA past which lung gurgles come 1.3 times further apart.</summary>
        internal static float LungBreathThreshold = 0.6f;
        /// <summary>Chance that a cry of a living fall is a hit cry.</summary>
        internal static float LivingHitChance = 0.45f;
        internal static float JawOpenWeight = 0.35f;
        internal static float JawRestWeight = 0.15f;
        /// <summary>Jaw weight change per second.</summary>
        internal static float JawSpeed = 1.2f;
        /// <summary>Seconds after a sever during which the jaw still moves.</summary>
        internal static float FinishedJawWindow = 3f;
        /// <summary>Gaze dot above which the player counts as looking at a possum.</summary>
        internal static float PossumViewDot = 0.8f;
        internal static float PossumStartDistance = 4f;
        internal static float PossumKeepDistance = 6f;
        /// <summary>Throes progress after which no possum starts.</summary>
        internal static float PossumMaxProgress = 0.6f;
        /// <summary>Seconds the player may look away before a possum moves again.</summary>
        internal static float PossumWaitTime = 3f;
        /// <summary>Seconds during which a stab is traced again as it goes deeper, and the depth step in metres.</summary>
        internal static float StabWindow = 1.5f;
        internal static float StabDepthStep = 0.02f;

        /// <summary>
        /// Holds a creature for a projection callback and sets updateReveal only for a positive
        /// amount with a creature still set. A zero or negative amount changes nothing.
        /// </summary>
        private sealed class EyeRevealer
        {
            public Creature creature;

            internal void OnProjectionCompleted(float amount)
            {
                if (amount > 0f && creature != null)
                {
                    creature.updateReveal = true;
                }
            }
        }

        /// <summary>
        /// Hand-written iterator for a coroutine. State 0 is the first call, 1 is a resume, -1 is
        /// while running and -2 is after Dispose. Each step sets every eye's close amount and then
        /// yields null, so it runs once per frame. It ends when the creature is gone, inactive or
        /// removed from closedEyes, or when the close is complete.
        /// </summary>
        private sealed class EyeCloseRoutine : IEnumerator<object>
        {
            private int state;
            private object current;
            public Creature creature;
            public float closeScale;
            private float startTime;
            private float duration;

            public EyeCloseRoutine(int state)
            {
                this.state = state;
            }

            public object Current
            {
                get { return current; }
            }

            public void Dispose()
            {
                state = -2;
            }

            public bool MoveNext()
            {
                // The first call records the start time and duration and then falls through, so
                // the first frame already applies a close of zero.
                if (state == 0)
                {
                    startTime = Time.time;
                    // The close runs over twice CloseEyesDuration: 0.9 gives 1.8 s.
                    duration = CloseEyesDuration * 2f;
                }
                else if (state != 1)
                {
                    return false;
                }
                state = -1;
                // Removing the creature from closedEyes stops this routine on its next frame.
                if (creature == null || !creature.gameObject.activeInHierarchy || !closedEyes.Contains(creature))
                {
                    return false;
                }
                // SmoothStep eases the close in and out, and progress is clamped to 0 to 1. With
                // closeScale 0.6, 0.9 s into a 1.8 s close gives 0.5 and a close amount of 0.3,
                // and the final amount equals closeScale.
                float progress = Mathf.SmoothStep(0f, 1f, (Time.time - startTime) / duration);
                foreach (CreatureEye eye in creature.allEyes)
                {
                    if (eye != null)
                    {
                        eye.closeAmount = closeScale * progress;
                        eye.SetClose();
                    }
                }
                if (progress >= 1f)
                {
                    return false;
                }
                current = null;
                state = 1;
                return true;
            }

            public void Reset()
            {
                // Restarting is not supported, so a new routine must be built for each close.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Two-step iterator: it waits, then writes targetDuration into eyeClip.duration and ends.
        /// Dispose before the wait ends means the duration is never written.
        /// </summary>
        private sealed class EyeClipDurationRoutine : IEnumerator<object>
        {
            private int state;
            private object current;
            public CreatureData.EyeClip eyeClip;
            public float targetDuration;

            public EyeClipDurationRoutine(int state)
            {
                this.state = state;
            }

            public object Current
            {
                get { return current; }
            }

            public void Dispose()
            {
                state = -2;
            }

            public bool MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Waits 0.2 s longer than EyeCloseRoutine's close, which is 2.0 s with the
                        // default 0.9, so the eye clip is changed only after the close has
                        // finished.
                        current = new WaitForSeconds(CloseEyesDuration * 2f + 0.2f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        eyeClip.duration = targetDuration;
                        return false;
                }
                return false;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Each call returns a fresh loop that starts at state 0 and is bound to this Throe, ready
        /// to be started as a coroutine.
        /// </summary>
        private IEnumerator CreateThroeLoopRoutine()
        {
            return new ThroeLoopRoutine(0) { owner = this };
        }

        /// <summary>
        /// Runs once at the end of every frame while the owner is in the Throes phase with
        /// IsThroesActive set. It reuses one WaitForEndOfFrame for every yield. When either
        /// condition fails, or the creature is gone, the loop clears HasAnnounced and ends.
        /// </summary>
        private sealed class ThroeLoopRoutine : IEnumerator<object>
        {
            private int state;
            private object current;
            public Throe owner;
            private WaitForEndOfFrame endOfFrame;

            public ThroeLoopRoutine(int state)
            {
                this.state = state;
            }

            public object Current
            {
                get { return current; }
            }

            public void Dispose()
            {
                endOfFrame = null;
                state = -2;
            }

            public bool MoveNext()
            {
                Throe throe = owner;
                if (state == 0)
                {
                    // The first step only creates the wait object and does not call CheckStanding,
                    // so the first check happens one frame later.
                    state = -1;
                    endOfFrame = new WaitForEndOfFrame();
                }
                else if (state == 1)
                {
                    state = -1;
                    // This check runs before CheckStanding, which reads creature.name, so a null
                    // creature ends the loop before anything uses it.
                    if (throe.phase != Phase.Throes || !throe.IsThroesActive || throe.creature == null)
                    {
                        throe.HasAnnounced = false;
                        return false;
                    }
                    CheckStanding(throe);
                }
                else
                {
                    return false;
                }
                if (throe.phase == Phase.Throes && throe.IsThroesActive)
                {
                    current = endOfFrame;
                    state = 1;
                    return true;
                }
                throe.HasAnnounced = false;
                return false;
            }

            /// <summary>
            /// Watches the full-body clip while the body is not kinematic. A KinematicStartTime of
            /// zero or more skips the whole check. The clip counts as playing only once PinTimer
            /// has passed.
            /// </summary>
            private static void CheckStanding(Throe throe)
            {
                if (throe.KinematicStartTime >= 0f)
                {
                    return;
                }
                float now = Time.time;
                bool playing = now >= throe.PinTimer && throe.IsFullBodyPlaying();
                // While LastPullTime is negative, the clip is still being brought up. Once it is
                // set, the later branch only watches for standing.
                if (throe.LastPullTime < 0f)
                {
                    // A stalled clip after PinTimer is retaken as long as RetakeCount is below
                    // MaxRetakes. Without that limit, a clip that never plays would be retaken
                    // every frame.
                    if (!playing && now >= throe.PinTimer && throe.RetakeCount < MaxRetakes && throe.IsClipStalled())
                    {
                        throe.RetakeAnimation();
                    }
                    // Waits until the clip plays or clipStallGrace has passed since PinTimer. With
                    // PinTimer 5 and a grace of 1.5, a silent clip is still waited on at 6.0 and
                    // handled at 6.6.
                    if (playing || !(now <= throe.PinTimer + clipStallGrace))
                    {
                        // The body is aligned to the hips before the standing test, and a standing
                        // rig is recorded in PendingState with the animator state.
                        throe.AlignBodyToHips();
                        if (throe.IsStanding())
                        {
                            throe.PendingState = "rig standing " + throe.DescribeAnimatorState();
                        }
                        else
                        {
                            if (!playing)
                            {
                                ModLogger.LogDebug("clip slow " + throe.creature.name + " " + throe.DescribeAnimatorState());
                            }
                            // Setting LastPullTime moves later frames to the standing-only branch.
                            // If no clip was playing, a "clip slow" debug line is logged first.
                            throe.LastPullTime = now;
                        }
                    }
                }
                else if (playing && throe.IsStanding())
                {
                    // After the pull has started, a rig that stands while the clip plays is
                    // recorded with its head height, rolling flag, back-fall flag and animator
                    // state.
                    throe.PendingState = "rig standing head=" + throe.heightAboveGround.ToString("0.00") + " rolling=" + throe.isRolling.ToString() + " supine=" + throe.IsBackFall.ToString() + " " + throe.DescribeAnimatorState();
                }
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }

        private struct GripTarget
        {
            public ShrinkingDecal part;
            public Vector3 offset;
        }

        private enum Goal
        {
            None,
            Away,
            Weapon
        }

        private enum Grip
        {
            None,
            Torso,
            Throat,
            Head,
            ArmL,
            ArmR,
            LegL,
            LegR
        }

        /// <summary>
        /// ThroeLoopRoutine keeps running only in Throes, and PlayGurgle applies its end-margin
        /// check only in that phase.
        /// </summary>
        private enum Phase
        {
            Settling,
            Throes,
            Done
        }

        private enum Posture
        {
            None,
            Extensor,
            Flexor,
            Fencing,
            Tetany
        }

        private enum Stroke
        {
            Tucked,
            Reach,
            Planted,
            Pull
        }

        private struct PoseEntry
        {
            public string clipName;
            public float endProgress;
            public float speed;
            public bool startsRoll;
        }
    }

    /// <summary>
    /// Copies the fields of a collision that are needed to build a damage instance later, so the
    /// original CollisionInstance does not have to be kept. Reference fields still point to the
    /// same objects.
    /// </summary>
    internal struct CollisionSnapshot
    {
        public ColliderGroup sourceGroup;
        public SpellCaster casterHand;
        public ColliderGroup targetGroup;
        public RagdollPart hitPart;
        public DamageType damageType;
        public Vector3 impactVelocity;
        public Vector3 contactPoint;
        public Vector3 contactNormal;

        internal static CollisionSnapshot FromCollision(CollisionInstance collision)
        {
            // A null collision gives a snapshot whose only value is Energy damage, with null
            // references and zero vectors.
            if (collision == null)
            {
                return new CollisionSnapshot { damageType = DamageType.Energy };
            }
            CollisionSnapshot snapshot = default(CollisionSnapshot);
            snapshot.sourceGroup = collision.sourceColliderGroup;
            snapshot.casterHand = collision.casterHand;
            snapshot.targetGroup = collision.targetColliderGroup;
            snapshot.hitPart = collision.damageStruct.hitRagdollPart;
            snapshot.damageType = collision.damageStruct.damageType;
            snapshot.impactVelocity = collision.impactVelocity;
            snapshot.contactPoint = collision.contactPoint;
            snapshot.contactNormal = collision.contactNormal;
            return snapshot;
        }

        /// <summary>
        /// Builds the collision with infinite damage.
        /// </summary>
        internal CollisionInstance ToDamageStruct(Creature target)
        {
            return Build(target, float.PositiveInfinity);
        }

        /// <summary>
        /// Builds a zero-damage collision. Skewer penetration is set only for Slash and Pierce, and
        /// every other type is left at the struct's default penetration.
        /// </summary>
        internal CollisionInstance ToPenetratingDamage(Creature target)
        {
            CollisionInstance collision = Build(target, 0f);
            if (damageType == DamageType.Slash || damageType == DamageType.Pierce)
            {
                collision.damageStruct.penetration = DamageStruct.Penetration.Skewer;
            }
            return collision;
        }

        /// <summary>
        /// Unknown damage becomes Energy, so the DamageStruct always has a concrete type. Both
        /// material arguments are null, and the source group, caster hand and contact vectors are
        /// copied as they are.
        /// </summary>
        private CollisionInstance Build(Creature target, float damage)
        {
            CollisionInstance collision = new CollisionInstance(new DamageStruct(damageType == DamageType.Unknown ? DamageType.Energy : damageType, damage), (MaterialData)null, (MaterialData)null)
            {
                sourceColliderGroup = sourceGroup,
                casterHand = casterHand,
                impactVelocity = impactVelocity,
                contactPoint = contactPoint,
                contactNormal = contactNormal
            };
            // The hit part is attached only when it still exists and is not sliced, so a limb cut
            // off since the snapshot was taken is not hit again.
            bool partIntact = hitPart != null && !hitPart.isSliced;
            if (partIntact)
            {
                collision.damageStruct.hitRagdollPart = hitPart;
            }
            // The target collider group is set only when the part is intact, the group is set, and
            // the target has a non-null lastInteractionCreature. Otherwise the field keeps its
            // default value from the constructor.
            if (partIntact && targetGroup != null && target != null && target.lastInteractionCreature != null)
            {
                collision.targetColliderGroup = targetGroup;
            }
            return collision;
        }
    }
}
