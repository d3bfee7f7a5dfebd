// Stand-in for the game (ThunderRoad): reveal stains painted onto creature materials.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ThunderRoad.Reveal
{
    public class RevealData { }

    public class RevealMaterialController { }

    public static class RevealMaskProjection
    {
        public delegate void OnCompleted(float amount);

        public static IEnumerator ProjectAsync(Vector3 position, Vector3 direction, Vector3 up, float depth, float size, Texture mask, Vector4 channel, List<RevealMaterialController> controllers, RevealData data, OnCompleted onCompleted)
        {
            yield return null;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[game] reveal stain size {0:0.##} on {1} materials", size, controllers != null ? controllers.Count : 0));
            onCompleted?.Invoke(channel.x);
        }
    }
}

namespace ThunderRoad
{
    public class RevealDecal
    {
        public Reveal.RevealMaterialController revealMaterialController;
    }
}
