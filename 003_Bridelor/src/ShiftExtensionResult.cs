/*
 * Holds one titration recommendation together with its dilution factors, concentration, transition
 * and dispense volume limits, and related fluids, with two computed flags that classify the
 * recommendation.
 */
using System.Diagnostics;

namespace Bridelor
{
    [DebuggerDisplay("{Recommend} {Name}")]
    public class ShiftExtensionResult
    {
        public Titration.Recommendation Recommend;
        public int DilutionFactorFromMainTitrator;
        public int DilutionFactorFromRoot;
        public double Concentration;
        public double RndExtPreferredTransitionVolume;
        public double RndExtMustTransitionBelowVolume;
        public double RndExtCannotTransitionAboveVolume;
        public string Name;
        public Fluid ExistingShiftExtensionFluid;
        public bool IsShiftOrExtend
            => Recommend == Titration.Recommendation.Shift || Recommend == Titration.Recommendation.Extension;
        /// <summary>
        /// True only for a Shift or Extension with no ExistingShiftExtensionFluid; a Shift that
        /// already has a fluid gives false.
        /// </summary>
        public bool IsNewShiftOrExtend => IsShiftOrExtend && ExistingShiftExtensionFluid is null;
        public bool SingleValue;
        public Fluid MainTitrator;
        public Fluid RootFluid;
        public int MinFactorFromRoot;
        public int MaxFactorFromRoot;
        public double MaxDispenseVol;
        public double MinDispenseVol;
        public double HighVolume;
        public double LowVolume;

        /// <summary>
        /// The copy carries only MainTitrator and the four volume bounds; every other field keeps
        /// its default, and the same MainTitrator reference is shared.
        /// </summary>
        public ShiftExtensionResult CopyForSplitCheck()
        {
            var result = new ShiftExtensionResult();
            result.MainTitrator = MainTitrator;
            result.MinDispenseVol = MinDispenseVol;
            result.MaxDispenseVol = MaxDispenseVol;
            result.LowVolume = LowVolume;
            result.HighVolume = HighVolume;
            return result;
        }
    }
}
