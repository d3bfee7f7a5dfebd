/*
 * Procedurally poses a dying creature by rewriting the world rotations of its animation-bone
 * transforms. Limbs are bent by slerping each segment's measured direction toward a goal
 * direction. Arms sway and sometimes reach up, and hands are steered onto a wound with a two-bone
 * IK solve. ChooseGrip and UpdateHandGrip decide which body region is held and by which hands.
 * UpdateHandHold times the reaches, applies sway, then calls UpdateHoldAssist, which feeds
 * GetGripPoint and GetGripHandUp into TryReachHand. Because every rotation is pre-multiplied onto
 * the bone's current rotation, calls made later in a frame compound on earlier ones.
 */
using UnityEngine;
using ThunderRoad;
namespace DeathCore
{
    internal sealed partial class Throe
    {
        /// <summary>
        /// Bends a two-segment limb in the up/forward plane. bend maps the upper segment from 4 to
        /// 62 degrees off straight down, and the lower segment bends back by twice that angle.
        /// spread blends both toward ArmSpreadAngle. weight is the slerp fraction from the current
        /// direction to the target, and zero or negative weight skips everything.
        /// </summary>
        private void RotateLimbPair(RagdollPart upper, RagdollPart lower, Vector3 up, Vector3 forward, Vector3 side, float bend, float spread, float weight)
        {
            if (weight <= 0f || upper == null || lower == null || upper.bone.animation == null || lower.bone.animation == null) return;
            Transform upperBone = upper.bone.animation, lowerBone = lower.bone.animation;
            // Example: bend 0.5 gives 33 degrees, lowerBend 66, so lowerAngle on the later line is
            // -33 degrees, mirroring the upper segment back past vertical.
            float upperAngle = Mathf.Lerp(4f, 62f, bend) * Mathf.Deg2Rad;
            float lowerBend = upperAngle * 2f;
            if (spread > 0f)
            {
                upperAngle = Mathf.Lerp(upperAngle, ArmSpreadAngle * Mathf.Deg2Rad, spread);
                // Uses the already-spread upperAngle, so the lower bend follows the spread
                // shoulder angle scaled by SpreadFactor.
                lowerBend = Mathf.Lerp(lowerBend, upperAngle * 2f * SpreadFactor, spread);
            }
            // The sideways push grows with bend, from 0.08 when straight to 0.26 at full bend,
            // before normalizing.
            Vector3 upperTarget = (-up * Mathf.Cos(upperAngle) + forward * Mathf.Sin(upperAngle) + side * (0.08f + 0.18f * bend)).normalized;
            Vector3 upperCurrent = lowerBone.position - upperBone.position;
            // FromToRotation is pre-multiplied, so only the delta between the measured and slerped
            // directions is added. The length check avoids normalizing a near-zero vector when the
            // two bones coincide.
            if (upperCurrent.sqrMagnitude > 0.0001f) upperBone.rotation = Quaternion.FromToRotation(upperCurrent, Vector3.Slerp(upperCurrent.normalized, upperTarget, weight)) * upperBone.rotation;
            float lowerAngle = upperAngle - lowerBend;
            Vector3 lowerTarget = (-up * Mathf.Cos(lowerAngle) + forward * Mathf.Sin(lowerAngle) + side * 0.05f).normalized;
            // GetArmOffset measures toward a foot bone and returns zero when none exists, in which
            // case the check below skips the lower rotation.
            Vector3 lowerCurrent = GetArmOffset(lower, lowerBone);
            if (lowerCurrent.sqrMagnitude > 0.0001f) lowerBone.rotation = Quaternion.FromToRotation(lowerCurrent, Vector3.Slerp(lowerCurrent.normalized, lowerTarget, weight)) * lowerBone.rotation;
        }

        /// <summary>
        /// Schedules and plays occasional one-handed reaches. TwitchTimer holds the start time of
        /// the running reach, or a negative value when none runs. dripInterval is the earliest time
        /// the next reach may start. A new reach also needs allowReach, intensity above 0.35,
        /// throes progress below 0.75, and at least one arm free of an arm wound.
        /// </summary>
        private void UpdateHandHold(float now, float deltaTime, float time, float intensity, Vector3 up, Vector3 forward, Vector3 right, bool allowReach)
        {
            if (allowReach && TwitchTimer < 0f && now >= dripInterval && intensity > 0.35f && GetThroesProgress() < 0.75f && (!HasArmWound(0) || !HasArmWound(1)))
            {
                TwitchTimer = now;
                // Picks an unwounded hand: hand 1 if hand 0 is wounded, hand 0 if hand 1 is,
                // otherwise 0 or 1 at random (the int overload's upper bound is exclusive).
                gripHandIndex = HasArmWound(0) ? 1 : (HasArmWound(1) ? 0 : Random.Range(0, 2));
                // Only a hand already gripping can turn its reach into a wound hold, and such
                // holds run longer.
                isHoldingWeapon = LimbGripped[gripHandIndex] && Random.value < WoundHoldChance;
                reachDuration = isHoldingWeapon ? Random.Range(1.6f, 2.6f) : Random.Range(1.1f, 1.9f);
                // Example: a 1.5 s reach starting at 10 with a 3 s gap allows the next reach at
                // 14.5.
                dripInterval = now + reachDuration + Random.Range(2.5f, 6f);
            }
            float reach = 0f;
            if (TwitchTimer >= 0f)
            {
                float progress = (now - TwitchTimer) / reachDuration;
                if (progress >= 1f)
                {
                    TwitchTimer = -1f;
                }
                else
                {
                    // Envelope rises over the first third and falls over the last 40%. At progress
                    // 0.2 the inner value is 0.6, smoothed to 0.648. At 0.5 it clamps to 1. At 0.9
                    // it is 0.25, smoothed to about 0.156.
                    reach = Mathf.SmoothStep(0f, 1f, Mathf.Min(Mathf.Min(progress * 3f, (1f - progress) * 2.5f), 1f));
                }
            }
            // Only the chosen hand receives the envelope. gripHandIndex keeps its last value
            // between reaches, but reach is zero then.
            float leftReach = gripHandIndex == 0 ? reach : 0f, rightReach = gripHandIndex == 1 ? reach : 0f;
            // During an active wound hold the sway reach is zeroed, leaving the hand's motion to
            // UpdateHoldAssist.
            bool holding = isHoldingWeapon && RealisticDeaths.Settings.HoldWounds && GripState != Grip.None;
            // Arms with an arm wound get no sway. Phases 3 and 4.3 keep the two arms out of step,
            // and the outward vector is mirrored per side.
            if (!HasArmWound(0)) SwayShoulders(leftHand, forward, right, time, 3f, intensity, holding ? 0f : leftReach, up, -right);
            if (!HasArmWound(1)) SwayShoulders(rightHand, forward, -right, time, 4.3f, intensity, holding ? 0f : rightReach, up, right);
            // Runs after the sway, so the IK pose is applied on top of the swayed bones.
            UpdateHoldAssist(allowReach, deltaTime, time, up, forward, right, leftReach, rightReach);
        }

        /// <summary>
        /// Walks from the hand through parentPart to the forearm and upper arm, and does nothing if
        /// any link or animation bone is missing. The forearm swings toward forward by up to 12
        /// degrees times amplitude. The upper arm swings toward side by up to 10 degrees. Negative
        /// values turn toward the opposite direction.
        /// </summary>
        private void SwayShoulders(RagdollPart hand, Vector3 forward, Vector3 side, float time, float phase, float amplitude, float reach, Vector3 up, Vector3 outward)
        {
            RagdollPart forearm = hand != null ? hand.parentPart : null;
            RagdollPart upperArm = forearm != null ? forearm.parentPart : null;
            if (upperArm == null || forearm == null || upperArm.bone.animation == null || forearm.bone.animation == null || hand.bone.animation == null) return;
            Transform upperBone = upperArm.bone.animation, forearmBone = forearm.bone.animation;
            // Averages 1.3 Hz and 2.1 Hz sines, so swing stays within -1 to 1.
            float swing = Mathf.Sin(time * 2f * Mathf.PI * 1.3f + phase * 2f) * 0.5f + Mathf.Sin(time * 2f * Mathf.PI * 2.1f + phase) * 0.5f;
            RotateTowardsDirection(forearmBone, hand.bone.animation.position - forearmBone.position, forward, swing * 12f * amplitude);
            RotateTowardsDirection(upperBone, forearmBone.position - upperBone.position, side, SwayWave(time, 0.3f, phase) * 10f * amplitude);
            // With a reach, the upper arm is pulled mostly forward, slightly up and outward. The
            // forearm is pulled forward and up with 85% of the reach, so it trails the shoulder.
            if (reach <= 0f) return;
            Vector3 upperTarget = (forward * 0.9f + up * 0.35f + outward * 0.2f).normalized;
            Vector3 upperCurrent = forearmBone.position - upperBone.position;
            if (upperCurrent.sqrMagnitude > 0.0001f) upperBone.rotation = Quaternion.FromToRotation(upperCurrent, Vector3.Slerp(upperCurrent.normalized, upperTarget, reach)) * upperBone.rotation;
            Vector3 forearmTarget = (forward * 0.75f + up * 0.6f).normalized;
            Vector3 forearmCurrent = hand.bone.animation.position - forearmBone.position;
            if (forearmCurrent.sqrMagnitude > 0.0001f) forearmBone.rotation = Quaternion.FromToRotation(forearmCurrent, Vector3.Slerp(forearmCurrent.normalized, forearmTarget, reach * 0.85f)) * forearmBone.rotation;
        }

        /// <summary>
        /// Pulls both legs and both arms toward hanging down with a slight outward lean, all at the
        /// same weight. Left limbs use -right as their side.
        /// </summary>
        private void StraightenLimbs(Vector3 up, Vector3 right, float weight)
        {
            BendJoint(LeftThigh, LeftShin, up, -right, weight);
            BendJoint(RightThigh, RightShin, up, right, weight);
            BendArmChain(leftHand, up, -right, weight);
            BendArmChain(rightHand, up, right, weight);
        }

        /// <summary>
        /// The upper segment slerps toward straight down plus 0.15 outward. The lower target is the
        /// upper segment's direction measured after that rotation, so the lower segment is
        /// straightened to continue it. The lower direction comes from GetArmOffset, and a zero
        /// result skips the lower step.
        /// </summary>
        private void BendJoint(RagdollPart upper, RagdollPart lower, Vector3 up, Vector3 side, float weight)
        {
            if (upper == null || lower == null || upper.bone.animation == null || lower.bone.animation == null) return;
            Transform upperBone = upper.bone.animation, lowerBone = lower.bone.animation;
            Vector3 upperCurrent = lowerBone.position - upperBone.position;
            Vector3 upperTarget = (-up + side * 0.15f).normalized;
            if (upperCurrent.sqrMagnitude > 0.0001f) upperBone.rotation = Quaternion.FromToRotation(upperCurrent, Vector3.Slerp(upperCurrent.normalized, upperTarget, weight)) * upperBone.rotation;
            Vector3 lowerCurrent = GetArmOffset(lower, lowerBone);
            Vector3 lowerTarget = lowerBone.position - upperBone.position;
            if (lowerCurrent.sqrMagnitude > 0.0001f && lowerTarget.sqrMagnitude > 0.0001f) lowerBone.rotation = Quaternion.FromToRotation(lowerCurrent, Vector3.Slerp(lowerCurrent.normalized, lowerTarget.normalized, weight)) * lowerBone.rotation;
        }

        /// <summary>
        /// The upper arm is pulled toward down and outward, 0.75 to 0.65, about 41 degrees from
        /// vertical. The forearm then follows the upper arm's new direction at only 70% of weight,
        /// so some elbow bend remains.
        /// </summary>
        private void BendArmChain(RagdollPart hand, Vector3 up, Vector3 side, float weight)
        {
            RagdollPart forearm = hand != null ? hand.parentPart : null;
            RagdollPart upperArm = forearm != null ? forearm.parentPart : null;
            if (upperArm == null || forearm == null || upperArm.bone.animation == null || forearm.bone.animation == null || hand.bone.animation == null) return;
            Transform upperBone = upperArm.bone.animation, forearmBone = forearm.bone.animation;
            Vector3 upperCurrent = forearmBone.position - upperBone.position;
            Vector3 upperTarget = (-up * 0.75f + side * 0.65f).normalized;
            if (upperCurrent.sqrMagnitude > 0.0001f) upperBone.rotation = Quaternion.FromToRotation(upperCurrent, Vector3.Slerp(upperCurrent.normalized, upperTarget, weight)) * upperBone.rotation;
            Vector3 forearmCurrent = hand.bone.animation.position - forearmBone.position;
            Vector3 forearmTarget = forearmBone.position - upperBone.position;
            if (forearmCurrent.sqrMagnitude > 0.0001f && forearmTarget.sqrMagnitude > 0.0001f) forearmBone.rotation = Quaternion.FromToRotation(forearmCurrent, Vector3.Slerp(forearmCurrent.normalized, forearmTarget.normalized, weight * 0.7f)) * forearmBone.rotation;
        }

        /// <summary>
        /// Mixes two sines at a frequency ratio of 1.73 with weights 0.62 and 0.38, so the sum
        /// stays within -1 to 1 and rarely repeats. RandomSeed and phase shift both terms.
        /// </summary>
        private float SwayWave(float time, float frequency, float phase)
        {
            float offset = RandomSeed * 1.37f + phase;
            float omega = 2f * Mathf.PI * frequency;
            return 0.62f * Mathf.Sin(omega * time + offset) + 0.38f * Mathf.Sin(omega * 1.73f * time + offset * 2.1f);
        }

        /// <summary>
        /// Shakes each listed part about its own axis, derived from its instance ID. Amplitude is 9
        /// degrees times strength, and frequency is 6.5 Hz plus the seed modulo 2. Null parts and
        /// parts without an animation bone are skipped.
        /// </summary>
        private void ShakeRagdoll(float time, float strength)
        {
            float amplitude = 9f * strength;
            foreach (RagdollPart part in new[] { LeftThigh, RightThigh, LeftShin, RightShin, leftHand, rightHand, headPart, spinePart })
            {
                if (part == null || part.bone.animation == null) continue;
                float seed = part.GetInstanceID() * 0.013f;
                Vector3 axis = new Vector3(Mathf.Sin(seed * 3f), Mathf.Cos(seed * 5f), Mathf.Sin(seed * 7f + 1f)).normalized;
                RotateTransform(part.bone.animation, Quaternion.AngleAxis(Mathf.Sin(time * 2f * Mathf.PI * (6.5f + seed % 2f) + seed) * amplitude, axis));
            }
        }

        private static void RotateTransform(Transform target, Quaternion rotation)
        {
            // Pre-multiplying applies the rotation in world space.
            if (target != null) target.rotation = rotation * target.rotation;
        }

        /// <summary>
        /// Turns target so that the direction current moves by up to degrees toward direction, or
        /// toward -direction when degrees is negative. RotateTowards with a zero magnitude delta
        /// only rotates and stops at the goal instead of overshooting. A near-zero current is
        /// ignored.
        /// </summary>
        internal static void RotateTowardsDirection(Transform target, Vector3 current, Vector3 direction, float degrees)
        {
            if (target == null || current.sqrMagnitude < 0.0001f) return;
            Vector3 from = current.normalized;
            Vector3 to = Vector3.RotateTowards(from, degrees >= 0f ? direction : -direction, Mathf.Abs(degrees) * Mathf.Deg2Rad, 0f);
            target.rotation = Quaternion.FromToRotation(from, to) * target.rotation;
        }

        /// <summary>
        /// Returns the vector from bone to the left foot's animation bone when shin is LeftShin,
        /// and to the right foot's for any other part. Returns zero when that foot or its animation
        /// bone is missing, which callers treat as a signal to skip.
        /// </summary>
        private Vector3 GetArmOffset(RagdollPart shin, Transform bone)
        {
            RagdollPart foot = shin == LeftShin ? creature.footLeft : creature.footRight;
            return foot != null && foot.bone != null && foot.bone.animation != null ? foot.bone.animation.position - bone.position : Vector3.zero;
        }

        private int GetFullBodyLayer()
        {
            // -2 marks a layer not yet looked up. GetLayerIndex gives -1 for a missing layer, and
            // that value is cached too, so the lookup runs once. It stays -2 while there is no
            // animator.
            if (FullBodyLayer == -2 && creature.animator != null) FullBodyLayer = creature.animator.GetLayerIndex("FullBody");
            return FullBodyLayer;
        }

        /// <summary>
        /// True when ClipName plays on the FullBody layer above 0.9 weight outside a transition,
        /// and layer 0 either has no clips or also plays ClipName above 0.5. Without a FullBody
        /// layer, any animator with a ClipName counts as playing.
        /// </summary>
        private bool IsFullBodyPlaying()
        {
            Animator animator = creature.animator;
            if (animator == null || ClipName == null) return false;
            if (GetFullBodyLayer() < 0) return true;
            if (animator.IsInTransition(FullBodyLayer)) return false;
            if (!IsClipPlaying(animator, FullBodyLayer, 0.9f)) return false;
            return animator.GetCurrentAnimatorClipInfo(0).Length == 0 || IsClipPlaying(animator, 0, 0.5f);
        }

        private bool IsClipPlaying(Animator animator, int layer, float minWeight)
        {
            // Matches by clip name. A single matching clip with weight strictly above minWeight is
            // enough.
            foreach (AnimatorClipInfo info in animator.GetCurrentAnimatorClipInfo(layer))
            {
                if (info.clip != null && info.clip.name == ClipName && info.weight > minWeight) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a text such as "trans=False" followed by each clip as name@weight to two
        /// decimals. It returns empty when the layer is unresolved.
        /// </summary>
        private string DescribeAnimatorState()
        {
            Animator animator = creature.animator;
            if (animator == null || FullBodyLayer < 0) return "";
            string state = "trans=" + animator.IsInTransition(FullBodyLayer);
            foreach (AnimatorClipInfo info in animator.GetCurrentAnimatorClipInfo(FullBodyLayer))
            {
                if (info.clip != null) state += " " + info.clip.name + "@" + info.weight.ToString("0.00");
            }
            return state;
        }

        /// <summary>
        /// Stores and tests head height above the ground. Ground defaults to 0.25 below the
        /// physical torso, replaced by a downward raycast hit within 2 m that starts 0.1 above the
        /// torso and ignores triggers. The threshold depends on IsCrawlingBackwards.
        /// </summary>
        private bool IsStanding()
        {
            Transform head = headPart.bone.animation;
            if (head == null) return false;
            float groundY = torsoPart.transform.position.y - 0.25f;
            if (Physics.Raycast(torsoPart.transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 2f, GetGroundLayerMask(), QueryTriggerInteraction.Ignore)) groundY = hit.point.y;
            heightAboveGround = head.position.y - groundY;
            return heightAboveGround > (IsCrawlingBackwards() ? StandingThreshold : LayingThreshold);
        }

        /// <summary>
        /// Measures the horizontal yaw between the animated and physical head-from-torso
        /// directions, using 0 when either is under 5 cm. It rotates the creature root about the
        /// animated torso by that yaw, then shifts it horizontally by the physical minus animated
        /// torso offset. The angle is also written to SwingTime.
        /// </summary>
        private void AlignBodyToHips()
        {
            Transform torso = torsoPart.bone.animation;
            Vector3 animatedDir = headPart.bone.animation.position - torso.position, physicalDir = headPart.transform.position - torsoPart.transform.position;
            animatedDir.y = 0f; physicalDir.y = 0f; Vector3 pivot = torso.position;
            float angle = animatedDir.sqrMagnitude > 0.0025f && physicalDir.sqrMagnitude > 0.0025f ? Vector3.SignedAngle(animatedDir, physicalDir, Vector3.up) : 0f;
            SwingTime = angle; Vector3 offset = torsoPart.transform.position - pivot; offset.y = 0f;
            // Parts are detached with world poses kept, so moving the root does not drag the
            // physical parts. The finally block reattaches them to part.root even if the move
            // throws.
            foreach (RagdollPart part in ragdoll.parts) if (part != null) part.transform.SetParent(null, true);
            try { creature.transform.RotateAround(pivot, Vector3.up, angle); creature.transform.position += offset; } finally { foreach (RagdollPart part in ragdoll.parts) if (part != null) part.transform.SetParent(part.root, true); }
        }

        private void ResetAnimator()
        {
            // Restores animator speed to 1, the speed parameter to 0, and the height ratio to 1.
            if (creature == null || creature.animator == null) return; creature.animator.speed = 1f; creature.animator.SetFloat(SpeedParamHash, 0f); creature.SetAnimatorHeightRatio(1f);
        }

        private void ReleaseRagdoll()
        {
            try
            {
                // IsThroesActive is cleared first, so only the first call per activation does the
                // teardown. A killed ragdoll that is not already Inert or Disabled has locomotion
                // frozen, is set Inert, and has every animation joint object deactivated. Any
                // exception is logged under "stop" and not rethrown.
                if (!IsThroesActive) return; IsThroesActive = false; if (creature == null) return; if (creature.isPlayingDynamicAnimation) creature.StopAnimation(true); ResetAnimator(); RestoreIk(); if (creature.isKilled && ragdoll.state != Ragdoll.State.Inert && ragdoll.state != Ragdoll.State.Disabled) { FreezeLocomotion(); ragdoll.SetState(Ragdoll.State.Inert); foreach (RagdollPart part in ragdoll.parts) if (part != null && part.bone != null && part.bone.animationJoint != null) part.bone.animationJoint.gameObject.SetActive(false); }
            }
            catch (System.Exception exception) { ModLogger.LogError("stop", exception); }
        }

        /// <summary>
        /// Chooses the held region and the gripping hands. The grip stays None without a wound
        /// part, for fire or electric deaths, or when the wound is not non-critical. Entries of
        /// LimbGripped that a branch does not set keep their earlier values.
        /// </summary>
        private void ChooseGrip()
        {
            GripState = Grip.None;
            if (WoundPart == null || IsFireOrElectric() || !IsNonCritical()) return;
            // Throat wounds use both hands. mainGripHand is set to the hand closer to the wound.
            if (cause == RealisticDeaths.Cause.Throat || cause == RealisticDeaths.Cause.Strangle) { GripState = Grip.Throat; mainGripHand = GetCloserHandIndex(GetWoundPoint()); LimbGripped[0] = LimbGripped[1] = true; return; }
            if (HasArmStump && BrokenLimbIndex >= 0)
            {
                // BrokenLimbIndex 0 maps to ArmL, and the opposite hand, 1, holds the stump.
                GripState = BrokenLimbIndex == 0 ? Grip.ArmL : Grip.ArmR;
                mainGripHand = 1 - BrokenLimbIndex;
                LimbGripped[mainGripHand] = true;
                return;
            }
            mainGripHand = GetCloserHandIndex(GetWoundPoint());
            switch (WoundPart.type)
            {
                case RagdollPart.Type.Neck: GripState = Grip.Throat; LimbGripped[0] = LimbGripped[1] = true; break;
                case RagdollPart.Type.Head: GripState = Grip.Head; LimbGripped[mainGripHand] = true; break;
                case RagdollPart.Type.LeftHand: case RagdollPart.Type.LeftArm: GripState = Grip.ArmL; mainGripHand = 1; LimbGripped[1] = true; break;
                case RagdollPart.Type.RightHand: case RagdollPart.Type.RightArm: GripState = Grip.ArmR; mainGripHand = 0; LimbGripped[0] = true; break;
                // Leg wounds are held by the same-side hand, and the other hand joins on a 50%
                // roll.
                case RagdollPart.Type.LeftFoot: case RagdollPart.Type.LeftLeg: GripState = Grip.LegL; mainGripHand = 0; LimbGripped[0] = true; LimbGripped[1] = Random.value < 0.5f; break;
                case RagdollPart.Type.RightFoot: case RagdollPart.Type.RightLeg: GripState = Grip.LegR; mainGripHand = 1; LimbGripped[1] = true; LimbGripped[0] = Random.value < 0.5f; break;
                // Torso wounds are held mainly by the farther hand, crossing the body. Example: a
                // wound nearer hand 0 makes hand 1 main, and hand 0 joins on a 70% roll.
                default: GripState = Grip.Torso; mainGripHand = 1 - mainGripHand; LimbGripped[mainGripHand] = true; LimbGripped[1 - mainGripHand] = Random.value < 0.7f; break;
            }
        }

        /// <summary>
        /// Re-plans the grip once an arm is wounded, checking hand 0 first. gripTarget is cleared
        /// on each call. If the other hand is held, the grip drops entirely. Otherwise the other
        /// hand becomes main and grips, and the wounded hand lets go.
        /// </summary>
        private void UpdateHandGrip()
        {
            gripTarget = null;
            int woundedHand = HasArmWound(0) ? 0 : (HasArmWound(1) ? 1 : -1);
            if (GripState == Grip.None || woundedHand < 0) return;
            int otherHand = 1 - woundedHand;
            if (IsHandHeld(otherHand))
            {
                GripState = Grip.None;
                LimbGripped[0] = LimbGripped[1] = false;
                return;
            }
            Grip woundedArm = woundedHand == 0 ? Grip.ArmL : Grip.ArmR;
            bool holdingOtherArm = GripState == (otherHand == 0 ? Grip.ArmL : Grip.ArmR);
            RagdollHand hand = woundedHand == 0 ? leftHand : rightHand;
            // Targets GetArmRoot when the arm has a Middle-phase break but no End-phase break, and
            // the forearm otherwise.
            RagdollPart target = BoneBreakHandler.HasBreak(creature, DeathCore.Phase.Middle, woundedHand) && !BoneBreakHandler.HasBreak(creature, DeathCore.Phase.End, woundedHand) ? GetArmRoot(woundedHand) : hand.parentPart;
            // Switches to holding the wounded arm when the other arm was already held. Otherwise,
            // without a stump and outside a throat grip, it switches on a RegripChance roll.
            // gripTarget is set only here.
            if (GripState != woundedArm && target != null && (holdingOtherArm || (!HasStump && GripState != Grip.Throat && Random.value < RegripChance))) { GripState = woundedArm; gripTarget = target; }
            mainGripHand = otherHand; LimbGripped[otherHand] = true; LimbGripped[woundedHand] = false;
        }

        /// <summary>
        /// forcedGripWeight overrides everything. Otherwise it takes the larger of GetClampWeight
        /// and a fall value. For a belly fall that is forcedStrength for the forced hand or
        /// StrokeDurations. For a back fall it is LimbTargets scaled by 1 - assistLoss, unless
        /// crawling backwards without a stump or gripTarget. Any other case gives 0.
        /// </summary>
        private float GetGripStrength(int hand)
        {
            if (forcedGripWeight > 0f) return forcedGripWeight;
            return Mathf.Max(IsBellyFall ? Mathf.Max(hasForcedHand && hand == forcedHand ? forcedStrength : 0f, StrokeDurations[hand]) : IsBackFall && (!IsCrawlingBackwards() || HasArmStump || gripTarget != null) ? LimbTargets[hand] * (1f - assistLoss) : 0f, GetClampWeight(hand));
        }
        private int GetCloserHandIndex(Vector3 point)
        {
            // A missing hand yields the other index, and ties go to the left hand.
            if (leftHand == null) return 1;
            if (rightHand == null) return 0;
            return (leftHand.transform.position - point).sqrMagnitude <= (rightHand.transform.position - point).sqrMagnitude ? 0 : 1;
        }

        private void UpdateHoldAssist(bool reaching, float deltaTime, float time, Vector3 up, Vector3 forward, Vector3 right, float leftReach, float rightReach)
        {
            // -1 means no IK this frame. A successful reach overwrites it with the remaining
            // distance from the grip point to the target.
            LimbTargetWeights[0] = LimbTargetWeights[1] = -1f;
            if (GripState == Grip.None || !RealisticDeaths.Settings.HoldWounds) return;
            // Seizure clip always blocks. When not reaching, holding is blocked unless the
            // creature crawls backwards and has an arm stump or a gripTarget.
            bool blocked = !reaching && ((!HasArmStump && gripTarget == null) || !IsCrawlingBackwards()) || ClipName == "LayingSeizure";
            float strongestReach = 0f; Vector3 reachSide = Vector3.zero;
            for (int index = 0; index < 2; index++)
            {
                RagdollHand hand = index == 0 ? leftHand : rightHand;
                float reach = index == 0 ? leftReach : rightReach;
                bool active = LimbGripped[index] && !blocked && (reach <= 0f || isHoldingWeapon) && !HasArmWound(index);
                // Rises at GripBlendSpeed and falls at 2.5 per second, so a full hold releases in
                // 0.4 s.
                LimbTargets[index] = Mathf.MoveTowards(LimbTargets[index], active ? 1f : 0f, deltaTime * (active ? GripBlendSpeed : 2.5f));
                if (LimbTargets[index] <= 0.001f || hand == null) continue;
                Vector3 side = index == 0 ? -right : right, normal;
                Vector3 target = GetGripPoint(index, forward, up, side, out normal);
                // Lifts the target off the surface along the normal by SwingAmount plus an 8 mm
                // wobble, offset per hand.
                target += normal * (SwingAmount + Mathf.Sin(time * 4.4f + index * 1.9f + RandomSeed) * 0.008f);
                Vector3 handUp = GetGripHandUp(side, up, forward), palmDir = -normal;
                // During a wound-hold reach, the hand moves toward a point 30 cm in front of the
                // face with the palm turned to the head. The side of the strongest reach is
                // remembered.
                if (reach > 0f && isHoldingWeapon)
                {
                    Transform head = headPart.bone.animation;
                    Vector3 facePoint = head.position + forward * 0.3f + side * 0.1f - up * 0.06f;
                    target = Vector3.Lerp(target, facePoint, reach);
                    palmDir = Vector3.Slerp(palmDir, (head.position - facePoint).normalized, reach);
                    handUp = Vector3.Lerp(handUp, side - up * 0.6f, reach);
                    if (reach > strongestReach)
                    {
                        strongestReach = reach;
                        reachSide = side;
                    }
                }
                if (TryReachHand(hand, target, handUp, palmDir, LimbTargets[index] * ForceMultiplier)) LimbTargetWeights[index] = Vector3.Distance(hand.grip != null ? hand.grip.position : hand.transform.position, target);
            }
            if (strongestReach <= 0f) return;
            Transform headBone = headPart.bone.animation;
            Transform spineBone = spinePart.bone.animation;
            // Tilts the head forward by up to 14 degrees, then turns it toward the reaching side
            // by up to 20 degrees, both scaled by the strongest reach.
            RotateTowardsDirection(headBone, headBone.position - spineBone.position, forward, 14f * strongestReach);
            RotateTowardsDirection(headBone, forward, reachSide, 20f * strongestReach);
        }

        /// <summary>
        /// Throat grips aim 5 cm forward and 2 cm sideways of the head's parent part. Arm grips aim
        /// at gripTarget's centre of mass, or at the wound point without one. Other grips start at
        /// the wound point.
        /// </summary>
        private Vector3 GetGripPoint(int hand, Vector3 forward, Vector3 up, Vector3 side, out Vector3 normal)
        {
            Vector3 point = GetWoundPoint();
            normal = GetWoundDirection();
            bool bothHands = LimbGripped[0] && LimbGripped[1] && hand != mainGripHand;
            switch (GripState)
            {
                case Grip.Throat:
                    RagdollPart neck = headPart.parentPart;
                    point = (neck != null ? neck.transform.position : headPart.transform.position) + forward * 0.05f + side * 0.02f;
                    normal = forward;
                    return point;
                case Grip.ArmL:
                case Grip.ArmR:
                    normal = forward;
                    return gripTarget != null ? gripTarget.physicBody.worldCenterOfMass : point;
                default:
                    // A wound facing backward, with a dot below -0.2, is replaced by the wound
                    // part's centre of mass 10 cm forward.
                    if (Vector3.Dot(normal, forward) < -0.2f) { point = WoundPart.physicBody.worldCenterOfMass + forward * 0.1f; normal = forward; }
                    // bothHands is true only for the non-main hand when both grip, so that hand is
                    // offset 10 cm up on legs, or 3 cm sideways and 9 cm down elsewhere.
                    if (bothHands) point += GripState == Grip.LegL || GripState == Grip.LegR ? up * 0.1f : side * 0.03f - up * 0.09f;
                    if (GripState == Grip.Torso)
                    {
                        RagdollHand gripHand = hand == 0 ? leftHand : rightHand;
                        RagdollPart upperArm = gripHand != null && gripHand.parentPart != null ? gripHand.parentPart.parentPart : null;
                        float distance = upperArm != null ? Vector3.Distance(upperArm.transform.position, point) : TorsoDistance;
                        // Example: TorsoDistance 0.3 with the shoulder 0.2 from the point lowers
                        // the point by 0.1, keeping the arm from cramping.
                        if (distance < TorsoDistance) point -= up * (TorsoDistance - distance);
                    }
                    return point;
            }
        }

        /// <summary>
        /// Returns an unnormalized up hint for the hand, shaped per grip kind. Head and leg grips
        /// carry no downward part.
        /// </summary>
        private Vector3 GetGripHandUp(Vector3 side, Vector3 up, Vector3 forward)
        {
            switch (GripState)
            {
                case Grip.Throat: return side * 0.8f + forward * 0.5f - up * 0.4f;
                case Grip.Head: return side * 0.8f + forward * 0.4f;
                case Grip.ArmL:
                case Grip.ArmR: return side * 0.3f + forward * 0.6f - up * 0.5f;
                case Grip.LegL:
                case Grip.LegR: return side + forward * 0.3f;
                default: return side + forward * 0.3f - up * 0.35f;
            }
        }

        /// <summary>
        /// Two-bone IK for one arm. Segment lengths and axes come from the physical part
        /// transforms, expressed in each part's local frame for SolveTwoBoneIk. It fails on
        /// segments shorter than 5 cm, a target at the shoulder, or a failed solve, and the result
        /// is slerped in by weight.
        /// </summary>
        private bool TryReachHand(RagdollHand hand, Vector3 target, Vector3 handUp, Vector3 palmDir, float weight)
        {
            if (weight <= 0f || hand == null) return false;
            RagdollPart forearm = hand.parentPart, upperArm = forearm != null ? forearm.parentPart : null;
            if (upperArm == null) return false;
            Transform upperBone = upperArm.bone.animation, forearmBone = forearm.bone.animation, handBone = hand.bone.animation;
            if (upperBone == null || forearmBone == null || handBone == null) return false;
            Vector3 upperSegment = forearm.transform.position - upperArm.transform.position, lowerSegment = hand.transform.position - forearm.transform.position;
            float upperLength = upperSegment.magnitude, lowerLength = lowerSegment.magnitude;
            if (upperLength < 0.05f || lowerLength < 0.05f) return false;
            Vector3 upperAxis = Quaternion.Inverse(upperArm.transform.rotation) * (upperSegment / upperLength), lowerAxis = Quaternion.Inverse(forearm.transform.rotation) * (lowerSegment / lowerLength);
            Vector3 gripOffset = hand.grip != null ? Quaternion.Inverse(hand.transform.rotation) * (hand.grip.position - hand.transform.position) : Vector3.zero;
            Vector3 shoulder = upperArm.transform.position, toTarget = target - shoulder;
            if (toTarget.sqrMagnitude < 0.0001f) return false;
            // Captured before any write, so both solves start from the same pose.
            Quaternion upperRotation = upperBone.rotation, forearmLocal = forearmBone.localRotation, handLocal = handBone.localRotation;
            // The wrist aims ReachDistance short of the target along the shoulder-to-target line.
            Vector3 wristTarget = target - toTarget.normalized * ReachDistance;
            if (!SolveTwoBoneIk(shoulder, upperLength, lowerLength, upperAxis, lowerAxis, upperRotation, forearmLocal, handLocal, wristTarget, handUp, palmDir, out Quaternion upperSolved, out Quaternion forearmSolved, out Quaternion handSolved)) return false;
            if (gripOffset.sqrMagnitude > 0.0001f)
            {
                // A second pass places the wrist so that the grip point, rotated by the solved
                // hand rotation, lands on the target.
                wristTarget = target - handSolved * gripOffset;
                if (!SolveTwoBoneIk(shoulder, upperLength, lowerLength, upperAxis, lowerAxis, upperRotation, forearmLocal, handLocal, wristTarget, handUp, palmDir, out upperSolved, out forearmSolved, out handSolved)) return false;
            }
            upperBone.rotation = Quaternion.Slerp(upperRotation, upperSolved, weight);
            forearmBone.rotation = Quaternion.Slerp(forearmBone.rotation, forearmSolved, weight);
            handBone.rotation = Quaternion.Slerp(handBone.rotation, handSolved, weight);
            // Any hand other than leftHand is stored at index 1. The frame count marks the entries
            // as fresh.
            int index = hand == leftHand ? 0 : 1;
            LimbVelocities[index] = wristTarget;
            LimbRotations[index] = upperBone.rotation;
            LimbTargetRotations[index] = forearmBone.rotation;
            LimbStates[index] = Time.frameCount;
            return true;
        }
    }
}
