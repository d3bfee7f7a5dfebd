/*
 * Works out which organ a straight path into a creature's torso crosses. It builds an anatomical
 * frame from the ragdoll's torso and neck colliders, then samples points along the path.
 * TraceOrgan creates a BodySpace and steps along the path, calling ProbeOrgan at each sample.
 * ProbeOrgan turns the world point into scaled local units using raycasts against the collected
 * colliders, and ClassifyPoint sorts those units into heart, vessel, lung, belly or wall regions.
 * Create must finish before any probe, because every conversion reads the origin, axes and scales
 * it sets.
 */
using System.Collections.Generic;
using UnityEngine;
using ThunderRoad;
using RealisticDeaths;

namespace DeathCore
{
    internal static class OrganHitTester
    {
        /// <summary>
        /// A male exactly 175.6 cm tall gets a scale of 100, so one world metre becomes 100 local
        /// units; other heights are stretched or shrunk toward this reference.
        /// </summary>
        private const float MaleReferenceHeightCm = 175.6f;
        private const float FemaleReferenceHeightCm = 162.9f;
        /// <summary>
        /// Create scales the body so that its measured front-to-back thickness at the calibration
        /// point maps to this many local units.
        /// </summary>
        private const float CalibrationDepthCm = 25.4f;
        /// <summary>
        /// Local z of the heart's middle plane; IsInHeart measures the heart's thickness on either
        /// side of it.
        /// </summary>
        private const float TorsoBaseGroundCm = 7.25f;
        private const float TorsoHalfDepthCm = 4.25f;
        /// <summary>
        /// Distance inside the heart outline over which the heart tapers from full thickness down
        /// to nothing.
        /// </summary>
        private const float HeartRimWidthCm = 3.8f;
        /// <summary>
        /// Used both as the front wall's thickness in z and as the across half-axis of the upper
        /// lung ellipse.
        /// </summary>
        private const float TorsoHalfThicknessCm = 3.5f;
        /// <summary>
        /// Thickness of the back wall, measured in z from the body's depth.
        /// </summary>
        private const float TailLateralRunOffCm = 4.5f;
        private const float TailMarginCm = 3f;
        private const float VesselHalfWidthCm = 1f;

        /// <summary>How much an organ counts when several are crossed along one path.</summary>
        internal static int OrganPriority(Organ organ)
        {
            // Heart and Vessel tie at 4. TraceOrgan replaces its best organ only on a strictly
            // higher priority, so on a tie the one met first along the path is kept.
            switch (organ)
            {
                case Organ.Heart:
                case Organ.Vessel:
                    return 4;
                case Organ.Lung:
                    return 3;
                case Organ.Belly:
                    return 2;
                case Organ.Wall:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Steps along a path into the creature and returns the most important organ it crosses,
        /// with a description of the entry, tip and hit points.
        /// </summary>
        internal static Organ TraceOrgan(Creature creature, Vector3 start, Vector3 direction, float length, out string details)
        {
            // The details string stays empty on either early return below.
            details = "";
            BodySpace space = BodySpace.Create(creature);
            // A null space means the ragdoll lacks the head, neck and torso chain or usable
            // colliders. A near-zero direction cannot be normalised.
            if (space == null || direction.sqrMagnitude < 0.0001f)
            {
                return Organ.None;
            }
            direction.Normalize();
            Organ best = Organ.None;
            Vector3 entry = Vector3.zero;
            Vector3 tip = Vector3.zero;
            Vector3 bestAt = Vector3.zero;
            // A 0.1 m path with 0.005 m steps gives 20 steps and 21 samples, including both ends.
            // Min clamps the last sample to the path's end when the length is not a whole number
            // of steps. A zero length still takes two samples at the start.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / SampleStep));
            for (int step = 0; step <= steps; step++)
            {
                Vector3 point = start + direction * Mathf.Min(length, step * SampleStep);
                Vector3 local;
                // Each probe casts several rays against every collected collider, so shorter steps
                // cost proportionally more.
                Organ organ = space.ProbeOrgan(point, out local);
                if (step == 0)
                {
                    // The entry is the first sample even when it lies outside the body, where
                    // local z is -1.
                    entry = local;
                }
                tip = local;
                if (OrganPriority(organ) > OrganPriority(best))
                {
                    best = organ;
                    bestAt = local;
                }
            }
            // Points are shown in local units. The depth field is the path length converted from
            // metres to centimetres, not the local z.
            details = "organ=" + best.ToString() + " entry=" + FormatPoint(entry) + " tip=" + FormatPoint(tip) + " at=" + FormatPoint(bestAt) + " depth=" + (length * 100f).ToString("0.0") + "cm";
            return best;
        }

        private static string FormatPoint(Vector3 point)
        {
            return "(" + point.x.ToString("0.0") + "," + point.y.ToString("0.0") + "," + point.z.ToString("0.0") + ")";
        }

        /// <summary>The organ at a point in anatomical coordinates, given the body's depth and half-width there.</summary>
        internal static Organ ClassifyPoint(Vector3 local, float depth, float halfWidth)
        {
            // Negative z lies in front of the front surface; z beyond depth lies past the back
            // surface.
            if (local.z < 0f || local.z > depth)
            {
                return Organ.None;
            }
            // The heart is tested before vessels, and both before walls, so they win even where
            // they reach into the wall margins.
            if (IsInHeart(local))
            {
                return Organ.Heart;
            }
            foreach (VesselSegment vessel in Vessels)
            {
                if (DistanceToSegment(local, vessel.Start, vessel.End) <= vessel.Radius)
                {
                    return Organ.Vessel;
                }
            }
            // The wall is the outer band: within 3.5 units of the front, 4.5 of the back, or 3 of
            // either side.
            if (local.z < TorsoHalfThicknessCm || local.z > depth - TailLateralRunOffCm || Mathf.Abs(local.x) > halfWidth - 3f)
            {
                return Organ.Wall;
            }
            float width = Mathf.Abs(local.x);
            if (local.y > -3f)
            {
                // In the upper region the lung is half an ellipse centred at x = ±5, y = -3, with
                // half-axes 3.5 across and 6 up. At x = 5, y = 0 the sum is 0.25, giving Lung; at
                // x = 9, across is about 1.14 and its square alone exceeds 1, giving Wall. The
                // midline strip under 1 unit is always wall.
                float across = (width - 5f) / TorsoHalfThicknessCm;
                float along = (local.y + 3f) / 6f;
                if (across * across + along * along > 1f || width < 1f)
                {
                    return Organ.Wall;
                }
                return Organ.Lung;
            }
            // Between y = -3 and y = -8 the side wall's inner edge moves from 8.5 out to halfWidth
            // - 3. With halfWidth 15 at y = -5.5 the limit is 10.25.
            if (local.y > -8f && width > Mathf.Lerp(8.5f, halfWidth - 3f, (-3f - local.y) / 5f))
            {
                return Organ.Wall;
            }
            // Deepness runs from 0 at the front wall's inner edge to 1 at the back wall's. The Max
            // keeps the divisor at least 1 for very thin bodies.
            float deepness = Mathf.Clamp01((local.z - TorsoHalfThicknessCm) / Mathf.Max(1f, depth - TailLateralRunOffCm - TorsoHalfThicknessCm));
            // The belly's upper limit follows LowerBellyLimit near the front and drifts toward -20
            // with the square of deepness. At width 0 and deepness 0.5 it is -16.55.
            float bellyTop = Mathf.Lerp(LowerBellyLimit(width), -20f, deepness * deepness);
            if (local.y < bellyTop)
            {
                return Organ.Belly;
            }
            // Above that limit a dome can still claim points for the belly; its peak is -12.5 for
            // negative x and -14 for positive x.
            if (local.y < BellyDomeLimit(local.x, local.z, bellyTop, depth))
            {
                return Organ.Belly;
            }
            if (width < 1f)
            {
                return Organ.Wall;
            }
            return Organ.Lung;
        }

        /// <summary>
        /// The limit is -15.4 at the midline and -16 at width 9, then falls to -22 by width 14 and
        /// stays there.
        /// </summary>
        private static float LowerBellyLimit(float width)
        {
            if (width <= 9f)
            {
                return Mathf.Lerp(-15.4f, -16f, width / 9f);
            }
            return Mathf.Lerp(-16f, -22f, Mathf.Clamp01((width - 9f) / 5f));
        }

        private static float BellyDomeLimit(float x, float z, float floor, float depth)
        {
            // The dome is an ellipse in x and z centred at |x| = 7 and 47% of the depth. Its
            // centre returns the peak, and points at a normalised distance of 1 or more return the
            // floor. With depth 25.4 the z half-axis is max(4, 10.16) = 10.16.
            float peak = x < 0f ? -12.5f : -14f;
            float centreDepth = depth * 0.47f;
            float across = (Mathf.Abs(x) - 7f) / 7f;
            float deep = (z - centreDepth) / Mathf.Max(4f, depth * 0.4f);
            return peak - (peak - floor) * Mathf.Clamp01(across * across + deep * deep);
        }

        private static bool IsInHeart(Vector3 local)
        {
            // The heart is tested as a flat outline in x and y, then given a lens-shaped thickness
            // in z. Points at least 3.8 units inside the outline get the full 4.25 half-thickness.
            // At edge 0.5 the half-thickness is 4.25 × 0.866 ≈ 3.68, so z must fall within 7.25 ±
            // 3.68.
            Vector2 flat = new Vector2(local.x, local.y);
            if (!IsInsidePolygon(flat, HeartOutline))
            {
                return false;
            }
            float edge = Mathf.Min(1f, DistanceToOutline(flat, HeartOutline) / HeartRimWidthCm);
            float halfThickness = TorsoHalfDepthCm * Mathf.Sqrt(1f - (1f - edge) * (1f - edge));
            return Mathf.Abs(local.z - TorsoBaseGroundCm) <= halfThickness;
        }

        private static bool IsInsidePolygon(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            // Even-odd crossing test. The first half of the condition guarantees the two y values
            // differ, so the division never divides by zero.
            for (int current = 0, previous = polygon.Length - 1; current < polygon.Length; previous = current++)
            {
                Vector2 here = polygon[current];
                Vector2 before = polygon[previous];
                if (here.y > point.y != before.y > point.y && point.x < (before.x - here.x) * (point.y - here.y) / (before.y - here.y) + here.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static float DistanceToOutline(Vector2 point, Vector2[] polygon)
        {
            float nearest = float.MaxValue;
            for (int current = 0, previous = polygon.Length - 1; current < polygon.Length; previous = current++)
            {
                Vector2 edgeStart = polygon[previous];
                Vector2 edge = polygon[current] - edgeStart;
                // The projection onto each edge is clamped to the edge's ends; the Max guards
                // against edges of zero length.
                float along = Mathf.Clamp01(Vector2.Dot(point - edgeStart, edge) / Mathf.Max(0.0001f, edge.sqrMagnitude));
                nearest = Mathf.Min(nearest, Vector2.Distance(point, edgeStart + edge * along));
            }
            return nearest;
        }

        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            // Same clamped projection in 3D, so each vessel acts as a capsule of the given radius.
            float along = Mathf.Clamp01(Vector3.Dot(point - start, segment) / Mathf.Max(0.0001f, segment.sqrMagnitude));
            return Vector3.Distance(point, start + segment * along);
        }

        /// <summary>
        /// Path sampling interval in world metres, 5 mm.
        /// </summary>
        internal static float SampleStep = 0.005f;
        internal static float SpareStep = 0.08f;
        /// <summary>
        /// Distances in metres below the neck along UpAxis that mark the spine point; Create
        /// multiplies them by the creature's scale.
        /// </summary>
        internal static float MaleSpineOffset = 0.056f;
        internal static float FemaleSpineOffset = 0.065f;
        internal static float MissValue = -1f;

        /// <summary>
        /// Heart outline vertices in local x and y units, in drawing order, as the polygon tests
        /// require.
        /// </summary>
        private static readonly Vector2[] HeartOutline = new Vector2[]
        {
            new Vector2(-2.7f, -7.2f),
            new Vector2(3f, -7f),
            new Vector2(7f, -10.5f),
            new Vector2(8.7f, -14f),
            new Vector2(3f, -15.2f),
            new Vector2(0.5f, -15.4f),
            new Vector2(-2.9f, -13.3f),
            new Vector2(-3.8f, -10.3f)
        };

        /// <summary>
        /// Each entry gives the start x, y and z, the end x, y and z, and the radius, all in local
        /// units.
        /// </summary>
        private static readonly VesselSegment[] Vessels = new VesselSegment[]
        {
            new VesselSegment(0.5f, -8.2f, 7f, -1.5f, -5.1f, 5.5f, 1.5f),
            new VesselSegment(-1.5f, -5.1f, 5.5f, 0f, -2.5f, 6f, 1.4f),
            new VesselSegment(0f, -2.5f, 6f, 2.5f, -5.1f, 11f, 1.4f),
            new VesselSegment(2f, -7.2f, 4.5f, 1f, -7.9f, 8.5f, 1.35f),
            new VesselSegment(-2.5f, -3f, 6f, -2.5f, -7.2f, 6f, 1f)
        };

        /// <summary>
        /// Holds a creature's anatomical frame. Origin is a front-surface point below the neck, the
        /// three axes span the body, and the scales convert world metres into local units along
        /// each axis.
        /// </summary>
        internal sealed class BodySpace
        {
            internal Vector3 Origin;
            internal Vector3 RightAxis;
            internal Vector3 UpAxis;
            internal Vector3 Forward;
            internal float WidthScale;
            internal float HeightScale;
            internal float DepthScale;
            internal static BodySpace Create(Creature creature)
            {
                if (creature == null || creature.ragdoll == null)
                {
                    return null;
                }
                RagdollPart head = creature.ragdoll.headPart;
                RagdollPart neck = head != null ? head.parentPart : null;
                // The torso is found as the head's parent's parent.
                RagdollPart torso = neck != null ? neck.parentPart : null;
                if (torso == null)
                {
                    return null;
                }
                BodySpace space = new BodySpace();
                // Only enabled, non-trigger torso and neck colliders are gathered, so every
                // raycast ignores limbs and the head.
                foreach (RagdollPart part in creature.ragdoll.parts)
                {
                    if (part == null || part.colliderGroup == null)
                    {
                        continue;
                    }
                    if (part.type != RagdollPart.Type.Torso && part.type != RagdollPart.Type.Neck)
                    {
                        continue;
                    }
                    foreach (Collider collider in part.colliderGroup.colliders)
                    {
                        if (collider != null && collider.enabled && !collider.isTrigger)
                        {
                            space.colliders.Add(collider);
                        }
                    }
                }
                if (space.colliders.Count == 0)
                {
                    return null;
                }
                ThunderBehaviour body = torso;
                Vector3 forward = body.transform.forward;
                // Up is the torso transform's negative right axis with its forward component
                // removed. Forward is the transform's forward reversed, and Right is built from
                // the unreversed forward.
                space.UpAxis = Vector3.ProjectOnPlane(-body.transform.right, forward).normalized;
                space.Forward = -forward;
                space.RightAxis = Vector3.Cross(forward, space.UpAxis).normalized;
                bool female = creature.data != null && creature.data.gender == CreatureData.Gender.Female;
                // The height is clamped to at least 1 cm so the next division cannot blow up.
                float heightCm = Mathf.Max(1f, creature.GetHeight() * 100f);
                float scale = (female ? FemaleReferenceHeightCm : MaleReferenceHeightCm) / heightCm * 100f;
                // Females get extra width and height scaling. At a base scale of 100, width
                // becomes about 106.4 and height about 115.7.
                space.WidthScale = female ? scale / 0.94f : scale;
                space.HeightScale = female ? scale / 0.864f : scale;
                float sizeScale = creature.transform.lossyScale.y;
                Vector3 spinePoint = neck.transform.position - space.UpAxis * (female ? FemaleSpineOffset : MaleSpineOffset) * sizeScale;
                // If no surface is hit, the origin falls back to 5 cm, times the creature's scale,
                // along the torso transform's forward, which is opposite Forward.
                space.Origin = space.ProbeSurface(spinePoint) ?? spinePoint + forward * 0.05f * sizeScale;
                // The calibration point lies 2 units right of and 11 units below the origin,
                // converted back to world metres.
                Vector3 depthPoint = space.Origin + space.RightAxis * (2f / space.WidthScale) + space.UpAxis * (-11f / space.HeightScale);
                float depth = space.MeasureDepth(depthPoint);
                // A measured thickness of 0.2 m gives a DepthScale of 127. Thicknesses of 5 cm or
                // less are not trusted, and the base scale is used instead.
                space.DepthScale = depth > 0.05f ? CalibrationDepthCm / depth : scale;
                return space;
            }
            /// <summary>
            /// The first collider the ray meets -- NEAREST, not whichever collider is listed first.
            /// </summary>
            private bool CastNearest(Vector3 origin, Vector3 direction, float distance, out Vector3 hitPoint)
            {
                float nearest = float.MaxValue;
                hitPoint = origin;
                Ray ray = new Ray(origin, direction);
                // Collider.Raycast tests a single collider, so every one is tried and the shortest
                // hit kept.
                foreach (Collider collider in colliders)
                {
                    if (collider != null && collider.Raycast(ray, out RaycastHit hit, distance) && hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        hitPoint = hit.point;
                    }
                }
                return nearest < float.MaxValue;
            }
            /// <summary>The body surface hit by a ray from the point's front, or null when none is hit.</summary>
            private Vector3? ProbeSurface(Vector3 point)
            {
                // The ray starts 0.6 m behind the point against Forward and runs 1.2 m along it,
                // so it finds the front surface within 0.6 m either way.
                if (!CastNearest(point - Forward * 0.6f, Forward, 1.2f, out Vector3 surface))
                {
                    return null;
                }
                return surface;
            }
            /// <summary>The point projected onto the plane through the origin spanned by the two body axes.</summary>
            private Vector3 ProjectToPlane(Vector3 point)
            {
                Vector3 offset = point - Origin;
                return Origin + RightAxis * Vector3.Dot(offset, RightAxis) + UpAxis * Vector3.Dot(offset, UpAxis);
            }
            /// <summary>The body's thickness through a point along the forward axis, in metres.</summary>
            private float MeasureDepth(Vector3 point)
            {
                Vector3? front = ProbeSurface(ProjectToPlane(point));
                if (!front.HasValue)
                {
                    return 0f;
                }
                Vector3 back;
                // The back ray starts 0.8 m past the front along Forward and casts back; its
                // nearest hit is the back surface.
                if (!CastNearest(front.Value + Forward * 0.8f, -Forward, 0.8f, out back))
                {
                    return 0f;
                }
                return Vector3.Dot(back - front.Value, Forward);
            }
            /// <summary>
            /// A point's anatomical position, with the body's depth and half-width at that height.
            /// </summary>
            internal Vector3 ToLocalCoords(Vector3 point, out float depth, out float halfWidth)
            {
                // Zero outputs mean not measured; ProbeOrgan treats a depth of 0 as no organ and
                // swaps a half-width of 0 for 15.
                depth = halfWidth = 0f;
                Vector3 offset = point - Origin;
                float across = Vector3.Dot(offset, RightAxis);
                float along = Vector3.Dot(offset, UpAxis);
                Vector3? front = ProbeSurface(ProjectToPlane(point));
                if (!front.HasValue)
                {
                    // A z of -1 marks a point whose plane position missed the body; ProbeOrgan
                    // then reports None.
                    return new Vector3(across * WidthScale, along * HeightScale, -1f);
                }
                // Positive values lie inside, measured from the front surface along Forward.
                float inside = Vector3.Dot(point - front.Value, Forward);
                if (CastNearest(front.Value + Forward * 0.8f, -Forward, 0.8f, out Vector3 back))
                {
                    depth = Vector3.Dot(back - front.Value, Forward) * DepthScale;
                }
                // Middle sits on the midline at the point's height, halfway through the body, with
                // depth turned back into metres. With a depth of 0 it lands on the front surface.
                Vector3 middle = Origin + UpAxis * along + Forward * (Vector3.Dot(front.Value - Origin, Forward) + depth * 0.5f / DepthScale);
                // Side rays start 0.6 m out on each side and cast inward; both must hit to measure
                // the half-width.
                if (CastNearest(middle + RightAxis * 0.6f, -RightAxis, 0.6f, out Vector3 rightSide) && CastNearest(middle - RightAxis * 0.6f, RightAxis, 0.6f, out Vector3 leftSide))
                {
                    halfWidth = Vector3.Dot(rightSide - leftSide, RightAxis) * 0.5f * WidthScale;
                }
                return new Vector3(across * WidthScale, along * HeightScale, inside * DepthScale);
            }
            /// <summary>The surface point at the given anatomical coordinates, or the plane point when no surface is hit.</summary>
            internal Vector3 FromLocal(float across, float along, out bool found)
            {
                // Undoes the width and height scaling, then drops onto the front surface with the
                // same ray ProbeSurface uses.
                Vector3 planePoint = Origin + RightAxis * (across / WidthScale) + UpAxis * (along / HeightScale);
                Vector3? surface = ProbeSurface(planePoint);
                found = surface.HasValue;
                return surface ?? planePoint;
            }
            /// <summary>What compartment an entry point is in.  The one place that decides it, for every organ.</summary>
            internal Organ ProbeOrgan(Vector3 point, out Vector3 local)
            {
                float depth, halfWidth;
                local = ToLocalCoords(point, out depth, out halfWidth);
                if (local.z < 0f || depth <= 0f)
                {
                    return Organ.None;
                }
                // When the side rays miss, a half-width of 15 units is assumed.
                return ClassifyPoint(local, depth, halfWidth > 0f ? halfWidth : 15f);
            }
            /// <summary>
            /// Filled once in Create and read by every ray cast through CastNearest.
            /// </summary>
            private readonly List<Collider> colliders = new List<Collider>();
        }

        private struct VesselSegment
        {
            public Vector3 Start;
            public Vector3 End;
            public float Radius;
            public VesselSegment(float startX, float startY, float startZ, float endX, float endY, float endZ, float radius)
            {
                Start = new Vector3(startX, startY, startZ);
                End = new Vector3(endX, endY, endZ);
                Radius = radius;
            }
        }
    }
}
