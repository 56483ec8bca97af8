// Stand-in for the dispenser maker's device SDK (namespace HPD, static class Common): not the SDK
// itself, which is the maker's and is not to be had. It holds only the members that the programs
// call. GetTier reads the USB access key: this stand-in has no key, so it always answers the
// lowest tier. Only a test's own call (SetTierForTest, internal to the test assemblies) changes that.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("configurator.Tests")]
[assembly: InternalsVisibleTo("Bridelor.Tests")]

namespace HPD
{
    public static class Common
    {
        public enum Tier
        {
            NoKey,
            Tier2,
            Tier3,
            TIER_HP,
            TIER_SERVICE,
            TIER_BETA
        }

        private static Tier tier = Tier.NoKey;

        public static Tier GetTier()
        {
            return tier;
        }

        internal static void SetTierForTest(Tier testTier)
        {
            tier = testTier;
        }

        /// <summary>
        /// The name of a nozzle from its number, as the device labels it.
        /// </summary>
        public static string NozzleInt2Str(int nozzle)
        {
            return nozzle.ToString();
        }
    }
}
