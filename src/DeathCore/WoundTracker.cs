/*
 * Tracks creatures that are badly hurt but still alive, one WoundTracker per creature in the
 * static ActiveWounds list, and plays out their injuries over time. Hit handlers call the static
 * entry points (AddBleed, SetLegDamage, SetArmDead, AddRibBreak, TryNosebleed and others), and
 * each one finds or creates the creature's tracker and changes its state. Three static updaters
 * are meant to be driven from outside: UpdateWounded runs Tick, UpdateLimpAll bends the limping
 * leg's bones, and UpdatePressAndMouth sets the wound-holding hand and the jaw. Tick drains blood
 * from every bleed and sets pallor, slowdown, breathing, cries, buckling, mood and retreat. It
 * ends the wound when the creature dies, despawns, bleeds out or enters death throes, and EndWound
 * then undoes every modifier the tracker put on the creature.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ThunderRoad;

namespace DeathCore
{
    // Tracks a living creature that has taken serious damage: its bleeds,
    // blood loss, pallor, limp, dead arms, mood and the sounds it makes.
    internal sealed class WoundTracker
    {
        /// <summary>
        /// The creature this tracker belongs to; Find and RemoveWound match trackers by this
        /// reference.
        /// </summary>
        private readonly ThunderRoad.Creature creature;

        /// <summary>
        /// Blood lost so far, on the same scale as the thresholds below: pallor starts at
        /// paleStartBlood, hard breathing and slowdown at bloodLossThreshold, reeling at reelBlood,
        /// and collapse at collapseBlood.
        /// </summary>
        private float bloodLoss;

        /// <summary>
        /// Set once by EndWound. It makes IsActive false, so every later update skips this tracker
        /// and EndWound itself runs only once.
        /// </summary>
        private bool ended;

        private float nextLogTime;

        private bool wasUnconscious;

        private bool loggedBreathing;

        private bool loggedLimp;

        /// <summary>
        /// The last pallor level logged, in tenths, so a pale log line is written only when the
        /// level crosses into a new tenth.
        /// </summary>
        private int lastPaleTenth;

        /// <summary>
        /// True once a speed modifier has been put on the locomotion. From then on UpdateSpeed
        /// keeps reapplying it, and EndWound removes it.
        /// </summary>
        private bool speedModified;

        /// <summary>
        /// True while this tracker has set brain.isManuallyControlled for a non-Fight mood.
        /// </summary>
        private bool manualControl;

        /// <summary>
        /// Set when a dead arm's pin force has been lowered, so EndWound knows to reset the pins.
        /// </summary>
        private bool armPinChanged;

        /// <summary>
        /// True while this tracker is in ragdoll.forcePhysic. It keeps HoldPhysics from adding
        /// twice and tells EndWound to remove it.
        /// </summary>
        private bool physicsForced;

        private float nextDripTime;

        private float nextBeatTime;

        private float nextBuckleTime;

        private float nextReelTime;

        private float nextBreathTime;

        private float nextPaleTime;

        /// <summary>
        /// The pallor amount last applied to the skin, from 0 up to maxPaleness.
        /// </summary>
        private float paleness;

        private bool colorSaved;

        /// <summary>
        /// The skin color read before the first pallor change. RestorePale puts it back.
        /// </summary>
        private UnityEngine.Color originalColor;

        /// <summary>
        /// The transform the pressing hand's IK follows. It is parented to the wounded bone so it
        /// moves with the body.
        /// </summary>
        private UnityEngine.Transform pressAnchor;

        private int dripCount;

        private int breathCount;

        private int snoreCount;

        private int whimperCount;

        /// <summary>
        /// The current behavior. The default value 0 is Fight.
        /// </summary>
        private Mood mood;

        private float backOffUntil;

        private float moodSince;

        private UnityEngine.Vector3 moveGoal;

        private bool hasGoal;

        private float nextBackOffTime;

        /// <summary>
        /// Extra shock from recent injuries. Each adder caps it at 0.4, and Tick eases it back
        /// toward 0 at 0.05 per second, so a full 0.4 fades in 8 seconds.
        /// </summary>
        private float shock;

        private float nextSnoreTime;

        private float nextWhimperTime;

        private UnityEngine.AudioSource breathSource;

        private float noseStart;

        private float nextNoseDrip;

        /// <summary>
        /// Which cheek the nose stains go to: -1, 0 or 1. At 0, AddFaceStain alternates sides
        /// instead.
        /// </summary>
        private int noseSide;

        private int noseDripCount;

        private bool lungCollapsed;

        private float nextCoughTime;

        private int coughCount;

        private int faceStainCount;

        private float nextJawDrip;

        private ThunderRoad.BrainModuleSpeak speakModule;

        private int beatCount;

        private int buckleCount;

        private int bloodMarkCount;

        /// <summary>
        /// The bad foot's distance ahead of the root along the direction of travel, from the
        /// previous limp update. A smaller value now means the foot is moving back, so it is
        /// planted.
        /// </summary>
        private float lastFootProgress;

        /// <summary>
        /// Blends from 0 while the bad leg swings to 1 while it carries weight.
        /// </summary>
        private float limpPhase;

        private float limpStrength;

        /// <summary>
        /// Set when a leg gives way. UpdateLegDown then keeps the creature from standing for as
        /// long as the wound is tracked, because nothing in this class clears it.
        /// </summary>
        private bool legDown;

        private float nextLegCryTime;

        private int legDownCount;

        /// <summary>
        /// The time after which a cry that is blocked by speech is dropped instead of retried.
        /// </summary>
        private float cryDeadline;

        /// <summary>
        /// Chooses the dialog in UpdateCry: 3 plays the long death line, 5 the muffled line, and
        /// any other value the hit line.
        /// </summary>
        private int cryKind;

        private int cryCount;

        private float nextRibPainTime;

        private int ribPainCount;

        private int ribBreakCount;

        private float groggyDuration;

        private bool eyesClosed;

        /// <summary>
        /// Bleeds are never removed, only set to a rate of zero, so the indices stored in
        /// pressIndex stay valid.
        /// </summary>
        private readonly List<BleedWound> bleeds = new List<BleedWound>();

        /// <summary>
        /// Index 0 is the left side and index 1 the right, as everywhere else in this class.
        /// </summary>
        private readonly bool[] armDead = new bool[2];

        /// <summary>
        /// Damage per leg, left then right. SetLegDamage replaces these values rather than adding
        /// to them, and LimpLeg compares them to the cripple threshold.
        /// </summary>
        private readonly float[] legDamage = new float[2];

        /// <summary>
        /// Compared as a string in EndWound: "dying" and "killed" keep the eyes shut, and "mod off"
        /// restores the skin color.
        /// </summary>
        private string endReason = "gone";

        /// <summary>
        /// Stays at -1 until the first Tick stamps the start time used in logs.
        /// </summary>
        private float startTime = -1f;

        private float lastWalkSpeed = 1f;

        private float lastRunSpeed = 1f;

        /// <summary>
        /// The hand that holds the wound (0 left, 1 right), or -1 when no hand is pressing.
        /// </summary>
        private int pressHand = -1;

        /// <summary>
        /// The index into bleeds of the wound being pressed. BleedFactor reduces only this one
        /// bleed.
        /// </summary>
        private int pressIndex = -1;

        /// <summary>
        /// Picked once for each creature between painToleranceMin and painToleranceMax. UpdateMood
        /// divides ShockLevel by it, so a creature with 1.2 needs 0.96 shock to reach a fear of
        /// 0.8, while one with 0.85 needs only 0.68.
        /// </summary>
        private readonly float painTolerance = UnityEngine.Random.Range(painToleranceMin, painToleranceMax);

        /// <summary>
        /// The time the nosebleed ends; -1 means it has never started.
        /// </summary>
        private float noseBleedUntil = -1f;

        private float jawSpasmUntil = -1f;

        /// <summary>
        /// A list shared by every call to Throe.SpawnRevealStain for this creature, so its stains
        /// build up on the same controllers.
        /// </summary>
        private readonly List<ThunderRoad.Reveal.RevealMaterialController> revealControllers = new List<ThunderRoad.Reveal.RevealMaterialController>();

        /// <summary>
        /// The leg that gave way or is about to, or -1. Once it is set, UpdateLegDown runs on every
        /// conscious tick.
        /// </summary>
        private int downLeg = -1;

        /// <summary>
        /// The time a scheduled give-way happens; -1 means none is pending.
        /// </summary>
        private float legGiveWayTime = -1f;

        /// <summary>
        /// The time the pending cry plays; -1 means no cry is pending.
        /// </summary>
        private float cryTime = -1f;

        /// <summary>
        /// The time a scheduled lung puncture starts; -1 means none is scheduled.
        /// </summary>
        private float punctureTime = -1f;

        /// <summary>
        /// The end of the groggy recovery after waking; -1 means the creature is not groggy.
        /// </summary>
        private float groggyUntil = -1f;

        /// <summary>
        /// Every tracked creature. GetOrCreate keeps at most one entry for each creature, and
        /// UpdateWounded removes entries whose Tick returns false.
        /// </summary>
        internal static readonly List<WoundTracker> ActiveWounds = new List<WoundTracker>();

        /// <summary>
        /// Blood loss at which Tick calls BleedOut. It is also the full scale for ShockLevel and
        /// pallor.
        /// </summary>
        internal static float collapseBlood = 0.5f;

        /// <summary>
        /// Blood loss at which speed drops and hard breathing starts.
        /// </summary>
        internal static float bloodLossThreshold = 0.25f;

        internal static float reelBlood = 0.4f;

        /// <summary>
        /// Blood loss at which the skin starts to grey. Pallor reaches maxPaleness at
        /// collapseBlood.
        /// </summary>
        internal static float paleStartBlood = 0.12f;

        internal static float maxPaleness = 0.5f;

        /// <summary>
        /// The share of a non-artery bleed's rate lost per second; arteries do not clot.
        /// </summary>
        internal static float bleedClotRate = 0.004f;

        /// <summary>
        /// The bleed multiplier for a pressed wound that is not an artery. For example, a pressed
        /// rate of 0.01 counts as 0.0035.
        /// </summary>
        internal static float nonArteryBleedFactor = 0.35f;

        internal static float arteryBleedFactor = 0.75f;

        /// <summary>
        /// How far out along the wound's direction the pressing palm sits.
        /// </summary>
        internal static float pressOffset = 0.03f;

        /// <summary>
        /// The base seconds between drips, before UpdateBleeding scales it by how hard the wound
        /// bleeds.
        /// </summary>
        internal static float dripInterval = 0.8f;

        internal static float dripSize = 0.35f;

        /// <summary>
        /// A face hit starts a nosebleed when its damage reaches this value or its push level
        /// reaches nosebleedPushLevel, and only then within nosebleedChance.
        /// </summary>
        internal static float nosebleedDamage = 2.5f;

        internal static int nosebleedPushLevel = 2;

        internal static float nosebleedChance = 0.65f;

        /// <summary>
        /// The largest distance, in meters, between the hit point and HeadPoint that still counts
        /// as a nose hit.
        /// </summary>
        internal static float nosebleedRadius = 0.08f;

        /// <summary>
        /// The range of durations, in seconds, used for both nosebleeds and jaw bleeding.
        /// </summary>
        internal static float bleedDurationMin = 40f;

        internal static float bleedDurationMax = 90f;

        internal static float noseDripInterval = 1.6f;

        internal static float decalSize = 0.22f;

        internal static float faceStainOffset = 0.02f;

        internal static float faceStainSideStep = 0.008f;

        internal static float faceStainScale = 1.9f;

        internal static float coughIntervalMin = 5f;

        internal static float coughIntervalMax = 9f;

        internal static float coughDecalSize = 0.5f;

        /// <summary>
        /// The chance that a rib break schedules a lung puncture: the first value for the first
        /// break, the repeat value for later ones.
        /// </summary>
        internal static float punctureChanceFirst = 0.05f;

        internal static float punctureChanceRepeat = 0.12f;

        internal static float punctureDelayMin = 3f;

        internal static float punctureDelayMax = 30f;

        /// <summary>
        /// Sets the artery spurt interval: 60 / 130 is about 0.46 seconds, with 5% jitter.
        /// </summary>
        internal static float heartRateBpm = 130f;

        internal static float beatDecalSize = 0.9f;

        /// <summary>
        /// A limping creature buckles only when moving faster than this times limpWalkSpeed, which
        /// is 0.66 with the defaults.
        /// </summary>
        internal static float buckleSpeed = 1.2f;

        internal static float buckleIntervalMin = 4f;

        internal static float buckleIntervalMax = 8f;

        internal static float guardSpeed = 0.45f;

        /// <summary>
        /// Closer to the player than this, a guarding creature is caught and cowers. A fleeing one
        /// is caught only after fleeTime seconds in Flee.
        /// </summary>
        internal static float cowerDistance = 1.6f;

        internal static float fleeTime = 2.5f;

        /// <summary>
        /// The distance to each flee goal. guardRange is the distance to each goal for the other
        /// retreating moods.
        /// </summary>
        internal static float fleeDistance = 8f;

        internal static float guardRange = 2.5f;

        /// <summary>
        /// The speed factors for a crippled leg. The wounded pair below applies when the worse leg
        /// has reached half the cripple threshold.
        /// </summary>
        internal static float limpWalkSpeed = 0.55f;

        internal static float limpRunSpeed = 0.4f;

        internal static float woundedWalkSpeed = 0.8f;

        internal static float woundedRunSpeed = 0.7f;

        internal static float armAnimSpeed = 0.8f;

        /// <summary>
        /// The fear, which is ShockLevel divided by painTolerance, needed for BackOff.
        /// fearShockThreshold is the fear needed for Guard or Flee.
        /// </summary>
        internal static float backOffShockThreshold = 0.45f;

        internal static float fearShockThreshold = 0.8f;

        internal static float fleeSpeed = 1f;

        internal static float snoreInterval = 3.6f;

        internal static float painToleranceMin = 0.85f;

        internal static bool limpEnabled = true;

        internal static float limpForce = 7f;

        internal static float limpAngleForce = 0.6f;

        internal static float painToleranceMax = 1.2f;

        internal static float legGiveWayMin = 0.25f;

        internal static float legGiveWayMax = 0.7f;

        internal static float legDownMin = 2.5f;

        internal static float legDownMax = 5f;

        internal static float legCryChance = 0.5f;

        internal static float flinchLongChance = 0.3f;

        internal static float ribPainCooldown = 1.2f;

        /// <summary>
        /// The lowest factor that groggy recovery applies to movement speed. animSpeedMinFactor is
        /// the same for melee animation speed.
        /// </summary>
        internal static float limpMinFactor = 0.55f;

        internal static float animSpeedMinFactor = 0.7f;

        /// <summary>
        /// The range of eye droop passed to Throe.ApplyEyeDroop when the creature is knocked out.
        /// </summary>
        internal static float closeEyesMin = 0.2f;

        internal static float closeEyesMax = 0.55f;

        /// <summary>
        /// The breath interval runs from breathIntervalMax at bloodLossThreshold down to
        /// breathIntervalMin at collapseBlood.
        /// </summary>
        internal static float breathIntervalMax = 3.4f;

        internal static float breathIntervalMin = 1.4f;

        /// <summary>
        /// Scales the breath clip's envelope level into jaw weight in UpdateMouth.
        /// </summary>
        internal static float breathVolume = 0.7f;

        // Headings tried, in turn, when picking a point to move away to.
        private static readonly float[] goalTurns = new float[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f };

        /// <summary>
        /// The stagger effect used for rib pain and reeling. HeavyStaggerEffect below is used for
        /// buckling.
        /// </summary>
        private const ThunderRoad.BrainModuleHitReaction.PushBehaviour.Effect StaggerEffect = (ThunderRoad.BrainModuleHitReaction.PushBehaviour.Effect)2;

        private const ThunderRoad.BrainModuleHitReaction.PushBehaviour.Effect HeavyStaggerEffect = (ThunderRoad.BrainModuleHitReaction.PushBehaviour.Effect)3;

        /// <summary>
        /// The AI state that StepMove results are compared with to tell that a move attempt failed.
        /// </summary>
        private const ThunderRoad.AI.State MoveFailure = (ThunderRoad.AI.State)1;

        private const ThunderRoad.AudioMixerName BreathMixer = (ThunderRoad.AudioMixerName)4;

        /// <summary>
        /// Private, so trackers are created only through GetOrCreate, which also registers them.
        /// </summary>
        private WoundTracker(ThunderRoad.Creature target)
        {
            creature = target;
            // Holds off the first buckle for one second after the tracker is created.
            nextBuckleTime = UnityEngine.Time.time + 1f;
        }

        /// <summary>
        /// A linear search by creature reference. It returns null for a null target or an untracked
        /// creature and never creates a tracker.
        /// </summary>
        internal static WoundTracker Find(ThunderRoad.Creature target)
        {
            if (target == null) { return null; }
            foreach (WoundTracker wound in ActiveWounds)
            {
                if (wound.creature == target) { return wound; }
            }
            return null;
        }

        /// <summary>
        /// Every static entry point goes through this method, so the first injury reported for a
        /// creature registers it and later injuries add to the same state.
        /// </summary>
        private static WoundTracker GetOrCreate(ThunderRoad.Creature target)
        {
            WoundTracker wound = Find(target);
            if (wound != null) { return wound; }

            wound = new WoundTracker(target);
            ActiveWounds.Add(wound);
            return wound;
        }

        internal ThunderRoad.Creature Creature
        {
            get { return creature; }
        }

        internal float BloodLoss
        {
            get { return bloodLoss; }
        }

        internal bool IsPressing
        {
            // Holding a wound is marked by a hand index of 0 or more, not by the anchor.
            get { return pressHand >= 0; }
        }

        internal int PressHand
        {
            get { return pressHand; }
        }

        internal bool IsLimping
        {
            get { return LimpLeg >= 0; }
        }

        internal bool ManualControl
        {
            get { return manualControl; }
        }

        internal int BuckleCount
        {
            get { return buckleCount; }
        }

        /// <summary>
        /// Counts both the drips and the artery spurts that actually spawned.
        /// </summary>
        internal int DripAndBeatCount
        {
            get { return dripCount + beatCount; }
        }

        internal float PaleAmount
        {
            get { return paleness; }
        }

        internal bool IsArmDead(int side)
        {
            return armDead[side];
        }

        internal string MoodName
        {
            get { return mood.ToString(); }
        }

        internal int SnoreCount
        {
            get { return snoreCount; }
        }

        internal bool IsNoseBleeding
        {
            get { return noseBleedUntil > UnityEngine.Time.time; }
        }

        internal int CoughCount
        {
            get { return coughCount; }
        }

        internal int BreathCount
        {
            get { return breathCount; }
        }

        internal int FaceStainCount
        {
            get { return faceStainCount; }
        }

        internal bool LegsDown
        {
            get { return legDown; }
        }

        internal int LegDownCount
        {
            get { return legDownCount; }
        }

        internal int CryCount
        {
            get { return cryCount; }
        }

        internal int RibPainCount
        {
            get { return ribPainCount; }
        }

        internal bool IsLungCollapsed
        {
            // True only after a puncture has started and at least one rib has been broken.
            get { return lungCollapsed && ribBreakCount > 0; }
        }

        internal bool IsGroggy
        {
            get { return groggyUntil > UnityEngine.Time.time; }
        }

        internal bool EyesClosed
        {
            get { return eyesClosed; }
        }

        private float ShockLevel
        {
            get
            {
                // The sum of up to five parts: blood loss as a share of collapseBlood (0 to 1),
                // 0.2 for a limp, 0.3 for any dead arm, 0.15 for a Phase.FinalAlt break, and the
                // decaying shock (at most 0.4). For example, a blood loss of 0.25 with a limp and
                // 0.1 shock gives 0.5 + 0.2 + 0.1 = 0.8.
                return UnityEngine.Mathf.Clamp01(bloodLoss / collapseBlood) + (LimpLeg >= 0 ? 0.2f : 0f) + ((armDead[0] || armDead[1]) ? 0.3f : 0f) + (BoneBreakHandler.HasBreak(creature, Phase.FinalAlt, 0) ? 0.15f : 0f) + shock;
            }
        }

        internal static void AddShock(ThunderRoad.Creature target, float amount)
        {
            WoundTracker wound = GetOrCreate(target);
            // Capped at 0.4, like every shock increase in this class.
            wound.shock = UnityEngine.Mathf.Min(0.4f, wound.shock + amount);
        }

        internal static void CloseEyes(ThunderRoad.Creature target)
        {
            WoundTracker wound = GetOrCreate(target);
            // Snores are pushed 1.5 seconds out even when eye closing is off or the eyes are
            // already shut.
            wound.nextSnoreTime = UnityEngine.Time.time + 1.5f;
            if (!RealisticDeaths.Settings.CloseEyes || wound.eyesClosed) { return; }

            wound.eyesClosed = true;
            Throe.ApplyEyeDroop(target, UnityEngine.Random.Range(closeEyesMin, closeEyesMax));
        }

        internal static void TriggerCry(ThunderRoad.Creature target, int kind)
        {
            WoundTracker wound = GetOrCreate(target);
            wound.cryKind = kind;
            // With a 30% chance (flinchLongChance) the cry comes late, 0.8 to 1.8 seconds after
            // the hit; otherwise it comes almost at once, 0.05 to 0.25 seconds after.
            wound.cryTime = UnityEngine.Time.time + (UnityEngine.Random.value < flinchLongChance ? UnityEngine.Random.Range(0.8f, 1.8f) : UnityEngine.Random.Range(0.05f, 0.25f));
            // If the creature is speaking, UpdateCry retries the cry until this deadline and then
            // drops it.
            wound.cryDeadline = wound.cryTime + 2f;
        }

        internal static void ScheduleLegGiveWay(ThunderRoad.Creature target, int leg)
        {
            WoundTracker wound = GetOrCreate(target);
            // Ignored while a leg is already down or a give-way is already pending, so the first
            // scheduled leg wins.
            if (wound.legDown || wound.legGiveWayTime >= 0f) { return; }

            wound.downLeg = leg;
            wound.legGiveWayTime = UnityEngine.Time.time + UnityEngine.Random.Range(legGiveWayMin, legGiveWayMax);
        }

        /// <summary>
        /// Puts the leg down at once, skipping the delay, and blocks standing straight away. It
        /// counts a new fall even if the leg was already down.
        /// </summary>
        internal static void ForceLegGiveWay(ThunderRoad.Creature target, int leg)
        {
            WoundTracker wound = GetOrCreate(target);
            wound.downLeg = leg;
            wound.legGiveWayTime = -1f;
            wound.legDown = true;
            wound.legDownCount++;
            wound.nextLegCryTime = UnityEngine.Time.time + UnityEngine.Random.Range(legDownMin, legDownMax);

            if (target.brain != null)
            {
                target.brain.AddNoStandUpModifier(wound);
            }
        }

        internal static bool TryRibPain(ThunderRoad.Creature target, ThunderRoad.CollisionInstance collision)
        {
            WoundTracker wound = GetOrCreate(target);
            float now = UnityEngine.Time.time;

            // Rib pain is rate limited: a hit within ribPainCooldown (1.2 seconds) of the last
            // accepted one returns false and changes nothing.
            if (now < wound.nextRibPainTime) { return false; }
            wound.nextRibPainTime = now + ribPainCooldown;

            wound.shock = UnityEngine.Mathf.Min(0.4f, wound.shock + 0.15f);
            wound.ribPainCount++;

            wound.cryKind = 1;
            // A fast pain cry of kind 1, 0.03 to 0.12 seconds after the hit.
            wound.cryTime = now + UnityEngine.Random.Range(0.03f, 0.12f);
            wound.cryDeadline = wound.cryTime + 2f;
            ModLogger.LogDebug("rib pain " + target.name);

            // A creature that is already down gets the pain and the cry but no stagger.
            if (!wound.IsStanding) { return true; }
            try
            {
                // Pushes along the hit's velocity when it is not near zero, otherwise backward.
                // The vertical part is then removed so the stagger stays level.
                UnityEngine.Vector3 push = collision.impactVelocity.sqrMagnitude > 0.01f ? collision.impactVelocity : -target.transform.forward;

                push.y = 0f;
                target.ForceStagger(push.sqrMagnitude > 0.0001f ? push.normalized : -target.transform.forward, StaggerEffect, ThunderRoad.RagdollPart.Type.Torso);
            }
            catch (Exception error)
            {
                ModLogger.LogError("rib pain", error);
            }

            return true;
        }

        /// <summary>
        /// Returns the crippled leg, or -1 when neither leg has reached
        /// VitalHitHandler.LimbCrippleThreshold. When both legs have reached it, the greater damage
        /// wins, and an exact tie keeps the left leg, because the right one must be strictly
        /// greater.
        /// </summary>
        private int LimpLeg
        {
            get
            {
                // The worse of the two legs only - that is the one that drags.
                int leg = -1;
                for (int side = 0; side < 2; side++)
                {
                    if (legDamage[side] >= VitalHitHandler.LimbCrippleThreshold)
                    {
                        if (leg < 0 || legDamage[side] > legDamage[leg]) { leg = side; }
                    }
                }
                return leg;
            }
        }

        internal static void AddBleed(ThunderRoad.Creature target, ThunderRoad.RagdollPart part, UnityEngine.Vector3 point, UnityEngine.Vector3 direction, float rate, bool artery, CollisionSnapshot source)
        {
            // Zero or negative rates and missing parts are ignored without creating a tracker.
            if (rate <= 0f || part == null) { return; }

            WoundTracker wound = GetOrCreate(target);
            BleedWound bleed = default(BleedWound);

            bleed.Part = part;
            // The point and direction are kept in the part's local space, so drips and the
            // pressing hand follow the wound as the part moves.
            bleed.LocalPoint = part.transform.InverseTransformPoint(point);
            // A direction too short to normalize falls back to the part's forward axis.
            bleed.LocalDirection = part.transform.InverseTransformDirection(direction.sqrMagnitude > 0.0001f ? direction.normalized : part.transform.forward);
            bleed.Rate = rate;
            bleed.IsArtery = artery;
            bleed.Source = source;
            wound.bleeds.Add(bleed);
            // An artery adds 0.3 shock and any other bleed adds 0.1, capped at 0.4.
            wound.shock = UnityEngine.Mathf.Min(0.4f, wound.shock + (artery ? 0.3f : 0.1f));
            ModLogger.LogDebug("bleed " + target.name + " " + part.name + " rate=" + rate.ToString("0.0000") + (artery ? " artery" : "") + " total=" + wound.TotalBleedRate.ToString("0.0000"));
        }

        // A strike to the face: a nose bleed for a while.
        internal static void TryNosebleed(ThunderRoad.Creature target, ThunderRoad.CollisionInstance collision, UnityEngine.Vector3 hitPoint)
        {
            // Blood must be active, and there must be an unsliced head.
            if (!BloodActive || target.ragdoll == null || target.ragdoll.headPart == null || target.ragdoll.headPart.isSliced) { return; }

            // The hit must land within nosebleedRadius of the nose point, be strong enough by
            // damage or push level, and pass the nosebleedChance roll.
            if ((hitPoint - HeadPoint(target)).magnitude > nosebleedRadius || ((collision.damageStruct.damage < nosebleedDamage && collision.damageStruct.pushLevel < nosebleedPushLevel) || UnityEngine.Random.value > nosebleedChance)) { return; }
            WoundTracker wound = GetOrCreate(target);
            float now = UnityEngine.Time.time;

            // Start time, first drip and cheek side are reset only when no nosebleed is running. A
            // new hit during a running nosebleed only extends its end through the Max below.
            if (wound.noseBleedUntil < now)
            {
                wound.noseStart = now;
                wound.nextNoseDrip = now + 0.3f;
                // The integer overload of Random.Range excludes its upper bound, so this gives -1,
                // 0 or 1.
                wound.noseSide = UnityEngine.Random.Range(-1, 2);
            }
            wound.noseBleedUntil = UnityEngine.Mathf.Max(wound.noseBleedUntil, now + UnityEngine.Random.Range(bleedDurationMin, bleedDurationMax));
            wound.AddFaceStain(1f);
            ModLogger.LogDebug("nosebleed " + target.name + " for " + (wound.noseBleedUntil - now).ToString("0") + "s");
        }

        internal static void StartLungCollapse(ThunderRoad.Creature target)
        {
            // A dead or missing creature gets no lung collapse, and a second call while collapsed
            // does nothing.
            if (target == null || target.isKilled) { return; }
            WoundTracker wound = GetOrCreate(target);
            if (wound.lungCollapsed) { return; }

            wound.lungCollapsed = true;
            // The first cough comes 1.5 to 3 seconds after the collapse.
            wound.nextCoughTime = UnityEngine.Time.time + UnityEngine.Random.Range(1.5f, 3f);
            ModLogger.LogDebug("lung " + target.name);
        }

        /// <summary>
        /// The nose point: 3.5 cm above the mouth along the head's up axis and 1.2 cm forward along
        /// the gaze. It falls back to world up when centerEyes is missing.
        /// </summary>
        internal static UnityEngine.Vector3 HeadPoint(ThunderRoad.Creature target)
        {
            UnityEngine.Vector3 up = (target.centerEyes != null) ? target.centerEyes.up : UnityEngine.Vector3.up;

            return DeathRules.GetMouthPosition(target) + up * 0.035f + DeathRules.GetGazeDirection(target) * 0.012f;
        }

        // A face streak: a bead of blood down over the cheek, placed for the
        // direction ahead and the face's current turn.
        private void AddFaceStain(float strength)
        {
            // At most 8 face stains, a limit shared with mouth and cough stains through
            // faceStainCount.
            if (faceStainCount >= 8) { return; }

            UnityEngine.Vector3 gaze = DeathRules.GetGazeDirection(creature);
            UnityEngine.Vector3 up = (creature.centerEyes != null) ? creature.centerEyes.up : UnityEngine.Vector3.up;
            // The cheek side is the cross product of up and gaze, flipped by noseSide. With
            // noseSide at 0 it alternates, starting at -1 on the first stain.
            UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(up, gaze).normalized * ((noseSide != 0) ? noseSide : ((faceStainCount % 2 == 0) ? -1f : 1f));

            // Each further stain sits 6 mm lower, up to 24 mm below the first. For example, the
            // third stain (count 2) sits 12 + 12 = 24 mm below the nose point.
            UnityEngine.Vector3 point = HeadPoint(creature) + side * faceStainSideStep - up * (0.012f + UnityEngine.Mathf.Min(faceStainCount * 0.006f, 0.024f));
            // The count goes up only when a stain was actually spawned.
            if (Throe.SpawnRevealStain(creature, revealControllers, point, gaze, up, faceStainOffset, strength * faceStainScale, true)) { faceStainCount++; }
        }

        private void UpdateNosebleed(float now)
        {
            if (noseBleedUntil < now || now < nextNoseDrip || !BloodActive) { return; }
            ThunderRoad.RagdollPart head = creature.ragdoll.headPart;
            if (head == null || head.isSliced) { return; }
            // The strength falls from 1 at the start to 0 at the end. The Max of 1 second keeps
            // the division safe for very short bleeds.
            float strength = UnityEngine.Mathf.Clamp01((noseBleedUntil - now) / UnityEngine.Mathf.Max(1f, noseBleedUntil - noseStart));
            // The drips slow as the bleed fades: 1.6 / 1.2, about 1.3 seconds at the start, and
            // 1.6 / 0.5 = 3.2 seconds near the end, each with ±30% jitter.
            nextNoseDrip = now + noseDripInterval * UnityEngine.Random.Range(0.7f, 1.3f) / UnityEngine.Mathf.Lerp(0.5f, 1.2f, strength);
            UnityEngine.Vector3 nose = HeadPoint(creature);
            // The drip falls three quarters of the way from the gaze toward straight down, and its
            // size shrinks to half as the bleed fades.
            if (Throe.SpawnBloodDrip(nose, UnityEngine.Vector3.Slerp(DeathRules.GetGazeDirection(creature), UnityEngine.Vector3.down, 0.75f), head.transform, decalSize * UnityEngine.Mathf.Lerp(0.5f, 1f, strength))) { noseDripCount++; }
            // A floor mark is tried 30% of the time, within the BloodMarks setting that is shared
            // with all other floor marks.
            if (bloodMarkCount < RealisticDeaths.Settings.BloodMarks && UnityEngine.Random.value < 0.3f && Throe.SpawnFloorBlood(nose, 0.04f + UnityEngine.Random.value * 0.03f)) { bloodMarkCount++; }
            if (UnityEngine.Random.value < 0.35f) { AddFaceStain(0.6f); }
        }

        internal static void StartJawBleed(ThunderRoad.Creature target)
        {
            WoundTracker wound = GetOrCreate(target);
            float now = UnityEngine.Time.time;

            // Each call starts a new jaw bleed window of bleedDurationMin to bleedDurationMax
            // seconds, replacing any earlier one.
            wound.jawSpasmUntil = now + UnityEngine.Random.Range(bleedDurationMin, bleedDurationMax);
            wound.nextJawDrip = now + 0.3f;
            wound.shock = UnityEngine.Mathf.Min(0.4f, wound.shock + 0.25f);
            wound.AddMouthStain(1f);
        }

        // A broken rib: pain, a quicker breath, and now and then a punctured
        // lung some seconds later.
        internal static void AddRibBreak(ThunderRoad.Creature target)
        {
            WoundTracker wound = GetOrCreate(target);

            wound.shock = UnityEngine.Mathf.Min(0.4f, wound.shock + 0.25f);
            // Brings the next breath forward to 0.8 to 1.6 seconds from now, unless it was already
            // due sooner.
            wound.nextBreathTime = UnityEngine.Mathf.Min(wound.nextBreathTime, UnityEngine.Time.time + UnityEngine.Random.Range(0.8f, 1.6f));
            wound.ribBreakCount++;

            // A puncture is rolled only when the lung is intact and none is scheduled, so a
            // creature has at most one puncture pending.
            if (wound.lungCollapsed || wound.punctureTime >= 0f || UnityEngine.Random.value >= ((wound.ribBreakCount > 1) ? punctureChanceRepeat : punctureChanceFirst)) { return; }

            // Tick calls StartLungCollapse when this time passes, but only while the creature is
            // conscious.
            wound.punctureTime = UnityEngine.Time.time + UnityEngine.Random.Range(punctureDelayMin, punctureDelayMax);
            ModLogger.LogDebug("rib puncture " + target.name + " in " + (wound.punctureTime - UnityEngine.Time.time).ToString("0") + "s");
        }

        private void AddMouthStain(float strength)
        {
            if (!BloodActive || faceStainCount >= 8) { return; }
            UnityEngine.Vector3 up = (creature.centerEyes != null) ? creature.centerEyes.up : UnityEngine.Vector3.up;

            if (Throe.SpawnRevealStain(creature, revealControllers, DeathRules.GetMouthPosition(creature) - up * 0.015f, DeathRules.GetGazeDirection(creature), up, 0.04f, strength, false)) { faceStainCount++; }
        }

        private void UpdateJaw(float now)
        {
            // Runs only while the creature has a Phase.Final break on part 0; without it there is
            // neither jaw hold nor jaw bleeding.
            if (!BoneBreakHandler.HasBreak(creature, Phase.Final, 0)) { return; }
            // The speak module is looked up once and kept for later calls.
            if (speakModule == null) { speakModule = GetBrainModule<ThunderRoad.BrainModuleSpeak>(); }

            if (speakModule != null)
            {
                // Holds the jaw open at least at BoneBreakHandler.ReserveRatio on every tick,
                // raising it and never lowering it.
                speakModule.jawCurrentWeight = UnityEngine.Mathf.Max(speakModule.jawCurrentWeight, BoneBreakHandler.ReserveRatio);
                speakModule.jawTargetWeight = UnityEngine.Mathf.Max(speakModule.jawTargetWeight, BoneBreakHandler.ReserveRatio);
            }

            if (jawSpasmUntil < now || now < nextJawDrip || !BloodActive) { return; }
            ThunderRoad.RagdollPart head = creature.ragdoll.headPart;

            if (head == null || head.isSliced) { return; }
            // Jaw drips come every 1.4 to 2.6 seconds.
            nextJawDrip = now + UnityEngine.Random.Range(1.4f, 2.6f);

            UnityEngine.Vector3 mouth = DeathRules.GetMouthPosition(creature);
            UnityEngine.Vector3 gaze = DeathRules.GetGazeDirection(creature);

            Throe.SpawnBloodDrip(mouth + gaze * 0.015f, UnityEngine.Vector3.Slerp(gaze, UnityEngine.Vector3.down, 0.8f), head.transform, decalSize * 0.8f);

            if (bloodMarkCount < RealisticDeaths.Settings.BloodMarks && UnityEngine.Random.value < 0.3f && Throe.SpawnFloorBlood(mouth + gaze * 0.03f, 0.04f + UnityEngine.Random.value * 0.03f)) { bloodMarkCount++; }
            if (UnityEngine.Random.value < 0.3f) { AddMouthStain(0.6f); }
        }

        // A creature does not cough while it speaks.
        private void UpdateCough(float now)
        {
            if (!lungCollapsed || now < nextCoughTime) { return; }

            ThunderRoad.BrainModuleSpeak speak = GetBrainModule<ThunderRoad.BrainModuleSpeak>();
            // While the creature speaks, the cough is retried every half second instead of waiting
            // a full interval.
            if (speak != null && speak.isSpeaking) { nextCoughTime = now + 0.5f; return; }

            // The next cough is scheduled before the head check, so a missing head skips coughs
            // without stalling the timer.
            nextCoughTime = now + UnityEngine.Random.Range(coughIntervalMin, coughIntervalMax);

            ThunderRoad.RagdollPart head = creature.ragdoll.headPart;

            if (head == null || head.isSliced) { return; }
            UnityEngine.Vector3 mouth = DeathRules.GetMouthPosition(creature);
            UnityEngine.Vector3 gaze = DeathRules.GetGazeDirection(creature);
            UnityEngine.Vector3 up = (creature.centerEyes != null) ? creature.centerEyes.up : UnityEngine.Vector3.up;

            if (BloodActive)
            {
                Throe.SpawnBloodDrip(mouth + gaze * 0.02f, UnityEngine.Vector3.Slerp(gaze, UnityEngine.Vector3.down, 0.35f), head.transform, coughDecalSize);
                if (bloodMarkCount < RealisticDeaths.Settings.BloodMarks && UnityEngine.Random.value < 0.5f && Throe.SpawnFloorBlood(mouth + gaze * 0.15f, 0.05f + UnityEngine.Random.value * 0.04f)) { bloodMarkCount++; }
                if (faceStainCount < 8 && Throe.SpawnRevealStain(creature, revealControllers, mouth - up * 0.012f, gaze, up, 0.05f, 0.8f, false)) { faceStainCount++; }
            }

            // A cough counts even when blood is off or no sound plays.
            coughCount++;
            if (!RealisticDeaths.Settings.Groans || !RealisticDeaths.Settings.BloodChoke) { return; }

            try
            {
                // A gurgle never cuts off a breath or snore that is already playing on the shared
                // source.
                if (breathSource != null && breathSource.isPlaying) { return; }
                UnityEngine.AudioClip clip = DeathSounds.PickGurgleClip();
                UnityEngine.AudioSource source = (clip != null) ? GetBreathSource() : null;

                if (source == null) { return; }
                bool female = creature.data != null && creature.data.gender == ThunderRoad.CreatureData.Gender.Female;

                source.clip = clip;
                source.volume = 0.55f;
                source.pitch = female ? UnityEngine.Random.Range(1.12f, 1.24f) : UnityEngine.Random.Range(0.94f, 1.04f);
                source.Play();
            }
            catch (Exception error)
            {
                ModLogger.LogError("cough", error);
            }
        }

        internal static void SetLegDamage(ThunderRoad.Creature target, int leg, float damage, bool force = false)
        {
            // Ignored when SlowedByWounds is off, unless force is set.
            if (!RealisticDeaths.Settings.SlowedByWounds && !force)
            {
                return;
            }
            WoundTracker wound = GetOrCreate(target);
            wound.legDamage[leg] = damage;
            // A forced leg injury brings the next buckle to within 0.4 to 1 second.
            if (force) { wound.nextBuckleTime = UnityEngine.Mathf.Min(wound.nextBuckleTime, UnityEngine.Time.time + UnityEngine.Random.Range(0.4f, 1f)); }
            // Speed and physics are updated at once rather than waiting for the next tick.
            wound.UpdateSpeed();
            wound.HoldPhysics();
        }

        internal static void SetArmDead(ThunderRoad.Creature target, int side, bool force = false)
        {
            if (!RealisticDeaths.Settings.SlowedByWounds && !force)
            {
                return;
            }
            WoundTracker wound = GetOrCreate(target);

            // Each arm dies only once, so repeated hits add no further shock and no duplicate grab
            // handlers.
            if (wound.armDead[side]) { return; }
            wound.armDead[side] = true;
            wound.shock = UnityEngine.Mathf.Min(0.4f, wound.shock + 0.2f);

            ThunderRoad.RagdollHand hand = (side == 0) ? target.handLeft : target.handRight;
            try
            {
                // Whatever the dead hand holds is let go.
                if (hand != null && hand.grabbedHandle != null) { hand.TryRelease(); }
            }
            catch (Exception error)
            {
                ModLogger.LogError("arm drop", error);
            }

            // From now on any grab by this hand is released in OnHandGrab. EndWound unsubscribes
            // the handler.
            if (hand != null) { hand.OnGrabEvent += wound.OnHandGrab; }

            ModLogger.LogDebug("dead arm " + target.name + " " + ((side == 0) ? "left" : "right"));
            wound.UpdateSpeed();
            wound.HoldPhysics();
        }

        private void HoldPhysics()
        {
            // Physics is forced only once for each wound, and only after the ragdoll and its
            // forcePhysic list exist.
            if (physicsForced || ended || creature.ragdoll == null || creature.ragdoll.forcePhysic == null) { return; }
            // Needed only for a limp or a dead arm.
            if (LimpLeg < 0 && !armDead[0] && !armDead[1]) { return; }

            try
            {
                // Adds this tracker as a holder in forcePhysic. EndWound removes it with the same
                // reference.
                creature.ragdoll.forcePhysic.Add(this);
                physicsForced = true;
                ModLogger.LogDebug("physics held " + creature.name + ((LimpLeg >= 0) ? " limp" : "") + ((armDead[0] || armDead[1]) ? " dead arm" : ""));
            }
            catch (Exception error)
            {
                ModLogger.LogError("force physic", error);
            }
        }

        private bool IsStanding
        {
            get
            {
                // NoPhysic counts as standing, so a creature that is not simulated is still
                // treated as on its feet.
                return creature.ragdoll != null && (creature.ragdoll.state == ThunderRoad.Ragdoll.State.Standing || creature.ragdoll.state == ThunderRoad.Ragdoll.State.NoPhysic);
            }
        }

        private void OnHandGrab(ThunderRoad.Side side, ThunderRoad.Handle handle, float axisPosition, ThunderRoad.HandlePose orientation, ThunderRoad.EventTime eventTime)
        {
            // A hand of a dead arm that closes on something lets it go again.
            if (eventTime != ThunderRoad.EventTime.OnEnd || ended) { return; }

            // Left maps to 0 and any other side to 1.
            int index = !(side == ThunderRoad.Side.Left) ? 1 : 0;

            if (!armDead[index]) { return; }
            ThunderRoad.RagdollHand hand = (index == 0) ? creature.handLeft : creature.handRight;
            try
            {
                if (hand != null) { hand.TryRelease(); }
            }
            catch (Exception error)
            {
                ModLogger.LogError("regrab", error);
            }
            ModLogger.LogDebug("regrab blocked " + creature.name + " " + ((index == 0) ? "left" : "right") + " " + ((handle != null) ? handle.name : "?"));
        }

        private float BleedFactor(int index)
        {
            // Only the pressed wound is reduced. An artery keeps 75% of its rate under a hand, any
            // other wound 35%.
            if (index == pressIndex)
            {
                if (!bleeds[index].IsArtery) { return nonArteryBleedFactor; }
                return arteryBleedFactor;
            }

            return 1f;
        }

        /// <summary>
        /// The reduced rate summed over all bleeds, without the WoundBleed setting. Sliced parts
        /// add nothing because UpdateBleeding has already set their rate to 0.
        /// </summary>
        private float TotalBleedRate
        {
            get
            {
                float total = 0f;

                for (int index = 0; index < bleeds.Count; index++)
                {
                    total += bleeds[index].Rate * BleedFactor(index);
                }

                return total;
            }
        }

        private bool RightArmDead
        {
            get { return armDead[1]; }
        }

        private void UpdateSpeed()
        {
            // Reapplied on every tick because blood loss and groggy recovery change continuously.
            if (creature == null || creature.locomotion == null) { return; }
            int leg = LimpLeg;
            float worstLeg = UnityEngine.Mathf.Max(legDamage[0], legDamage[1]);
            float walk = 1f;
            float run = 1f;

            // A crippled leg sets walk to 0.55 and run to 0.4. Otherwise, a leg at half the
            // cripple threshold or more sets 0.8 and 0.7.
            if (leg >= 0)
            {
                walk = limpWalkSpeed;
                run = limpRunSpeed;
            }
            else if (worstLeg >= VitalHitHandler.LimbCrippleThreshold * 0.5f)
            {
                walk = woundedWalkSpeed;
                run = woundedRunSpeed;
            }

            // High blood loss slows everyone.
            if (bloodLoss >= bloodLossThreshold)
            {
                walk *= 0.8f;
                run *= 0.75f;
            }

            float recovery = RecoveryFactor;
            // While groggy both speeds are scaled further, from 0.55 at waking up to 1 once
            // recovered.
            walk *= UnityEngine.Mathf.Lerp(limpMinFactor, 1f, recovery);
            run *= UnityEngine.Mathf.Lerp(limpMinFactor, 1f, recovery);

            // An unhurt creature is left alone. Once a modifier has been set, it keeps being
            // refreshed even after the speeds return to 1.
            if (walk >= 1f && run >= 1f && !speedModified) { return; }
            // The log line is written only when a speed moves by more than 0.01.
            if (UnityEngine.Mathf.Abs(walk - lastWalkSpeed) > 0.01f || UnityEngine.Mathf.Abs(run - lastRunSpeed) > 0.01f)
            {
                ModLogger.LogDebug("speed " + creature.name + " walk=" + walk.ToString("0.00") + " run=" + run.ToString("0.00") + ((leg >= 0) ? " limp " + ((leg == 0) ? "left" : "right") : "") + ((bloodLoss >= bloodLossThreshold) ? " blood loss" : ""));

                lastWalkSpeed = walk;
                lastRunSpeed = run;
            }

            try
            {
                // This tracker is the modifier's key, which EndWound uses to remove it. Walk fills
                // the first three slots, and the last two are derived from walk and run.
                creature.locomotion.SetSpeedModifier(this, walk, walk, walk * 0.9f, run, UnityEngine.Mathf.Min(walk, run) * 0.6f, 1f);
                speedModified = true;

                ThunderRoad.BrainModuleMelee melee = GetMelee();
                // The melee animation slows to 0.85 with heavy blood loss and to armAnimSpeed with
                // a dead arm, is scaled by groggy recovery, and never goes above 1.
                if (melee != null) { melee.animationSpeedMultiplier = UnityEngine.Mathf.Min(1f, ((bloodLoss >= bloodLossThreshold) ? 0.85f : 1f) * ((armDead[0] || armDead[1]) ? armAnimSpeed : 1f) * UnityEngine.Mathf.Lerp(animSpeedMinFactor, 1f, recovery)); }
            }
            catch (Exception error)
            {
                ModLogger.LogError("speed", error);
            }
        }

        private float RecoveryFactor
        {
            get
            {
                // The climb back to full speed after waking up groggy.
                if (groggyUntil < 0f || groggyDuration <= 0f) { return 1f; }

                // The share of the groggy time already passed.
                float progress = 1f - (groggyUntil - UnityEngine.Time.time) / groggyDuration;
                // This getter has a side effect: once recovery is complete it clears groggyUntil,
                // so later calls return 1 at once.
                if (progress >= 1f) { groggyUntil = -1f; }

                // Eased back in rather than ramped to.
                return UnityEngine.Mathf.Clamp01(progress * progress);
            }
        }

        /// <summary>
        /// Any error from the brain lookup is treated as having no melee module.
        /// </summary>
        private ThunderRoad.BrainModuleMelee GetMelee()
        {
            try
            {
                return (creature.brain != null && creature.brain.instance != null) ? creature.brain.instance.GetModule<ThunderRoad.BrainModuleMelee>(false) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void UpdateWounded()
        {
            // Walks backward so RemoveAt does not shift entries that have not been visited yet.
            for (int index = ActiveWounds.Count - 1; index >= 0; index--)
            {
                WoundTracker wound = ActiveWounds[index];
                bool alive;
                try
                {
                    alive = wound.Tick();
                }
                catch (Exception error)
                {
                    // A Tick that throws ends that creature's wound, so one failing creature
                    // cannot keep failing every frame.
                    ModLogger.LogError("wounded", error);
                    alive = false;
                }

                if (!alive)
                {
                    try { wound.EndWound(); }
                    catch (Exception error) { ModLogger.LogError("wounded end", error); }
                    ActiveWounds.RemoveAt(index);
                }
            }
        }

        internal static void UpdateLimpAll()
        {
            // Each creature is guarded on its own, so one failure does not stop the others.
            for (int index = 0; index < ActiveWounds.Count; index++)
            {
                try { ActiveWounds[index].UpdateLimp(); }
                catch (Exception error) { ModLogger.LogError("limp", error); }
            }
        }

        private void UpdateLimp()
        {
            // Cleared first, so every early return reports no limp instead of an old value.
            limpStrength = 0f;
            if (!limpEnabled || !IsActive || !IsStanding || IsUnconscious) { return; }
            int leg = LimpLeg;
            if (leg < 0 || creature.locomotion == null) { return; }

            UnityEngine.Vector3 velocity = creature.locomotion.velocity;
            velocity.y = 0f;
            float speed = velocity.magnitude;

            // The foot of the bad leg and the parts above it, the chest and the root.
            ThunderRoad.RagdollPart foot = (leg == 0) ? creature.footLeft : creature.footRight;
            ThunderRoad.RagdollPart lowerLeg = (foot != null) ? foot.parentPart : null;
            ThunderRoad.RagdollPart upperLeg = (lowerLeg != null) ? lowerLeg.parentPart : null;
            ThunderRoad.RagdollPart head = creature.ragdoll.headPart;
            // The part two parents above the head is used as the chest.
            ThunderRoad.RagdollPart chest = (head != null && head.parentPart != null) ? head.parentPart.parentPart : null;
            ThunderRoad.RagdollPart root = creature.ragdoll.rootPart;

            if (upperLeg == null || chest == null || root == null) { return; }

            UnityEngine.Transform footBone = (foot.bone != null) ? foot.bone.animation : null;
            UnityEngine.Transform kneeBone = (lowerLeg.bone != null) ? lowerLeg.bone.animation : null;
            UnityEngine.Transform hipBone = (upperLeg.bone != null) ? upperLeg.bone.animation : null;
            UnityEngine.Transform chestBone = (chest.bone != null) ? chest.bone.animation : null;
            UnityEngine.Transform rootBone = (root.bone != null) ? root.bone.animation : null;

            if (footBone == null || kneeBone == null || hipBone == null || chestBone == null || rootBone == null) { return; }

            // Floored so that MoveTowards never gets a zero step.
            float deltaTime = UnityEngine.Mathf.Max(UnityEngine.Time.deltaTime, 0.0001f);

            // Below 0.25 m/s the limp fades out at 4 per second and no bones are bent.
            if (speed < 0.25f)
            {
                limpPhase = UnityEngine.Mathf.MoveTowards(limpPhase, 0f, deltaTime * 4f);
                return;
            }
            UnityEngine.Vector3 moveDirection = velocity / speed;
            float footProgress = UnityEngine.Vector3.Dot(footBone.position - rootBone.position, moveDirection);
            // For example, if the foot was 0.2 m ahead last update and is 0.15 m ahead now, it is
            // moving back under the body and is treated as planted.
            bool planted = footProgress < lastFootProgress;
            lastFootProgress = footProgress;

            // A foot falling behind is one that carries the weight.
            limpPhase = UnityEngine.Mathf.MoveTowards(limpPhase, planted ? 1f : 0f, deltaTime * 6f);

            // The effect grows with speed up to full strength at 1 m/s.
            float speedScale = UnityEngine.Mathf.Clamp01(speed);
            // The side of the bad leg: left is the creature's -right.
            UnityEngine.Vector3 sideDirection = (leg == 0) ? -creature.transform.right : creature.transform.right;

            // The chest leans over the bad leg.
            Throe.RotateTowardsDirection(chestBone, chestBone.position - rootBone.position, sideDirection, limpForce * limpPhase * speedScale);

            // The knee stays stiff while the leg swings.
            UnityEngine.Vector3 thigh = kneeBone.position - hipBone.position;
            UnityEngine.Vector3 shin = footBone.position - kneeBone.position;

            float kneeAngle = UnityEngine.Vector3.Angle(thigh, shin);
            // Turns the shin toward the thigh's direction, straightening the knee. The strength is
            // 60% of the current knee angle and is greatest while the leg swings (limpPhase near
            // 0).
            Throe.RotateTowardsDirection(kneeBone, shin, thigh.normalized, kneeAngle * limpAngleForce * (1f - limpPhase) * speedScale);
            limpStrength = limpForce * limpPhase * speedScale;

            if (!loggedLimp && limpStrength > 1f)
            {
                loggedLimp = true;
                ModLogger.LogDebug("limp rig " + creature.name + " " + ((leg == 0) ? "left" : "right") + " speed=" + speed.ToString("0.00"));
            }
        }

        internal float LimpStrength
        {
            get { return limpStrength; }
        }

        internal static void UpdatePressAndMouth()
        {
            for (int index = 0; index < ActiveWounds.Count; index++)
            {
                // Press and mouth run in separate try blocks, so a failure in one still lets the
                // other run.
                try { ActiveWounds[index].UpdatePress(); }
                catch (Exception error) { ModLogger.LogError("press", error); }
                try { ActiveWounds[index].UpdateMouth(); }
                catch (Exception error) { ModLogger.LogError("wounded mouth", error); }
            }
        }

        private bool IsActive
        {
            get
            {
                return creature != null && creature.gameObject.activeInHierarchy && !creature.isKilled && !ended;
            }
        }

        private bool Tick()
        {
            // Priority of the end reason: the mod being off, then death, then anything else, which
            // counts as "gone".
            if (!IsActive || !RealisticDeaths.Settings.Enabled)
            {
                endReason = !RealisticDeaths.Settings.Enabled ? "mod off" : (creature != null && creature.isKilled ? "killed" : "gone");
                return false;
            }

            // A creature already in its death throes is left to them.
            if (RealisticDeaths.Throes.FindThroe(creature) != null)
            {
                endReason = "dying";
                return false;
            }

            float now = UnityEngine.Time.time;
            // Uses the fixed step, so this is expected to be driven from the fixed update.
            float deltaTime = UnityEngine.Time.fixedDeltaTime;

            if (startTime < 0f)
            {
                startTime = now;
                nextLogTime = now + 5f;
            }

            // Bleeding and pallor come before the collapse check, so a collapse is judged on this
            // tick's loss.
            UpdateBleeding(now, deltaTime);
            UpdatePallor(now);

            if (bloodLoss >= collapseBlood)
            {
                // The reason is set before BleedOut, which calls EndWound and logs it.
                endReason = "collapsed";

                BleedOut();
                return false;
            }

            if (now >= nextLogTime)
            {
                nextLogTime = now + 5f;
                ModLogger.LogDebug("wounded " + creature.name + " t=" + (now - startTime).ToString("0") + "s " + DebugSummary());
            }

            bool unconscious = IsUnconscious;
            // Noticed only on the tick the brain goes from unconscious to awake.
            if (wasUnconscious && !unconscious) { OnWake(now); }
            wasUnconscious = unconscious;
            // For example, shock of 0.4 returns to 0 after 8 seconds of ticks.
            shock = UnityEngine.Mathf.MoveTowards(shock, 0f, 0.05f * deltaTime);
            UpdateSpeed();
            UpdateDeadArms();
            UpdateNosebleed(now);
            UpdateJaw(now);

            // Bleeding, pallor, speed, dead arms, nose and jaw have already run above. Everything
            // below, including a pending lung puncture, waits until the creature is awake.
            if (IsUnconscious)
            {
                // Unconscious: the wounds lie quiet and only the snoring goes on.
                Snore(now);
                return true;
            }

            UpdateCry(now);
            UpdateLegDown(now);
            UpdateBuckle(now);
            UpdateReel(now);
            UpdateMood(now);
            Breathe(now);
            // The scheduled puncture fires once, after its delay.
            if (punctureTime >= 0f && now >= punctureTime)
            {
                punctureTime = -1f;
                StartLungCollapse(creature);
            }

            UpdateCough(now);
            return true;
        }

        private void UpdateBleeding(float now, float deltaTime)
        {
            if (bleeds.Count == 0) { return; }

            // WoundBleed is a percentage: 100 keeps the rates as they are, and 0 stops the blood
            // loss.
            float bleedScale = RealisticDeaths.Settings.WoundBleed / 100f;

            for (int index = 0; index < bleeds.Count; index++)
            {
                BleedWound bleed = bleeds[index];
                // A bleed on a missing or sliced part stops for good, because its rate is set to 0
                // and written back.
                if (bleed.Part == null || bleed.Part.isSliced) { bleed.Rate = 0f; bleeds[index] = bleed; continue; }

                // The loss this step is rate × setting × press factor × dt. For example, a rate of
                // 0.01 unpressed at 100% over 0.02 seconds adds 0.0002.
                bloodLoss += bleed.Rate * bleedScale * BleedFactor(index) * deltaTime;

                // Non-artery bleeds decay each step by bleedClotRate × dt, so their rate falls by
                // roughly 0.4% per second.
                if (!bleed.IsArtery) { bleed.Rate *= 1f - bleedClotRate * deltaTime; }
                // BleedWound is a struct, so the changed copy has to be written back into the
                // list.
                bleeds[index] = bleed;
            }

            // Visual effects stop when the bleed scale is 0 or blood is off, but blood loss above
            // still builds up while blood is off.
            if (bleedScale <= 0f || !BloodActive) { return; }
            // All drips come from the single worst wound.
            int worst = WorstBleed();
            if (worst < 0) { return; }

            BleedWound source = bleeds[worst];
            UnityEngine.Vector3 point = source.Part.transform.TransformPoint(source.LocalPoint);
            UnityEngine.Vector3 direction = source.Part.transform.TransformDirection(source.LocalDirection);
            float factor = BleedFactor(worst);

            // An artery spurts with each heartbeat.
            if (source.IsArtery && now >= nextBeatTime)
            {
                // For example, at 130 bpm the next spurt is due after 60 / 130 ≈ 0.46 seconds,
                // ±5%.
                nextBeatTime = now + 60f / heartRateBpm * UnityEngine.Random.Range(0.95f, 1.05f);
                // A pressed artery spurts smaller, by the same factor that lowers its rate.
                if (Throe.SpawnBloodDrip(point, direction, source.Part.transform, beatDecalSize * factor)) { beatCount++; }
            }

            // A bead of blood, more of them the harder it bleeds.
            if (now < nextDripTime) { return; }

            // The interval divides by rate × scale × 150, clamped to 0.5 to 2.5. For example, a
            // rate of 0.01 gives 1.5 and about 0.53 seconds, while a rate of 0.001 is clamped to
            // 0.5 and gives 1.6 seconds.
            nextDripTime = now + dripInterval * UnityEngine.Random.Range(0.7f, 1.3f) / UnityEngine.Mathf.Clamp(source.Rate * bleedScale * 150f, 0.5f, 2.5f);
            // The drip falls 60% of the way toward straight down.
            if (Throe.SpawnBloodDrip(point, UnityEngine.Vector3.Lerp(direction, UnityEngine.Vector3.down, 0.6f), source.Part.transform, dripSize * factor)) { dripCount++; }
            if (bloodMarkCount < RealisticDeaths.Settings.BloodMarks && UnityEngine.Random.value < 0.35f && Throe.SpawnFloorBlood(point, 0.06f + UnityEngine.Random.value * 0.05f)) { bloodMarkCount++; }
        }

        private static bool BloodActive
        {
            get
            {
                // Blood needs both the Bleeding setting and the game's blood content flag.
                if (!RealisticDeaths.Settings.Bleeding) { return false; }

                try
                {
                    return GameManager.CheckContentActive(BuildSettings.ContentFlag.Blood);
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        // The creature's worst wound: the largest bleed among them, and where
        // drips and pressure work from.
        private int WorstBleed()
        {
            int worst = -1;

            for (int index = 0; index < bleeds.Count; index++)
            {
                // Bleeds on missing or sliced parts and stopped bleeds are skipped. The result is
                // -1 when none are left.
                if (bleeds[index].Part == null || bleeds[index].Part.isSliced || bleeds[index].Rate <= 0f) { continue; }

                // The strictly larger rate wins, so on a tie the earlier wound is kept.
                if (worst < 0 || bleeds[index].Rate > bleeds[worst].Rate) { worst = index; }
            }

            return worst;
        }

        private void UpdatePallor(float now)
        {
            // Pallor is checked at most every 0.75 seconds.
            if (now < nextPaleTime) { return; }
            nextPaleTime = now + 0.75f;

            // For example, a blood loss of 0.31 gives (0.31 − 0.12) / (0.5 − 0.12) = 0.5 and a
            // pallor of 0.25.
            float target = UnityEngine.Mathf.Clamp01((bloodLoss - paleStartBlood) / (collapseBlood - paleStartBlood)) * maxPaleness;

            // Changes of less than 0.03 are skipped, so the skin color is not reset for tiny
            // steps.
            if (UnityEngine.Mathf.Abs(target - paleness) < 0.03f) { return; }

            try
            {
                if (!colorSaved)
                {
                    // The first color read is kept as the original. Later changes always blend
                    // from it, never from an already paled color.
                    originalColor = creature.GetColor(ThunderRoad.Creature.ColorModifier.Skin);
                    colorSaved = true;
                }

                creature.SetColor(PaleColor(originalColor, target), ThunderRoad.Creature.ColorModifier.Skin, true);
                paleness = target;

                // Logged in tenths, so a long bleed leaves a trail without filling the log.
                int tenth = UnityEngine.Mathf.FloorToInt(target * 10f + 0.001f);

                if (tenth != lastPaleTenth)
                {
                    lastPaleTenth = tenth;
                    ModLogger.LogDebug("pale " + creature.name + " " + target.ToString("0.00") + " blood=" + bloodLoss.ToString("0.00"));
                }
            }
            catch (Exception error)
            {
                ModLogger.LogError("pallor", error);
            }
        }

        private static UnityEngine.Color PaleColor(UnityEngine.Color color, float amount)
        {
            // Muting toward grey as the blood drains.
            float grey = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
            // The grey is scaled slightly above 1 in each channel, a little more in red.
            UnityEngine.Color pale = new UnityEngine.Color(grey * 1.08f, grey * 1.06f, grey * 1.05f, color.a);
            UnityEngine.Color blended = UnityEngine.Color.Lerp(color, pale, amount);

            // Clamped because the scaled grey can go past 1 on bright skin.
            return new UnityEngine.Color(UnityEngine.Mathf.Clamp01(blended.r), UnityEngine.Mathf.Clamp01(blended.g), UnityEngine.Mathf.Clamp01(blended.b), UnityEngine.Mathf.Clamp01(blended.a));
        }

        private void UpdateDeadArms()
        {
            // A dead arm hangs loose while the creature stands.
            if (!armDead[0] && !armDead[1]) { return; }
            ThunderRoad.Ragdoll ragdoll = creature.ragdoll;

            // Pins are changed only in the Standing state, so a fallen creature's ragdoll is left
            // as it is.
            if (ragdoll == null || ragdoll.state != ThunderRoad.Ragdoll.State.Standing) { return; }

            for (int side = 0; side < 2; side++)
            {
                if (!armDead[side]) { continue; }
                // Both arm and hand flags of one side are combined, and the bit test below picks
                // up parts of either type.
                ThunderRoad.RagdollPart.Type armParts = (side == 0) ? (ThunderRoad.RagdollPart.Type.LeftArm | ThunderRoad.RagdollPart.Type.LeftHand) : (ThunderRoad.RagdollPart.Type.RightArm | ThunderRoad.RagdollPart.Type.RightHand);

                try
                {
                    // Reapplied on every tick while the creature stands, because the arm's pin
                    // force is lowered each time rather than once.
                    ragdoll.SetPinForceMultiplier(0.05f, 0.3f, 0f, 0.05f, true, false, armParts, null);

                    foreach (ThunderRoad.RagdollPart part in ragdoll.parts)
                    {
                        if (part == null || (part.type & armParts) == 0 || part.collisionHandler == null) { continue; }

                        part.collisionHandler.RemovePhysicModifier(ragdoll);
                    }

                    // Tells EndWound that the pins need resetting.
                    armPinChanged = true;
                }
                catch (Exception error)
                {
                    ModLogger.LogError("limp arm", error);
                }
            }
        }

        private void UpdateBuckle(float now)
        {
            int leg = LimpLeg;
            // Buckling needs a crippled leg, a due timer, a standing creature, and no leg already
            // down or about to give way.
            if (leg < 0 || now < nextBuckleTime || creature.locomotion == null || !IsStanding || legDown || legGiveWayTime >= 0f) { return; }

            UnityEngine.Vector3 velocity = creature.locomotion.velocity;
            velocity.y = 0f;

            // The timer is not advanced when the creature moves too slowly, so it buckles as soon
            // as it speeds up.
            if (velocity.magnitude < buckleSpeed * limpWalkSpeed) { return; }

            nextBuckleTime = now + UnityEngine.Random.Range(buckleIntervalMin, buckleIntervalMax);

            try
            {
                // Staggers toward the side of the bad leg.
                UnityEngine.Vector3 direction = (leg == 0) ? -creature.transform.right : creature.transform.right;

                creature.ForceStagger(direction, HeavyStaggerEffect, (leg == 0) ? ThunderRoad.RagdollPart.Type.LeftLeg : ThunderRoad.RagdollPart.Type.RightLeg);
                buckleCount++;
                ModLogger.LogDebug("buckle " + creature.name + " " + ((leg == 0) ? "left" : "right"));
            }
            catch (Exception error)
            {
                ModLogger.LogError("buckle", error);
            }
        }

        private void OnWake(float now)
        {
            ModLogger.LogDebug("woke " + creature.name + " state=" + creature.ragdoll.state.ToString());
            if (eyesClosed)
            {
                // Eyes closed by CloseEyes open again on waking.
                eyesClosed = false;
                Throe.OpenEyes(creature);
            }

            // An unsteady recovery after waking.
            groggyDuration = RealisticDeaths.Settings.Groggy;
            // A Groggy setting of 0 or less skips the groggy recovery entirely.
            groggyUntil = groggyDuration > 0f ? now + groggyDuration : -1f;

            if (groggyDuration > 0f) { ModLogger.LogDebug("groggy " + creature.name + " " + groggyDuration.ToString("0") + "s"); }
        }

        private void UpdateLegDown(float now)
        {
            // A leg that gave way keeps the creature down.
            if (downLeg < 0) { return; }

            ThunderRoad.Brain brain = creature.brain;
            if (brain == null) { return; }

            if (!legDown)
            {
                // A scheduled give-way waits here until its time comes.
                if (now < legGiveWayTime) { return; }
                legGiveWayTime = -1f;
                legDown = true;
                legDownCount++;
                nextLegCryTime = now + UnityEngine.Random.Range(legDownMin, legDownMax);
                // A fall is announced by a long cry half the time (legCryChance).
                if (UnityEngine.Random.value < legCryChance)
                {
                    cryKind = 3;
                    cryTime = now + UnityEngine.Random.Range(0.3f, 0.7f);
                }
                ModLogger.LogDebug("leg gives way " + creature.name + " " + ((downLeg == 0) ? "left" : "right"));
            }

            // Repeated on every tick so the creature stays down: the no-stand-up modifier is
            // re-added, any get-up is cancelled, and a standing creature is destabilized.
            brain.AddNoStandUpModifier(this);
            ThunderRoad.Ragdoll ragdoll = creature.ragdoll;

            try
            {
                if (ragdoll.standingUp)
                {
                    ragdoll.CancelGetUp(true);
                    ragdoll.ResetPinForce(true, false, 0);
                    ModLogger.LogDebug("stand stopped " + creature.name);
                }
                else if (ragdoll.state == ThunderRoad.Ragdoll.State.Standing || ragdoll.state == ThunderRoad.Ragdoll.State.NoPhysic)
                {
                    ragdoll.SetState(ThunderRoad.Ragdoll.State.Destabilized);
                }
            }
            catch (Exception error)
            {
                ModLogger.LogError("leg down", error);
            }

            if (now < nextLegCryTime) { return; }
            // Timed cries while down come every legDownMin to legDownMax seconds.
            nextLegCryTime = now + UnityEngine.Random.Range(legDownMin, legDownMax);

            // A cry of pain now and then while down.
            if (cryTime >= 0f) { return; }
            cryKind = (UnityEngine.Random.value < 0.6f) ? 5 : 1;
            cryTime = now;
        }

        private void UpdateCry(float now)
        {
            if (cryTime < 0f || now < cryTime) { return; }
            // The pending cry is cleared before any check, so with Groans off or no voice it is
            // simply dropped.
            cryTime = -1f;
            if (!RealisticDeaths.Settings.Groans) { return; }

            try
            {
                ThunderRoad.BrainModuleSpeak speak = GetBrainModule<ThunderRoad.BrainModuleSpeak>();

                if (speak == null || speak.voiceData == null) { return; }
                // Kind 3 plays even over speech. The other kinds wait, retrying every 0.25 seconds
                // until cryDeadline and then giving up.
                if (speak.isSpeaking && cryKind != 3)
                {
                    if (now < cryDeadline) { cryTime = now + 0.25f; }
                    return;
                }

                int hash = (cryKind == 3) ? ThunderRoad.BrainModuleSpeak.hashDeathLong : ((cryKind == 5) ? ThunderRoad.BrainModuleSpeak.hashMuffled : ThunderRoad.BrainModuleSpeak.hashHit);
                ThunderRoad.VoiceData.Dialog dialog;

                // Plays only when the voice has the chosen dialog. The cry count goes up only when
                // it plays.
                if (!speak.voiceData.TryGetDialog(hash, out dialog)) { return; }
                speak.Play(hash);
                cryCount++;
                ModLogger.LogDebug("cry " + creature.name + " " + dialog.id);
            }
            catch (Exception error)
            {
                ModLogger.LogError("cry", error);
            }
        }

        private void UpdateMouth()
        {
            // The jaw follows the breath sound while it plays.
            if (!IsActive || breathSource == null || !breathSource.isPlaying || breathSource.clip == null) { return; }
            ThunderRoad.BrainModuleSpeak speak = GetBrainModule<ThunderRoad.BrainModuleSpeak>();

            // Speech drives the jaw itself, so the breath does not override it.
            if (speak == null || speak.isSpeaking) { return; }
            // For example, an envelope level of 0.5 gives 0.06 + 0.35 = 0.41 jaw weight.
            float weight = UnityEngine.Mathf.Clamp01(0.06f + DeathSounds.EnvelopeLevel(breathSource.clip, breathSource.time) * breathVolume);

            // A Phase.Final break keeps the jaw at least at ReserveRatio, the same floor that
            // UpdateJaw uses.
            if (BoneBreakHandler.HasBreak(creature, Phase.Final, 0)) { weight = UnityEngine.Mathf.Max(weight, BoneBreakHandler.ReserveRatio); }

            speak.jawCurrentWeight = weight;
            speak.jawTargetWeight = weight;
        }

        private void UpdateReel(float now)
        {
            // Reeling starts at reelBlood of blood loss and repeats every 6 to 10 seconds while
            // the creature stands.
            if (bloodLoss < reelBlood || now < nextReelTime || !IsStanding) { return; }
            nextReelTime = now + UnityEngine.Random.Range(6f, 10f);
            try
            {
                creature.ForceStagger(-creature.transform.forward, StaggerEffect, ThunderRoad.RagdollPart.Type.Torso);
            }
            catch (Exception error)
            {
                ModLogger.LogError("reel", error);
            }
            ModLogger.LogDebug("reel " + creature.name + " blood=" + bloodLoss.ToString("0.00"));
        }

        private bool IsUnconscious
        {
            get { return creature.brain != null && creature.brain.isUnconscious; }
        }

        private void UpdateMood(float now)
        {
            // WillToFight limits how far the mood can go: 0 always stays Fight, 1 can only back
            // off, 2 can also guard, and 3 or more can flee.
            int will = RealisticDeaths.Settings.WillToFight;

            // For example, ShockLevel 0.9 with a pain tolerance of 1.0 gives a fear of 0.9, which
            // is above both thresholds.
            float fear = ShockLevel / painTolerance;
            Mood next = mood;

            // A dead right arm forces at least Guard when will is above 0. Otherwise, Guard and
            // Flee are kept once reached and do not go back to Fight.
            if (RightArmDead && will > 0) { next = (will >= 3 && fear >= fearShockThreshold) ? Mood.Flee : Mood.Guard; }
            else if (mood == Mood.Guard || mood == Mood.Flee) { next = mood; }
            else if (will >= 3 && fear >= fearShockThreshold) { next = Mood.Flee; }
            else if (will >= 2 && fear >= fearShockThreshold) { next = Mood.Guard; }
            else if (mood == Mood.BackOff) { next = (now < backOffUntil) ? Mood.BackOff : Mood.Fight; }
            else if (will >= 1 && fear >= backOffShockThreshold && now >= nextBackOffTime) { next = Mood.BackOff; }
            else { next = Mood.Fight; }

            if (next != mood) { SetMood(next, now); }
            // Fight leaves movement to the creature's own AI.
            if (mood == Mood.Fight) { return; }

            UpdateRetreat(now);
        }

        private void SetMood(Mood next, float now)
        {
            ModLogger.LogDebug("mood " + creature.name + " " + mood + " -> " + next + " shock=" + ShockLevel.ToString("0.00"));

            if (next == Mood.BackOff)
            {
                // BackOff lasts 2.5 to 4.5 seconds, and the next one cannot start until 9 to 15
                // seconds after it ends.
                backOffUntil = now + UnityEngine.Random.Range(2.5f, 4.5f);
                nextBackOffTime = backOffUntil + UnityEngine.Random.Range(9f, 15f);
            }

            // Turning to guard or flee drops whatever is in the hands.
            if (next == Mood.Guard || next == Mood.Flee) { if (mood != Mood.Guard && mood != Mood.Flee) { DropWeapons(next); } }

            mood = next;
            moodSince = now;

            if (next == Mood.Fight)
            {
                // Going back to Fight gives control back to the AI.
                if (manualControl) { ReleaseManualControl(); }
                return;
            }

            ThunderRoad.Brain brain = creature.brain;
            if (brain == null || manualControl) { return; }

            // Any mood other than Fight takes over the brain, so UpdateRetreat can steer the move
            // module.
            brain.isManuallyControlled = true;
            manualControl = true;
        }

        private void DropWeapons(Mood next)
        {
            ModLogger.LogDebug("drops weapons " + creature.name + " " + next);

            for (int side = 0; side < 2; side++)
            {
                ThunderRoad.RagdollHand hand = (side == 0) ? creature.handLeft : creature.handRight;
                try
                {
                    if (hand != null && hand.grabbedHandle != null) { hand.TryRelease(); }
                }
                catch (Exception error)
                {
                    ModLogger.LogError("give up", error);
                }
            }
        }

        private void UpdateRetreat(float now)
        {
            // Retreats only from the local player's creature, and does nothing while the creature
            // is down.
            ThunderRoad.Creature player = (ThunderRoad.Player.local != null) ? ThunderRoad.Player.local.creature : null;

            if (player == null || !IsStanding) { return; }

            ThunderRoad.BrainModuleMove move = GetBrainModule<ThunderRoad.BrainModuleMove>();
            ThunderRoad.BrainModuleFear fear = GetBrainModule<ThunderRoad.BrainModuleFear>();

            if (move == null) { return; }

            UnityEngine.Vector3 position = creature.transform.position;
            UnityEngine.Vector3 away = position - player.transform.position;

            away.y = 0f;
            float distance = away.magnitude;

            UnityEngine.Vector3 awayDirection = distance > 0.01f ? away / distance : -creature.transform.forward;

            try
            {
                // A frightened creature cowers instead.
                if (fear != null && fear.isCowering) { Whimper(now); return; }

                bool fleeing = mood == Mood.Flee;
                // A fleeing creature is caught only after fleeTime seconds of fleeing, so it gets
                // a head start before it cowers.
                bool caught = distance < cowerDistance && (!fleeing || now - moodSince > fleeTime);
                // A creature that is not fleeing stops backing off at 6 m. A fleeing one keeps
                // going.
                bool farEnough = !fleeing && distance >= 6f;

                if (!caught && !farEnough)
                {
                    // Head for a point away from the player, picking a new one when it is reached or no longer away.
                    UnityEngine.Vector3 toGoal = moveGoal - position;
                    toGoal.y = 0f;

                    // The goal is dropped when it is within 1.2 m, or when its distance from the
                    // player along the away direction is no more than 0.5 m beyond the creature's
                    // own, so the goal no longer leads away.
                    if (!hasGoal || toGoal.magnitude < 1.2f || UnityEngine.Vector3.Dot(moveGoal - player.transform.position, awayDirection) < distance + 0.5f) { hasGoal = false; }

                    // A failed step also triggers a new PickGoal. Fleeing uses fleeSpeed, runs,
                    // and aims 8 m out; the other moods walk at guardSpeed with goals 2.5 m out.
                    if (!hasGoal || StepMove(move, moveGoal, fleeing ? fleeSpeed : guardSpeed, fleeing ? 1f : 0f) == MoveFailure) { hasGoal = PickGoal(move, position, awayDirection, fleeing ? fleeDistance : guardRange, fleeing ? fleeSpeed : guardSpeed, fleeing ? 1f : 0f); }
                }

                // BackOff never cowers. Guard cowers when caught, and Flee also cowers when no
                // goal could be found.
                if ((caught || fleeing && !hasGoal) && mood != Mood.BackOff)
                {
                    // Caught up with, or nowhere to go: it cowers.
                    ModLogger.LogDebug("cower " + creature.name + " " + (caught ? "caught" : "trapped") + " dist=" + distance.ToString("0.0") + " mood=" + mood);
                    move.StopMove();
                    hasGoal = false;
                    if (fear != null) { fear.Panic(UnityEngine.Random.Range(4f, 7f)); }

                    Whimper(now);
                    return;
                }

                // A fleeing creature faces where it is going and whimpers while the player is
                // within 8 m. The other moods keep facing the player while they back away.
                if (fleeing) { move.TurnToNavDirection(this, 1f); if (distance < 8f) { Whimper(now); } return; }
                move.TurnTo(-awayDirection, this, 0.6f);

                // Stops moving once far enough away or when no goal is left.
                if (farEnough || !hasGoal)
                {
                    if (move.moveType != ThunderRoad.BrainModuleMove.MoveType.None) { move.StopMove(); }
                    hasGoal = false;
                }
            }
            catch (Exception error)
            {
                ModLogger.LogError("mood", error);
            }
        }

        private static ThunderRoad.AI.State StepMove(ThunderRoad.BrainModuleMove move, UnityEngine.Vector3 target, float speed, float runFactor)
        {
            // A NavMesh move in progress is stopped first, so this direct move cycle takes over.
            if (move.moveType == ThunderRoad.BrainModuleMove.MoveType.NavMesh) { move.StopMove(); }

            return move.UpdateMoveCycle(target, 0f, 1f, speed, runFactor, 0f, false, 0f, 0f);
        }

        private bool PickGoal(ThunderRoad.BrainModuleMove move, UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, float range, float speed, float runFactor)
        {
            for (int index = 0; index < goalTurns.Length; index++)
            {
                // Each heading in goalTurns is tried in turn. The candidate is range meters away
                // along the away direction, turned by that many degrees about the vertical axis.
                UnityEngine.Vector3 candidate = origin + UnityEngine.Quaternion.Euler(0f, goalTurns[index], 0f) * direction * range;
                // A candidate counts as reachable when its first move step does not fail, and that
                // step is already the start of the move toward it.
                if (StepMove(move, candidate, speed, runFactor) == MoveFailure) { continue; }

                moveGoal = candidate;
                ModLogger.LogDebug("goal " + creature.name + " " + mood + " " + range.ToString("0.0") + "m turn=" + goalTurns[index].ToString("0"));
                return true;
            }
            // False when every heading fails, so the caller has no goal.
            return false;
        }

        private void Whimper(float now)
        {
            if (now < nextWhimperTime) { return; }
            // At most one whimper every 2.2 to 4 seconds, and the timer advances even when nothing
            // plays.
            nextWhimperTime = now + UnityEngine.Random.Range(2.2f, 4f);

            try
            {
                ThunderRoad.BrainModuleSpeak speak = GetBrainModule<ThunderRoad.BrainModuleSpeak>();

                if (speak == null || speak.isSpeaking || speak.voiceData == null) { return; }
                ThunderRoad.VoiceData.Dialog dialog;
                if (!speak.voiceData.TryGetDialog(ThunderRoad.BrainModuleSpeak.hashMuffled, out dialog)) { return; }

                speak.Play(ThunderRoad.BrainModuleSpeak.hashMuffled);
                whimperCount++;
            }
            catch (Exception error)
            {
                ModLogger.LogError("whimper", error);
            }
        }

        // While unconscious: a snore every so often, and nothing else.
        private void Snore(float now)
        {
            // Snores come every snoreInterval × 0.85 to 1.2 seconds, about 3.1 to 4.3 seconds with
            // the default.
            if (now < nextSnoreTime || !RealisticDeaths.Settings.Groans) { return; }

            nextSnoreTime = now + snoreInterval * UnityEngine.Random.Range(0.85f, 1.2f);

            try
            {
                UnityEngine.AudioClip clip = DeathSounds.PickVoiceClip(creature.data != null && creature.data.gender == ThunderRoad.CreatureData.Gender.Female);
                UnityEngine.AudioSource source = (clip != null) ? GetBreathSource() : null;

                if (source == null) { return; }

                source.clip = clip;
                source.volume = 0.35f;
                // A voice clip pitched down and played quietly on the shared breath source.
                source.pitch = UnityEngine.Random.Range(0.82f, 0.9f);
                source.Play();
                snoreCount++;
            }
            catch (Exception error)
            {
                ModLogger.LogError("snore", error);
            }
        }

        /// <summary>
        /// Any error from the brain lookup is treated as a missing module.
        /// </summary>
        private T GetBrainModule<T>() where T : ThunderRoad.BrainData.Module, new()
        {
            try
            {
                return (creature.brain != null && creature.brain.instance != null) ? creature.brain.instance.GetModule<T>(false) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void ReleaseManualControl()
        {
            // Cleared before the calls below, so a failure still leaves the flag off.
            manualControl = false;

            try
            {
                if (creature.brain != null) { creature.brain.isManuallyControlled = false; }
                ThunderRoad.BrainModuleMove move = GetBrainModule<ThunderRoad.BrainModuleMove>();
                // Removes the turn this tracker set and stops a NavMesh move it may have left
                // running.
                if (move != null) { move.StopTurn(this); if (move.moveType == ThunderRoad.BrainModuleMove.MoveType.NavMesh) { move.StopMove(); } }
            }
            catch (Exception error)
            {
                ModLogger.LogError("unmanual", error);
            }
        }

        private void Breathe(float now)
        {
            // Hard breathing, quicker as the blood drains.
            bool brokenRibs = BoneBreakHandler.HasBreak(creature, Phase.FinalAlt, 0);
            // Broken ribs alone, with blood loss below the threshold, give a lighter and quicker
            // breath pattern.
            bool ribsOnly = brokenRibs && bloodLoss < bloodLossThreshold;
            // Breathing starts only with heavy blood loss or broken ribs, and only with Groans on.
            if ((bloodLoss < bloodLossThreshold && !brokenRibs) || now < nextBreathTime || !RealisticDeaths.Settings.Groans) { return; }

            float drain = UnityEngine.Mathf.InverseLerp(bloodLossThreshold, collapseBlood, bloodLoss);
            // The timer is set before the checks below, so a skipped breath waits a full interval.
            // For example, a blood loss of 0.375 gives drain 0.5 and an interval of 2.4 seconds
            // ±15%; ribs alone give 2.2 to 3.6 seconds.
            nextBreathTime = now + (ribsOnly ? UnityEngine.Random.Range(2.2f, 3.6f) : (UnityEngine.Mathf.Lerp(breathIntervalMax, breathIntervalMin, drain) * UnityEngine.Random.Range(0.85f, 1.15f)));

            try
            {
                // Never over speech, or over a breath already playing.
                ThunderRoad.BrainModuleSpeak speak = GetBrainModule<ThunderRoad.BrainModuleSpeak>();
                if (speak != null && speak.isSpeaking) { return; }
                if (breathSource != null && breathSource.isPlaying) { return; }

                UnityEngine.AudioClip clip = DeathSounds.PickVoiceClip(creature.data != null && creature.data.gender == ThunderRoad.CreatureData.Gender.Female);
                if (clip == null) { return; }

                UnityEngine.AudioSource source = GetBreathSource();

                if (source == null) { return; }

                source.clip = clip;
                // The volume rises from 0.45 to 0.8 with the drain, 0.625 at the halfway point.
                // Ribs alone play at a fixed 0.4.
                source.volume = ribsOnly ? 0.4f : UnityEngine.Mathf.Lerp(0.45f, 0.8f, UnityEngine.Mathf.InverseLerp(bloodLossThreshold, collapseBlood, bloodLoss));
                // The pitch rises by up to 0.06 as the creature drains.
                source.pitch = ribsOnly ? UnityEngine.Random.Range(1.02f, 1.1f) : (UnityEngine.Random.Range(0.94f, 1.04f) + drain * 0.06f);
                source.Play();
                breathCount++;
                if (!loggedBreathing)
                {
                    loggedBreathing = true;
                    ModLogger.LogDebug("breathing hard " + creature.name + " blood=" + bloodLoss.ToString("0.00"));
                }
            }
            catch (Exception error)
            {
                ModLogger.LogError("breathe", error);
            }
        }

        private UnityEngine.AudioSource GetBreathSource()
        {
            // One source for each wound, created on first use and shared by breaths, snores and
            // gurgles.
            if (breathSource != null) { return breathSource; }

            ThunderRoad.RagdollPart head = (creature.ragdoll != null) ? creature.ragdoll.headPart : null;
            // There is no source without a head. Callers then skip the sound.
            if (head == null) { return null; }
            UnityEngine.GameObject holder = new UnityEngine.GameObject("RealisticDeaths Breath");

            // Parented to the head, so the sound follows it.
            holder.transform.SetParent(head.transform, false);
            breathSource = holder.AddComponent<UnityEngine.AudioSource>();
            breathSource.playOnAwake = false;
            // Fully 3D with no doppler.
            breathSource.spatialBlend = 1f;
            breathSource.dopplerLevel = 0f;
            breathSource.minDistance = 2f;
            breathSource.outputAudioMixerGroup = ThunderRoad.ThunderRoadSettings.GetAudioMixerGroup(BreathMixer);

            return breathSource;
        }

        private void UpdatePress()
        {
            // A free hand held against the worst wound.
            if (!IsActive || !RealisticDeaths.Settings.HoldWounds || creature.ragdoll == null || creature.ragdoll.ik == null)
            {
                ReleasePress();
                return;
            }

            int hand;
            int index = ChoosePressWound(out hand);

            // Wounds are held only while standing. Otherwise the hand is let go.
            if (index < 0 || !IsStanding)
            {
                ReleasePress();
                return;
            }
            BleedWound bleed = bleeds[index];
            ThunderRoad.IkController ik = creature.ragdoll.ik;

            // The anchor is rebuilt only when the hand or the wound changes or the anchor has been
            // destroyed; otherwise it keeps following its bone.
            if (hand != pressHand || index != pressIndex || pressAnchor == null)
            {
                ReleasePress();

                // Uses the animation bone when there is one, so the anchor follows the animated
                // pose.
                UnityEngine.Transform bone = (bleed.Part.bone != null && bleed.Part.bone.animation != null) ? bleed.Part.bone.animation : bleed.Part.transform;

                pressAnchor = new UnityEngine.GameObject("RealisticDeaths Press").transform;
                pressAnchor.SetParent(bone, false);

                ThunderRoad.RagdollHand ragdollHand = (hand == 0) ? creature.handLeft : creature.handRight;

                // The palm turned onto the wound, with the grip offset taken back so the palm meets it.
                UnityEngine.Vector3 normal = bone.TransformDirection(bleed.LocalDirection).normalized;
                UnityEngine.Quaternion handRotation = ragdollHand.transform.rotation;
                // Turns the hand so its local back axis points into the wound, against the outward
                // normal.
                UnityEngine.Quaternion rotation = UnityEngine.Quaternion.FromToRotation(handRotation * UnityEngine.Vector3.back, -normal) * handRotation;
                // The grip's offset from the hand, in the hand's own space.
                UnityEngine.Vector3 gripOffset = (ragdollHand.grip != null) ? (UnityEngine.Quaternion.Inverse(handRotation) * (ragdollHand.grip.position - ragdollHand.transform.position)) : UnityEngine.Vector3.zero;

                // Moves the anchor back by the rotated grip offset, so the grip point, not the
                // hand origin, ends up pressOffset above the wound.
                pressAnchor.position = bone.TransformPoint(bleed.LocalPoint) + normal * pressOffset - rotation * gripOffset;
                pressAnchor.rotation = rotation;
                pressHand = hand;
                pressIndex = index;
                ModLogger.LogDebug("press " + creature.name + " " + ((hand == 0) ? "left" : "right") + " on " + bleed.Part.name);
            }

            // The IK is set only when its target is not already the anchor, so the target is not
            // reset every frame.
            if (((hand == 0) ? ik.handLeftTarget : ik.handRightTarget) != pressAnchor)
            {
                ik.SetHandAnchor((hand == 0) ? ThunderRoad.Side.Left : ThunderRoad.Side.Right, pressAnchor);
            }
        }

        private int ChoosePressWound(out int hand)
        {
            hand = -1;

            // When the worst wound is too slight to bother with there is nothing to press.
            int worst = WorstBleed();

            // No hand is used when the worst wound's effective rate is below 0.0015. For example,
            // a rate of 0.002 at 50% WoundBleed counts as 0.001 and is not pressed.
            if (worst < 0 || bleeds[worst].Rate * RealisticDeaths.Settings.WoundBleed / 100f < 0.0015f)
            {
                return -1;
            }
            ThunderRoad.RagdollPart part = bleeds[worst].Part;

            // The hand on the wounded arm's own side is never used.
            int woundSide = Throe.GetArmIndex(creature, part);
            ThunderRoad.IkController ik = creature.ragdoll.ik;

            // A hand on the other side of the wound, not dead, not holding anything and not anchored elsewhere.
            for (int pass = 0; pass < 2 && hand < 0; pass++)
            {
                // The left hand is tried before the right.
                for (int step = 1; step >= 0; step--)
                {
                    int side = (pass == 0) ? 1 - step : step;

                    if (side == woundSide || armDead[side]) { continue; }

                    ThunderRoad.RagdollHand ragdollHand = (side == 0) ? creature.handLeft : creature.handRight;

                    if (ragdollHand == null || ragdollHand.isSliced || ragdollHand.grabbedHandle != null) { continue; }

                    UnityEngine.Transform target = (side == 0) ? ik.handLeftTarget : ik.handRightTarget;
                    // A hand whose IK already follows some other target is left alone, but our own
                    // anchor does not block it.
                    if (target != null && target != pressAnchor) { continue; }
                    hand = side;
                    break;
                }
            }

            // -1 when no hand qualifies, even if there is a wound.
            if (hand < 0) { return -1; }

            return worst;
        }

        private void ReleasePress()
        {
            // Does nothing when no hand is pressing, so it can be called every frame.
            if (pressAnchor == null && pressHand < 0) { return; }
            ModLogger.LogDebug("press off " + ((creature != null) ? creature.name : "?"));

            try
            {
                ThunderRoad.IkController ik = (creature != null && creature.ragdoll != null) ? creature.ragdoll.ik : null;

                if (ik != null && pressHand >= 0)
                {
                    // Only ours to let go of, in case the hand has gone to something else.
                    if (((pressHand == 0) ? ik.handLeftTarget : ik.handRightTarget) == pressAnchor)
                    {
                        ik.SetHandAnchor((pressHand == 0) ? ThunderRoad.Side.Left : ThunderRoad.Side.Right, null);
                    }
                }
            }
            catch (Exception error)
            {
                ModLogger.LogError("unpress", error);
            }

            // The anchor object is destroyed even when the IK could not be cleared.
            if (pressAnchor != null) { UnityEngine.Object.Destroy(pressAnchor.gameObject); }

            pressAnchor = null;
            pressHand = -1;
            pressIndex = -1;
        }

        private void BleedOut()
        {
            int worst = WorstBleed();

            // The death's source is the worst live bleed's hit. Without one it is the last bleed
            // recorded, and with no bleeds at all a new snapshot with Pierce damage.
            CollisionSnapshot source = (worst >= 0) ? bleeds[worst].Source : ((bleeds.Count > 0) ? bleeds[bleeds.Count - 1].Source : new CollisionSnapshot
                {
                    damageType = ThunderRoad.DamageType.Pierce
                });
            // A live bleed's hit lands where its wound is now, as the body may have moved since.
            if (worst >= 0) { source.contactPoint = bleeds[worst].Part.transform.TransformPoint(bleeds[worst].LocalPoint); }

            ModLogger.LogDebug("collapse " + creature.name + " blood=" + bloodLoss.ToString("0.00"));
            // Ends the wound before the fall or kill below, so this tracker's modifiers are
            // already gone when those run.
            EndWound();

            if (RealisticDeaths.Settings.Crippling)
            {
                // With Crippling on, the creature gets a fall from blood loss.
                RealisticDeaths.Throes.TryStartFall(creature, source.ToPenetratingDamage(creature), RealisticDeaths.Fall.Blood);
            }

            // Killed directly only if no throe started and it is still alive.
            if (creature.isKilled || RealisticDeaths.Throes.FindThroe(creature) != null) { return; }
            try
            {
                creature.Kill(source.ToDamageStruct(creature));
            }
            catch (Exception error)
            {
                ModLogger.LogError("bled out", error);
            }
        }

        internal void EndWound()
        {
            // Safe to call more than once: only the first call undoes anything.
            if (ended) { return; }
            ended = true;
            ModLogger.LogDebug("wounded end " + (creature != null ? creature.name : "?") + " " + endReason + " blood=" + bloodLoss.ToString("0.00") + " bleeds=" + bleeds.Count + ((startTime >= 0f) ? " after " + (UnityEngine.Time.time - startTime).ToString("0.0") + "s" : ""));
            ReleasePress();
            if (manualControl) { ReleaseManualControl(); }
            // A breath that is still playing gets 3 seconds to finish before its object is
            // destroyed.
            if (breathSource != null) { UnityEngine.Object.Destroy(breathSource.gameObject, breathSource.isPlaying ? 3f : 0f); }
            breathSource = null;
            if (creature == null) { return; }
            try
            {
                if (creature.brain != null) { creature.brain.RemoveNoStandUpModifier(this); }
                // Eyes stay shut when the creature is dying or killed.
                if (eyesClosed && endReason != "dying" && endReason != "killed") { Throe.OpenEyes(creature); }
                eyesClosed = false;
                if (speedModified)
                {
                    ThunderRoad.BrainModuleMelee melee = GetMelee();
                    if (melee != null) { melee.animationSpeedMultiplier = 1f; }
                }
                if (speedModified && creature.locomotion != null) { creature.locomotion.RemoveSpeedModifier(this); }
                speedModified = false;
                for (int side = 0; side < 2; side++)
                {
                    ThunderRoad.RagdollHand hand = (side == 0) ? creature.handLeft : creature.handRight;
                    // Removed from both hands. Removing a handler that was never added is harmless
                    // for C# events.
                    if (hand != null) { hand.OnGrabEvent -= OnHandGrab; }
                }
                if (physicsForced && creature.ragdoll != null && creature.ragdoll.forcePhysic != null) { creature.ragdoll.forcePhysic.Remove(this); }
                physicsForced = false;

                // Pins are reset only for a creature that is alive, not in throes, and standing.
                // Otherwise whatever state it is now in is left alone.
                if (armPinChanged && !creature.isKilled && RealisticDeaths.Throes.FindThroe(creature) == null && creature.ragdoll != null && creature.ragdoll.state == ThunderRoad.Ragdoll.State.Standing)
                {
                    creature.ragdoll.ResetPinForce(true, false, 0);
                }
            }
            catch (Exception error)
            {
                ModLogger.LogError("wounded end", error);
            }
            // The pallor stays after death. The skin is reset only when the mod is turned off, or
            // by RemoveWound on despawn.
            if (endReason == "mod off") { RestorePale(); }
        }

        internal void RestorePale()
        {
            // Nothing to restore when the color was never changed.
            if (!colorSaved || creature == null) { return; }

            try
            {
                creature.SetColor(originalColor, ThunderRoad.Creature.ColorModifier.Skin, true);
            }
            catch (Exception error)
            {
                ModLogger.LogError("unpale", error);
            }

            paleness = 0f;
        }

        internal static void RemoveWound(ThunderRoad.Creature target, bool despawn)
        {
            for (int index = ActiveWounds.Count - 1; index >= 0; index--)
            {
                // Every tracker for the creature is removed, scanning backward so RemoveAt is
                // safe.
                if (ActiveWounds[index].creature != target) { continue; }
                if (despawn) { ActiveWounds[index].endReason = "despawn"; }
                ActiveWounds[index].EndWound();
                // On despawn the skin color is put back after the wound ends.
                if (despawn) { ActiveWounds[index].RestorePale(); }
                ActiveWounds.RemoveAt(index);
            }
        }

        internal static void ClearAll()
        {
            // Each wound is ended before the list is cleared. Pallor stays unless a wound's reason
            // was "mod off".
            foreach (WoundTracker wound in ActiveWounds)
            {
                wound.EndWound();
            }
            ActiveWounds.Clear();
        }

        internal string DebugSummary()
        {
            // A single line with every counter and flag, used in the periodic wounded log.
            return "blood=" + bloodLoss.ToString("0.000") + " rate=" + TotalBleedRate.ToString("0.0000") + " bleeds=" + bleeds.Count.ToString() + " legs=" + legDamage[0].ToString("0.0") + "/" + legDamage[1].ToString("0.0") + " limp=" + LimpLeg + " arms=" + (armDead[0] ? "L" : "-") + (armDead[1] ? "R" : "-") + " press=" + pressHand + " manual=" + manualControl + " pale=" + paleness.ToString("0.00") + " drips=" + dripCount + " beats=" + beatCount + " buckles=" + buckleCount + " decals=" + bloodMarkCount + " breaths=" + breathCount + " mood=" + mood + " shock=" + ShockLevel.ToString("0.00") + " snores=" + snoreCount + " whimpers=" + whimperCount + " nose=" + (noseBleedUntil > UnityEngine.Time.time) + " noseDrips=" + noseDripCount + " lung=" + lungCollapsed + " coughs=" + coughCount + " faceStains=" + faceStainCount + " jaw=" + (jawSpasmUntil > UnityEngine.Time.time) + " down=" + legDown + " downs=" + legDownCount + " cries=" + cryCount + " ribPains=" + ribPainCount + " ribBreaks=" + ribBreakCount + " puncture=" + ((punctureTime >= 0f) ? (punctureTime - UnityEngine.Time.time).ToString("0.0") : "-") + " groggy=" + (groggyUntil > UnityEngine.Time.time) + " koEyes=" + eyesClosed;
        }

        /// <summary>
        /// The values are ordered by how far the creature has given up on fighting.
        /// </summary>
        private enum Mood
        {
            Fight = 0,
            BackOff = 1,
            Guard = 2,
            Flee = 3,
        }

        /// <summary>
        /// One bleed, with its location stored in the part's local space.
        /// </summary>
        private struct BleedWound
        {
            public ThunderRoad.RagdollPart Part;
            public UnityEngine.Vector3 LocalPoint;
            public UnityEngine.Vector3 LocalDirection;
            /// <summary>
            /// The base rate before the setting and press scaling. UpdateBleeding lowers it as the
            /// wound clots, or sets it to 0 when the part is gone.
            /// </summary>
            public float Rate;
            public bool IsArtery;
            /// <summary>
            /// The hit that caused the bleed, used for the fall and kill if the creature bleeds
            /// out.
            /// </summary>
            public CollisionSnapshot Source;
        }
    }
}
