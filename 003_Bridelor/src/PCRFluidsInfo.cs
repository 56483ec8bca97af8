using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Bridelor
{
    /// <summary>
    /// Container for 3 lists (fluids for MM, primers and samples or standards) to manage PCR fluid assignment
    /// </summary>
    public class PCRFluidsInfo
    {
        public enum Lists { MM, Primers, SamplesOrStandards }

        // Check combo boxes in the 3 lists, each of which can contain fluids
        private CheckFluidList MMCheckList;
        private CheckFluidList PrimersCheckList;
        private CheckFluidList SamplesOrStandardsCheckList;

        // Titration objects display protocol volume of each fluid selected in the check lists
        private FixedFluidTitration MMFFT;
        private FixedFluidTitration PrimersFFT;
        private FixedFluidTitration SamplesOrStandardsFFT;


        // Obscures -- separate biggie controls to obscure the lists for MM, primers and samples when no fluid is selected
        private FrameworkElement MMObscure;
        private FrameworkElement PrimersObscure;    
        private FrameworkElement SamplesOrStandardsObscure;

        /// <summary>
        /// Number of MM fluids selected in the list
        /// </summary>
        public int MMCount
        {
            get
            {
                if (MMCheckList != null)
                    return MMCheckList.SelectedFluidsCount;
                return 0;
            }
        }

        /// <summary>
        /// Number of primer fluids selected in the list
        /// </summary>
        public int PrimersCount
        {
            get
            {
                if (PrimersCheckList != null)
                    return PrimersCheckList.SelectedFluidsCount;
                return 0;
            }           
        }

        /// <summary>
        /// Number of sample fluids selected in the list
        /// </summary>
        public int SamplesOrStandardsCount
        {
            get
            {
                if (SamplesOrStandardsCheckList != null)
                    return SamplesOrStandardsCheckList.SelectedFluidsCount;
                return 0;
            }
        }

        public PCRFluidsInfo(CheckFluidList cfl_MM, CheckFluidList cfl_Primers, CheckFluidList cfl_SamplesOrStandards, FixedFluidTitration fft_MM, FixedFluidTitration fft_Primers, FixedFluidTitration fft_SamplesOrStandards, FrameworkElement fe_MM = null, FrameworkElement fe_Primers = null, FrameworkElement fe_SamplesOrStandards = null)
        {
            MMCheckList = cfl_MM;
            PrimersCheckList = cfl_Primers;
            SamplesOrStandardsCheckList = cfl_SamplesOrStandards;
            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
            {
                // MM list only gets fluids that do not use total volume; the other two lists get
                // every fluid.
                if (MMCheckList != null && !f.Calc_UsesTotalVol)     // for MM every fluid with forced volume assignment qualifies
                    MMCheckList.AddToList(f, false);
                if (PrimersCheckList != null)
                    PrimersCheckList.AddToList(f,false);
                if(SamplesOrStandardsCheckList != null)
                    SamplesOrStandardsCheckList.AddToList(f, false);
            }

            MMFFT = fft_MM;
            PrimersFFT = fft_Primers;
            SamplesOrStandardsFFT = fft_SamplesOrStandards;

            MMObscure = fe_MM;
            PrimersObscure = fe_Primers;
            SamplesOrStandardsObscure = fe_SamplesOrStandards;

            // Visuals are set at once so lists with nothing checked start obscured.
            CheckAndUpdateVisuals();
        }

        public void ClearAllLists()
        {
            if (MMCheckList != null)
                MMCheckList.ClearChecks();
            if (PrimersCheckList != null)
                PrimersCheckList.ClearChecks();
            if (SamplesOrStandardsCheckList != null)
                SamplesOrStandardsCheckList.ClearChecks();
        }

        /// <summary>
        /// Call this if the check list selection changes to see if we have at least 1 fluid checked -- and update the UI
        /// </summary>
        public void CheckAndUpdateVisuals()
        {
            if (MMCheckList != null)
                _ChecksAndUpdateVisual(MMFFT, MMCheckList, MMObscure);
            if (PrimersCheckList != null)
                _ChecksAndUpdateVisual(PrimersFFT, PrimersCheckList, PrimersObscure);
            if (SamplesOrStandardsCheckList != null)
                _ChecksAndUpdateVisual(SamplesOrStandardsFFT, SamplesOrStandardsCheckList, SamplesOrStandardsObscure);
        }

        /// <summary>
        /// Performs checking and update visual for one list (MM, primers, samples)
        /// </summary>
        /// <param name="fft"></param>
        /// <param name="cfl"></param>
        /// <param name="obscure"></param>
        private void _ChecksAndUpdateVisual(FixedFluidTitration fft, CheckFluidList cfl, FrameworkElement obscure)
        {
            // With nothing checked the titration keeps its last fluid but is dimmed to 0.4 and the
            // overlay shown.
            var l = cfl.GetSelectedFluids();    // show first fluid selected in fft. If none checked show default fluid but with disabled yellow etc.
            if (l.Count > 0)
            {
                if (fft != null)
                {
                    fft.Fluid = l[0];
                    fft.Opacity = 1.0;
                }
                if (obscure != null)
                    obscure.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (fft != null)
                    fft.Opacity = 0.4;
                if (obscure != null)
                    obscure.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Show all fluids in list, or only checked ones (i.e. after loading from protocol)
        /// </summary>
        /// <param name="list"></param>
        /// <param name="only_checked"></param>
        public void ShowOnlyChecked(Lists list, bool only_checked)
        {
            // Unlike the other methods, this does no null check on the chosen check list.
            switch(list)
            {
                case Lists.MM:                      MMCheckList.ShowOnlyChecked = only_checked;break;
                case Lists.Primers:                 PrimersCheckList.ShowOnlyChecked = only_checked; break;
                case Lists.SamplesOrStandards:      SamplesOrStandardsCheckList.ShowOnlyChecked = only_checked; break;
            }
        }

        /// <summary>
        /// Ignore all fluids but those supplied - if supplied list is empty other fluids disabled
        /// </summary>
        /// <param name="list"></param>
        /// <param name="fluids"></param>
        public void AllowOnlyTheseFluids(Lists list, List<Fluid> fluids)
        {
            switch (list)
            {
                case Lists.MM: MMCheckList.AllowOnlyTheseFluids(fluids); break;
                case Lists.Primers: PrimersCheckList.AllowOnlyTheseFluids(fluids); break;
                case Lists.SamplesOrStandards: SamplesOrStandardsCheckList.AllowOnlyTheseFluids(fluids); break;
            }

            // This ensures the FFT displays the volume of the first element in the list
            CheckAndUpdateVisuals();
        }

        /// <summary>
        /// Called in the Analyze tab to assign fluids to the 3 hardcoded lists depending on fluid PCR actors
        /// </summary>
        public void InitializeForProcotolPCR()
        {
            // Clears old checks first so only fluids with a PCR actor stay selected afterwards.
            ClearAllLists();
            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
            {
                MetaPCRFluid pcr_fluid = Globals.CurrentProtocol.GetExistingPCRFluidMetaData(f);
                if (pcr_fluid != null)
                {
                    // A fluid is selected in the list of its actor and ignored in the other two,
                    // so it appears in only one list.
                    switch (pcr_fluid.Actor)
                    {                        
                        case PCRActors.MM:
                            MMCheckList?.SelectFluid(f);
                            PrimersCheckList?.IgnoreFluid(f, true);
                            SamplesOrStandardsCheckList?.IgnoreFluid(f, true);
                            break;
                        case PCRActors.Primer:
                            PrimersCheckList?.SelectFluid(f);
                            MMCheckList?.IgnoreFluid(f, true);
                            SamplesOrStandardsCheckList?.IgnoreFluid(f, true);
                            break;
                        case PCRActors.Sample:
                            SamplesOrStandardsCheckList?.SelectFluid(f);
                            MMCheckList?.IgnoreFluid(f, true);
                            PrimersCheckList?.IgnoreFluid(f, true);
                            break;
                    }
                }
            }
            // Lists are rebuilt once after all selections and ignores are applied.
            MMCheckList?.RebuildCheckList();
            PrimersCheckList?.RebuildCheckList();
            SamplesOrStandardsCheckList?.RebuildCheckList();
        }
    }
}
