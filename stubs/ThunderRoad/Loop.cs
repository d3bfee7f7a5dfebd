// Stand-in for the game (ThunderRoad): the game loop that runs mod scripts every frame, and level unload.
// After the scripts' fixed step, creatures move: the stand-in's plain approximation of the game's physics and AI.
using System;
using UnityEngine;

namespace ThunderRoad
{
    public static class GameLoop
    {
        public static LevelData level = new LevelData();

        public static void Frame()
        {
            EngineLoop.Step(FixedUpdate, Update, LateUpdate);
        }

        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / EngineLoop.FrameTime - 1e-3));
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void UnloadLevel()
        {
            EventManager.InvokeLevelUnload(level, LevelData.Mode.Default, EventTime.OnStart);
            EventManager.InvokeLevelUnload(level, LevelData.Mode.Default, EventTime.OnEnd);
            Debug.Log("[game] level unloaded");
        }

        static void FixedUpdate()
        {
            foreach (ThunderScript script in ModManager.scripts.ToArray()) script.ScriptFixedUpdate();
            Creature.MoveAll(Time.fixedDeltaTime);
        }

        static void Update()
        {
            Catalog.UpdateLoads();
            EffectInstance.UpdateLifetimes();
            foreach (ThunderScript script in ModManager.scripts.ToArray()) script.ScriptUpdate();
        }

        static void LateUpdate()
        {
            foreach (ThunderScript script in ModManager.scripts.ToArray()) script.ScriptLateUpdate();
        }
    }
}
