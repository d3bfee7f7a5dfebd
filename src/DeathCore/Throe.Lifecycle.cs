/*
 * Runs one death-throes session on a creature's ragdoll, from the killing hit to teardown. The
 * constructor snapshots the collision, rolls the duration, wound, stump, crawl and grip choices,
 * and leaves the session in Settling. Tick is the per-frame driver. It validates the creature and
 * holds every timer while the body is kinematic. It waits in Settling until the body is slow and
 * grounded, then BeginThroes hands the ragdoll to a pinned laying animation. Progress is the time
 * since ThroesStartTime divided by Duration. Stop, SetEndReason and the "done" branch record
 * EndReason, which Release reads to pick the teardown steps.
 */
using System;
using System.Collections.Generic;
using ThunderRoad;
using ThunderRoad.Reveal;
using UnityEngine;

namespace DeathCore
{
	internal sealed partial class Throe
	{
		private readonly List<RevealMaterialController> RevealMaterials = new List<RevealMaterialController>();
		/// <summary>
		/// Picked once per session, -1 or 1 with equal odds.
		/// </summary>
		private readonly float SideSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
		/// <summary>
		/// Time stamps here that start at -1 use negative as "not taken yet"; AddIfStarted depends
		/// on this and leaves them unshifted during a kinematic hold.
		/// </summary>
		private float PreviousFrameTime = -1f;
		private readonly List<GripTarget> DecalTrail = new List<GripTarget>();
		private float ReleaseTimer = -1f;
		private float FallProgressA = 0.65f;
		private float FallProgressB = 0.8f;
		private float FallProgressC = 0.86f;
		private float FallProgressD = 0.65f;
		private float FallProgressE = 0.8f;
		private float LastSlideTime = -1f;
		private float LastSwayTime = -1f;
		private float LastGripTime = -1f;
		private float KinematicStartTime = -1f;
		private float LastRollTime = -1f;
		private float LastTwistTime = -1f;
		private float LastBendTime = -1f;
		private readonly Stroke[] Strokes = new Stroke[2];
		private readonly Vector3[] StrokeStarts = new Vector3[2];
		private readonly Vector3[] ReachStartPoints = new Vector3[2];
		private readonly float[] StrokeStartTimes = new float[2];
		private readonly float[] StrokeDurations = new float[2];
		private int ActiveStroke = -1;
		private float ScrapeTimer = -1f;
		private float LastFlinchTime = -1f;
		private readonly float[] LimbLoads = new float[2];
		/// <summary>
		/// Filled by ChooseLayingPose; BeginThroes plays entry 0 and RetakeAnimation reads the
		/// speed of entry ClipIndex.
		/// </summary>
		private readonly List<PoseEntry> ClipEntries = new List<PoseEntry>();
		private int ClipIndex = -1;
		/// <summary>
		/// Reported by GetClipHistory and written to the end-of-session log in Release.
		/// </summary>
		private string ClipHistory = "";
		private float FirstContactTime = -1f;
		private float LastPullTime = -1f;
		private readonly float[] LimbAngles = new float[2];
		private readonly float[] LimbTargetAngles = new float[2];
		private readonly float[] LimbSpeeds = new float[2];
		private readonly float[] LimbRetargetTimes = new float[2];
		private readonly float[] LimbKickStartTimes = new float[] { -1f, -1f };
		private float SwayTimer = -1f;
		private float TwitchTimer = -1f;
		private float BreathTimer = -1f;
		private float ResistanceScale = 1f;
		private float StrengthScale = 1f;
		private readonly bool[] LimbGripped = new bool[2];
		private readonly float[] LimbTargets = new float[2];
		private readonly float[] LimbTargetWeights = new float[] { -1f, -1f };
		private readonly Vector3[] LimbVelocities = new Vector3[2];
		private readonly Quaternion[] LimbRotations = new Quaternion[2];
		private readonly Quaternion[] LimbTargetRotations = new Quaternion[2];
		private readonly int[] LimbStates = new int[] { -1, -1 };
		private string HandPose = "open";
		private float LastClipTime = -1f;
		private string ExitTag = "";
		private int BrokenLimbIndex = -1;
		private int LimbCheckIndex = -1;
		private float PostSlideTimer = -1f;
		private float LastSlumpTime = -1f;
		private float PreviousProgress = -1f;
		private float LastTwitchTime = -1f;

		/// <summary>
		/// Walks up from each foot toward the root part, so the left foot, shin and thigh give 0
		/// and the right ones give 1. Anything else, a null part or a missing foot gives -1. It
		/// reads target.ragdoll without a null check; CanLoseLimb checks it first.
		/// </summary>
		internal static int GetFootIndex(Creature target, RagdollPart part)
		{
			if (part == null || target.footLeft == null || target.footRight == null) return -1;
			if (IsAncestorOf(target.footLeft, target.ragdoll.rootPart, part)) return 0;
			if (IsAncestorOf(target.footRight, target.ragdoll.rootPart, part)) return 1;
			return -1;
		}

		/// <summary>
		/// True for an arm part (upper arm, forearm, hand), a shin or a foot of this creature: the
		/// limbs whose loss starts a "Lost Limbs" fall.
		/// </summary>
		internal static bool CanLoseLimb(Creature target, RagdollPart part)
		{
			if (target == null || target.ragdoll == null || part == null) return false;
			int leg = GetFootIndex(target, part);
			// Maps the leg index back to that side's foot, or null when the part is on no leg.
			RagdollPart foot = leg == 0 ? target.footLeft : leg == 1 ? target.footRight : null;
			// Of a leg only the foot and the shin count; the thigh is no lower leg.
			return foot != null ? part == foot || part == foot.parentPart : GetArmIndex(target, part) >= 0;
		}

		// Walks up the parent chain from the start part until it hits the stop part or the root.
		private static bool IsAncestorOf(RagdollPart start, RagdollPart stop, RagdollPart part)
		{
			// The stop part itself is excluded, so the hips never count as part of a leg. If stop
			// is not above start, the walk runs on to the top of the hierarchy.
			for (RagdollPart current = start; current != null && current != stop; current = current.parentPart)
			{
				if (part == current) return true;
			}
			return false;
		}

		/// <summary>
		/// Legs are tested before arms. The arm walk stops at the head's grandparent (the same part
		/// the constructor uses as spinePart), or at the root when there is no neck. For example, a
		/// hit on the left forearm misses both leg chains but lies below the chest on handLeft's
		/// chain, so it returns 0 with isArm true. isArm is reset to false when nothing matches.
		/// </summary>
		private static int FindHitLimb(Creature target, RagdollPart part, out bool isArm)
		{
			isArm = false;
			if (part == null) return -1;
			RagdollPart root = target.ragdoll.rootPart;
			if (IsAncestorOf(target.footLeft, root, part)) return 0;
			if (IsAncestorOf(target.footRight, root, part)) return 1;
			RagdollPart chest = target.ragdoll.headPart.parentPart != null ? target.ragdoll.headPart.parentPart.parentPart : root;
			isArm = true;
			if (IsAncestorOf(target.handLeft, chest, part)) return 0;
			if (IsAncestorOf(target.handRight, chest, part)) return 1;
			isArm = false;
			return -1;
		}

		/// <summary>
		/// Checks every reference the constructor dereferences without its own null checks: root,
		/// head, the head's parent and grandparent, both hands and feet, and the animator. It also
		/// requires the "LayingInjured" clip.
		/// </summary>
		internal static bool CanStartThroes(Creature target)
		{
			Ragdoll body = target.ragdoll;
			if (body == null || body.rootPart == null || body.headPart == null) return false;
			if (target.handLeft == null || target.handRight == null || target.footLeft == null || target.footRight == null) return false;
			if (body.headPart.parentPart == null || body.headPart.parentPart.parentPart == null) return false;
			if (target.animator == null || target.animator.runtimeAnimatorController == null) return false;
			return FindCachedClip(target, "LayingInjured") != null;
		}

		/// <summary>
		/// Order matters here. The cause and duration are rolled first. The wound is resolved
		/// before ShouldSettleOnWound and WoundOffset read it. The phase is set to Settling only
		/// after OnCollision has run.
		/// </summary>
		internal Throe(Creature target, CollisionInstance collision, bool byPlayer, bool living = false, RealisticDeaths.Fall fall = RealisticDeaths.Fall.None)
		{
			creature = target;
			IsLiving = living;
			FallKind = fall;
			DamageContext = CollisionSnapshot.FromCollision(collision);
			ragdoll = target.ragdoll;
			ByPlayer = byPlayer;
			torsoPart = ragdoll.rootPart;
			headPart = ragdoll.headPart;
			spinePart = headPart.parentPart.parentPart;
			leftHand = target.handLeft;
			rightHand = target.handRight;
			StartTime = UnityEngine.Time.time;
			StartPosition = torsoPart.transform.position;
			RandomSeed = UnityEngine.Random.value * 100f;
			SourceItem = collision != null && collision.sourceColliderGroup != null && collision.sourceColliderGroup.collisionHandler != null ? collision.sourceColliderGroup.collisionHandler.item : null;
			DeathInfo info = DeathRules.TakePendingCause(target, collision);
			cause = info.CauseOfDeath;
			// The settings may be given in either order; a min of 8 and a max of 4 still roll
			// within 4..8.
			float minDuration = Mathf.Min(RealisticDeaths.Settings.MinDuration, RealisticDeaths.Settings.MaxDuration);
			float maxDuration = Mathf.Max(RealisticDeaths.Settings.MinDuration, RealisticDeaths.Settings.MaxDuration);
			RolledDuration = UnityEngine.Random.Range(minDuration, maxDuration);
			// A heart cause caps the rolled length at a random heart delay, but RolledDuration
			// keeps the uncapped value.
			Duration = cause == RealisticDeaths.Cause.Heart ? Mathf.Min(RolledDuration, UnityEngine.Random.Range(HeartMinDelay, HeartMaxDelay)) : RolledDuration;
			DamageKind = info.DamageKind != DamageType.Unknown ? info.DamageKind : collision != null ? collision.damageStruct.damageType : DamageType.Unknown;
			HasStump = info.LeavesStump && cause != RealisticDeaths.Cause.Severed;
			if (HasStump)
			{
				// HasArmStump is filled through the out parameter. BrokenLimbIndex stays -1 when
				// the cut part is on no limb.
				BrokenLimbIndex = FindHitLimb(target, info.CutPart, out HasArmStump);
			}
			if (living)
			{
				// Living falls replace both durations with a bleed-out time. The scale is picked
				// in this order: arm stump, then a Blood fall, then blunt damage, else 1. The
				// result is jittered by ±15% and floored at 10 s. For example, BleedOut 30 with
				// scale 1 gives 25.5..34.5 s. This also overrides the heart cap.
				Duration = RolledDuration = Mathf.Max(10f, RealisticDeaths.Settings.BleedOut * (HasArmStump ? StumpBleedScale : fall == RealisticDeaths.Fall.Blood ? BleedScaleBlood : DamageKind == DamageType.Blunt ? BluntBleedScale : 1f) * UnityEngine.Random.Range(0.85f, 1.15f));
			}
			WoundPart = info.HitPart;
			if (WoundPart != null)
			{
				// A hit part from another ragdoll is dropped, and so is a sliced part unless the
				// cause is Severed.
				if (WoundPart.ragdoll != ragdoll || (WoundPart.isSliced && cause != RealisticDeaths.Cause.Severed))
				{
					WoundPart = null;
				}
			}
			if (WoundPart != null)
			{
				WoundLocalPoint = info.HitPoint;
				WoundLocalDirection = info.HitNormal;
			}
			else if (!IsFireOrElectric() && cause != RealisticDeaths.Cause.Severed)
			{
				// With no usable hit part, and unless the cause is burn, shock or severed, the
				// wound falls back to spinePart. Its direction points from the centre of mass to
				// the transform. Below 2 cm of offset (0.0004 = 0.02 squared) the direction is too
				// unstable, so the part's forward is used instead.
				WoundPart = spinePart;
				Vector3 offset = spinePart.transform.position - spinePart.physicBody.worldCenterOfMass;
				if (offset.sqrMagnitude < 0.0004f)
				{
					offset = spinePart.transform.forward;
				}
				WoundLocalPoint = Vector3.zero;
				WoundLocalDirection = spinePart.transform.InverseTransformDirection(offset.normalized);
			}
			LeftShin = target.footLeft.parentPart;
			RightShin = target.footRight.parentPart;
			LeftThigh = LeftShin != null ? LeftShin.parentPart : null;
			RightThigh = RightShin != null ? RightShin.parentPart : null;
			// This is not spinePart. It is the part between spinePart and the torso root, or null
			// when spinePart hangs directly from the root.
			SpinePart = spinePart.parentPart != null && spinePart.parentPart != torsoPart ? spinePart.parentPart : null;
			RollCrawlAndSeizure();
			// Both hands held rules it out and both feet held forces it. Otherwise a living fall
			// needs no arm stump, and a dead one rolls against RollOverChance.
			CanCrawl2 = !AreBothHandsHeld() && (AreBothFeetHeld() || (living ? !HasArmStump : UnityEngine.Random.value < RollOverChance));
			IsLooping = UnityEngine.Random.value < 0.5f;
			WeaponItem = FindHeldItem();
			ShouldSettleOnWound = !IsFireOrElectric() && cause != RealisticDeaths.Cause.Strangle && WoundPart != null && (HasStump || cause == RealisticDeaths.Cause.Severed || DamageKind == DamageType.Slash || DamageKind == DamageType.Pierce);
			WoundOffset = GetMaxPoolWidth(WoundPart);
			ChooseGrip();
			UpdateHandGrip();
			RollDeathTimeline();
			RollPossum();
			// A stab is recorded only when the wound kept is the actual hit part, not the spine
			// fallback.
			if (info.IsStab && WoundPart != null && info.HitPart == WoundPart)
			{
				RecordStab(info, collision);
			}
			OnCollision(collision);
			phase = Phase.Settling;
			if (cause == RealisticDeaths.Cause.Severed)
			{
				// A Severed cause skips the settle wait, since Tick routes to UpdateSevered before
				// the Settling branch.
				BeginSever(UnityEngine.Time.time, false);
			}
			if (living)
			{
				PlayDeathLong();
			}
		}

		private bool IsFireOrElectric()
		{
			return cause == RealisticDeaths.Cause.Burn || cause == RealisticDeaths.Cause.Shock;
		}

		private Vector3 GetWoundPoint()
		{
			if (WoundPart == null)
			{
				return spinePart.transform.position;
			}
			return WoundPart.transform.TransformPoint(WoundLocalPoint);
		}

		private Vector3 GetWoundDirection()
		{
			if (WoundPart == null)
			{
				return spinePart.transform.forward;
			}
			return WoundPart.transform.TransformDirection(WoundLocalDirection);
		}

		internal float GetDistanceTraveled()
		{
			Vector3 delta = torsoPart.transform.position - StartPosition;
			delta.y = 0f;
			return delta.magnitude;
		}

		internal string GetPhaseName()
		{
			return phase.ToString();
		}

		/// <summary>
		/// Reads 0 outside Throes, so callers get no value left over from Settling or Done.
		/// </summary>
		internal float GetThroesProgress()
		{
			if (phase != Phase.Throes)
			{
				return 0f;
			}
			return GetProgress(UnityEngine.Time.time);
		}

		private bool IsBrokenFall()
		{
			return FallKind == RealisticDeaths.Fall.Broken;
		}

		/// <summary>
		/// A broken fall is clamped at BrokenMaxProgress. When that is below 1, Tick's "done" check
		/// can never fire for it, and the unclamped test in ShouldEndThroes is what ends it.
		/// </summary>
		private float GetProgress(float now)
		{
			if (!IsBrokenFall())
			{
				return (now - ThroesStartTime) / Duration;
			}
			return Mathf.Min((now - ThroesStartTime) / Duration, BrokenMaxProgress);
		}

		private bool ShouldEndThroes()
		{
			return (AreBothHandsHeld() && AreBothFeetHeld()) || (IsBrokenFall() && (UnityEngine.Time.time - ThroesStartTime) / Duration >= BrokenMaxProgress);
		}

		internal float GetBlend()
		{
			return ThroesBlend;
		}

		internal bool IsCrawlingBackwards()
		{
			return ClipName == "CrawlBackwards";
		}

		internal bool IsBellyLying()
		{
			return IsBellyFall;
		}

		internal string GetClipName()
		{
			return ClipName;
		}

		internal string GetClipHistory()
		{
			return ClipHistory;
		}

		internal float GetAlignAngle()
		{
			return SwingTime;
		}

		internal bool IsBackLying()
		{
			return IsBackFall;
		}

		internal string GetEndReason()
		{
			return EndReason;
		}

		internal string Describe()
		{
			return creature.name
				+ " wound=" + (WoundPart != null ? WoundPart.type.ToString() : "none")
				+ " type=" + DamageKind.ToString()
				+ " dur=" + Duration.ToString("0.0")
				+ (IsLiving ? " living fall=" + FallKind.ToString() : "")
				+ " crawl=" + IsCrawling.ToString()
				+ " seizure=" + IsSeizing.ToString()
				+ " cause=" + cause.ToString()
				+ (OrganHit != default(RealisticDeaths.Organ) ? " organ=" + OrganHit.ToString() : "")
				+ (HasStump ? (HasArmStump ? " stump=arm" : " stump=leg") : "")
				+ " brokenArms=" + (HasArmWound(0) ? "L" : "-") + (HasArmWound(1) ? "R" : "-")
				+ " brokenLegs=" + (HasLegWound(0) ? "L" : "-") + (HasLegWound(1) ? "R" : "-")
				+ " grip=" + GripState.ToString()
				+ " weapon=" + (WeaponItem != null ? WeaponItem.data.id : "none")
				+ " byPlayer=" + ByPlayer.ToString()
				+ (ClipName != null ? " clip=" + ClipName + (IsBellyFall ? " belly" : IsBackFall ? " back" : " front") : "")
				+ (IsCrawlingBackwards() ? " rv=" + Velocity.magnitude.ToString("0.00") : "");
		}

		/// <summary>
		/// Nothing finishes the creature during GraceTime. After that, a null item or a different
		/// item is accepted. The item that caused the death needs to be no longer penetrating and
		/// more than 3 s into the session. StartTime moves with kinematic holds, so held time does
		/// not count.
		/// </summary>
		internal bool AcceptsFinisher(Item item)
		{
			float elapsed = UnityEngine.Time.time - StartTime;
			if (elapsed < GraceTime)
			{
				return false;
			}
			return item == null || item != SourceItem || (!item.isPenetrating && elapsed > 3f);
		}

		// True while this is a running living fall.
		internal bool IsActive()
		{
			return IsLiving && phase != Phase.Done;
		}

		// Always false, so a tick can return it to stop.
		internal bool Stop(string reason)
		{
			// Only the first reason sticks; later calls after Done change nothing.
			if (phase == Phase.Done)
			{
				return false;
			}
			EndReason = reason;
			phase = Phase.Done;
			return false;
		}

		/// <summary>
		/// A session counts as "finished" only on "done". It counts as a real death on "done",
		/// "killed" or any reason starting with "hit". Living falls resolve the death before the
		/// ragdoll is released. Eyes stay open on despawn, gone and revived, and on a broken fall
		/// whose creature was not actually killed.
		/// </summary>
		internal void Release()
		{
			// Release without an earlier Stop or SetEndReason is reported as "released".
			if (EndReason == null)
			{
				EndReason = "released";
			}
			bool finished = EndReason == "done";
			bool realDeath = finished || EndReason == "killed" || EndReason.StartsWith("hit");
			phase = Phase.Done;
			ThroesBlend = 0f;
			ReleaseWeapon();
			if (IsLiving)
			{
				ResolveDeath();
			}
			ReleaseRagdoll();
			TriggerGroan(finished);
			RefreshJaw(realDeath);
			if (EndReason != "despawn" && EndReason != "gone" && EndReason != "revived")
			{
				if (!IsBrokenFall() || creature.isKilled)
				{
					CloseEyes();
				}
			}
			StopBleeding();
			StopVoice(finished);
			ModLogger.LogDebug("throes end " + creature.name + " reason=" + EndReason + " clips=" + ClipHistory + " traveled=" + GetDistanceTraveled().ToString("0.00"));
		}

		// Height of the head above the ground below it, or above the torso when no ground is hit.
		private float MeasureGroundHeight()
		{
			// The ray starts 10 cm above the head so a head lying on the floor still hits it, and
			// it reaches 3 m down.
			Vector3 position = headPart.transform.position;
			if (Physics.Raycast(position + Vector3.up * 0.1f, Vector3.down, out var hitInfo, 3f, GetGroundLayerMask(), QueryTriggerInteraction.Ignore))
			{
				return position.y - hitInfo.point.y;
			}
			// With no ground hit, this is the head's height over the torso plus 0.2.
			return position.y - torsoPart.transform.position.y + 0.2f;
		}

		/// <summary>
		/// Built once and cached, with -1 as the "not built" marker. The three names only produce a
		/// value in which a few bits are set, so the marker cannot come back as a real result.
		/// </summary>
		internal static int GetGroundLayerMask()
		{
			if (LayerMaskCache == -1)
			{
				LayerMaskCache = 0;
				string[] layerNames = new string[3] { "Default", "NoLocomotion", "LocomotionOnly" };
				foreach (string layerName in layerNames)
				{
					int layer = LayerMask.NameToLayer(layerName);
					if (layer >= 0)
					{
						LayerMaskCache |= 1 << layer;
					}
				}
				if (LayerMaskCache == 0)
				{
					// No named layer exists here, so -5 is used, which sets every bit except bit
					// 2.
					LayerMaskCache = -5;
				}
			}
			return LayerMaskCache;
		}

		// False when the creature is gone or its state makes further simulation invalid.
		private bool ValidateFrame()
		{
			// Checks run in order: creature gone, then killed (living) or revived (dead). Slicing
			// is then checked in every phase, and the Settling phase returns early. Only an active
			// throes pose is then checked. Any queued PendingState, or a ragdoll that has left
			// Standing, switches to a spasm with that reason.
			if (creature == null || !creature.gameObject.activeInHierarchy)
			{
				return SetEndReason("gone");
			}
			if (IsLiving)
			{
				if (creature.isKilled)
				{
					return SetEndReason("killed");
				}
				// Runs every frame for living falls, before the sever checks.
				Cripple();
			}
			else if (!creature.isKilled)
			{
				return SetEndReason("revived");
			}
			if (!HasSevered && HasSlicedPart())
			{
				BeginSever(UnityEngine.Time.time, false);
			}
			if (!HasSevered && ShouldSliceNow())
			{
				BeginSever(UnityEngine.Time.time, true);
			}
			if (HasSevered || phase == Phase.Settling)
			{
				return true;
			}
			if (PendingState != null)
			{
				return BeginSpasm(PendingState);
			}
			return !IsThroesActive || ragdoll.state == Ragdoll.State.Standing || BeginSpasm("state " + ragdoll.state.ToString());
		}

		// The head, spine, torso or neck part has been sliced off.
		private bool HasSlicedPart()
		{
			RagdollPart neck = headPart.parentPart;
			return headPart.isSliced || spinePart.isSliced || torsoPart.isSliced || (neck != null && neck.isSliced);
		}

		// True when the body is kinematic (grabbed, physics-off, pinned) and the throes timeline
		// must hold. A kinematic spell longer than KinematicTimeout ends the throes as "kinematic".
		private bool UpdateKinematicPause()
		{
			// Leaving the hold shifts every clock by its length; for example, kinematic from t=10
			// to t=12.5 adds 2.5 s to each. A paused groan resumes only if this hold paused it.
			bool kinematic = torsoPart.physicBody.isKinematic || ragdoll.state == Ragdoll.State.Frozen || ragdoll.state == Ragdoll.State.Kinematic;
			float time = UnityEngine.Time.time;
			if (!kinematic)
			{
				if (KinematicStartTime >= 0f)
				{
					float heldTime = time - KinematicStartTime;
					KinematicStartTime = -1f;
					ShiftTimers(heldTime);
					if (GroanSource != null && GroanPaused)
					{
						GroanSource.UnPause();
					}
					GroanPaused = false;
				}
				return false;
			}
			if (KinematicStartTime < 0f)
			{
				KinematicStartTime = time;
				if (GroanSource != null && GroanSource.isPlaying)
				{
					GroanSource.Pause();
					GroanPaused = true;
				}
			}
			// Still returns true after timing out, so Tick returns false because EndReason is now
			// set.
			if (time - KinematicStartTime > KinematicTimeout)
			{
				SetEndReason("kinematic");
			}
			return true;
		}

		// Pushes every session clock and throttle forward so a physics hold is invisible to them.
		private void ShiftTimers(float delta)
		{
			// The first seven clocks are shifted unconditionally; the rest go through AddIfStarted
			// so -1 markers survive.
			StartTime += delta;
			ThroesStartTime += delta;
			PinTimer += delta;
			RollStartTime += delta;
			SettleTimer += delta;
			PullStartTime += delta;
			GripTimer += delta;
			AddIfStarted(ref LastPullTime, delta);
			AddIfStarted(ref LastGripTime, delta);
			AddIfStarted(ref FirstContactTime, delta);
			AddIfStarted(ref SwayTimer, delta);
			AddIfStarted(ref TwitchTimer, delta);
			AddIfStarted(ref BreathTimer, delta);
			AddIfStarted(ref LastSwayTime, delta);
			AddIfStarted(ref LastRollTime, delta);
			AddIfStarted(ref LastTwistTime, delta);
			AddIfStarted(ref LastBendTime, delta);
			AddIfStarted(ref ScrapeTimer, delta);
			AddIfStarted(ref LastFlinchTime, delta);
			AddIfStarted(ref PostSlideTimer, delta);
			AddIfStarted(ref LastSlumpTime, delta);
			AddIfStarted(ref ReleaseTimer, delta);
		}

		// Shifts a time stamp only if it had already been taken.
		private static void AddIfStarted(ref float stamp, float delta)
		{
			if (stamp >= 0f)
			{
				stamp += delta;
			}
		}

		// Records why the timeline ended and reports "stop simulating".
		private bool SetEndReason(string reason)
		{
			EndReason = reason;
			return false;
		}

		// Per-frame update. True keeps the session alive.
		internal bool Tick()
		{
			// The order is: validation, kinematic hold, severed handling, spasm, the Settling
			// wait, then the timed throes. Each earlier step can end the frame.
			if (phase == Phase.Done)
			{
				return false;
			}
			if (!ValidateFrame())
			{
				return false;
			}
			if (UpdateKinematicPause())
			{
				return EndReason == null;
			}
			float now = UnityEngine.Time.time;
			if (HasSevered)
			{
				return UpdateSevered(now);
			}
			if (IsSuspended)
			{
				return UpdateSpasm(now);
			}
			float progress, strength;
			if (phase == Phase.Settling)
			{
				float elapsed = now - StartTime;
				// Critical causes stop the death module and the animation once, on the first
				// Settling frame.
				if (IsCriticalCause() && !AnimationStopped)
				{
					AnimationStopped = true;
					StopDeathModule();
					try
					{
						creature.StopAnimation(true);
					}
					catch (Exception ex)
					{
						ModLogger.LogError("stop anim", ex);
					}
				}
				bool dying = creature.brain != null && creature.brain.isDying;
				float speed = torsoPart.physicBody.velocity.magnitude;
				// FirstContactTime marks the first frame the brain is not dying; it anchors the 1
				// s fallback below.
				if (!dying && FirstContactTime < 0f)
				{
					FirstContactTime = now;
				}
				bool nearGround = MeasureGroundHeight() < GroundHeightThreshold;
				bool grabbed = ragdoll.isGrabbed || ragdoll.isTkGrabbed;
				bool ready;
				if (dying)
				{
					// A dying creature is ready after 0.4 s at under 2.4 m/s when its revive
					// animation has passed the threshold, or when it is near the ground and
					// pitched more than 0.5 up or down. Otherwise it needs under 1.2 m/s and
					// either ground contact or 1 s since first contact.
					ready = elapsed > 0.4f && speed < 2.4f && (GetReviveProgress() >= ReviveProgressThreshold || (nearGround && Mathf.Abs(GetFacingPitch()) > 0.5f));
				}
				else
				{
					ready = speed < 1.2f && (nearGround || now - FirstContactTime > 1f);
				}
				ready &= elapsed >= MinThrowTime;
				UpdateStab(now);
				UpdateGroans(elapsed, now);
				if (elapsed > 0.3f)
				{
					UpdateBleeding(0f, now);
				}
				// The pose starts only while the ragdoll is Inert or Destabilized, more than 0.25
				// s in and not grabbed. After 10.5 s it starts even if not ready.
				if ((ragdoll.state == Ragdoll.State.Inert || ragdoll.state == Ragdoll.State.Destabilized) && elapsed > 0.25f && !grabbed)
				{
					if (ready || elapsed > 10.5f)
					{
						BeginThroes(now);
					}
				}
				return true;
			}
			// For example, ThroesStartTime 100, Duration 20 and now 110 give 0.5; reaching 1 ends
			// the session.
			progress = GetProgress(now);
			// Sets phase directly rather than through Stop, so "done" replaces any earlier
			// reason.
			if (progress >= 1f)
			{
				EndReason = "done";
				phase = Phase.Done;
				return false;
			}
			if (IsLiving)
			{
				UpdatePossum(progress, now);
			}
			strength = ComputeSwayStrength(progress, now) * (IsPossumActive ? PossumStrengthScale : 1f);
			ThroesBlend = strength;
			// A false result from SimulateStep ends the session at once.
			if (IsThroesActive && !SimulateStep(progress, strength, now))
			{
				return false;
			}
			// SimulateStep may have switched to a spasm this frame.
			if (IsSuspended)
			{
				return true;
			}
			UpdateBleeding(progress, now);
			// With groans on, speech handles the cause. With them off, flinches run only past the
			// pain threshold. Neither runs while playing possum.
			if (!IsPossumActive && RealisticDeaths.Settings.Groans)
			{
				UpdateSpeechCause(progress, now);
			}
			else if (!IsPossumActive && ExceedsPainThreshold(progress))
			{
				UpdateFlinchTimer(now);
			}
			return true;
		}

		private void BeginThroes(float now)
		{
			// ThroesEndTime is set 0.4 to 1.2 s after the start. A positive pitch (torso and spine
			// facing up) marks a back fall before the pose is chosen.
			phase = Phase.Throes;
			ThroesStartTime = now;
			ThroesEndTime = now + UnityEngine.Random.Range(0.4f, 1.2f);
			ResetSpasmTimers(now);
			IsBackFall = GetFacingPitch() > 0f;
			ChooseLayingPose();
			AnimationClip clip = FindCachedClip(creature, ClipEntries[0].clipName);
			if (clip == null)
			{
				ModLogger.LogDebug("no clip " + ClipEntries[0].clipName + " on " + creature.name);
				BeginSpasm("noclip");
				return;
			}
			try
			{
				StoppedDeathModule = StopDeathModule();
				ReleaseHands();
				FreezeLocomotion();
				// The body is snapped to the hips before the animator is switched on, then set to
				// Standing so the played clip drives the pinned parts.
				ragdoll.SetBodyPositionToHips();
				creature.animator.enabled = true;
				creature.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
				if (UseHeightRatio)
				{
					creature.animator.SetFloat(SpeedParamHash, 1f);
				}
				ClipIndex = 0;
				PlayPoseClip(clip);
				ragdoll.SetState(Ragdoll.State.Standing, true);
				if (UseHeightRatio)
				{
					creature.SetAnimatorHeightRatio(0.2f);
				}
				foreach (RagdollPart part in ragdoll.parts)
				{
					if (part != null && part.collisionHandler != null)
					{
						part.collisionHandler.RemovePhysicModifier(ragdoll);
					}
				}
				if (creature.locomotion != null)
				{
					creature.locomotion.enabled = false;
				}
				DisableIk();
				// Pins start at zero. PinTimer holds the real forces back for ForceDelay, unless
				// the immediate pull below applies them.
				ragdoll.SetPinForceMultiplier(0f, 0f, 0f, 0f, true, false, 0, null);
				PinTimer = now + ForceDelay;
				IsThroesActive = true;
				if (SimulateAnimator() && !IsStanding())
				{
					AlignBodyToHips();
					LastPullTime = now;
					// The initial pull is floored at 10% of PullForce times PullScale, so a weak
					// starting sway still moves the body into the pose.
					ApplyPinForces(PullForce * PullScale * Mathf.Max(0.1f, ComputeSwayStrength(0f, now)));
				}
				// HasAnnounced keeps the loop routine to one per session.
				if (!HasAnnounced)
				{
					HasAnnounced = true;
					CoroutineRunner.StartRoutine(CreateThroeLoopRoutine());
				}
			}
			catch (Exception ex)
			{
				ModLogger.LogError("begin", ex);
				// On any failure the pose is undone, the ragdoll is put back to Inert, and the
				// session becomes an "error" spasm.
				IsThroesActive = false;
				ResetAnimator();
				if (ragdoll.state != Ragdoll.State.Inert)
				{
					ragdoll.SetState(Ragdoll.State.Inert);
				}
				BeginSpasm("error");
			}
		}

		/// <summary>
		/// Returns 1 when no animator or full-body layer exists, so the dying readiness test is not
		/// blocked. During a transition it reads the incoming state.
		/// </summary>
		private float GetReviveProgress()
		{
			Animator animator = creature.animator;
			if (animator == null || !animator.enabled || GetFullBodyLayer() < 0)
			{
				return 1f;
			}
			return (animator.IsInTransition(FullBodyLayer) ? animator.GetNextAnimatorStateInfo(FullBodyLayer) : animator.GetCurrentAnimatorStateInfo(FullBodyLayer)).normalizedTime;
		}

		/// <summary>
		/// The average of the torso's and the spine's forward y, ranging from -1 (facing down) to 1
		/// (facing up).
		/// </summary>
		private float GetFacingPitch()
		{
			return (torsoPart.transform.forward.y + spinePart.transform.forward.y) * 0.5f;
		}

		/// <summary>
		/// Sets one multiplier per limb group. A wounded limb drops to PinnedForceScale. A healthy
		/// arm scales from 1 at grip 0 to LimbStrengthRatio at grip 1; for example, ratio 2 at grip
		/// 0.5 gives ×1.5. StrengthScale touches only the arms and legs.
		/// </summary>
		private void ApplyPinForces(float force)
		{
			float torsoForce = IsBellyFall ? force * BellyTorsoScale : IsCrawlingBackwards() ? force : force * TorsoForceScale;
			float legForce = (IsBellyFall ? force * BellyLegScale : force) * StrengthScale;
			float armForce = (IsBellyFall ? force * BellyArmScale : force) * StrengthScale;
			float leftArm = HasArmWound(0) ? armForce * PinnedForceScale : armForce * (1f + (LimbStrengthRatio - 1f) * GetGripStrength(0));
			float rightArm = HasArmWound(1) ? armForce * PinnedForceScale : armForce * (1f + (LimbStrengthRatio - 1f) * GetGripStrength(1));
			float leftLeg = HasLegWound(0) ? legForce * PinnedForceScale : legForce;
			float rightLeg = HasLegWound(1) ? legForce * PinnedForceScale : legForce;
			ragdoll.SetPinForceMultiplier(leftArm, leftArm, 0f, leftArm, true, false, RagdollPart.Type.LeftArm | RagdollPart.Type.LeftHand, null);
			ragdoll.SetPinForceMultiplier(rightArm, rightArm, 0f, rightArm, true, false, RagdollPart.Type.RightArm | RagdollPart.Type.RightHand, null);
			ragdoll.SetPinForceMultiplier(leftLeg, leftLeg, 0f, leftLeg, true, false, RagdollPart.Type.LeftLeg | RagdollPart.Type.LeftFoot, null);
			ragdoll.SetPinForceMultiplier(rightLeg, rightLeg, 0f, rightLeg, true, false, RagdollPart.Type.RightLeg | RagdollPart.Type.RightFoot, null);
			ragdoll.SetPinForceMultiplier(torsoForce, torsoForce, 0f, torsoForce, true, false, RagdollPart.Type.Head | RagdollPart.Type.Neck | RagdollPart.Type.Torso, null);
		}

		private void DisableIk()
		{
			IKControllerFIK ik = ragdoll.ik as IKControllerFIK;
			if (ik == null)
			{
				return;
			}
			try
			{
				if (ik.bipedIk != null && ik.bipedIk.enabled)
				{
					ik.bipedIk.enabled = false;
					IkDisabled = true;
				}
				if (ik.fullBodyBipedIk != null && ik.fullBodyBipedIk.enabled)
				{
					ik.fullBodyBipedIk.enabled = false;
					IkDisabled = true;
				}
			}
			catch (Exception ex)
			{
				ModLogger.LogError("ik", ex);
			}
		}

		// FullBodyIK restored via SetFullbody.
		private void RestoreIk()
		{
			if (!IkDisabled)
			{
				return;
			}
			// The flag is cleared before the call, so a failing SetFullbody is logged once and not
			// retried.
			IkDisabled = false;
			IKControllerFIK ik = ragdoll.ik as IKControllerFIK;
			if (ik == null)
			{
				return;
			}
			try
			{
				ik.SetFullbody(ik.fullbody);
			}
			catch (Exception ex)
			{
				ModLogger.LogError("ik", ex);
			}
		}

		/// <summary>
		/// Returns whether the dying state was actually stopped; BeginThroes stores this in
		/// StoppedDeathModule. A failing module lookup counts as no module.
		/// </summary>
		private bool StopDeathModule()
		{
			if (creature.brain == null || !creature.brain.isDying)
			{
				return false;
			}
			BrainModuleDeath brainModuleDeath = null;
			try
			{
				brainModuleDeath = creature.brain.instance != null ? creature.brain.instance.GetModule<BrainModuleDeath>(false) : null;
			}
			catch (Exception)
			{
				brainModuleDeath = null;
			}
			if (brainModuleDeath == null)
			{
				return false;
			}
			brainModuleDeath.StopDying();
			return true;
		}

		private void ReleaseHands()
		{
			foreach (RagdollHand hand in new RagdollHand[] { leftHand, rightHand })
			{
				if (hand != null && hand.grabbedHandle != null)
				{
					// Each hand is released in its own try, so a failure on one still lets the
					// other drop.
					try
					{
						hand.TryRelease();
					}
					catch (Exception ex)
					{
						ModLogger.LogError("drop", ex);
					}
				}
			}
		}

		private void FreezeLocomotion()
		{
			Locomotion locomotion = creature.currentLocomotion;
			if (locomotion == null || locomotion.physicBody == null)
			{
				return;
			}
			// Velocity is cleared only on a body that is still dynamic, and only then is the body
			// made kinematic.
			if (!locomotion.physicBody.isKinematic)
			{
				locomotion.physicBody.velocity = Vector3.zero;
			}
			locomotion.physicBody.isKinematic = true;
		}

		/// <summary>
		/// Stalls are checked only while ClipModeHash is nonzero and the full-body layer exists.
		/// </summary>
		private bool IsClipStalled()
		{
			Animator animator = creature.animator;
			if (animator == null || !animator.enabled || animator.GetInteger(ClipModeHash) == 0 || GetFullBodyLayer() < 0)
			{
				return false;
			}
			return !IsClipPlaying(animator, FullBodyLayer, 0.5f);
		}

		private void RetakeAnimation()
		{
			RetakeCount++;
			AnimationClip animationClip = FindCachedClip(creature, ClipName);
			if (animationClip == null)
			{
				return;
			}
			try
			{
				// ClipModeHash is zeroed both before and after PlayAnimation. The speed comes from
				// the current entry, with ClipIndex clamped into the list's range.
				creature.animator.SetInteger(ClipModeHash, 0);
				creature.PlayAnimation(animationClip, true, ClipEntries[Mathf.Clamp(ClipIndex, 0, ClipEntries.Count - 1)].speed, null, IsLooping, false, false);
				creature.animator.SetInteger(ClipModeHash, 0);
				bool simulated = SimulateAnimator();
				ModLogger.LogDebug("retake " + creature.name + " #" + RetakeCount.ToString() + " ok=" + simulated.ToString() + " " + DescribeAnimatorState());
			}
			catch (Exception ex)
			{
				ModLogger.LogError("retake", ex);
			}
		}

		/// <summary>
		/// Runs up to three manual animator updates: 0.02 s first, then 0.25 s each. It stops as
		/// soon as the full-body state plays, and reports whether it did.
		/// </summary>
		private bool SimulateAnimator()
		{
			Animator animator = creature.animator;
			if (animator == null || !animator.enabled)
			{
				return false;
			}
			Vector3 position = creature.transform.position;
			Quaternion rotation = creature.transform.rotation;
			bool result = false;
			try
			{
				if (UseBlendAnim && GetFullBodyLayer() >= 0)
				{
					// In blend mode both layers restart at the same random normalized time.
					float startTime = UnityEngine.Random.value;
					animator.Play(PlayStateHash, FullBodyLayer, startTime);
					animator.Play(BaseStateHash, 0, startTime);
				}
				for (int i = 0; i < 3 && !result; i++)
				{
					animator.Update((i == 0) ? 0.02f : 0.25f);
					result = IsFullBodyPlaying();
				}
			}
			finally
			{
				// The creature's position and rotation are restored even on an exception, so the
				// forced updates leave its transform where it was.
				creature.transform.SetPositionAndRotation(position, rotation);
			}
			return result;
		}
	}
}
