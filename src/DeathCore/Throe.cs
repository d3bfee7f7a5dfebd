/*
 * Drives the blood and timing of one dying creature. Wound spurts or drips come from the wound
 * part, mouth bleeding also marks the face, and floor pools grow under both. A separate step rolls
 * the cause-dependent progress thresholds (FallProgressA to E and the posture window) that other
 * code compares against death progress. The blood effect assets are static: they are looked up
 * lazily, only once, and shared by every instance. Per-frame calls feed UpdateBleeding and
 * UpdateMouthBleeding a 0–1 progress and a time. StopBleeding detaches the live pools.
 * RollDeathTimeline reads IsCrawling and IsSeizing, so RollCrawlAndSeizure must run before it.
 */
using System;
using System.Collections.Generic;
using ThunderRoad;
using ThunderRoad.Reveal;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DeathCore
{
    internal sealed partial class Throe
    {
        private static EffectData bleedEffect;
        private static EffectData dropEffect;
        /// <summary>
        /// Set before the catalog lookup, so a missing effect is looked up and reported once per
        /// process, not on every frame.
        /// </summary>
        private static bool effectsLoaded;
        private static EffectModuleReveal bloodStainEffect;
        private static EffectModuleReveal slashStainEffect;
        /// <summary>
        /// Same once-only rule as effectsLoaded, for the skin stain modules.
        /// </summary>
        private static bool stainEffectsLoaded;
        /// <summary>
        /// Counts face stains on this creature, capped by maxStains. Floor decals are counted
        /// separately in bloodStainCount.
        /// </summary>
        private int stainCount;
        private readonly bool ShouldSettleOnWound;
        /// <summary>
        /// Upper bound on the wound floor pool's width in UpdateBleeding.
        /// </summary>
        private readonly float WoundOffset;
        /// <summary>
        /// Time of the next floor-pool step during the throes, advanced by throesStep.
        /// </summary>
        private float nextDropTime;
        private ShrinkingDecal bloodStain;
        private Vector3 bloodStainPosition;
        private float bloodStainWidth;
        private ShrinkingDecal mouthDecal;
        private Vector3 mouthDecalPoint;
        /// <summary>
        /// Current mouth pool width, starting at 0.12 and growing by 0.035 per call up to 0.45.
        /// </summary>
        private float mouthPoolAmount;
        /// <summary>
        /// Floor decals spawned by this instance through SpawnFloorDecal. Wound and mouth pools
        /// share this count and its BloodMarks cap.
        /// </summary>
        private int bloodStainCount;
        private int bleedCount;
        private int mouthBleedCount;
        private int bleedStartCount;
        /// <summary>
        /// Intensity of the follow-up spurt that is armed after each stump spurt.
        /// </summary>
        private float pendingDripIntensity;
        private Posture posture;
        private int fencingSide;
        private float postureEndProgress;
        private float strangleEndTerminal;
        private float deathTimer;
        private bool hasHeadWound;
        private bool AnimationStopped;
        private bool HasSevered;
        private float sequenceDelay;
        private bool IsSuspended;
        private float SettleTimer;
        private float sensoryFade;
        private string deathMessage;
        private float breathTimer;
        private float heartbeatTimer;
        private int seizureCycles;
        private int sliceCount;
        private int spasmCount;
        private RagdollPart hitPart;
        private bool collisionSliceable;
        private int hiddenRendererBaseline;
        private int damageTicks;
        private bool isDying;
        private int partHitCount;
        private Item WeaponItem;
        private Goal crawlGoal;
        private bool goalDecided;
        private bool isWeaponGrabbed;
        private RagdollHand grabbingHand;
        private int forcedHand;
        private float forcedStrength;
        private bool hasForcedHand;
        private float crawlAngle;
        private float bloodVolume;
        private float nextReachLogTime;
        private float nextGripLogTime;
        private bool isSuffocating;
        private float PullStartTime;
        private float coolingRate;
        private float GripTimer;
        private int strokeCount;
        private Vector3 lastPosition;
        private float stumbleDuration;
        private float nextStumbleTime;
        private float rigidity;
        private int stumbleCount;
        private int handFlinchSide;
        private float nextHandFlinchTime;
        internal const float MaxBloodTimeout = 3f;
        internal const float MaxBloodSpeed = 25f;
        private const float FloorRayDistance = 2.5f;
        private const float DropHeight = 1.2f;
        private const RagdollPart.Type HeadPartMask = RagdollPart.Type.Head | RagdollPart.Type.Neck | RagdollPart.Type.Torso;
        private const RagdollPart.Type NeckPartMask = RagdollPart.Type.LeftArm | RagdollPart.Type.LeftHand;
        private const RagdollPart.Type ChestPartMask = RagdollPart.Type.RightArm | RagdollPart.Type.RightHand;
        private const RagdollPart.Type HeartPartMask = RagdollPart.Type.LeftLeg | RagdollPart.Type.LeftFoot;
        private const RagdollPart.Type BrainPartMask = RagdollPart.Type.RightLeg | RagdollPart.Type.RightFoot;
        private int kickCount;
        private const int BaseStateHash = 736359815;
        private int RetakeCount;
        internal readonly Creature creature;
        private readonly Ragdoll ragdoll;
        private readonly RagdollPart torsoPart;
        private readonly RagdollPart spinePart;
        private readonly RagdollPart headPart;
        private readonly RagdollHand leftHand;
        private readonly RagdollHand rightHand;
        private readonly RagdollPart WoundPart;
        private readonly Vector3 WoundLocalPoint;
        private readonly Vector3 WoundLocalDirection;
        private readonly DamageType DamageKind;
        private readonly bool ByPlayer;
        private float StartTime;
        private float Duration;
        private float RolledDuration;
        private readonly float RandomSeed;
        private bool IsCrawling;
        private bool IsSeizing;
        private readonly bool CanCrawl2;
        private RealisticDeaths.Cause cause;
        private readonly bool HasStump;
        private bool chokeStarted;
        private readonly Vector3 StartPosition;
        private Phase phase;
        private float ThroesStartTime;
        private float ThroesBlend;
        private string EndReason;
        private bool IsThroesActive;
        private bool IsBackFall;
        private string ClipName;
        private float PinTimer;
        private bool HasAnnounced;
        private string PendingState;
        private float SwingTime;
        private bool isClotted;
        private bool StoppedDeathModule;
        private Vector3 Velocity;
        private Vector3 lastHitNormal;
        private float ThroesEndTime;
        private bool firstCryDone;
        private bool isStunned;
        private bool IsLooping;
        private int minClipIndex;
        private bool isRolling;
        private bool isPulseWeak;
        private float RollStartTime;
        private float woundWidth;
        private float twitchLength;
        private float twitchStrength;
        private Vector3 cachedNormal;
        private int twitchPartIndex;
        private float nextTwitchTime;
        private float reachDuration;
        private int gripHandIndex;
        private float dripInterval;
        private float heaveDuration;
        private float nextHeaveTime;
        private float pelvisSwayAngle;
        private float splatterRate;
        private float nextPelvisSwayTime;
        private float dripDecay;
        private float dripSpeed;
        private float nextHeadTurnTime;
        private float stainTimer;
        private AudioSource GroanSource;
        private bool GroanPaused;
        private float heightAboveGround;
        private float forcedGripWeight;
        private bool IkDisabled;
        private bool isPlayingSplat;
        private float nextBlockCheckTime;
        private bool IsBellyFall;
        private float dripDelay;
        private float clotTimer;
        private float rollTargetAngle;
        private float nextRollLogTime;
        private RagdollPart LeftThigh;
        private RagdollPart RightThigh;
        private RagdollPart LeftShin;
        private RagdollPart RightShin;
        private RagdollPart SpinePart;
        private readonly bool IsLiving;
        private readonly CollisionSnapshot DamageContext;
        private readonly RealisticDeaths.Fall FallKind;
        private bool isFalling;
        private readonly Item SourceItem;
        private Grip GripState;
        private int mainGripHand;
        private bool isHoldingWeapon;
        private float assistLoss;
        private float crawlLimit;
        private bool isCrawlingLeft;
        private float crawlStamina;
        private Transform bleedAnchor;
        private bool isAnchored;
        private bool IsPossumActive;
        private int possumCount;
        private CollisionInstance lastCollision;
        private bool isCollisionFatal;
        private bool isReleased;
        private Vector3 collisionPoint;
        private Vector3 collisionNormal;
        private float collisionForce;
        private RealisticDeaths.Organ OrganHit;
        private bool HasArmStump;
        private RagdollPart gripTarget;
        private Vector3 impactDirection;
        private float clampWeight;
        private int impactFrames;
        private bool hushed;
        private int gurgleCount;
        private int breathCount;
        private int cryCount;
        private int hushCount;
        private int moanCount;
        private int fallTicks;
        private bool isFinished;

        /// <summary>
        /// The Bleeding setting can switch blood off outright. If the content-flag query throws,
        /// blood stays on.
        /// </summary>
        private static bool IsBleedingEnabled()
        {
            if (!RealisticDeaths.Settings.Bleeding)
            {
                return false;
            }
            try
            {
                return GameManager.CheckContentActive(BuildSettings.ContentFlag.Blood, BuildSettings.ContentFlagBehaviour.Discard);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Leaves either field null when the catalog lacks that entry. Callers check for null
        /// before spawning, so missing assets just disable that kind of blood.
        /// </summary>
        private static void LoadBloodEffects()
        {
            if (effectsLoaded)
            {
                return;
            }
            effectsLoaded = true;
            bleedEffect = Catalog.GetData<EffectData>("PenetrationDeepBleeding", false);
            dropEffect = Catalog.GetData<EffectData>("DropBlood", false);
            if (bleedEffect == null || dropEffect == null)
            {
                ModLogger.LogWarning("Blood effects missing: bleed=" + (bleedEffect != null).ToString() + " drop=" + (dropEffect != null).ToString());
            }
        }

        /// <summary>
        /// Picks a width by body part: 0.95 for neck and torso, 0.7 for head and legs, 0.5 for
        /// everything else and for a null part.
        /// </summary>
        private static float GetMaxPoolWidth(RagdollPart part)
        {
            if (part == null)
            {
                return 0.5f;
            }
            switch (part.type)
            {
                case RagdollPart.Type.Neck:
                case RagdollPart.Type.Torso:
                    return 0.95f;
                case RagdollPart.Type.Head:
                case RagdollPart.Type.LeftLeg:
                case RagdollPart.Type.RightLeg:
                    return 0.7f;
                default:
                    return 0.5f;
            }
        }

        /// <summary>
        /// Piecewise-linear rate curve with its knee at FallProgressA, clamped to 0.3–0.92. Before
        /// the knee it runs from lerpLow to lerpMid, and after it from lerpMid to lerpHigh.
        /// Example: with a knee of 0.6 and progress 0.3, the result is halfway between lerpLow and
        /// lerpMid.
        /// </summary>
        private float GetPoolCurve(float progress)
        {
            progress = Mathf.Clamp01(progress);
            float knee = Mathf.Clamp(FallProgressA, 0.3f, 0.92f);
            if (progress < knee)
            {
                return Mathf.Lerp(lerpLow, lerpMid, progress / knee);
            }
            return Mathf.Lerp(lerpMid, lerpHigh, (progress - knee) / (1f - knee));
        }

        /// <summary>
        /// Runs every frame. It spawns wound blood on a timer held in PreviousFrameTime, then, only
        /// during the throes, grows or replaces the floor pool below the wound on its own
        /// throesStep timer.
        /// </summary>
        private void UpdateBleeding(float progress, float time)
        {
            if (!ShouldSettleOnWound || !IsBleedingEnabled())
            {
                return;
            }
            LoadBloodEffects();
            // Flow falls linearly from 1 at progress 0 to 0.3 at progress 1, so both the intensity
            // and the frequency of bleeding taper as death nears.
            float flow = Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(progress));
            // A negative timer means no bleed has fired yet, so the first call fires at once.
            if (PreviousFrameTime < 0f)
            {
                PreviousFrameTime = time;
            }
            // A stump side of 0 or more takes the pulsing path. Otherwise the wound drips on a
            // slower randomized interval.
            if (GetStumpSide() >= 0)
            {
                if (time >= PreviousFrameTime)
                {
                    // The curve value is treated as events per minute: a value of 120 gives 60/120
                    // = 0.5 s to the next spurt, jittered by ±5%.
                    PreviousFrameTime = time + 60f / GetPoolCurve(progress) * Random.Range(0.95f, 1.05f);
                    float intensity = sliceRadius * flow * (IsSqueezed() ? squeezedSpurtScale : 1f);
                    if (SpawnBleedEffect(GetWoundPoint(), GetWoundDirection(), WoundPart.transform, intensity))
                    {
                        bleedCount++;
                        bleedStartCount++;
                    }
                    // Each spurt arms a weaker follow-up after followUpSpurtDelay, at 45% of the
                    // spurt's intensity. A value of -1 marks the follow-up as spent.
                    ReleaseTimer = time + followUpSpurtDelay;
                    pendingDripIntensity = intensity * 0.45f;
                }
                else if (ReleaseTimer >= 0f && time >= ReleaseTimer)
                {
                    // Cleared before spawning so the follow-up fires at most once per spurt.
                    ReleaseTimer = -1f;
                    SpawnBleedEffect(GetWoundPoint(), GetWoundDirection(), WoundPart.transform, pendingDripIntensity);
                }
            }
            else if (time >= PreviousFrameTime)
            {
                // Stumps use strongDripInterval and other wounds use woundDripInterval, jittered
                // ±25%. Dividing by flow, floored at 0.35, stretches the gap as flow drops: at
                // flow 0.3 the interval is about 2.86 times longer than at flow 1.
                PreviousFrameTime = time + (HasStump ? strongDripInterval : woundDripInterval) * Random.Range(0.75f, 1.25f) / Mathf.Max(0.35f, flow);
                if (SpawnBleedEffect(GetWoundPoint(), GetWoundDirection(), WoundPart.transform, flow * (HasStump ? sliceRadius : woundDripIntensity)))
                {
                    bleedCount++;
                }
            }
            // Floor pools only form in the throes phase and at most once per throesStep.
            if (phase != Phase.Throes || time < nextDropTime)
            {
                return;
            }
            nextDropTime = time + throesStep;
            PruneDecalTrail();
            Vector3 floorPoint;
            Vector3 floorNormal;
            // With no floor within the ray's reach, no pool is made this step, and the timer has
            // already moved on.
            if (!RaycastFloor(GetWoundPoint(), out floorPoint, out floorNormal))
            {
                return;
            }
            // A new pool starts when none exists, when the current one has expired, or when the
            // wound has moved more than bloodStainMergeDistance horizontally from where the pool
            // began.
            if (bloodStain == null || !bloodStain.IsActive() || GetHorizontalDistance(floorPoint - bloodStainPosition) > bloodStainMergeDistance)
            {
                // At the BloodMarks cap the old pool is neither grown nor replaced.
                if (bloodStainCount >= RealisticDeaths.Settings.BloodMarks)
                {
                    return;
                }
                // The still-live previous pool goes to DecalTrail with its current position, so
                // PruneDecalTrail can later tell whether that decal has been moved or reused.
                if (bloodStain != null && bloodStain.IsActive())
                {
                    GripTarget record = default(GripTarget);
                    record.part = bloodStain;
                    record.offset = bloodStain.Position();
                    DecalTrail.Add(record);
                }
                bloodStainWidth = bloodStainInitialWidth * Random.Range(0.8f, 1.2f);
                bloodStainPosition = floorPoint;
                bloodStain = SpawnFloorDecal(floorPoint, floorNormal, bloodStainWidth);
                return;
            }
            // Growth scales with flow and step length and stops at WoundOffset. Example: a width
            // of 0.3, grow rate 0.2, flow 0.5 and step 0.5 gives 0.35 if WoundOffset allows it.
            bloodStainWidth = Mathf.Min(WoundOffset, bloodStainWidth + bloodStainGrowRate * flow * throesStep);
            bloodStain.Refresh(bloodStainWidth);
        }

        /// <summary>
        /// Called with an amount that scales the mouth spray, the face stain and the mouth pool. It
        /// runs when the creature can choke or is a wound bleeder, and only while blood is enabled
        /// (&amp;&amp; binds before ||).
        /// </summary>
        private void UpdateMouthBleeding(float amount)
        {
            if (!CanChoke() && !ShouldSettleOnWound || !IsBleedingEnabled())
            {
                return;
            }
            LoadBloodEffects();
            // Creatures that can choke bleed from the mouth at full strength. Wound-only bleeders
            // get 60%.
            float scale = CanChoke() ? 1f : 0.6f;
            TryAddStain(amount * scale);
            Vector3 mouth = DeathRules.GetMouthPosition(creature);
            Vector3 forward = creature.centerEyes != null ? creature.centerEyes.forward : headPart.transform.forward;
            // Aims the spray between straight ahead and straight down by mouthSlerpWeight, with
            // random scatter of up to 0.2 so successive sprays differ.
            Vector3 direction = Vector3.Slerp(forward, Vector3.down, mouthSlerpWeight) + Random.insideUnitSphere * 0.2f;
            if (SpawnBleedEffect(mouth + forward * 0.02f, direction, headPart.transform, mouthIntensity * amount * scale))
            {
                mouthBleedCount++;
            }
            Vector3 floorPoint;
            Vector3 floorNormal;
            if (!RaycastFloor(mouth, out floorPoint, out floorNormal))
            {
                return;
            }
            // Same merge rule as the wound pool, measured from where the mouth pool began.
            if (mouthDecal == null || !mouthDecal.IsActive() || GetHorizontalDistance(floorPoint - mouthDecalPoint) > bloodStainMergeDistance)
            {
                if (bloodStainCount >= RealisticDeaths.Settings.BloodMarks)
                {
                    return;
                }
                mouthPoolAmount = 0.12f;
                mouthDecalPoint = floorPoint;
                // The pool is pushed 8 cm forward along the floor, in the direction the face
                // points, so it lands ahead of the head rather than under it.
                mouthDecal = SpawnFloorDecal(floorPoint + Vector3.ProjectOnPlane(forward, floorNormal).normalized * 0.08f, floorNormal, mouthPoolAmount);
                return;
            }
            // Example: starting at 0.12, nine calls reach 0.435 and the tenth is capped at 0.45.
            // Unlike the wound pool, a replaced mouth pool is not added to DecalTrail.
            mouthPoolAmount = Mathf.Min(0.45f, mouthPoolAmount + 0.035f);
            mouthDecal.Refresh(mouthPoolAmount);
        }

        /// <summary>
        /// Resolves both modules together on first use. If no slash module is found, slash stains
        /// fall back to the pierce module, so only a missing pierce module leaves stains disabled.
        /// </summary>
        private static EffectModuleReveal GetStainEffect(bool slash)
        {
            if (!stainEffectsLoaded)
            {
                stainEffectsLoaded = true;
                bloodStainEffect = FindStainModule("PenetrationFlesh", "FleshPierce");
                slashStainEffect = FindStainModule("HitBladeDecalFlesh", "FleshSlash") ?? bloodStainEffect;
                if (bloodStainEffect == null)
                {
                    ModLogger.LogWarning("Blood stain effect missing");
                }
            }
            if (!slash)
            {
                return bloodStainEffect;
            }
            return slashStainEffect;
        }

        /// <summary>
        /// Returns the first reveal module that may draw on ragdoll parts and whose mask texture
        /// address ends with maskSuffix, or null if the effect or such a module is missing.
        /// </summary>
        private static EffectModuleReveal FindStainModule(string effectId, string maskSuffix)
        {
            EffectData data = Catalog.GetData<EffectData>(effectId, false);
            if (data == null || data.modules == null)
            {
                return null;
            }
            foreach (EffectModule module in data.modules)
            {
                EffectModuleReveal reveal = module as EffectModuleReveal;
                if (reveal != null && reveal.allowRagdollPart && reveal.maskTextureContainerAddress != null && reveal.maskTextureContainerAddress.EndsWith(maskSuffix))
                {
                    return reveal;
                }
            }
            return null;
        }

        /// <summary>
        /// Lays face stains down a trail from the mouth. Each accepted stain shifts the next one by
        /// stainGrowth, up to 7 cm, so blood appears to run down the chin.
        /// </summary>
        private void TryAddStain(float amount)
        {
            if (stainCount >= maxStains || headPart.isSliced)
            {
                return;
            }
            Transform eyes = creature.centerEyes;
            Vector3 forward = eyes != null ? eyes.forward : headPart.transform.forward;
            Vector3 up = eyes != null ? eyes.up : headPart.transform.up;
            Vector3 mouth = DeathRules.GetMouthPosition(creature);
            // Down, flattened against the face direction, gives the way blood would run on the
            // face.
            Vector3 drift = Vector3.ProjectOnPlane(Vector3.down, forward);
            // A squared length under 0.04 (length under 0.2) means the face points almost straight
            // up or down. The trail then runs sideways, with SideSign choosing the side.
            if (drift.sqrMagnitude < 0.04f)
            {
                drift = Vector3.Cross(forward, up) * SideSign;
            }
            drift.Normalize();
            // Starts 1.2 cm below the mouth along the head's up axis. Example: with stainGrowth
            // 0.02, the fourth stain (stainCount 3) sits 0.06 m along the drift, and later ones
            // stop at 0.07 m.
            Vector3 point = mouth - up * 0.012f + drift * Mathf.Min(stainCount * stainGrowth, 0.07f);
            if (SpawnRevealStain(creature, RevealMaterials, point, forward, up, revealSize * Random.Range(0.85f, 1.2f), amount, false))
            {
                stainCount++;
            }
        }

        /// <summary>
        /// Projects one blood texture onto the head's reveal materials. It returns true once the
        /// projection coroutine has started, not when it finishes. Returns false when reveal is off
        /// on the platform or in options, when the stain module, texture or head is missing, or
        /// when the head is sliced.
        /// </summary>
        internal static bool SpawnRevealStain(Creature creature, List<RevealMaterialController> controllers, Vector3 point, Vector3 normal, Vector3 up, float size, float amount, bool slash = false)
        {
            // Created outside the try so its completion callback can be passed to the projection.
            EyeRevealer revealer = new EyeRevealer();
            revealer.creature = creature;
            try
            {
                if (!Catalog.gameData.platformParameters.enableEffectReveal || !GameManager.options.enableCharacterReveal)
                {
                    return false;
                }
                EffectModuleReveal stainModule = GetStainEffect(slash);
                if (stainModule == null || stainModule.textureContainer == null || stainModule.revealData == null)
                {
                    return false;
                }
                Texture texture = stainModule.textureContainer.GetRandomTexture();
                if (texture == null)
                {
                    return false;
                }
                RagdollPart head = revealer.creature.ragdoll != null ? revealer.creature.ragdoll.headPart : null;
                if (head == null || head.isSliced)
                {
                    return false;
                }
                // The caller's list doubles as a cache: it is filled from the head renderers only
                // while empty, so later stains reuse the same controllers.
                if (controllers.Count == 0)
                {
                    foreach (Creature.RendererData renderer in head.renderers)
                    {
                        if (renderer != null)
                        {
                            if (renderer.revealDecal != null && renderer.revealDecal.revealMaterialController != null)
                            {
                                controllers.Add(renderer.revealDecal.revealMaterialController);
                            }
                            if (renderer.splitReveal != null && renderer.splitReveal.revealMaterialController != null)
                            {
                                controllers.Add(renderer.splitReveal.revealMaterialController);
                            }
                        }
                    }
                }
                if (controllers.Count == 0)
                {
                    return false;
                }
                // Slash stains stay within ±8° of the given up vector so the cut streak keeps its
                // direction. Other stains take any rotation around the normal.
                Vector3 projectionUp = Quaternion.AngleAxis(slash ? Random.Range(-8f, 8f) : Random.Range(0f, 360f), normal) * up;
                // Amount is clamped to 0–2 before scaling, so at most twice revealAlphaScale
                // reaches the mask.
                float alpha = revealAlphaScale * Mathf.Clamp(amount, 0f, 2f);
                // The projection starts 5 cm out along the normal and casts back toward the
                // surface.
                CoroutineRunner.StartRoutine(RevealMaskProjection.ProjectAsync(point + normal * 0.05f, -normal, projectionUp, 0.12f, size, texture, new Vector4(alpha, 0f, 0f, 0f), controllers, stainModule.revealData, new RevealMaskProjection.OnCompleted(revealer.OnProjectionCompleted)));
                return true;
            }
            catch (Exception e)
            {
                ModLogger.LogError("stain", e);
                return false;
            }
        }

        internal int StainCount()
        {
            return stainCount;
        }

        /// <summary>
        /// Gives each pool a final refresh at its current size, then drops the references so any
        /// later bleeding starts fresh pools. The decals themselves are not removed here.
        /// </summary>
        private void StopBleeding()
        {
            if (bloodStain != null && bloodStain.IsActive())
            {
                bloodStain.Refresh(bloodStainWidth);
            }
            if (mouthDecal != null && mouthDecal.IsActive())
            {
                mouthDecal.Refresh(mouthPoolAmount);
            }
            bloodStain = null;
            mouthDecal = null;
        }

        /// <summary>
        /// Ignores height, so pools on slopes or steps still merge. Example: an offset of (3, 5, 4)
        /// gives 5.
        /// </summary>
        private static float GetHorizontalDistance(Vector3 offset)
        {
            offset.y = 0f;
            return offset.magnitude;
        }

        /// <summary>
        /// Casts from 10 cm above the origin, 2 m down and ignoring triggers, so it finds floor up
        /// to about 1.9 m below the origin. On a miss the outputs fall back to the origin and world
        /// up.
        /// </summary>
        private bool RaycastFloor(Vector3 origin, out Vector3 point, out Vector3 normal)
        {
            RaycastHit hit;
            if (Physics.Raycast(origin + Vector3.up * 0.1f, Vector3.down, out hit, 2f, GetGroundLayerMask(), QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            point = origin;
            normal = Vector3.up;
            return false;
        }

        /// <summary>
        /// Static form of SpawnBleedEffect for callers without an instance. It loads the effects
        /// itself. A near-zero direction is rejected because LookRotation needs a non-zero vector.
        /// </summary>
        internal static bool SpawnBloodDrip(Vector3 position, Vector3 direction, Transform parent, float intensity)
        {
            LoadBloodEffects();
            if (bleedEffect == null || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            try
            {
                EffectInstance instance = bleedEffect.Spawn(position, Quaternion.LookRotation(direction), parent, null, true, null, false, 1f, 1f);
                if (instance == null)
                {
                    return false;
                }
                instance.SetIntensity(intensity);
                instance.End(false, -1f);
                return true;
            }
            catch (Exception e)
            {
                ModLogger.LogError("drip", e);
                return false;
            }
        }

        /// <summary>
        /// One-off floor splat not owned by any instance. It is not counted in bloodStainCount and
        /// not tracked in DecalTrail. It reaches 2.5 m below the position, further than
        /// RaycastFloor.
        /// </summary>
        internal static bool SpawnFloorBlood(Vector3 position, float size)
        {
            if (!RealisticDeaths.Settings.FloorBlood)
            {
                return false;
            }
            LoadBloodEffects();
            RaycastHit hit;
            if (!Physics.Raycast(position + Vector3.up * 0.1f, Vector3.down, out hit, FloorRayDistance, GetGroundLayerMask(), QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (dropEffect == null)
            {
                return false;
            }
            try
            {
                // Random spin around the surface normal so repeated splats don't look identical.
                Quaternion rotation = Quaternion.AngleAxis(Random.Range(0f, 360f), hit.normal) * Quaternion.LookRotation(hit.normal);
                EffectInstance instance = dropEffect.Spawn(hit.point, rotation, null, null, true, null, false, 1f, 1f);
                if (instance == null || instance.effects == null)
                {
                    return false;
                }
                // Only the first decal in the effect is sized and given the BloodLasts lifetime.
                // An effect with no decal returns false without being played.
                foreach (Effect effect in instance.effects)
                {
                    EffectDecal decal = effect as EffectDecal;
                    if (decal != null)
                    {
                        decal.sizeRandomRange = 0f;
                        decal.baseLifeTime = RealisticDeaths.Settings.BloodLasts;
                        decal.size = new Vector3(size, size, DecalDepth);
                        instance.Play(0, false, false);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                ModLogger.LogError("drop", e);
                return false;
            }
        }

        /// <summary>
        /// Expects LoadBloodEffects to have run already; UpdateBleeding and UpdateMouthBleeding
        /// call it first.
        /// </summary>
        private bool SpawnBleedEffect(Vector3 position, Vector3 direction, Transform parent, float intensity)
        {
            if (bleedEffect == null || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            try
            {
                EffectInstance instance = bleedEffect.Spawn(position, Quaternion.LookRotation(direction), parent, null, true, null, false, 1f, 1f);
                if (instance == null)
                {
                    return false;
                }
                instance.SetIntensity(intensity);
                instance.End(false, -1f);
                return true;
            }
            catch (Exception e)
            {
                ModLogger.LogError("bleed", e);
                return false;
            }
        }

        /// <summary>
        /// Spawns a floor decal of the given width with the BloodLasts lifetime and wraps it so its
        /// size can be refreshed later. Every failure returns null, which makes the next pool step
        /// try a fresh spawn.
        /// </summary>
        private ShrinkingDecal SpawnFloorDecal(Vector3 position, Vector3 normal, float size)
        {
            if (!RealisticDeaths.Settings.FloorBlood)
            {
                return null;
            }
            if (dropEffect == null)
            {
                return null;
            }
            try
            {
                Quaternion rotation = Quaternion.AngleAxis(Random.Range(0f, 360f), normal) * Quaternion.LookRotation(normal);
                EffectInstance instance = dropEffect.Spawn(position, rotation, null, null, true, null, false, 1f, 1f);
                if (instance == null || instance.effects == null)
                {
                    return null;
                }
                EffectDecal decal = null;
                foreach (Effect effect in instance.effects)
                {
                    decal = effect as EffectDecal;
                    if (decal != null)
                    {
                        break;
                    }
                }
                if (decal == null)
                {
                    return null;
                }
                decal.sizeRandomRange = 0f;
                decal.baseLifeTime = RealisticDeaths.Settings.BloodLasts;
                decal.size = new Vector3(size, size, DecalDepth);
                instance.Play(0, false, false);
                // Counted only after a successful spawn, so failed attempts don't use up the
                // BloodMarks allowance.
                bloodStainCount++;
                return new ShrinkingDecal(decal);
            }
            catch (Exception e)
            {
                ModLogger.LogError("decal", e);
                return null;
            }
        }

        /// <summary>
        /// Keeps this instance's list of older pools bounded and fresh, in three passes: drop dead
        /// or moved entries, trim to a size budget, then refresh the aged ones.
        /// </summary>
        private void PruneDecalTrail()
        {
            for (int i = DecalTrail.Count - 1; i >= 0; i--)
            {
                ShrinkingDecal decal = DecalTrail[i].part;
                // An entry stays only if its decal is alive and still within 1 cm (squared 0.0001)
                // of where it was recorded. A decal that has moved is treated as no longer this
                // trail's.
                if (decal != null && decal.IsActive() && !((decal.Position() - DecalTrail[i].offset).sqrMagnitude > 0.0001f))
                {
                    continue;
                }
                DecalTrail.RemoveAt(i);
            }
            int maxDecals = GameManager.options != null ? GameManager.options.maxDecals : 50;
            // The global decal budget is split across all active throes, with at least 2 each.
            // Example: 50 / (5 per throe × 2 throes) gives 5 entries.
            int limit = Mathf.Max(2, maxDecals / (decalsPerThroe * Mathf.Max(1, RealisticDeaths.Throes.activeThroes.Count)));
            while (DecalTrail.Count > limit)
            {
                // Entries are appended at the end, so removing from index 0 forgets the oldest
                // first. Entries dropped here are only forgotten, not destroyed.
                DecalTrail.RemoveAt(0);
            }
            for (int i = 0; i < DecalTrail.Count; i++)
            {
                ShrinkingDecal decal = DecalTrail[i].part;
                // Pools older than decalLifetimeThreshold are refreshed at their current size
                // rather than allowed to keep shrinking.
                if (decal.IsOlderThan(decalLifetimeThreshold))
                {
                    decal.Refresh(decal.Size());
                }
            }
        }

        /// <summary>
        /// Diagnostic one-line summary of this instance's blood counters and pool sizes.
        /// </summary>
        internal string DescribeBlood()
        {
            return "bleeder=" + ShouldSettleOnWound.ToString() + " bleeds=" + bleedCount.ToString() + " mouth=" + mouthBleedCount.ToString() + " stains=" + stainCount.ToString() + " decals=" + bloodStainCount.ToString() + " trail=" + DecalTrail.Count.ToString() + " pool=" + bloodStainWidth.ToString("0.00") + "/" + WoundOffset.ToString("0.00") + " mouthPool=" + mouthPoolAmount.ToString("0.00");
        }

        internal int DecalCount()
        {
            return bloodStainCount;
        }

        internal int BleedCount()
        {
            return bleedCount;
        }

        internal int MouthBleedCount()
        {
            return mouthBleedCount;
        }

        /// <summary>
        /// Exact complement of IsCriticalCause; the two lists of causes must be kept in step.
        /// </summary>
        private bool IsNonCritical()
        {
            return cause != RealisticDeaths.Cause.Brain && cause != RealisticDeaths.Cause.Spine && cause != RealisticDeaths.Cause.Shock && cause != RealisticDeaths.Cause.Severed;
        }

        private bool IsCriticalCause()
        {
            return cause == RealisticDeaths.Cause.Brain || cause == RealisticDeaths.Cause.Spine || cause == RealisticDeaths.Cause.Shock || cause == RealisticDeaths.Cause.Severed;
        }

        private bool IsSlowCause()
        {
            return cause == RealisticDeaths.Cause.Body || cause == RealisticDeaths.Cause.Limb || cause == RealisticDeaths.Cause.Gut || cause == RealisticDeaths.Cause.Lung || cause == RealisticDeaths.Cause.Throat || cause == RealisticDeaths.Cause.Skull;
        }

        /// <summary>
        /// The CrawlChance setting is a 0–100 percentage. Throat and skull deaths scale it by
        /// throatCrawlFactor.
        /// </summary>
        private float GetCrawlChance()
        {
            return RealisticDeaths.Settings.CrawlChance * (cause == RealisticDeaths.Cause.Throat || cause == RealisticDeaths.Cause.Skull ? throatCrawlFactor : 1f);
        }

        /// <summary>
        /// Crawling needs at least one hand or foot not held. A living creature then always crawls,
        /// while a slow cause crawls on a percentage roll. Seizing never happens to living
        /// creatures and always happens to shock-like causes. Brain deaths roll brainSeizureChance
        /// as a 0–1 fraction, and other seizure-capable causes roll the SeizureChance percentage.
        /// </summary>
        private void RollCrawlAndSeizure()
        {
            IsCrawling = (!AreBothHandsHeld() || !AreBothFeetHeld()) && (IsLiving || IsSlowCause() && Random.Range(0, 100) < GetCrawlChance());
            IsSeizing = !IsLiving && (IsShockLike() || (cause == RealisticDeaths.Cause.Brain ? Random.value < brainSeizureChance : IsSeizureCapable() && Random.Range(0, 100) < RealisticDeaths.Settings.SeizureChance));
        }

        private bool IsShockLike()
        {
            return cause == RealisticDeaths.Cause.Burn || cause == RealisticDeaths.Cause.Shock || cause == RealisticDeaths.Cause.Strangle;
        }

        private bool IsSeizureCapable()
        {
            return cause != RealisticDeaths.Cause.Spine && cause != RealisticDeaths.Cause.Severed && cause != RealisticDeaths.Cause.Brain && cause != RealisticDeaths.Cause.Heart;
        }

        /// <summary>
        /// True while the cause is not critical and progress hasn't reached the first threshold.
        /// </summary>
        private bool Awake(float progress)
        {
            return IsNonCritical() && progress < FallProgressA;
        }

        internal string GetCauseName()
        {
            return cause.ToString();
        }

        internal bool WasSevered()
        {
            return HasSevered;
        }

        internal bool IsMeshCut()
        {
            return isDying;
        }

        internal bool IsSpasming()
        {
            return IsSuspended;
        }

        internal string GetSpasmReason()
        {
            return deathMessage;
        }

        internal int GetSeizureCycles()
        {
            return seizureCycles;
        }

        internal int GetStumpBleedCount()
        {
            return sliceCount;
        }

        internal int GetSpasmCount()
        {
            return spasmCount;
        }

        internal string GetPostureName()
        {
            return posture.ToString();
        }

        internal string DescribeTerminal()
        {
            return "terminal=" + FallProgressA.ToString("0.00") + "-" + FallProgressB.ToString("0.00") + " tonic=" + FallProgressC.ToString("0.00") + " posture=" + posture.ToString() + "/" + postureEndProgress.ToString("0.00");
        }

        /// <summary>
        /// Sets the progress thresholds as fractions of the death's duration, floored at 3 s so
        /// short deaths don't push them past 1. Most causes then apply fixed caps. tail is a 0.6–1
        /// s gap converted to a fraction.
        /// </summary>
        private void RollDeathTimeline()
        {
            float duration = Mathf.Max(3f, Duration);
            float tail = Random.Range(0.6f, 1f) / duration;
            float roll, threshold;
            switch (cause)
            {
                case RealisticDeaths.Cause.Brain:
                    roll = Random.value;
                    threshold = DamageKind == DamageType.Blunt ? 0.66f : 0.35f;
                    // Non-blunt example: a roll under 0.35 gives Fencing, under 0.35 + 0.65 × 0.55
                    // ≈ 0.708 gives Extensor, and anything higher gives Flexor. Blunt hits raise
                    // the Fencing share to 0.66.
                    posture = roll < threshold ? Posture.Fencing : roll < threshold + (1f - threshold) * 0.55f ? Posture.Extensor : Posture.Flexor;
                    fencingSide = Random.Range(0, 2);
                    // Example: baseHealth 1 plus a 2 s fencing hold over a 10 s death gives 0.3.
                    // The result is clamped to 0.1–0.5, and the posture window ends where the
                    // first threshold begins.
                    postureEndProgress = Mathf.Clamp((baseHealth + (posture == Posture.Fencing ? Random.Range(1.8f, 3.2f) : Random.Range(2.5f, 4f))) / duration, 0.1f, 0.5f);
                    FallProgressA = postureEndProgress;
                    FallProgressB = Mathf.Min(0.82f, FallProgressA + (IsSeizing ? Random.Range(3f, 5f) : Random.Range(1.5f, 2.5f)) / duration);
                    FallProgressC = Mathf.Min(0.88f, FallProgressB + 0.4f / duration);
                    break;
                case RealisticDeaths.Cause.Shock:
                    posture = Posture.Tetany;
                    postureEndProgress = Mathf.Clamp((baseHealth + Random.Range(1.3f, 2f)) / duration, 0.08f, 0.35f);
                    FallProgressA = postureEndProgress;
                    FallProgressB = Mathf.Min(0.82f, FallProgressA + Random.Range(2.5f, 3.5f) / duration);
                    FallProgressC = Mathf.Min(0.88f, FallProgressB + 0.4f / duration);
                    break;
                case RealisticDeaths.Cause.Spine:
                    // All thresholds are zero, so a spine death is past every stage from the
                    // start; IsPastTonic also treats it that way.
                    FallProgressA = FallProgressB = FallProgressC = 0f;
                    break;
                case RealisticDeaths.Cause.Strangle:
                    // Strangling uses fixed fractions regardless of duration, with
                    // strangleEndTerminal placed between the second and third thresholds.
                    FallProgressA = Random.Range(0.22f, 0.3f);
                    FallProgressB = FallProgressA + Random.Range(0.12f, 0.16f);
                    strangleEndTerminal = FallProgressB + Random.Range(0.1f, 0.14f);
                    FallProgressC = strangleEndTerminal + Random.Range(0.1f, 0.14f);
                    break;
                case RealisticDeaths.Cause.Burn:
                    FallProgressA = Random.Range(0.58f, 0.68f);
                    FallProgressB = Mathf.Min(0.85f, FallProgressA + Random.Range(1.2f, 2f) / duration);
                    FallProgressC = Mathf.Min(0.9f, FallProgressB + tail);
                    break;
                case RealisticDeaths.Cause.Heart:
                    FallProgressA = Mathf.Clamp(Random.Range(1.8f, 2.8f) / duration, 0.3f, 0.5f);
                    FallProgressB = Mathf.Min(0.8f, FallProgressA + Random.Range(1.2f, 2.2f) / duration);
                    FallProgressC = Mathf.Min(0.86f, FallProgressB + tail);
                    break;
                case RealisticDeaths.Cause.Throat:
                    FallProgressA = Random.Range(0.5f, 0.6f);
                    FallProgressB = Mathf.Min(0.82f, FallProgressA + (IsSeizing ? Random.Range(2f, 3f) : Random.Range(1.3f, 2.2f)) / duration);
                    FallProgressC = Mathf.Min(0.88f, FallProgressB + tail);
                    break;
                default:
                    FallProgressA = Random.Range(0.6f, 0.7f);
                    FallProgressB = Mathf.Min(0.85f, FallProgressA + (IsSeizing ? Random.Range(2f, 3f) : Random.Range(1.3f, 2.2f)) / duration);
                    FallProgressC = Mathf.Min(0.9f, FallProgressB + tail);
                    break;
            }
            // Crawlers are given time: the first threshold moves to 0.72–0.78 and the later two
            // shift by the same amount, capped at 0.9 and 0.94. Example: A 0.6, B 0.8, C 0.85 with
            // a 0.75 roll become 0.75, 0.9 and 0.94.
            if (IsCrawling && FallProgressA < 0.72f)
            {
                float shift = Random.Range(0.72f, 0.78f) - FallProgressA;
                FallProgressA += shift;
                FallProgressB = Mathf.Min(0.9f, FallProgressB + shift);
                FallProgressC = Mathf.Min(0.94f, FallProgressC + shift);
            }
            // Living creatures push the first threshold to 0.84–0.88, but only when that is later
            // than its current value.
            if (IsLiving)
            {
                float shift = Random.Range(0.84f, 0.88f) - FallProgressA;
                if (shift > 0f)
                {
                    FallProgressA += shift;
                    FallProgressB = Mathf.Min(0.93f, FallProgressB + shift);
                    FallProgressC = Mathf.Min(0.96f, FallProgressC + shift);
                }
            }
            // Burns use 0 and the first threshold for these two. Other causes reuse the first and
            // second thresholds.
            FallProgressD = cause == RealisticDeaths.Cause.Burn ? 0f : FallProgressA;
            FallProgressE = cause == RealisticDeaths.Cause.Burn ? FallProgressA : FallProgressB;
            // posture is only assigned for Brain and Shock. Otherwise it keeps its earlier value,
            // and the end progress is zeroed only when that value is None.
            if (posture == Posture.None)
            {
                postureEndProgress = 0f;
            }
        }

        /// <summary>
        /// Critical causes use baseHealth. Others use severedDuration.
        /// </summary>
        private float GetRampTime()
        {
            if (!IsNonCritical())
            {
                return baseHealth;
            }
            return severedDuration;
        }

        private bool IsPastTonic(float progress)
        {
            return cause == RealisticDeaths.Cause.Spine || progress >= FallProgressC;
        }
    }
}
