/*
 * Drives a fallen creature's death throes on two clocks: SimulateStep runs each fixed physics
 * tick, and LateTick runs each frame after animation. ChooseLayingPose, sometimes followed by
 * BlendInjuryTimeline, fills ClipEntries with pose entries ordered by throes progress. Each entry
 * holds a clip, the progress at which it ends, a speed and a roll flag. SimulateStep walks
 * ClipEntries as progress grows and switches clips through SetCurrentPose. It also applies pin,
 * roll, crawl and pull-down forces to the ragdoll. LateTick layers bone rotations over the playing
 * clip: pelvis roll, head turn, gut sway, heave, leg jitter and short twitches. ResetSpasmTimers
 * and ScheduleSpasms set the timers for those effects. SimulateStep, PlayPoseClip and
 * DriveCrawlMotion index ClipEntries by ClipIndex, so the timeline must be built before the
 * simulation starts.
 */
using System.Collections.Generic;

namespace DeathCore
{
    // Simulation (per fixed physics tick)
    internal sealed partial class Throe
    {
        /// <summary>
        /// Builds the pose timeline. Each entry holds a clip, the throes progress at which it ends,
        /// its playback speed and whether it starts a roll.
        /// </summary>
        private void ChooseLayingPose()
        {
            // Each call rebuilds the timeline from scratch. SimulateStep advances while progress
            // is at or past the current entry's end, so entries should be appended in ascending
            // endProgress order.
            ClipEntries.Clear();
            // With both hands and both feet held, crawling is switched off before any branch below
            // reads IsCrawling.
            if (AreBothHandsHeld() && AreBothFeetHeld())
            {
                IsCrawling = false;
            }
            // A forced clip overrides every other rule: it becomes one entry lasting the whole
            // throes at speed 1, and none of the fall flags below are touched.
            if (!string.IsNullOrEmpty(forcedClip))
            {
                QueuePose(forcedClip, 1f, 1f);
                return;
            }
            // Any fall that is not a back fall is handled as a belly fall. clotTimer is the pelvis
            // angle about the body axis that LateTick moves toward rollTargetAngle, and starting
            // both at 180 means no visible turn at first.
            if (!IsBackFall)
            {
                IsBellyFall = true;
                rollTargetAngle = 180f;
                clotTimer = 180f;
                if (AreBothHandsHeld())
                {
                    IsCrawling = false;
                }
                // A spine cause gets one slow entry at speed 0.25, whether or not the creature
                // seizes or crawls.
                if (cause == RealisticDeaths.Cause.Spine)
                {
                    QueuePose("LayingInjured", 1f, 0.25f);
                    return;
                }
                // Seizing without crawling gives three entries: injured lay up to FallProgressD,
                // seizure up to FallProgressE, then injured lay to the end. Brain and Shock causes
                // use a slower lead-in of 0.35 instead of 0.45.
                if (IsSeizing && !IsCrawling)
                {
                    QueuePose("LayingInjured", FallProgressD, (cause == RealisticDeaths.Cause.Brain || cause == RealisticDeaths.Cause.Shock) ? 0.35f : 0.45f);
                    QueuePose("LayingSeizure", FallProgressE, 1f);
                    QueuePose("LayingInjured", 1f, 0.3f);
                    return;
                }
                // The lay speed is 1 when crawling, 0.45 when non-critical and 0.3 otherwise. A
                // non-crawling seizure has already returned above, so the splice below only
                // happens for a crawling, seizing creature.
                QueuePose("LayingInjured", 1f, IsCrawling ? 1f : IsNonCritical() ? 0.45f : 0.3f);
                if (IsSeizing)
                {
                    BlendInjuryTimeline();
                }
                return;
            }
            // Back falls pick by cause first. Spine, Burn, Shock and Brain return from inside the
            // switch, and every other cause falls through to the crawl and seizure checks.
            switch (cause)
            {
                case RealisticDeaths.Cause.Spine:
                    QueuePose("LayingInjured", 1f, 0.25f);
                    return;
                // Burns seize from the start: seizure up to FallProgressE at speed 1.1, then the
                // injured lay at 0.8.
                case RealisticDeaths.Cause.Burn:
                    QueuePose("LayingSeizure", FallProgressE, 1.1f);
                    QueuePose("LayingInjured", 1f, 0.8f);
                    return;
                // Without IsSeizing, Shock and Brain get two injured entries at different speeds
                // and no seizure window.
                case RealisticDeaths.Cause.Shock:
                case RealisticDeaths.Cause.Brain:
                    QueuePose("LayingInjured", FallProgressD, 0.35f);
                    if (IsSeizing)
                    {
                        QueuePose("LayingSeizure", FallProgressE, 1.05f);
                    }
                    QueuePose("LayingInjured", 1f, 0.3f);
                    return;
            }
            if (IsCrawling)
            {
                // Four LayingInjured entries that differ only in end progress and speed.
                // SetCurrentPose does not restart a clip whose name is already playing, so these
                // boundaries only change speed or arm the roll.
                if (CanCrawl2)
                {
                    QueuePose("LayingInjured", 0.1f, 1f);
                    // The roll flag makes this entry start the roll onto the back, holding the
                    // timeline at progress 0.35 until the roll succeeds or fails.
                    QueuePose("LayingInjured", 0.35f, 1f, true);
                    QueuePose("LayingInjured", 0.72f, 1f);
                    QueuePose("LayingInjured", 1f, 0.5f);
                }
                else
                {
                    // A short lay up to 0.12 precedes the backward crawl. The crawl runs until
                    // crawlEnd for a living creature and until 0.5 otherwise. Its speed is
                    // crawlSpeed for a living creature, times heldCrawlSpeedScale when both hands
                    // are held. For example, crawlSpeed 0.8 and a scale of 0.5 give 0.4.
                    QueuePose("LayingInjured", 0.12f, 1f);
                    QueuePose("CrawlBackwards", IsLiving ? crawlEnd : 0.5f, (IsLiving ? crawlSpeed : 1f) * (AreBothHandsHeld() ? heldCrawlSpeedScale : 1f));
                    QueuePose("LayingInjured", 1f, 1f);
                }
                if (IsSeizing)
                {
                    BlendInjuryTimeline();
                }
                return;
            }
            // A plain back fall with a seizure uses the same three-part layout as the belly fall
            // but keeps speed 1 before the seizure.
            if (IsSeizing)
            {
                QueuePose("LayingInjured", FallProgressD, 1f);
                QueuePose("LayingSeizure", FallProgressE, 1f);
                QueuePose("LayingInjured", 1f, 0.8f);
                return;
            }
            QueuePose("LayingInjured", 1f, 1f);
        }

        /// <summary>Splices the seizure window into the injured lay, splitting any clip that straddles it.</summary>
        private void BlendInjuryTimeline()
        {
            // The window runs from FallProgressD to FallProgressE. It is capped at 0.95 so a
            // trailing lay always has room before progress 1.
            var start = FallProgressD;
            var end = UnityEngine.Mathf.Min(FallProgressE, 0.95f);
            // An empty or inverted window leaves the timeline unchanged.
            if (end <= start)
            {
                return;
            }
            // The entries are copied first because QueuePose appends to ClipEntries, which is
            // rebuilt here in place.
            var orig = new List<PoseEntry>(ClipEntries);
            ClipEntries.Clear();
            var prevEnd = 0f;
            var added = false;
            // An entry covers the span from prevEnd to its own endProgress. Entries wholly before
            // or after the window are kept, entries wholly inside it are dropped, and entries that
            // straddle it are split. For example, Injured 0.12, CrawlBackwards 0.6 and Injured 1
            // with a window of 0.3–0.5 become Injured 0.12, CrawlBackwards 0.3, Seizure 0.5,
            // CrawlBackwards 0.6 and Injured 1.
            foreach (var entry in orig)
            {
                if (entry.endProgress <= start || prevEnd >= end)
                {
                    // If the first entry past the window arrives before any overlapping entry, the
                    // seizure is inserted ahead of it.
                    if (prevEnd >= end && !added)
                    {
                        QueuePose("LayingSeizure", end, 1f);
                        added = true;
                    }
                    ClipEntries.Add(entry);
                    prevEnd = entry.endProgress;
                    continue;
                }
                // An entry that starts before the window gets a shortened copy ending at the
                // window start, keeping its clip and speed.
                if (prevEnd < start)
                {
                    QueuePose(entry.clipName, start, entry.speed);
                }
                if (!added)
                {
                    QueuePose("LayingSeizure", end, 1f);
                    added = true;
                }
                // An entry that runs past the window is kept whole, so it resumes after the
                // seizure until its own end.
                if (entry.endProgress > end)
                {
                    ClipEntries.Add(entry);
                }
                prevEnd = entry.endProgress;
            }
            // If every entry ended before the window, the seizure is appended last.
            if (!added)
            {
                QueuePose("LayingSeizure", end, 1f);
            }
            // Every path above adds a seizure entry, so the list is never empty here. If the
            // seizure is now the last entry and ends at or below 0.95, a closing lay carries the
            // timeline to 1.
            if (ClipEntries[ClipEntries.Count - 1].endProgress < 1f)
            {
                QueuePose("LayingInjured", 1f, 0.5f);
            }
        }

        private void QueuePose(string clipName, float endProgress, float speed, bool startsRoll = false)
        {
            // startsRoll defaults to false, so only the explicit roll entry in ChooseLayingPose
            // arms a roll.
            ClipEntries.Add(new PoseEntry { clipName = clipName, endProgress = endProgress, speed = speed, startsRoll = startsRoll });
        }

        /// <summary>Randomized start times per limb and per effect so they do not fire in sync.</summary>
        private void ResetSpasmTimers(float tm)
        {
            // Index 0 is the left leg and 1 the right, as ApplyLimbJitter uses them. Both start at
            // mid bend 0.5 and get independent first retarget times.
            for (var j = 0; j < 2; j++)
            {
                LimbAngles[j] = 0.5f;
                LimbTargetAngles[j] = 0.5f;
                LimbSpeeds[j] = 1.5f;
                LimbRetargetTimes[j] = tm + UnityEngine.Random.Range(0.3f, 1.2f);
            }
            // Each next-event time is tm plus its own random delay, so twitches, heaves, pelvis
            // sways and head turns start out of step.
            nextTwitchTime = tm + UnityEngine.Random.Range(0.8f, 2f);
            dripInterval = tm + UnityEngine.Random.Range(2.5f, 5f);
            nextHeaveTime = tm + UnityEngine.Random.Range(2f, 4.5f);
            nextPelvisSwayTime = tm + UnityEngine.Random.Range(1.5f, 3.5f);
            nextHeadTurnTime = tm + UnityEngine.Random.Range(0.5f, 1.5f);
        }

        private void PlayPoseClip(UnityEngine.AnimationClip clip)
        {
            // ClipName is what SetCurrentPose compares to avoid replaying a clip and what LateTick
            // checks for "LayingSeizure". ClipHistory keeps every clip played, joined by '>'.
            ClipName = clip.name;
            ClipHistory += (ClipHistory.Length > 0 ? ">" : "") + clip.name;
            // The speed comes from the entry at ClipIndex, so ClipIndex must be set before this
            // call, as SetCurrentPose does.
            creature.PlayAnimation(clip, true, ClipEntries[ClipIndex].speed, null, IsLooping, false, false);
        }

        /// <summary>
        /// Clips are looked up by name in the creature's runtime animator controller
        /// and cached for later calls.
        /// </summary>
        internal static UnityEngine.AnimationClip FindCachedClip(ThunderRoad.Creature creature, string clipName)
        {
            if (string.IsNullOrEmpty(clipName))
            {
                return null;
            }
            // The cache is static and keyed by clip name alone, so a clip found on one creature's
            // controller is returned for later creatures asking for the same name. The null check
            // drops entries whose Unity clip has since been destroyed.
            if (ClipCache.TryGetValue(clipName, out var cached) && cached != null)
            {
                return cached;
            }
            var controller = creature.animator != null ? creature.animator.runtimeAnimatorController : null;
            if (controller == null)
            {
                return null;
            }
            // This is a linear scan in which the first clip with a matching name wins. Misses are
            // not cached, so a missing name scans again on every call.
            foreach (var clip in controller.animationClips)
            {
                if (clip != null && clip.name == clipName)
                {
                    ClipCache[clipName] = clip;
                    return clip;
                }
            }
            return null;
        }

        private float ComputeSwayStrength(float progress, float noiseTime)
        {
            // Full strength until progress reaches 1 - FadeFraction, then a smooth fall to zero at 1.
            // Example: FadeFraction 0.2 and progress 0.9 give 0.5. The noise factor stays within 0.85 to
            // 1.
            var fade = 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(1f - FadeFraction, 1f, progress));
            // RandomSeed serves as the Perlin x coordinate, so each throe samples its own noise
            // row. The 0.7 factor slows how fast the noise changes over time.
            var noiseFactor = 0.85f + 0.15f * UnityEngine.Mathf.PerlinNoise(RandomSeed, noiseTime * 0.7f);
            // A negative strength setting is clamped to zero, which makes the whole result zero.
            return UnityEngine.Mathf.Max(0f, RealisticDeaths.Settings.Strength) * fade * noiseFactor;
        }

        /// <summary>
        /// One fixed tick of the simulation. Returns false, through Stop, once
        /// the held body has been dragged too far.
        /// </summary>
        private bool SimulateStep(float progress, float strength, float tm)
        {
            // A negative LastPullTime means pulling has not begun. All pin forces are zeroed so
            // the ragdoll stays limp, and the step still reports true.
            if (LastPullTime < 0f)
            {
                ragdoll.SetPinForceMultiplier(0f, 0f, 0f, 0f, true, false, default(ThunderRoad.RagdollPart.Type), null);
                return true;
            }

            // --- pose timeline ---------------------------------------------
            var targetIndex = UnityEngine.Mathf.Max(ClipIndex, minClipIndex);
            // The starting index is the later of ClipIndex and minClipIndex; a finished roll
            // raises minClipIndex so the roll entry is never re-entered. While rolling, the index
            // is frozen. The loop stops at the last entry, and entries passed over in one tick are
            // never applied. For example, with ends 0.1, 0.35, 0.72 and 1, progress 0.5 moves
            // index 0 to 2.
            if (!isRolling)
            {
                while (targetIndex < ClipEntries.Count - 1 && progress >= ClipEntries[targetIndex].endProgress)
                {
                    targetIndex++;
                }
            }
            if (targetIndex != ClipIndex)
            {
                SetCurrentPose(targetIndex, tm);
            }

            // ApplyRollForce runs every tick of a roll and may clear isRolling itself once the
            // roll completes or gives up.
            if (isRolling)
            {
                ApplyRollForce(tm);
            }

            // --- held: finish once dragged away -----------------------------
            var held = ragdoll.isGrabbed || ragdoll.isTkGrabbed;
            // isClotted holds last tick's held state, so the torso position is stored in
            // lastHitNormal only on the tick a grab begins.
            if (held && !isClotted)
            {
                lastHitNormal = torsoPart.transform.position;
            }
            isClotted = held;
            if (held)
            {
                // Only horizontal drag counts. For example, a grab at (0,0,0) with the torso now
                // at (0.6,0.3,0.8) measures 1.0.
                var moved = torsoPart.transform.position - lastHitNormal;
                moved.y = 0f;
                if (moved.magnitude > DragReleaseDistance)
                {
                    return Stop("dragged");
                }
            }

            // --- maintenance ------------------------------------------------
            DisableIk();
            // The ramp eases from 0 to 1 over GetRampTime after LastPullTime, moving pullFactor
            // from PullScale to 1. A roll's completion resets LastPullTime, which restarts this
            // ramp.
            var ramp = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01((tm - LastPullTime) / GetRampTime()));
            var pullFactor = UnityEngine.Mathf.Lerp(PullScale, 1f, ramp);

            // Held bodies use GrabbedForceScale so the pins fight the player's grip less or more,
            // depending on that scale.
            var pinForce = PullForce * pullFactor * strength * (held ? GrabbedForceScale : 1f);

            // A missed floor ray measures height 0, which counts as not lifted. ResistanceScale
            // drops toward 0.2 at 6 per second and recovers at 1.5 per second. From 1 it takes
            // about 0.13 s to go limp and about 0.53 s to recover.
            var lifted = MeasureGroundHeight(torsoPart) > (IsCrawlingBackwards() ? CrawlLiftHeight : LiftHeight);
            ResistanceScale = UnityEngine.Mathf.MoveTowards(ResistanceScale, lifted ? 0.2f : 1f, UnityEngine.Time.fixedDeltaTime * (lifted ? 6f : 1.5f));
            pinForce *= ResistanceScale;

            if (isRolling)
            {
                pinForce *= RollForceScale;
            }

            // StrengthScale eases at 2 per second toward TonicStrengthScale once IsPastTonic
            // holds, and back toward 1 otherwise.
            StrengthScale = UnityEngine.Mathf.MoveTowards(StrengthScale, IsPastTonic(progress) ? TonicStrengthScale : 1f, UnityEngine.Time.fixedDeltaTime * 2f);

            ApplyPinForces(pinForce);
            // Animator speed runs from 0.35 at zero strength to 1 at the full strength setting.
            // The 0.01 floor avoids division by zero. For example, strength 0.5 with setting 1
            // gives 0.675.
            creature.animator.speed = UnityEngine.Mathf.Lerp(0.35f, 1f, UnityEngine.Mathf.Clamp01(strength / UnityEngine.Mathf.Max(0.01f, RealisticDeaths.Settings.Strength)));

            // The first matching branch wins: a belly fall, then a backward crawl, then a back
            // fall that is not rolling. None of them runs while the body is held.
            if (IsBellyFall && !held)
            {
                var awake = Awake(progress) && !IsPossumActive;
                if (awake && IsCrawling)
                {
                    ApplyBodyPush(ramp);
                    ApplyGripForces();
                }
                else if (awake)
                {
                    ApplyLiftForce();
                }
                else
                {
                    // A creature that is not awake loses all rigidity, which enables the pull-down
                    // just below.
                    coolingRate = rigidity = 0f;
                }
                // The pull-down limit is PullLimit rather than the default, and 0.05 is added to
                // each clearance.
                if (rigidity <= 0.01f)
                {
                    PullPartDownWithLimit(torsoPart, TorsoClearance + 0.05f, null, PullLimit);
                    PullPartDownWithLimit(spinePart, SpineClearance + 0.05f, null, PullLimit);
                }
            }
            else if (IsCrawlingBackwards() && !held && !IsPossumActive)
            {
                DriveCrawlMotion(ramp);
            }
            else if (IsBackFall && !held && !isRolling)
            {
                PullHeadAndTorsoDown();
            }

            // Balance torque and grip force are skipped while held. Weapon grabbing and contested
            // release still run every tick.
            if (!held)
            {
                ApplyBalanceTorque();
            }
            TryGrabWeapon();

            if (!held)
            {
                ApplyGripForce();
            }

            ReleaseIfContested();

            return true;
        }

        /// <summary>Swaps the lay pose and arms a roll when the new entry asks for one.</summary>
        private void SetCurrentPose(int entryIndex, float tm)
        {
            // ClipIndex is set before StartPoseClip because PlayPoseClip reads the entry speed
            // through it. If the clip is not found, the index still advances but nothing new
            // plays.
            ClipIndex = entryIndex;
            var clip = FindCachedClip(creature, ClipEntries[entryIndex].clipName);
            // When the same clip is already playing, only the animator's dynamic speed parameter
            // is updated, so consecutive entries of one clip change speed without restarting it.
            if (clip != null && clip.name != ClipName)
            {
                StartPoseClip(clip);
            }
            else if (clip != null)
            {
                creature.animator.SetFloat(ThunderRoad.Creature.hashDynamicSpeedMultiplier, ClipEntries[entryIndex].speed);
            }
            // isPulseWeak is set by a failed roll, so after one failure no later entry arms a
            // roll. The direction, stored in woundWidth, is a random −1 or +1.
            if (ClipEntries[entryIndex].startsRoll && !isPulseWeak)
            {
                isRolling = true;
                RollStartTime = tm;
                woundWidth = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            }
        }

        private void StartPoseClip(UnityEngine.AnimationClip clip)
        {
            PlayPoseClip(clip);
            // After a new clip starts, the body is aligned to the hips only when SimulateAnimator
            // reports true and the creature is not standing.
            if (SimulateAnimator() && !IsStanding())
            {
                AlignBodyToHips();
            }
        }

        /// <summary>Spins the ragdoll about its body axis until it lies on its back, or gives up after the roll time.</summary>
        private void ApplyRollForce(float tm)
        {
            // The axis runs from torso to head. Under 1 cm apart it cannot be normalized, so that
            // tick applies no roll force.
            var bodyAxis = headPart.transform.position - torsoPart.transform.position;
            if (bodyAxis.sqrMagnitude < 0.0001f)
            {
                return;
            }
            bodyAxis.Normalize();
            // A facing pitch below −0.45 counts as a completed roll. The fall flags switch to
            // belly, minClipIndex bars the roll entry, and LastPullTime = tm restarts the pull
            // ramp.
            if (GetFacingPitch() < -0.45f)
            {
                isRolling = false;
                IsBackFall = false;
                IsBellyFall = true;
                // The target is ±180 in the roll direction, so the pelvis angle built up in
                // LateTick keeps moving the same way.
                rollTargetAngle = woundWidth * 180f;
                minClipIndex = ClipIndex + 1;
                LastPullTime = tm;
                foreach (var part in ragdoll.parts)
                {
                    if (part == null || part.isSliced || part.physicBody.isKinematic)
                    {
                        continue;
                    }
                    // Completion removes 85% of each part's spin about the body axis and clears
                    // upward velocity, so the body settles instead of over-rolling or bouncing.
                    var angularVelocity = part.physicBody.angularVelocity;
                    part.physicBody.angularVelocity = angularVelocity - bodyAxis * (UnityEngine.Vector3.Dot(angularVelocity, bodyAxis) * 0.85f);
                    var velocity = part.physicBody.velocity;
                    if (velocity.y > 0f)
                    {
                        part.physicBody.velocity = new UnityEngine.Vector3(velocity.x, 0f, velocity.z);
                    }
                }
                return;
            }
            // The roll gives up 1.6 s past its nominal duration. Later non-seizure entries become
            // plain LayingInjured at speed 1, and their roll flag no longer arms a roll.
            if (tm - RollStartTime > RollDuration + 1.6f)
            {
                ModLogger.LogDebug($"roll failed {creature.name} facing={GetFacingPitch():0.00}");
                isRolling = false;
                // Besides blocking later rolls in SetCurrentPose, isPulseWeak marks this creature
                // for the rest of its throes.
                isPulseWeak = true;
                for (var i = ClipIndex + 1; i < ClipEntries.Count; i++)
                {
                    var entry = ClipEntries[i];
                    if (entry.clipName != "LayingSeizure")
                    {
                        entry.clipName = "LayingInjured";
                        entry.speed = 1f;
                        ClipEntries[i] = entry;
                    }
                }
                return;
            }
            // The debug log is throttled to at most one line per 0.25 s.
            if (tm >= nextRollLogTime)
            {
                nextRollLogTime = tm + 0.25f;
                ModLogger.LogDebug($"roll {creature.name} facing={GetFacingPitch():0.00} spin={UnityEngine.Vector3.Dot(torsoPart.physicBody.angularVelocity, bodyAxis):0.00} dir={woundWidth}");
            }
            // The spin target ramps as the fraction elapsed/RollDuration·2 + 0.25, clamped to 1.
            // It starts at 25% of RollSpinSpeed and reaches full at half the roll time. For
            // example, RollDuration 1 at 0.2 s gives 0.65.
            var targetSpin = woundWidth * RollSpinSpeed * UnityEngine.Mathf.Clamp01((tm - RollStartTime) / RollDuration * 2f + 0.25f);
            // Each part's spin change is capped at RollMaxStep·dt per tick, so spin builds over
            // several ticks.
            var maxStep = RollMaxStep * UnityEngine.Time.fixedDeltaTime;
            var torsoPosition = torsoPart.transform.position;
            foreach (var part in ragdoll.parts)
            {
                if (part == null || part.isSliced || part.physicBody.isKinematic)
                {
                    continue;
                }
                var currentSpin = UnityEngine.Vector3.Dot(part.physicBody.angularVelocity, bodyAxis);
                var step = UnityEngine.Mathf.Clamp(targetSpin - currentSpin, -maxStep, maxStep);
                part.physicBody.AddTorque(bodyAxis * step, UnityEngine.ForceMode.VelocityChange);
                // The offset is made perpendicular to the body axis. Adding ω×r gives each part
                // the linear velocity of turning about the torso axis, so limbs swing around it
                // instead of spinning in place. Upward velocity is capped at 1 m/s.
                var offset = part.transform.position - torsoPosition;
                offset -= bodyAxis * UnityEngine.Vector3.Dot(offset, bodyAxis);
                var tangentialVelocity = UnityEngine.Vector3.Cross(bodyAxis * step, offset);
                tangentialVelocity.y = UnityEngine.Mathf.Min(tangentialVelocity.y, 1f);
                part.physicBody.AddForce(tangentialVelocity, UnityEngine.ForceMode.VelocityChange);
            }
        }

        private void PullHeadAndTorsoDown()
        {
            // The head is pulled down, together with the spine, only when no heave is running.
            // ApplyHeave sets BreathTimer to 0 or above while a heave bends the head upward.
            if (BreathTimer < 0f)
            {
                PullPartDown(headPart, HeadClearance, spinePart);
            }
            PullPartDown(torsoPart, TorsoSupportClearance, null);
        }

        private float MeasureGroundHeight(ThunderRoad.RagdollPart part)
        {
            var pos = part.transform.position;
            // The ray starts 0.1 m above the part so a part resting on the floor still hits it. No
            // hit returns 0.
            if (UnityEngine.Physics.Raycast(pos + UnityEngine.Vector3.up * 0.1f, UnityEngine.Vector3.down, out var hit, FloorRayDistance, GetGroundLayerMask(), UnityEngine.QueryTriggerInteraction.Ignore))
            {
                return pos.y - hit.point.y;
            }
            return 0f;
        }

        private void PullPartDown(ThunderRoad.RagdollPart part, float clearance, ThunderRoad.RagdollPart other)
        {
            PullPartDownWithLimit(part, clearance, other, DefaultPullLimit);
        }

        /// <summary>Pulls a part (and optionally a second one) down when it floats higher than the clearance above the floor.</summary>
        private void PullPartDownWithLimit(ThunderRoad.RagdollPart part, float clearance, ThunderRoad.RagdollPart other, float limit)
        {
            if (part == null || part.physicBody.isKinematic)
            {
                return;
            }
            var pos = part.transform.position;
            if (!UnityEngine.Physics.Raycast(pos + UnityEngine.Vector3.up * 0.1f, UnityEngine.Vector3.down, out var hit, FloorRayDistance, GetGroundLayerMask(), UnityEngine.QueryTriggerInteraction.Ignore))
            {
                return;
            }
            // The downward acceleration is proportional to height above the clearance and capped
            // at limit. For example, 0.3 m above the floor with clearance 0.2 and stiffness 50
            // gives 5 before the cap. The second part, if given, gets the same push.
            var over = pos.y - hit.point.y - clearance;
            if (over <= 0f)
            {
                return;
            }
            var push = UnityEngine.Mathf.Min(over * PullStiffness, limit);
            part.physicBody.AddForce(UnityEngine.Vector3.down * push, UnityEngine.ForceMode.Acceleration);
            if (other != null && !other.physicBody.isKinematic)
            {
                other.physicBody.AddForce(UnityEngine.Vector3.down * push, UnityEngine.ForceMode.Acceleration);
            }
        }

        /// <summary>Drags the body along the crawl direction unless the head is blocked ahead.</summary>
        private void DriveCrawlMotion(float blend)
        {
            var dir = GetBodyForward();
            if (dir == UnityEngine.Vector3.zero)
            {
                return;
            }
            // The speed comes from the animation root motion that LateTick smooths into Velocity.
            // If that is almost zero, a fallback is built from CrawlDriveSpeed, the entry speed
            // and the animator speed. The result is capped at 1.2 and scaled by blend and balance.
            var speed = new UnityEngine.Vector3(Velocity.x, 0f, Velocity.z).magnitude;
            if (speed < 0.02f)
            {
                speed = CrawlDriveSpeed * ClipEntries[ClipIndex].speed * creature.animator.speed;
            }
            var target = dir * UnityEngine.Mathf.Min(speed, 1.2f) * blend * GetBalanceFactor();
            // The attack window is updated on every call with the blocked state, before a blocked
            // path zeroes the drive target.
            var blocked = IsHeadBlocked(dir);
            UpdateAttackWindow(UnityEngine.Time.time, blocked);
            if (blocked)
            {
                target = UnityEngine.Vector3.zero;
            }
            foreach (var part in ragdoll.parts)
            {
                if (part == null || part.isSliced || part.physicBody.isKinematic)
                {
                    continue;
                }
                // Torso and spine use full gain and other parts half. Each part's velocity change
                // is capped at 0.3 per tick, and only the core parts are pressed toward the floor.
                var core = part == torsoPart || part == spinePart;
                var vel = part.physicBody.velocity;
                vel.y = 0f;
                var velocityChange = UnityEngine.Vector3.ClampMagnitude((target - vel) * (core ? DriveGain : DriveGain * 0.5f), 0.3f);
                part.physicBody.AddForce(velocityChange, UnityEngine.ForceMode.VelocityChange);
                if (core)
                {
                    part.physicBody.AddForce(UnityEngine.Vector3.down * DriveDownForce, UnityEngine.ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// Casts from the head along the given direction (at most every 0.1 s)
        /// and reports whether something solid blocks it: the body's own parts
        /// and light loose props do not count, nor do floor-like hits ahead.
        /// </summary>
        private bool IsHeadBlocked(UnityEngine.Vector3 dir)
        {
            var now = UnityEngine.Time.time;
            // Between checks the cached result in isPlayingSplat is returned, so the cast runs at
            // most ten times a second.
            if (now < nextBlockCheckTime)
            {
                return isPlayingSplat;
            }
            nextBlockCheckTime = now + 0.1f;
            isPlayingSplat = false;
            // A 0.1 m sphere swept 0.4 m from just above the head. The layer mask -5 is passed as
            // it stands.
            var hitCount = UnityEngine.Physics.SphereCastNonAlloc(headPart.transform.position + UnityEngine.Vector3.up * 0.12f, 0.1f, dir, GroundHits, 0.4f, -5, UnityEngine.QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hitCount; i++)
            {
                var hit = GroundHits[i];
                if (hit.collider == null)
                {
                    continue;
                }
                // Hits with an upward normal (y above 0.7) ahead of the start are floor-like and
                // skipped. Hits at distance 0, which overlap at the start, are not skipped by this
                // test.
                if (hit.distance > 0f && hit.normal.y > 0.7f)
                {
                    continue;
                }
                var body = hit.collider.attachedRigidbody;
                // Static geometry with no rigidbody always blocks. Bodies under this creature
                // never block. Other bodies block only when kinematic or at least 5 in mass. The
                // first blocker ends the scan.
                if (body == null || (body.GetComponentInParent<ThunderRoad.Creature>() != creature && (body.isKinematic || body.mass >= 5f)))
                {
                    isPlayingSplat = true;
                    break;
                }
            }
            return isPlayingSplat;
        }

        /// <summary>
        /// Per-frame bone adjustments during the throes: pelvis roll, head turn,
        /// limb twitches and spasms layered over the playing lay clip.
        /// </summary>
        internal void LateTick()
        {
            // Jaw motion still runs in every phase except Done and while kinematic. Everything
            // after it needs the throes phase with pulling started.
            if (phase == Throe.Phase.Done || KinematicStartTime >= 0f)
            {
                return;
            }
            var dt = UnityEngine.Time.deltaTime;
            UpdateJawMotion(dt);
            if (phase != Throe.Phase.Throes || !IsThroesActive || LastPullTime < 0f)
            {
                return;
            }
            if (dt > 0.0001f && creature.animator != null)
            {
                // The animator's root displacement, made horizontal, is blended into Velocity at
                // 0.35 per frame. Outside a backward crawl it decays toward zero, which makes
                // DriveCrawlMotion fall back to its fixed speed.
                var moved = creature.animator.deltaPosition / dt;
                moved.y = 0f;
                Velocity = UnityEngine.Vector3.Lerp(Velocity, IsCrawlingBackwards() ? moved : UnityEngine.Vector3.zero, 0.35f);
            }

            if (ThroesIntensity <= 0f)
            {
                return;
            }
            var tm = UnityEngine.Time.time;
            var ramp = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01((tm - LastPullTime) / GetRampTime()));
            // Uses the same pull ramp as SimulateStep, so the bone effects fade in together with
            // the pin forces.
            var intensity = ThroesIntensity * ThroesBlend * ramp;
            var pelvis = torsoPart.bone.animation;
            var head = headPart.bone.animation;
            var spine = spinePart.bone.animation;
            if (pelvis == null || head == null || spine == null)
            {
                return;
            }
            // The frame is built from animation bones: axis from pelvis to head and side from the
            // thigh vector made perpendicular to the axis. If the thighs are missing, side stays
            // world right without being made perpendicular. up is side × axis.
            var axis = head.position - pelvis.position;
            if (axis.sqrMagnitude < 0.0001f)
            {
                return;
            }
            axis.Normalize();
            var side = UnityEngine.Vector3.right;
            if (LeftThigh != null && RightThigh != null && LeftThigh.bone.animation != null && RightThigh.bone.animation != null)
            {
                side = RightThigh.bone.animation.position - LeftThigh.bone.animation.position;
                side -= axis * UnityEngine.Vector3.Dot(side, axis);
                if (side.sqrMagnitude < 0.0001f)
                {
                    side = UnityEngine.Vector3.Cross(axis, UnityEngine.Vector3.forward);
                }
                side.Normalize();
            }
            var up = UnityEngine.Vector3.Cross(side, axis).normalized;
            var elapsed = tm - ThroesStartTime;

            // During a roll the pelvis angle eases from 0 to ±180·RollAngleScale over
            // RollDuration. It is stored in clotTimer so the angle carries on toward
            // rollTargetAngle after the roll. All other bone effects are skipped.
            if (isRolling)
            {
                var flip = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01((tm - RollStartTime) / RollDuration));
                clotTimer = woundWidth * 180f * flip * RollAngleScale;
                RotateTransform(pelvis, UnityEngine.Quaternion.AngleAxis(clotTimer, axis));
                return;
            }

            var progress = GetThroesProgress();
            var awake = Awake(progress);
            // While awake, forcedGripWeight and hasHeadWound are cleared every frame.
            if (awake)
            {
                forcedGripWeight = 0f;
                hasHeadWound = false;
            }

            if (IsBellyFall)
            {
                // The pelvis angle moves toward rollTargetAngle at 240° per second. For example, 0
                // to 180 takes 0.75 s.
                clotTimer = UnityEngine.Mathf.MoveTowards(clotTimer, rollTargetAngle, 240f * dt);
                RotateTransform(pelvis, UnityEngine.Quaternion.AngleAxis(clotTimer, axis));
                if (awake)
                {
                    AlignPelvisToGoal(pelvis);
                }
                if (LeftThigh != null && RightThigh != null && LeftThigh.bone.animation != null && RightThigh.bone.animation != null)
                {
                    // The side vector is recomputed here, but unlike above, a degenerate thigh
                    // vector is left unnormalized rather than replaced.
                    side = RightThigh.bone.animation.position - LeftThigh.bone.animation.position;
                    side -= axis * UnityEngine.Vector3.Dot(side, axis);
                    if (side.sqrMagnitude > 0.0001f)
                    {
                        side.Normalize();
                    }
                }
                var up2 = UnityEngine.Vector3.Cross(side, axis).normalized;
                // A creature that is not awake holds a death pose. An awake one gets spasm
                // scheduling, arms or stumble, weapon reach and a head turn at half the dripDecay
                // angle.
                if (!awake)
                {
                    UpdateDeathPose(tm, dt, progress, intensity, ramp, axis, up2, side);
                }
                else
                {
                    ScheduleSpasms(tm, dt, intensity);
                    if (IsCrawling && ArmsEnabled && !ShouldEndThroes())
                    {
                        UpdateArms(dt, intensity, axis, up2, side);
                    }
                    else
                    {
                        UpdateStumble(tm, dt, intensity, axis, up2, side);
                    }
                    UpdateWeaponReach(dt, axis, up2, side);
                    RotateTransform(head, UnityEngine.Quaternion.AngleAxis(dripDecay * 0.5f * intensity, axis));
                }
                UpdateGrip(dt, tm, axis, up2, side, awake);
                // Shaking happens only while LayingSeizure is the playing clip, so it follows the
                // timeline entries.
                if (ClipName == "LayingSeizure")
                {
                    ShakeRagdoll(elapsed, intensity);
                }
                ApplySpasmRotation(tm, intensity);
                ApplyCrawlPull(up2);
                return;
            }

            // onBack excludes backward crawling, which gets pelvis alignment instead of the sway,
            // heave and leg jitter below.
            var onBack = IsBackFall && !IsCrawlingBackwards();
            if (!awake)
            {
                UpdateDeathPose(tm, dt, progress, intensity, ramp, axis, up, side);
                if (ClipName == "LayingSeizure")
                {
                    ShakeRagdoll(elapsed, intensity);
                }
                ApplySpasmRotation(tm, intensity);
                ApplyCrawlPull(up);
                // assistLoss is 1 while not awake, and it follows the straightening assist while
                // awake.
                assistLoss = 1f;
                return;
            }

            if (IsCrawlingBackwards())
            {
                AlignPelvisToGoal(pelvis);
            }
            ScheduleSpasms(tm, dt, intensity);
            if (onBack)
            {
                RotateTransform(pelvis, UnityEngine.Quaternion.AngleAxis(pelvisSwayAngle * intensity, axis));
                ApplyGutSway(elapsed, intensity, up);
                ApplyHeave(tm, intensity, up);
                ApplyLimbJitter(tm, dt, intensity, axis, up, side);
                if (cause == RealisticDeaths.Cause.Gut && SpinePart != null && SpinePart.bone.animation != null)
                {
                    RotateTowardsDirection(SpinePart.bone.animation, spine.position - SpinePart.bone.animation.position, up, 12f * intensity);
                }
            }
            else
            {
                // Off the back, the gut sway is weaker, and for a crawl on the back it bends
                // toward up rather than −up.
                ApplyGutSway(elapsed, intensity * 0.6f, IsBackFall ? up : -up);
            }
            UpdateHandHold(tm, dt, elapsed, intensity, axis, up, side, onBack);
            RotateTransform(head, UnityEngine.Quaternion.AngleAxis(dripDecay * intensity, axis));
            if (ClipName == "LayingSeizure")
            {
                ShakeRagdoll(elapsed, intensity);
            }
            ApplySpasmRotation(tm, intensity);
            ApplyImpactPush(up);
            ApplyCrawlPull(up);
            // The limb-straightening assist runs only on the back. It eases from 0 to 1 between
            // 1−FadeFraction−AssistLeadIn and 1−0.4·FadeFraction. For example, FadeFraction 0.2
            // and AssistLeadIn 0.1 span 0.7–0.92, and progress 0.81 gives 0.5.
            var assist = onBack ? UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(1f - FadeFraction - AssistLeadIn, 1f - FadeFraction * 0.4f, progress)) : 0f;
            assistLoss = assist;
            if (assist > 0f)
            {
                StraightenLimbs(axis, side, assist);
            }
        }

        private static void RotateTowardsNormal(UnityEngine.Transform bone, UnityEngine.Vector3 from, UnityEngine.Vector3 to, float weight)
        {
            // Zero-length vectors or a weight of zero or less leave the bone untouched.
            if (bone == null || weight <= 0f || from.sqrMagnitude < 0.0001f || to.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // The bone turns in world space by the rotation that takes from to the weighted slerp
            // toward to. Weight 1 aligns fully and 0.5 turns halfway.
            bone.rotation = UnityEngine.Quaternion.FromToRotation(from, UnityEngine.Vector3.Slerp(from.normalized, to.normalized, weight)) * bone.rotation;
        }

        /// <summary>Picks new head-turn and pelvis-roll targets and schedules the next spasm.</summary>
        private void ScheduleSpasms(float tm, float dt, float intensity)
        {
            // Intervals are divided by the clamped rate, so stronger throes fire more often.
            // Intensity 1 schedules head turns every 1.2–3.2 s, while intensity 0.1 gives rate 0.3
            // and 4–10.7 s.
            var rate = UnityEngine.Mathf.Clamp(intensity, 0.3f, 1.2f);
            if (tm >= nextHeadTurnTime)
            {
                // Throat and Strangle causes allow head turns up to ±55° instead of ±40°.
                // dripDecay eases toward the target at 55° per second.
                var range = cause == RealisticDeaths.Cause.Throat || cause == RealisticDeaths.Cause.Strangle ? 55f : 40f;
                dripSpeed = UnityEngine.Random.Range(-range, range);
                nextHeadTurnTime = tm + UnityEngine.Random.Range(1.2f, 3.2f) / rate;
            }
            dripDecay = UnityEngine.Mathf.MoveTowards(dripDecay, dripSpeed, 55f * dt);
            if (tm >= nextPelvisSwayTime)
            {
                // A non-zero pelvis target always returns to 0 next time. From 0, there is a 35%
                // chance it stays at 0, and otherwise it picks ±15–32°. pelvisSwayAngle eases
                // toward the target at 30° per second.
                splatterRate = UnityEngine.Mathf.Abs(splatterRate) > 1f || UnityEngine.Random.value < 0.35f ? 0f : UnityEngine.Random.Range(15f, 32f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                nextPelvisSwayTime = tm + UnityEngine.Random.Range(1.8f, 4f) / rate;
            }
            pelvisSwayAngle = UnityEngine.Mathf.MoveTowards(pelvisSwayAngle, splatterRate, 30f * dt);
            if (RealisticDeaths.Settings.Spasms && tm >= nextTwitchTime && intensity > 0.15f)
            {
                SwayTimer = tm;
                twitchLength = UnityEngine.Random.Range(0.1f, 0.2f);
                twitchStrength = UnityEngine.Random.Range(12f, 26f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                cachedNormal = UnityEngine.Random.onUnitSphere;
                // Integer Range excludes the upper bound, so the index is 0–6, matching the seven
                // cases in GetSpasmPart.
                twitchPartIndex = UnityEngine.Random.Range(0, 7);
                nextTwitchTime = tm + UnityEngine.Random.Range(0.9f, 3.2f) / rate;
                if (UnityEngine.Random.value < 0.3f)
                {
                    isStunned = true;
                }
            }
        }

        private void ApplySpasmRotation(float tm, float intensity)
        {
            // A twitch is active only from SwayTimer to SwayTimer + twitchLength. A negative
            // SwayTimer means none has fired yet.
            if (SwayTimer < 0f || tm > SwayTimer + twitchLength)
            {
                return;
            }
            var part = GetSpasmPart(twitchPartIndex);
            if (part == null || part.bone.animation == null)
            {
                return;
            }
            var t = (tm - SwayTimer) / twitchLength;
            // The angle follows sin(πt) and peaks halfway through the twitch. Intensity has a
            // floor of 0.4; for example, strength 20 at t = 0.5 with intensity 0.2 gives 8°.
            RotateTransform(part.bone.animation, UnityEngine.Quaternion.AngleAxis(twitchStrength * UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI) * UnityEngine.Mathf.Max(intensity, 0.4f), cachedNormal));
        }

        private ThunderRoad.RagdollPart GetSpasmPart(int index)
        {
            switch (index)
            {
                case 0:
                    return LeftThigh;
                case 1:
                    return RightThigh;
                case 2:
                    // The arm parts are reached two parents up from each hand. A missing hand or
                    // parent yields null, which makes ApplySpasmRotation skip the twitch.
                    return leftHand != null && leftHand.parentPart != null ? leftHand.parentPart.parentPart : null;
                case 3:
                    return rightHand != null && rightHand.parentPart != null ? rightHand.parentPart.parentPart : null;
                case 4:
                    return headPart;
                case 5:
                    return LeftShin;
                default:
                    return RightShin;
            }
        }

        private void ApplyGutSway(float elapsed, float intensity, UnityEngine.Vector3 up)
        {
            if (SpinePart == null || SpinePart.bone.animation == null || spinePart.bone.animation == null)
            {
                return;
            }
            // Example: intensity 1 gives 0.9 Hz. The sway is ±4°, scaled by intensity with a floor of 0.3.
            var frequency = 0.55f + 0.35f * UnityEngine.Mathf.Clamp01(intensity);
            // RandomSeed acts as a phase offset so separate creatures do not sway in step.
            var angle = UnityEngine.Mathf.Sin(elapsed * 2f * UnityEngine.Mathf.PI * frequency + RandomSeed) * 4f;
            RotateTowardsDirection(SpinePart.bone.animation, spinePart.bone.animation.position - SpinePart.bone.animation.position, up, angle * UnityEngine.Mathf.Max(intensity, 0.3f));
        }

        /// <summary>Occasional heave that bends spine and head together for a second or two.</summary>
        private void ApplyHeave(float tm, float intensity, UnityEngine.Vector3 up)
        {
            // A heave starts only when none is running, it is due, intensity exceeds 0.45 and
            // progress is below 0.7. The next heave waits this heave's duration plus 3–6 s.
            if (BreathTimer < 0f && tm >= nextHeaveTime && intensity > 0.45f && GetThroesProgress() < 0.7f)
            {
                BreathTimer = tm;
                heaveDuration = UnityEngine.Random.Range(1.1f, 1.8f);
                nextHeaveTime = tm + heaveDuration + UnityEngine.Random.Range(3f, 6f);
                isStunned = true;
            }
            if (BreathTimer < 0f)
            {
                return;
            }
            var t = (tm - BreathTimer) / heaveDuration;
            if (t >= 1f)
            {
                // −1 marks no heave running, which PullHeadAndTorsoDown checks before pulling the
                // head.
                BreathTimer = -1f;
                return;
            }
            // The sin² envelope rises and falls smoothly. t = 0.5 gives full intensity, and t =
            // 0.25 gives half.
            var heave = UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI);
            heave = heave * heave * intensity;
            var spine = spinePart.bone.animation;
            var head = headPart.bone.animation;
            if (SpinePart != null && SpinePart.bone.animation != null)
            {
                RotateTowardsDirection(SpinePart.bone.animation, spine.position - SpinePart.bone.animation.position, up, 22f * heave);
            }
            RotateTowardsDirection(spine, head.position - spine.position, up, 16f * heave);
            RotateTowardsDirection(head, head.position - spine.position, up, 18f * heave);
        }

        /// <summary>Per-leg bend targets, re-rolled at random intervals, with occasional kicks.</summary>
        private void ApplyLimbJitter(float tm, float dt, float intensity, UnityEngine.Vector3 axis, UnityEngine.Vector3 up, UnityEngine.Vector3 side)
        {
            var rate = UnityEngine.Mathf.Clamp(intensity, 0.3f, 1.2f);
            for (var j = 0; j < 2; j++)
            {
                // A wounded leg is skipped entirely, so it keeps whatever bend it last had.
                if (HasAnyLimbWound(j))
                {
                    continue;
                }
                // A kick sets a near-straight target of 0–0.2 and starts the kick pulse. Otherwise
                // a bent leg (below 0.45) picks 0.55–1 and a straight one picks 0–0.25, or 0.4–0.7
                // for a gut cause, so legs alternate.
                if (tm >= LimbRetargetTimes[j])
                {
                    if (RealisticDeaths.Settings.Spasms && UnityEngine.Random.value < KickChance && intensity > 0.3f)
                    {
                        LimbKickStartTimes[j] = tm;
                        kickCount++;
                        LimbTargetAngles[j] = UnityEngine.Random.Range(0f, 0.2f);
                        if (UnityEngine.Random.value < 0.4f)
                        {
                            isStunned = true;
                        }
                    }
                    else if (LimbAngles[j] < 0.45f)
                    {
                        LimbTargetAngles[j] = UnityEngine.Random.Range(0.55f, 1f);
                    }
                    else
                    {
                        LimbTargetAngles[j] = cause == RealisticDeaths.Cause.Gut ? UnityEngine.Random.Range(0.4f, 0.7f) : UnityEngine.Random.Range(0f, 0.25f);
                    }
                    LimbSpeeds[j] = UnityEngine.Random.Range(0.9f, 2.4f) * rate * (cause == RealisticDeaths.Cause.Throat || cause == RealisticDeaths.Cause.Strangle ? 1.5f : 1f);
                    // There is a 20% chance of an extra 0.8–2 s pause before the next retarget.
                    LimbRetargetTimes[j] = tm + UnityEngine.Random.Range(0.7f, 2.4f) / rate + (UnityEngine.Random.value < 0.2f ? UnityEngine.Random.Range(0.8f, 2f) : 0f);
                }
                LimbAngles[j] = UnityEngine.Mathf.MoveTowards(LimbAngles[j], LimbTargetAngles[j], LimbSpeeds[j] * dt);
                // The kick phase runs from 0 to 1 over TwitchDuration, and a negative start means
                // no kick. The pulse sin(π·kick) applies only while the phase is below 1. The left
                // leg uses −side, and the weight is intensity·JitterScale clamped to 0–1.
                var kick = LimbKickStartTimes[j] >= 0f ? UnityEngine.Mathf.Clamp01((tm - LimbKickStartTimes[j]) / TwitchDuration) : 1f;
                RotateLimbPair(j == 0 ? LeftThigh : RightThigh, j == 0 ? LeftShin : RightShin, axis, up, j == 0 ? -side : side, LimbAngles[j], kick < 1f ? UnityEngine.Mathf.Sin(kick * UnityEngine.Mathf.PI) : 0f, UnityEngine.Mathf.Clamp01(intensity * JitterScale));
            }
        }
    }
}
