using System.Collections;
using UnityEngine;

namespace DeathCore
{
    /// <summary>
    /// The one lasting object that runs the mod's coroutines, since the script itself is not a
    /// MonoBehaviour. It is made again if the game destroyed it.
    /// </summary>
    internal sealed class CoroutineRunner : MonoBehaviour
    {
        static CoroutineRunner instance;

        internal static CoroutineRunner GetOrCreate()
        {
            if (instance == null) instance = new GameObject("RealisticDeaths Coroutines").AddComponent<CoroutineRunner>();
            return instance;
        }

        internal static void StartRoutine(IEnumerator routine)
        {
            if (routine != null) GetOrCreate().StartCoroutine(routine);
        }
    }
}
