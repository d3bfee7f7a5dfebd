// Stand-in for the game (ThunderRoad): damage, collisions and the hits the game delivers.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ThunderRoad
{
    public enum DamageType { Unknown, Pierce, Slash, Blunt, Energy }

    public struct DamageStruct
    {
        public enum Penetration { None, Hit, Skewer }

        public float damage;
        public DamageType damageType;
        public Damager damager;
        public bool hitBack;
        public RagdollPart hitRagdollPart;
        public bool isStatus;
        public Penetration penetration;
        public bool penetrationDeepReached;
        public Transform penetrationPoint;
        public int pushLevel;
        public bool sliceDone;

        public DamageStruct(DamageType damageType, float damage)
        {
            this = default;
            this.damageType = damageType;
            this.damage = damage;
        }
    }

    public class DamagerData
    {
        public string id;
    }

    public class Damager : ThunderBehaviour
    {
        public static bool easyDismemberment = false;
        public DamagerData data;
        internal DamageType type;
    }

    public class ColliderGroup
    {
        public List<Collider> colliders = new List<Collider>();
        public CollisionHandler collisionHandler;
    }

    public class CollisionHandler
    {
        public Item item;
        internal RagdollPart ragdollPart;

        /// <summary>
        /// This is empty in this stub: no physics modifier is tracked, so removing one changes
        /// nothing, whereas the game takes off the modifier added under that handler.
        /// </summary>
        public void RemovePhysicModifier(object handler) { }
    }

    public class CollisionInstance
    {
        public DamageStruct damageStruct;
        public Vector3 contactPoint;
        public Vector3 contactNormal;
        public Vector3 impactVelocity;
        public ColliderGroup sourceColliderGroup;
        public ColliderGroup targetColliderGroup;
        public SpellCaster casterHand;
        internal bool lodges;

        public CollisionInstance(DamageStruct damageStruct, MaterialData sourceMaterial = null, MaterialData targetMaterial = null)
        {
            // The two materials are dropped in this stub, while the game's collision keeps them.
            this.damageStruct = damageStruct;
        }

        // The collision the game would deliver for a blow on the target's part (the first part of that type, or the one named).
        public static CollisionInstance Hit(Creature target, RagdollPart.Type partType, DamageType type, float damage, float depth = 0f,
            Creature attacker = null, float speed = 5f, bool slice = false, string partName = null)
        {
            RagdollPart part = null;
            foreach (RagdollPart p in target.ragdoll.parts)
            {
                if (partName != null ? p.name == partName : p.type == partType) { part = p; break; }
            }
            if (part == null) throw new ArgumentException("no part " + (partName ?? partType.ToString()) + " on " + target.name);

            Collider box = part.colliderGroup.colliders[0];
            Vector3 center = part.transform.TransformPoint(box.center);
            Vector3 direction = -part.transform.forward;
            if (attacker != null)
            {
                Vector3 from = attacker.ragdoll.parts[2].transform.position - center; // from the attacker's chest
                direction = from.sqrMagnitude > 0.0025f ? -from.normalized : attacker.transform.forward;
            }
            Vector3 contact = center, normal = -direction;
            if (box.Raycast(new Ray(center - direction * 3f, direction), out RaycastHit hit, 6f))
            {
                contact = hit.point;
                normal = hit.normal;
            }

            var collision = new CollisionInstance(new DamageStruct(type, damage))
            {
                contactPoint = contact,
                contactNormal = normal,
                impactVelocity = direction * speed,
                targetColliderGroup = part.colliderGroup,
            };
            ref DamageStruct ds = ref collision.damageStruct;
            ds.hitRagdollPart = part;
            ds.hitBack = Vector3.Dot(contact - center, part.transform.forward) < 0f;
            ds.sliceDone = slice;
            ds.pushLevel = damage >= 40f ? 4 : damage >= 25f ? 3 : damage >= 12f ? 2 : damage >= 4f ? 1 : 0;
            if (depth > 0f && (type == DamageType.Pierce || type == DamageType.Slash))
            {
                // The blade enters with the hit and lodges once it is deep: Creature.Damage turns it into a skewer.
                ds.penetration = DamageStruct.Penetration.Hit;
                collision.lodges = depth >= 0.05f;
                Transform point = new GameObject("PenetrationPoint").transform;
                point.SetParent(part.transform, false);
                point.position = contact + direction * depth;
                ds.penetrationPoint = point;
            }

            if (attacker != null)
            {
                Item item = attacker.handRight.grabbedHandle != null ? attacker.handRight.grabbedHandle.item
                    : attacker.handLeft.grabbedHandle != null ? attacker.handLeft.grabbedHandle.item : null;
                if (type == DamageType.Energy)
                {
                    collision.casterHand = attacker.spellCaster;
                }
                else if (item != null)
                {
                    collision.sourceColliderGroup = item.colliderGroup;
                    // At the moment of the blow the weapon is where it strikes.
                    item.transform.position += contact - item.physicBody.worldCenterOfMass;
                    Damager damager = item.GetDamager(type);
                    if (damager != null)
                    {
                        damager.transform.SetPositionAndRotation(contact, Quaternion.LookRotation(direction));
                        ds.damager = damager;
                    }
                }
                else
                {
                    collision.sourceColliderGroup = attacker.handRight.colliderGroup;
                }
            }
            return collision;
        }

        internal Creature Attacker()
        {
            if (casterHand != null && casterHand.mana != null) return casterHand.mana.creature;
            CollisionHandler handler = sourceColliderGroup != null ? sourceColliderGroup.collisionHandler : null;
            if (handler == null) return null;
            if (handler.item != null) return handler.item.lastHandler != null ? handler.item.lastHandler.creature : null;
            return handler.ragdollPart != null && handler.ragdollPart.ragdoll != null ? handler.ragdollPart.ragdoll.creature : null;
        }

        internal static string Format(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}

namespace ThunderRoad.Skill
{
    using UnityEngine;

    public static class SkillDiscombobulate
    {
        /// <summary>
        /// Only the ragdoll state and the unconscious flag change here. The playEffect, collision
        /// and force arguments are ignored, so no stun effect plays, unlike the game when
        /// playEffect is set.
        /// </summary>
        public static void StunCreature(Creature creature, float duration, bool playEffect, CollisionInstance collision, bool force)
        {
            if (creature == null) return;
            Debug.Log("[game] stun " + creature.name + " " + CollisionInstance.Format(duration));
            creature.ragdoll.SetState(Ragdoll.State.Destabilized);
            creature.brain.isUnconscious = true;
            creature.StartCoroutine(WakeAfter(creature, duration));
        }

        // The stunned creature comes round after the stun's time and gets up if it still lives.
        static System.Collections.IEnumerator WakeAfter(Creature creature, float duration)
        {
            yield return new WaitForSeconds(duration);
            creature.brain.isUnconscious = false;
            if (!creature.isKilled) creature.ragdoll.SetState(Ragdoll.State.Standing);
        }
    }
}
