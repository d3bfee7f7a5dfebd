using System.Collections.Generic;
using UnityEngine;

namespace DeathCore
{
	// Grows registered decals toward their full size each frame.
	internal static class DecalFadeManager
	{
		internal static float DecalSizeFactor = 0.45f;

		internal static float GrowSpeed = 2.5f;

		private static readonly List<ShrinkingDecal> decals = new List<ShrinkingDecal>();

		internal static void Register(ShrinkingDecal decal)
		{
			if (!decals.Contains(decal))
			{
				decals.Add(decal);
			}
		}

		internal static void UpdateAll()
		{
			// Frame-rate independent easing: at GrowSpeed 2.5 about 92% of the gap closes per
			// second.
			float step = 1f - Mathf.Exp(-Time.deltaTime * GrowSpeed);
			for (int i = decals.Count - 1; i >= 0; i--)
			{
				if (!decals[i].UpdateGrowth(step))
				{
					decals.RemoveAt(i);
				}
			}
		}

		internal static void ClearAll()
		{
			decals.Clear();
		}
	}
}
