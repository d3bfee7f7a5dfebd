/*
 * Declares the data kept about a death: an eight-value Phase enum in which each stage has an Alt
 * partner, the DeathInfo struct of hit details, and the Organ and Cause enums it refers to.
 */
using UnityEngine;
using UnityEngine.Events;
using ThunderRoad;

namespace DeathCore
{
	internal enum Phase
	{
		Start = 0,
		StartAlt = 1,
		Middle = 2,
		MiddleAlt = 3,
		End = 4,
		EndAlt = 5,
		Final = 6,
		FinalAlt = 7
	}

	/// <summary>
	/// As a struct it is copied on assignment, and a default instance has CauseOfDeath Body,
	/// AffectedOrgan None, null parts and Description, false flags and zero vectors.
	/// </summary>
	internal struct DeathInfo
	{
		public RealisticDeaths.Cause CauseOfDeath;
		public RagdollPart HitPart;
		public Vector3 HitPoint;
		public Vector3 HitNormal;
		public DamageType DamageKind;
		public bool LeavesStump;
		public RagdollPart CutPart;
		public float ImpactSpeed;
		public bool IsStab;
		public Vector3 StabEntryPoint;
		public Vector3 StabDirection;
		public float StabDepth;
		public bool IsDepthMeasured;
		public RealisticDeaths.Organ AffectedOrgan;
		public string Description;
	}
}

namespace RealisticDeaths
{
	internal enum Organ
	{
		None,
		Wall,
		Heart,
		Vessel,
		Lung,
		Belly
	}

	internal enum Cause
	{
		Body,
		Limb,
		Gut,
		Shock,
		Burn,
		Strangle,
		Lung,
		Skull,
		Throat,
		Spine,
		Heart,
		Brain,
		Severed
	}
}
