/*
 * Holds one protocol document and the code that loads, checks and saves it. The document has
 * global dispense, shake and backfill settings, an ordered fluid list, plates, backfill groups,
 * revisions and metadata. Property setters create an undo point and a GxP log entry only when
 * IsLoading is false, so parsing and construction record nothing. Plates report changes through
 * the *_bubble methods, which queue IDs in locked dirty lists and trigger a throttle;
 * DelayedCalculate later drains the lists, rebuilds fluid, group and class totals, and sends
 * changed maxima back to the plates. Opening parses on a worker thread and finishes on the UI
 * dispatcher; saving builds the XML in memory before it writes the file.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Linq;
using System.CodeDom;

using log4net;

namespace Bridelor
	{
	/// <summary>
	/// Notifications come from PropertyChangedBase through OnPropertyChanged. One instance at a
	/// time is current through Globals.CurrentProtocol. Others, such as those built by
	/// CheckForValidProtocol, exist only to be inspected and are never made current.
	/// </summary>
	public class Protocol: PropertyChangedBase
		{
		/// <summary>
		/// Written as the Version element on every save and into the GxP dictionary. When a file is
		/// opened, a Version above this value gives a file-version error unless the open is only a
		/// check. ParsePlates also tests FileVersion against 3 to decide whether a plate-section
		/// mode element still applies.
		/// </summary>
		private const double CurrentFileVersion = 3.8;
		//						3.7								BacktooFill liquid type, allow wells to be part of multiple backfills
		//						3.6								OGTDi wizard addition goes backwards compatible, but 3.6+ agaionst a lesser version is a problem.
		//						3.5							  Ahm! That wizard thing went away, we ignore it 
		//						3.4								PCR Assay Type save.
		//						3.3								Added Fluid to Fluid Dilution capability with .jbc addition to fluids
		//						3.2								Add T3 BAM card images
		//						3.1								Removed Plate Opacity (Transparency)
		//						3.0								Added IsBulk and IsStandardPlate node to Plate
		//						2.9								Added Color Node to Fluid
		//						2.8								Added Biogroup and Cell Source Linkage Nodes in 'MetaCellSource' MetaData and the Cell Source Biogroup Dictionary
		//						2.7								Added Concentration thru Meta links to Wells.
		//						2.6								Changed Units to unified units concept
		//						2.5								Added Backfill Stuff
		//						2.4								Added Revisions
		//						2.0								Added Metadata
		//						1.9								PCR Assay good here
		//						1.8								Added RandomizedIdx
		//						1.7								Added Gene to Fluid Node
		//						1.6								Added ClassID to Fluid node
		//						1.5								Added Shake Stuff! and Allowed Dead Fluids

			public bool									IsDirty										{										 get										{ return _IsDirty; } }
			/// <summary>
			/// Both constructors set this to true through Protocol_initialize_common, so this field
			/// default matters only before that call.
			/// </summary>
			private bool								_BlockFluidOnCellFail						= false;
			/// <summary>
			/// Like most settings below, the setter returns early on an unchanged value, so a
			/// redundant assignment leaves no undo point and no audit line.
			/// </summary>
			public bool									BlockFluidOnCellFail						{										 get										{ return _BlockFluidOnCellFail; }
																																set
																																	{
																																	if (_BlockFluidOnCellFail == value)
																																		return;
																																	// While IsLoading is true (during construction and
																																	// parsing), values are stored without an undo point
																																	// or a GxP entry.
																																	if (!IsLoading)
																																		{
																																		// The undo point is taken before the field is
																																		// overwritten, and the log line quotes both the old
																																		// and the new value.
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.BlockFluidOnCellFail");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol Block Fluid Dispense On Cell Fail option has changed from '" + _BlockFluidOnCellFail.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_BlockFluidOnCellFail = value;
																																	OnPropertyChanged("BlockFluidOnCellFail");
																																	}
																				}
			/// <summary>
			/// The setter has no undo point and no GxP entry; it only stores the value and notifies
			/// bindings.
			/// </summary>
			private bool								_ShowCellCountAsDispensed					= true;
			public bool									ShowCellCountAsDispensed					{										 get										{ return _ShowCellCountAsDispensed; }
																																set
																																	{
																																	if (_ShowCellCountAsDispensed == value)
																																		return;
																																	_ShowCellCountAsDispensed = value;
																																	OnPropertyChanged("ShowCellCountAsDispensed");
																																	}
																				}
			/// <summary>
			/// The field starts at the first strategy in the list, but Protocol_initialize_common
			/// replaces it with the third entry.
			/// </summary>
			private CellDispenseStrategy				_CellDispenseMode							= CellDispenseStrategy.ProtocolStrategyList[0];
			public CellDispenseStrategy					CellDispenseMode							{										 get										{ return _CellDispenseMode; }
																																set
																																	{
																																	// The comparison is by reference, so a different
																																	// strategy object counts as a change even when its
																																	// contents match.
																																	if (Object.ReferenceEquals(_CellDispenseMode, value))
																																		return;
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.BlockFluidOnCellFail");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Cell dispense strategy has changed from '" + _CellDispenseMode.Name + "' to '" + value.Name + "'");
																																		}                                      
																																	_CellDispenseMode = value;
																																	OnPropertyChanged("CellDispenseMode");
																																	}
																				}
			private bool								_ShakePerFluid								= false;
			public bool									ShakePerFluid								{										 get										{ return _ShakePerFluid; }
																																set
																																	{
																																	if (_ShakePerFluid == value)
																																		return;
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Shake");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol Shake Per Fluid option has changed from '" + _ShakePerFluid.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_ShakePerFluid = value;
																																	OnPropertyChanged("ShakePerFluid");
																																	}
																				}
			/// <summary>
			/// Defaults come from Globals in Protocol_initialize_common, and a file value replaces
			/// them during parsing.
			/// </summary>
			private bool								_PrioritizeSurfactantFreeCassettes					= false;
			public bool									PrioritizeSurfactantFreeCassettes			{										 get										{ return _PrioritizeSurfactantFreeCassettes; }
																																set
																																	{
																																	if (_PrioritizeSurfactantFreeCassettes == value)
																																		return;
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Shake");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Prioritize Surfactant Free Cassettes option has changed from '" + _PrioritizeSurfactantFreeCassettes.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_PrioritizeSurfactantFreeCassettes = value;
																																	OnPropertyChanged("PrioritizeSurfactantFreeCassettes");
																																	}
																				}
			/// <summary>
			/// The default of 5 is replaced by Globals.DefaultShakeDuration in both constructors.
			/// </summary>
			private int									_ShakeDuration								= 5;
			public int									ShakeDuration								{										 get										{ return _ShakeDuration; }
																																set
																																	{
																																	if (_ShakeDuration == value)
																																		return;
																																	// Durations below 1 are raised to 1, so an
																																	// assignment of 0 or -3 stores 1. The comparison
																																	// with the current value happens before this clamp.
																																	value = ((value > 1) ? value : 1);
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Shake");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol Shake Duration has changed from '" + _ShakeDuration.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_ShakeDuration = value;
																																	OnPropertyChanged("ShakeDuration");
																																	}
																				}
			private bool								_ShakePerWell								= false;
			public bool									ShakePerWell								{										 get										{ return _ShakePerWell; }
																																set
																																	{
																																	if (_ShakePerWell == value)
																																		return;
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Shake");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol ShakePerWell option has changed from '" + _ShakePerWell.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_ShakePerWell = value;
																																	OnPropertyChanged("ShakePerWell");
																																	}
																				}
			/// <summary>
			/// Replaced in the constructors by Globals.DefaultShakeThreshold.
			/// </summary>
			private double								_ShakeThreshold								= 100;
			public double								ShakeThreshold								{										 get										{ return _ShakeThreshold; }
																																set
																																	{
																																	if (_ShakeThreshold == value)
																																		return;
																																	// Negative thresholds are raised to 0; for example,
																																	// -5 is stored as 0.
																																	value = ((value > 0) ? value : 0);
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Shake");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol Shake Threshold has changed from '" + _ShakeThreshold.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_ShakeThreshold = value;
																																	OnPropertyChanged("ShakeThreshold");
																																	}
																				}
			/// <summary>
			/// Null means no selection has been made for this protocol yet. The getter then falls
			/// back to the shared Backfill default.
			/// </summary>
			private TextObjectTip						_SelectedBackfillOrder						= null;
			/// <summary>
			/// The list belongs to the Backfill singleton, so every protocol offers the same
			/// entries.
			/// </summary>
			public ObservableCollection<TextObjectTip>	BackfillOrderCollection						{										 get										{ return Backfill.Singleton.BackfillOrderCollection; } }
			public TextObjectTip						SelectedBackfillOrder						{										 get										
																																{
																																// Falls back to the singleton default until
																																// something is assigned.
																																if (_SelectedBackfillOrder == null)
																																	 return Backfill.Singleton.DefaultBackfillOrderSelection;
																																return _SelectedBackfillOrder;
																																}
																																set
																																	{
																																	// A null assignment is ignored, so after a first
																																	// selection the property never returns to following
																																	// the default. A non-null value is not compared with
																																	// the current one, so reassigning the same tip still
																																	// notifies and, outside loading, logs.
																																	if (value != null)
																																		{
																																		// The previous value is captured before it is
																																		// overwritten, with the default standing in when
																																		// nothing was chosen yet, so the log line always has
																																		// an old text.
																																		TextObjectTip old = _SelectedBackfillOrder ?? Backfill.Singleton.DefaultBackfillOrderSelection;
																																		_SelectedBackfillOrder = value;
																																		OnPropertyChanged("SelectedBackfillOrder");
																																		if (!IsLoading)
																																			{
																																			UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.BackfillOrder");
																																			Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol SelectedBackfillOrder has changed from '" + old.Text + "' to '" + value.Text + "'");
																																			}
																																		}
			 																													}
																				}
			/// <summary>
			/// The getter casts the selected tip's Ob member to BackfillOrders. The setter scans
			/// the shared collection and selects every tip whose cast value matches; when several
			/// match, the last one wins, and when none match the selection is unchanged.
			/// </summary>
			public BackfillOrders						BackfillOrder								{										 get										{ return (BackfillOrders)SelectedBackfillOrder.Ob; }
																																set
																																	{
																																	foreach (TextObjectTip tip in BackfillOrderCollection)
																																		{
																																		if ((BackfillOrders)tip.Ob == value)
																																			SelectedBackfillOrder = tip;
																										 	 							}
																																}
																				}         
			private bool								_BackfillNoDispense							= false;
			/// <summary>
			/// The getter reports true whenever an active backfill class is unsupported, whatever
			/// the stored field says.
			/// </summary>
			public bool									BackfillNoDispense							{										 get										
																																{
																																if (HasUnsupportedBackfillFluids)
																																	return true;
																																return _BackfillNoDispense;
																																}			
																																set
																																	{
																																	// The setter compares with the stored field, not
																																	// with the getter, so clearing it while unsupported
																																	// classes remain changes the field but the getter
																																	// still returns true.
																																	if (_BackfillNoDispense == value)
																																		return;
																																	if (!IsLoading)
																																		{
																																		UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.BackfillNoDisp");
																																		Event.LogGxP("PROTOCOL",  "MODIFY",  "DATA",  "Protocol BackFillNoDispense option has changed from '" + _BackfillNoDispense.ToString() + "' to '" + value.ToString() + "'");
																																		}
																																	_BackfillNoDispense = value;
																																	OnPropertyChanged("BackfillNoDispense");
																																	}
																				}
			/// <summary>
			/// Used by TotalBackfillString: when more classes than this are active, the limited
			/// strings stop after MAX_BACKFILL_SHOW - 1 entries.
			/// </summary>
			private const int							MAX_BACKFILL_SHOW							= 3;
			#region Public methods for volumes and backfills


			/// <summary>
			/// SetValue's return decides whether bindings hear about it. A null return skips the
			/// MaxVolume notification, and any other value raises it.
			/// </summary>
			public void									SetMaxVolume								(int FluidID, double NewMaxVolume)
																			{
																			double? hold = MaxVolumes.SetValue(FluidID, NewMaxVolume);
																			if (hold == null)
																				return;
																			OnPropertyChanged("MaxVolume");
																			}
			/// <summary>
			/// Keyed by fluid ID.
			/// </summary>
			private PositiveDoubleDictionary			MaxVolumes									= new PositiveDoubleDictionary();
			/// <summary>
			/// Keyed by fluid class ID. DelayedCalculate fills it by summing
			/// GetTotalBackfillVolumeForClass over all plates.
			/// </summary>
			private PositiveDoubleDictionary			_TotalBackfillVolumes						= new PositiveDoubleDictionary();				//							 base on classid

			public double								TotalBackfillVolumeForClass					(int ClassID)
																			{
																			// Lookup goes through
																			// PositiveDoubleDictionary.GetValue for the class
																			// ID.
																			return _TotalBackfillVolumes.GetValue(ClassID);
																			}
			/// <summary>
			/// All four summary strings are built from these per-class totals, so each one is
			/// announced as changed.
			/// </summary>
			public void									SetTotalBackfillVolumeForClass				(int ClassID, double NewVolume)
																			{
																			_TotalBackfillVolumes.SetValue(ClassID, NewVolume);
																			OnPropertyChanged("TotalBackfillLabelString");
																			OnPropertyChanged("TotalBackfillVolumeString");
																			OnPropertyChanged("TotalBackfillLimitedLabelString");
																			OnPropertyChanged("TotalBackfillLimitedVolumeString");
																			}
			/// <summary>
			/// Sums the stored totals of all classes. DispensingBackfill treats any positive sum as
			/// backfill to dispense.
			/// </summary>
			public double								GetTotalBackfillVolumeForAllClasses			()
																			{
																			return _TotalBackfillVolumes.TotalValues;
																			}

			private PositiveDoubleDictionary			TotalVolumes								= new PositiveDoubleDictionary();
			private PositiveDoubleDictionary			MaxWellVolumes								= new PositiveDoubleDictionary();

			/// <summary>
			/// The label and volume strings list the same active classes in FluidClass.ClassList
			/// order, one per line, so two side-by-side text blocks line up row by row.
			/// </summary>
			public string								TotalBackfillLabelString					{										 get										{ return TotalBackfillString(true); } }
			public string								TotalBackfillVolumeString					{										 get										{ return TotalBackfillString(false); } }
			public string								TotalBackfillLimitedLabelString				{										 get										{ return TotalBackfillString(true, true); } }
			public string								TotalBackfillLimitedVolumeString			{										 get										{ return TotalBackfillString(false, true); } }
			/// <summary>
			/// Returns null when no class is active. Otherwise each active class adds one line,
			/// either its abbreviation or its volume text. In limited mode with more than
			/// MAX_BACKFILL_SHOW active classes, the loop stops after two entries and the label
			/// string gets an extra "..." line. For example, with five active classes the label
			/// string is "A\nB\n..." and the volume string has two volumes. With exactly three
			/// active classes nothing is cut.
			/// </summary>
			private string								TotalBackfillString							(bool GetLabels, bool LimitLength = false)
																			{
																			string answer = null;
																			bool worry_about_count_manner = (LimitLength && ActiveBackfillFluidClasses.Count > MAX_BACKFILL_SHOW);
																			int count = 0;
																			foreach (FluidClass f in FluidClass.ClassList)
																				{
																				if (IsActiveBackfillClass(f.ID))
																					{
																					double total = TotalBackfillVolumeForClass(f.ID);
																					// The first entry starts the string and each later
																					// entry is preceded by a newline, so there is no
																					// trailing separator.
																					if (answer == null)
																						answer = "";
																					else
																						{
																						answer += "\n";
																						}
																					answer += GetLabels ? FluidClass.ClassAbbr(f.ID, false, false) : Utils.Vol2LgVolString(TotalBackfillVolumeForClass(f.ID), true, false);
																					count++;
																					// Only the label string gets the ellipsis line; the
																					// volume string simply stops.
																					if (worry_about_count_manner && count >= (MAX_BACKFILL_SHOW - 1))
																						{
																						if (!GetLabels)
																							break;
																						answer += "\n...";
																						break;
																						}
																					}
																				}
																				return answer;
																				}
			/// <summary>
			/// Counts the wells of every plate, including plates marked DontDispense, so it equals
			/// TotalWellQty(false).
			/// </summary>
			public int									TotalWells									{										 get
																																{
																																int total = 0;
																																foreach (Plate plate in PlateList)
																																	total += plate.WellQty;
																																return total;
																																}
																				}
			/// <summary>
			/// BackfillNoDispense is checked first, and its getter is also true for unsupported
			/// classes, so those always yield false. Otherwise the result is true only when the
			/// per-class totals sum to more than zero.
			/// </summary>
			public bool									DispensingBackfill							{										 get
																																{
																																if (BackfillNoDispense)
																																	return false;
																																if (GetTotalBackfillVolumeForAllClasses() > 0)
																																	return true;
																																return false;
																																}
																				}
			/// <summary>
			/// UpdateActiveClassesAndHasBackfill clears the active list and calls this once for
			/// each group that has wells.
			/// </summary>
			public void									SetBackfillClassAsActive					(int ClassID)
																			{
																			Utils.EnsureInList(ActiveBackfillFluidClasses, ClassID);
																			}
			/// <summary>
			/// Linear search of the active list; the list holds at most one entry per fluid class.
			/// </summary>
			public bool									IsActiveBackfillClass						(int ClassID)
																			{
																			return ActiveBackfillFluidClasses.Contains(ClassID);
																			}
			#endregion
			/// <summary>
			/// Guarded by DirtyRandomizeLock. RandomizeChanged_bubble sets it, and DelayedCalculate
			/// reads and resets it inside the same lock nesting as the dirty lists.
			/// </summary>
			private bool								DirtyRandomize								= false;								// used to make sure when set true there will be a recalc
			/// <summary>
			/// Stays 0 until a version element is parsed. ParsePlates and OpenProtocol_work compare
			/// against it, so the version element must come before the sections that depend on it.
			/// </summary>
			public double								FileVersion									= 0;
			private Unit								_VolumeUnit									= null;
			private Unit								_MolarityConcentrationUnit					= null;
			private Unit								_MassConcentrationUnit						= null;
			/// <summary>
			/// Changed only through MarkDirty and ClearDirty; Save skips writing when it is false
			/// unless forced.
			/// </summary>
			private bool								_IsDirty									= false;
			private bool								_HasBackfill								= false;
			private bool								_HasRandomized								= false;
			#region Multiple Fluid Dispensing methods


			/// <summary>
			/// While true, Fluids_CollectionChanged does no work. EndFluidsBulkChange clears it and
			/// runs the after-change processing once for the whole batch.
			/// </summary>
			private bool								FluidsBulkChangeOccuring					= false;
			/// <summary>
			/// These four counters are rebuilt by CountDMSOAndAqueous and back the
			/// HasCountedCellFluids, HasBulkCellFluids, HasDMSOFluids and HasAqueousFluids
			/// properties.
			/// </summary>
			public int									BulkCellFluidQty							= 0;
			public int									CountedCellFluidQty							= 0;
			public int									DMSOFluidQty								= 0;
			public int									AqueousFluidQty								= 0;

			/// <summary>
			/// Set on the first ShowProtocolErrorsCommon call, so the parse and warning dialogs
			/// appear at most once for each protocol instance.
			/// </summary>
			public bool									ErrorsShown									= false;
			/// <summary>
			/// ParseError is set by any failed section. ParseFluidError and ParsePlateError mark
			/// fluid and plate failures so that OpenProtocol_complete can choose its prompt.
			/// ParsePlateError also makes the backfills section be skipped.
			/// </summary>
			public bool									ParseError									= false;
			public bool									ParseFluidError								= false;
			public bool									ParsePlateError								= false;
			/// <summary>
			/// A non-null value stops the load. OpenProtocol_complete shows it and returns before
			/// the protocol becomes current.
			/// </summary>
			public string								FatalError									= null;
			/// <summary>
			/// Set by NewProtocol and cleared by MarkDirty.
			/// </summary>
			public bool									IsNew										= false;
			/// <summary>
			/// Replaced by a new list at the start of each ToDictionary or WriteProtocol. Only
			/// metadata whose ID is in this list at write time is written out.
			/// </summary>
			public List<int>							ReferencedMeta_temp							= null;
			/// <summary>
			/// No equality check: every assignment raises HasBackfill.
			/// </summary>
			public bool									HasBackfill									{										 get										{ return _HasBackfill; }
																																set
																																	{
																																	_HasBackfill = value;
																																	OnPropertyChanged("HasBackfill");
																																	}
																				}
			public bool									HasRandomized								{										 get										{ return _HasRandomized; }
																																set
																																	{
																																	_HasRandomized = value;
																																	OnPropertyChanged("HasRandomized");
																																	}
																				}
			/// <summary>
			/// Overwritten in Protocol_initialize_pre, so each constructed protocol gets a new
			/// GUID.
			/// </summary>
			public Guid									GUID										= System.Guid.NewGuid();
			private int									DebugID										= 0;
			/// <summary>
			/// The delegate instance is kept because the same one must be passed to -= in
			/// DereferenceAndDisconnectCommon to unsubscribe.
			/// </summary>
			private Globals.EventHandler				GlobalEventHandler							= null;					//								reference

			/// <summary>
			/// Advanced once per fluid element parsed, giving each new Fluid its read position.
			/// </summary>
			private int									NextFluidIdx								= 0;
			/// <summary>
			/// -1 tells NextFluidColor to choose a starting color from current usage counts. After
			/// that it holds the next index to hand out in rotation.
			/// </summary>
			private int									NextFluidColorIdx							= -1;

			public string								FilePath									= "";
			/// <summary>
			/// List order is the displayed fluid order. Outside loading and bulk changes, every
			/// change rebuilds FluidsByID, renumbers Idx and refreshes related-fluid links.
			/// </summary>
			public ObservableCollection<Fluid>			Fluids										= new ObservableCollection<Fluid>();
			/// <summary>
			/// Rebuilt from Fluids with Dictionary.Add, which throws on a repeated key, so fluid
			/// IDs in Fluids must be unique; VetAndBuildFluidsList ensures this for loaded files.
			/// </summary>
			public Dictionary<int, Fluid>				FluidsByID									= new Dictionary<int, Fluid>();
			/// <summary>
			/// FindFluid(int) searches here after FluidsByID, and MergeWizardFluids moves these
			/// entries into Fluids.
			/// </summary>
			public Dictionary<int, Fluid>				WizardFluids								= new Dictionary<int, Fluid>();		//							 Keeps track of wizard created fluids that don't have a home yet.  It should always be empty unless someone quit in the middle of the wizard
			/// <summary>
			/// Each plate is built with PlateList.Count as its index, so indices follow insertion
			/// order. ParseBackfills relies on this when it resolves plate numbers.
			/// </summary>
			public List<Plate>							PlateList									= new List<Plate>();
			/// <summary>
			/// Keyed by backfill group ID.
			/// </summary>
			public Dictionary<int, BackfillGroup>		BackfillGroups								= new Dictionary<int, BackfillGroup>();
			/// <summary>
			/// Rebuilt by UpdateActiveClassesAndHasBackfill; it holds the class ID of each group
			/// that has wells.
			/// </summary>
			public List<int>							ActiveBackfillFluidClasses					= new List<int>();					//							index on Backfill.ClassList
			/// <summary>
			/// Filled by ParseRevisions and written back through Revision.WriteRevisionListToXML.
			/// </summary>
			public List<Revision>						Revisions									= new List<Revision>();
			public bool									ProceedWithProtocolLoad						= true;
			/// <summary>
			/// Collected during parsing as user-facing warnings. OpenProtocol_work clears it at the
			/// start of each read, and ShowProtocolErrorsCommon shows it once as a bulleted list.
			/// </summary>
			public List<string>							NonFatalErrors								= new List<string>();

			/// <summary>
			/// Open options passed through OpenProtocol to OpenProtocol_complete: NORMAL keeps the
			/// path, COPY moves it to a unique new name, and TEMPLATE places it in the session
			/// folder.
			/// </summary>
			public const int							OPEN_NORMAL									= 0;
			public const int							OPEN_COPY									= 1;
			public const int							OPEN_TEMPLATE								= 2;

			#endregion
			#region Delayed Calculate stuff
			/// <summary>
			/// Each dirty list also serves as its own lock. DelayedCalculate takes the three locks
			/// in this declaration order.
			/// </summary>
			private List<int>							DirtyFluidVolOrValList						= new List<int>();					//							fluids dirty on volume or value
			private List<int>							DirtyBackfillList							= new List<int>();					//							backfills dirty
			private List<int>							DirtyClassBackfillVolumeList				= new List<int>();					//							classes dirty on backfill volume
			/// <summary>
			/// A boxed bool used only as a lock object; DirtyRandomize itself holds the flag.
			/// </summary>
			private object								DirtyRandomizeLock							= false;							//                           Lock for dirty randomize

			/// <summary>
			/// Built in Protocol_initialize_timer_and_handlers and torn down in
			/// DereferenceAndDisconnectCommon.
			/// </summary>
			private Throttle							CalculateDelay								= null;				//							reference
			#endregion

			#region Dictionaries for Metadata
			/// <summary>
			/// Keyed by meta ID. Files supply their own IDs, and new entries get IDs from
			/// GetNewMetaID.
			/// </summary>
			public Dictionary<int, Meta>				MetaData									= new Dictionary<int, Meta>();
			public ObservableCollection<string>			Biogroups									= new ObservableCollection<string>();		//This is the biogroups that can be used for source cells
			/// <summary>
			/// The lowest ID that GetNewMetaID will try next. It only moves upward.
			/// </summary>
			private int									MetaIDBase									= 0;
			#endregion

			
			/// <summary>
			/// Starts true, so setters run during construction and parsing without undo points or
			/// audit entries. NewProtocol clears it directly, and OpenProtocol_work clears it in
			/// its finally block.
			/// </summary>
			public bool									IsLoading									= true;

			/// <summary>
			/// Used when a file is to be read. The protocol starts with defaults and no plates or
			/// fluids; parsing fills them later.
			/// </summary>
			public Protocol(string Path)
				{
				Protocol_initialize_pre(Path);
				Protocol_initialize_common();
				Protocol_initialize_timer_and_handlers();
				}

			/// <summary>
			/// Used for a blank protocol, which starts with a single plate of the given type and no
			/// file path.
			/// </summary>
			public Protocol(WellPlate PlateType)
				{
				Protocol_initialize_pre("");
				Protocol_initialize_common();
				// With an empty plate list, the plate gets index 0.
				Plate plate = new Plate(this, PlateList.Count, PlateType);
				plate.Initializing = false;

				Plate.AddPlateToList(ref PlateList, plate);
				Protocol_initialize_timer_and_handlers();
				}

			/// <summary>
			/// The units are set through their properties while IsLoading is true. That skips the
			/// undo point and also the log line, which would read the still-null old unit's Name.
			/// </summary>
			private void										Protocol_initialize_pre(string Path)
				{
				FilePath						= Path;
				GUID							= System.Guid.NewGuid();
				DebugID							= Utils.NextDebugID();
				Event.LogTrace("PROT", "CREATE", "NEW", "");
				VolumeUnit						= Globals.DefaultVolumeUnit;
				MolarityConcentrationUnit		= Globals.DefaultMolarityConcentrationUnit;
				MassConcentrationUnit			= Globals.DefaultMassConcentrationUnit;
				}

			/// <summary>
			/// Runs with IsLoading still true, so these defaults leave no undo points or GxP
			/// entries. File values read later overwrite them.
			/// </summary>
			private void										Protocol_initialize_common()	// Initialize Common to both Constructors
				{
				ShakePerFluid					= Globals.DefaultShakePerFluid;
				ShakeDuration					= Globals.DefaultShakeDuration;
				ShakePerWell					= Globals.DefaultShakePerWell;
				ShakeThreshold					= Globals.DefaultShakeThreshold;
				PrioritizeSurfactantFreeCassettes = Globals.DefaultPrioritizeSurfactantFreeCassettes;
				// The third entry of the strategy list is the starting strategy for every new or
				// opened protocol.
				CellDispenseMode				= CellDispenseStrategy.ProtocolStrategyList[2];
				BlockFluidOnCellFail			= true;
				ShowCellCountAsDispensed		= true;
				}

			/// <summary>
			/// Called last in both constructors, after the defaults and any first plate are in
			/// place.
			/// </summary>
			private void										Protocol_initialize_timer_and_handlers()
				{
				Fluids.CollectionChanged		+= Fluids_CollectionChanged;
				GlobalEventHandler				= new Globals.EventHandler(GlobalEventReceived);
				Globals.EventHandlers			+= GlobalEventHandler;
				// The throttle waits 250 ms after the last trigger before it runs DelayedCalculate
				// once.
				CalculateDelay					= new Throttle("Protocol", new TimeSpan(0, 0, 0, 0, 250), DelayedCalculate);
				}
			#region Destroying a Protocol   Ensure you have exclusive access to the object before calling!

			/// <summary>
			/// Before the common teardown, the virtual plates are removed from the multi-plate
			/// view.
			/// </summary>
			public void							DereferenceAndDisconnect	()
				{
				Globals.MultiPlate.RemoveVPlates();
				DereferenceAndDisconnectCommon();
				}
			/// <summary>
			/// Stops the throttle, unsubscribes from global events and lets each plate disconnect
			/// itself.
			/// </summary>
			private void						DereferenceAndDisconnectCommon	()
				{
				CalculateDelay.DereferenceAndDisconnect();
				// Globals.EventHandlers is static and holds a delegate bound to this instance, so
				// the protocol stays reachable until this line runs.
				Globals.EventHandlers -= GlobalEventHandler;
				foreach (Plate plate in PlateList)
					plate.DereferenceAndDisconnect();
				}
			/// <summary>
			/// Only logs DebugID. It cannot run while the global event subscription still holds
			/// this instance.
			/// </summary>
			~Protocol()
				{
				logger.Debug("Destroying Protocol (" + DebugID.ToString() + ")");
				}
			#endregion
			
			/// <summary>
			/// The previous current protocol's fluids and the plate canvas are emptied, and the
			/// method waits for a render before switching. It then makes this protocol current and
			/// logs the load with a dictionary snapshot as GxP data.
			/// </summary>
			private void						OpenProtocolComplete()
				{
				if (Globals.CurrentProtocol != null)
					{
					Globals.CurrentProtocol.Fluids.Clear();
					Globals.MultiPlate.TheCanvas.Children.Clear();
					Globals.MainWindow.WaitForRender();
					}
				Select.ClearSelection();

				Reports.IsValid = false;
				BridelorRibbon.UpdateLastRun();

				MakeCurrent(false);
				Dictionary<string, object> protocol_data = new Dictionary<string, object>();
				protocol_data.Add("format", "PROTOCOL");
				protocol_data.Add("path", Globals.CurrentProtocol.FilePath);
				protocol_data.Add("protocol", Globals.CurrentProtocol.ToDictionary());

				Event.LogGxP("FILE", "LOAD",  "PROTOCOL",  "Load protocol from file " + Globals.CurrentProtocol.FilePath, Event.GxPTypeData("PROTOCOL", protocol_data, ""));

				}

			/// <summary>
			/// The common part returns true only when errors were already shown. A parse error
			/// returns false, so the four checks still run afterwards, and each may show its own
			/// message.
			/// </summary>
			public void	ShowProtocolErrors()
				{
				if (ShowProtocolErrorsCommon())
					return;

				CheckWellAndPlateCounts();
				CheckDeprecatedMM();
				CheckUnsupportedFluids();
				CheckUnsupportedBackfillFluids();
				}

			#region Save Stuff

			/// <summary>
			/// Save calls this before its dirty check, after the ribbon's bindings have been pushed
			/// to their sources. A true return would abort the save; this always returns false.
			/// </summary>
			private bool	PreSave()
				{
				Globals.MainWindow.TheRibbon.UpdateSourceBindings();
				return false;
				}
			#endregion

			#region New Protocol

			/// <summary>
			/// The shake check runs while the protocol is still loading. IsLoading is cleared
			/// before the default fluid is added, so that add goes through Fluids_CollectionChanged
			/// and rebuilds the dictionary and indices.
			/// </summary>
			public static void				NewProtocol()
				{
				Protocol protocol = new Protocol(Globals.DefaultWellPlate);
				Utils.EnableShakeCheckAndDo(protocol, Globals.DefaultWellPlate); // this executes shake if checked, but only if file not loading

				// MarkDirty clears IsNew again on the first edit.
				protocol.IsNew				= true;                               // we do some checks like dispense volume min before we prompt with a message on save      
				protocol.IsLoading			= false;									// We are done loading!
				protocol.MakeCurrent(true);

				Fluid fluid					= new Fluid(null);                         // Add a default fluid after creating a new protocol         
				fluid.Initializing			= false;
				// The fluid is added after MakeCurrent, so the global fluid-list events reach the
				// protocol that is now current.
				protocol.Fluids.Add(fluid);

				Select.ClearSelection();
				Reports.IsValid				= false;
				BridelorRibbon.UpdateLastRun();

				Event.LogGxP("APPLICATION", "CLEAR",  "PROTOCOL",  "Protocol has been cleared and a new protocol started");
				}
			#endregion

			#region Delayed Calculate Code

			public void	VolumeOrValueChanged_bubble(int FluidID)              //            Used when plates detect volume changes or value changes. The changes are batched on a Throttle thats set to execute after 250ms
				{
				// The list only records which fluids need work. Several reports within the
				// throttle window end in a single DelayedCalculate pass.
				lock (DirtyFluidVolOrValList)
					Utils.EnsureInList(DirtyFluidVolOrValList, FluidID);
				if (Utils.SpecialDebug("f"))
					Utils.WriteToConsole("Protocol:VolumeOrValueChanged_bubble  FluidID " + FluidID.ToString());
				CalculateDelay.Trigger();
				}
			public void	BackfillChanged_bubble(int BackfillID)              //           Used when plates detect backfill number changes. . The changes are batched on a Throttle thats set to execute after 250ms
				{
				// The same batching applies to backfill group IDs.
				lock (DirtyBackfillList)
					Utils.EnsureInList(DirtyBackfillList, BackfillID);
				if (Utils.SpecialDebug("b"))
					Utils.WriteToConsole("Protocol:BackfillChanged_bubble  BackfillID " + BackfillID.ToString());
				CalculateDelay.Trigger();
				}
			public void	ClassBackfillVolumeChanged_bubble(int ClassID)              //           Used when plates detect backfill number changes. . The changes are batched on a Throttle thats set to execute after 250ms
				{
				// The same batching applies to fluid class IDs whose backfill volume changed.
				lock (DirtyClassBackfillVolumeList)
					Utils.EnsureInList(DirtyClassBackfillVolumeList, ClassID);
				if (Utils.SpecialDebug("b"))
					Utils.WriteToConsole("Protocol:ClassBackfillVolumeChanged_bubble  ClassID " + ClassID.ToString());
				CalculateDelay.Trigger();
				}
			public void	RandomizeChanged_bubble()                        //            Sets the dirty flag and then goes the same way as the above things
				{
				// Only a flag is needed here, because randomization is recomputed for all plates
				// at once.
				lock (DirtyRandomizeLock)
					DirtyRandomize = true;
				CalculateDelay.Trigger();
				}

			private void		DelayedCalculate()                    //            Called from trigger after the above events have settled
				{
				// Works from local copies, so reports that arrive during processing go into the
				// emptied shared lists and trigger another pass.
				List<int> DirtyFluids = null;
				List<int> DirtyBackfills = null;
				List<int> DirtyClassBackfillVolumes = null;
				bool dirty_randomize;
				// The locks nest in a fixed order (fluid, then backfill, then class). The bubble
				// methods each take a single lock, so they cannot deadlock against this.
				lock (DirtyFluidVolOrValList)
					{
					lock (DirtyBackfillList)
						{
						lock (DirtyClassBackfillVolumeList)
							{
							DirtyFluids = new List<int>(DirtyFluidVolOrValList);							// Whack the stuff and get a copy so others don't interfere while we process
							DirtyFluidVolOrValList.Clear();

							DirtyBackfills = new List<int>(DirtyBackfillList);							// Whack the stuff and get a copy so others don't interfere while we process
							DirtyBackfillList.Clear();
							DirtyClassBackfillVolumes = new List<int>(DirtyClassBackfillVolumeList);	// Whack the stuff and get a copy so others don't interfere while we process
							DirtyClassBackfillVolumeList.Clear();
							dirty_randomize = DirtyRandomize;
							DirtyRandomize = false;
							}
						}
					}
				// Collects fluids whose largest well value changed, so that plates are told once
				// after every fluid is processed.
				List<int> changed_well_max_value_fluids = new List<int>();
				if (DirtyFluids.Count > 0)                                             // Process stuff....We should probably lock out while doing this.   We only do one at a time because sometimes the arrays are empty
					{
					foreach (int DirtyOne in DirtyFluids)
						{
						double volume = 0;                                        // Calculate new volumes and sums
						int cells = 0;
						int plate_count = 0;
						double fluid_max_well_vol = 0;
						double fluid_max_well_val = 0;

						// Totals add up across plates, while the per-well maxima take the largest
						// value over plates. For example, plates with largest wells of 5 and 8
						// give 8, and totals of 5 and 8 give 13. A plate counts toward
						// TotalPlateCount when it holds any volume or cells of the fluid.
						foreach (Plate P in PlateList)
							{
							if (P.GetTotalVolume(DirtyOne) > 0 || P.GetTotalCellCount(DirtyOne) > 0)
								plate_count++;
							volume += P.GetTotalVolume(DirtyOne);
							cells += P.GetTotalCellCount(DirtyOne);

							double well_sum = P.GetMaxWellVolume(DirtyOne);
							if (well_sum > fluid_max_well_vol)                // Only handled on an individual well basis, since its used for highlighting
								fluid_max_well_vol = well_sum;
							well_sum = P.GetMaxWellValue(DirtyOne);
							if (well_sum > fluid_max_well_val)                // Only handled on an individual well basis, since its used for highlighting
								fluid_max_well_val = well_sum;
							}
						// FindFluid also searches wizard fluids. A fluid that no longer exists is
						// skipped and its sums are discarded.
						Fluid FoundFluid = FindFluid(DirtyOne);
						if (FoundFluid != null)
							{
							FoundFluid.TotalVolume = volume;
							FoundFluid.TotalCellCount = cells;
							FoundFluid.TotalPlateCount = plate_count;
							// MaxWellVolume is stored quietly, while a MaxWellValue change is also
							// queued so that plates can redo their highlighting.
							if (fluid_max_well_vol != FoundFluid.MaxWellVolume)
								{
								FoundFluid.MaxWellVolume = fluid_max_well_vol;
								}
							if (fluid_max_well_val != FoundFluid.MaxWellValue)
								{
								FoundFluid.MaxWellValue = fluid_max_well_val;

								Utils.EnsureInList(changed_well_max_value_fluids, FoundFluid.ID);
								}
							}
						}
					}
				List<int> changed_well_max_calc_against_volume_backfills = new List<int>();
				if (DirtyBackfills.Count > 0)                                             // Process stuff....We should probably lock out while doing this.   We only do one at a time because sometimes the arrays are empty
					{
					foreach (int dirty_one in DirtyBackfills)
						{
						// Unknown or negative IDs yield null and are skipped.
						BackfillGroup group = GetGroup(dirty_one);
						if (group != null)
							{
							// The well count is rebuilt from zero by summing every plate's count
							// for this group.
							group.WellCount = 0;                                        // Calculate new volumes and sums
							double max_calc_against = 0;
							foreach (Plate P in PlateList)
								{
								group.WellCount += (int)P.GetBackfillWellCount(dirty_one);
								double well_sum = P.GetMaxCalcAgainstVolumeForBackfill(dirty_one);
								if (well_sum > max_calc_against)                // Only handled on an individual well basis, since its used for highlighting
									max_calc_against = well_sum;
								}
							// Only max-volume groups track the largest calc-against volume in
							// Param. Rounding both sides to 13 decimals hides tiny floating-point
							// noise: 10.00000000000001 and 10 compare equal, so no rewrite and no
							// plate notification happen.
							if (group.IsMaxVolBackfill && Utils.Round(max_calc_against, 13) != Utils.Round(group.Param, 13))
								{
								group.Param = max_calc_against;
								Utils.EnsureInList(changed_well_max_calc_against_volume_backfills, group.ID);
								}
							}
						}
					}
				// A change to either a group or a class volume can change which classes are
				// active, so the active list and HasBackfill are rebuilt.
				if (DirtyBackfills.Count > 0 || DirtyClassBackfillVolumes.Count > 0)                                             // Process stuff....We should probably lock out while doing this.   We only do one at a time because sometimes the arrays are empty
					{
					UpdateActiveClassesAndHasBackfill();                             // Okay this is to make sure that a change to EITHER of these
					}
				// Class totals are summed over plates and stored, which also refreshes the four
				// summary strings.
				if (DirtyClassBackfillVolumes.Count > 0)
					{
					foreach (int dirty_one in DirtyClassBackfillVolumes)
						{
						double volume = 0;
						foreach (Plate P in PlateList)
							{
							volume += P.GetTotalBackfillVolumeForClass(dirty_one);
							}
						SetTotalBackfillVolumeForClass(dirty_one, volume);
						}
					}
				if (dirty_randomize)
					UpdateHasRandomized();
				// Plates are told only after every total is final, so each one sees all changed
				// IDs in one call.
				if (changed_well_max_value_fluids.Count > 0)
					foreach (Plate plate in PlateList)
						plate.NewFluidMaxWellValue(changed_well_max_value_fluids);
				if (changed_well_max_calc_against_volume_backfills.Count > 0)
					foreach (Plate plate in PlateList)
						plate.NewMaxCalcAgainstVolumeForBackfill(changed_well_max_calc_against_volume_backfills);

				}
			/// <summary>
			/// Runs the deferred work at once instead of waiting for the throttle, with a wait
			/// cursor shown throughout.
			/// </summary>
			public void						DoDelayedCalculateNow()
				{
                System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
                for (int i = 0; i < 2; i++) // The reason to do a double is to insure that like max calced against volume the information
														      // has been updated through all control paths before having to work it out here.  The 2nd time does
																// the work.
						{
						// Each pass first makes every plate flush its own pending calculation,
						// which may queue more IDs, and then drains the protocol's lists.
						foreach (Plate P in PlateList)
							P.DoDelayedCalculateNow();
						DelayedCalculate();
						}
                System.Windows.Input.Mouse.OverrideCursor = null;
                }

			/// <summary>
			/// JustOnePlate below zero means every plate; otherwise only the plate whose Idx
			/// matches is recalculated. Every fluid, group and class is marked dirty either way.
			/// The work finishes on the throttle, so totals update after the delay and not before
			/// this returns.
			/// </summary>
			public void	ReCalculateAfterBulkWellChanges(int JustOnePlate = -1, bool ForceWellRecalculate = false)                 // Used for things like bulk well load
				{
				DateTime time = DateTime.Now;
				foreach (Plate P in PlateList)
					if(JustOnePlate < 0 || P.Idx == JustOnePlate)
						P.ReCalculateAfterBulkWellChanges(ForceWellRecalculate);
				lock (DirtyFluidVolOrValList)
					{
					foreach (Fluid F in Fluids)
						Utils.EnsureInList(DirtyFluidVolOrValList, F.ID);
					}
				lock (DirtyBackfillList)
					{
					foreach (KeyValuePair<int, BackfillGroup> KVP in BackfillGroups)
						{
						int BackfillID = KVP.Key;
						Utils.EnsureInList(DirtyBackfillList, BackfillID);
						}
					}
				lock (DirtyClassBackfillVolumeList)
					{
					foreach (FluidClass FC in FluidClass.ClassList)
						Utils.EnsureInList(DirtyClassBackfillVolumeList, FC.ID);
					}
				// Through the shared throttle, the dirty lists filled above are processed in the
				// same delayed pass as the randomize check.
				RandomizeChanged_bubble();  // Use Throttle to insure correct timing.
				}
			#endregion
			#region PCR stuff

			// PCR Protocol stuff

			public int							GetSingletonPCRTaskMetaDataID(PCRTasks Task)															//      task field is the one we are looking for
				{
				// Returns the first MetaPCRTask with the requested task, or creates and registers
				// one. Called through this method, there is at most one such entry for each task.
				foreach (KeyValuePair<int, Meta> KVP in MetaData)
					{
					MetaPCRTask SearchingOneCast = KVP.Value as MetaPCRTask;
					if (SearchingOneCast != null && SearchingOneCast.Task == Task)
						return SearchingOneCast.ID;
					}
				return AddMetaData(new MetaPCRTask(Task));
				}
			public int							GetSingletonPCRRunGroupMetaDataID(int group)															//      group field is the one we are looking for
				{
				// The same lookup-or-create approach applies to run groups, matched by group
				// number.
				foreach (KeyValuePair<int, Meta> KVP in MetaData)
					{
					MetaPCRGroup SearchingOneCast = KVP.Value as MetaPCRGroup;
					if (SearchingOneCast != null && SearchingOneCast.Group == group)
						return SearchingOneCast.ID;
					}
				return AddMetaData(new MetaPCRGroup(group));
				}
			public MetaPCRFluid					GetExistingPCRFluidMetaData(Fluid f)
				{
				// Returns null for a null fluid, for a fluid with no PCR metadata, and for PCR
				// metadata whose actor is still Undefined. This way the placeholders created by
				// GetPCRFluidMetaData do not mark a fluid as PCR.
				if (f == null)
					return null;
				MetaPCRFluid ret_val = FindMetaByType(f.GetMetaDataIDs(), typeof(MetaPCRFluid)) as MetaPCRFluid;
				if (ret_val == null)
					return null;
				if (ret_val.Actor == PCRActors.Undefined)
					return null;

				return ret_val;
				}
			public bool							IsPCRFluid(Fluid f)
				{
				return GetExistingPCRFluidMetaData(f) != null;
				}
			/// <summary>
			/// Requires a non-null fluid. When none exists, an Undefined placeholder is created,
			/// registered and linked to the fluid, so callers can always fill one in.
			/// CleanMetaDataSpecific drops it again if it is still Undefined at write time.
			/// </summary>
			public MetaPCRFluid					GetPCRFluidMetaData(Fluid f)
				{
				Meta m = FindMetaByType(f.GetMetaDataIDs(), typeof(MetaPCRFluid));
				if (m == null)
					{
					m = new MetaPCRFluid(PCRActors.Undefined, PCRReporters.Undefined, PCRQuenchers.Undefined);
					AddMetaData(m);
					f.EnsureInMetaList(m.ID);
					}
				return (MetaPCRFluid)m;
				}
			private void						CleanMetaDataSpecific()
				{
				// The IDs are collected first and removed afterwards, because removing from a
				// Dictionary while enumerating its Keys throws.
				List<int> unused_ids = new List<int>();
				foreach (int id in MetaData.Keys)
					{
					MetaPCRFluid pcr_fluid = MetaData[id] as MetaPCRFluid;
					if (pcr_fluid != null && pcr_fluid.Actor == PCRActors.Undefined)
						unused_ids.Add(id);
					}
				foreach (int id in unused_ids)
					MetaData.Remove(id);
				}
			private Meta						ParseMetaDataSpecific(XPathNavigator nav)
				{
				// Element names are matched without regard to case and produce empty instances
				// that ReadFromXML then fills. Any other name returns null and is ignored by
				// ParseMetaData.
				if (string.Compare(nav.Name, "MetaPCRTask", true) == 0)
					return new MetaPCRTask(PCRTasks.Undefined);
				if (string.Compare(nav.Name, "MetaPCRGroup", true) == 0)
					return new MetaPCRGroup(-1);
				if (string.Compare(nav.Name, "MetaPCRFluid", true) == 0)
					return new MetaPCRFluid(PCRActors.Undefined, PCRReporters.Undefined, PCRQuenchers.Undefined);
				return null;
				}
			#endregion

			private void						GlobalEventReceivedSpecific(GlobalEvents Event, object Param)
				{
				}

			/// <summary>
			/// Given a plate, only that plate is recounted; HasRandomized is still recomputed
			/// across all plates.
			/// </summary>
			public void							CountRandomizedNow(Plate ForceSinglePlate = null)
				{
				if (ForceSinglePlate == null)
					{
					foreach (Plate p in PlateList)
						p.CountRandomizedNow();
					}
				else
					{
					ForceSinglePlate.CountRandomizedNow();
					}
				UpdateHasRandomized();
				}

			public void							UpdateActiveClassesAndHasBackfill()
				{
				// Rebuilt from scratch each time, from groups that currently have wells, so a
				// class stays active only while some well uses one of its groups.
				ActiveBackfillFluidClasses.Clear();
				foreach (KeyValuePair<int, BackfillGroup> KVP in BackfillGroups)
					{
					if (KVP.Value.WellCount > 0)
						SetBackfillClassAsActive(KVP.Value.ClassID);
					}
				HasBackfill = ActiveBackfillFluidClasses.Count > 0;
				// With no backfill, viewing is switched off, the no-dispense option is cleared and
				// the button is shown as supported. Otherwise the button is supported only when
				// every active class is supported.
				if (!HasBackfill)
					{
					Backfill.ViewingBackfill = false;
					BackfillNoDispense = false;
					Globals.LeftCol.BackfillNoDispenseBtn.IsSupported = true;
					}
				else
					Globals.LeftCol.BackfillNoDispenseBtn.IsSupported = !HasUnsupportedBackfillFluids;
				Globals.LeftCol.BackfillNoDispenseBtn.Redraw();
				}
			private void						UpdateHasRandomized()
				{
				// The loop stops at the first randomized plate. Turning randomized viewing off
				// when none remain keeps the view off a state that no longer exists.
				bool has_it = false;
				foreach(Plate plate in PlateList)
					if (plate.IsRandomized)
						{ has_it = true; break;}
				HasRandomized = has_it;
				if (!HasRandomized)
					Randomize.ViewingRandomized = false;
				}
			/// <summary>
			/// Counts fluids flagged NoDispense in the live list, leaving out wizard fluids.
			/// </summary>
			public int							CountNoDispenseFluids()
				{
				int count = 0;
				foreach (Fluid f in Fluids)
					if (f.NoDispense)
						count++;
				return count;
				}
			public int							CountDontDispensePlates()
				{
				int count = 0;
				foreach (Plate plate in PlateList)
					if (plate.DontDispense)
						count++;
				return count;
				}
			public int							CountDispensedPlates()
				{
				int count = 0;
				foreach (Plate plate in PlateList)
					if (!plate.DontDispense)
						count++;
				return count;
				}
			/// <summary>
			/// WellWarnings has nine counters that the plates add into. Plates marked DontDispense
			/// contribute nothing to either output.
			/// </summary>
			public void							CountWarnings(out int PlatesWithWarnings, out int[] WellWarnings)
				{
				PlatesWithWarnings = 0;
				WellWarnings = new int[9];
				foreach (Plate plate in PlateList)
					if (!plate.DontDispense)
						plate.AccumulateWarnings(ref PlatesWithWarnings, ref WellWarnings);
				}

			/// <summary>
			/// Returns true at the first dispensed plate that has backfill volume (unless backfill
			/// is switched off), or that holds volume or cells of any fluid not flagged NoDispense.
			/// For example, a plate whose only fluid is NoDispense gives false.
			/// </summary>
			public bool							IsFluidToDispense()
				{
				foreach (Plate plate in PlateList)
					{
					if (!plate.DontDispense)
						{
						if (!BackfillNoDispense && plate.HasBackfillVolume)
							return true;
						foreach (Fluid fluid in Fluids)
							{
							if (!fluid.NoDispense)
								{
								if (plate.GetTotalVolume(fluid.ID) > 0 || plate.GetTotalCellCount(fluid.ID) > 0)
									return true;
								}
							}
						}
					}
				return false;
				}
			/// <summary>
			/// With UseDontDispense true, plates marked DontDispense are left out.
			/// </summary>
			public int							TotalWellQty(bool UseDontDispense = false)
				{
				int qty = 0;
				foreach (Plate plate in PlateList)
					if (!UseDontDispense || !plate.DontDispense)
						qty += plate.WellQty;
				return qty;
				}
			public bool							CheckWellAndPlateCounts(int MorePlates = 0, int MoreWells = 0, FrameworkElement Obscure = null)
				{                                                                       // These are for shaking
				// The limits apply only when aqueous fluids exist. MorePlates and MoreWells let a
				// caller test a planned addition first: five 384-well plates give 1920 wells, more
				// than 1536, and so produce the error. A true return means a message was shown.
				int TotalWells = TotalWellQty();
				if (HasAqueousFluids && (TotalWells + MoreWells > 1536 || PlateList.Count + MorePlates > 8))
					{
					logger.Error("AqPlateWarning");
					Message.ShowErrorWithParameters(Errors.AqPlateWarning, new object[2] { 1536, 8 }, Obscure);
					return true;
					}
				return false;
				}
			public bool							CheckDeprecatedMM(FrameworkElement Obscure = null)
				{
				// MM class is not deleted from ClassList as deprecated in case old MM wells are loaded
				// But MM class can no longer be assigned to a fluid in the Fluid Editor
				foreach (Fluid f in Fluids)
					{
					// Stops at the first fluid found, so only one message appears however many
					// fluids use the class.
					if (FluidClass.ClassIsDeprecatedMM(f.ClassID))
						{
						logger.Error("DeprecatedMMWarning");
						Message.ShowErrorWithParameters(Errors.DeprecatedMMWarning, new object[2] { 1536, 8 }, Obscure);
						return true;
						}
					}
				return false;
				}
			public bool							HasUnsupportedFluids						{										 get
																																{
																																// Only live fluids are checked; wizard fluids are
																																// not.
																																foreach (Fluid f in Fluids)
																																	{
																																	if (!f.IsSupported)
																																		return true;
																																	}
																																return false;
																																}
																				}
			public bool							HasUnsupportedBackfillFluids				{			              		 get
																																{
																																// Each active class ID is looked up and dereferenced
																																// without a null check, so every ID in the active
																																// list must exist in the fluid class list.
																																foreach (int BackfillClass in ActiveBackfillFluidClasses)
																																	{
																																	FluidClass fc = FluidClass.FindFluidClassByID(BackfillClass);
																																	if(!fc.IsSupported)
																																		return true;
																																	}
																																return false;
																																}
																				}
			public bool							CheckUnsupportedFluids(FrameworkElement Obscure = null)
				{
				if (HasUnsupportedFluids)
					{
					logger.Error("UnsupportedFluids");
					Message.ShowErrorWithParameters(Errors.UnsupportedFluids, new object[0], Obscure);
					return true;
					}
				return false;
				}
			public bool							CheckUnsupportedBackfillFluids(FrameworkElement Obscure = null)
				{
				if (HasUnsupportedBackfillFluids)
					{
					// Setting the option outside loading also creates an undo point and a GxP
					// entry.
					BackfillNoDispense = true;
					logger.Error("UnsupportedBackfillFluids");	
					Message.ShowErrorWithParameters(Errors.UnsupportedBackfillFluids, new object[0], Obscure);
					return true;
					}
				return false;
				}

			public void							PromptAndRemoveSelectedFluids(ExecutedRoutedEventArgs e)
				{
				// With the fluid editor open, removal goes to that window. Otherwise the fluid is
				// found by walking up from the clicked element to its ListBoxItem, and only that
				// fluid is removed. If any step finds nothing, nothing happens.
				if (!Globals.FluidPlateEditorWindow.IsClosed)
					Globals.FluidPlateEditorWindow.PromptAndRemoveSelectedFluids();
				else
					{
					FrameworkElement child = e.OriginalSource as System.Windows.FrameworkElement;
					if (child != null)
						{
						var item = child.TryFindParent<ListBoxItem>();
						if (item != null)
							{
							var fluid = item.Content as Fluid;
							if (fluid != null)
								{
								Fluid.PromptAndRemoveSelectedFluids(new List<Fluid>() { fluid }, UndoRedo.CreateFluidsAndWellsUndoPoint, null);
								}
							}
						}
					}
				}
			public void							InformPlatesOfFluidByVolChange(Fluid BeforeCopy, Fluid After)
				{
				}

			public void							RemoveAllOverrides()
				{
				foreach (Plate plate in PlateList)
					plate.RemoveAllOverrides();
				}
			/// <summary>
			/// Returns a copy of the keys, so callers can change BackfillGroups while they iterate.
			/// </summary>
			public List<int>					GetBackfillIDs()
				{
				List<int> ids = new List<int>();
				foreach (int KeyID in BackfillGroups.Keys)
					{
					ids.Add(KeyID);
					}
				return ids;
				}
			public double						MaxFluidInGroup(int BackfillID)
				{
				if (!BackfillGroups.ContainsKey(BackfillID))
					return 0;
				// Param is the group's parameter; for max-volume groups DelayedCalculate keeps it
				// at the largest calc-against volume. Unknown IDs give 0.
				return BackfillGroups[BackfillID].Param;
				}
			public BackfillGroup				GetGroup(int BackfillID)
				{
				// Negative IDs return null without a lookup; unknown IDs also return null through
				// TryGetValue.
				if (BackfillID < 0)
					return null;
				BackfillGroup group;
				BackfillGroups.TryGetValue(BackfillID, out group);
				return group;
				}
			public int                          ClassIDFromBackfillID(int BackfillID)
                {
                // -1 stands for no such group.
                BackfillGroup group = GetGroup(BackfillID);
                if (group == null)
                    return -1;
                return group.ClassID;
                }
			public List<int>					GetWellList(int BackfillID)
				{
				// Each plate appends its wells, so the list comes out in plate order.
				List<int> Answer = new List<int>();
				foreach (Plate P in PlateList)
					P.GetBackfillWells(BackfillID, Answer);
				return Answer;
				}

			public void							MakeCurrent(bool DoInline=false)
				{
				// Randomized viewing is turned off before the switch, so the new protocol never
				// opens in that view.
				Randomize.ViewingRandomized = false;
				Globals.SetCurrentProtocol(this, DoInline);
				}

			public void							StockFluidChanged(Fluid ChangedFluid, Fluid.FluidChanges StockFluidChange)
				{
				// Plates are told only after loading has finished.
				if (IsLoading)                                                                      // We can discard this stuff when loading
					return;
				foreach (Plate p in PlateList)
					p.StockFluidChanged(ChangedFluid, StockFluidChange);
				}
			public int							NextFluidID()           //Returns the smallest unused fluid ID.
				{
				// Scans upward from 0 and checks both live and wizard fluids. With IDs {0, 1, 3}
				// in use, it returns 2.
				for (int Idx = 0; Idx < int.MaxValue; Idx++)
					{ // There will always be an unused number below int.maxvalue
					if (!FluidExists(Idx))
						return Idx;
					}
				logger.Error("Internal error calcluating next fluid ID");
				Message.SafeShowError(Errors.FluidCreate);
				return int.MaxValue;
				}
			public int							NextFluidID(List<int> CurrentIDs)           //Returns the smallest unused fluid ID within the specified list.
				{
				// Used while FluidsByID is not yet built. Only the given list is searched, so with
				// {0, 2} it returns 1.
				for (int Idx = 0; Idx < int.MaxValue; Idx++)
					{ // There will always be an unused number below int.maxvalue
					if (!CurrentIDs.Contains(Idx))
						return Idx;
					}
				logger.Error("Internal error calcluating next fluid ID");
				Message.SafeShowError(Errors.FluidCreate);
				return int.MaxValue;
				}
			public BridelorColor					NextFluidColor()           //Returns the next fluid color to use.
				{
	
				// On the first call, or after a reset to -1, each color's use is counted over the
				// current protocol's fluids and wizard fluids, with numbers wrapped by the color
				// count. Each pass with a threshold Count scans from the last color backwards and
				// keeps the lowest index of the run of trailing colors used fewer than Count
				// times. For counts [2,2,1,1], the pass with Count 2 picks index 2. When all
				// counts are equal, no pass picks anything and color 0 is used.
				int color_qty = BridelorColor.BridelorColors.Count;
				if (NextFluidColorIdx < 0)       // Decide which color to use next time
					{
					int[] color_counts = new int[color_qty];
					// The counts come from Globals.CurrentProtocol, not from this instance.
					foreach (Fluid fluid in Globals.CurrentProtocol.Fluids)
						color_counts[fluid.Color.ColorNumber % color_qty]++;         // This shouldn't happen, but max things just in case we have more fluids than colors
					foreach (KeyValuePair<int, Fluid> KVP in Globals.CurrentProtocol.WizardFluids)
						color_counts[KVP.Value.Color.ColorNumber % color_qty]++;      // This shouldn't happen, but max things just in case we have more fluids than colors
					int max = 0;
					int min = int.MaxValue;
					for (int Idx = 0; Idx < color_qty; Idx++)
						{
						if (color_counts[Idx] > max)
							max = color_counts[Idx];
						if (color_counts[Idx] < min)
							min = color_counts[Idx];
						}
					NextFluidColorIdx = -1;
					for (int Count = Utils.EnforceMinimum(min, 1); NextFluidColorIdx < 0 && Count <= max; Count++)
						{
						for (int Idx = color_qty - 1; Idx >= 0; Idx--)
							{
							if (color_counts[Idx] < Count)
								NextFluidColorIdx = Idx;
							if (color_counts[Idx] >= Count)
								break;
							}
						}
					if (NextFluidColorIdx < 0)                                                 // Oops! nothing to select
						NextFluidColorIdx = 0;
					}
				// We have decided on the color to use
				BridelorColor ReturnColor = BridelorColor.BridelorColors[NextFluidColorIdx];
				// After the first choice, later calls just rotate through the color table without
				// counting again.
				NextFluidColorIdx = (NextFluidColorIdx + 1) % color_qty;
				
				return ReturnColor;
				}

			public string						NextStandardName()
				{
				string Answer;
				// The counter goes up before each attempt and is never reset, so numbers are not
				// reused within this instance. If the prefix followed by 1 is already taken, the
				// next try uses 2. Existing names are matched without regard to case.
				do
					Answer = UILocalization.GetString("S.Fluid") + " " + ++NextFluidNameIdx;
				while (FluidExists(Answer, -1));

				return Answer;
				}
			private int							NextFluidNameIdx = 0;
			public Fluid	FindFluid(string Name, int IgnoreStartIndex = -1, int IgnoreEndIndex = -1)
				{
				for (int i = 0; i < Fluids.Count; i++)
					{
					// A half-open range [IgnoreStartIndex, IgnoreEndIndex) is skipped only when
					// start is zero or more and end is greater than start. With start 2 and end 4,
					// indices 2 and 3 are skipped.
					if (IgnoreStartIndex >= 0 && IgnoreEndIndex > IgnoreStartIndex && i >= IgnoreStartIndex && i < IgnoreEndIndex)      // Ignore checking this index if requester says so...Used for checkpoints
						continue;
					// The comparison is culture-invariant and ignores case, so "Buffer" and
					// "BUFFER" count as the same name.
					if (string.Equals(Name, Fluids[i].Name, StringComparison.InvariantCultureIgnoreCase))
						return Fluids[i];
					}
				return null;
				}
			public bool		FluidExists(string Name, int IgnoreID = -1, int IgnoreStartIndex = -1, int IgnoreEndIndex = -1)
				{
				Fluid found = FindFluid(Name, IgnoreStartIndex, IgnoreEndIndex);
				if (found == null)
					return false;
				// Lets a fluid keep its own name when renamed: a match whose ID equals IgnoreID
				// does not count as a clash.
				if (IgnoreID >= 0 && found.ID == IgnoreID)
					return false;
				return true;
				}
			public Fluid	FindFluid(int ID)
				{
				// Live fluids are searched first and wizard fluids second, so an ID present in
				// both resolves to the live fluid.
				Fluid found;										// search live stock
				if (FluidsByID.TryGetValue(ID, out found))
					return found;
																												// search wizard stock
				if (WizardFluids.TryGetValue(ID, out found))
					return found;

				return null;
				}
			public bool FluidExists(int ID)
				{
				return (FindFluid(ID) != null);
				}
			public bool DispensedByVolume(int FluidID)
				{
                Fluid f;
                // Only live fluids are looked up. For an unknown ID the static
                // Fluid.DispensedByVolume receives null.
                FluidsByID.TryGetValue(FluidID, out f);
                return Fluid.DispensedByVolume(f);
				}

			/// <summary>
			/// Linear search in list order; the first fluid with the DispenseIdx is returned.
			/// </summary>
			public Fluid	FindFluidByDispenseIdx(int DispenseIdx)
				{
				foreach (Fluid fluid in Fluids)
					if (fluid.DispenseIdx == DispenseIdx)
						return fluid;
				return null;
				}
			/// <summary>
			/// Linear searches that return the list position, or -1 when the fluid is absent.
			/// </summary>
			public int FindFluidIdx(Fluid FindFluid)
				{
				for (int aa = 0; aa < Fluids.Count; aa++)
					{
					if (Fluids[aa] == FindFluid)
						{
						return aa;
						}
					}
				return -1;
				}
			public int FindFluidIdx(int FindFluidID)
				{
				for (int aa = 0; aa < Fluids.Count; aa++)
					{
					if (Fluids[aa].ID == FindFluidID)
						{
						return aa;
						}
					}
				return -1;
				}
			public List<int> GetFluidIDs()
				{
                List<int> fids = new List<int>();
                foreach (Fluid f in Fluids)
                    fids.Add(f.ID);
                return fids;
				}
			/// <summary>
			/// Copies each fluid with GetCopy, keeping list order.
			/// </summary>
			public List<Fluid> GetFluidsCopy()
			   {
               List<Fluid> copy = new List<Fluid>();
               foreach (Fluid fluid in Fluids)
               {
                   copy.Add(fluid.GetCopy());
               }
               return copy;
				}

			public void							VetAndBuildFluidsList(List<Fluid> FluidArray)		// This is called to get a list that has passed init, and needs checking...not so much a routine that'll fix stuff
				{
				// GotIDs and GotNames track what the earlier entries already claimed. Names are
				// stored lower-cased so that duplicates are found without regard to case.
				List<int> GotIDs = new List<int>();
				List<string> GotNames = new List<string>();

				// The live list is emptied first. During loading the resulting collection events
				// return early, so RebuildFluidDictionary is called explicitly at the end.
				Fluids.Clear();
				for (int Idx = 0; Idx < FluidArray.Count; Idx++)
					{
					Fluid Read = FluidArray[Idx];
				// First validate and check for dups and make new IDs as required
					if (Read.ID >= 0 && GotIDs.Contains(Read.ID))
						{
						logger.Error("Duplicate fluid ID: " + Read.ID.ToString());
						NonFatalErrors.Add(UILocalization.GetString("Protocol.Warn.DupFluidID"));
						Read.ID = -1;
						}
					else
						GotIDs.Add(Read.ID);
					// Clashes are settled by adding " - N" with N counting up from 1 until the
					// lower-cased name is unused. A second "Buffer" becomes "Buffer - 1", and a
					// third becomes "Buffer - 2".
					if (string.IsNullOrEmpty(Read.Name) || GotNames.Contains(Read.Name.ToLowerInvariant()))			// This compensates for the old way of naming an empty fluid name blank	
						{
						string OldName = Read.Name;
						int NameNum = 1;
						while (string.IsNullOrEmpty(Read.Name) || GotNames.Contains(Read.Name.ToLowerInvariant()))			// This compensates for the old way of naming an empty fluid name blank	
							{
							Read.Name = OldName + " - " + NameNum++;
							}
						logger.Error("Empty or duplicate fluid name: " + OldName + " changed to " + Read.Name);
						NonFatalErrors.Add(UILocalization.GetStringWithParameters("Protocol.Warn.DupFluidName", new object[2] { OldName, Read.Name }));
						}
					GotNames.Add(Read.Name.ToLowerInvariant());
					// An invalid class only adds a warning; the fluid is still loaded.
					if (!FluidClass.ClassIsValidOrDeprecatedMM(Read.ClassID))
						NonFatalErrors.Add(UILocalization.GetStringWithParameter("Protocol.Warn.InvalidClass", Read.Name));
					}

			// In the order the fluids appear in the fluid list, check that all derived fluid root IDs exist 
			// There was a bug which could leave root IDs pointing at non-existent fluids
				foreach (Fluid Derived in FluidArray)
					{
					// A derived fluid stays derived only when its root exists among the read
					// fluids, its dilution factor is at least 2, its name starts with the root
					// name plus " - " (case-sensitive), and class, by-volume mode and stock unit
					// match the root's. For example, root "Stock" accepts "Stock - 1:10" but not
					// "Other".
					if (Derived.IsDerivedFluid)
						{
						Fluid Root = FluidArray.FirstOrDefault(fluid => fluid.ID == Derived.RootFluidID);
						bool bad_name = true;
						if (Root != null)
							{
							string derived_prefix = Root.Name + " - ";
							// String.Compare on substrings returns nonzero when Derived.Name is
							// shorter than the prefix or differs in it.
							bad_name = (String.Compare(Derived.Name, 0, derived_prefix, 0, derived_prefix.Length) != 0);
							}
						//Minimal check that at least the derivation parameters check out
						if (Root == null || Derived.DilutionFactorFromRoot < 2 || bad_name || Derived.ClassID != Root.ClassID || Derived.GetByVol() != Root.GetByVol() || Derived.StockConcentrationUnit != Root.StockConcentrationUnit)
							{
							Derived.RootFluidID = -1;         // This will mark the Derived fluid as a regular fluid which should be fine.
							NonFatalErrors.Add(UILocalization.GetStringWithParameter("Protocol.Warn.BadDerived", Derived.Name));
							}
						}
					}

			// Now add the validated fluids to our collection object
			for (int Idx = 0; Idx < FluidArray.Count; Idx++)
					{
					Fluid Read = FluidArray[Idx];
					// New IDs are handed out only after the derived checks, so no root link can
					// point to an ID created here.
					if (Read.ID < 0)
						{
						Read.ID = NextFluidID(GotIDs);
						GotIDs.Add(Read.ID);                // Shouldn't hurt
						}

					Fluids.Add(Read);
					}
				RebuildFluidDictionary();
				}

			public void							MoveFluidToTop(Fluid MoveFluid)
				{
				int FluidIdx = FindFluidIdx(MoveFluid);
				// A fluid that is missing or already at the top leaves no undo point; otherwise
				// the undo point comes before the move. The move raises CollectionChanged, which
				// renumbers Idx.
				if (FluidIdx < 0)
					return;
				if (FluidIdx < 1)  // Top one or no fluids
					return;
				UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.MoveFluid");
				Fluids.Move(FluidIdx, 0);
				}
			public void							MoveFluidToTop(DependencyObject dob)
				{
				// Finds the fluid bound to a UI element; elements without a fluid are ignored.
				Fluid dobFluid = Fluid.FindFluid(dob);
				if (dobFluid != null)
					MoveFluidToTop(dobFluid);
				}
			public void							MoveFluidToBottom(Fluid MoveFluid)
				{
				int FluidIdx = FindFluidIdx(MoveFluid);
				if (FluidIdx < 0)
					return;
				int MaxIdx = Fluids.Count;
				// Already last, so nothing is moved and no undo point is created.
				if (FluidIdx >= MaxIdx - 1) // Bottom one or no fluids
					return;
				UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.MoveFluid");
				Fluids.Move(FluidIdx, MaxIdx - 1);
				}
			public void							MoveFluidToBottom(DependencyObject dob)
				{
				Fluid dobFluid = Fluid.FindFluid(dob);
				if (dobFluid != null)
					MoveFluidToBottom(dobFluid);
				}
			public void							MoveFluidUp(Fluid MoveFluid)
				{
				// The index comes from Globals.CurrentProtocol while the move applies to this
				// protocol's list, so the two must be the same instance.
				int FluidIdx = Globals.CurrentProtocol.FindFluidIdx(MoveFluid);
				if (FluidIdx < 0)
					return;
				if (FluidIdx < 1)  // Top one or no fluids
					return;
				UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.MoveFluid");
				Fluids.Move(FluidIdx, FluidIdx - 1);
				}
			public void							MoveFluidUp(DependencyObject dob)
				{
				Fluid dobFluid = Fluid.FindFluid(dob);
				if (dobFluid != null)
					MoveFluidUp(dobFluid);
				}
			public void							MoveFluidDown(Fluid MoveFluid)
				{
				// The index is looked up in the current protocol, the same as for MoveFluidUp.
				int FluidIdx = Globals.CurrentProtocol.FindFluidIdx(MoveFluid);
				if (FluidIdx < 0)
					return;
				int MaxIdx = Fluids.Count;
				if (FluidIdx >= MaxIdx - 1) // Bottom one or no fluids
					return;
				UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.MoveFluid");
				Fluids.Move(FluidIdx, FluidIdx + 1);
				}
			public void							MoveFluidDown(DependencyObject dob)
				{
				Fluid dobFluid = Fluid.FindFluid(dob);
				if (dobFluid != null)
					MoveFluidDown(dobFluid);
				}

			public void							MergeWizardFluids()
				{
				// Each fluid is placed in dilution order, and Initializing is cleared only once it
				// is in the list. The wizard store is emptied afterwards.
				foreach (KeyValuePair<int, Fluid> KVP in WizardFluids)
					{
					Fluid Temp = KVP.Value;
					AddFluid(Temp, true);
					Temp.Initializing = false;      // Now stock can get values as needed.
					}
				WizardFluids.Clear();
				}

			public void							AddFluid(Fluid new_fluid, bool InsertInDilutionOrder = false)
				{
				// Non-derived fluids, or calls that do not ask for ordering, are simply appended.
				if (!new_fluid.IsDerivedFluid || !InsertInDilutionOrder)
					{
					Fluids.Add(new_fluid);
					return;
					}
				bool found_parent = false;
				// Walks to the root, then past the root's children whose dilution factor is not
				// larger. The new fluid goes before the first entry that is not a sibling or has a
				// larger factor. With root R, R - 1:2 (factor 2) and R - 1:10 (factor 10), a
				// factor-5 fluid lands between the two children.
				for (int i = 0; i < Fluids.Count; i++)
					{
					Fluid fluid = Fluids[i];
					if (!found_parent)
						{
						if (fluid.ID == new_fluid.RootFluidID)
							found_parent = true;
						continue;
						}
					if (fluid.RootFluidID != new_fluid.RootFluidID || fluid.DilutionFactorFromRoot > new_fluid.DilutionFactorFromRoot)
						{
						Fluids.Insert(i, new_fluid);
						return;
						}
					}
				// Reached when the root is not in the list or the root's children run to the end;
				// the fluid is then appended.
				Fluids.Add(new_fluid);
				}


			private void						Fluids_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
				{
				// Skipped while loading or during a bulk change; loading rebuilds explicitly and
				// EndFluidsBulkChange runs it once.
				if (IsLoading || FluidsBulkChangeOccuring)
					return;
				DoAfterFluidsChange();
				}
			private void						DoAfterFluidsChange()
				{
				// The dictionary is rebuilt first so the root lookups below see the new list.
				RebuildFluidDictionary();
				for (int i = 0; i < Fluids.Count; i++)
					{
					Fluid fluid = Fluids[i];
					fluid.Idx = i;
					// A derived fluid whose root is in neither the live nor the wizard store
					// becomes a plain fluid.
					if (fluid.IsDerivedFluid && FindFluid(fluid.RootFluidID) == null)
						fluid.RootFluidID = -1;
					}
				UpdateRelatedFluids();
				// The global event also reaches this protocol's own handler, which recounts fluid
				// types and refreshes related links.
				Globals.SendGlobalEvent(GlobalEvents.FluidListChange);
				}
			public void							BeginFluidsBulkChange()
				{
				// Every call must be matched by EndFluidsBulkChange, or collection changes stay
				// unprocessed.
				FluidsBulkChangeOccuring = true;
				}
			public void							EndFluidsBulkChange()
				{
				FluidsBulkChangeOccuring = false;
				DoAfterFluidsChange();
				}
			private void						RebuildFluidDictionary()
				{
				// Dictionary.Add throws if two fluids share an ID, so IDs must be unique before
				// this runs.
				FluidsByID.Clear();
				foreach (Fluid f in Fluids)
					FluidsByID.Add(f.ID, f);
				}
			private void						CountDMSOAndAqueous()
				{
				BulkCellFluidQty = 0;
				CountedCellFluidQty = 0;
				DMSOFluidQty = 0;
				AqueousFluidQty = 0;
				// Class 0 counts as DMSO and every other class as aqueous, cell classes included.
				// A fluid adds to at most one of the counted-cell and bulk-cell counters.
				foreach (Fluid f in Fluids)
					{
					if (f.IsCountedCellClass)
						CountedCellFluidQty++;
					else if (f.IsBulkCellClass)
						BulkCellFluidQty++;

					if (f.ClassID == 0)
						DMSOFluidQty++;
					else
						AqueousFluidQty++;
					}
				Globals.SendGlobalEvent(GlobalEvents.FluidCountsChange);
				}
			public void							UpdateRelatedFluids()
				{
				// Fills Me's related list with every other fluid whose ID or root ID equals
				// IDtoCheck.
				void							UpdateMyRelatedFluids(Fluid Me, int IDtoCheck)
					{
					Me.RelatedFluidIDs.Clear();
					foreach (Fluid f in Fluids)
						{
						if (f == Me)
							continue;
						if (f.ID == IDtoCheck || f.RootFluidID == IDtoCheck)
							Me.RelatedFluidIDs.Add(f.ID);
						}
					}
				List<int> RootFluidIDs = new List<int>();		// Set of all root fluids
				// Each derived fluid is linked to its root and its siblings, and each root then to
				// its derived children. With root 1 and children 4 and 5, fluid 4 gets {1, 5} and
				// fluid 1 gets {4, 5}.
				foreach (Fluid f in Fluids)						// Update derivatives (children of all roots)
					{
					if (f.RootFluidID < 0)
						continue;
					Utils.EnsureInList(RootFluidIDs, f.RootFluidID);
					UpdateMyRelatedFluids(f, f.RootFluidID);
					}
					foreach (int ID in RootFluidIDs)
						{
						Fluid FoundFluid = FindFluid(ID);
						if (FoundFluid == null)
							logger.Error("Parent fluid could not be found to update, fid=" + ID.ToString());
						else
							UpdateMyRelatedFluids(FoundFluid, ID);
						}

				}
			private void InformPlatesOfFluidsChange()
				{
				foreach (Plate P in PlateList)
					P.FluidsChange();
				}
			public int NonDerivedFluidCount()
				{
				int Count = 0;
				foreach (Fluid F in Fluids)
					{
					if (!F.IsDerivedFluid)
						Count++;
					}
				return Count;
				}
			/// <summary>
			/// Searches from StartIdx to the end. With ReturnFirstIfNone, a fruitless search wraps
			/// to FirstNonDerivedFluidIdx instead of returning -1.
			/// </summary>
			public int NextNonDerivedFluidIdx(int StartIdx, bool ReturnFirstIfNone = false)
				{
				for (int i = StartIdx; i < Fluids.Count; i++)
					{
					var fluid = Fluids[i];
					if (!fluid.IsDerivedFluid)
						return i;
					}
				if (ReturnFirstIfNone)
					return FirstNonDerivedFluidIdx();
				return -1;
				}
			/// <summary>
			/// Returns 0 when no fluid is non-derived, so callers get index 0 even if that entry is
			/// derived or the list is empty.
			/// </summary>
			public int FirstNonDerivedFluidIdx()
				{
				int idx = NextNonDerivedFluidIdx(0);
				if (idx < 0)
					idx = 0;
				return idx;
				}
			/// <summary>
			/// Null only for an empty list; if every fluid is derived, the first fluid is returned.
			/// </summary>
			public Fluid FirstNonDerivedFluid()
				{
				int idx = FirstNonDerivedFluidIdx();
				if (Fluids.Count <= 0)
					return null;
				return Fluids[idx];
				}

			#region Events Stuff

			private void GlobalEventReceived(GlobalEvents Event, object Param)
				{
				// Both fluid events recount fluid types and refresh related links.
				if (Event == GlobalEvents.FluidCountsChange || Event == GlobalEvents.FluidListChange)
					{
					CountDMSOAndAqueous();
					UpdateRelatedFluids();
					}
				GlobalEventReceivedSpecific(Event, Param);
				}
			#endregion
			// File reading fcn and callbacks

			private void ReadProtocolCallback(XPathNavigator nav)         // handles the outer level - version, label, description, fluid list, protocol
				{
				// Called once for each child of the root element. Settings handled by the specific
				// reader are tried first. Any exception is rethrown with the element name, which
				// ends the whole read in OpenProtocol_work.
				try
					{
					if (ReadProtocolCallbackSpecific(nav))
						return;
					string form = nav.ToString();
					switch (nav.Name.ToLowerInvariant())
						{
						case "version":
							FileVersion = Utils.ParseVersion(nav.Value);
							break;
						case "label":
							Label = nav.Value;
							break;
						case "desc":
							Description = nav.Value;
							break;
						case "volumeunit":
							{
							// An unknown unit ID is ignored and the constructor's default unit
							// stays.
							Unit unit = Units.FindUnitByStringID(Units.VolumeUnits, nav.Value);
							if (unit != null)
								VolumeUnit = unit;
							break;
							}
						// The older concentrationunit name is read as the molarity unit.
						case "concentrationunit":
						case "molarityconcentrationunit":
							{
							Unit unit = Units.FindUnitByStringID(Units.MolarityConcentrationUnits, nav.Value);
							if (unit != null)
								MolarityConcentrationUnit = unit;
							break;
							}
						case "massconcentrationunit":
							{
							Unit unit = Units.FindUnitByStringID(Units.MassConcentrationUnits, nav.Value);
							if (unit != null)
								MassConcentrationUnit = unit;
							break;
							}
						case "fluids":
							// ReadFluidArray is static and shared by every Protocol instance. It
							// stays filled after vetting so that OpenProtocol_complete can tell
							// whether the file had fluids; that method then clears it.
							ReadFluidArray.Clear();
							XML.ParseAttributesAndChildren(nav, ParseFluids);
							VetAndBuildFluidsList(ReadFluidArray);
							break;
						case "revisions":
							XML.ParseAttributesAndChildren(nav, ParseRevisions);
							break;
						case "metadata":
							XML.ParseAttributesAndChildren(nav, ParseMetaData);
							break;
						}
					}
				catch (Exception Ex)
					{
					throw new ApplicationException("Exception parsing protocol file (" + nav.Name + "):\n" + Utils.ExceptionString(Ex));
					}
				}

			private bool ReadProtocolCallbackSpecific(XPathNavigator nav)
				{
				// Returns true when it handled the element. Unmatched names, shakeplateduration
				// and a skipped backfills section return false and go on to the general switch,
				// where none of them matches a case.
				switch (nav.Name.ToLowerInvariant())
					{
					case "celldispensemode":
						CellDispenseMode = CellDispenseStrategy.GetStrategy(nav.ValueAsInt, false);
						return true;
					case "blockfluidoncellfail":
						BlockFluidOnCellFail = XML.ParseBooleanValue(nav);
						return true;
					case "showcellcountasdispensed":
						ShowCellCountAsDispensed = XML.ParseBooleanValue(nav);
						return true;
					case "shakeperfluid":
						ShakePerFluid = XML.ParseBooleanValue(nav);
						return true;
					case "shakeplateduration":
						ShakeDuration = nav.ValueAsInt;
						break;
					case "shakeperwell":
						ShakePerWell = XML.ParseBooleanValue(nav);
						return true;
					case "shakethresholdvolume":
						ShakeThreshold = nav.ValueAsDouble;
						return true;
					case "prioritizesurfactantfreecassettes":
						PrioritizeSurfactantFreeCassettes = XML.ParseBooleanValue(nav);
						return true;
					case "backfillorder":
						// A value that does not parse falls back to BackfillOrders.Mixed.
						BackfillOrder = Utils.ParseEnum<BackfillOrders>(nav.Value, BackfillOrders.Mixed);
						return true;
					case "backfillnodispense":
						BackfillNoDispense = XML.ParseBooleanValue(nav);
						return true;
					case "plates":
						XML.ParseAttributesAndChildren(nav, ParsePlates);
						return true;
					case "backfills":
						// Backfills are read only when every plate loaded. Backfill wells name
						// plates by index, so the plates section must come earlier in the file.
						if (!ParsePlateError)
							{
							XML.ParseAttributesAndChildren(nav, ParseBackfills);
							return true;
							}
						break;
					}
				return false;
				}

			private void ParsePlates(XPathNavigator nav)
				{
				try
					{
					string name = nav.Name.ToLowerInvariant();
					switch (name)
						{
						case "mode":
							// The mode element applies only to files below version 3. It sets the
							// by-volume flag on every fluid read so far, so the fluids section
							// must come before plates.
							if (FileVersion >= 3)
								break;
							bool by_vol = false;
							switch (nav.Value.Trim().ToLowerInvariant())
								{
								case "volume":
									by_vol = true;
									break;
								case "concentration":
									by_vol = false;
									break;
								// An unknown mode marks a parse error and leaves by_vol false, so
								// every fluid is set to concentration mode.
								default:
									ParseError = true;
									logger.Error("Invalid Mode = " + nav.Value);
									break;
								}
							foreach (Fluid f in ReadFluidArray)
								f.SetByVol(by_vol);
							break;
						case "plate":
							Plate plate = new Plate(this, PlateList.Count);
							// ReadFromXML returns true on failure. A failed plate, or one without
							// a plate type, is left out of PlateList and marks a plate error.
							if (plate.ReadFromXML(nav, NonFatalErrors))
								{
								ParseError = true;
								ParsePlateError = true;
								}
							else if (plate.PlateType == null)
								{
								ParseError = true;
								ParsePlateError = true;
								}
							else
								{
								// Only good plates are added and their Initializing flag cleared,
								// so plate indices follow the plates that loaded.
								Plate.AddPlateToList(ref PlateList, plate);
								plate.Initializing = false;
								}
							break;
						}
					}
				catch (Exception Ex)
					{
					ParseError = true;
					logger.Warn("Exception parsing plate:\n" + Utils.ExceptionString(Ex));
					}
				}

			private void ParseBackfills(XPathNavigator nav)
				{
				try
					{
					string name = nav.Name.ToLowerInvariant();
					if (name == "backfill")
						{
						BackfillGroup group = new BackfillGroup(this);
						if (group.ReadFromXML(nav))
							ParseError = true;
						else
							{
							List<int> plates_used = new List<int>();
							// Each stored well number splits into plate index, row and column. A
							// bad plate index or an out-of-range row or column marks a parse error
							// and stops this group's remaining wells; wells already added stay.
							// For example, plate 3 in a two-plate protocol stops the loop at once.
							foreach (int prc in group.ParsedOrClippedWells)
								{
								int p, r, c;
								Utils.SplitPRC(prc, out p, out r, out c);
								if (p >= PlateList.Count)
									{
									ParseError = true;
									logger.Warn("Plate index (" + p.ToString() + ") is invalid");
									break;
									}
								Utils.EnsureInList(plates_used, p);
								Plate plate = PlateList[p];
								if (r >= plate.Rows || c >= plate.Cols)
									{
									ParseError = true;
									logger.Warn("Plate r,c (" + r.ToString() + "," + c.ToString() + ") is invalid");
									break;
									}
								plate.Wells[r, c].AddBackfill(group, false);
								}
							}
						// The parse-time well list is emptied once the wells have been attached.
						group.ParsedOrClippedWells.Clear();
						}
					}
				catch (Exception Ex)
					{
					ParseError = true;
					logger.Warn("Exception parsing backfills:\n" + Utils.ExceptionString(Ex));
					}
				}

			private void ParseFluids(XPathNavigator nav)
				{
				// XPathNavigator.Value for an element is the joined text of its descendants.
				// Elements whose text is empty or whitespace are skipped, so a fluid element needs
				// child text to be read.
				if (string.IsNullOrWhiteSpace(nav.Value))           // white space is ignored
					return;
				string name = nav.Name.ToLowerInvariant();
				if (name == "fluid")
					{
					Fluid f = new Fluid(this, NextFluidIdx, true);
					// A fluid that fails to read is still added and flagged, so the error prompt
					// in OpenProtocol_complete can offer to load it anyway.
					if (f.ReadFromXML(nav))
						{
						ParseError = true;
						ParseFluidError = true;
						}
					ReadFluidArray.Add(f);                // Add the fluid to the list of fluids
					f.Initializing = false;
					NextFluidIdx++;
					}
				}

			private void ParseRevisions(XPathNavigator nav)
				{
				string name = nav.Name.ToLowerInvariant();
				if (name == "revision")
					{
					Revision r = new Revision();
					// A revision that fails to read marks a parse error and is dropped.
					if (r.ReadFromXML(nav))
						{
						ParseError = true;
						return;
						}
					Revisions.Add(r);
					}
				}

			private void ParseMetaData(XPathNavigator nav)
				{
				Meta m = ParseMetaDataSpecific(nav);
				if (m != null)
					{
					// A read failure or an ID already present marks a parse error; the first entry
					// for an ID is kept.
					if (m.ReadFromXML(nav) || MetaData.ContainsKey(m.ID))
						ParseError = true;
					else
						MetaData.Add(m.ID, m);
					}
				}

			public void							WriteBackfills(XmlWriter writer)
				{
				writer.WriteStartElement("Backfills");
				foreach (KeyValuePair<int, BackfillGroup> KVP in BackfillGroups)
					{
					BackfillGroup group = KVP.Value;
					List<int> wells = GetWellList(group.ID);
					// Groups with no wells are not written and so vanish on reload.
					if (wells.Count >= 1)
						{
						writer.WriteStartElement("Backfill");
						writer.WriteAttributeString("ClassID", group.ClassID.ToString(CultureInfo.InvariantCulture));
						writer.WriteAttributeString("Type", group.Type.ToString());
						// Param is left out for max-volume groups, because DelayedCalculate
						// rebuilds it from the wells after loading.
						if (!group.IsMaxVolBackfill)
							writer.WriteAttributeString("Param", group.Param.ToString(CultureInfo.InvariantCulture));
						writer.WriteStartElement("Wells");
						foreach (int prc in wells)
							{
							int p, r, c;
							// Each well is written as separate P, R and C attributes, split from
							// the well number in the same way ParseBackfills reads it.
							Utils.SplitPRC(prc, out p, out r, out c);
							writer.WriteStartElement("Well");
							writer.WriteAttributeString("P", p.ToString(CultureInfo.InvariantCulture));
							writer.WriteAttributeString("R", r.ToString(CultureInfo.InvariantCulture));
							writer.WriteAttributeString("C", c.ToString(CultureInfo.InvariantCulture));
							writer.WriteEndElement();
							}
						writer.WriteEndElement();
						writer.WriteEndElement();
						}
					}
				writer.WriteEndElement();
				}
			public void							WriteBackfillsDictionary(ref Dictionary<string, object> protocol)
				{
				Dictionary<string, object> backfills_data = new Dictionary<string, object>();
				foreach (KeyValuePair<int, BackfillGroup> KVP in BackfillGroups)
					{
					BackfillGroup group = KVP.Value;
					List<int> wells = GetWellList(group.ID);
					if (wells.Count >= 1)
						{
						Dictionary<string, object> backfill_data = new Dictionary<string, object>();
						backfill_data.Add("ClassID", group.ClassID.ToString(CultureInfo.InvariantCulture));
						backfill_data.Add("Type", group.Type.ToString());
						if (!group.IsMaxVolBackfill)
							backfill_data.Add("Param", group.Param.ToString(CultureInfo.InvariantCulture));
						Dictionary<string, object> wells_data = new Dictionary<string, object>();
						foreach (int prc in wells)
							{
							int p, r, c;
							Utils.SplitPRC(prc, out p, out r, out c);
							Dictionary<string, object> well_data = new Dictionary<string, object>();
							well_data.Add("P", p.ToString(CultureInfo.InvariantCulture));
							well_data.Add("R", r.ToString(CultureInfo.InvariantCulture));
							well_data.Add("C", c.ToString(CultureInfo.InvariantCulture));
							// The key names its position; plate 0, row 2, column 5 gives
							// Well_P0_R2_C5.
							wells_data.Add("Well_P" + p.ToString() + "_R" + r.ToString() + "_C" + c.ToString(), well_data);
							}
						backfill_data.Add("Wells", wells_data);
						// Each group goes into the protocol dictionary under Backfill_ followed by
						// its ID. Dictionary.Add throws on a repeated key, so this runs once per
						// dictionary.
						protocol.Add("Backfill_" + group.ID.ToString(), backfill_data);
						}
					}
				protocol.Add("Backfills", backfills_data);
				}
			private void						WriteProtocolSpecific(XmlWriter writer)
				{
				// The element names match the lower-cased cases in ReadProtocolCallbackSpecific.
				// Plates are written before backfills, which reading requires.
				writer.WriteElementString("BlockFluidOnCellFail", BlockFluidOnCellFail.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("ShowCellCountAsDispensed", ShowCellCountAsDispensed.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("CellDispenseMode", CellDispenseMode.ID.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("ShakePerFluid", ShakePerFluid.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("ShakePlateDuration", ShakeDuration.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("ShakePerWell", ShakePerWell.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("ShakeThresholdVolume", ShakeThreshold.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("PrioritizeSurfactantFreeCassettes", PrioritizeSurfactantFreeCassettes.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("BackfillOrder", BackfillOrder.ToString());
				writer.WriteElementString("BackfillNoDispense", BackfillNoDispense.ToString());
				writer.WriteStartElement("Plates");
				foreach (Plate plate in PlateList)
					plate.WriteToXML(writer);
				writer.WriteEndElement();
				WriteBackfills(writer);
				}
			public void							WriteProtocolSpecificDictionary(ref Dictionary<string, object> protocol)
				{
				// Builds the same settings and plate data as a dictionary for GxP log records.
				protocol.Add("BlockFluidOnCellFail", BlockFluidOnCellFail.ToString(CultureInfo.InvariantCulture));
				protocol.Add("ShowCellCountAsDispensed", ShowCellCountAsDispensed.ToString(CultureInfo.InvariantCulture));
				protocol.Add("ShakePerFluid", ShakePerFluid.ToString(CultureInfo.InvariantCulture));
				protocol.Add("ShakePlateDuration", ShakeDuration.ToString(CultureInfo.InvariantCulture));
				protocol.Add("ShakePerWell", ShakePerWell.ToString(CultureInfo.InvariantCulture));
				protocol.Add("ShakeThresholdVolume", ShakeThreshold.ToString(CultureInfo.InvariantCulture));
				protocol.Add("BackfillOrder", BackfillOrder.ToString());
				protocol.Add("BackfillNoDispense", BackfillNoDispense.ToString());
				List<Dictionary<string, object>> plates_data = new List<Dictionary<string, object>>();
				foreach (Plate plate in PlateList)
					plates_data.Add(plate.ToDictionary());
				protocol.Add("PLATE LIST", plates_data);
				WriteBackfillsDictionary(ref protocol);
				}

			public System.Collections.Generic.Dictionary<string, object> ToDictionary()
				{
                // A new list each time, so IDs referenced by an earlier write do not carry over.
                ReferencedMeta_temp = new List<int>(); // when we run threaded we do this once per write to xml now

                Dictionary<string, object> protocol_data = new Dictionary<string, object>();
				// Used as GxP data when loading and saving. Unlike WriteProtocol, it does not
				// clean placeholder metadata first.
				protocol_data.Add("Version", CurrentFileVersion.ToString(CultureInfo.InvariantCulture));			            // Version - two decimals, with a decimal 
				if (!string.IsNullOrWhiteSpace(Label))												                            // Label - Changes to stock
					protocol_data.Add("Label", Label);
				if (!string.IsNullOrWhiteSpace(Description))																    // Desc - This is a string that contains the user options for this file
					protocol_data.Add("Desc", Description);
				if (VolumeUnit != null)															                                // Protocol saves Volume, Molarity and Mass units
					protocol_data.Add("VolumeUnit", VolumeUnit.ID.ToString());
				if (MolarityConcentrationUnit != null)																        
					protocol_data.Add("MolarityConcentrationUnit", MolarityConcentrationUnit.ID.ToString());
				if (MassConcentrationUnit != null)
					protocol_data.Add("MassConcentrationUnit", MassConcentrationUnit.ID.ToString());

				//								Add fluid list to root
				List<Dictionary<string, object>> fluids_data = new List<Dictionary<string, object>>();
				// Fluids are serialized in list order with ToDictionary(false).
				for (int Idx = 0; Idx < Fluids.Count; Idx++)
					{
					fluids_data.Add(Fluids[Idx].ToDictionary(false));
					}

				protocol_data.Add("FLUID LIST", fluids_data);
				WriteProtocolSpecificDictionary(ref protocol_data);
				if (MetaData.Count > 0)
					{
					List<Dictionary<string, object>> meta_items = new List<Dictionary<string, object>>();
					foreach (KeyValuePair<int, Meta> KVP in MetaData)
						{
						// Only write out meta data that is used; i.e. is referenced from the Fluid meta list or a Plate meta list
						if (ReferencedMeta_temp != null && ReferencedMeta_temp.Contains(KVP.Key))
							KVP.Value.ToDictionary();
						}
					protocol_data.Add("PROTOCOL METADATA", meta_items);
					}
				return protocol_data;
				}
			public void							WriteProtocol(XmlWriter writer, string revision_name = null, bool is_embedded = false)
				{
				ReferencedMeta_temp = new List<int>();               // when we run threaded we do this once per write to xml now
				// Placeholder PCR fluid entries with an Undefined actor are dropped before
				// anything is written.
				CleanMetaDataSpecific();                        // Get rid of any meta data we are not using

				string ExeVersion = Utils.GetAssemblyVersionInfo();

				// With is_embedded, no document start or end is written, so the output can sit
				// inside another XML document.
				if (!is_embedded)
					writer.WriteStartDocument();
				// Root wraps the XMLRootElement node, which XML.ReadFromGxPFile and
				// XML.ReadFromFile look for when reading.
				writer.WriteStartElement("Root");
				writer.WriteStartElement(XMLRootElement);
				writer.WriteComment("Protocol files are intended for programmatic access.  File format may change without notice.");
				writer.WriteComment("Application: Version: " + Globals.SoftwareVersionPlus + ", DLL version: " + Globals.DLLVersion);
																																				// Version
				writer.WriteElementString("Version", CurrentFileVersion.ToString(CultureInfo.InvariantCulture));	// Protocol node - Version - two decimals, with a decimal 
				if (!string.IsNullOrWhiteSpace(Label))															// Label - Changes to stock
					writer.WriteElementString("Label", Label);
				if (!string.IsNullOrWhiteSpace(Description))													// Desc - This is a string that contains the user options for this file
					writer.WriteElementString("Desc", Description);
				if (VolumeUnit != null)														                    // Protocol saves Volume, Molarity and Mass units
					writer.WriteElementString("VolumeUnit", VolumeUnit.ID.ToString());
				if (MolarityConcentrationUnit != null)
					writer.WriteElementString("MolarityConcentrationUnit", MolarityConcentrationUnit.ID.ToString());
				if (MassConcentrationUnit != null)
					writer.WriteElementString("MassConcentrationUnit", MassConcentrationUnit.ID.ToString());


				//																																// Fluid list
				writer.WriteStartElement("Fluids");																                              // c---- Protocol node - Fluid List 
				for (int Idx = 0; Idx < Fluids.Count; Idx++)
					{
					// The color number written comes from the fluid's list position in the color
					// table, not from the fluid's own Color.
					Fluids[Idx].WriteToXML(writer, BridelorColor.Get(Idx).ColorNumber, -1, false);
					}
				writer.WriteEndElement();                                                                                   // Close Fluid List

				WriteProtocolSpecific(writer);

				if (MetaData.Count > 0)
					{
					writer.WriteStartElement("MetaData");
					foreach (KeyValuePair<int, Meta> KVP in MetaData)
						{
						// Only write out meta data that is used; i.e. is referenced from the Fluid meta list or a Plate meta list
						if (ReferencedMeta_temp != null && ReferencedMeta_temp.Contains(KVP.Key))
							KVP.Value.WriteToXML(writer);
						}
					writer.WriteEndElement();
					}
				// Revisions come last inside the protocol node, with revision_name passed through
				// to the revision writer.
				Revision.WriteRevisionListToXML(writer, Revisions, revision_name);
				writer.WriteEndElement();       														        // Close the Protocol node
				writer.WriteEndElement();
				if (!is_embedded)
					writer.WriteEndDocument();
				}
		#region Reading Stuff

		/// <summary>
		/// Used both when writing and as the root name passed to the XML readers.
		/// </summary>
		public static string XMLRootElement = "Protocol";
		public static string XMLGxPElement = "GxP";
		/// <summary>
		/// Read after a GxP read fails: zero leads to the import prompt, and any other value to
		/// refusal as modified outside GxP control.
		/// </summary>
		public static int GxPFoundHash = 0;

		/// <summary>
		/// Shared static loggers; logger also writes from the finalizer.
		/// </summary>
		private static ILog logger = LogManager.GetLogger("Debug");                          // Store loggers
		private static ILog user_logger = LogManager.GetLogger("User");

		static List<Fluid> ReadFluidArray = new List<Fluid>();				// Store fluids here while processing
		#endregion
		#region Validating XML Files


		public static bool  CheckTagsParentChild(string filePath, string parentString, string childString)
			{
			// Returns false only when both tags appear somewhere in the file. Otherwise, and also
			// when the file cannot be loaded, it returns true. For example, a child tag without
			// any parent tag gives true.
			bool result = true;

			try
				{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(filePath);

				XmlNodeList plateNode = xmlDoc.GetElementsByTagName(parentString);
				XmlNodeList checkASelectedPlate = xmlDoc.GetElementsByTagName(childString);

				if (checkASelectedPlate.Count > 0)
					{
					if (plateNode.Count > 0)
						{
						result = false;
						}
					else
						{
						result = true;
						}
					}
				else
					{
					result = true;
					}
				}
			catch (Exception ex)
				{
				Console.WriteLine("Error occurred while checking XML file: " + ex.Message);
				}

			return result;
			}
		private static void LoadSavePlaceholderIntoProtocol(Protocol NewProtocol, string PlaceHolderString, string ParentTag, bool saveProtocol = true)
			{
			try
				{
				// Load the XML protocol file into an XmlDocument
				XmlDocument xmlDoc = new XmlDocument();
				// The placeholder is written into the file on disk itself, not only into memory.
				xmlDoc.Load(NewProtocol.FilePath);
		
				// Get the root element of the protocol file
				XmlElement rootElement = xmlDoc.DocumentElement;

				// The parent is looked up as a direct child of the document element and is created
				// there if missing.
				XmlNode parentNode = rootElement.SelectSingleNode(ParentTag);
				if (parentNode == null)
					{
					// The node doesn't exist, so create it and append it to the root
					parentNode = xmlDoc.CreateElement(ParentTag);
					rootElement.AppendChild(parentNode);
					}

				// Create an XmlDocumentFragment object to store the placeholder as children
				XmlDocumentFragment fragment = xmlDoc.CreateDocumentFragment();

					// InnerXml parses the placeholder text, so it must be well-formed XML.
					fragment.InnerXml = PlaceHolderString;
					parentNode.AppendChild(fragment);
		


				// Save the modified protocol file
				xmlDoc.Save(NewProtocol.FilePath);

				// With saveProtocol false, the file is changed but not reread, which lets a caller
				// add several placeholders before a single reparse.
				if (saveProtocol)
					{
					// The reparse reads every section again, so what the first parse added goes.
					NewProtocol.PlateList.Clear();
					NewProtocol.BackfillGroups.Clear();
					NewProtocol.Revisions.Clear();
					NewProtocol.MetaData.Clear();
					// The reparse runs on the calling thread, which here is the dispatcher thread,
					// and clears IsLoading again in its finally block.
					OpenProtocol_work(NewProtocol, NewProtocol.FilePath, false);
					}
				}
			catch (Exception ex)
				{
				// Failures are written only to the console, and the load continues with whatever
				// was parsed.
				Console.WriteLine("Error: " + ex.Message);
				}
			}
		private static bool CheckNonExistentFluids(Protocol protocol)
			{
			try
				{
				XmlDocument xmlDoc = new XmlDocument();

				xmlDoc.Load(protocol.FilePath);

					// Absolute paths from /Protocol match only when Protocol is the document
					// element.
					XmlNodeList plateNodes = xmlDoc.SelectNodes("/Protocol/Plates/Plate");
				foreach (XmlNode plateNode in plateNodes)
				{
					XmlNodeList wellNodes = plateNode.SelectNodes("Wells/Well");
					foreach (XmlNode wellNode in wellNodes)
					{
						XmlNodeList fluidNodes = wellNode.SelectNodes("Fluid");
						foreach (XmlNode fluidNode in fluidNodes)
						{
							// int.Parse throws when the ID attribute is missing or not a number.
							// The catch below turns that into false as well.
							int fluidID = int.Parse(fluidNode.Attributes["ID"].Value);
							XmlNodeList fluidNodesMatchingID = xmlDoc.SelectNodes($"/Protocol/Fluids/Fluid[@ID='{fluidID}']");

							if (fluidNodesMatchingID.Count == 0)
							{
								// The fluid referenced in the well does not exist
								Console.WriteLine("Warning: The protocol is corrupt. Plate references non-existent fluids.");
								// Stops at the first well fluid whose ID has no matching fluid
								// definition.
								return false;
							}
						}
					}
				}

				Console.WriteLine("Protocol is valid.");
				return true;
				}
			catch (Exception ex)
				{
				Console.WriteLine("An error occurred while checking the protocol: " + ex.Message);
				return false;
				}
			}


		#region Open Protocol

		public delegate void LoadProtocolCompleteDelegate(Protocol NewProtocol, int Opt);
		public delegate bool OpenProtocolIfPossibleDelegate(string ProtocolPath);

		/// <summary>
		/// Runs on the UI thread through the dispatcher. It asks about parse errors, offers
		/// placeholders for missing plates or fluids, stops on FatalError, and only then adjusts
		/// the path for Opt and makes the protocol current. Obscure.End runs first, so the busy
		/// overlay clears whatever the outcome.
		/// </summary>
		private static void						OpenProtocol_complete(Protocol NewProtocol, int Opt = OPEN_NORMAL)
			{
			Reports.IsValid = false;
			BridelorRibbon.UpdateLastRun();
			Obscure.End(OBID.OPEN_PROTOCOL);

            // A single 8 by 12 plate element, added under Plates when the file has none.
            string placeHolderPlates = @"
                          <Plate>
                            <PlateType>Default96</PlateType>
                            <Rows>8</Rows>
                            <Cols>12</Cols>
                            <Name />
                            <AssayVolume>100000</AssayVolume>
                            <DMSOLimit>0.01</DMSOLimit>
                            <DontShake>False</DontShake>
                          </Plate>";

            // A single concentration fluid of class 0 with ID 99999999, added under Fluids when
            // the file has none.
            string placeHolderFluids = @"
                    <Fluid ID=""99999999"">
                        <Name>Placeholder Fluid</Name>
                        <ByVol>False</ByVol>
                        <Concentration>10000</Concentration>
                        <ConcentrationUnit>mM</ConcentrationUnit>
                        <ClassID>0</ClassID>
                    </Fluid>";

            // Answering No to any prompt sets FatalError, which is checked only after all the
            // prompts below.
            if (NewProtocol.ParsePlateError)
            {
                // it has a plate error
                // now, does it also have a fluid error?

                if (NewProtocol.ParseFluidError)
                {
                    if (Message.Show("S.Protocol.PlateFluidError.LoadAnyway", Message.ButtonSet.YesNo) == Results.No)
                        NewProtocol.FatalError = "Protocol load cancelled";
                }
                else
                {
                    // these hanging errors are about previously loaded protocols not being able to load,
                    // due to for example, NoDispenseVolCalculated
                    Message.CloseAllMessages();

                    if (Message.Show("S.Protocol.PlateError.LoadAnyway", Message.ButtonSet.YesNo) == Results.No)
                        NewProtocol.FatalError = "Protocol load cancelled";
                }
            }
            else if (NewProtocol.ParseFluidError)
            {
                if (Message.Show("S.Protocol.FluidError.LoadAnyway", Message.ButtonSet.YesNo) == Results.No)
                    NewProtocol.FatalError = "Protocol load cancelled";
            }

            // The static read buffer shows whether the file had fluid elements.
            bool readFluidArrayEmpty = ReadFluidArray.Count < 1;
            bool plateListEmpty = NewProtocol.PlateList.Count < 1;

            if (plateListEmpty) // no plates
            {
                if (readFluidArrayEmpty) // all plates and fluids are missing
                {
                    // these hanging errors are about previously loaded protocols not being able to load,
                    // due to for example, NoDispenseVolCalculated
                    Message.CloseAllMessages();

                    if (Message.Show("S.Protocol.NoPlateFluidInFileError.LoadAnyway", Message.ButtonSet.YesNo) == Results.No)
                        NewProtocol.FatalError = "Protocol load cancelled";
                    else
                    {
                        // The plate placeholder is written without a reparse and the fluid
                        // placeholder with one, so a single parse reads both.
                        LoadSavePlaceholderIntoProtocol(NewProtocol, placeHolderPlates, "Plates", false);
                        LoadSavePlaceholderIntoProtocol(NewProtocol, placeHolderFluids, "Fluids", true);
                    }

                }
                else // fluids are okay
                {
                    // these hanging errors are about previously loaded protocols not being able to load,
                    // due to for example, NoDispenseVolCalculated
                    Message.CloseAllMessages();

                    if (Message.Show("S.Protocol.NoPlateInFileError.LoadAnyway", Message.ButtonSet.YesNo) == Results.No)
                        NewProtocol.FatalError = "Protocol load cancelled";
                    else
                    {
                        LoadSavePlaceholderIntoProtocol(NewProtocol, placeHolderPlates, "Plates", true); // only the plates needs placeholder info added, as there are fluids
                    }
                }
            }
            else if (readFluidArrayEmpty) // but plates are okay
            {
                // these hanging errors are about previously loaded protocols not being able to load,
                // due to for example, NoDispenseVolCalculated
                Message.CloseAllMessages();

                if (Message.Show("S.Protocol.NoFluidInFileError.LoadAnyway", Message.ButtonSet.YesNo) == Results.No)
                    NewProtocol.FatalError = "Protocol load cancelled";
                else
                {
                    LoadSavePlaceholderIntoProtocol(NewProtocol, placeHolderFluids, "Fluids", true); // only the fluid needs placeholder info added
                }
            }

            // Emptied here so the next load starts with a clean static buffer.
            ReadFluidArray.Clear();

            if (NewProtocol.FatalError != null)
				{
				Message.Show("Protocol.Error.Title", UILocalization.GetString("Protocol.Error.Title"), NewProtocol.FatalError, Message.ButtonSet.Close);
				return;
				}
			MRU.AddToMRU(NewProtocol.FilePath);
			switch (Opt)
				{
				case Protocol.OPEN_COPY:									// In opening a copy we need to set the new path
					// A copy gets a unique name in the same folder with the same extension and is
					// marked dirty, so saving never overwrites the source.
					string path = System.IO.Path.GetDirectoryName(NewProtocol.FilePath) + "\\" + Path.GetFileNameWithoutExtension(NewProtocol.FilePath);
					string ext = Path.GetExtension(NewProtocol.FilePath);
					NewProtocol.FilePath = Utils.MakeUniqueFileName(path, ext);
					break;
				case Protocol.OPEN_TEMPLATE:
					// A template's path becomes its file name without extension in the session
					// folder. For example, assay.tddt becomes assay, which makes MustUseSaveAs
					// true.
					string template_path = System.IO.Path.Combine(Globals.SessionProtocolFolder, Path.GetFileNameWithoutExtension(NewProtocol.FilePath));
					NewProtocol.FilePath = template_path;
					break;
				case Protocol.OPEN_NORMAL:
					break;
				}
			// Copies and templates start dirty, so leaving them triggers a save prompt.
			if (Opt != Protocol.OPEN_NORMAL)
				NewProtocol.MarkDirty();
			NewProtocol.OpenProtocolComplete();
			// The label, when present, is shown as a splash message.
			if (!string.IsNullOrWhiteSpace(NewProtocol.Label))
				Globals.MainWindow.ShowSplashMessage(NewProtocol.Label);
			}

		private static					void OpenProtocol_thread(object o)              // OpenProtocol runs this on a thread when we click ok on the OnExecuteOpen routine
			{
			// The array order (protocol, path, option) must match the one OpenProtocol builds.
			object[] objarr = (object[])o;
			Protocol newprotcol = (Protocol)(objarr[0]);
			string protocolpath = (string)(objarr[1]);
			int Opt = (int)(objarr[2]);
			OpenProtocol_work(newprotcol, protocolpath, false);
			// Completion is queued on the UI dispatcher because it updates windows.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
			new Protocol.LoadProtocolCompleteDelegate(OpenProtocol_complete), newprotcol, Opt);   // This runs our call back back on the main thread (because it updates the UI and therefore we have no choice
			}
		public static void OpenProtocol(string ProtocolPath, int Opt = OPEN_NORMAL)
			{
            // when report tab is open and then you open a new file,
            // seems to need a refresh

            Reports.IsValid = false;
			BridelorRibbon.UpdateLastRun();

			// A template path forces OPEN_TEMPLATE whatever the caller passed.
			if (Utils.IsTemplate(ProtocolPath))
				Opt = Protocol.OPEN_TEMPLATE;
			// Templates leave the session folder alone, so later dialogs keep starting in the
			// user's protocol folder.
			if (Opt != OPEN_TEMPLATE)
				Globals.SessionProtocolFolder = Path.GetDirectoryName(ProtocolPath);
			Obscure.Begin(OBID.OPEN_PROTOCOL, UILocalization.GetStringWithParameter("S.Open.Reading", Path.GetFileName(ProtocolPath)));
			// The protocol is built on the calling thread and parsed on the worker. It stays
			// loading until OpenProtocol_work's finally block runs.
			Protocol NewProtocol = new Protocol(ProtocolPath);
			try
				{
				Thread PType = new Thread(OpenProtocol_thread) { Name = "OpenProtocol" };
				Object[] critical_data = new object[3] { NewProtocol, ProtocolPath, Opt};
				PType.Start(critical_data);
				}
			catch (Exception ex) { logger.Error("Exception starting OpenProtocol_thread:\n" + Utils.ExceptionString(ex)); Obscure.End(OBID.OPEN_PROTOCOL); }
			}


		private static bool						OpenProtocol_work(Protocol newprotcol, string protocolpath, bool JustCheck = false)
			{
			try
				{
				// Error state is reset so that a reparse, as in LoadSavePlaceholderIntoProtocol,
				// starts clean.
				newprotcol.FatalError = null;
				newprotcol.ParseError = false;
				newprotcol.NonFatalErrors.Clear();

				// Returns true on failure and false on success. The GxP read is tried first; when
				// it fails, a file without a GxP hash can be imported after confirmation, while a
				// hash mismatch is refused.
				if (!XML.ReadFromGxPFile(protocolpath, XMLRootElement, newprotcol.ReadProtocolCallback))
					{
					bool loadFile = false;
					if (GxPFoundHash == 0)
						{
						Event.LogGxP("GXP FILE", "IMPORT", "PROTOCOL", "Attempt to open protocol file '" + protocolpath + "' which was created with non-GxP managed software.");

						MessageBoxResult response = MessageBox.Show("The protocol file you are opening is not GxP managed.  Would you like to import and move this file to GxP management?\n\nNote that you will need to save this file for it to be fully GxP managed.", "Non-GxP Managed Protocol File ", MessageBoxButton.YesNo, MessageBoxImage.Warning);
						if (response == MessageBoxResult.No)
						{
							Event.LogGxP("GXP FILE", "IMPORT", "PROTOCOL", "User has declined importing non-GxP controlled protocol file '" + protocolpath + "'");
							newprotcol.FatalError = "Non-GxP managed file will not be opened";
							loadFile = false;
						}
						else
						{
							Event.LogGxP("GXP FILE", "IMPORT", "PROTOCOL", "User has imported non-GxP managed protocol file '" + protocolpath + "'");
							loadFile = true;
						}
						}
					else
						{
						Event.LogGxP("GXP FILE", "INVALID", "PROTOCOL", "An attempt was made to a protocol file '" + protocolpath + "', but failed to validate as the GxP hashcode does not match.  This means the file was modified outside of this GxP software.");
						newprotcol.FatalError = "File has been modified outside of GxP control and will not be opened";
						loadFile = false;
						}
					// After an accepted import, the file is read without GxP validation through
					// the same callback.
					if (loadFile)
						XML.ReadFromFile(protocolpath, XMLRootElement, newprotcol.ReadProtocolCallback);
					else
						return true;
					}
				// A newer file version gives only a warning; the parse result is kept.
				if (newprotcol.FileVersion > CurrentFileVersion && !JustCheck)
					Message.SafeShowError(Errors.FileVersion);
				}
				catch (Exception Ex)
				{
				// Missing drive, folder or file gets its own message naming the path; any other
				// exception gets a generic read error.
				if (Ex is DriveNotFoundException || Ex is DirectoryNotFoundException || Ex is FileNotFoundException)
					{
					logger.Error("Exception finding protocol file (drive,directory, or file not found) " + protocolpath + ":\n" + Utils.ExceptionString(Ex));
					newprotcol.FatalError = UILocalization.GetStringWithParameter("Protocol.Error.CantFind", protocolpath);
					}
				else
					{
					logger.Error("Exception reading protocol file " + protocolpath + ":\n" + Utils.ExceptionString(Ex));
					newprotcol.FatalError = UILocalization.GetString("Protocol.Error.CantRead");
					}
				return true;
				}
			finally
				{
				// Runs on every path, so even a failed load stops suppressing undo points and GxP
				// entries.
				newprotcol.IsLoading = false;
				}
			return false;
			}


		public static Protocol	CheckForValidProtocol(string ProtocolPath)
			{
			// Parses on the calling thread with JustCheck set, so no version message appears. Any
			// fatal or parse error gives null, and the protocol returned is not made current.
			Protocol NewProtocol = new Protocol(ProtocolPath);
			try
				{
				OpenProtocol_work(NewProtocol, ProtocolPath, true);
				if (NewProtocol.FatalError != null || NewProtocol.ParseError)
					{
					logger.Warn("Invalid template: " + ProtocolPath);
			                return null;
					}
				}
			catch
				{ return null; }
			return NewProtocol;
			}
		private bool							ShowProtocolErrorsCommon()
			{
			// Gives true on every call after the first, which makes ShowProtocolErrors skip its
			// checks.
			if (ErrorsShown)
				return true;
			ErrorsShown = true;
			// A parse error shows one error and skips the list of non-fatal warnings.
			if (ParseError)
                {
                Message.ShowError(Errors.ParseProtocol);
				return false;
                }

			// Each warning becomes a bullet line in a centred panel shown in a single message.
			if (NonFatalErrors.Count > 0)
				{
				StackPanel warnings = new StackPanel(){HorizontalAlignment = HorizontalAlignment.Center};
				foreach (string warning in NonFatalErrors)
					{
					BridelorBulletText bullet = new BridelorBulletText(warning){BulletBrush = Brushes.Black};
					warnings.Children.Add(bullet);
					}
				
				Message.Show("Protocol.Warn.Title", UILocalization.GetString("Protocol.Warn.Title"), warnings, Message.ButtonSet.Close);
				}
			return false;
			}


		#endregion
		#endregion

		#region Dirt the file,  Open the file and Save the file stuff

		public static void PromptAndOpenProtocol(bool OpenCopy = false)
			{
			Globals.MainWindow.Activate();
			Microsoft.Win32.OpenFileDialog Dlg = new Microsoft.Win32.OpenFileDialog();			// Open file dialog box
			Utils.VetProtocolFolder(Dlg);
			// Cancelling the dialog opens nothing. OpenCopy makes the chosen file open as a copy
			// under a new unique name.
			Dlg.DefaultExt = ".tdd";															// Default file extension#
			Dlg.Filter = "Protocol files|*.tdd;*.aldanix|All files|*.*";					    // Filter files by extension
			if (OpenCopy)
				Dlg.Title = UILocalization.GetString("S.Open.OpenCopy");
			Nullable<bool> result = Dlg.ShowDialog();											// Show open file dialog box
			if (result == true)																	// Process open file dialog box results 
				Protocol.OpenProtocol(Dlg.FileName, OpenCopy ? Protocol.OPEN_COPY: Protocol.OPEN_NORMAL);			// Open document 
			}
		public static void PromptAndOpenTemplate()
			{
			string TemplatesPath = string.Empty;

			Globals.MainWindow.Activate();
			Microsoft.Win32.OpenFileDialog Dlg = new Microsoft.Win32.OpenFileDialog();			// Open file dialog box
			Utils.VetProtocolFolder(Dlg);
			// A chosen file always opens as a template.
			Dlg.DefaultExt = ".tddt";																 // Default file extension#
			Dlg.Filter = "Template files|*.tddt|All files|*.*";						 // Filter files by extension
			Dlg.Title = UILocalization.GetString("S.Open.OpenTemplate");
			Dlg.InitialDirectory = TemplatesPath;
			Nullable<bool> result = Dlg.ShowDialog();											// Show open file dialog box
			if (result == true)																	// Process open file dialog box results 
				Protocol.OpenProtocol(Dlg.FileName, Protocol.OPEN_TEMPLATE);					    // Open document 
			}
		public static bool MustUseSaveAs()
			{
			// True when the current protocol has no path or its extension is not exactly ".tdd".
			// The comparison is case-sensitive, so run.TDD also needs Save As.
			if (Globals.CurrentProtocol == null)
				return false;
			if (string.IsNullOrWhiteSpace(Globals.CurrentProtocol.FilePath))
				return true;

			string ext = Path.GetExtension(Globals.CurrentProtocol.FilePath);
			return ext != ".tdd";
			}
		/// <summary>
		/// Returns true when the save was aborted or failed and false when it succeeded or had
		/// nothing to do. The XML is built in a memory stream first, so the file is written only
		/// after the whole document exists.
		/// </summary>
		private static bool Save(bool ForceSave = false, bool IsTemplate = false, bool IsOverwrite = false)
			{
			if (Globals.CurrentProtocol == null)
				return false;

			bool already_template = Utils.IsTemplate(Globals.CurrentProtocol.FilePath);
			// A file at a template path can be saved only when IsTemplate is true.
			if (already_template && !IsTemplate)
				{
				logger.Error("InvalidSaveTemplate");
				Message.ShowError(Errors.InvalidSaveTemplate);
				return true;
				}
			if (Globals.CurrentProtocol.PreSave())
				return true;
			// Without ForceSave, a clean protocol is not written.
			if (!ForceSave && !Globals.CurrentProtocol.IsDirty)
				return false;

			MRU.AddToMRU(Globals.CurrentProtocol.FilePath);

			try
				{
				if (!IsTemplate)
					Globals.SessionProtocolFolder = Path.GetDirectoryName(Globals.CurrentProtocol.FilePath);	// preserved across protocols allowing for default per session

				bool file_exists = File.Exists(Globals.CurrentProtocol.FilePath);

				string xml;
				System.IO.MemoryStream mem_stream = new System.IO.MemoryStream();
				using (System.Xml.XmlWriter xml_file_contents = System.Xml.XmlWriter.Create(mem_stream, XML.GetWriterSettings()))
					{
					logger.Debug("Saving protocol " + Globals.CurrentProtocol.FilePath);

					Dictionary<string, object> protocol_data = new Dictionary<string, object>();
					protocol_data.Add("format", "PROTOCOL");
					protocol_data.Add("path", Globals.CurrentProtocol.FilePath);
					protocol_data.Add("protocol", Globals.CurrentProtocol.ToDictionary());

					// The GxP entry records whether an existing file is replaced and carries a
					// dictionary snapshot of the protocol.
					if (file_exists)
						Event.LogGxP("FILE", "OVERWRITE", "PROTOCOL", "Overwriting protocol in file " + Globals.CurrentProtocol.FilePath, Event.GxPTypeData("PROTOCOL", protocol_data));
					else
						Event.LogGxP("FILE", "SAVE", "PROTOCOL", "Saving protocol to file " + Globals.CurrentProtocol.FilePath, Event.GxPTypeData("PROTOCOL", protocol_data));

					Utils.UpdateWindowTitle();
					Globals.CurrentProtocol.WriteProtocol(xml_file_contents);
					// Flush pushes the writer's buffer into the stream, and Seek rewinds it, so
					// the reader sees the whole document.
					xml_file_contents.Flush();
					StreamReader sr = new StreamReader(mem_stream);
					mem_stream.Seek(0, SeekOrigin.Begin);
					xml = sr.ReadToEnd();
					}

				File.WriteAllText(Globals.CurrentProtocol.FilePath, xml);
				// Cleared only after File.WriteAllText succeeds; a write failure leaves the
				// protocol dirty.
				Globals.CurrentProtocol.ClearDirty();
				}
			catch (Exception Ex)
				{
				// A permission failure gets its own message; every other failure gets a general
				// write error.
				Message.Show("Protocol.Error.Title", UILocalization.GetString("Protocol.Error.Title"), UILocalization.GetString(Ex is UnauthorizedAccessException ? "Protocol.Error.WriteAccess" : "Protocol.Error.CantWrite"), Message.ButtonSet.Close);
				return true;
				}
			return false;
			}


		public static bool SaveProtocol()
			{
			// Returns true when the save was cancelled or failed.
			return MustUseSaveAs() ? PromptForSaveAsProtocol() : Save();
			}

		public static bool PromptForSaveAsProtocol()
			{
			if (Globals.CurrentProtocol == null)
				return false;
			Globals.MainWindow.Activate();
			Microsoft.Win32.SaveFileDialog Dlg = new Microsoft.Win32.SaveFileDialog();			// Save file dialog box
			Utils.VetProtocolFolder(Dlg, Globals.CurrentProtocol.FilePath);
			Dlg.FileName = Path.GetFileNameWithoutExtension(Globals.CurrentProtocol.FilePath);	// First reference file and folder paths to reference default name
			Dlg.DefaultExt = ".tdd";															// Default file extension
			Dlg.Filter = "Protocol files|*.tdd";													// Filter files by extension
			Nullable<bool> result = Dlg.ShowDialog();											// Show save file dialog box
			// Cancelling returns true, which callers treat as cancelling their own action.
			if (result != true)																	// Process save file dialog box results 
				{
				return true;																	// Canceled from closing
				}
			Revision.LockCurrentRevision();		// Editing a file before was under a revision number, and if the name changed the revision would "blank out" and revert with no notice in the string it uses for protocol name and rev
			Globals.CurrentProtocol.FilePath = Dlg.FileName;									// Save document
			// ForceSave writes the file even when nothing changed since the last save.
			return Save(true, false, Dlg.OverwritePrompt);
			}

		public static bool ValidForNoPromptSave()
			{
			// True when no protocol is current, or when the path ends exactly in ".tdd".
			if (Globals.CurrentProtocol == null)
				return true;
			string ext = Path.GetExtension(Globals.CurrentProtocol.FilePath);
			return ext == ".tdd";
			}

		public static bool CheckForNoRevert()
			{
			// True means the caller should not reopen: the protocol is unchanged, or the user
			// cancelled the revert. It assumes a current protocol exists.
			if (!Globals.CurrentProtocol.IsDirty)
				{
				logger.Debug("Request to open current non-dirty protocol ... ignoring");
				return true;
				}

			if (Message.Show("S.RevertProtocol", new List<string> { "S.Cancel", "S.Revert" }, new List<Results> { Results.Cancel, Results.Continue },
				new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary}, null) != Results.Continue)
				return true;
			return false;
			}
		public static bool PromptAndSaveIfNeeded(bool IsStartOfRun = false, bool ExitMessage = false, string reason = "")                                 // If we are doing a "Save as new file" then we do prompt no matter what...
			{
			// Returns true to cancel the caller's action. A clean or missing protocol returns
			// false without asking.
			if (Globals.CurrentProtocol == null || !Globals.CurrentProtocol.IsDirty)
				return false;
			
			string default_button = null;
			Brush brush = null;
			Results start_response = Results.Cancel;
			string event_string = "User is prompted to save protocol " + reason + " ";
            // At the start of a run, Continue (the default button) proceeds without saving and
            // Save As is also offered; otherwise the choices are Save, Don't Save and Cancel.
            if (IsStartOfRun)
                {
                start_response = Message.Show("S.SaveDirty.Title", "S.SaveBeforeContinue.Message",
                    new List<string> { "S.Continue", "S.Save", "S.SaveAs", "S.Cancel" },
                    new List<Results> { Results.No, Results.Yes, Results.Special, Results.Cancel },
                    new List<ButtonStyle> { ButtonStyle.Tertiary, ButtonStyle.Primary, ButtonStyle.Secondary, ButtonStyle.Secondary },
                    new List<DefaultCancel>{DefaultCancel.Default, DefaultCancel.Neither, DefaultCancel.Neither, DefaultCancel.Cancel}, null, null, default_button, brush);
                }
			else
                {
                start_response = Message.Show("S.SaveDirty.Title", ExitMessage ? "S.SaveBeforeExit.Message" : "S.SaveBeforeContinue.Message",
                    new List<string> { "S.Save", "S.DontSave", "S.Cancel" },
                    new List<Results> { Results.Yes, Results.No, Results.Cancel },
                    new List<ButtonStyle> { ButtonStyle.Primary, ButtonStyle.Secondary, ButtonStyle.Secondary },
                    new List<DefaultCancel> { DefaultCancel.Neither, DefaultCancel.Neither, DefaultCancel.Both }, null, null, default_button, brush);
                }
			if (start_response == Results.Cancel)
				{
				event_string += "but cancels action.";
				Event.LogGxP("FILE", "CANCEL",  "PROTOCOL",  event_string);
				return true;                                                            //cancel save action
				}
			if (start_response == Results.No)
				{
				event_string += "but chooses to continue without saving.";
				Event.LogGxP("FILE", "NO SAVE", "PROTOCOL", event_string);
				return false;															// We don't "really" cancel the save operation, we just don't save the old protocol 
				}																	// save old protocol and open new one.
			// A plain Save on a ".tdd" path saves in place. Save As, or any other path, opens the
			// Save As dialog. A cancelled or failed save returns true, so the caller stops.
			if (start_response != Results.Special && Protocol.ValidForNoPromptSave())  // Only check if special if it was VALID for save as (if file not named!!!) otherwise use current name
				{
				event_string += "and chooses to save protocol before continuing.";
				Event.LogGxP("FILE", "RESPOND", "PROTOCOL", event_string);
				if (Protocol.SaveProtocol())												         // We save and if the suer canceles from save we cancel
					return true;
				}
			else
				{
				event_string += "and chooses to save protocol before continuing.";
				Event.LogGxP("FILE", "RESPOND", "PROTOCOL", event_string);
				if (Protocol.PromptForSaveAsProtocol())
					return true;
				}
			return false;
			}
		public static bool OpenProtocolIfPossible(string ProtocolPath)
			{
			// No protocol is opened while the run view is active, and nothing opens if the user
			// cancels the save prompt.
			if (Globals.MainWindow.RunViewIsActive())
				return false;

			if (Protocol.PromptAndSaveIfNeeded(false, false, "on opening protocol"))
				return false;
			Protocol.OpenProtocol(ProtocolPath);
            
			return true;
			}

		#endregion

		#region Meta Data code

		public Meta				GetMeta(int ID)
			{
			// Returns null for unknown IDs.
			if (MetaExists(ID))
				return MetaData[ID];
			return null;
			}
		public bool				MetaExists(int ID)
			{
			return MetaData.ContainsKey(ID);
			}
		public int				GetNewMetaID()
			{
			// Starts at MetaIDBase and moves the base past the ID returned. With base 0 and IDs 0
			// and 1 taken, it returns 2 and the base becomes 3. IDs below the base that are freed
			// later are not reused.
			for (int ID = MetaIDBase; ID < int.MaxValue; ID++)
				{ // There will always be an unused number below int.maxvalue
				if (!MetaExists(ID))
					{
					MetaIDBase = ID + 1;
					return ID;
					}
				}
			logger.Error("Internal error calcluating next meta ID");
			Message.SafeShowError(Errors.MetaCreate);
			return int.MaxValue;
			}
		public int				AddMetaData(Meta m)
			{
			// Only a negative ID gets a new one. Dictionary.Add throws if the ID is already taken.
			if (m.ID < 0)
				m.SetID(GetNewMetaID());
			MetaData.Add(m.ID, m);
			return m.ID;
			}
		/// <summary>
		/// Returns the first entry in list order whose runtime type equals the requested type
		/// exactly; subclasses do not match. Unknown IDs are skipped.
		/// </summary>
		public Meta				FindMetaByType(List<int> meta_ids, Type type)
			{
			if (meta_ids == null)
				return null;
			foreach (int id in meta_ids)
				{
				Meta m = GetMeta(id);
				if (m != null && type.Equals(m.GetType()))
					return m;
				}
			return null;
			}
			#endregion

		#region Bulk Fluid or So Stuffs

		public bool		HasCountedCellFluids
			{
			get { return CountedCellFluidQty > 0; }
			}
		public bool		HasBulkCellFluids
			{
			get { return BulkCellFluidQty > 0; }
			}
		public bool		HasDMSOFluids
			{
			get { return DMSOFluidQty > 0; }
			}
		public bool		HasAqueousFluids
			{
			get { return AqueousFluidQty > 0; }
			}
		/// <summary>
		/// DMSO is shown when DMSO fluids exist or no aqueous ones do, so an empty protocol shows
		/// DMSO and hides aqueous.
		/// </summary>
		public bool		ShowDMSO
			{										 get										{ return HasDMSOFluids || !HasAqueousFluids; }
			}
		public bool		ShowAqueous
			{										 get										{ return HasAqueousFluids;	}
			}
		/// <summary>
		/// Wizard fluids that are not yet in the list are counted too.
		/// </summary>
		public int		TotalFluidCount
			{										 get										{ return Fluids.Count + WizardFluids.Count; }
			}
		#endregion
		#region GxP wrapper for IsDirty
		/// <summary>
		/// True only when this very instance is the global current protocol.
		/// </summary>
		public bool IsCurrent
			{										 get										{ return Globals.CurrentProtocol == this; }
			}

		private string		_Label				= "";
		public string		Label				{							  get					{ return _Label; }
															set
																{
																// The comparison uses the value before trimming, and
																// NotNullTrimmed supplies what is logged and stored.
																if (_Label == value)
																	return;
																if (!IsLoading)
																	{
																	UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.ProtocolLabel");
																	Event.LogGxP("PROTOCOL", "MODIFY", "DATA", "Protocol Label has changed from '" + _Label + "' to '" + Utils.NotNullTrimmed(value) + "'");
																	}
																_Label = Utils.NotNullTrimmed(value);
																OnPropertyChanged("Label");
																}
							}
		/// <summary>
		/// Set only from the desc element while reading, so it has no undo point or log entry.
		/// </summary>
		public string		Description			{							  get; protected set; }

		public Unit			VolumeUnit			{							  get					{ return _VolumeUnit; }
															set
																{
																// A null assignment is ignored, so the unit can
																// never be cleared. UnitsChange is broadcast only
																// when this protocol is current, which keeps
																// construction and background protocols quiet.
																if (Object.ReferenceEquals(_VolumeUnit, value))
																	return;
																if (value == null)
																	return;
																if (!IsLoading)
																	{
																	UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Units");
																	Event.LogGxP("PROTOCOL", "MODIFY", "DATA", "Protocol Volume Unit has changed from '" + _VolumeUnit.Name + "' to '" + value.Name + "'");
																	}
																_VolumeUnit = value;
																OnPropertyChanged("VolumeUnit");
																if (IsCurrent)
																	Globals.SendGlobalEvent(GlobalEvents.UnitsChange);
																}
							}
		public Unit			MolarityConcentrationUnit { get { return _MolarityConcentrationUnit; }
															set
																{
																// Same rules as VolumeUnit: no null, undo and log
																// only outside loading, and the broadcast only when
																// current.
																if (Object.ReferenceEquals(_MolarityConcentrationUnit, value))
																	return;
																if (value == null)
																	return;
																if (!IsLoading)
																	{
																	UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Units");
																	Event.LogGxP("PROTOCOL", "MODIFY", "DATA", "Protocol Molarity Concentration Unit has changed from '" + _MolarityConcentrationUnit.Name + "' to '" + value.Name + "'");
																	}
																_MolarityConcentrationUnit = value;
																OnPropertyChanged("MolarityConcentrationUnit");
																if (IsCurrent)
																	Globals.SendGlobalEvent(GlobalEvents.UnitsChange);
																}
							}
		public Unit			MassConcentrationUnit	{ get { return _MassConcentrationUnit; }
															set
																{
																// Same rules again, for the mass concentration unit.
																if (Object.ReferenceEquals(_MassConcentrationUnit, value))
																	return;
																if (value == null)
																	return;
																if (!IsLoading)
																	{
																	UndoRedo.CreateProtocolParamsUndoPointAndClose("S.Undo.Units");
																	Event.LogGxP("PROTOCOL", "MODIFY", "DATA", "Protocol Mass Concentration Unit has changed from '" + _MassConcentrationUnit.Name + "' to '" + value.Name + "'");
																	}
																_MassConcentrationUnit = value;
																OnPropertyChanged("MassConcentrationUnit");
																if (IsCurrent)
																	Globals.SendGlobalEvent(GlobalEvents.UnitsChange);
																}
							}

		public void MarkDirty()
			{
			// There is no equality check, so every call notifies. The report tab is invalidated,
			// and the plates are redrawn only when the reports had been valid.
			bool ReportsWereValid = Reports.IsValid;
			_IsDirty = true;
			// The first edit ends a protocol's new status.
			IsNew = false;
			Reports.IsValid = false; // mark report tab as dirty

			if (ReportsWereValid)
				Globals.MultiPlate.Redraw();
			BridelorRibbon.UpdateLastRun();
			OnPropertyChanged("IsDirty");
			}
		public void ClearDirty()
			{
			// Called after a successful write, so IsDirty is false again until the next MarkDirty.
			_IsDirty = false;
			OnPropertyChanged("IsDirty");
			}
		#endregion
		}
	}
