// Stand-in for the game (ThunderRoad): the player, its controls and spell casters.
using UnityEngine;

namespace ThunderRoad
{
    public class Player
    {
        public static Player local;
        public Creature creature;

        // The player's body: a creature named "Player" holding a sword in the right hand.
        public static Player Spawn(Vector3 position, float yawDegrees = 0f)
        {
            Creature body = Creature.Spawn("Player", false, position, yawDegrees, true, 100f);
            body.isPlayer = true;
            local = new Player { creature = body };
            return local;
        }
    }

    public class PlayerControl
    {
        public class Hand { }
    }

    public class SpellCaster
    {
        public Mana mana;
    }

    public class Mana
    {
        public Creature creature;
    }
}
