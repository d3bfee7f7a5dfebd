using System.Collections.Generic;
using ThunderRoad;
using UnityEngine;
using RealisticDeaths;

namespace DeathCore
{
    /// <summary>
    /// Decides what a creature died of. Every hit on a living creature is kept as a possible cause;
    /// the kill fixes the last one, and the throe takes it when it starts. Also holds the head
    /// geometry (mouth, gaze, nape and neck) the wound code measures from.
    /// </summary>
    internal static class DeathRules
    {
        /// <summary>Metres from the eyes down to the mouth, and forward of them.</summary>
        internal static float MouthDrop = 0.07f;
        internal static float MouthForward = 0.01f;
        /// <summary>Metres from the neck within which an upper-chest point counts as the throat.</summary>
        internal static float NeckRadius = 0.1f;
        /// <summary>Depth in metres traced for a cut or stab whose blade depth is not known.</summary>
        internal static float ShallowDepth = 0.03f;
        /// <summary>Impact speed in m/s from which a blunt blow crushes hard enough to sever.</summary>
        internal static float CrushSpeed = 5f;

        struct Recorded { public CollisionInstance Collision; public DeathInfo Info; }

        static readonly Dictionary<Creature, Recorded> pending = new Dictionary<Creature, Recorded>();
        static readonly Dictionary<Creature, Recorded> marked = new Dictionary<Creature, Recorded>();

        internal static void RecordPendingCause(Creature creature, CollisionInstance collision)
        {
            if (creature == null || collision == null) return;
            pending[creature] = new Recorded { Collision = collision, Info = Describe(creature, collision) };
        }

        internal static void MarkCreatureCause(Creature creature)
        {
            // The last hit before the kill is the cause; later hits on the body no longer change it.
            if (pending.TryGetValue(creature, out Recorded recorded)) marked[creature] = recorded;
            pending.Remove(creature);
        }

        internal static DeathInfo TakePendingCause(Creature creature, CollisionInstance collision)
        {
            // A cause recorded from this collision keeps the body as it was hit. Another collision
            // (a fall starting as the hit lands, a death dealt by a wound) is its own cause, and
            // without one the last hit is.
            bool found = marked.TryGetValue(creature, out Recorded recorded) || pending.TryGetValue(creature, out recorded);
            DeathInfo info = found && (collision == null || recorded.Collision == collision) ? recorded.Info : Describe(creature, collision);
            marked.Remove(creature);
            pending.Remove(creature);
            ModLogger.LogDebug("cause " + creature.name + " " + info.CauseOfDeath + " " + info.Description);
            return info;
        }

        internal static void ForgetCreature(Creature creature)
        {
            if (creature == null) return;
            pending.Remove(creature);
            marked.Remove(creature);
        }

        internal static void ClearAll()
        {
            pending.Clear();
            marked.Clear();
        }

        static DeathInfo Describe(Creature creature, CollisionInstance collision)
        {
            var info = new DeathInfo { CauseOfDeath = Cause.Body, DamageKind = DamageType.Unknown, Description = "" };
            if (collision == null) return info;
            DamageStruct damage = collision.damageStruct;
            info.DamageKind = damage.damageType;
            info.ImpactSpeed = collision.impactVelocity.magnitude;
            // A part cut off is no longer found on the body: the damage names it.
            RagdollPart cut = damage.sliceDone ? damage.hitRagdollPart : null;
            RagdollPart part = cut != null && cut.ragdoll == creature.ragdoll ? cut : VitalHitHandler.FindHitPart(creature, collision);
            // Burning is damage from a status; lightning and other spells are energy.
            if (damage.isStatus) info.CauseOfDeath = Cause.Burn;
            else if (damage.damageType == DamageType.Energy) info.CauseOfDeath = Cause.Shock;
            if (part == null) return info;
            Vector3 point = collision.contactPoint != Vector3.zero ? collision.contactPoint : part.transform.position;
            Vector3 inward = collision.impactVelocity.sqrMagnitude > 0.01f ? collision.impactVelocity.normalized : -collision.contactNormal.normalized;
            Vector3 outward = collision.contactNormal.sqrMagnitude > 0.0001f ? collision.contactNormal.normalized : -inward;
            info.HitPart = part;
            info.HitPoint = part.transform.InverseTransformPoint(point);
            info.HitNormal = part.transform.InverseTransformDirection(outward);
            if (info.CauseOfDeath != Cause.Body) return info;

            bool sharp = damage.damageType == DamageType.Pierce || damage.damageType == DamageType.Slash;
            bool limb = part.type != RagdollPart.Type.Head && part.type != RagdollPart.Type.Neck && part.type != RagdollPart.Type.Torso;
            if (damage.sliceDone)
            {
                // A limb cut off leaves a stump; the head, neck or trunk cut through is a sever.
                info.LeavesStump = limb;
                info.CutPart = part;
                info.CauseOfDeath = limb ? Cause.Limb : Cause.Severed;
                return info;
            }
            if (limb)
            {
                info.CauseOfDeath = Cause.Limb;
                return info;
            }
            float depth = damage.penetrationPoint != null ? Mathf.Max(0f, Vector3.Dot(damage.penetrationPoint.position - point, inward)) : ShallowDepth;
            if (sharp && damage.penetration != DamageStruct.Penetration.None)
            {
                // A blade still in the body is traced again by the throe as it goes deeper.
                info.IsStab = true;
                info.StabEntryPoint = info.HitPoint;
                info.StabDirection = part.transform.InverseTransformDirection(inward);
                info.StabDepth = depth;
                info.IsDepthMeasured = damage.penetrationPoint != null;
            }
            bool behind = IsBehindHead(creature, point);
            float below = -Vector3.Dot(point - GetMouthPosition(creature), creature.centerEyes != null ? creature.centerEyes.up : Vector3.up);
            if (part.type == RagdollPart.Type.Head)
            {
                // The same throat and nape lines VitalHitHandler draws on the head.
                if (!sharp) info.CauseOfDeath = Cause.Skull;
                else if (behind) info.CauseOfDeath = below > 0f ? Cause.Spine : Cause.Brain;
                else if (below > VitalHitHandler.BelowMouthMargin) info.CauseOfDeath = Cause.Throat;
                else info.CauseOfDeath = damage.damageType == DamageType.Pierce ? Cause.Brain : Cause.Skull;
            }
            else if (part.type == RagdollPart.Type.Neck)
            {
                info.CauseOfDeath = !sharp ? Cause.Strangle : behind ? Cause.Spine : Cause.Throat;
            }
            else if (!sharp)
            {
                info.CauseOfDeath = Cause.Body;
            }
            else if (IsNearNeck(creature, point) && !behind)
            {
                info.CauseOfDeath = Cause.Throat;
            }
            else
            {
                RagdollPart head = creature.ragdoll.headPart;
                RagdollPart chest = head != null && head.parentPart != null ? head.parentPart.parentPart : null;
                Organ organ = OrganHitTester.TraceOrgan(creature, point, inward, depth, out string details);
                info.AffectedOrgan = organ;
                info.Description = details;
                // A blade from behind that reaches no organ is in the spine.
                info.CauseOfDeath = damage.hitBack && OrganHitTester.OrganPriority(organ) <= OrganHitTester.OrganPriority(Organ.Wall)
                    ? Cause.Spine : CauseFromOrgan(organ, part == chest);
            }
            return info;
        }

        internal static Cause CauseFromOrgan(Organ organ, bool onUpperChest)
        {
            switch (organ)
            {
                case Organ.Heart:
                case Organ.Vessel:
                    return Cause.Heart;
                case Organ.Lung:
                    return Cause.Lung;
                case Organ.Belly:
                    return Cause.Gut;
                case Organ.Wall:
                    // Below the chest the wall is the belly's.
                    return onUpperChest ? Cause.Body : Cause.Gut;
                default:
                    return Cause.Body;
            }
        }

        internal static bool IsCrushingImpact(CollisionInstance collision)
        {
            return collision != null && collision.damageStruct.damageType == DamageType.Blunt
                && collision.impactVelocity.magnitude >= CrushSpeed;
        }

        internal static Vector3 GetGazeDirection(Creature creature)
        {
            Transform eyes = creature.centerEyes;
            if (eyes != null) return eyes.forward.normalized;
            RagdollPart head = creature.ragdoll != null ? creature.ragdoll.headPart : null;
            return head != null ? head.transform.forward.normalized : creature.transform.forward;
        }

        internal static Vector3 GetMouthPosition(Creature creature)
        {
            Transform eyes = creature.centerEyes;
            if (eyes != null) return eyes.position - eyes.up * MouthDrop + eyes.forward * MouthForward;
            RagdollPart head = creature.ragdoll != null ? creature.ragdoll.headPart : null;
            Transform from = head != null ? head.transform : creature.transform;
            return from.position - from.up * MouthDrop + from.forward * MouthForward;
        }

        /// <summary>Whether a point lies on the nape side of the head and neck.</summary>
        internal static bool IsBehindHead(Creature creature, Vector3 worldPoint)
        {
            RagdollPart head = creature.ragdoll != null ? creature.ragdoll.headPart : null;
            Vector3 centre = head != null ? head.transform.position : creature.transform.position;
            return Vector3.Dot(worldPoint - centre, GetGazeDirection(creature)) < 0f;
        }

        internal static bool IsNearNeck(Creature creature, Vector3 worldPoint)
        {
            RagdollPart head = creature.ragdoll != null ? creature.ragdoll.headPart : null;
            RagdollPart neck = head != null ? head.parentPart : null;
            return neck != null && Vector3.Distance(worldPoint, neck.transform.position) < NeckRadius;
        }
    }
}
