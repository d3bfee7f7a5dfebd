/*
 * Drives a downed creature's ragdoll through a crawl, a weapon grab and a stumble. In the crawl,
 * each arm cycles through Tucked, Reach, Planted and Pull. The pulling arm's strength, held in
 * coolingRate, scales the forward push on the body, and each leg pushes while the opposite arm
 * reaches or is planted. A separate branch reaches one hand toward a weapon handle and grabs it
 * when close or after a delay, and the hand lets go when another creature or telekinesis also
 * holds the item. UpdateArms and UpdateStumble store the heading in lastPosition, and the target
 * helpers and ApplyBodyPush read it from there. Static helpers sort ragdoll parts into arms and
 * legs by ancestry.
 */
using System;
using ThunderRoad;
using UnityEngine;

namespace DeathCore
{
	internal sealed partial class Throe
	{
		/// <summary>
		/// Turns the whole ragdoll about the vertical toward the crawl goal. The target spin is
		/// crawlAngle × TurnGain, clamped to ±MaxTurnSpeed and scaled by ThroesBlend. For example,
		/// an angle of 40 with a gain of 0.05 gives 2, which a MaxTurnSpeed of 1.5 clamps to 1.5.
		/// Errors under 3° are ignored, and so is any call while the weapon handle is closer than
		/// 92% of arm length.
		/// </summary>
		private void ApplyBalanceTorque()
		{
			if (!this.CanCrawl || this.crawlGoal == Goal.None || this.isSuffocating || Mathf.Abs(this.crawlAngle) < 3f)
			{
				return;
			}
			float targetSpin = Mathf.Clamp(this.crawlAngle * this.TurnGain, -this.MaxTurnSpeed, this.MaxTurnSpeed) * Mathf.Clamp01(this.ThroesBlend);
			Vector3 pivot = this.torsoPart.transform.position;
			foreach (RagdollPart part in this.ragdoll.parts)
			{
				if (part == null || part.isSliced || part.physicBody.isKinematic)
				{
					continue;
				}
				float spin = part.physicBody.angularVelocity.y;
				// Each part's yaw-rate change is limited to 0.12 per call, so the turn builds up
				// over several physics steps instead of snapping.
				float delta = Mathf.Clamp(targetSpin - spin, -0.12f, 0.12f);
				part.physicBody.AddTorque(Vector3.up * delta, ForceMode.VelocityChange);
				Vector3 offset = part.transform.position - pivot;
				offset.y = 0f;
				// The cross product of the spin change with the part's horizontal offset gives a
				// tangential velocity. This makes limbs swing around the torso as one body, where
				// otherwise each part would spin in place.
				part.physicBody.AddForce(Vector3.Cross(Vector3.up * delta, offset), ForceMode.VelocityChange);
			}
		}

		/// <summary>
		/// Scales the forward push by how well the body faces its goal. The factor is 1 with no
		/// crawl goal, 1 at 45° or less, 0 at 100° or more and linear between, so 72.5° gives 0.5.
		/// </summary>
		private float GetBalanceFactor()
		{
			if (!this.CanCrawl || this.crawlGoal == Goal.None)
			{
				return 1f;
			}
			return Mathf.InverseLerp(100f, 45f, Mathf.Abs(this.crawlAngle));
		}

		/// <summary>
		/// LastTwistTime marks when the current head contact began and LastBendTime when the
		/// current clear spell began, with -1 meaning not running. bloodVolume becomes a random
		/// ±EvadeBias after 0.6 s of contact while the goal is Away, and goes back to 0 after 1.5 s
		/// without contact.
		/// </summary>
		private void UpdateAttackWindow(float now, bool contact)
		{
			if (contact)
			{
				this.LastBendTime = -1f;
				if (this.LastTwistTime < 0f)
				{
					this.LastTwistTime = now;
				}
				// Only set while zero, so the sign picked stays fixed for the whole blocked spell.
				if (this.bloodVolume == 0f && now - this.LastTwistTime > 0.6f && this.crawlGoal == Goal.Away)
				{
					this.bloodVolume = ((UnityEngine.Random.value < 0.5f) ? -1f : 1f) * this.EvadeBias;
				}
				return;
			}
			this.LastTwistTime = -1f;
			if (this.bloodVolume == 0f)
			{
				return;
			}
			if (this.LastBendTime < 0f)
			{
				this.LastBendTime = now;
			}
			if (now - this.LastBendTime > 1.5f)
			{
				this.bloodVolume = 0f;
			}
		}

		/// <summary>
		/// Moves one hand toward the weapon handle and ramps forcedStrength, the weight of that
		/// reach. The two flags are cleared first, so they describe only this call.
		/// </summary>
		private void UpdateWeaponReach(float deltaTime, Vector3 forward, Vector3 down, Vector3 side)
		{
			this.hasForcedHand = false;
			this.isSuffocating = false;
			// Leaving the weapon branch fades the reach weight at 3 per second and clears the
			// reach start time that TryGrabWeapon uses for its timeouts.
			if (this.crawlGoal != Goal.Weapon || this.isWeaponGrabbed || !this.IsItemGrabbable() || (!this.IsHandReady(0) && !this.IsHandReady(1)))
			{
				this.forcedStrength = Mathf.MoveTowards(this.forcedStrength, 0f, deltaTime * 3f);
				this.LastRollTime = -1f;
				return;
			}
			// A hand is chosen again only after the weight has faded out or the current hand stops
			// being usable, so the choice does not flip back and forth mid-reach.
			if (this.forcedStrength <= 0f || !this.IsHandReady(this.forcedHand))
			{
				Handle nearHandle = this.GetWeaponHandle(this.rightHand);
				this.forcedHand = this.GetCloserHandIndex((nearHandle != null) ? nearHandle.transform.position : this.WeaponItem.transform.position);
				if (!this.IsHandReady(this.forcedHand))
				{
					// The entry check guarantees at least one hand is ready, so swapping to the
					// other hand gives a usable one.
					this.forcedHand = 1 - this.forcedHand;
				}
			}
			RagdollHand hand = (this.forcedHand == 0) ? this.leftHand : this.rightHand;
			this.grabbingHand = hand;
			Handle handle = this.GetWeaponHandle(hand);
			RagdollPart shoulder = (hand != null && hand.parentPart != null) ? hand.parentPart.parentPart : null;
			if (handle == null || shoulder == null || shoulder.bone.animation == null)
			{
				return;
			}
			Vector3 handlePosition = handle.transform.position;
			// Reach is upper arm plus forearm plus ReachDistance. For an arm of 0.7, reach counts
			// below 0.945 and isSuffocating below 0.644. isSuffocating stops both the balance
			// torque and the body push.
			float armLength = Vector3.Distance(shoulder.transform.position, hand.parentPart.transform.position) + Vector3.Distance(hand.parentPart.transform.position, hand.transform.position) + ReachDistance;
			float distance = Vector3.Distance(shoulder.transform.position, handlePosition);
			bool inReach = distance < armLength * 1.35f;
			this.isSuffocating = distance < armLength * 0.92f;
			if (ModLogger.DebugEnabled() && Time.time >= this.nextReachLogTime)
			{
				this.nextReachLogTime = Time.time + 0.5f;
				ModLogger.LogDebug("weapon reach " + this.creature.name + " dist=" + distance.ToString("0.00") + " arm=" + armLength.ToString("0.00") + " w=" + this.forcedStrength.ToString("0.00") + " side=" + this.forcedHand.ToString() + " root=" + this.torsoPart.transform.position.ToString("F2") + " head=" + this.headPart.transform.position.ToString("F2") + " handle=" + handlePosition.ToString("F2") + " err=" + this.crawlAngle.ToString("0"));
			}
			// The weight goes up or down at 2.5 per second, so a full ramp from 0 to 1 takes 0.4
			// s.
			this.forcedStrength = Mathf.MoveTowards(this.forcedStrength, inReach ? 1f : 0f, deltaTime * 2.5f);
			if (this.forcedStrength <= 0f)
			{
				this.LastRollTime = -1f;
				return;
			}
			// Records when this reach first gained weight. It is reset whenever the weight drops
			// back to 0.
			if (this.LastRollTime < 0f)
			{
				this.LastRollTime = Time.time;
			}
			this.hasForcedHand = true;
			Vector3 lateral = (this.forcedHand == 0) ? (-side) : side;
			// The target sits 3 cm above the handle. The direction passed with it mostly points
			// out to the reaching hand's side, with some downward and forward weight.
			this.TryReachHand(hand, handlePosition + Vector3.up * 0.03f, lateral * 0.8f - down * 0.6f + forward * 0.2f, down, this.forcedStrength);
		}

		/// <summary>
		/// Grabs once the reach weight is at least 0.7, which takes about 0.28 s from zero, and the
		/// grip point is within GrabDistance.
		/// </summary>
		private void TryGrabWeapon()
		{
			if (!this.hasForcedHand || this.isWeaponGrabbed || this.forcedStrength < 0.7f || this.grabbingHand == null || this.grabbingHand.grabbedHandle != null)
			{
				return;
			}
			Handle handle = this.GetWeaponHandle(this.grabbingHand);
			if (handle == null)
			{
				return;
			}
			float distance = Vector3.Distance((this.grabbingHand.grip != null) ? this.grabbingHand.grip.position : this.grabbingHand.transform.position, handle.transform.position);
			// After 1.2 s of reaching, the grab is also allowed within 2.5 × GrabDistance. For a
			// GrabDistance of 0.1, anything under 0.25 m grabs.
			bool forceGrab = this.LastRollTime > 0f && Time.time - this.LastRollTime > 1.2f && distance < this.GrabDistance * 2.5f;
			if (ModLogger.DebugEnabled() && Time.time >= this.nextGripLogTime)
			{
				this.nextGripLogTime = Time.time + 0.5f;
				ModLogger.LogDebug("weapon grip " + this.creature.name + " dist=" + distance.ToString("0.00") + " w=" + this.forcedStrength.ToString("0.00"));
			}
			if (distance > this.GrabDistance && !forceGrab)
			{
				// Past ReachTimeout the creature gives up on the weapon and switches its goal to
				// Away.
				if (this.LastRollTime > 0f && Time.time - this.LastRollTime > this.ReachTimeout)
				{
					ModLogger.LogDebug("weapon out of reach " + this.creature.name + " dist=" + distance.ToString("0.00"));
					this.crawlGoal = Goal.Away;
				}
				return;
			}
			try
			{
				this.grabbingHand.Grab(handle, true, false);
				// The flag is read back from the hand instead of being assumed, so a grab that did
				// not attach leaves it false and is tried again on the next call.
				this.isWeaponGrabbed = this.grabbingHand.grabbedHandle == handle;
				ModLogger.LogDebug("grab weapon " + this.creature.name + " " + this.WeaponItem.data.id + " dist=" + distance.ToString("0.00") + " ok=" + this.isWeaponGrabbed.ToString());
			}
			catch (Exception ex)
			{
				ModLogger.LogError("grab", ex);
				this.crawlGoal = Goal.Away;
			}
		}

		/// <summary>
		/// Drops the weapon when it is held by telekinesis or when any handler belongs to another
		/// creature.
		/// </summary>
		private void ReleaseIfContested()
		{
			if (!this.isWeaponGrabbed || this.grabbingHand == null)
			{
				return;
			}
			// If the hand already lost the handle, only the flag is cleared.
			if (this.grabbingHand.grabbedHandle == null || this.WeaponItem == null)
			{
				this.isWeaponGrabbed = false;
				return;
			}
			bool contested = this.WeaponItem.isTelekinesisGrabbed;
			foreach (RagdollHand handler in this.WeaponItem.handlers)
			{
				if (handler != null && handler.creature != this.creature)
				{
					contested = true;
				}
			}
			if (!contested)
			{
				return;
			}
			try
			{
				this.grabbingHand.TryRelease();
			}
			catch (Exception ex)
			{
				ModLogger.LogError("drop", ex);
			}
			// Cleared even if the release threw, so the creature does not keep believing it holds
			// the item.
			this.isWeaponGrabbed = false;
		}

		private void ReleaseWeapon()
		{
			if (!this.isWeaponGrabbed || this.grabbingHand == null)
			{
				return;
			}
			// Cleared before releasing, so an exception from the release cannot leave the flag
			// set.
			this.isWeaponGrabbed = false;
			if (this.grabbingHand.grabbedHandle == null)
			{
				return;
			}
			try
			{
				this.grabbingHand.TryRelease();
			}
			catch (Exception ex)
			{
				ModLogger.LogError("drop", ex);
			}
		}

		internal int StrokeCount()
		{
			return this.strokeCount;
		}

		internal int StumbleCount()
		{
			return this.stumbleCount;
		}

		/// <summary>
		/// coolingRate holds the current pull strength of the active stroke, between 0 and 1.
		/// </summary>
		internal float PullStrength()
		{
			return this.coolingRate;
		}

		/// <summary>
		/// Example output: "Reach/Tucked puller=0 w=0.80/1.00", giving both arms' strokes, the
		/// pulling side (-1 for none) and both arm weights.
		/// </summary>
		internal string DebugState()
		{
			return string.Concat(new string[]
			{
				this.Strokes[0].ToString(),
				"/",
				this.Strokes[1].ToString(),
				" puller=",
				this.ActiveStroke.ToString(),
				" w=",
				this.StrokeDurations[0].ToString("0.00"),
				"/",
				this.StrokeDurations[1].ToString("0.00")
			});
		}

		/// <summary>
		/// Walks two parents up from the hand to the part above the forearm. Side 0 is left and any
		/// other value is right. Returns null if the hand or its parent is missing.
		/// </summary>
		private RagdollPart GetArmRoot(int side)
		{
			RagdollHand ragdollHand = ((side == 0) ? this.leftHand : this.rightHand);
			if (!(ragdollHand != null) || !(ragdollHand.parentPart != null))
			{
				return null;
			}
			return ragdollHand.parentPart.parentPart;
		}

		/// <summary>
		/// A hand is ready when the hand, its forearm and its arm root are all present and unsliced
		/// and the hand has an animation bone. While there is a stump, the wound part must not be
		/// the arm root or forearm, and the arm must have no arm wound.
		/// </summary>
		private bool IsHandReady(int side)
		{
			RagdollHand hand = (side == 0) ? this.leftHand : this.rightHand;
			RagdollPart anchor = this.GetArmRoot(side);
			if (hand != null && anchor != null && !hand.isSliced && !hand.parentPart.isSliced && !anchor.isSliced && hand.bone.animation != null && (!this.HasStump || !(this.WoundPart != null) || !(this.WoundPart == anchor || this.WoundPart == hand.parentPart)))
			{
				return !this.HasArmWound(side);
			}
			return false;
		}

		/// <summary>
		/// An arm can crawl only when it is ready, is not the hand currently reaching for the
		/// weapon and is not clamping.
		/// </summary>
		private bool CanPlantHand(int side)
		{
			return this.IsHandReady(side) && (!this.hasForcedHand || side != this.forcedHand) && !this.IsClampingSide(side);
		}

		/// <summary>
		/// Cross(up, forward) points to the right of forward in Unity's left-handed axes, and side
		/// 0 negates it to point left. A vertical forward gives a zero offset.
		/// </summary>
		private Vector3 GetSideOffset(int side, Vector3 forward)
		{
			return Vector3.Cross(Vector3.up, forward).normalized * ((side == 0) ? -1f : 1f);
		}

		private Vector3 SnapToGround(Vector3 point)
		{
			RaycastHit hit;
			// The ray starts 0.4 m above and is 1.2 m long, so ground from 0.4 m above to 0.8 m
			// below the point is found. With no hit, the point is returned unchanged.
			if (Physics.Raycast(point + Vector3.up * 0.4f, Vector3.down, out hit, 1.2f, GetGroundLayerMask(), QueryTriggerInteraction.Ignore))
			{
				point.y = hit.point.y + 0.035f;
			}
			return point;
		}

		private Vector3 ClampToFloor(int side, Vector3 target)
		{
			RagdollPart root = this.GetArmRoot(side);
			if (root == null)
			{
				return target;
			}
			// When the arm root's measured ground height exceeds FloorClearance, the target is
			// raised by the excess, so the hand is not driven down into the floor.
			float lift = this.MeasureGroundHeight(root) - this.FloorClearance;
			if (lift > 0f)
			{
				target.y += lift;
			}
			return target;
		}

		/// <summary>
		/// Prefers the grip transform so distances are measured from the palm. The hand itself must
		/// not be null.
		/// </summary>
		private Vector3 GetHandPosition(int side)
		{
			RagdollHand hand = (side == 0) ? this.leftHand : this.rightHand;
			if (hand.grip != null)
			{
				return hand.grip.position;
			}
			return hand.transform.position;
		}

		/// <summary>
		/// The point ReachForward ahead and ReachSide outward from the arm root along the current
		/// heading, snapped to the ground. It needs a non-null arm root.
		/// </summary>
		private Vector3 GetReachTarget(int side)
		{
			RagdollPart part = this.GetArmRoot(side);
			return this.SnapToGround(part.transform.position + this.lastPosition * this.ReachForward + this.GetSideOffset(side, this.lastPosition) * this.ReachSide);
		}

		/// <summary>
		/// The tucked position, 6 cm ahead of and RestSide beside the arm root.
		/// </summary>
		private Vector3 GetRestTarget(int side)
		{
			RagdollPart part = this.GetArmRoot(side);
			return this.SnapToGround(part.transform.position + this.lastPosition * 0.06f + this.GetSideOffset(side, this.lastPosition) * this.RestSide);
		}

		private void BeginReach(int side, float startTime)
		{
			this.Strokes[side] = Stroke.Reach;
			this.StrokeStartTimes[side] = startTime;
			// The start point is stored so the reach interpolates from where the hand actually is.
			this.ReachStartPoints[side] = this.GetHandPosition(side);
		}

		/// <summary>
		/// Runs the crawl stroke cycle for both arms, drives the legs and turns the head. It must
		/// run before ApplyGripForces and ApplyBodyPush in a step, because they read the strokes,
		/// plant points and pull strength it sets.
		/// </summary>
		private void UpdateArms(float deltaTime, float blend, Vector3 outward, Vector3 back, Vector3 side)
		{
			float now = Time.time;
			Vector3 bodyForward = this.GetBodyForward();
			if (bodyForward == Vector3.zero)
			{
				return;
			}
			this.lastPosition = bodyForward;
			if (this.CanCrawl && this.crawlGoal != Goal.None)
			{
				// The heading turns toward the goal by at most 30°, so a crawlAngle of 50 turns it
				// only 30.
				this.lastPosition = Quaternion.AngleAxis(Mathf.Clamp(this.crawlAngle, -30f, 30f), Vector3.up) * bodyForward;
			}

			// dimmed never drops below 0.3. A low blend slows strokes and weakens pulls.
			float dimmed = Mathf.Clamp01(0.3f + blend);
			bool any = false;
			for (int handSide = 0; handSide < 2; handSide++)
			{
				bool canPlant = this.CanPlantHand(handSide);
				// StrokeDurations are per-arm weights between 0 and 1, fading at 3 per second. A
				// hand whose weight reaches 0 is no longer driven.
				this.StrokeDurations[handSide] = Mathf.MoveTowards(this.StrokeDurations[handSide], canPlant ? 1f : 0f, deltaTime * 3f);
				if (canPlant)
				{
					any = true;
				}
				else
				{
					// A hand that can no longer plant gives up the pull and tucks.
					if (this.ActiveStroke == handSide)
					{
						this.ActiveStroke = -1;
					}
					this.Strokes[handSide] = Stroke.Tucked;
				}
			}
			if (!any)
			{
				this.coolingRate = 0f;
				return;
			}

			// With both arms usable, IsLooping picks right and otherwise left. With one usable
			// arm, that arm is picked.
			int prioritySide = (this.CanPlantHand(0) && this.CanPlantHand(1)) ? (this.IsLooping ? 1 : 0) : ((!this.CanPlantHand(0)) ? 1 : 0);
			// A new cycle starts only when nothing is pulling, reaching or planted.
			if (this.ActiveStroke < 0 && this.Strokes[0] != Stroke.Reach && this.Strokes[1] != Stroke.Reach && this.Strokes[0] != Stroke.Planted && this.Strokes[1] != Stroke.Planted)
			{
				this.BeginReach(prioritySide, now);
			}

			for (int handSide = 0; handSide < 2; handSide++)
			{
				// Reach time stretches up to 1.5× at low dimmed. At dimmed 0.3 it is 1.35×, so a
				// ReachTime of 0.5 lasts 0.675 s.
				if (this.Strokes[handSide] == Stroke.Reach && now - this.StrokeStartTimes[handSide] >= this.ReachTime * Mathf.Lerp(1.5f, 1f, dimmed))
				{
					this.Strokes[handSide] = Stroke.Planted;
					this.StrokeStartTimes[handSide] = now;
					// The plant point is fixed at the moment of planting. Grip forces and the pull
					// target then hold the hand there.
					this.StrokeStarts[handSide] = this.GetReachTarget(handSide);
				}
			}
			if (this.ActiveStroke >= 0)
			{
				RagdollPart pullRoot = this.GetArmRoot(this.ActiveStroke);
				// How far the plant point is ahead of the arm root along the heading. It shrinks
				// as the body is dragged past it.
				float plantDistance = (pullRoot != null) ? Vector3.Dot(this.StrokeStarts[this.ActiveStroke] - pullRoot.transform.position, this.lastPosition) : 0f;
				float pullProgress = (now - this.PullStartTime) / (this.PullBeat * Mathf.Lerp(1.4f, 1f, dimmed));
				int alternateIx = 1 - this.ActiveStroke;
				// The other arm starts reaching at 35% of the pull, so strokes overlap instead of
				// alternating with gaps.
				if (pullProgress >= 0.35f && this.Strokes[alternateIx] == Stroke.Tucked && this.StrokeDurations[alternateIx] > 0.5f)
				{
					this.BeginReach(alternateIx, now);
				}
				// The pull strength is a sine bell over the stroke and stays at 0.25 past the end.
				// It is at least 0.35 in the first half and is then scaled by dimmed. At pullProgress 0.25
				// it is sin(45°), about 0.71.
				this.coolingRate = ((pullProgress < 1f) ? Mathf.Sin(Mathf.Clamp01(pullProgress) * 3.14159274f) : 0.25f);
				this.coolingRate = Mathf.Max(this.coolingRate, (pullProgress < 0.5f) ? 0.35f : 0f) * dimmed;
				// The pull ends once the plant point falls behind ReleasePlant or the stroke runs
				// to 120% of its time.
				if (plantDistance < this.ReleasePlant || pullProgress >= 1.2f)
				{
					int finishedSide = this.ActiveStroke;
					this.ActiveStroke = -1;
					this.coolingRate = 0f;
					this.Strokes[finishedSide] = Stroke.Tucked;
					this.strokeCount++;
					// The chance of a pause grows with throes progress. RestChance 0.2 at progress 0.5
					// gives 0.4. The pause lasts 0.4–1.1 s times (1 + progress).
					if (UnityEngine.Random.value < this.RestChance * (1f + this.GetThroesProgress() * 2f))
					{
						this.GripTimer = now + UnityEngine.Random.Range(0.4f, 1.1f) * (1f + this.GetThroesProgress());
					}
					if (this.Strokes[alternateIx] == Stroke.Tucked && this.StrokeDurations[alternateIx] > 0.5f)
					{
						this.BeginReach(alternateIx, now);
					}
				}
			}
			else
			{
				this.coolingRate = 0f;
			}
			// After any rest pause set by GripTimer, the arm that was planted first starts the
			// next pull.
			if (this.ActiveStroke < 0 && now >= this.GripTimer)
			{
				int planted = -1;
				for (int plantedIx = 0; plantedIx < 2; plantedIx++)
				{
					if (this.Strokes[plantedIx] == Stroke.Planted && (planted < 0 || this.StrokeStartTimes[plantedIx] < this.StrokeStartTimes[planted]))
					{
						planted = plantedIx;
					}
				}
				if (planted >= 0)
				{
					this.ActiveStroke = planted;
					this.PullStartTime = now;
					this.Strokes[planted] = Stroke.Pull;
				}
			}

			// Every arm with weight is driven toward the target its stroke calls for.
			for (int handSide = 0; handSide < 2; handSide++)
			{
				if (this.StrokeDurations[handSide] <= 0f)
				{
					continue;
				}
				RagdollHand hand = (handSide == 0) ? this.leftHand : this.rightHand;
				Vector3 target;
				switch (this.Strokes[handSide])
				{
				case Stroke.Reach:
				{
					float reachProgress = Mathf.Clamp01((now - this.StrokeStartTimes[handSide]) / (this.ReachTime * Mathf.Lerp(1.5f, 1f, dimmed)));
					// The hand lifts by up to ReachArc at mid-reach, so it clears the ground.
					target = Vector3.Lerp(this.ReachStartPoints[handSide], this.GetReachTarget(handSide), Mathf.SmoothStep(0f, 1f, reachProgress)) + Vector3.up * (Mathf.Sin(reachProgress * 3.14159274f) * this.ReachArc);
					break;
				}
				case Stroke.Planted:
					target = this.StrokeStarts[handSide];
					break;
				case Stroke.Pull:
					// The target moves back by PullDepth × strength, so the hand drags behind its
					// plant point while the body moves forward.
					target = this.StrokeStarts[handSide] - this.lastPosition * (this.PullDepth * this.coolingRate);
					break;
				default:
					target = this.GetRestTarget(handSide);
					break;
				}
				Vector3 lateral = this.GetSideOffset(handSide, this.lastPosition);
				this.TryReachHand(hand, this.ClampToFloor(handSide, target), lateral * 0.8f + Vector3.up * 0.55f - this.lastPosition * 0.15f, Vector3.down, this.StrokeDurations[handSide]);
			}

			for (int legSide = 0; legSide < 2; legSide++)
			{
				int oppositeArm = 1 - legSide;
				// A leg pushes while the opposite arm reaches or is planted. Its load rises at 1.6
				// per second toward 0.7 × dimmed and drops at 2.6 per second.
				bool active = !this.IsLimbBlocked(legSide) && (this.Strokes[oppositeArm] == Stroke.Reach || this.Strokes[oppositeArm] == Stroke.Planted);
				this.LimbLoads[legSide] = Mathf.MoveTowards(this.LimbLoads[legSide], active ? 0.7f * dimmed : 0f, deltaTime * ((!active) ? 2.6f : 1.6f));
				this.DriveLimb((legSide == 0) ? this.LeftThigh : this.RightThigh, (legSide == 0) ? this.LeftShin : this.RightShin, (legSide == 0) ? (-side) : side, outward, back, this.LimbLoads[legSide], this.LegDriveWeight);
			}

			Transform head = this.headPart.bone.animation;
			Transform spine = this.spinePart.bone.animation;
			// The head turns toward -back, faster during strong pulls, from 8 up to 24 before
			// blend scaling.
			RotateTowardsDirection(head, head.position - spine.position, -back, (8f + 16f * this.coolingRate) * Mathf.Clamp01(blend + 0.3f));
		}

		/// <summary>
		/// A leg is blocked when the legs are crippled, the side has a limb wound, the wound is on
		/// its thigh, shin or foot, or its thigh or shin is sliced.
		/// </summary>
		private bool IsLimbBlocked(int side)
		{
			if (this.AreLegsCrippled() || this.HasAnyLimbWound(side))
			{
				return true;
			}
			if (this.WoundPart == null)
			{
				return false;
			}
			RagdollPart thigh = (side == 0) ? this.LeftThigh : this.RightThigh;
			RagdollPart shin = (side == 0) ? this.LeftShin : this.RightShin;
			RagdollPart footSide = (side == 0) ? this.creature.footLeft : this.creature.footRight;
			if (this.WoundPart == thigh || this.WoundPart == shin || this.WoundPart == footSide)
			{
				return true;
			}
			return (thigh != null && thigh.isSliced) || (shin != null && shin.isSliced);
		}

		private void DriveLimb(RagdollPart upper, RagdollPart lower, Vector3 sideDirection, Vector3 outward, Vector3 back, float scale, float amount)
		{
			if (amount <= 0f)
			{
				return;
			}
			// A scale of 0.7 gives a bend of 42°. The thigh direction swings from -outward toward
			// the side, and the shin bends only 40% as far and leans slightly inward.
			float bendAngle = scale * 60f * 0.017453292f;
			Vector3 upperDirection = -outward * Mathf.Cos(bendAngle) + sideDirection * Mathf.Sin(bendAngle) + back * 0.08f;
			Vector3 lowerDirection = -outward * Mathf.Cos(bendAngle * 0.4f) - sideDirection * (0.25f * scale) + back * 0.03f;
			this.ApplyLimbChain(upper, lower, upperDirection, lowerDirection, amount);
		}

		/// <summary>
		/// A spring with damping holds planted and pulling hands on their plant points, with the
		/// acceleration capped at DragMax.
		/// </summary>
		private void ApplyGripForces()
		{
			for (int side = 0; side < 2; side++)
			{
				if (this.Strokes[side] != Stroke.Planted && this.Strokes[side] != Stroke.Pull)
				{
					continue;
				}
				RagdollHand hand = (side == 0) ? this.leftHand : this.rightHand;
				if (hand == null || hand.isSliced || hand.physicBody.isKinematic)
				{
					continue;
				}
				Vector3 push = this.StrokeStarts[side] - this.GetHandPosition(side);
				// Upward pull is dropped, so the spring presses a hand down and sideways but never
				// lifts it toward a plant point above it.
				if (push.y > 0f)
				{
					push.y = 0f;
				}
				Vector3 force = Vector3.ClampMagnitude(push * this.DragSpring - hand.physicBody.velocity * this.DragDamp, this.DragMax);
				hand.physicBody.AddForce(force, ForceMode.Acceleration);
			}
		}

		private void ApplyBodyPush(float ramp)
		{
			Vector3 pushDirection = (this.lastPosition != Vector3.zero) ? this.lastPosition : this.GetBodyForward();
			if (pushDirection == Vector3.zero)
			{
				return;
			}
			if (this.ActiveStroke >= 0)
			{
				Vector3 toTarget = this.StrokeStarts[this.ActiveStroke] - this.spinePart.transform.position;
				toTarget.y = 0f;
				// 0.0025 is 5 cm squared. Closer than that, the direction to the plant point is
				// unreliable and is not blended in.
				if (toTarget.sqrMagnitude > 0.0025f)
				{
					// The push leans 40% toward the pulling hand's plant point.
					pushDirection = Vector3.Slerp(pushDirection, toTarget.normalized, 0.4f).normalized;
				}
			}

			// A blocked head stops the push and feeds the contact timers of UpdateAttackWindow.
			bool contact = this.IsHeadBlocked(pushDirection);
			this.UpdateAttackWindow(Time.time, contact);
			// The push is scaled by the pull strength, the ramp and how well the body faces its
			// goal.
			float strength = (contact || this.isSuffocating) ? 0f : this.PushStrength * this.coolingRate * ramp * this.GetBalanceFactor();

			Vector3 push = pushDirection * strength;
			RagdollPart neck = this.headPart.parentPart;
			foreach (RagdollPart part in this.ragdoll.parts)
			{
				if (part == null || part.physicBody.isKinematic || part.isSliced)
				{
					continue;
				}
				float share;
				if (part == this.spinePart || part == this.SpinePart)
				{
					share = this.YawPreserve;
				}
				else if (part == this.headPart || part == neck)
				{
					share = this.YawPreserve * 0.8f;
				}
				else if (part == this.torsoPart)
				{
					share = this.YawPreserve * 0.8f;
				}
				else if (!(part == this.LeftThigh) && !(part == this.RightThigh) && !(part == this.LeftShin) && !(part == this.RightShin) && !(part == this.creature.footLeft) && !(part == this.creature.footRight))
				{
					// Arms and every other part not named above get no push.
					continue;
				}
				else
				{
					share = this.YawPreserve * this.LegPushShare;
				}
				Vector3 horizontalVelocity = part.physicBody.velocity;
				horizontalVelocity.y = 0f;
				// Each part is nudged toward the push velocity by its share, at most 0.2 per call.
				// Spine parts get the full YawPreserve, head, neck and torso get 0.8 of it, and
				// legs get LegPushShare of it.
				Vector3 want = Vector3.ClampMagnitude((push - horizontalVelocity) * share, 0.2f);
				part.physicBody.AddForce(want, ForceMode.VelocityChange);
			}
		}

		/// <summary>
		/// A non-crawling mode that plays occasional stumbles, where the body lifts, and hand
		/// flinches, keeping the hands near their rest spots.
		/// </summary>
		private void UpdateStumble(float now, float deltaTime, float blend, Vector3 outward, Vector3 back, Vector3 side)
		{
			Vector3 bodyForward = this.GetBodyForward();
			if (bodyForward == Vector3.zero)
			{
				return;
			}
			this.lastPosition = bodyForward;

			float clampedBlend = Mathf.Clamp01(blend);
			// Besides the cooldown, a stumble needs blend above 0.35, progress under 0.7 and a ready
			// hand. The next one waits for the duration plus 2.5–5.5 s.
			if (this.ScrapeTimer < 0f && now >= this.nextStumbleTime && clampedBlend > 0.35f && this.GetThroesProgress() < 0.7f && (this.IsHandReady(0) || this.IsHandReady(1)))
			{
				this.ScrapeTimer = now;
				this.stumbleDuration = UnityEngine.Random.Range(0.9f, 1.5f);
				this.nextStumbleTime = now + this.stumbleDuration + UnityEngine.Random.Range(2.5f, 5.5f);
				this.stumbleCount++;
				this.isStunned = true;
			}

			// Reset on every call, so rigidity is nonzero only during a stumble. A ScrapeTimer of
			// -1 means idle.
			this.rigidity = 0f;
			if (this.ScrapeTimer >= 0f)
			{
				float stumbleProgress = (now - this.ScrapeTimer) / this.stumbleDuration;
				if (stumbleProgress >= 1f)
				{
					this.ScrapeTimer = -1f;
				}
				else
				{
					// A sine bell whose second half is damped toward 0.3×. At stumbleProgress 0.75 this is
					// 0.707 × 0.65, about 0.46.
					this.rigidity = Mathf.Sin(stumbleProgress * 3.14159274f) * ((stumbleProgress < 0.5f) ? 1f : Mathf.Lerp(1f, 0.3f, (stumbleProgress - 0.5f) * 2f));
				}
			}

			// Flinches happen only between stumbles. Each lasts 1.4 s on a random hand, and the
			// next one waits 2.2–4.5 s.
			if (this.LastFlinchTime < 0f && now >= this.nextHandFlinchTime && clampedBlend > 0.3f && this.rigidity <= 0f)
			{
				this.LastFlinchTime = now;
				this.handFlinchSide = UnityEngine.Random.Range(0, 2);
				this.nextHandFlinchTime = now + UnityEngine.Random.Range(2.2f, 4.5f);
			}
			float flinchProgress = 0f;
			if (this.LastFlinchTime >= 0f)
			{
				float flinchRatio = (now - this.LastFlinchTime) / 1.4f;
				if (flinchRatio >= 1f)
				{
					this.LastFlinchTime = -1f;
				}
				else
				{
					flinchProgress = flinchRatio;
				}
			}
			for (int i = 0; i < 2; i++)
			{
				bool canPlant = this.CanPlantHand(i);
				// An arm's weight settles at 0.55 at rest and rises toward 1 during a stumble or
				// on the flinching hand.
				this.StrokeDurations[i] = Mathf.MoveTowards(this.StrokeDurations[i], canPlant ? Mathf.Lerp(0.55f, 1f, Mathf.Max(this.rigidity, (flinchProgress > 0f && i == this.handFlinchSide) ? 1f : 0f)) : 0f, deltaTime * 3f);
				if (this.StrokeDurations[i] <= 0f)
				{
					continue;
				}
				Vector3 target = this.GetRestTarget(i) + this.lastPosition * (0.06f * this.rigidity);
				if (flinchProgress > 0f && i == this.handFlinchSide)
				{
					Vector3 reachTarget = this.GetReachTarget(i);
					// The envelope eases up to 1 over the first 35% of the flinch and back down
					// over the remaining 65%. The lift arc plays only during the first 35%.
					float envelope = (flinchProgress < 0.35f) ? Mathf.SmoothStep(0f, 1f, flinchProgress / 0.35f) : (1f - Mathf.SmoothStep(0f, 1f, (flinchProgress - 0.35f) / 0.65f));
					target = Vector3.Lerp(target, reachTarget, envelope) + Vector3.up * (Mathf.Sin(Mathf.Clamp01(flinchProgress / 0.35f) * 3.14159274f) * this.ReachArc);
				}
				Vector3 lateral = this.GetSideOffset(i, this.lastPosition);
				// The floor clamp applies only while the stumble has almost no effect.
				if (this.rigidity <= 0.05f)
				{
					target = this.ClampToFloor(i, target);
				}
				this.TryReachHand((i == 0) ? this.leftHand : this.rightHand, target, lateral * 0.8f + Vector3.up * 0.55f - this.lastPosition * 0.15f, Vector3.down, this.StrokeDurations[i] * Mathf.Lerp(0.6f, 1f, clampedBlend));
			}

			for (int j = 0; j < 2; j++)
			{
				// Legs load to 0.6 only while rigidity is above 0.2.
				this.LimbLoads[j] = Mathf.MoveTowards(this.LimbLoads[j], (this.rigidity > 0.2f && !this.IsLimbBlocked(j)) ? 0.6f : 0f, deltaTime * 1.5f);
				this.DriveLimb((j == 0) ? this.LeftThigh : this.RightThigh, (j == 0) ? this.LeftShin : this.RightShin, (j == 0) ? (-side) : side, outward, back, this.LimbLoads[j], this.LegDriveWeight * Mathf.Lerp(0.7f, 1f, clampedBlend));
			}

			Transform head = this.headPart.bone.animation;
			Transform spine = this.spinePart.bone.animation;
			RotateTowardsDirection(head, head.position - spine.position, -back, 22f * this.rigidity);
		}

		/// <summary>
		/// Lifts the spine, neck and head in proportion to rigidity, with the neck at 0.6 and the
		/// head at 0.5 of the spine's acceleration. It does nothing outside a stumble.
		/// </summary>
		private void ApplyLiftForce()
		{
			if (this.rigidity <= 0.01f)
			{
				return;
			}
			float impulse = this.Lift * this.rigidity * Mathf.Clamp01(this.ThroesBlend + 0.2f);
			this.spinePart.physicBody.AddForce(Vector3.up * impulse, ForceMode.Acceleration);
			RagdollPart neck = this.headPart.parentPart;
			if (neck != null)
			{
				neck.physicBody.AddForce(Vector3.up * impulse * 0.6f, ForceMode.Acceleration);
			}
			this.headPart.physicBody.AddForce(Vector3.up * impulse * 0.5f, ForceMode.Acceleration);
		}

		/// <summary>
		/// Signed distance of the hand ahead of its arm root along the body forward. It is 0 when
		/// the arm root is missing.
		/// </summary>
		internal float GetHandOffset(int side)
		{
			RagdollPart armRoot = this.GetArmRoot(side);
			if (armRoot == null)
			{
				return 0f;
			}
			Vector3 bodyForward = this.GetBodyForward();
			return Vector3.Dot(this.GetHandPosition(side) - armRoot.transform.position, bodyForward);
		}

		internal int KickCount()
		{
			return this.kickCount;
		}

		private bool AreLegsCrippled()
		{
			return this.FallKind == RealisticDeaths.Fall.Legs || this.FallKind == RealisticDeaths.Fall.Spine;
		}

		internal string FallType()
		{
			return this.FallKind.ToString();
		}

		/// <summary>
		/// Returns IsLiving.
		/// </summary>
		internal bool IsRecovering()
		{
			return this.IsLiving;
		}

		/// <summary>
		/// True for a killed, non-player creature allowed to enter throes whose ragdoll is inert or
		/// destabilized.
		/// </summary>
		internal static bool IsDeadOnGround(Creature creature)
		{
			if (creature == null || creature.isPlayer || !creature.isKilled || !Throe.CanStartThroes(creature))
			{
				return false;
			}
			if (creature.ragdoll.state != Ragdoll.State.Inert)
			{
				return creature.ragdoll.state == Ragdoll.State.Destabilized;
			}
			return true;
		}

		/// <summary>
		/// True for a living, non-player creature allowed to enter throes whose ragdoll is standing
		/// or destabilized.
		/// </summary>
		internal static bool CanStartFall(Creature creature)
		{
			if (creature == null || creature.isPlayer || creature.isKilled || !Throe.CanStartThroes(creature))
			{
				return false;
			}
			if (creature.ragdoll.state != Ragdoll.State.Standing)
			{
				return creature.ragdoll.state == Ragdoll.State.Destabilized;
			}
			return true;
		}

		/// <summary>
		/// Tests the part with IsAncestorOf against each foot and the ragdoll root part. It is
		/// false if either foot is missing.
		/// </summary>
		internal static bool IsLegPart(Creature creature, RagdollPart part)
		{
			if (part == null || creature.footLeft == null || creature.footRight == null)
			{
				return false;
			}
			return Throe.IsAncestorOf(creature.footLeft, creature.ragdoll.rootPart, part) || Throe.IsAncestorOf(creature.footRight, creature.ragdoll.rootPart, part);
		}

		internal static bool IsArmPart(Creature creature, RagdollPart part)
		{
			if (part == null || creature.handLeft == null || creature.handRight == null || creature.ragdoll.headPart == null || creature.ragdoll.headPart.parentPart == null)
			{
				return false;
			}
			// The chest is two parents above the head, so the check needs both hands, the head and
			// the neck.
			RagdollPart chest = creature.ragdoll.headPart.parentPart.parentPart;
			return Throe.IsAncestorOf(creature.handLeft, chest, part) || Throe.IsAncestorOf(creature.handRight, chest, part);
		}

		internal static bool IsLimbPart(Creature creature, RagdollPart part)
		{
			if (!Throe.IsLegPart(creature, part))
			{
				return Throe.IsArmPart(creature, part);
			}
			return true;
		}

		/// <summary>
		/// Returns 0 for a left-arm part and 1 for a right-arm part, checking the left side first.
		/// It returns -1 when the part is on neither arm or a needed part is missing.
		/// </summary>
		internal static int GetArmIndex(Creature creature, RagdollPart part)
		{
			if (part == null || creature.handLeft == null || creature.handRight == null || creature.ragdoll.headPart == null || creature.ragdoll.headPart.parentPart == null)
			{
				return -1;
			}
			RagdollPart chest = creature.ragdoll.headPart.parentPart.parentPart;
			if (Throe.IsAncestorOf(creature.handLeft, chest, part))
			{
				return 0;
			}
			if (Throe.IsAncestorOf(creature.handRight, chest, part))
			{
				return 1;
			}
			return -1;
		}
	}
}
