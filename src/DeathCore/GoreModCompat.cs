namespace DeathCore
{
    internal static class GoreModCompat
    {
        /// <summary>
        /// Keeps this mod's options in step with a gore mod loaded beside it. No such mod's
        /// options are known to these sources, so there is nothing to apply; Throes calls this
        /// every frame outside any try, so it must stay cheap and never throw.
        /// </summary>
        internal static void ApplyModOptions()
        {
        }
    }
}
