/*
 * Drives what a dying body does on its own once its throes begin. Each frame it layers distress
 * postures, shakes, flinches and impact pushes onto the animation bone transforms. During the
 * severed and spasm stages it adds random physics torque jolts, and it spawns stump drips and a
 * growing floor stain. It also picks a crawl goal and turns the pelvis toward it. The methods
 * share timer fields that hold the next due time (deathTimer, breathTimer, heartbeatTimer,
 * LastTwitchTime), and the Begin methods must set the start time and length that the matching
 * Update methods read.
 */
using System;
using ThunderRoad;
using UnityEngine;
using RealisticDeaths;

namespace DeathCore
{
    internal sealed partial class Throe
    {
        // What the body does on its own: trunk curls, arms fold or flail.
        private void UpdateDeathPose(float time, float deltaTime, float progress, float intensity,
            float blend, Vector3 axis, Vector3 bendAxis, Vector3 right)
        {
            // The blend, clamped to 0..1, scales the limb posture and forcedGripWeight but not the
            // Tetany shake. A half-faded pose therefore bends limbs at half weight.
            float keep = Mathf.Clamp01(blend);
            Posture held;
            float amount;

            // LimbTargets and StrokeDurations decay toward zero at 2.5 per second, so a value of 1
            // reaches 0 after 0.4 s unless something raises it again.
            for (int i = 0; i < 2; i++)
            {
                LimbTargets[i] = Mathf.MoveTowards(LimbTargets[i], 0f, deltaTime * 2.5f);
                StrokeDurations[i] = Mathf.MoveTowards(StrokeDurations[i], 0f, deltaTime * 2.5f);
            }
            // With no posture, no strangle window and no extensor window, held stays None and
            // amount 0, so no posture limbs are applied and the grip weight is cleared.
            held = Posture.None;
            amount = 0f;
            // Priority: an explicit posture wins until postureEndProgress, then the strangle
            // window, then the generic extensor window for every cause except Spine.
            if (posture != Posture.None && progress < postureEndProgress)
            {
                held = posture;
                // Ramps in over 0.35 s after LastPullTime and out over the last 0.5 s before
                // postureEndProgress, whichever is smaller. For example, 0.1 s after the pull
                // gives 0.286, smoothstepped to about 0.2, times postureMaxStrength.
                amount = Mathf.SmoothStep(0f, 1f,
                    Mathf.Min(
                        Mathf.Min(1f, (time - LastPullTime) / 0.35f),
                        (postureEndProgress - progress) * Duration / 0.5f)) * postureMaxStrength;
            }
            else if (cause == Cause.Strangle && progress >= FallProgressB &&
                     progress < FallProgressC)
            {
                // A strangle holds a fencing pose up to strangleEndTerminal and switches to
                // extensor after it, inside the same B..C window.
                held = progress < strangleEndTerminal
                    ? Posture.Fencing : Posture.Extensor;
                amount = WindowWeight(progress, FallProgressB,
                    FallProgressC, 0.35f) * 0.85f;
            }
            else if (cause != Cause.Spine && progress >= FallProgressB &&
                     progress < FallProgressC)
            {
                // The generic extensor window uses a slightly shorter ramp (0.3) and a lower cap
                // (0.75) than the strangle case (0.35 and 0.85).
                held = Posture.Extensor;
                amount = WindowWeight(progress, FallProgressB,
                    FallProgressC, 0.3f) * 0.75f;
            }

            forcedGripWeight = held != Posture.None ? amount * keep : 0f;
            if (held != Posture.None)
            {
                ApplyPostureLimbs(held, amount * keep, axis, bendAxis, right);

                // Only Tetany adds the shake, and it is passed the unblended amount.
                if (held == Posture.Tetany)
                {
                    ApplyShake(time, amount);
                }
            }

            // Recomputed on every call, so the flag is true only while progress is inside the A..B
            // window and the cause is not Spine.
            hasHeadWound = cause != Cause.Spine && progress >= FallProgressA &&
                progress < FallProgressB;
            if (hasHeadWound)
            {
                // ScheduleSpasm is called every frame in the window, but it acts only once
                // deathTimer has passed.
                ScheduleSpasm(time);
            }

            // dripDecay chases dripSpeed at 90 units per second and is used as a head roll angle
            // at 0.6 scale. For example, a target of 45 gives a roll of 27 degrees after 0.5 s.
            dripDecay = Mathf.MoveTowards(dripDecay, dripSpeed, 90f * deltaTime);
            if (IsPastTonic(progress))
            {
                // Once the tonic stage has passed, limbs are pulled back toward straight, and
                // random twitches and head roll changes take over.
                StraightenLimbs(axis, right, 0.85f);
                // The chance per call is deltaTime * 0.35, so larger deltaTime steps twitch more often.
                if (RealisticDeaths.Settings.Spasms && cause != Cause.Spine &&
                    UnityEngine.Random.value < deltaTime * 0.35f)
                {
                    StartTwitch(UnityEngine.Random.Range(0, 7),
                        UnityEngine.Random.Range(6f, 12f));
                }
                // For spine deaths, the head roll target is picked at random instead of twitching,
                // with a per-call chance of deltaTime * 0.4.
                if (cause == Cause.Spine &&
                    UnityEngine.Random.value < deltaTime * 0.4f)
                {
                    dripSpeed = UnityEngine.Random.Range(-25f, 25f);
                }
            }
            // The roll is applied every call. A dripDecay of 0 gives an identity rotation.
            RotateTransform(headPart.bone.animation,
                Quaternion.AngleAxis(dripDecay * 0.6f, axis));
            // Gut sway runs on time since the throes began, with half the intensity but never less
            // than 0.2.
            ApplyGutSway(time - ThroesStartTime,
                Mathf.Max(0.2f, intensity * 0.5f), bendAxis);
        }

        // Rise and fall of a window returning 0..1.
        private float WindowWeight(float time, float start, float end, float ramp)
        {
            // The floor of 0.0001 keeps a zero-length window from dividing by zero.
            float duration = Mathf.Max(0.0001f, end - start);
            // local is 0 at start and 1 at end, and negative or above 1 outside the window.
            float local = (time - start) / duration;
            // The weight rises over the first ramp fraction, holds at 1, and falls over the last
            // ramp fraction; outside the window SmoothStep clamps it to 0. For example, start 0.4,
            // end 0.6, ramp 0.3 at time 0.45 gives local 0.25, min(0.83, 2.5, 1) = 0.83, and about
            // 0.93 after smoothing.
            return Mathf.SmoothStep(0f, 1f,
                Mathf.Min(new[] { local / ramp, (1f - local) / ramp, 1f }));
        }

        private void ScheduleSpasm(float time)
        {
            // deathTimer holds the time of the next allowed spasm, so calls before it do nothing.
            if (!RealisticDeaths.Settings.Spasms || time < deathTimer)
            {
                return;
            }
            // The next spasm is scheduled before this one fires, so each window produces spasms
            // spaced minSpasmDelay..maxSpasmDelay apart.
            deathTimer = time + UnityEngine.Random.Range(minSpasmDelay, maxSpasmDelay);
            // Integer Random.Range excludes its max, so the zone is 0..6, matching the zones set
            // by OnPartHit.
            StartTwitch(UnityEngine.Random.Range(0, 7), UnityEngine.Random.Range(10f, 24f));
            spasmCount++;
            // One spasm in four also picks a new head roll target, which dripDecay then eases
            // toward.
            if (UnityEngine.Random.value < 0.25f)
            {
                dripSpeed = UnityEngine.Random.Range(-45f, 45f);
            }
        }

        // One distress posture, blended by its weight.
        private void ApplyPostureLimbs(Posture posture, float weight,
            Vector3 axis, Vector3 bendAxis, Vector3 right)
        {
            // A zero weight returns before any bone is read, so a fully faded posture costs
            // nothing.
            if (weight <= 0f)
            {
                return;
            }
            Transform head = headPart.bone.animation,
                      spine = spinePart.bone.animation,
                      lowerSpine = SpinePart != null ? SpinePart.bone.animation : null;
            switch (posture)
            {
                // Extensor: both arm segments and both legs point along -axis with a slight
                // outward spread, while the head and spine arch toward -bendAxis.
                case Posture.Extensor:
                    for (int side = 0; side < 2; side++)
                    {
                        Vector3 outward = side == 0 ? -right : right;
                        Vector3 up = -axis * 0.95f - bendAxis * 0.12f - outward * 0.06f;
                        ApplyArmChain(side == 0 ? leftHand : rightHand, up, up, weight);
                        ApplyLimbChain(side == 0 ? LeftThigh : RightThigh,
                            side == 0 ? LeftShin : RightShin,
                            -axis - outward * 0.04f, -axis, weight);
                    }
                    RotateTowardsDirection(head, head.position - spine.position,
                        -bendAxis, 20f * weight);
                    RotateTowardsDirection(spine, head.position - spine.position,
                        -bendAxis, 7f * weight);
                    if (lowerSpine != null)
                    {
                        RotateTowardsDirection(lowerSpine, spine.position - lowerSpine.position,
                            -bendAxis, 8f * weight);
                    }
                    break;

                // Flexor: upper arms point down and slightly out, and forearms fold back toward
                // +axis and inward (-outward * 0.5), crossing the arms over the body. Legs match
                // the extensor pose.
                case Posture.Flexor:
                    for (int side = 0; side < 2; side++)
                    {
                        Vector3 outward = side == 0 ? -right : right;
                        ApplyArmChain(side == 0 ? leftHand : rightHand,
                            -axis * 0.85f + bendAxis * 0.3f + outward * 0.08f,
                            axis * 0.7f + bendAxis * 0.45f - outward * 0.5f, weight);
                        ApplyLimbChain(side == 0 ? LeftThigh : RightThigh,
                            side == 0 ? LeftShin : RightShin,
                            -axis - outward * 0.04f, -axis, weight);
                    }
                    RotateTowardsDirection(head,
                        head.position - spine.position,
                        -bendAxis, 8f * weight);
                    break;

                // Fencing: only the arm on fencingSide is raised, the other arm is flexed, the
                // legs are left as they are, and the head turns toward the raised arm.
                case Posture.Fencing:
                    Vector3 extended;
                    float bodyLean;
                    for (int side = 0; side < 2; side++)
                    {
                        Vector3 outward = side == 0 ? -right : right;
                        if (side == fencingSide)
                        {
                            // The raised arm goes along the body axis for a belly fall, and mostly
                            // along bendAxis otherwise.
                            Vector3 high = IsBellyFall
                                ? axis * 0.75f + outward * 0.55f
                                : bendAxis * 0.9f + axis * 0.3f + outward * 0.25f;
                            ApplyArmChain(side == 0 ? leftHand : rightHand, high, high, weight);
                        }
                        else
                        {
                            ApplyArmChain(side == 0 ? leftHand : rightHand,
                                -axis * 0.6f + bendAxis * 0.35f + outward * 0.35f,
                                axis * 0.75f + bendAxis * 0.5f, weight);
                        }
                    }
                    extended = fencingSide == 0 ? -right : right;
                    // bodyLean is +1 when bendAxis, turned 10 degrees about axis, points toward
                    // the extended side, and -1 otherwise. The head then turns by up to 38 degrees
                    // times the weight in that direction.
                    bodyLean = Vector3.Dot(Quaternion.AngleAxis(10f, axis) * bendAxis,
                        extended) > 0f ? 1f : -1f;
                    RotateTransform(head, Quaternion.AngleAxis(
                        bodyLean * 38f * weight, axis));
                    break;

                // Tetany: arms half-flexed, legs straight, and the strongest head and spine arch
                // of all the postures (25, 8 and 10 scaled by weight).
                case Posture.Tetany:
                    for (int side = 0; side < 2; side++)
                    {
                        Vector3 outward = side == 0 ? -right : right;
                        ApplyArmChain(side == 0 ? leftHand : rightHand,
                            -axis * 0.5f + bendAxis * 0.55f + outward * 0.35f,
                            axis * 0.6f + bendAxis * 0.55f - outward * 0.25f, weight);
                        ApplyLimbChain(side == 0 ? LeftThigh : RightThigh,
                            side == 0 ? LeftShin : RightShin,
                            -axis, -axis, weight);
                    }
                    RotateTowardsDirection(head,
                        head.position - spine.position,
                        -bendAxis, 25f * weight);
                    RotateTowardsDirection(spine,
                        head.position - spine.position,
                        -bendAxis, 8f * weight);
                    if (lowerSpine != null)
                    {
                        RotateTowardsDirection(lowerSpine, spine.position - lowerSpine.position,
                            -bendAxis, 10f * weight);
                    }
                    break;
            }
        }

        // Rotate an arm's bones to point the hand where the pose wants it
        // (never a sliced bone).
        private void ApplyArmChain(RagdollHand hand, Vector3 upperArm, Vector3 forearm, float amount)
        {
            // The forearm is taken as the hand's parent part and the upper arm as the forearm's
            // parent.
            RagdollPart forearmPart = hand != null ? hand.parentPart : null;
            RagdollPart upperArmPart = forearmPart != null ? forearmPart.parentPart : null;
            // If the upper arm or forearm is sliced, or any bone lacks an animation transform, the
            // whole arm is left alone. A non-null upperArmPart also implies a non-null forearmPart.
            if (upperArmPart == null || upperArmPart.isSliced || forearmPart.isSliced ||
                upperArmPart.bone.animation == null || forearmPart.bone.animation == null ||
                hand.bone.animation == null)
            {
                return;
            }
            Transform shoulder = upperArmPart.bone.animation,
                      elbow = forearmPart.bone.animation;
            // The shoulder is turned first because it moves the elbow and hand. The elbow's
            // current direction is read only after that, so the second turn corrects from the
            // updated pose.
            RotateTowardsNormal(shoulder, elbow.position - shoulder.position, upperArm, amount);
            RotateTowardsNormal(elbow, hand.bone.animation.position - elbow.position, forearm, amount);
        }

        // One part plus its joined child.
        private void ApplyLimbChain(RagdollPart part, RagdollPart child, Vector3 toward,
            Vector3 toChild, float amount)
        {
            // Any missing, sliced or unanimated segment leaves the whole leg untouched rather than
            // bending half of it.
            if (part == null || child == null || part.isSliced || child.isSliced ||
                part.bone.animation == null || child.bone.animation == null)
            {
                return;
            }
            Transform partBone = part.bone.animation, childBone = child.bone.animation;
            RotateTowardsNormal(partBone, childBone.position - partBone.position, toward, amount);
            // The child has no grandchild position here, so its current direction comes from
            // GetArmOffset.
            RotateTowardsNormal(childBone, GetArmOffset(child, childBone), toChild, amount);
        }

        // Gentle continuous shake on the limbs, each bone on its own axis
        // and rhythm derived from its instance id.
        private void ApplyShake(float time, float amount)
        {
            // A zero amplitude or zero amount exits before the part array is built.
            float strength = shakeAmplitude * amount;
            if (strength <= 0f)
            {
                return;
            }
            RagdollPart[] parts = new RagdollPart[] { LeftThigh, RightThigh, LeftShin, RightShin,
                leftHand, rightHand, headPart, spinePart };
            foreach (RagdollPart part in parts)
            {
                if (part == null || part.bone.animation == null)
                {
                    continue;
                }
                // The instance id gives each bone a seed that stays fixed across frames, so its
                // axis and rhythm stay constant instead of jittering. For example, id 100 gives
                // seed 1.7.
                float seed = part.GetInstanceID() * 0.017f;
                Vector3 shakeAxis = new Vector3(Mathf.Sin(seed * 3f), Mathf.Cos(seed * 5f),
                    Mathf.Sin(seed * 7f + 1f)).normalized;
                // Frequency is shakeSpeed + (seed % 3) cycles per second, with the seed as phase.
                // The C# remainder keeps the sign of a negative id, which lowers that bone's
                // frequency.
                RotateTransform(part.bone.animation,
                    Quaternion.AngleAxis(
                        Mathf.Sin(time * 2f * Mathf.PI * (shakeSpeed + seed % 3f) + seed) * strength,
                        shakeAxis));
            }
        }

        private void StartTwitch(int zone, float amount)
        {
            // The twitch start is stamped with Time.time rather than a passed time. A new twitch
            // overwrites any twitch still running.
            SwayTimer = Time.time;
            twitchLength = UnityEngine.Random.Range(0.08f, 0.16f);
            // The sign is a coin flip, and cachedNormal picks a random axis for the jolt.
            twitchStrength = amount * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            cachedNormal = UnityEngine.Random.onUnitSphere;
            twitchPartIndex = zone;
        }

        internal void OnPartHit(RagdollPart part)
        {
            // EndPossum runs on every hit, before the checks below, so even a hit that causes no
            // twitch still ends it.
            EndPossum("hit");
            if (phase != Phase.Throes || HasSevered || IsSuspended)
            {
                return;
            }

            // Zone 4 is the default for a null part, head, torso or any part not listed below.
            int zone = 4;
            if (part != null)
            {
                // Thighs are checked before the arms. Each arm zone covers the hand, the hand's
                // parent and that part's parent, and the shin zones also include the feet.
                if (part == LeftThigh)
                {
                    zone = 0;
                }
                else if (part == RightThigh)
                {
                    zone = 1;
                }
                else if (leftHand != null && (part == leftHand ||
                    part == leftHand.parentPart ||
                    (leftHand.parentPart != null && part == leftHand.parentPart.parentPart)))
                {
                    zone = 2;
                }
                else if (rightHand != null && (part == rightHand ||
                    part == rightHand.parentPart ||
                    (rightHand.parentPart != null && part == rightHand.parentPart.parentPart)))
                {
                    zone = 3;
                }
                else if (part == LeftShin || part == creature.footLeft)
                {
                    zone = 5;
                }
                else if (part == RightShin || part == creature.footRight)
                {
                    zone = 6;
                }
            }

            // Non-critical bodies twitch harder (18..30) than critical ones (8..14).
            StartTwitch(zone, IsNonCritical()
                ? UnityEngine.Random.Range(18f, 30f)
                : UnityEngine.Random.Range(8f, 14f));
            // A stun is set only when both checks pass.
            if (IsNonCritical() && IsNonFatalCause())
            {
                isStunned = true;
            }
            // Counts only hits that passed the throes, severed and suspended checks, and is
            // exposed through HitCount.
            partHitCount++;
        }

        internal int HitCount { get { return partHitCount; } }

        private void StartFlinch()
        {
            LastSwayTime = Time.time;
        }

        private void UpdateFlinchTimer(float time)
        {
            // A negative LastTwitchTime means nothing is scheduled yet, so the first flinch comes
            // 0.3..1.2 s after this first call.
            if (LastTwitchTime < 0f)
            {
                LastTwitchTime = time + UnityEngine.Random.Range(0.3f, 1.2f);
            }
            if (time < LastTwitchTime)
            {
                return;
            }
            // After the first flinch, flinches repeat every 1.8..3.6 s.
            LastTwitchTime = time + UnityEngine.Random.Range(1.8f, 3.6f);
            StartFlinch();
        }

        private float GetFlinchEase()
        {
            if (LastSwayTime < 0f)
            {
                return 0f;
            }
            // A negative LastSwayTime means no flinch is running. The flinch runs over
            // flinchDuration seconds of Time.time.
            float progress = (Time.time - LastSwayTime) / flinchDuration;
            // At the end the stamp is cleared to -1, so later calls return 0 at once.
            if (progress >= 1f)
            {
                LastSwayTime = -1f;
                return 0f;
            }
            // The ease rises over the first 22% and falls over the other 78%. With flinchDuration
            // 1, both t = 0.11 and t = 0.61 give 0.5.
            if (progress < 0.22f)
            {
                return Mathf.SmoothStep(0f, 1f, progress / 0.22f);
            }
            return 1f - Mathf.SmoothStep(0f, 1f, (progress - 0.22f) / 0.78f);
        }

        private void ApplyCrawlPull(Vector3 axis)
        {
            float blend = GetFlinchEase();
            if (blend <= 0f)
            {
                return;
            }
            Transform head = headPart.bone.animation,
                      spine = spinePart.bone.animation;
            // The head and lower spine bend toward -axis with the flinch ease. The middle spine is
            // not turned here.
            RotateTowardsDirection(head, head.position - spine.position, -axis, 16f * blend);
            if (SpinePart != null && SpinePart.bone.animation != null)
            {
                RotateTowardsDirection(SpinePart.bone.animation,
                    spine.position - SpinePart.bone.animation.position, -axis, 7f * blend);
            }
        }

        private void ApplyImpactPush(Vector3 axis)
        {
            // A negative LastSlideTime means no push is active.
            if (LastSlideTime < 0f)
            {
                return;
            }
            // The push lasts a fixed 0.7 s. Sin(progress * PI) peaks at 1 at 0.35 s and returns to
            // 0 at the end.
            float progress = (Time.time - LastSlideTime) / 0.7f;
            if (progress >= 1f)
            {
                LastSlideTime = -1f;
                return;
            }
            float strength = Mathf.Sin(progress * Mathf.PI);
            Transform head = headPart.bone.animation,
                      spine = spinePart.bone.animation;
            // The bend runs from the lower spine up to the head along +axis, opposite to the
            // flinch.
            if (SpinePart != null && SpinePart.bone.animation != null)
            {
                RotateTowardsDirection(SpinePart.bone.animation,
                    spine.position - SpinePart.bone.animation.position, axis, 16f * strength);
            }
            RotateTowardsDirection(spine, head.position - spine.position, axis,
                10f * strength);
            RotateTowardsDirection(head, head.position - spine.position, axis,
                14f * strength);
        }

        private void OnCollision(CollisionInstance collision)
        {
            // A crushing hit can slice only a body that is no longer living.
            collisionSliceable = !IsLiving && DeathRules.IsCrushingImpact(collision);
            // Both counts are baselines. ShouldSliceNow and HasEnoughHiddenRenderers compare later
            // counts against them.
            hiddenRendererBaseline = CountHiddenRenderers();
            damageTicks = CountSlicedParts();
        }

        private int CountHiddenRenderers()
        {
            int count = 0;
            foreach (Creature.RendererData data in creature.renderers)
            {
                if (data == null || data.renderer == null)
                {
                    continue;
                }
                // A renderer counts as hidden if it is disabled or its object is inactive in the
                // hierarchy. Null entries are skipped.
                if (!data.renderer.enabled || !data.renderer.gameObject.activeInHierarchy)
                {
                    count++;
                }
            }
            return count;
        }

        private int CountSlicedParts()
        {
            int count = 0;
            foreach (RagdollPart part in ragdoll.parts)
            {
                if (part != null && part.isSliced)
                {
                    count++;
                }
            }
            return count;
        }

        private bool HasEnoughHiddenRenderers()
        {
            int hiddenCount = CountHiddenRenderers();
            // While a slice is recent, the baseline is raised to the current count, so renderers
            // hidden by that slice never count toward the threshold.
            if (RealisticDeaths.Throes.WasRecentlySliced(creature, recentSliceWindow))
            {
                hiddenRendererBaseline = Mathf.Max(hiddenRendererBaseline, hiddenCount);
                return false;
            }
            // Needs at least minHiddenRenderers newly hidden, but not every renderer hidden. For
            // example, baseline 2, minimum 3 and 5 hidden out of 20 gives true, while 20 of 20
            // gives false.
            return hiddenCount - hiddenRendererBaseline >= minHiddenRenderers &&
                hiddenCount < creature.renderers.Count;
        }

        private bool ShouldSliceNow()
        {
            if (IsLiving)
            {
                return false;
            }
            if (HasEnoughHiddenRenderers())
            {
                return true;
            }
            // The fallback path needs a crushing collision, to be within recentHitWindow of
            // StartTime, and more parts sliced than when the collision was recorded.
            return collisionSliceable && Time.time - StartTime < recentHitWindow &&
                CountSlicedParts() > damageTicks;
        }

        private void BeginSever(float time, bool visible = false)
        {
            // HasSevered makes this run at most once per body.
            if (HasSevered)
            {
                return;
            }
            HasSevered = true;
            // isDying marks a mesh cut, either requested by the caller or detected through hidden
            // renderers, and later suppresses the stump.
            isDying = visible || HasEnoughHiddenRenderers();
            // The cause is overwritten, so later cause checks, such as the groan check in
            // UpdateSpasm, treat the body as severed.
            cause = Cause.Severed;
            // LastGripTime is reused as the sever start, and UpdateSevered measures progress from
            // it over sequenceDelay.
            LastGripTime = time;
            sequenceDelay = UnityEngine.Random.Range(minSeverDuration, maxSeverDuration);
            // A body still settling is moved straight into the throes.
            if (phase == Phase.Settling)
            {
                phase = Phase.Throes;
            }
            // An earlier throes start is kept, so GetThroesProgress and the gut sway do not
            // restart.
            if (ThroesStartTime <= 0f)
            {
                ThroesStartTime = time;
            }
            ReleaseRagdoll();
            if (!AnimationStopped)
            {
                AnimationStopped = true;
                StopDeathModule();
            }
            StopSpeech(GetSpeakModule());
            StopVoice(false);
            ReleaseWeapon();
            // Stump choice order: the head's parent if it or the head is sliced, then spinePart,
            // then SpinePart. If none is sliced, the head's parent is used, or spinePart when
            // there is no parent.
            RagdollPart parent = headPart.parentPart;
            if (parent != null && (parent.isSliced || headPart.isSliced))
            {
                hitPart = parent;
            }
            else if (spinePart.isSliced)
            {
                hitPart = spinePart;
            }
            else if (SpinePart != null && SpinePart.isSliced)
            {
                hitPart = SpinePart;
            }
            else
            {
                hitPart = parent != null ? parent : spinePart;
            }
            // A mesh cut or a stump that fails IsValidStump leaves no stump, and UpdateSliceCut
            // then does nothing.
            if (isDying || (hitPart != null && !IsValidStump(hitPart)))
            {
                hitPart = null;
            }
            // The first torque jolt comes after 0.05..0.25 s and the first drip after 0.1 s.
            breathTimer = time + UnityEngine.Random.Range(0.05f, 0.25f);
            heartbeatTimer = time + 0.1f;
            ModLogger.LogDebug("severed " + creature.name + " stump=" +
                (hitPart != null ? hitPart.name : "none") +
                (isDying ? " mesh cut" : ""));
        }

        private static bool IsValidStump(RagdollPart part)
        {
            // A stump needs an unsliced parent still attached, a character joint and a
            // non-kinematic body.
            return part.parentPart != null && !part.parentPart.isSliced &&
                part.characterJoint != null && !part.physicBody.isKinematic;
        }

        private bool UpdateSevered(float time)
        {
            // For example, with sequenceDelay 4, the state 2 s after the sever is progress 0.5.
            float progress = (time - LastGripTime) / sequenceDelay;
            if (progress >= 1f)
            {
                // Returning false signals the end; the phase is already Done.
                EndReason = "done";
                phase = Phase.Done;
                return false;
            }
            // Severed jolts use strength 0.8 but a 2.5x longer interval than spasms, so they are
            // fewer and gentler.
            ApplyRandomTorque(time, progress, 0.8f, 2.5f);
            UpdateSliceCut(time, progress);
            return true;
        }

        private bool BeginSpasm(string reason)
        {
            // A second call returns true without resetting the start time or length.
            if (IsSuspended)
            {
                return true;
            }
            deathMessage = reason;
            // PendingState is cleared here.
            PendingState = null;
            ReleaseRagdoll();
            IsSuspended = true;
            SettleTimer = Time.time;
            // The spasm lasts for what remains of the throes, but at least 2.5 s. With Duration
            // 10, progress 0.6 gives 4 s, and progress 0.9 gives 1 s, raised to 2.5.
            sensoryFade = Mathf.Max(2.5f, Duration * (1f - Mathf.Clamp01(GetThroesProgress())));
            if (phase == Phase.Settling)
            {
                phase = Phase.Throes;
            }
            if (ThroesStartTime <= 0f)
            {
                // SettleTimer doubles as the spasm start that UpdateSpasm measures from.
                ThroesStartTime = SettleTimer;
            }
            breathTimer = SettleTimer + UnityEngine.Random.Range(0.1f, 0.4f);
            ModLogger.LogDebug("spasm " + creature.name + " " + reason);
            return true;
        }

        private bool UpdateSpasm(float time)
        {
            float progress = (time - SettleTimer) / sensoryFade;
            if (progress >= 1f)
            {
                EndReason = "done";
                phase = Phase.Done;
                return false;
            }
            ApplyRandomTorque(time, progress, 0.6f, 1f);
            // Pain moves from the current throes progress toward 1 as the spasm runs. For example,
            // throes progress 0.4 at spasm progress 0.5 gives 0.7.
            float pain = Mathf.Lerp(Mathf.Clamp01(GetThroesProgress()), 1f, progress);
            UpdateBleeding(pain, time);
            if (RealisticDeaths.Settings.Groans && cause != Cause.Severed)
            {
                // Critical bodies groan at any pain. Non-critical ones groan only above the
                // threshold.
                if (ExceedsPainThreshold(pain) || !IsNonCritical())
                {
                    PlayCauseVocal(pain, time);
                }
            }
            return true;
        }

        // A random jolt of torque on one limb, more frequent and stronger
        // early in the throes.
        private void ApplyRandomTorque(float time, float progress, float strength, float intervalScale)
        {
            // breathTimer holds the time of the next jolt.
            if (!RealisticDeaths.Settings.Spasms || time < breathTimer)
            {
                return;
            }
            float remaining = 1f - progress;
            // The interval grows as the throes run out, and the 0.3 floor caps the stretch at
            // about 3.3x. For example, a roll of 0.3, intervalScale 1 and remaining 0.5 give 0.6
            // s.
            breathTimer = time + UnityEngine.Random.Range(0.12f, 0.5f) * intervalScale /
                Mathf.Max(0.3f, remaining);
            // The integer range gives 0..9, and each value maps to a limb in GetPartByIndex.
            RagdollPart part = GetPartByIndex(UnityEngine.Random.Range(0, 10));
            // The timer is already advanced, so a missing, sliced or kinematic pick just skips
            // this jolt.
            if (part == null || part.isSliced || part.physicBody.isKinematic)
            {
                return;
            }
            // The limb axis points to the first child found. Without a child, the part's own up
            // vector is used.
            Vector3 limbAxis = part.transform.up;
            foreach (RagdollPart child in ragdoll.parts)
            {
                if (child != null && child.parentPart == part)
                {
                    limbAxis = child.transform.position - part.transform.position;
                    break;
                }
            }
            // Crossing with a random direction gives an axis at right angles to the limb, so the
            // jolt swings the limb rather than spinning it along its length. A near-zero cross
            // product is skipped.
            Vector3 torqueAxis = Vector3.Cross(limbAxis, UnityEngine.Random.onUnitSphere);
            if (torqueAxis.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // Torque falls from the full roll at the start to 35% at the end, times strength.
            // VelocityChange ignores the body's mass.
            float torque = UnityEngine.Random.Range(minTorque, maxTorque) *
                Mathf.Lerp(0.35f, 1f, remaining) * strength;
            part.physicBody.AddTorque(torqueAxis.normalized * torque, ForceMode.VelocityChange);
            seizureCycles++;
        }

        private RagdollPart GetPartByIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return LeftThigh;
                case 1:
                    return RightThigh;
                case 2:
                    return LeftShin;
                case 3:
                    return RightShin;
                case 4:
                    // Indices 4 and 5 are the parts above the hands, and 6 and 7 are the hands
                    // themselves.
                    return leftHand != null ? leftHand.parentPart : null;
                case 5:
                    return rightHand != null ? rightHand.parentPart : null;
                case 6:
                    return leftHand;
                case 7:
                    return rightHand;
                case 8:
                    return creature.footLeft;
                // Index 9, and any value not listed above, returns the right foot.
                default:
                    return creature.footRight;
            }
        }

        // Drips from the stump and a floor stain that grows while it bleeds.
        private void UpdateSliceCut(float time, float progress)
        {
            // Drips need a stump, bleeding enabled, the drip time reached and a non-kinematic
            // stump.
            if (hitPart == null || !IsBleedingEnabled() || time < heartbeatTimer ||
                hitPart.physicBody.isKinematic)
            {
                return;
            }
            // Hidden renderers turn this into a mesh cut. Clearing hitPart stops all further
            // drips.
            if (HasEnoughHiddenRenderers())
            {
                isDying = true;
                hitPart = null;
                return;
            }
            LoadBloodEffects();
            // The gap between drips stretches from 1x to 1.9x strongDripInterval over the
            // sequence, with ±10% jitter.
            heartbeatTimer = time + strongDripInterval * Mathf.Lerp(1f, 1.9f, progress) *
                UnityEngine.Random.Range(0.9f, 1.1f);
            Vector3 point = default(Vector3), direction = default(Vector3);
            // If the slice lookup throws, the stump's own position and up vector are used instead.
            try
            {
                hitPart.GetSlicePositionAndDirection(ref point, ref direction);
            }
            catch (Exception)
            {
                point = hitPart.transform.position;
                direction = hitPart.transform.up;
            }
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = Vector3.up;
            }
            // The drip radius shrinks to a quarter of sliceRadius by the end. sliceCount goes up
            // only when a drip actually spawns.
            if (SpawnBleedEffect(point, direction, hitPart.transform,
                sliceRadius * Mathf.Lerp(1f, 0.25f, progress)))
            {
                sliceCount++;
            }
            Vector3 floorPoint, floorNormal;
            if (!RaycastFloor(point, out floorPoint, out floorNormal))
            {
                return;
            }
            // A new stain starts when there is none, the old one is inactive, or the floor hit is
            // beyond bloodStainMergeDistance horizontally.
            if (bloodStain == null || !bloodStain.IsActive() ||
                GetHorizontalDistance(floorPoint - bloodStainPosition) > bloodStainMergeDistance)
            {
                // No new stain is placed once bloodStainCount reaches the BloodMarks setting.
                if (bloodStainCount >= RealisticDeaths.Settings.BloodMarks)
                {
                    return;
                }
                bloodStainWidth = bloodStainInitialWidth;
                bloodStainPosition = floorPoint;
                bloodStain = SpawnFloorDecal(floorPoint, floorNormal, bloodStainWidth);
                return;
            }
            // Otherwise the stain grows by bloodStainGrowRate * 2 * (1 - progress) per drip, so
            // growth slows toward the end, and the width is capped at WoundOffset.
            bloodStainWidth = Mathf.Min(WoundOffset,
                bloodStainWidth + bloodStainGrowRate * 2f * (1f - progress));
            bloodStain.Refresh(bloodStainWidth);
        }

        internal Item CrawlItem { get { return WeaponItem; } }

        internal bool IsWeaponGrabbed { get { return isWeaponGrabbed; } }

        internal string CrawlGoalName { get { return crawlGoal.ToString(); } }

        internal float CrawlAngle { get { return crawlAngle; } }

        internal void AssignItem(Item item)
        {
            WeaponItem = item;
            // Clearing goalDecided makes the next AlignPelvisToGoal pick a goal again with the new
            // item.
            goalDecided = false;
        }

        private Item FindHeldItem()
        {
            Item fallback = null;
            // The right hand is checked first. A weapon in either hand wins at once; otherwise the
            // first non-shield item is returned, or null if there is none.
            foreach (RagdollHand hand in new RagdollHand[] { rightHand, leftHand })
            {
                Item item = hand != null && hand.grabbedHandle != null ? hand.grabbedHandle.item : null;
                if (item == null || item.data == null)
                {
                    continue;
                }
                if (item.data.type == ItemData.Type.Weapon)
                {
                    return item;
                }
                if (fallback == null && item.data.type != ItemData.Type.Shield)
                {
                    fallback = item;
                }
            }
            return fallback;
        }

        private bool IsItemGrabbable()
        {
            // An item counts as grabbable only if it is active, not in a holder, not
            // telekinesis-grabbed and not flying.
            if (WeaponItem == null || !WeaponItem.gameObject.activeInHierarchy ||
                WeaponItem.holder != null || WeaponItem.isTelekinesisGrabbed || WeaponItem.isFlying)
            {
                return false;
            }
            foreach (RagdollHand hand in WeaponItem.handlers)
            {
                // A hand from another creature holding the item also rules it out.
                if (hand != null && hand.creature != creature)
                {
                    return false;
                }
            }
            return true;
        }

        private Handle GetWeaponHandle(RagdollHand hand)
        {
            if (WeaponItem == null)
            {
                return null;
            }
            // The main handle for the hand's side is tried first, then the first handle. A null
            // hand goes straight to the first handle.
            Handle handle = hand != null ? WeaponItem.GetMainHandle(hand.side) : null;
            if (handle == null && WeaponItem.handles != null && WeaponItem.handles.Count > 0)
            {
                handle = WeaponItem.handles[0];
            }
            return handle;
        }

        // Crawl toward a nearby weapon in front of the body, or away from a
        // close player.
        private void DecideCrawlGoal()
        {
            // The flag is set first, so the goal is decided once until AssignItem clears it.
            goalDecided = true;
            crawlGoal = Goal.None;
            if (!RealisticDeaths.Settings.CrawlAway)
            {
                return;
            }
            Vector3 toItem = WeaponItem != null
                ? WeaponItem.transform.position - torsoPart.transform.position
                : Vector3.zero;
            toItem.y = 0f;
            // The item counts as in front when its flattened direction is within crawlFacingAngle
            // of the torso-to-head forward.
            bool inFront = toItem.sqrMagnitude > 0.0001f &&
                Vector3.Angle(GetBodyForward(), toItem) < crawlFacingAngle;
            // The weapon goal also needs a belly fall, no hand on the item at all, and a distance
            // under weaponDistance.
            if (IsBellyFall && inFront && IsItemGrabbable() && WeaponItem.handlers.Count == 0 &&
                toItem.magnitude < weaponDistance)
            {
                // At least one ready hand and a weaponChance roll decide between the weapon and
                // the fallback below.
                if ((IsHandReady(0) || IsHandReady(1)) && UnityEngine.Random.value < weaponChance)
                {
                    crawlGoal = Goal.Weapon;
                    ModLogger.LogDebug("goal weapon " + creature.name + " " + WeaponItem.data.id +
                        " dist=" + GetHorizontalDistance(WeaponItem.transform.position -
                            torsoPart.transform.position).ToString("0.00"));
                    return;
                }
            }
            Creature player = Player.local != null ? Player.local.creature : null;
            // Away is chosen only when the local player is within awayDistance; otherwise the goal
            // stays None.
            if (player != null &&
                GetHorizontalDistance(player.transform.position - torsoPart.transform.position) < awayDistance)
            {
                crawlGoal = Goal.Away;
            }
            ModLogger.LogDebug("goal " + crawlGoal.ToString() + " " + creature.name);
        }

        private Vector3 GetGoalDirection()
        {
            Vector3 direction = Vector3.zero;
            if (crawlGoal == Goal.Weapon)
            {
                // The handle is looked up for the grabbing hand if one is set, otherwise the right
                // hand. With no handle, the item's position is the target.
                Handle handle = GetWeaponHandle(grabbingHand != null ? grabbingHand : rightHand);
                direction = (handle != null ? handle.transform.position : WeaponItem.transform.position) -
                    torsoPart.transform.position;
            }
            else if (crawlGoal == Goal.Away)
            {
                Creature player = Player.local != null ? Player.local.creature : null;
                if (player == null)
                {
                    return Vector3.zero;
                }
                // Away points from the player to the torso.
                direction = torsoPart.transform.position - player.transform.position;
            }
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return Vector3.zero;
            }
            // A nonzero bloodVolume turns the direction by that many degrees about world up.
            if (bloodVolume != 0f)
            {
                direction = Quaternion.AngleAxis(bloodVolume, Vector3.up) * direction;
            }
            return direction.normalized;
        }

        private Vector3 GetBodyForward()
        {
            // Forward is the flattened torso-to-head vector. It is zero when the head is straight
            // above the torso.
            Vector3 forward = headPart.transform.position - torsoPart.transform.position;
            forward.y = 0f;
            if (forward.sqrMagnitude <= 0.0001f)
            {
                return Vector3.zero;
            }
            return forward.normalized;
        }

        private bool CanCrawl
        {
            get
            {
                // Crawling needs the setting, a belly fall or backward crawl, and no roll in
                // progress.
                return RealisticDeaths.Settings.CrawlAway &&
                    (IsBellyFall || IsCrawlingBackwards()) && !isRolling;
            }
        }

        // Turn the pelvis a limited amount toward the crawl goal.
        private void AlignPelvisToGoal(Transform pelvis)
        {
            // crawlAngle is cleared every call, so CrawlAngle reads 0 whenever no turn is made.
            crawlAngle = 0f;
            if (!CanCrawl || pelvis == null)
            {
                return;
            }
            if (!goalDecided)
            {
                DecideCrawlGoal();
            }
            // A lost weapon goal becomes Away if isWeaponGrabbed is set, and None otherwise.
            if (crawlGoal == Goal.Weapon && (isWeaponGrabbed || !IsItemGrabbable()))
            {
                crawlGoal = isWeaponGrabbed ? Goal.Away : Goal.None;
            }
            if (crawlGoal == Goal.None)
            {
                return;
            }
            Vector3 forward = GetBodyForward();
            Vector3 goal = GetGoalDirection();
            if (forward == Vector3.zero || goal == Vector3.zero)
            {
                return;
            }
            // The signed angle from forward to goal is kept whole in crawlAngle, but the turn
            // target is clamped. For example, 70 degrees with maxTurnAngle 30 aims 30 degrees off
            // forward.
            crawlAngle = Vector3.SignedAngle(forward, goal, Vector3.up);
            Vector3 target = Quaternion.AngleAxis(Mathf.Clamp(crawlAngle, -maxTurnAngle, maxTurnAngle),
                Vector3.up) * forward;
            // The head offset is expressed in torso space and then mapped through the pelvis
            // rotation, giving the heading the current pelvis implies.
            Vector3 localHead = Quaternion.Inverse(torsoPart.transform.rotation) *
                (headPart.transform.position - torsoPart.transform.position);
            Vector3 heading = pelvis.rotation * localHead;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f)
            {
                return;
            }
            float turn = Vector3.SignedAngle(heading, target, Vector3.up);
            // The pelvis turns only about world up, by the angle from that heading to the clamped
            // target.
            pelvis.rotation = Quaternion.AngleAxis(turn, Vector3.up) * pelvis.rotation;
        }
    }
}
