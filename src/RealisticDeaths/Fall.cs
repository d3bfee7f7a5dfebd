/*
 * Declares the Fall enum, whose first member None is its zero and default value.
 */
using ThunderRoad;
using UnityEngine;

namespace RealisticDeaths
{
	internal enum Fall
	{
		None,
		Limb,
		Legs,
		Spine,
		Blood,
		Broken
	}
}
