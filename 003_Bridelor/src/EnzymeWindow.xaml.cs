/*
 * Runs a six-page wizard that picks enzyme, substrate and inhibitor fluids, decides which are
 * titrated (varied) and which are held fixed, collects their volume and concentration settings
 * from embedded panels, and lays the resulting combinations out as wells on plates. SelectPage
 * drives each page: FluidsCheck builds AllSelectedFluids, TypeCheck numbers each fluid within the
 * titrated or fixed group, and RefreshTitrationAndFixedResults reads the panels into Results in
 * that same order. SummaryContinued then turns Results and InhibitorResults into value lists,
 * which DoLayout combines into a map from plate, row and column to well contents. All inhibitors
 * go through the first inhibitor's control and share one panel; they are split out per fluid only
 * in ShiftExtensionCheck and the layout. Each page relies on counts and indexes left by the pages
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

// *** LOG: Dispenser -- Enzyme Profile Wizard

namespace Bridelor
{
	public partial class EnzymeWindow : WizardWindow
	{
		/// <summary>
		/// Assigns page numbers, hands the named XAML elements to the base wizard, refreshes the
		/// plate list and fills the three fluid lists.
		/// </summary>
		public EnzymeWindow()
		{
			InitializeComponent();
			this.LayoutRoot.DataContext = this;

			// SelectPage compares Page against these numbers; PlatePage and SummaryPage are base
			// fields, the others are declared here.
			WizardID = "EnzymeProfile";
			PlatePage = 0;
			EnzFluidsPage = 1;
			EnzTypePage = 2;
			TitrationPage = 3;
			EnzLayoutPage = 4;
			SummaryPage = 5;

			this.Chevrons = ChevronsSP;
			this.Pages = PagesG;
			this.SelectorPlateGrid = this.SelectorPlateG;
			this.NextOrFinish = NextBtn;
			this.PlateGrid = this.PlateG;
			this.PlateNav = PlateNavSP;
			this.PrevPlate = PrevPlateB;
			this.PlateLabel = PlateLabelTB;
			this.NextPlate = NextPlateB;
			this.SummaryPanel = Summary_E;
			this.SummaryPrompt = SummaryTB;
			this.AssayVolumeTB = AssayVolumeTB_E;
			this.DMSOLimitTB = DMSOLimitTB_E;
			this.ObscureGrid = ObscureGrid_E;
			this.BackfillAndRandomize = BackAndRand_E;
			this.DontCrossExcludedCB = DontCrossExcludedCB_E;

			// Rebuilds the valid plate list for all plate kinds and keeps the shared static list.
			WellPlate.RebuildValidWellPlates("All");
			WellPlates = WellPlate.WellPlates;

			// Set up the Enzyme, Substrate, and Inhibitor fluid lists
			foreach (Fluid f in Globals.CurrentProtocol.Fluids)
			{
				// Every protocol fluid is offered in all three lists; FluidsCheck later hides from
				// each list the fluids already chosen in the other two.
				TheCheckEnzymeList.AddToList(f, false);
				TheCheckSubstrateList.AddToList(f, false);
				TheCheckInhibitorList.AddToList(f, false);
			}

			// Takes the initial selections so these lists are not null before FluidsCheck first
			// runs.
			List_SelectedEnzymes = TheCheckEnzymeList.GetSelectedFluids();
			List_SelectedSubstrates = TheCheckSubstrateList.GetSelectedFluids();
			List_SelectedInhibitors = TheCheckInhibitorList.GetSelectedFluids();

			// Indexed by FluidPlus.TitratedOrFixedIdx, so at most two titrated and four fixed
			// fluids get a panel; TypeCheck keeps the titrated count at two or fewer.
			TitrationWizardPanels = new List<WizardTitration>() { Titration0, Titration1 };
			FixedWizardPanels = new List<FixedFluidTitration>() { Fixed0, Fixed1, Fixed2, Fixed3 };
		}

		/// <summary>
		/// Role of a selected fluid; Undefined is the type of the blank FluidPlus returned when a
		/// lookup misses.
		/// </summary>
		enum EnzTypes { Undefined, Enzyme, Substrate, Inhibitor };

		/// <summary>
		/// Number of fluids that received a titrated or fixed index, which is also the number of
		/// entries RefreshTitrationAndFixedResults puts in Results.
		/// </summary>
		int TitratedAndFixedCount { get { return (TitratedCount + FixedCount); } }
		/// <summary>
		/// Localized role label; any type other than Enzyme or Substrate, Undefined included, falls
		/// to the inhibitor strings, plural when PluralInhibitors is set.
		/// </summary>
		string TypeString(EnzTypes type, bool PluralInhibitors = false)
		{
			return UILocalization.GetString(type == EnzTypes.Enzyme ? "S.Enz.Enzyme" :
				(type == EnzTypes.Substrate ? "S.Enz.Substrate" :
					(PluralInhibitors ? "S.Enz.Inhibitors" : "S.Enz.Inhibitor")), false);
		}

		/// <summary>
		/// Set by TypeCheck to true when more than one fluid is titrated; a dependency property so
		/// the XAML, whose data context is this window, can bind to it.
		/// </summary>
		public static readonly DependencyProperty DisableUncheckedProperty = DependencyProperty.Register
			("DisableUnchecked", typeof(bool), typeof(EnzymeWindow));
		bool DisableUnchecked { get { return (bool)GetValue(DisableUncheckedProperty); } set { SetValue(DisableUncheckedProperty, value); } }

		/// <summary>
		/// True when more than one inhibitor is selected; the inhibitors then share one titration
		/// or fixed panel and are labeled in the plural.
		/// </summary>
		public static readonly DependencyProperty MultiInhibitorProperty = DependencyProperty.Register
			("MultiInhibitor", typeof(bool), typeof(EnzymeWindow));
		bool MultiInhibitor { get { return (bool)GetValue(MultiInhibitorProperty); } set { SetValue(MultiInhibitorProperty, value); } }

		/// <summary>
		/// True when two fluids are titrated; DoLayout then crosses the two value lists as columns
		/// by rows.
		/// </summary>
		public static readonly DependencyProperty MultiTitrationProperty = DependencyProperty.Register
			("MultiTitration", typeof(bool), typeof(EnzymeWindow));
		bool MultiTitration { get { return (bool)GetValue(MultiTitrationProperty); } set { SetValue(MultiTitrationProperty, value); } }

		// EnzNoFixed
		public static readonly DependencyProperty EnzNoFixedProperty =
			DependencyProperty.Register("EnzNoFixed", typeof(bool), typeof(EnzymeWindow), new PropertyMetadata(true));
		/// <summary>
		/// Defaults to true; TypeCheck sets it true only when one or two fluids are titrated,
		/// AssayVolume is not positive and every fixed fluid uses total volume in its calculation.
		/// </summary>
		public bool EnzNoFixed { get { return (bool)GetValue(EnzNoFixedProperty); } set { SetValue(EnzNoFixedProperty, value); } }

		// Variables

		[DebuggerDisplay("{Fluid.Name} {Type} Titrated={IsTitrated}")]
		class FluidPlus
		{
			/// <summary>
			/// Pairs a selected fluid with its role, its position in its own selection list and its
			/// position within the titrated or fixed group; TypeCheck rewrites IsTitrated and
			/// TitratedOrFixedIdx on every run.
			/// </summary>
			public Fluid Fluid;
			public EnzTypes Type;
			public bool IsTitrated;
			/// <summary>
			/// Derived, so a fluid with no index (TitratedOrFixedIdx -1) still reports fixed;
			/// callers also test the index before using it.
			/// </summary>
			public bool IsFixed { get { return !IsTitrated; } }
			public FluidPlus() { }
			public FluidPlus(Fluid Fluid, EnzTypes Type, int TypeIdx) { this.Fluid = Fluid; this.Type = Type; this.TypeIdx = TypeIdx; }
			public int TypeIdx = -1;	// Idx within the Enz/Sub/Inh lists
			public int TitratedOrFixedIdx = -1;		// Idx within the either Titrated or Fixed list, so we can store the results in the Results variable
		}

		/// <summary>
		/// Checked fluids per list, refreshed by FluidsCheck and read by the type page, the
		/// titration page, the shift check and LogGxP.
		/// </summary>
		List<Fluid> List_SelectedEnzymes, List_SelectedSubstrates, List_SelectedInhibitors;

		/// <summary>
		/// FluidsCheck rebuilds this in the order enzymes, substrates, inhibitors. Results skips
		/// fluids without an index, and only trailing inhibitors lack one, so Results lines up with
		/// this list by position.
		/// </summary>
		List<FluidPlus> AllSelectedFluids = new List<FluidPlus>();
		/// <summary>
		/// Type-page controls bound to fluids, in setup order; DimensionChanged and UpdateDimension
		/// treat the first titrated control here as the first titration.
		/// </summary>
		List<FluidFixedOrTitrate> FFOTActiveControlList = new List<FluidFixedOrTitrate>();

		// List of all the selected fluids—results from Enzyme titration page(s) and any Fixed Fluid pages
		List<TitrationPanelResults> Results = new List<TitrationPanelResults>();
		// Separately keep track of Inhibitor results, results added from processing them 
		int ResultsInhibitorIdx = -1;
		// ...and the list to hold the resulting stock volumes and concentrations for each inhibitor
		List<TitrationPanelResults> InhibitorResults = new List<TitrationPanelResults>();

		// List of Assay Layouts
		List<List<IDAndValue>> IDValues = new List<List<IDAndValue>>();
		// List of Inhibitor lists, since we lay it out separately
		List<List<IDAndValue>> InhibitorIDValues = new List<List<IDAndValue>>();

		// Layouts for Multi-Titration wells
		enum EnzLayouts { Packed, Titration, Grid };


		#region Wizard Window Virtuals

		/// <summary>
		/// Empty override; this wizard does no extra work at this point.
		/// </summary>
		protected override void DoWhileUndoActive()
		{
		}

		// Pages have been displayed, log them to GxP
		protected override void LogGxP()
		{
			// Build Enzyme Fluid List 
			List<Dictionary<string, object>> enz_fluid_list = new List<Dictionary<string, object>>();
			List<Dictionary<string, object>> sub_fluid_list = new List<Dictionary<string, object>>();
			List<Dictionary<string, object>> inh_fluid_list = new List<Dictionary<string, object>>();

			// Gathers the layout choices, the DMSO split and the inhibitor dispense limits in one
			// dictionary, adds the selected fluids of each role and a snapshot of the whole
			// protocol, and writes them as one completion event.
			Dictionary<string, object> wizard = new Dictionary<string, object>();
			wizard.Add("wizard", "Enzyme");
			wizard.Add("changed_plate_count", NewPlateCount);
			wizard.Add("enzyme_layout", LayoutType.ToString());
			wizard.Add("layout_order", (ByRows ? "rows" : "columns"));
			wizard.Add("allow_multi_per_plate", AllowMultiPerPlate);
			wizard.Add("dmso_limit_per_titration", DMSOLimitPerTitration);
			wizard.Add("inhibitor_min_dispense", InhibitorMinDispense);
			wizard.Add("inhibitor_max_dispense", InhibitorMaxDispense);

			foreach (Fluid fl in List_SelectedEnzymes)
			{
				enz_fluid_list.Add(fl.ToDictionary(false));
			}
			wizard.Add("enzyme_fluids", enz_fluid_list);
			foreach (Fluid fl in List_SelectedSubstrates)
			{
				sub_fluid_list.Add(fl.ToDictionary(false));
			}
			wizard.Add("substrate_fluids", sub_fluid_list);
			foreach (Fluid fl in List_SelectedInhibitors)
			{
				inh_fluid_list.Add(fl.ToDictionary(false));
			}
			wizard.Add("inhibitor_fluids", inh_fluid_list);

			wizard.Add("PROTOCOL", Globals.CurrentProtocol.ToDictionary());
			// record to GxP file
			Event.LogGxP("PROTOCOL", "CREATE", "DATA", "Completed Enzyme Wizard", Event.GxPTypeData("WIZARD", wizard));
		}

		// Release the embedded titration panels
		protected override void DereferenceAndDisconnect()
		{
			// Only the two titration panels are released; the fixed panels get no call here.
			Titration0.DereferenceAndDisconnect();
			Titration1.DereferenceAndDisconnect();
		}

		#endregion

		#region Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Shared load handling lives in the base wizard.
			WindowLoadedHelper();
		}

		// Re-evaluate current page when select checkboxes in the lists
		private void FluidsList_SelectChanged(object sender, CheckFluidList.SelectChangedEventArgs e)
		{
			// Any checkbox change re-runs FluidsCheck, so the counts, the cross-list hiding and
			// the Next button stay current.
			FluidsCheck();
		}

		// Which fluid/panels are titrated vs. fixed
		private void TitrateChanged(object sender, RoutedEventArgs e)
		{
			// Marks that the titrate choices changed, so the next titration page setup resets each
			// panel's log or linear scale.
			TitrationCBChanged = true;
			TypeCheck();
		}

		// Which panels are rows vs. columns when there are 2 Titrations
		bool TitrationCBChanged = false;
		/// <summary>
		/// When true, the first titrated control runs along columns and the second along rows,
		/// instead of rows then columns.
		/// </summary>
		bool RowColReversed = false;
		/// <summary>
		/// Set while TypeCheck assigns GridDimension to the controls, so any DimensionChanged
		/// raised during those assignments returns at once. It is static, so every window instance
		/// shares it.
		/// </summary>
		static bool IgnoreDimensionChange = false;
		private void DimensionChanged(object sender, RoutedEventArgs e)
		{
			if (IgnoreDimensionChange) return;

			FluidFixedOrTitrate ffot = e.OriginalSource as FluidFixedOrTitrate;
			if (ffot == null) return;

			// Only the first titrated control in FFOTActiveControlList is examined; AnyTitrated
			// ends true only when that control is the one whose dimension changed.
			bool AnyTitrated = false;
			foreach (FluidFixedOrTitrate ctrl in FFOTActiveControlList)
			{
				if (ctrl.IsTitrated)
				{
					if (ctrl != ffot)
					{
						AnyTitrated = false;
					}
					else
					{
						AnyTitrated = true;
					}
					break;
				}
			}

			bool IsRows = ffot.GridDimension == FluidFixedOrTitrate.GridDimensions.Rows;
			// Example: setting the first titrated control to Columns gives true ^ false, so
			// reversed; setting the second titrated control to Rows gives false ^ true, also
			// reversed. Either way, UpdateDimension then gives the first control Columns and the
			// second Rows.
			RowColReversed = AnyTitrated ^ IsRows;
			TypeCheck();
		}

		// One of the fixed or titration fluids panels has changed
		private void TitrationOrFixed_Changed(object sender, RoutedEventArgs e)
		{
			// Ignored while SelectPage reconfigures the panels, so their change events do not
			// trigger a check partway through setup.
			if (IgnorePanelEvents) return;

			TitrationAndFixedCheck();
		}

		// Between Titration 0 and 1
		void CopyTitration(object sender, RoutedEventArgs e)
		{
			// Passes both titration panels to the base CopyTitration, Titration0 first.
			CopyTitration(Titration0, Titration1);
		}

		#endregion

		/// <summary>
		/// Starts a new plate: the offset goes one past the last plate written, so nothing more
		/// lands on the current plate, and the row and column counters restart at zero.
		/// </summary>
		void _DoNewPlate(bool PackedLayout, ref PlateRegion region, ref int rowidx, ref int colidx)
		{
			PlateOffset = this.LastPlateOffsetUsed + 1;
			LayoutRegion = 0;
			region = NextRegion(!PackedLayout);
			rowidx = colidx = 0;
		}

		#region Page Initialization

		/// <summary>
		/// Page numbers specific to this wizard, assigned in the constructor.
		/// </summary>
		int EnzFluidsPage, EnzTypePage, EnzLayoutPage;

		/// <summary>
		/// Rebuilds AllSelectedFluids from the three checked lists, hides each list's choices from
		/// the other two, and enables Next when enough distinct fluids are chosen.
		/// </summary>
		private void FluidsCheck()
		{
			// The busy flag stops re-entry if changing the lists inside this method raises another
			// selection event.
			if (fluidscheck_busy) return;
			try
			{
				fluidscheck_busy = true;

				// Clearing discards the indexes set by an earlier TypeCheck, so TypeCheck must run
				// again before any titration data is used.
				AllSelectedFluids.Clear();

				// Captures Enz/Sub/Inh -sets so I can tell the lists what not to show as available selections in the other lists
				var ignoreInEnz = new List<Fluid>();
				var ignoreInSub = new List<Fluid>();
				var ignoreInInh = new List<Fluid>();

				// Gather and count
				List_SelectedEnzymes = TheCheckEnzymeList.GetSelectedFluids();
				EnzymeCount = List_SelectedEnzymes.Count;
				// Once more than one enzyme is checked, the list shows only the checked fluids.
				TheCheckEnzymeList.ShowOnlyChecked = (EnzymeCount > 1);
				for (int i = 0; i < EnzymeCount; i++)
				{
					Fluid f = List_SelectedEnzymes[i];
					ignoreInSub.Add(f);
					ignoreInInh.Add(f);
					AllSelectedFluids.Add(new FluidPlus(f, EnzTypes.Enzyme, i));
				}

				List_SelectedSubstrates = TheCheckSubstrateList.GetSelectedFluids();
				SubstrateCount = List_SelectedSubstrates.Count;
				TheCheckSubstrateList.ShowOnlyChecked = (SubstrateCount > 1);
				for (int i = 0; i < SubstrateCount; i++)
				{
					Fluid f = List_SelectedSubstrates[i];
					ignoreInEnz.Add(f);
					ignoreInInh.Add(f);
					AllSelectedFluids.Add(new FluidPlus(f, EnzTypes.Substrate, i));
				}

				List_SelectedInhibitors = TheCheckInhibitorList.GetSelectedFluids();
				InhibitorCount = List_SelectedInhibitors.Count;
				// Inhibitors keep their full list; having more than one sets MultiInhibitor
				// instead.
				MultiInhibitor = (InhibitorCount > 1);
				for (int i = 0; i < InhibitorCount; i++)
				{
					Fluid f = List_SelectedInhibitors[i];
					ignoreInEnz.Add(f);
					ignoreInSub.Add(f);
					AllSelectedFluids.Add(new FluidPlus(f, EnzTypes.Inhibitor, i));
				}

				// So lists can only be chosen in the appropriate list
				TheCheckEnzymeList.IgnoreFluids(ignoreInEnz, true);
				TheCheckSubstrateList.IgnoreFluids(ignoreInSub, true);
				TheCheckInhibitorList.IgnoreFluids(ignoreInInh, true);

				// Combine Inhibitors as one fluid for counting purposes
				int uniqueFluidCount = EnzymeCount + SubstrateCount + (InhibitorCount > 0 ? 1 : 0);
				// Inhibitors count as one fluid. Example: one enzyme and three inhibitors give 1 +
				// 0 + 1 = 2, so Next is enabled unless the inhibitor list reports an error.
				NextBtn.IsEnabled = uniqueFluidCount >= 2 && !TheCheckInhibitorList.HasError;
			}
			finally
			{
				fluidscheck_busy = false;
			}
		}

		/// <summary>
		/// Indexed by FluidPlus.TitratedOrFixedIdx.
		/// </summary>
		List<WizardTitration> TitrationWizardPanels;
		List<FixedFluidTitration> FixedWizardPanels;
		/// <summary>
		/// Set by TypeCheck; the loop there holds TitratedCount to two or fewer.
		/// </summary>
		int TitratedCount, FixedCount;
		/// <summary>
		/// Role counts come from FluidsCheck; DMSOCount and AqueousCount come from TypeCheck, which
		/// counts the inhibitors once as a group.
		/// </summary>
		int EnzymeCount, SubstrateCount, InhibitorCount, DMSOCount, AqueousCount;
		bool IgnorePanelEvents = false;
		/// <summary>
		/// Volume taken by the fixed fluids, from Titration.CalcTotalVolume; it goes to every
		/// panel's SetLimitParams and to the shift and extension checks.
		/// </summary>
		double TotalFixedVolume = 0;

		/// <summary>
		/// Reads the titrate or fix state of each type-page control and numbers the fluids within
		/// the titrated and fixed groups. It enforces the two-titration limit, then derives the
		/// DMSO split, the grid dimensions and whether Next is allowed.
		/// </summary>
		void TypeCheck()
		{
			bool NonVaryingVolFound = false;
			// Repeats until no more than two fluids are titrated; each pass that finds three or
			// more un-titrates one control and recounts from scratch.
			while (true)
			{
				// Clear counting methods
				foreach (FluidPlus fp in AllSelectedFluids)
				{
					fp.IsTitrated = false;
					fp.TitratedOrFixedIdx = -1;
				}
				// Reset first, so fluids without a control, such as every inhibitor after the
				// first, keep index -1.
				TitratedCount = FixedCount = 0;

				// Enzmyes
				if (EnzymeCount > 0) UpdateTitrationCounts(Enz1, ref TitratedCount, ref FixedCount, ref NonVaryingVolFound);
				if (EnzymeCount > 1) UpdateTitrationCounts(Enz2, ref TitratedCount, ref FixedCount, ref NonVaryingVolFound);

				// Substrates
				if (SubstrateCount > 0) UpdateTitrationCounts(Sub1, ref TitratedCount, ref FixedCount, ref NonVaryingVolFound);
				if (SubstrateCount > 1) UpdateTitrationCounts(Sub2, ref TitratedCount, ref FixedCount, ref NonVaryingVolFound);

				// Inhibitors
				bool InhibitTitrated = false;
				// Only the first inhibitor's control is read. With several inhibitors, every
				// inhibitor copies its titrated state, but only the first gets an index, so all of
				// them share one panel and one Results entry.
				if (InhibitorCount > 0) InhibitTitrated = UpdateTitrationCounts(Inh1, ref TitratedCount, ref FixedCount, ref NonVaryingVolFound);
				if (InhibitorCount > 1)
					foreach (FluidPlus fp in AllSelectedFluids)
						if (fp.Type == EnzTypes.Inhibitor) fp.IsTitrated = InhibitTitrated;

				// Set up Fixed and Titration pages
				DisableUnchecked = TitratedCount > 1;
				// Example: enzyme, substrate and a single inhibitor all titrated give 3, so the
				// inhibitor is un-titrated and the next pass counts 2. Controls are dropped in
				// this order: a single inhibitor, the second substrate, the first substrate, the
				// second enzyme, then the first enzyme.
				if (TitratedCount > 2)
				{
					// Force a 2 Titration/fluid limit
					if (InhibitorCount == 1 && Inh1.IsTitrated) Inh1.IsTitrated = false;
					else if (SubstrateCount > 1 && Sub2.IsTitrated) Sub2.IsTitrated = false;
					else if (SubstrateCount > 0 && Sub1.IsTitrated) Sub1.IsTitrated = false;
					else if (EnzymeCount > 1 && Enz2.IsTitrated) Enz2.IsTitrated = false;
					else if (EnzymeCount > 0 && Enz1.IsTitrated) Enz1.IsTitrated = false;
				}
				else break;
			}

			MultiTitration = TitratedCount > 1;

			// The checkbox choice takes effect only with two titrations.
			DontCrossExcluded = ActualDontCrossExcluded && MultiTitration;

			// Inhibitors add at most one to each count, and a fluid with both class flags counts
			// toward both.
			DMSOCount = AqueousCount = 0;
			bool InhEnsured = false;
			foreach (FluidPlus fp in AllSelectedFluids)
			{
				if (fp.Type == EnzTypes.Inhibitor)
				{
					if (!InhEnsured)
					{
						InhEnsured = true;
						// Ensure that Inhibitors are counted only once
						bool IsDMSO = false;
						bool IsAqueous = false;
						foreach (Fluid f in List_SelectedInhibitors)
						{
							if (f.IsDMSOClass) IsDMSO = true;
							if (f.IsAqueousClass) IsAqueous = true;
						}
						if (IsDMSO) DMSOCount++;
						if (IsAqueous) AqueousCount++;
					}
				}
				else
				{
					if (fp.Fluid.IsDMSOClass) DMSOCount++;
					if (fp.Fluid.IsAqueousClass) AqueousCount++;
				}
			}
			// Example: a DMSO limit of 1 split over two DMSO-class fluids gives 0.5 per titration.
			DMSOLimitPerTitration = DMSOLimit / Utils.EnforceMinimum(DMSOCount, 1);

			int ContCount = 0;
			try
			{
				// ContCount counts the titrated controls seen, so the first gets one dimension and
				// the second gets the other.
				IgnoreDimensionChange = true;
				foreach (FluidFixedOrTitrate ctrl in FFOTActiveControlList) UpdateDimension(ctrl, ref ContCount);
			}
			finally
			{
				IgnoreDimensionChange = false;
			}
			// Next is allowed only with one or two titrated fluids; with none, the wizard cannot
			// advance.
			bool TitrateNoFixed = (TitratedCount > 0 && TitratedCount < 3);
			bool AssayVolVaries = AssayVolume > 0 || NonVaryingVolFound;
			EnzNoFixed = TitrateNoFixed && !AssayVolVaries;
			NextBtn.IsEnabled = TitrateNoFixed;
		}

		/// <summary>
		/// Copies the control's titrated state to the matching FluidPlus, gives it the next index
		/// in its group and returns whether it is titrated. Example: enzyme titrated, substrate
		/// fixed and inhibitor titrated give titrated indexes 0 and 1 and fixed index 0.
		/// </summary>
		bool UpdateTitrationCounts(FluidFixedOrTitrate ffot, ref int TitratedCount, ref int FixedCount, ref bool NonVaryVolFound)
		{
			bool Tit = false;
			FluidPlus fp = GetFluidPlus(ffot.Fluid);
			Tit = fp.IsTitrated = ffot.IsTitrated;
			if (fp.IsTitrated)
			{
				fp.TitratedOrFixedIdx = TitratedCount++;
			}
			else
			{
				fp.TitratedOrFixedIdx = FixedCount++;
				// A fixed fluid whose calculation does not use total volume makes TypeCheck set
				// EnzNoFixed false.
				if (!ffot.Fluid.Calc_UsesTotalVol) NonVaryVolFound = true;
			}
			return Tit;
		}

		/// <summary>
		/// Gives the first two titrated controls Rows and Columns (swapped when RowColReversed)
		/// when two are titrated, and None to every other control.
		/// </summary>
		void UpdateDimension(FluidFixedOrTitrate ffot, ref int count)
		{
			FluidFixedOrTitrate.GridDimensions dimension = FluidFixedOrTitrate.GridDimensions.None;
			if (ffot.IsTitrated && MultiTitration)
			{
				switch (count)
				{
					case 0:
						dimension = RowColReversed ? FluidFixedOrTitrate.GridDimensions.Columns : FluidFixedOrTitrate.GridDimensions.Rows;
						count++;
						break;
					case 1:
						dimension = RowColReversed ? FluidFixedOrTitrate.GridDimensions.Rows : FluidFixedOrTitrate.GridDimensions.Columns;
						count++;
						break;
				}
			}
			ffot.GridDimension = dimension;
		}

		/// <summary>
		/// Matches by reference and returns null for an unselected fluid; UpdateTitrationCounts
		/// uses the result without a check, so controls must be bound to selected fluids.
		/// </summary>
		FluidPlus GetFluidPlus(Fluid f)
		{
			foreach (FluidPlus fp in AllSelectedFluids)
				if (fp.Fluid == f) return fp;
			return null;
		}

		/// <summary>
		/// Same order as AllSelectedFluids, with inhibitors after the first included.
		/// </summary>
		List<Fluid> GetFluidListFromPlus()
		{
			List<Fluid> fl = new List<Fluid>();
			foreach (FluidPlus fp in AllSelectedFluids)
				fl.Add(fp.Fluid);
			return fl;
		}

		/// <summary>
		/// Maps a group index back to a position in AllSelectedFluids, or -1 if no fluid in that
		/// group has it.
		/// </summary>
		int GetTitratedOrFixedIdx(int TitratedOrFixedIdx, bool GetTitrated)
		{
			for (int i = 0; i < AllSelectedFluids.Count; i++)
			{
				FluidPlus fp = AllSelectedFluids[i];
				if (fp.IsTitrated == GetTitrated && fp.TitratedOrFixedIdx == TitratedOrFixedIdx) return i;
			}
			return -1;
		}

		FluidPlus GetTitratedOrFixed(int TitratedOrFixedIdx, bool GetTitrated)
		{
			int idx = GetTitratedOrFixedIdx(TitratedOrFixedIdx, GetTitrated);
			// On a miss, returns a blank FluidPlus (null Fluid, Undefined type) rather than null.
			return idx < 0 ? new FluidPlus() : AllSelectedFluids[idx];
		}

		TitrationPanelResults GetTitratedOrFixedResults(int TitratedOrFixedIdx, bool GetTitrated)
		{
			int idx = GetTitratedOrFixedIdx(TitratedOrFixedIdx, GetTitrated);
			// Relies on Results lining up with AllSelectedFluids by position; on a miss, returns
			// an empty VolConcPageResults.
			return idx < 0 ? new VolConcPageResults() : Results[idx];
		}

		/// <summary>
		/// Re-reads all panels and recomputes the fixed volume. It pushes that volume and the DMSO
		/// split back into every panel, then enables Next only if every result is valid.
		/// </summary>
		void TitrationAndFixedCheck()
		{
			// Guards against re-entry while the panels are being updated.
			if (titrationcheck_busy) return;
			try
			{
				titrationcheck_busy = true;

				RefreshTitrationAndFixedResults();
				// ResultsInhibitorIdx, set by the refresh above, marks which Results entry is the
				// shared inhibitor result.
				TotalFixedVolume = Titration.CalcTotalVolume(AssayVolume, Results, ResultsInhibitorIdx, InhibitorCount);

				// Adjust the Titration panels' limits to reflect the fixed values
				SetLimitParams();

				// Indicate validity of entries to allow advance to next page
				bool Error = false;
				foreach (TitrationPanelResults tpr in Results)
					if (!tpr.Valid) Error = true;
				NextBtn.IsEnabled = !Error;
			}
			finally
			{
				titrationcheck_busy = false;
			}
		}

		void SetLimitParams()
		{
			foreach (FluidPlus fp in AllSelectedFluids)
			{
				if (fp.TitratedOrFixedIdx >= 0)
				{
					// Fluids with index -1, such as inhibitors after the first, are skipped
					// because they have no panel.
					if (fp.IsTitrated) TitrationWizardPanels[fp.TitratedOrFixedIdx].SetLimitParams(TotalFixedVolume, DMSOLimitPerTitration);
					else FixedWizardPanels[fp.TitratedOrFixedIdx].SetLimitParams(TotalFixedVolume, DMSOLimitPerTitration);
				}
			}
		}

		#endregion

		#region Page Processing

		/// <summary>
		/// Inhibitor dispense range, accumulated over every selected inhibitor when the titration
		/// page opens; non-inhibitor panels get -1 instead.
		/// </summary>
		double InhibitorMinDispense, InhibitorMaxDispense;
		/// <summary>
		/// DMSO limit per DMSO-class fluid, computed by TypeCheck.
		/// </summary>
		double DMSOLimitPerTitration;
		/// <summary>
		/// Titrated-group indexes of the row (or only) titration and of the column titration,
		/// chosen on the titration page from RowColReversed.
		/// </summary>
		int TitrationRowOrSingleIdx = 0, TitrationColIdx = 0;
		/// <summary>
		/// Summary-page choice; when false, DoLayout moves each inhibitor's block to a new plate.
		/// </summary>
		bool AllowMultiPerPlate = true;
		/// <summary>
		/// Chosen on the summary page; stays Packed unless a grid or titration layout option is
		/// checked.
		/// </summary>
		EnzLayouts LayoutType = EnzLayouts.Packed;

		/// <summary>
		/// Re-entry guards for FluidsCheck and TitrationAndFixedCheck.
		/// </summary>
		bool fluidscheck_busy, titrationcheck_busy;

		/// <summary>
		/// Opens the wizard through Utils.ShowBlockingWithObscureHelper, but only when the protocol
		/// has at least two non-derived fluids; otherwise it logs and shows the error without
		/// creating a window.
		/// </summary>
		public static void ShowBlocking()
		{
			// Don't show wizard without sufficient fluids.
			if (Globals.CurrentProtocol.NonDerivedFluidCount() < 2)
			{
				WizardWindow.logger.Error("Errors.EnzymeFluids");
				Message.ShowError(Errors.EnzymeFluids);
				return;
			}

			Utils.ShowBlockingWithObscureHelper(new EnzymeWindow());
		}

		bool ActualDontCrossExcluded;		// Actual setting of user-interface CheckBox

		#region Select Page

		/// <summary>
		/// Runs the base page switch, then sets up the page just entered; each branch recomputes
		/// the state that later pages rely on.
		/// </summary>
		protected override void SelectPage(int page)
		{
			SelectPageHelper(page);

			// Back is hidden on the first page, and the Next button reads Finish on the summary
			// page.
			this.BackBtn.Visibility = (this.Page < 1 ? Visibility.Hidden : Visibility.Visible);
			NextBtnTB.Text = UILocalization.GetString(this.Page == this.SummaryPage ? "S.Finish" : "S.Next", false);

			if (this.Page == PlatePage)
			{
				this.NextBtn.IsEnabled = true;
			}
			// Fluids Page
			else if (Page == EnzFluidsPage)
			{
				// Reads the checkbox on entering the fluids page and keeps the raw choice apart,
				// because TypeCheck later overrides DontCrossExcluded.
				DontCrossExcluded = ActualDontCrossExcluded = DontCrossExcludedCB.IsChecked.Value;
				FluidsPrompt.Text = UILocalization.GetString("S.Enz.FluidsPrompt", true);
				FluidsCheck();
			}
			// Page Titrate?
			else if (Page == EnzTypePage)
			{
				TypePrompt.Text = UILocalization.GetString("S.Enz.TypePrompt", true);
				// Rebuilt from the visible controls below, so a control for an unselected fluid
				// drops out.
				FFOTActiveControlList.Clear();

				if (EnzymeCount > 0)
				{
					EnzLabel.Text = UILocalization.GetPluralString("S.Enz.LabelEnzymes", EnzymeCount, false);
					// Each role has a set number of controls (two enzymes, two substrates, three
					// inhibitors); any control past the role's count is collapsed.
					SetupTypeControlOrCollapse(0, EnzymeCount, List_SelectedEnzymes, Enz1);
					SetupTypeControlOrCollapse(1, EnzymeCount, List_SelectedEnzymes, Enz2);
					EnzLabel.Visibility = EnzList.Visibility = Visibility.Visible;
				}
				else EnzLabel.Visibility = EnzList.Visibility = Visibility.Collapsed;

				if (SubstrateCount > 0)
				{
					SubLabel.Text = UILocalization.GetPluralString("S.Enz.LabelSubstrates", SubstrateCount, false);
					SetupTypeControlOrCollapse(0, SubstrateCount, List_SelectedSubstrates, Sub1);
					SetupTypeControlOrCollapse(1, SubstrateCount, List_SelectedSubstrates, Sub2);
					SubLabel.Visibility = SubList.Visibility = Visibility.Visible;
				}
				else SubLabel.Visibility = SubList.Visibility = Visibility.Collapsed;

				if (InhibitorCount > 0)
				{
					InhLabel.Text = UILocalization.GetPluralString("S.Enz.LabelInhibitors", InhibitorCount, false);
					SetupTypeControlOrCollapse(0, InhibitorCount, List_SelectedInhibitors, Inh1);
					SetupTypeControlOrCollapse(1, InhibitorCount, List_SelectedInhibitors, Inh2);
					SetupTypeControlOrCollapse(2, InhibitorCount, List_SelectedInhibitors, Inh3);
					// Shows the extra indicator when more than three inhibitors are selected,
					// since only three get their own control.
					InhMore.Visibility = InhibitorCount > 3 ? Visibility.Visible : Visibility.Collapsed;
					InhLabel.Visibility = InhList.Visibility = Visibility.Visible;
					// With several inhibitors, the first control's titrate choice applies to all
					// of them, so it gets a plural label.
					Inh1.CustomLabel = InhibitorCount > 1 ? UILocalization.GetString("S.Enz.TitratedInhibitors", false) : null;
				}
				else InhLabel.Visibility = InhList.Visibility = Visibility.Collapsed;

				TypeCheck();
			}
			// Titration/Fixed pages
			else if (Page == TitrationPage)
			{
				// Example: two titrations with RowColReversed give row index 1 and column index 0;
				// otherwise the row index is 0 and the column index 1. The column index is read
				// only when two fluids are titrated.
				TitrationRowOrSingleIdx = this.TitratedCount > 1 && RowColReversed ? 1 : 0;
				TitrationColIdx = RowColReversed ? 0 : 1;

				InhibitorMinDispense = 0;
				InhibitorMaxDispense = 0;
				// The range is accumulated across every selected inhibitor because they share one
				// panel.
				foreach (Fluid inh in List_SelectedInhibitors)
					Titration.AccumulateDispenseLimitsCurrentUnits(inh, DMSOLimitPerTitration, AssayVolume, ref InhibitorMinDispense, ref InhibitorMaxDispense);

				// Suppresses panel change events while the six panels are reconfigured; the single
				// check at the end takes their place.
				IgnorePanelEvents = true;
				SetupTitrationPanelOrCollapse(0, Titration0);
				SetupTitrationPanelOrCollapse(1, Titration1);
				SetupFixedPanelOrCollapse(0, Fixed0);
				SetupFixedPanelOrCollapse(1, Fixed1);
				SetupFixedPanelOrCollapse(2, Fixed2);
				SetupFixedPanelOrCollapse(3, Fixed3);

				if (TitratedCount > 0)
				{
					// Panels start with the assay volume as their limit; TitrationAndFixedCheck
					// below replaces it with the computed fixed volume for the panels in use.
					this.Titration0.SetLimitParams(AssayVolume, DMSOLimitPerTitration);
					this.Titration1.SetLimitParams(AssayVolume, DMSOLimitPerTitration);
					if (TitratedCount > 1)
					{
						// Check upper limit by how many wells
						Selector.FindMaxRowsCols(DontCrossExcluded);
						// When DontCrossExcluded is on, the "Fit" variant of each message is used;
						// the messages give the maximum rows and columns from the selector.
						string Fit = DontCrossExcluded ? "Fit" : "";
						TitrationWizardPanels[TitrationRowOrSingleIdx].Message +=
							"\n" + UILocalization.GetStringWithParameter("S.Wiz.RowMsg" + Fit, Selector.MaxRowsUsingCB);
						TitrationWizardPanels[TitrationColIdx].Message +=
							"\n" + UILocalization.GetStringWithParameter("S.Wiz.ColMsg" + Fit, Selector.MaxColsUsingCB);
						// The row titration runs high to low and the column titration runs low to
						// high.
						TitrationWizardPanels[TitrationRowOrSingleIdx].LowToHigh = false;
						TitrationWizardPanels[TitrationColIdx].LowToHigh = true;
					}
				}
				IgnorePanelEvents = false;

				// Clear the Titration check flag once we've re-set the UI for titration panels
				TitrationCBChanged = false;
				// Validates the freshly configured panels and sets Next.
				TitrationAndFixedCheck();
			}
			// Layout page
			else if (Page == EnzLayoutPage)
			{
				if (MultiTitration)
				{
					// The grid is valid only if at least one level combination fits; the radio
					// buttons below fall back when the chosen option is hidden or disabled.
					int MaxLevels = _CheckFit(TitrationRowOrSingleIdx, TitrationColIdx);
					GridIsValid = (MaxLevels > 0);
					// Change RadioButton if not allowed
					if (T2I2RB.IsChecked.Value && (T2I2RB.Visibility != Visibility.Visible || !T2I2RB.IsEnabled)) T2I1RB.IsChecked = true;
					if (T2I1RB.IsChecked.Value && (T2I1RB.Visibility != Visibility.Visible || !T2I1RB.IsEnabled)) T2PackedRB.IsChecked = true;
				}
				else
				{
					// Single-titration fallback: T1I1RB to T1I2RB, T1I2RB to T1I2PackedRB, then
					// T1I2PackedRB back to T1I1RB; each step runs once, so the final choice
					// depends on this order.
					if (T1I1RB.IsChecked.Value && (T1I1RB.Visibility != Visibility.Visible || !T1I1RB.IsEnabled)) T1I2RB.IsChecked = true;
					if (T1I2RB.IsChecked.Value && (T1I2RB.Visibility != Visibility.Visible || !T1I2RB.IsEnabled)) T1I2PackedRB.IsChecked = true;
					if (T1I2PackedRB.IsChecked.Value && (T1I2PackedRB.Visibility != Visibility.Visible || !T1I2PackedRB.IsEnabled)) T1I1RB.IsChecked = true;
				}
				NextBtn.IsEnabled = true;
			}
			// Summary
			else if (Page == SummaryPage)
			{
				// Defaults, overwritten below only by whichever option is checked.
				LayoutType = EnzLayouts.Packed;
				AllowMultiPerPlate = true;
				if (MultiTitration)
				{
					if (T2PackedRB.IsChecked.Value)
						ByRows = T2PackByRowsRB.IsChecked.Value;
					if (T2I1RB.IsChecked.Value)
					{
						LayoutType = EnzLayouts.Grid;
						ByRows = false;
					}
					if (T2I2RB.IsChecked.Value)
					{
						LayoutType = EnzLayouts.Grid;
						ByRows = T2MultiByRowsRB.IsChecked.Value;
						AllowMultiPerPlate = T2MultiPerPlateRB.IsChecked.Value;
					}
				}
				else
				{
					if (T1I1RB.IsChecked.Value) ByRows = T1I1ByRowsRB.IsChecked.Value;
					else if (T1I2PackedRB.IsChecked.Value) ByRows = T1I2PackByRowsRB.IsChecked.Value;
					else if (T1I2RB.IsChecked.Value)
					{
						LayoutType = EnzLayouts.Titration;
						ByRows = T1I2ByRowsRB.IsChecked.Value;
					}
				}
				// Checks the fit again with the final ByRows choice.
				if (LayoutType == EnzLayouts.Grid)
					this._CheckFit(TitrationRowOrSingleIdx, TitrationColIdx);
				ClearNewPlates();
				// The backfill control gets every selected fluid, inhibitors included.
				BackAndRand_E.Fluids = GetFluidListFromPlus();
				// Next is disabled and the prompt hidden before SummaryContinued builds the layout
				// data.
				NextBtn.IsEnabled = false;
				SummaryTB.Visibility = Visibility.Hidden;
				SummaryContinued();
			}
		}

		/// <summary>
		/// Looks up the row and column titration results by group index and asks the selector how
		/// many levels fit, counting the zero level; ByRows and DontCrossExcluded both affect the
		/// answer.
		/// </summary>
		int _CheckFit(int TitrationRowOrSingleIdx, int TitrationColIdx)
		{
			var tprRows = GetTitratedOrFixedResults(TitrationRowOrSingleIdx, true);
			var tprCols = GetTitratedOrFixedResults(TitrationColIdx, true);
			return WizardWindow.Selector.CheckFit(tprRows.LevelsWithZero, tprCols.LevelsWithZero, DontCrossExcluded, ByRows);
		}
		#endregion Select Page

		#region Results page methods

		/// <summary>
		/// Binds the Idx-th fluid of a role to a type-page control and shows it, or collapses the
		/// control when the role has fewer fluids. Only FluidFixedOrTitrate controls join
		/// FFOTActiveControlList, so only they get grid dimensions.
		/// </summary>
		void SetupTypeControlOrCollapse(int Idx, int Count, List<Fluid> FList, UserControl uc)
		{
			if (Count > Idx)
			{
				// Hook up Controls to fluids
				FluidFixedOrTitrate ffot = uc as FluidFixedOrTitrate;
				if (ffot != null)
				{
					ffot.Fluid = FList[Idx];
					FFOTActiveControlList.Add(ffot);
				}
				FluidGrid fg = uc as FluidGrid;
				if (fg != null)
				{
					fg.Fluid = FList[Idx];
				}
				uc.Visibility = Visibility.Visible;
			}
			else
				uc.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Shows the Idx-th titrated fluid's panel, labeled with its role, or collapses the panel
		/// when fewer fluids are titrated.
		/// </summary>
		void SetupTitrationPanelOrCollapse(int Idx, WizardTitration wt)
		{
			if (TitratedCount > Idx)
			{
				FluidPlus fp = GetTitratedOrFixed(Idx, true);
				wt.Message = TypeString(fp.Type, MultiInhibitor);

				TitrationPanel tp = wt.EmbeddedPanel;
				tp.SetFluid(fp.Fluid);
				tp.HideFluidCombo = true;
				// Only the shared multi-inhibitor panel gets FixedFluid false.
				tp.FixedFluid = (fp.Type != EnzTypes.Inhibitor || !MultiInhibitor);

				// Initial selection of Titration panels being either Log (Inhibitors) or Linear (all others)
				// only change this when the user checked one of the Titration or Fixed checkboxes
				if (TitrationCBChanged)
				{
					// Inhibitors default to logarithmic steps and other fluids to linear. This
					// runs only after a titrate checkbox changed, so a scale the user picked
					// earlier is kept.
					LogLin sel = (fp.Type == EnzTypes.Inhibitor ? LogLin.Logarithmic : LogLin.Linear);
					wt.EmbeddedPanel.T_LogLinCB.SelectedIndex = KeyValue.FindByValue(Globals.LogLins, ((int)sel));
				}
				// Non-inhibitors get -1 for both limits instead of the inhibitor range.
				wt.EmbeddedPanel.SetMinAndMaxDispense(
					(fp.Type == EnzTypes.Inhibitor ? this.InhibitorMinDispense : -1),
					(fp.Type == EnzTypes.Inhibitor ? this.InhibitorMaxDispense : -1));
				wt.SelectTitrationPage();
				wt.Visibility = Visibility.Visible;
			}
			else
				wt.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Shows the Idx-th fixed fluid's panel with its role label, fluid and dispense limits, or
		/// collapses the panel when fewer fluids are fixed.
		/// </summary>
		void SetupFixedPanelOrCollapse(int Idx, FixedFluidTitration fft)
		{
			if (FixedCount > Idx)
			{
				FluidPlus fp = GetTitratedOrFixed(Idx, false);
				fft.Message = TypeString(fp.Type, MultiInhibitor);
				fft.Fluid = fp.Fluid;
				double inhibitorMinDispense = -1, inhibitorMaxDispense = -1;
				if (fp.Type == EnzTypes.Inhibitor)
				{
					inhibitorMinDispense = this.InhibitorMinDispense;
					inhibitorMaxDispense = this.InhibitorMaxDispense;
				}
				fft.ValuePanel.SetMinAndMaxDispense(inhibitorMinDispense, inhibitorMaxDispense);
				// For Multi-Titrations Inhibitor Fluids are combined
				fft.HideFluid = (fp.Type == EnzTypes.Inhibitor && this.MultiInhibitor);
				// Shown only after the fluid, label, limits and HideFluid are set.
				fft.Visibility = Visibility.Visible;
			}
			else
				fft.Visibility = Visibility.Collapsed;
		}
		#endregion

		/// <summary>
		/// Builds the well map as one block per inhibitor, or a single pass when there are none.
		/// Each block holds every row level, or every row and column combination with two
		/// titrations, plus the fixed fluids' values. Returns null as soon as DoLayoutPre reports
		/// it cannot continue.
		/// </summary>
		protected override Dictionary<int, List<IDAndValue>> DoLayout(bool UseDumyRegions = false)
		{
			Dictionary<int, List<IDAndValue>> layout = new Dictionary<int, List<IDAndValue>>();
			// Packed unless two titrations use a non-packed layout; NextRegion receives the
			// opposite of this flag.
			bool PackedLayout = LayoutType == EnzLayouts.Packed || !MultiTitration;
			NewRowColResult result = NewRowColResult.RegionFull;
			PlateRegion region = NextRegion(!PackedLayout);
			int rowidx = 0;
			int colidx = 0;

			// There will be one layout for 
			// 1. all inhibitors
			// 2. each fixed concentration of the other fluids
			// 3: all possible combinations of variable concentrations of the other fluids
			for (int inhibitorIdx = (InhibitorCount > 0 ? 0 : -1); inhibitorIdx < InhibitorCount; inhibitorIdx++)
			{
				// Row list for the row (or only) titration; for a titrated inhibitor, this is the
				// current inhibitor's own list.
				List<IDAndValue> icvRows = _GetIDVList(GetTitratedOrFixedIdx(TitrationRowOrSingleIdx, true), inhibitorIdx);
				if (MultiTitration)
				{
					List<IDAndValue> icvCols = _GetIDVList(GetTitratedOrFixedIdx(TitrationColIdx, true), inhibitorIdx);
					// Columns form the outer loop and rows the inner one. Example: 3 column levels
					// and 4 row levels give 12 wells per inhibitor, with every row level repeated
					// under each column level.
					for (int i = 0; i < icvCols.Count; i++)
					{
						for (int j = 0; j < icvRows.Count; j++)
						{
							if (_DoLayout(icvRows[j], icvCols[i], inhibitorIdx, layout, PackedLayout, ref result, ref region, ref rowidx, ref colidx)) return null;
						}
					}
				}
				else
				{
					for (int j = 0; j < icvRows.Count; j++)
					{
						if (_DoLayout(icvRows[j], null, inhibitorIdx, layout, PackedLayout, ref result, ref region, ref rowidx, ref colidx)) return null;
					}
				}

				// done if there are no inhibitors
				if (InhibitorCount < 1) break;

				// After each inhibitor: with two titrations and multiple-per-plate off, jump to a
				// new plate; with one titration and a non-packed layout, move to the next row or
				// column; packed layouts just continue.
				if (MultiTitration)
				{
					if (!AllowMultiPerPlate)
					{
						result = NewRowColResult.NewPlate;
						// Bump last offset to make sure nothing is filled out
						this._DoNewPlate(PackedLayout, ref region, ref rowidx, ref colidx);
					}
				}
				else if (LayoutType != EnzLayouts.Packed)
				{
					// Example: ByRows with rowidx 2 gives rowidx 3 and colidx 0, so the next
					// inhibitor starts a fresh row.
					rowidx = ByRows ? rowidx + 1 : 0;
					colidx = !ByRows ? colidx + 1 : 0;
					result = NewRowColResult.NewRowCol;
				}

				// When CheckForFull reports the region full, layout continues in the next region.
				if (this.CheckForFull(ref rowidx, region.AvailRows, ref colidx, region.AvailCols))
				{
					result = NewRowColResult.RegionFull;
					region = NextRegion(false);
				}
			}

			return layout;
		}

		/// <summary>
		/// Places one well: DoLayoutPre picks the next position (true aborts), then the titrated
		/// values plus one value from each indexed fixed fluid are recorded under the plate, row
		/// and column key.
		/// </summary>
		private bool _DoLayout(IDAndValue icv0, IDAndValue icv1, int InhibitorIdx, Dictionary<int, List<IDAndValue>> layout, 
			bool PackedLayout, ref NewRowColResult result, ref PlateRegion region, ref int rowidx, ref int colidx)
		{
			if (DoLayoutPre(PackedLayout, ref result, ref region, ref rowidx, ref colidx)) return true;

			// Create the idvList
			List<IDAndValue> idvList = new List<IDAndValue>() { new IDAndValue(icv0) };

			// Add in the 2nd Titration, if any
			if (icv1 != null) idvList.Add(new IDAndValue(icv1));

			// Add in non-titrated fluids
			for (int idx = 0; idx < AllSelectedFluids.Count; idx++)
			{
				// Fixed fluids without an index, such as inhibitors after the first, are skipped;
				// the shared inhibitor entry covers them through InhibitorIdx.
				if (AllSelectedFluids[idx].IsFixed && AllSelectedFluids[idx].TitratedOrFixedIdx >= 0)
				{
					List<IDAndValue> fixedVal = _GetIDVList(idx, InhibitorIdx);
					// A fixed fluid's list holds its single value, so the first entry is used.
					idvList.Add(new IDAndValue(fixedVal[0]));
				}
			}

			// OK!  Add it to the list
			layout.Add(Utils.MakePRC(region.PlateOffset, region.Row(rowidx), region.Col(colidx)), idvList);
			// Records the plate just written; _DoNewPlate starts one past it.
			this.LastPlateOffsetUsed = region.PlateOffset;
			result = NewRowColResult.Normal;
			return false;
		}

		/// <summary>
		/// Idx is a position in AllSelectedFluids; non-inhibitors index IDValues directly, which
		/// lines up because IDValues skips only the trailing inhibitors.
		/// </summary>
		List<IDAndValue> _GetIDVList(int Idx, int InhibitorIdx)
		{
			return (AllSelectedFluids[Idx].Type == EnzTypes.Inhibitor ? InhibitorIDValues[InhibitorIdx] : IDValues[Idx]);
		}

		/// <summary>
		/// Reads the panels and checks each result for a needed shift or extension, expanding the
		/// shared inhibitor result into one copy per inhibitor, then asks the user. Returns true to
		/// stop (after a cancelled no-solution warning or when the dialog returns NoSolution) and
		/// false to continue.
		/// </summary>
		protected override bool ShiftExtensionCheck()
		{
			RefreshTitrationAndFixedResults();
			int count;
			// Debug-logs each result with its fluid role.
			for (count = 0; count < TitratedAndFixedCount; count++)
			{
				TitrationPanelResults results = Results[count];
				logger.Debug(AllSelectedFluids[count].Type.ToString() + ": " + Titration.ResultsString(Results[count]));
			}

			List<ShiftExtensionResult> ShiftExtendResults = new List<ShiftExtensionResult>();
			List<ShiftExtensionResult> InhibitorShiftResults = new List<ShiftExtensionResult>();
			InhibitorResults.Clear();
			bool NoValidSolutions = false;
			// Same walk as above; each fluid here has an index, because the first
			// TitratedAndFixedCount fluids are the ones that have entries in Results.
			for (count = 0; count < TitratedAndFixedCount; count++)
			{
				if (AllSelectedFluids[count].Type == EnzTypes.Inhibitor && AllSelectedFluids[count].TitratedOrFixedIdx >= 0)
				{
					// Handle multiple fluids of type Inhibitors
					for (int j = 0; j < List_SelectedInhibitors.Count; j++)
					{
						// Each copy is re-pointed at one inhibitor before being checked; these
						// copies in InhibitorResults are what SummaryContinued lays out.
						TitrationPanelResults res = Results[count].Clone();
						res.Fluid = List_SelectedInhibitors[j];
						InhibitorResults.Add(res);
						ShiftExtensionResult ser = Titration.CheckForShiftOrExtension(res, TotalFixedVolume, DMSOLimitPerTitration);
						if (ser.Recommend == Titration.Recommendation.NoSolution) NoValidSolutions = true;
						InhibitorShiftResults.Add(ser);
					}
				}
				else
				{
					ShiftExtensionResult sr = Titration.CheckForShiftOrExtension(Results[count], TotalFixedVolume, DMSOLimitPerTitration);
					if (sr.Recommend == Titration.Recommendation.NoSolution) NoValidSolutions = true;
					ShiftExtendResults.Add(sr);
				}
			}

			// WizardFluids is cleared before the dialog, including when the user then cancels.
			Globals.CurrentProtocol.WizardFluids.Clear();

			if (NoValidSolutions)
			{
				// Any NoSolution triggers a Continue/Cancel prompt, and any answer but Continue
				// stops here.
				Bridelor.Results mr = Message.Show("ShiftExtendNoSolution", Message.ButtonSet.ContinueCancel, ObscureGrid);
				if (mr != Bridelor.Results.Continue) return true;
			}

			// Ask for user response in dialog box
			var smr = ShiftExtendWindow.AskForShiftExtendOnly(this, ShiftExtendResults, InhibitorShiftResults);
			// If the user clicked Shift/Extend,
			// then process the corresponding recommendation entries
			// Otherwise we're done
			if (smr != Titration.Recommendation.NoSolution)
			{
				// Only MultiAccept applies the recommendations; any other answer except NoSolution
				// continues with the results unchanged. Non-inhibitor recommendations pair with
				// Results by position, which holds because the inhibitor entry comes last.
				if (smr == Titration.Recommendation.MultiAccept)
				{
					for (int i = 0; i < ShiftExtendResults.Count; i++)
						Titration.ProcessShiftExtension(Results[i], ShiftExtendResults[i], true);
					for (int i = 0; i < InhibitorShiftResults.Count; i++)
						Titration.ProcessShiftExtension(InhibitorResults[i], InhibitorShiftResults[i], true);
				}
			}
			else return true;
			return false;
		}

		/// <summary>
		/// Rebuilds Results from the panels in AllSelectedFluids order, skipping fluids without an
		/// index, and notes where the inhibitor entry sits.
		/// </summary>
		void RefreshTitrationAndFixedResults()
		{
			Results.Clear();
			ResultsInhibitorIdx = -1;
			foreach (FluidPlus fp in AllSelectedFluids)
			{
				if (fp.TitratedOrFixedIdx >= 0)
				{
					TitrationPanelResults tpr = fp.IsTitrated ? TitrationWizardPanels[fp.TitratedOrFixedIdx].EmbeddedPanel.GetResults(false) : FixedWizardPanels[fp.TitratedOrFixedIdx].GetResults();
					if ( fp.Type == EnzTypes.Inhibitor ) 
					{
					// With several inhibitors only the first has an index, so this marks the one
					// shared entry.
					ResultsInhibitorIdx = Results.Count;
					}
					Results.Add(tpr);
				}
			}
		}


		/// <summary>
		/// Converts results into value lists: non-inhibitors go into IDValues in Results order, and
		/// each inhibitor copy from ShiftExtensionCheck goes into InhibitorIDValues. It then resets
		/// the counters, computes regions and shows the summary. MaxValues is cleared first and
		/// then filled by every calculation.
		/// </summary>
		void SummaryContinued()
		{
			// Summary work: Set up MaxValue list and the ID,Value lists
			bool MultiInhib = false;
			IDValues.Clear();
			InhibitorIDValues.Clear();
			MaxValues.Clear();
			for (int idx = 0; idx < Results.Count; idx++)
			{
				FluidPlus fp = AllSelectedFluids[idx];
				TitrationPanelResults res = Results[idx];
				// The inhibitor entry only tells whether the inhibitors are titrated; their values
				// come from InhibitorResults below.
				if (fp.Type == EnzTypes.Inhibitor) MultiInhib = fp.IsTitrated;
				else
				{
					// One fluids list (Fixed fluid value)
					List<IDAndValue> idvList = fp.IsTitrated ? Titration.CalculateTitrationValues(res, TotalFixedVolume, false, MaxValues): Titration.CalculateFixedValue(res as VolConcPageResults, MaxValues);
					// A fluid's position in IDValues equals its position in Results, because the
					// skipped inhibitors come last.
					IDValues.Add(idvList);
				}
			}

			// 2+ Inhibitor Fluids list each one will be laid out
			for (int idx = 0; idx < InhibitorResults.Count; idx++)
			{
				// InhibitorResults is filled only by ShiftExtensionCheck, in
				// List_SelectedInhibitors order, so without that check no inhibitor values exist
				// here.
				Fluid f = List_SelectedInhibitors[idx];
				TitrationPanelResults res = InhibitorResults[idx];
				List<IDAndValue> idvList = MultiInhib ? 
					Titration.CalculateTitrationValues(res, TotalFixedVolume, false, MaxValues) : 
					Titration.CalculateFixedValue(res as VolConcPageResults, MaxValues);
				InhibitorIDValues.Add(idvList);
			}

			// Clear special page counters
			ClearLayoutCounters();
			// Regions are computed for the chosen ByRows before the summary helper runs.
			Selector.CalcRegions(ByRows);

			SummaryHelper("S.Enz.PlateName", null);
		}

		#endregion

	}

}
