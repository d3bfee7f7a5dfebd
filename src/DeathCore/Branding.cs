namespace DeathCore
{
    /// <summary>
    /// The brand shown in the About row and reported at load. Its text is hidden in the original
    /// build and its encoded data is not part of these sources, so it is not recreated here: the
    /// name decodes to an empty text and the brand line is empty.
    /// </summary>
    internal static class Branding
    {
        static bool reported;

        internal static string DecodeXorName()
        {
            return string.Empty;
        }

        internal static string GetBrandLine()
        {
            return DecodeXorName();
        }

        internal static void ReportBranding()
        {
            // Reported once per load of the game, however often the script loads.
            if (reported) return;
            reported = true;
            ModLogger.LogDebug("brand " + GetBrandLine());
        }
    }
}
