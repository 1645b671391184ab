/*
 * Holds constant version, identifier and display-name strings for the mod.
 */
namespace RunesRedone
{
    internal static class Info
    {
        internal const string VERSION = "1.1.0";
        internal const string GUID = "com.prirabex.runesredone";
        internal const string NAME = "Runes Redone";
    }
}
