/*
 * Decides whether a blunt impact breaks a bone on a creature, and applies the result. TryBreakBone
 * filters the hit, maps the struck ragdoll part to a zone and side, and estimates the energy
 * delivered from the striker's effective mass and normal speed. It then rolls a probability
 * against a per-zone threshold and calls Break on success. Break records the bone in a
 * per-creature bitmask, plays a crack sound, shifts the jaw for zone Final, and starts limb, fall,
 * bleed or cry effects. HasBreak, DescribeBreaks and HasBreakNamed read that bitmask, and
 * ForgetCreature and ResetAll clear it and undo jaw shifts.
 */
using System;
using System.Collections.Generic;
using ThunderRoad;
using UnityEngine;

namespace DeathCore
{
    internal static class BoneBreakHandler
    {
        /// <summary>
        /// When true, a hit whose source collider group has no collision handler is still rolled,
        /// using NoHandlerMass as the striker mass.
        /// </summary>
        internal static bool AllowWithoutHandler;
        /// <summary>
        /// Set on every roll that passes the filters, before the random draw, so it holds the last
        /// computed energy even when nothing broke. Break logs this value.
        /// </summary>
        internal static float LastImpulse;
        /// <summary>
        /// Incremented once per successful Break. ResetAll and ForgetCreature leave it unchanged.
        /// </summary>
        private static int breakCount;

        internal static int BrokenCount => breakCount;

        /// <summary>
        /// Returns true only when a bone was actually broken. Every early exit returns false: bones
        /// disabled, no ragdoll, non-blunt, status or zero damage, unresolved part or zone, or a
        /// bone that is already broken.
        /// </summary>
        internal static bool TryBreakBone(Creature creature, CollisionInstance collisionInstance)
        {
            if (!RealisticDeaths.Settings.BrokenBones || creature.ragdoll == null)
                return false;

            DamageStruct damage = collisionInstance.damageStruct;
            if (damage.damageType != DamageType.Blunt || damage.isStatus || damage.damage <= 0f)
                return false;

            CollisionHandler handler = collisionInstance.sourceColliderGroup != null ? collisionInstance.sourceColliderGroup.collisionHandler : null;
            if (handler == null && !AllowWithoutHandler)
                return false;

            RagdollPart part = VitalHitHandler.FindHitPart(creature, collisionInstance);
            if (part == null)
                return false;

            // The contact point is used only if it is set and lies within 0.6 m of the part (0.36
            // is 0.6 squared). Otherwise the part's own position stands in as the hit point.
            Vector3 hitPoint = collisionInstance.contactPoint != Vector3.zero &&
                (collisionInstance.contactPoint - part.transform.position).sqrMagnitude < 0.36f
                ? collisionInstance.contactPoint
                : part.transform.position;
            if (!TryResolveZone(creature, part, hitPoint, collisionInstance, out Phase zone, out int side, out bool crosswiseBlow))
                return false;
            // A handler with no item is a bare-hand strike, which may only break zones Final or
            // FinalAlt.
            bool unarmedHit = handler != null && handler.item == null;
            if (unarmedHit && zone != Phase.Final && zone != Phase.FinalAlt)
                return false;
            if (HasBreak(creature, zone, side))
                return false;

            Vector3 velocity = collisionInstance.impactVelocity;
            float speed = velocity.magnitude;
            // With no usable velocity, the reversed contact normal gives the blow direction.
            Vector3 direction = speed > 0.01f ? velocity / speed : -collisionInstance.contactNormal;
            Vector3 normal = collisionInstance.contactNormal.sqrMagnitude > 0.01f ? collisionInstance.contactNormal.normalized : direction;

            // Effective mass of the striking body at the contact point through its instant centre of rotation,
            // so an off-center hit is not mistaken for a hit on the center of mass.
            PhysicBody body = handler != null && handler.item != null ? handler.item.physicBody : null;
            // No handler uses NoHandlerMass (2). A held or loose item with a physic body uses its
            // effective mass at the contact. A handler whose item has no body falls back to
            // FallbackImpulse (2.6).
            float mass = handler == null
                ? NoHandlerMass
                : body != null ? InstantCenterMass(handler.item, body, collisionInstance.contactPoint != Vector3.zero ? collisionInstance.contactPoint : body.worldCenterOfMass, normal) : FallbackImpulse;
            bool heldHit = body != null && handler.item.handlers.Count > 0;
            // Held items get a speed cap that shrinks with mass: for 2 kg, 26 × 2^-0.3 ≈ 21.1.
            // Loose thrown items are uncapped and bare hands stop at 11.
            float speedCap = unarmedHit ? UnarmedSpeedCap : heldHit
                ? HeldSpeedCapScale * Mathf.Pow(Mathf.Max(body.mass, 0.2f), -MassExponent) : float.MaxValue;
            // Heavier held items get a speed bonus. At 2 kg the factor is 1.12, and it reaches the
            // 1.4 ceiling at about 6.7 kg.
            float speedFactor = heldHit ? Mathf.Min(1f + MassWeight * body.mass, MaxMassFactor) : 1f;
            // Only the speed component along the contact normal counts, so a grazing hit loses
            // most of its speed.
            float normalSpeed = Mathf.Min(speed * speedFactor, speedCap) * Mathf.Abs(Vector3.Dot(direction, normal));

            float limbMass = protectiveMass[(int)zone];
            // A limb counts as braced when its protective mass is zero, or when the creature is
            // down and the blow points within 60° of straight down. Either way nothing gives way,
            // so the striker's full mass applies.
            bool braced = limbMass <= 0f || (creature.ragdoll.state != Ragdoll.State.Standing && Vector3.Dot(direction, Vector3.down) > 0.5f);
            // Otherwise the two bodies share the impact as a reduced mass. For example, a striker
            // of 2 and a limb of 4.5 give 2 × 4.5 / 6.5 ≈ 1.38.
            float mobileMass = braced ? mass : mass * limbMass / (mass + limbMass);
            float kinetic = 0.5f * mobileMass * normalSpeed * normalSpeed;
            LastImpulse = kinetic;
            float breakEnergy = rollEnergy[(int)zone] / ImpulseScale;
            // A blow that crosswiseBlow marks as crosswise needs 2.2 times less energy on zone Final.
            if (zone == Phase.Final && crosswiseBlow)
                breakEnergy /= HeadBreakDivisor;
            // A logistic curve with exponent 1.702 / 0.45 ≈ 3.78 gives p = 0.5 when energy equals
            // the threshold. Double the threshold gives about 0.93, and half of it gives about
            // 0.07. Zero energy never breaks.
            float chance = kinetic > 0f ? 1f / (1f + Mathf.Pow(breakEnergy / kinetic, 1.702f / ProbabilitySteepness)) : 0f;
            // Hits under 1 J are rolled but not logged, to keep the debug log readable.
            if (kinetic >= 1f)
            {
                string effective = body != null ? "/" + body.mass.ToString("0.00") + " r=" + (collisionInstance.contactPoint - body.worldCenterOfMass).magnitude.ToString("0.00") + " k=" + (lengthScaleCache.TryGetValue(handler.item, out float lengthScale) ? lengthScale : 0f).ToString("0.00") : "";
                ModLogger.LogDebug("bone roll " + creature.name + " " + BoneName(zone, side) + " m=" + mass.ToString("0.00") + effective
                    + " mu=" + mobileMass.ToString("0.00") + " v=" + speed.ToString("0.0") + " vn=" + normalSpeed.ToString("0.0") + " J=" + kinetic.ToString("0")
                    + " need=" + breakEnergy.ToString("0") + " p=" + chance.ToString("0.00") + (braced ? " braced" : ""));
            }
            if (UnityEngine.Random.value >= chance)
                return false;

            // Energy of at least twice the threshold marks the break as clean, which may choose
            // the heavy crack sound.
            Break(creature, collisionInstance, part, hitPoint, zone, side, kinetic >= breakEnergy * 2f);
            return true;
        }

        /// <summary>
        /// Returns the mass the struck body feels at the contact, for a striker that can rotate
        /// about its centre of mass. The length scale stands in for the item's radius of gyration.
        /// </summary>
        private static float InstantCenterMass(Item item, PhysicBody body, Vector3 contact, Vector3 normal)
        {
            // Mass is capped at 20 so very heavy items cannot dominate the result. A non-positive
            // mass yields FallbackImpulse instead.
            float mass = Mathf.Min(body.mass, MaxMassCap);
            if (mass <= 0f)
                return FallbackImpulse;
            // The length scale is computed once per item from its local bounds and kept until
            // ResetAll. It is a quarter of the largest dimension, with a floor of 0.04.
            if (!lengthScaleCache.TryGetValue(item, out float lengthScale))
            {
                Vector3 size = item.GetLocalBounds().size;
                lengthScale = Mathf.Max(0.04f, BoundsScale * Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
                lengthScaleCache[item] = lengthScale;
            }
            // This is the lever arm: the perpendicular distance from the centre of mass to the
            // line through the contact along the normal.
            float radius = Vector3.Cross(contact - body.worldCenterOfMass, normal).magnitude;
            // The mass felt at the contact is lower the farther the hit lands from the centre of
            // mass. With mass 2, lengthScale 0.1 and radius 0.1, the result is 1. A hit through the
            // centre (radius 0) gives the full mass.
            return mass / (1f + radius * radius / (lengthScale * lengthScale));
        }

        /// <summary>
        /// Maps the hit part to a zone. Arm parts give Start, StartAlt or Middle, from hand
        /// outward. Foot parts give MiddleAlt, End or EndAlt. A head hit near the mouth gives
        /// Final, and non-root torso parts give FinalAlt. Returns false for any other part, and for
        /// head hits outside the jaw region.
        /// </summary>
        private static bool TryResolveZone(Creature creature, RagdollPart part, Vector3 worldPoint, CollisionInstance collisionInstance, out Phase zone, out int side, out bool crosswiseBlow)
        {
            zone = Phase.FinalAlt;
            crosswiseBlow = false;
            side = Throe.GetArmIndex(creature, part);
            if (side >= 0)
            {
                RagdollHand hand = side == 0 ? creature.handLeft : creature.handRight;
                zone = part == hand ? Phase.Start : part == hand.parentPart ? Phase.StartAlt : Phase.Middle;
                return true;
            }

            side = Throe.GetFootIndex(creature, part);
            if (side >= 0)
            {
                RagdollPart foot = side == 0 ? creature.footLeft : creature.footRight;
                zone = part == foot ? Phase.MiddleAlt : part == foot.parentPart ? Phase.End : Phase.EndAlt;
                return true;
            }

            side = 0;
            RagdollPart head = creature.ragdoll.headPart;
            if (head == null)
                return false;
            if (part == head)
            {
                Vector3 up = creature.centerEyes != null ? creature.centerEyes.up : head.transform.up;
                Vector3 forward = DeathRules.GetGazeDirection(creature);
                Vector3 crosswise = Vector3.Cross(up, forward).normalized;
                Vector3 offset = worldPoint - DeathRules.GetMouthPosition(creature);
                float vertical = Vector3.Dot(offset, up);
                // Keeps only hits in a box around the mouth. The hit may be up to 1 cm above it,
                // or 3 cm when more than 3.5 cm to the side. It may be at most 8 cm below it and
                // no more than 10 cm behind it along the gaze.
                if (vertical > (Mathf.Abs(Vector3.Dot(offset, crosswise)) > HeadSideTolerance ? HeadSideHeightTolerance : 0.01f) || vertical < -0.08f || Vector3.Dot(offset, forward) < -0.1f)
                    return false;
                Vector3 incoming = collisionInstance.impactVelocity.sqrMagnitude > 0.01f ? collisionInstance.impactVelocity.normalized : -collisionInstance.contactNormal;
                // The blow counts as crosswise when its direction lies within about 53° of the
                // head's sideways axis (|cos| > 0.6).
                crosswiseBlow = Mathf.Abs(Vector3.Dot(incoming, crosswise)) > 0.6f;
                float lateral = Vector3.Dot(offset, crosswise);
                // Hits within 1 cm of the mouth's midline pick a side at random.
                side = lateral > 0.01f ? 1 : lateral < -0.01f ? 0 : UnityEngine.Random.Range(0, 2);
                zone = Phase.Final;
                return true;
            }

            if (part.type != RagdollPart.Type.Torso || part == creature.ragdoll.rootPart)
                return false;
            zone = Phase.FinalAlt;
            return true;
        }

        /// <summary>
        /// Records the break and triggers its effects. The bitmask, counter, sound and jaw shift
        /// always happen, but limb and cry effects are skipped when a throe is already running for
        /// the creature.
        /// </summary>
        private static void Break(Creature creature, CollisionInstance hit, RagdollPart part, Vector3 worldPoint, Phase zone, int side, bool clean)
        {
            int mask;
            breaks.TryGetValue(creature, out mask);
            breaks[creature] = mask | Mask(zone, side);
            breakCount++;
            // A clean break uses the heavy sound for zones EndAlt, End and Middle, and 30% of the
            // time for other zones.
            Crack(part, worldPoint, clean && (zone == Phase.EndAlt || zone == Phase.End || zone == Phase.Middle || UnityEngine.Random.value < 0.3f));
            ModLogger.LogDebug("broken " + creature.name + " " + BoneName(zone, side) + " " + LastImpulse.ToString("0") + "J");

            if (zone == Phase.Final)
                ShiftJaw(creature, side);
            if (RealisticDeaths.Throes.FindThroe(creature) != null)
                return;
            switch (zone)
            {
                case Phase.Start:
                case Phase.StartAlt:
                case Phase.Middle:
                    WoundTracker.SetArmDead(creature, side, true);
                    WoundTracker.TriggerCry(creature, 1);
                    break;
                case Phase.MiddleAlt:
                    VitalHitHandler.DisableLimb(creature, hit, side);
                    WoundTracker.TriggerCry(creature, 1);
                    break;
                case Phase.End:
                case Phase.EndAlt:
                    VitalHitHandler.DisableLimb(creature, hit, side);
                    // If a fall starts, or a throe now exists, the fall replaces the leg give-way
                    // and the cry.
                    if (RealisticDeaths.Throes.FindThroe(creature) != null || RealisticDeaths.Throes.TryStartFall(creature, hit, RealisticDeaths.Fall.Broken))
                        break;
                    WoundTracker.ScheduleLegGiveWay(creature, side);
                    WoundTracker.TriggerCry(creature, 1);
                    break;
                case Phase.Final:
                    WoundTracker.StartJawBleed(creature);
                    WoundTracker.TriggerCry(creature, 1);
                    break;
                // Reached by FinalAlt, the torso zone.
                default:
                    WoundTracker.AddRibBreak(creature);
                    WoundTracker.TriggerCry(creature, 1);
                    break;
            }
        }

        /// <summary>
        /// Widens the jaw's rotation limit toward the broken side, once per creature. The original
        /// limit is kept in jawTurns so RestoreSkull can undo it.
        /// </summary>
        private static void ShiftJaw(Creature creature, int side)
        {
            if (creature == null || jawTurns.ContainsKey(creature) || creature.jaw == null || creature.ragdoll == null)
                return;
            try
            {
                Transform joint = creature.ragdoll.GetBone(creature.jaw)?.animation;
                if (joint == null)
                    return;
                Vector3 up = creature.centerEyes != null ? creature.centerEyes.up : creature.ragdoll.headPart.transform.up;
                Vector3 lateral = Vector3.Cross(up, DeathRules.GetGazeDirection(creature)).normalized;

                Vector3 opensTo = side == 1 ? lateral : -lateral;
                Quaternion pose = joint.rotation;
                // Picks whichever of the joint's local forward or right axes lies closer to the
                // head's up direction as the hinge axis.
                bool longAxisIsForward = Mathf.Abs(Vector3.Dot(pose * Vector3.forward, up)) >= Mathf.Abs(Vector3.Dot(pose * Vector3.right, up));
                Vector3 longAxis = longAxisIsForward ? Vector3.forward : Vector3.right;
                Vector3 sideTurn = longAxisIsForward ? Vector3.right : Vector3.forward;
                // Turns the other axis 10° about the hinge and checks whether it moves toward the
                // broken side. This decides the sign of the shift.
                float hingeSign = Vector3.Dot(pose * (Quaternion.AngleAxis(10f, longAxis) * sideTurn) - pose * sideTurn, opensTo) >= 0f ? 1f : -1f;

                jawTurns[creature] = creature.jawMaxRotation;
                creature.jawMaxRotation += longAxis * (hingeSign * JawShiftAmount);
                ModLogger.LogDebug("jaw shift " + creature.name + " " + (side == 1 ? "right" : "left") + " axis=" + (longAxisIsForward ? "z" : "x") + " sign=" + hingeSign.ToString());
            }
            catch (Exception error)
            {
                ModLogger.LogError("jaw shift", error);
            }
        }

        private static void RestoreSkull(Creature creature)
        {
            if (creature == null || !jawTurns.TryGetValue(creature, out Vector3 originalRotation))
                return;
            // The entry is removed before restoring, so a failed restore is not retried.
            jawTurns.Remove(creature);
            try
            {
                creature.jawMaxRotation = originalRotation;
            }
            catch (Exception error)
            {
                ModLogger.LogError("jaw restore", error);
            }
        }

        /// <summary>
        /// Plays a one-shot 3D crack at the hit point, parented to the part so it follows the body.
        /// A null clip means silence.
        /// </summary>
        private static void Crack(RagdollPart part, Vector3 worldPoint, bool heavy)
        {
            AudioClip clip = heavy && DeathSounds.HeavyBoneClip() != null ? DeathSounds.HeavyBoneClip() : DeathSounds.PickBoneClip();
            if (clip == null)
                return;
            try
            {
                GameObject soundObject = new GameObject("RealisticDeaths Crack");
                soundObject.transform.SetParent(part.transform, false);
                soundObject.transform.position = worldPoint;
                AudioSource source = soundObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.dopplerLevel = 0f;
                source.minDistance = 1.5f;
                source.outputAudioMixerGroup = ThunderRoadSettings.GetAudioMixerGroup(AudioMixerName.Effect);
                source.clip = clip;
                source.volume = CrackVolume;
                source.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
                source.Play();
                // Lower pitch plays longer, so the lifetime is the clip length divided by pitch,
                // plus a margin. For example, a 1 s clip at pitch 0.92 lives about 1.29 s.
                GameObject.Destroy(soundObject, clip.length / source.pitch + 0.2f);
            }
            catch (Exception error)
            {
                ModLogger.LogError("crack", error);
            }
        }

        // Left and right limbs occupy separate bytes, breaking the left forearm cannot pose as the right forearm.
        private static int Mask(Phase zone, int side) => 1 << (int)zone + ((int)zone >= 6 ? 0 : side * 8);

        /// <summary>
        /// Checks only the three zones that TryResolveZone assigns to foot parts, on the given
        /// side.
        /// </summary>
        internal static bool HasAnyLimbBreak(Creature creature, int side) =>
            HasBreak(creature, Phase.MiddleAlt, side) || HasBreak(creature, Phase.End, side) || HasBreak(creature, Phase.EndAlt, side);

        /// <summary>
        /// Side defaults to 0, which is the only side that zones valued 6 and up use. A null or
        /// unknown creature reports no break.
        /// </summary>
        internal static bool HasBreak(Creature creature, Phase part, int side = 0) =>
            creature != null && breaks.TryGetValue(creature, out int mask) && (mask & Mask(part, side)) != 0;

        /// <summary>
        /// Sided zones get "left" or "right" glued directly to the lowercase zone name, with no
        /// separator. Zones valued 6 and up have no side prefix.
        /// </summary>
        private static string BoneName(Phase part, int side)
        {
            if ((int)part < 6)
                return (side == 0 ? "left" : "right") + part.ToString().ToLowerInvariant();
            return part.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Lists broken bones comma-separated, or "none". Side 1 skips zones valued 6 and up, so
        /// each of those is listed only once.
        /// </summary>
        internal static string DescribeBreaks(Creature creature)
        {
            if (creature == null || !breaks.TryGetValue(creature, out int mask) || mask == 0)
                return "none";
            string names = "";
            for (int side = 0; side < 2; side++)
                for (Phase part = Phase.Start; (int)part <= 7; part++)
                    if (side != 1 || (int)part < 6)
                        if ((mask & Mask(part, side)) != 0)
                            names += (names.Length > 0 ? "," : "") + BoneName(part, side);
            return names;
        }

        /// <summary>
        /// Searches for an exact BoneName match. For unsided zones side 0 matches first, which is
        /// the side their bit uses. An unknown name returns false.
        /// </summary>
        internal static bool HasBreakNamed(Creature creature, string name)
        {
            for (int side = 0; side < 2; side++)
                for (Phase part = Phase.Start; (int)part <= 7; part++)
                    if (BoneName(part, side) == name)
                        return HasBreak(creature, part, side);
            return false;
        }

        /// <summary>
        /// Clears the creature's breaks and undoes its jaw shift. The item length cache and
        /// breakCount are left as they are.
        /// </summary>
        internal static void ForgetCreature(Creature creature)
        {
            breaks.Remove(creature);
            RestoreSkull(creature);
        }

        internal static void ResetAll()
        {
            breaks.Clear();
            lengthScaleCache.Clear();
            // The keys are copied first because RestoreSkull removes entries from jawTurns, and
            // removing them while enumerating the dictionary directly would throw.
            foreach (Creature creature in new List<Creature>(jawTurns.Keys))
                RestoreSkull(creature);
        }

        /// <summary>
        /// Divides every zone threshold in rollEnergy. Raising it makes all breaks easier.
        /// </summary>
        internal static float ImpulseScale = 1f;
        internal static float HeadBreakDivisor = 2.2f;
        internal static float ReserveRatio = 0.25f;
        internal static float JawShiftAmount = 16f;
        internal static float HeadSideTolerance = 0.035f;
        internal static float HeadSideHeightTolerance = 0.03f;
        internal static float CrackVolume = 1f;
        internal static float FallbackImpulse = 2.6f;
        internal static float UnarmedSpeedCap = 11f;
        internal static float HeldSpeedCapScale = 26f;
        internal static float MassExponent = 0.3f;
        internal static float MassWeight = 0.06f;
        internal static float MaxMassFactor = 1.4f;
        internal static float MaxMassCap = 20f;
        internal static float NoHandlerMass = 2f;
        /// <summary>
        /// Smaller values make the step from unlikely to likely around the threshold sharper.
        /// </summary>
        internal static float ProbabilitySteepness = 0.45f;
        internal static float BoundsScale = 0.25f;

        /// <summary>
        /// Break energy per zone, indexed by the zone's integer value, so its eight entries must
        /// follow the enum order.
        /// </summary>
        private static readonly float[] rollEnergy = { 10f, 18f, 45f, 36f, 70f, 120f, 130f, 150f };
        /// <summary>
        /// The limb mass that recoils with the blow, indexed the same way. A zero entry means the
        /// zone is always treated as braced.
        /// </summary>
        private static readonly float[] protectiveMass = { 0.45f, 1.65f, 3.75f, 0f, 15f, 30f, 4.5f, 25f };

        /// <summary>
        /// Bitmask of broken bones per creature. The bit for a zone is its value plus 8 on side 1,
        /// so a zone valued 2 on side 1 sets bit 10.
        /// </summary>
        private static readonly Dictionary<Creature, int> breaks = new Dictionary<Creature, int>();
        private static readonly Dictionary<Creature, Vector3> jawTurns = new Dictionary<Creature, Vector3>();
        /// <summary>
        /// Keyed by item and kept until ResetAll.
        /// </summary>
        private static readonly Dictionary<Item, float> lengthScaleCache = new Dictionary<Item, float>();
    }
}
