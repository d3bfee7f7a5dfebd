/*
 * Makes a decal appear to grow in. Its mesh is scaled down to a fraction of the decal's nominal
 * size, then DecalFadeManager eases it back to full size each frame by calling UpdateGrowth until
 * that returns false. Growth runs only for decals that have no size curve and do have a mesh
 * renderer. Refresh replays the decal at a new size and restarts growth.
 */
using System;
using ThunderRoad;
using UnityEngine;

namespace DeathCore
{
	// A decal that grows in from a smaller size to its full size.
	internal sealed class ShrinkingDecal
	{
		private readonly EffectDecal decal;

		private readonly Vector3 origin;

		private Vector3 baseScale;

		/// <summary>
		/// Visible size in the decal's own units; -1 means no growth is running.
		/// </summary>
		private float currentSize = -1f;

		internal ShrinkingDecal(EffectDecal decal)
		{
			this.decal = decal;
			origin = decal.transform.position;
			// Example: a decal of size 0.2 with DecalSizeFactor 0.45 starts at 0.09, so its mesh
			// shows at 0.45 of its captured scale.
			StartGrowing(decal.size.x * DecalFadeManager.DecalSizeFactor);
		}

		internal bool IsActive()
		{
			if (decal != null)
			{
				return decal.isOutOfPool;
			}
			return false;
		}

		internal Vector3 Position()
		{
			return decal.transform.position;
		}

		internal float Size()
		{
			return decal.size.x;
		}

		internal bool IsOlderThan(float seconds)
		{
			if (!(decal == null))
			{
				return Time.time - decal.playTime > seconds;
			}
			return false;
		}

		// Replays the decal at a new size, growing from the smaller of the old and new sizes.
		internal void Refresh(float size)
		{
			try
			{
				if (decal == null)
				{
					return;
				}
				// Starting from the visible size keeps a decal that is mid-growth from jumping;
				// the Min below keeps growth from starting above the new size, and if the start
				// equals the new size nothing is registered.
				float startSize = ((currentSize > 0f) ? currentSize : decal.size.x);
				decal.size = new Vector3(size, size, Throe.DecalDepth);
				decal.Play();
				StartGrowing(Mathf.Min(startSize, size));
			}
			catch (Exception e)
			{
				ModLogger.LogError("decal", e);
			}
		}

		private void StartGrowing(float from)
		{
			currentSize = -1f;
			if (!decal.useSizeCurve && !(decal.meshRenderer == null))
			{
				baseScale = decal.meshRenderer.transform.localScale;
				currentSize = from;
				Grow();
				if (currentSize < decal.size.x)
				{
					DecalFadeManager.Register(this);
				}
			}
		}

		internal bool UpdateGrowth(float step)
		{
			try
			{
				// Growth ends when it is off, when the decal has gone back to its pool, or when
				// the decal has moved more than 0.01 from where this object was created.
				if (currentSize < 0f || !decal.isOutOfPool || (decal.transform.position - origin).sqrMagnitude > 0.0001f)
				{
					return false;
				}
				float fullSize = decal.size.x;
				currentSize += (fullSize - currentSize) * step;
				// Snaps to full size once within 0.002, because the easing alone only approaches
				// it.
				if (fullSize - currentSize < 0.002f)
				{
					currentSize = fullSize;
				}
				Grow();
				return currentSize < fullSize;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void Grow()
		{
			// Scales the mesh's x and y by current size over nominal size and leaves z as
			// captured; the 0.001 floor avoids a division by zero.
			float scale = currentSize / Mathf.Max(0.001f, decal.size.x);
			decal.meshRenderer.transform.localScale = new Vector3(baseScale.x * scale, baseScale.y * scale, baseScale.z);
		}
	}
}
