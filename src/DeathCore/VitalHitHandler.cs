/*
 * Reacts to each hit on a living non-player creature. ProcessHit first looks for a vital strike,
 * which sets the hit's damage to positive infinity and ends further handling. Otherwise it queues
 * a head knockout, tries a nosebleed, judges whether the creature is already shaky, adds the hit
 * to per-limb totals while opening a bleed for cuts and stabs, and may lower the push level so the
 * creature keeps its feet. TryKnockOut acts only in the frame its knockout was queued, and
 * ProcessPendingHits must run every frame to finish stabs that were still too shallow when they
 * landed.
 */
using System;
using System.Collections.Generic;
using RealisticDeaths;
using ThunderRoad;
using ThunderRoad.Skill;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DeathCore
{
	// Hit filtering, head knockouts, sure footing and hit-driven limb strength.
	// Also optional vital organs.
	internal static class VitalHitHandler
	{
		// Knockouts dealt.
		private static int knockoutCount;

		// Feet kept standing.
		private static int footingCount;

		// Vital hits dealt.
		private static int vitalCount;

		// A qualifying head strike knocks the creature out for between these many seconds.
		internal static float MinKnockoutTime = 6f;

		/// <summary>
		/// Upper bound of the knockout length; TryKnockOut draws a random time between
		/// MinKnockoutTime and this.
		/// </summary>
		internal static float MaxKnockoutTime = 14f;

		// Blunt items count from this push.
		internal static int KnockoutPushLevel = 3;

		/// <summary>
		/// Largest sideways offset along the creature's right axis, measured from the torso part's
		/// origin, that IsSpineStab still counts as a spine hit.
		/// </summary>
		internal static float SideTolerance = 0.04f;

		/// <summary>
		/// How far a hip hit must lie toward the other hip, off the thigh axis, for
		/// HitsFemoralArtery to count it as the artery.
		/// </summary>
		internal static float FemoralMargin = 0.03f;

		/// <summary>
		/// Bleed intensity OpenWound uses for a femoral artery hit, the largest of its intensities.
		/// </summary>
		internal static float FemoralArteryDepth = 0.06f;

		/// <summary>
		/// Intensity for a penetrating neck wound, which is also arterial when the point is not
		/// behind the head.
		/// </summary>
		internal static float NeckDepth = 0.03f;

		/// <summary>
		/// Used by OpenWound for a penetrating pierce on a torso part.
		/// </summary>
		internal static float LimbSliceDepth = 0.004f;

		/// <summary>
		/// Used by OpenWound for a penetrating slash on a torso part.
		/// </summary>
		internal static float LimbPierceDepth = 0.003f;

		/// <summary>
		/// Intensity for any other penetrating wound, such as one on an arm or on a leg away from
		/// the femoral artery.
		/// </summary>
		internal static float DefaultDepth = 0.0025f;

		internal static float HeadDepth = 0.0015f;

		/// <summary>
		/// Intensity for any cut or stab that did not penetrate, whatever part it hits.
		/// </summary>
		internal static float SurfaceDepth = 0.0006f;

		/// <summary>
		/// Summed HitWeight at which a leg or arm counts as crippled; half of it on either leg
		/// already makes IsUnsteady true.
		/// </summary>
		internal static float LimbCrippleThreshold = 1f;

		/// <summary>
		/// Depth along the stab direction, in world units, that a brain-aimed stab must reach to
		/// kill.
		/// </summary>
		internal static float BrainDepth = 0.025f;

		/// <summary>
		/// Same role as BrainDepth, for stabs aimed at the nape.
		/// </summary>
		internal static float NapeDepth = 0.03f;

		/// <summary>
		/// Seconds a pending stab is kept for rechecking before ProcessPendingHits drops it.
		/// </summary>
		internal static float PendingHitLifetime = 1.5f;

		/// <summary>
		/// How far below the mouth, along the eyes' up axis, a front head hit must land to count as
		/// a throat cut.
		/// </summary>
		internal static float BelowMouthMargin = 0.06f;

		/// <summary>
		/// A stab waiting to go deeper. Its point and direction are stored in the hit part's local
		/// space so ProcessPendingHits can rebuild them after the part has moved.
		/// </summary>
		private sealed class PendingHit
		{
			public Creature Target;

			public CollisionInstance Collision;

			public RagdollPart Part;

			public Vector3 LocalPoint;

			public Vector3 LocalDirection;

			public float HitTime;

			public Aim HitAim;
		}

		/// <summary>
		/// Accumulated hit weights per creature; index 0 is the left limb and 1 the right, as the
		/// debug logs name them.
		/// </summary>
		private sealed class LimbInjury
		{
			public readonly float[] Legs = new float[2];

			public readonly float[] Arms = new float[2];
		}

		/// <summary>
		/// Selects the test in ReachedOrgan: a fixed depth for Brain and Nape, an organ trace for
		/// Heart.
		/// </summary>
		private enum Aim
		{
			Brain,
			Nape,
			Heart
		}

		// Stabs not yet deep enough, rechecked each frame as the blade goes in.
		private static readonly List<PendingHit> pendingHits = new List<PendingHit>();

		/// <summary>
		/// Limb totals per creature, created on the first weighted limb hit or DisableLimb call.
		/// </summary>
		private static readonly Dictionary<Creature, LimbInjury> injuries = new Dictionary<Creature, LimbInjury>();

		/// <summary>
		/// Frame in which a head knockout was queued; TryKnockOut and KeepFooting honour an entry
		/// only within that same frame.
		/// </summary>
		private static readonly Dictionary<Creature, int> knockoutFrames = new Dictionary<Creature, int>();

		internal static int KnockoutCount()
		{
			return knockoutCount;
		}

		internal static int FootingCount()
		{
			return footingCount;
		}

		internal static int VitalHitCount()
		{
			return vitalCount;
		}

		internal static int PendingHitCount()
		{
			return pendingHits.Count;
		}

		internal static void ProcessHit(Creature creature, CollisionInstance instance)
		{
			if (!RealisticDeaths.Settings.Enabled || creature == null || instance == null || creature.isKilled || creature.isPlayer)
			{
				return;
			}
			CheckVitalHit(creature, instance);
			// A vital hit has set damage to positive infinity, so the remaining steps are skipped
			// for it.
			if (creature.isKilled || float.IsPositiveInfinity(instance.damageStruct.damage))
			{
				return;
			}
			// Must come before KeepFooting, which checks for a knockout queued this frame.
			QueueKnockout(creature, instance);
			CheckNosebleed(creature, instance);
			// Short-circuit evaluation: a fresh break from TryBreakBone skips IsUnsteady and
			// CheckRibPain, and a true result keeps the full push in KeepFooting.
			bool footing = BoneBreakHandler.TryBreakBone(creature, instance) || IsUnsteady(creature) || CheckRibPain(creature, instance);
			TrackLimbDamage(creature, instance);
			KeepFooting(creature, instance, footing);
		}

		/// <summary>
		/// Debug-only trace of a hit's type, penetration, speed and source.
		/// </summary>
		internal static void LogHit(Creature creature, CollisionInstance instance)
		{
			if (!ModLogger.DebugEnabled() || creature.ragdoll == null)
			{
				return;
			}
			DamageStruct damageStruct = instance.damageStruct;
			RagdollPart hitRagdollPart = damageStruct.hitRagdollPart;
			if (hitRagdollPart == null)
			{
				return;
			}
			RagdollPart headPart = creature.ragdoll.headPart;
			RagdollPart neckPart;
			if (headPart != null)
			{
				neckPart = headPart.parentPart;
			}
			else
			{
				neckPart = null;
			}
			// Head, neck and decapitation hits only, to keep the log short.
			if (hitRagdollPart != headPart && hitRagdollPart != neckPart && !damageStruct.sliceDone)
			{
				return;
			}
			Item sourceItem = ((instance.sourceColliderGroup != null && instance.sourceColliderGroup.collisionHandler != null) ? instance.sourceColliderGroup.collisionHandler.item : null);
			string damagerId = ((damageStruct.damager != null && damageStruct.damager.data != null) ? damageStruct.damager.data.id : "none");
			ModLogger.LogDebug("hit " + creature.name + " " + hitRagdollPart.name + " " + damageStruct.damageType.ToString() + " sliceDone=" + damageStruct.sliceDone.ToString() + " pen=" + damageStruct.penetration.ToString() + " speed=" + instance.impactVelocity.magnitude.ToString("0.0") + " item=" + ((sourceItem != null && sourceItem.data != null) ? sourceItem.data.id : "none") + " damager=" + damagerId + " easyDismemberment=" + Damager.easyDismemberment.ToString());
		}

		/// <summary>
		/// Consumes the entry that QueueKnockout left for this creature whether or not it acts, so
		/// an entry from an earlier frame is discarded rather than used.
		/// </summary>
		internal static void TryKnockOut(Creature creature, CollisionInstance instance)
		{
			if (!knockoutFrames.TryGetValue(creature, out var queuedFrame))
			{
				return;
			}
			knockoutFrames.Remove(creature);
			if (queuedFrame != Time.frameCount || !RealisticDeaths.Settings.Enabled || creature.isKilled || RealisticDeaths.Throes.FindThroe(creature) != null)
			{
				return;
			}
			if (creature.brain == null || creature.brain.instance == null || !creature.brain.instance.isActive)
			{
				return;
			}
			try
			{
				// Only a standing creature is destabilized first; a creature already down keeps
				// its ragdoll state.
				if (creature.ragdoll.state == Ragdoll.State.Standing)
				{
					creature.ragdoll.SetState(Ragdoll.State.Destabilized);
				}
				float time = Random.Range(MinKnockoutTime, MaxKnockoutTime);
				SkillDiscombobulate.StunCreature(creature, time, true, instance, true);
				WoundTracker.CloseEyes(creature);
				knockoutCount++;
				ModLogger.LogDebug("knocked out " + creature.name + " for " + time.ToString("0.0") + "s");
			}
			catch (Exception e)
			{
				ModLogger.LogError("knockout", e);
			}
		}

		/// <summary>
		/// Only blunt head hits at KnockoutPushLevel or higher qualify, and only while the
		/// Knockouts setting is above zero.
		/// </summary>
		private static void QueueKnockout(Creature creature, CollisionInstance instance)
		{
			int knockouts = RealisticDeaths.Settings.Knockouts;
			DamageStruct damageStruct = instance.damageStruct;
			if (knockouts <= 0 || damageStruct.damageType != DamageType.Blunt || damageStruct.pushLevel < KnockoutPushLevel)
			{
				return;
			}
			RagdollPart ragdollPart = FindHitPart(creature, instance);
			if (ragdollPart == null || ragdollPart != creature.ragdoll.headPart)
			{
				return;
			}
			// A hit from a collision handler that holds no item needs Knockouts at 2 or more; at
			// 1, only item hits and hits with no handler count.
			if (instance.sourceColliderGroup != null && instance.sourceColliderGroup.collisionHandler != null && instance.sourceColliderGroup.collisionHandler.item == null && knockouts < 2)
			{
				return;
			}
			knockoutFrames[creature] = Time.frameCount;
		}

		private static void CheckNosebleed(Creature creature, CollisionInstance instance)
		{
			DamageStruct damageStruct = instance.damageStruct;
			if (damageStruct.damageType != DamageType.Blunt || damageStruct.isStatus)
			{
				return;
			}
			RagdollPart ragdollPart = FindHitPart(creature, instance);
			if (!(ragdollPart == null) && !(ragdollPart != creature.ragdoll.headPart))
			{
				// A zero contact point is treated as missing, and the head's position is used
				// instead.
				WoundTracker.TryNosebleed(creature, instance, (instance.contactPoint != Vector3.zero) ? instance.contactPoint : ragdollPart.transform.position);
			}
		}

		/// <summary>
		/// A push level of 2 or 3 on any part but an arm or hand is lowered to 1, unless a knockout
		/// is queued this frame or the footing flag says the creature is already shaky. Push levels
		/// of 1 or less and 4 or more pass unchanged.
		/// </summary>
		private static void KeepFooting(Creature creature, CollisionInstance instance, bool footing)
		{
			if (!RealisticDeaths.Settings.SureFooting || knockoutFrames.TryGetValue(creature, out var queuedFrame) && queuedFrame == Time.frameCount)
			{
				return;
			}
			DamageStruct damageStruct = instance.damageStruct;
			if (damageStruct.pushLevel <= 1 || damageStruct.pushLevel >= 4)
			{
				return;
			}
			RagdollPart ragdollPart = FindHitPart(creature, instance);
			if (ragdollPart == null || (ragdollPart.type & (RagdollPart.Type.LeftArm | RagdollPart.Type.RightArm | RagdollPart.Type.LeftHand | RagdollPart.Type.RightHand)) != 0)
			{
				return;
			}
			if (footing)
			{
				ModLogger.LogDebug("footing " + creature.name + " shaky, push " + damageStruct.pushLevel.ToString() + " kept");
				return;
			}
			ModLogger.LogDebug("footing " + creature.name + " push " + damageStruct.pushLevel.ToString() + " -> 1 on " + ragdollPart.name);
			instance.damageStruct.pushLevel = 1;
			footingCount++;
		}

		/// <summary>
		/// Rib pain needs real non-status damage, a break that HasBreak reports for Phase.FinalAlt
		/// and 0, and a torso part other than the ragdoll's root; its result feeds the footing
		/// flag.
		/// </summary>
		private static bool CheckRibPain(Creature creature, CollisionInstance instance)
		{
			DamageStruct damageStruct = instance.damageStruct;
			if (damageStruct.isStatus || damageStruct.damage <= 0f || !BoneBreakHandler.HasBreak(creature, Phase.FinalAlt, 0))
			{
				return false;
			}
			RagdollPart ragdollPart = FindHitPart(creature, instance);
			if (ragdollPart == null || ragdollPart.type != RagdollPart.Type.Torso || ragdollPart == creature.ragdoll.rootPart)
			{
				return false;
			}
			return WoundTracker.TryRibPain(creature, instance);
		}

		/// <summary>
		/// Shaky when either leg total has reached half of LimbCrippleThreshold (0.5 at the default
		/// of 1) or the wound tracker's blood loss has reached its threshold.
		/// </summary>
		private static bool IsUnsteady(Creature creature)
		{
			if (injuries.TryGetValue(creature, out var value) && (value.Legs[0] >= LimbCrippleThreshold * 0.5f || value.Legs[1] >= LimbCrippleThreshold * 0.5f))
			{
				return true;
			}
			WoundTracker wound = WoundTracker.Find(creature);
			return wound != null && wound.BloodLoss >= WoundTracker.bloodLossThreshold;
		}

		// Throat cuts and deep stabs to the brain, nape or heart kill outright.
		private static void CheckVitalHit(Creature creature, CollisionInstance instance)
		{
			if (!RealisticDeaths.Settings.VitalHits)
			{
				return;
			}
			DamageStruct damageStruct = instance.damageStruct;
			if (damageStruct.isStatus || damageStruct.damage <= 0f || float.IsPositiveInfinity(damageStruct.damage))
			{
				return;
			}
			if (damageStruct.damageType != DamageType.Slash && damageStruct.damageType != DamageType.Pierce)
			{
				return;
			}
			// Needs some penetration, or the deep-penetration flag, so glancing cuts never count.
			if (damageStruct.penetration == DamageStruct.Penetration.None && !damageStruct.penetrationDeepReached)
			{
				return;
			}
			// Creatures that take no damage are left alone, and a head part is required because
			// every target below is found from it.
			if (creature.GetDamageMultiplier() <= 0f || creature.ragdoll == null || creature.ragdoll.headPart == null)
			{
				return;
			}
			if (RealisticDeaths.Settings.OnlyPlayerKills && !RealisticDeaths.Throes.IsPlayerCaused(creature, instance))
			{
				return;
			}
			RagdollPart ragdollPart = FindHitPart(creature, instance);
			if (ragdollPart == null)
			{
				return;
			}
			RagdollPart headPart = creature.ragdoll.headPart;
			RagdollPart neckPart = headPart.parentPart;
			// Targets are found by walking up from the head: its parent is used as the neck, and
			// the neck's parent as the upper chest.
			RagdollPart upperChest = ((neckPart != null) ? neckPart.parentPart : null);
			Vector3 hitPoint = ((instance.contactPoint != Vector3.zero) ? instance.contactPoint : ragdollPart.transform.position);
			bool stab = damageStruct.damageType == DamageType.Pierce;
			if (ragdollPart == headPart)
			{
				if (IsThroatCut(creature, hitPoint))
				{
					MarkVital(creature, instance, "throat");
				}
				else if (stab)
				{
					Vector3 up = (creature.centerEyes != null) ? creature.centerEyes.up : Vector3.up;
					// A stab behind the head and below the mouth aims at the nape, and any other
					// head stab aims at the brain; head cuts that are not throat cuts do nothing
					// here.
					TrackStab(creature, instance, ragdollPart, hitPoint, DeathRules.IsBehindHead(creature, hitPoint) && Vector3.Dot(hitPoint - DeathRules.GetMouthPosition(creature), up) < 0f ? Aim.Nape : Aim.Brain);
				}
			}
			else if (ragdollPart == neckPart)
			{
				// A penetrating cut or stab to the front of the neck kills at once; from behind,
				// only a stab is tracked, aimed at the nape.
				if (!DeathRules.IsBehindHead(creature, hitPoint))
				{
					MarkVital(creature, instance, "throat");
				}
				else if (stab)
				{
					TrackStab(creature, instance, ragdollPart, hitPoint, Aim.Nape);
				}
			}
			else if (ragdollPart == upperChest)
			{
				// On the upper chest, a front hit near the neck counts as a low throat cut; other
				// stabs there aim at the heart and go through the organ trace.
				if (DeathRules.IsNearNeck(creature, hitPoint) && !DeathRules.IsBehindHead(creature, hitPoint))
				{
					MarkVital(creature, instance, "low throat");
				}
				else if (stab)
				{
					TrackStab(creature, instance, ragdollPart, hitPoint, Aim.Heart);
				}
			}
		}

		/// <summary>
		/// Example: with the mouth at 1.60 along the eyes' up axis and the point at 1.52, the dot
		/// product is -0.08, below -0.06, so it counts as a throat cut; a point at 1.56 (-0.04)
		/// does not.
		/// </summary>
		private static bool IsThroatCut(Creature creature, Vector3 point)
		{
			if (DeathRules.IsBehindHead(creature, point))
			{
				return false;
			}
			Vector3 eyesUp = ((creature.centerEyes != null) ? creature.centerEyes.up : Vector3.up);
			return Vector3.Dot(point - DeathRules.GetMouthPosition(creature), eyesUp) < -BelowMouthMargin;
		}

		/// <summary>
		/// Falls back to the part whose collider group was struck when the damage struct names
		/// none. Returns null for a part of another ragdoll or one already sliced off, and every
		/// caller treats null as no hit.
		/// </summary>
		internal static RagdollPart FindHitPart(Creature creature, CollisionInstance instance)
		{
			RagdollPart ragdollPart = instance.damageStruct.hitRagdollPart;
			if (ragdollPart == null && instance.targetColliderGroup != null)
			{
				RagdollPart[] parts = creature.ragdoll.parts;
				foreach (RagdollPart candidate in parts)
				{
					if (!(candidate == null) && candidate.colliderGroup == instance.targetColliderGroup)
					{
						ragdollPart = candidate;
						break;
					}
				}
			}
			if (ragdollPart != null && ragdollPart.ragdoll == creature.ragdoll && !ragdollPart.isSliced)
			{
				return ragdollPart;
			}
			return null;
		}

		/// <summary>
		/// Marks the hit lethal by setting its damage to positive infinity, which ProcessHit then
		/// checks to stop further handling.
		/// </summary>
		private static void MarkVital(Creature creature, CollisionInstance instance, string kind)
		{
			instance.damageStruct.damage = float.PositiveInfinity;
			vitalCount++;
			ModLogger.LogDebug("vital " + creature.name + " " + kind + " " + instance.damageStruct.damageType.ToString() + " part=" + ((instance.damageStruct.hitRagdollPart != null) ? instance.damageStruct.hitRagdollPart.name : "?"));
		}

		// A stab not yet deep enough is kept and rechecked as the blade goes in.
		private static void TrackStab(Creature creature, CollisionInstance instance, RagdollPart part, Vector3 hitPoint, Aim aim)
		{
			DamageStruct damageStruct = instance.damageStruct;
			Vector3 direction = Vector3.zero;
			// The direction is the damager's forward axis, flipped if needed so it points along
			// the impact velocity, into the body.
			if (damageStruct.damager != null)
			{
				direction = damageStruct.damager.transform.forward;
				if (Vector3.Dot(direction, instance.impactVelocity) < 0f)
				{
					direction = -direction;
				}
			}
			// Without a usable damager axis, the reversed contact normal stands in; if that is
			// zero too, the stab cannot be measured and is dropped.
			if (direction.sqrMagnitude < 0.0001f)
			{
				direction = -instance.contactNormal;
			}
			if (direction.sqrMagnitude < 0.0001f)
			{
				return;
			}
			direction.Normalize();
			// A non-negative OrganHitTester.MissValue is used as the depth directly and settles
			// the stab at once, without queuing it.
			if (OrganHitTester.MissValue >= 0f)
			{
				if (ReachedOrgan(creature, aim, hitPoint, direction, OrganHitTester.MissValue, out var kind))
				{
					MarkVital(creature, instance, aim + " " + kind);
				}
				return;
			}
			if (damageStruct.penetrationPoint != null)
			{
				// Depth is how far the penetration point lies past the hit point along the
				// direction, clamped at zero. Example: 0.02 is below BrainDepth 0.025, so a brain
				// stab is queued instead.
				float depth = Mathf.Max(0f, Vector3.Dot(damageStruct.penetrationPoint.position - hitPoint, direction));
				if (ReachedOrgan(creature, aim, hitPoint, direction, depth, out string kind))
				{
					MarkVital(creature, instance, aim + " " + kind);
					return;
				}
			}
			// Only one pending entry is kept per creature and collision, so the same stab reported
			// again is not queued twice.
			foreach (PendingHit pending in pendingHits)
			{
				if (pending.Target == creature && pending.Collision == instance)
				{
					return;
				}
			}
			pendingHits.Add(new PendingHit
			{
				Target = creature,
				Collision = instance,
				Part = part,
				LocalPoint = part.transform.InverseTransformPoint(hitPoint),
				LocalDirection = part.transform.InverseTransformDirection(direction),
				HitTime = Time.time,
				HitAim = aim
			});
		}

		// Checked each retained strike until the blade has pressed deep enough.
		private static bool ReachedOrgan(Creature creature, Aim aim, Vector3 point, Vector3 normal, float depth, out string kind)
		{
			kind = "depth=" + depth.ToString("0.000");
			switch (aim)
			{
			case Aim.Brain:
				return depth >= BrainDepth;
			case Aim.Nape:
				return depth >= NapeDepth;
			default:
			{
				// The heart aim traces organs along the stab. A lung hit starts a lung collapse
				// but is not lethal; the heart or a vessel is.
				Organ organ = OrganHitTester.TraceOrgan(creature, point, normal, depth, out var description);
				kind = kind + " " + description;
				if (organ == Organ.Lung)
				{
					WoundTracker.StartLungCollapse(creature);
				}
				if (organ != Organ.Heart)
				{
					return organ == Organ.Vessel;
				}
				return true;
			}
			}
		}

		/// <summary>
		/// Called each frame, looping backwards so entries can be removed mid-loop. An entry is
		/// dropped when its creature is gone, killed or inactive, its part is gone, or
		/// PendingHitLifetime has passed.
		/// </summary>
		internal static void ProcessPendingHits()
		{
			float time = Time.time;
			for (int i = pendingHits.Count - 1; i >= 0; i--)
			{
				PendingHit pending = pendingHits[i];
				Creature target = pending.Target;
				if (target == null || target.isKilled || !target.gameObject.activeInHierarchy || pending.Part == null || time - pending.HitTime > PendingHitLifetime)
				{
					pendingHits.RemoveAt(i);
					continue;
				}
				DamageStruct damageStruct = pending.Collision.damageStruct;
				// The blade has left this part or no longer penetrates, so the stab can never
				// deepen.
				if (damageStruct.hitRagdollPart != pending.Part || damageStruct.penetration == DamageStruct.Penetration.None)
				{
					pendingHits.RemoveAt(i);
				}
				else if (!(damageStruct.penetrationPoint == null))
				{
					// Rebuilds the world point and direction from the part's current pose, so
					// depth is measured against where the part is now.
					Vector3 hitPoint = pending.Part.transform.TransformPoint(pending.LocalPoint);
					Vector3 direction = pending.Part.transform.TransformDirection(pending.LocalDirection);
					float depth = Mathf.Max(0f, Vector3.Dot(damageStruct.penetrationPoint.position - hitPoint, direction));
					if (ReachedOrgan(target, pending.HitAim, hitPoint, direction, depth, out var kind))
					{
						pendingHits.RemoveAt(i);
						ApplyVitalKill(target, pending.Collision, pending.HitAim + " " + kind);
					}
				}
			}
		}

		/// <summary>
		/// Re-applies the stored collision as a lethal hit through creature.Damage. The finally
		/// block restores the original damage, so the shared collision keeps its real value even if
		/// Damage throws.
		/// </summary>
		private static void ApplyVitalKill(Creature creature, CollisionInstance instance, string kind)
		{
			float damage = instance.damageStruct.damage;
			try
			{
				MarkVital(creature, instance, kind);
				creature.Damage(instance);
			}
			catch (Exception e)
			{
				ModLogger.LogError("vital", e);
			}
			finally
			{
				instance.damageStruct.damage = damage;
			}
		}

		// Hits add up per leg and arm; enough of them cripples the limb.
		private static void TrackLimbDamage(Creature creature, CollisionInstance instance)
		{
			DamageStruct damageStruct = instance.damageStruct;
			// Status effects, zero damage, deep penetration and skewers add nothing, and creatures
			// in a throe are skipped too.
			if (damageStruct.isStatus || damageStruct.damage <= 0f || damageStruct.penetrationDeepReached || damageStruct.penetration == DamageStruct.Penetration.Skewer)
			{
				return;
			}
			if (RealisticDeaths.Throes.FindThroe(creature) != null || creature.ragdoll == null)
			{
				return;
			}
			RagdollPart ragdollPart = FindHitPart(creature, instance);
			if (ragdollPart == null)
			{
				return;
			}
			// The contact point is used only within 0.6 units of the part (0.36 squared); a point
			// that is farther away or zero falls back to the part's position.
			Vector3 hitPoint = ((instance.contactPoint != Vector3.zero && (instance.contactPoint - ragdollPart.transform.position).sqrMagnitude < 0.36f) ? instance.contactPoint : ragdollPart.transform.position);
			int leg = Throe.GetFootIndex(creature, ragdollPart);
			// A part is checked as an arm only when it is not a leg.
			int arm = ((leg < 0) ? Throe.GetArmIndex(creature, ragdollPart) : (-1));
			// The wound opens before the weight check, so a hit that weighs nothing can still
			// bleed.
			OpenWound(creature, instance, ragdollPart, hitPoint, leg);
			float weight = HitWeight(damageStruct);
			if (weight <= 0f)
			{
				return;
			}
			if (!injuries.TryGetValue(creature, out var value))
			{
				value = (injuries[creature] = new LimbInjury());
			}
			if (leg >= 0)
			{
				// Example: two penetrating front slashes on the left leg add 0.6 each, reaching
				// 1.2, past the default threshold of 1; the fall starts only once both legs are
				// past it.
				value.Legs[leg] += weight;
				ModLogger.LogDebug("leg " + creature.name + " " + ((leg == 0) ? "left" : "right") + " +" + weight.ToString("0.00") + " = " + value.Legs[leg].ToString("0.00") + " " + damageStruct.damageType.ToString() + (damageStruct.hitBack ? " back" : ""));
				WoundTracker.SetLegDamage(creature, leg, value.Legs[leg], false);
				// Shock grows with each leg hit, for example 0.09 for a 0.6 hit.
				WoundTracker.AddShock(creature, weight * 0.15f);
				if (RealisticDeaths.Settings.Crippling && value.Legs[0] >= LimbCrippleThreshold && value.Legs[1] >= LimbCrippleThreshold)
				{
					RealisticDeaths.Throes.TryStartFall(creature, instance, RealisticDeaths.Fall.Legs);
				}
				return;
			}
			if (arm >= 0)
			{
				value.Arms[arm] += weight;
				ModLogger.LogDebug("arm " + creature.name + " " + ((arm == 0) ? "left" : "right") + " +" + weight.ToString("0.00") + " = " + value.Arms[arm].ToString("0.00") + " " + damageStruct.damageType.ToString());
				if (value.Arms[arm] >= LimbCrippleThreshold)
				{
					WoundTracker.SetArmDead(creature, arm, false);
				}
				return;
			}
			// A hit on neither a leg nor an arm can still cripple through a spine stab.
			if (RealisticDeaths.Settings.Crippling && IsSpineStab(creature, ragdollPart, instance))
			{
				RealisticDeaths.Throes.TryStartFall(creature, instance, RealisticDeaths.Fall.Spine);
			}
		}

		// Cripples a leg directly.
		internal static void DisableLimb(Creature creature, CollisionInstance instance, int leg)
		{
			if (!injuries.TryGetValue(creature, out var value))
			{
				value = (injuries[creature] = new LimbInjury());
			}
			// Max keeps any higher total already built up by hits.
			value.Legs[leg] = Mathf.Max(value.Legs[leg], LimbCrippleThreshold);
			WoundTracker.SetLegDamage(creature, leg, value.Legs[leg], true);
			WoundTracker.AddShock(creature, 0.3f);
			if (RealisticDeaths.Settings.Crippling && value.Legs[0] >= LimbCrippleThreshold && value.Legs[1] >= LimbCrippleThreshold)
			{
				// The fall kind is Broken only if both sides report a limb break; otherwise it is
				// Legs.
				RealisticDeaths.Throes.TryStartFall(creature, instance, BoneBreakHandler.HasAnyLimbBreak(creature, 0) && BoneBreakHandler.HasAnyLimbBreak(creature, 1) ? RealisticDeaths.Fall.Broken : RealisticDeaths.Fall.Legs);
			}
		}

		// Opens a bleeding wound, deeper for arteries and the neck.
		private static void OpenWound(Creature creature, CollisionInstance instance, RagdollPart part, Vector3 hitPoint, int leg)
		{
			DamageStruct damageStruct = instance.damageStruct;
			if (damageStruct.damageType != DamageType.Slash && damageStruct.damageType != DamageType.Pierce)
			{
				return;
			}
			// Tiers are checked in order: a non-penetrating wound is always surface level, then
			// come femoral artery, neck, head, torso and everything else.
			bool penetrated = damageStruct.penetration != DamageStruct.Penetration.None;
			RagdollPart headPart = creature.ragdoll.headPart;
			RagdollPart neckPart = headPart.parentPart;
			float intensity;
			bool artery = false;
			if (!penetrated)
			{
				intensity = SurfaceDepth;
			}
			else if (leg >= 0 && HitsFemoralArtery(creature, part, hitPoint, leg))
			{
				intensity = FemoralArteryDepth;
				artery = true;
			}
			else if (part == neckPart)
			{
				intensity = NeckDepth;
				// Only the front of the neck counts as arterial.
				artery = !DeathRules.IsBehindHead(creature, hitPoint);
			}
			else if (part == headPart)
			{
				intensity = HeadDepth;
			}
			else if (part.type == RagdollPart.Type.Torso)
			{
				intensity = ((damageStruct.damageType == DamageType.Pierce) ? LimbSliceDepth : LimbPierceDepth);
			}
			else
			{
				intensity = DefaultDepth;
			}
			Vector3 offset = hitPoint - part.physicBody.worldCenterOfMass;
			WoundTracker.AddBleed(creature, part, hitPoint, offset, intensity, artery, CollisionSnapshot.FromCollision(instance));
		}

		// A thrust reaching the femoral artery bleeds out.
		private static bool HitsFemoralArtery(Creature creature, RagdollPart part, Vector3 hitPoint, int leg)
		{
			// The hip is found two parents up from the foot, and only hits on that hip part
			// qualify; the other hip gives the inward direction.
			RagdollPart foot = ((leg == 0) ? creature.footLeft : creature.footRight);
			RagdollPart otherFoot = ((leg == 0) ? creature.footRight : creature.footLeft);
			RagdollPart knee = ((foot != null) ? foot.parentPart : null);
			RagdollPart hip = ((knee != null) ? knee.parentPart : null);
			RagdollPart otherHip = ((otherFoot != null && otherFoot.parentPart != null) ? otherFoot.parentPart.parentPart : null);
			if (hip == null || otherHip == null || part != hip)
			{
				return false;
			}
			Vector3 position = hip.transform.position;
			Vector3 thigh = knee.transform.position - position;
			// A thigh shorter than 0.1 units is rejected.
			if (thigh.sqrMagnitude < 0.01f)
			{
				return false;
			}
			// Example: on a thigh 0.4 long, a hit 0.12 down the axis gives an along of 0.3, inside
			// 0.05 to 0.7; lying 0.05 toward the other hip beats FemoralMargin 0.03, so it counts
			// as the artery.
			float along = Vector3.Dot(hitPoint - position, thigh) / thigh.sqrMagnitude;
			Vector3 thighAxis = thigh.normalized;
			Vector3 inward = Vector3.ProjectOnPlane(otherHip.transform.position - position, thighAxis).normalized;
			float inset = Vector3.Dot(Vector3.ProjectOnPlane(hitPoint - position, thighAxis), inward);
			bool isArtery = along >= 0.05f && along <= 0.7f && inset > FemoralMargin;
			ModLogger.LogDebug("femoral " + creature.name + " " + (isArtery ? "artery" : "miss") + " t=" + along.ToString("0.00") + " m=" + inset.ToString("0.000"));
			return isArtery;
		}

		/// <summary>
		/// Slashes weigh 0.15 without penetration, 0.6 with it and 1 with hitBack set; stabs weigh
		/// 0.1 or 0.5; blunt hits weigh 0.2, 0.6 or 1 at push levels 2, 3 and 4 or more; anything
		/// else weighs 0.
		/// </summary>
		private static float HitWeight(DamageStruct damageStruct)
		{
			bool penetrated = damageStruct.penetration != DamageStruct.Penetration.None;
			switch (damageStruct.damageType)
			{
			case DamageType.Slash:
				if (!penetrated)
				{
					return 0.15f;
				}
				if (!damageStruct.hitBack)
				{
					return 0.6f;
				}
				return 1f;
			case DamageType.Pierce:
				if (!penetrated)
				{
					return 0.1f;
				}
				return 0.5f;
			case DamageType.Blunt:
				if (damageStruct.pushLevel >= 4)
				{
					return 1f;
				}
				if (damageStruct.pushLevel >= 3)
				{
					return 0.6f;
				}
				if (damageStruct.pushLevel >= 2)
				{
					return 0.2f;
				}
				return 0f;
			default:
				return 0f;
			}
		}

		// A stab through the back near the middle of the torso reaches the spine.
		private static bool IsSpineStab(Creature creature, RagdollPart part, CollisionInstance instance)
		{
			DamageStruct damageStruct = instance.damageStruct;
			// Needs a penetrating pierce with hitBack set on a torso part.
			if (part.type != RagdollPart.Type.Torso || damageStruct.damageType != DamageType.Pierce || damageStruct.penetration == DamageStruct.Penetration.None || !damageStruct.hitBack)
			{
				return false;
			}
			RagdollPart headPart = creature.ragdoll.headPart;
			RagdollPart upperChest = ((headPart.parentPart != null) ? headPart.parentPart.parentPart : null);
			// The upper chest and the neck are excluded from spine stabs.
			if (part == upperChest || part == headPart.parentPart)
			{
				return false;
			}
			Vector3 hitPoint = ((instance.contactPoint != Vector3.zero) ? instance.contactPoint : part.transform.position);
			// Example: a point 0.03 to the side of the part's origin is within SideTolerance 0.04
			// and counts.
			return Mathf.Abs(Vector3.Dot(hitPoint - part.transform.position, creature.transform.right)) < SideTolerance;
		}

		/// <summary>
		/// Leg total for side 0 or 1; returns 0 for a creature with no recorded injuries.
		/// </summary>
		internal static float GetLimbDamage(Creature creature, int side)
		{
			if (!injuries.TryGetValue(creature, out var value))
			{
				return 0f;
			}
			return value.Legs[side];
		}

		/// <summary>
		/// Drops all state held for one creature, including its pending stabs.
		/// </summary>
		internal static void ForgetCreature(Creature creature)
		{
			injuries.Remove(creature);
			knockoutFrames.Remove(creature);
			for (int i = pendingHits.Count - 1; i >= 0; i--)
			{
				if (pendingHits[i].Target == creature)
				{
					pendingHits.RemoveAt(i);
				}
			}
		}

		internal static void ClearAll()
		{
			pendingHits.Clear();
			injuries.Clear();
			knockoutFrames.Clear();
		}
	}
}
