// Stand-in for the game (ThunderRoad): the event hub the game raises and mods listen to.
namespace ThunderRoad
{
    public enum EventTime { OnStart, OnEnd }

    public class LevelData
    {
        public enum Mode { Default }
    }

    public static class EventManager
    {
        public delegate void CreatureKillEvent(Creature creature, Player player, CollisionInstance collisionInstance, EventTime eventTime);
        public delegate void CreatureHitEvent(Creature creature, CollisionInstance collisionInstance, EventTime eventTime);
        public delegate void CreatureDespawnedEvent(Creature creature, EventTime eventTime);
        public delegate void LevelLoadEvent(LevelData levelData, LevelData.Mode mode, EventTime eventTime);
        public delegate void RagdollSlicedEvent(RagdollPart ragdollPart, EventTime eventTime);

        public static event CreatureKillEvent onCreatureKill;
        public static event CreatureHitEvent onCreatureHit;
        public static event CreatureDespawnedEvent onCreatureDespawn;
        public static event LevelLoadEvent onLevelUnload;
        public static event RagdollSlicedEvent onRagdollSliced;

        public static void InvokeCreatureKill(Creature creature, Player player, CollisionInstance collision, EventTime time) => onCreatureKill?.Invoke(creature, player, collision, time);
        public static void InvokeCreatureHit(Creature creature, CollisionInstance collision, EventTime time) => onCreatureHit?.Invoke(creature, collision, time);
        public static void InvokeCreatureDespawn(Creature creature, EventTime time) => onCreatureDespawn?.Invoke(creature, time);
        public static void InvokeLevelUnload(LevelData level, LevelData.Mode mode, EventTime time) => onLevelUnload?.Invoke(level, mode, time);
        public static void InvokeRagdollSliced(RagdollPart part, EventTime time) => onRagdollSliced?.Invoke(part, time);
    }
}
