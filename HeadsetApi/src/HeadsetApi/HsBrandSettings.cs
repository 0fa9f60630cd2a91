/*
 * Decides whether a pair of provider identifiers is compatible when any one of these holds: the
 * global AllAllowed override is set, both values are 0xff, or both equal the fixed constants.
 */
namespace HeadsetApi
{
    internal static class HsBrandSettings
    {
        public static bool AllAllowed = false;

        private const uint MmiProvider = 189;
        private const uint SysProvider = 81;

        public static bool IsCompatible(uint mmiProvider, uint sysProvider)
        {
            return AllAllowed || (mmiProvider == 0xff && sysProvider == 0xff) || (MmiProvider == mmiProvider && SysProvider == sysProvider);
        }
    }
}
