/*
 * Shows a modal dialog that lets the user pick a well plate and then either start a guided
 * alignment or apply a manual adjustment. ShowBlocking prepares the device, shows the window, and
 * afterwards closes the device unless the caller asked to keep it open. On load, the window builds
 * a plate list and a matching label list for the combo box. Picking a plate sets CurrentWellPlate,
 * whose change callback decides whether guided alignment is allowed. The combo selection is kept
 * in a static field across openings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using System.Security.Permissions;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

using log4net;

namespace Bridelor
{
	public partial class A1Window : Window
	{
		private const int GuidedPage = 0;

		private const int ManualPage = 1;

		public static readonly DependencyProperty A1PlateLabelsProperty = DependencyProperty.Register("A1PlateLabels", typeof(ObservableCollection<string>), typeof(A1Window), null);

		public static readonly DependencyProperty CurrentWellPlateProperty = DependencyProperty.Register("CurrentWellPlate", typeof(WellPlate), typeof(A1Window), new PropertyMetadata(new PropertyChangedCallback(CurrentWellPlateChanged)));

		public static readonly DependencyProperty OkForGuidedAlignProperty = DependencyProperty.Register("OkForGuidedAlign", typeof(bool), typeof(A1Window), new PropertyMetadata(false));

		public static readonly DependencyProperty PageProperty = DependencyProperty.Register("Page", typeof(int), typeof(A1Window), new PropertyMetadata(0));

		/// <summary>
		/// Kept in step with A1PlateLabels, so combo index i always refers to plate i here.
		/// </summary>
		private List<WellPlate> A1WellPlates = new List<WellPlate>();

		/// <summary>
		/// Blocks Tab_Checked while InitializeComponent runs, since the XAML can raise Checked
		/// events before the controls used by SetPage exist.
		/// </summary>
		private bool Initializing = true;

		private bool LeaveDeviceOpen;

		/// <summary>
		/// A null value means list mode; the constructor sets it to null, so the plate combo is
		/// always built.
		/// </summary>
		private string FixedPlateID;

		private static readonly ILog logger = LogManager.GetLogger("Debug");

		private static readonly ILog user_logger = LogManager.GetLogger("User");

		/// <summary>
		/// Static, so the selection survives between windows in the same process; it is only
		/// written when OK is clicked.
		/// </summary>
		private static int SavedSelectedIndex = 0;

		private bool FixedPlate
		{
			get
			{
				return FixedPlateID != null;
			}
		}

		private bool PlateList
		{
			get
			{
				return !FixedPlate;
			}
		}

		private ObservableCollection<string> A1PlateLabels
		{
			get
			{
				return (ObservableCollection<string>)GetValue(A1PlateLabelsProperty);
			}
			set
			{
				SetValue(A1PlateLabelsProperty, value);
			}
		}

		public WellPlate CurrentWellPlate
		{
			get
			{
				return (WellPlate)GetValue(CurrentWellPlateProperty);
			}
			set
			{
				SetValue(CurrentWellPlateProperty, value);
			}
		}

		private static void CurrentWellPlateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			A1Window a1Window = o as A1Window;
			if (a1Window == null)
			{
				return;
			}
			string plateId = a1Window.CurrentWellPlate.ID;
			// Only these four built-in IDs enable guided alignment; any other plate leaves just
			// the manual page usable.
			if (plateId == "Default96" || plateId == "Default384" || plateId == "Default1536" || plateId == "DefaultArray0")
			{
				a1Window.OkForGuidedAlign = true;
			}
			else
			{
				a1Window.OkForGuidedAlign = false;
			}
		}

		private bool OkForGuidedAlign
		{
			get
			{
				return (bool)GetValue(OkForGuidedAlignProperty);
			}
			set
			{
				SetValue(OkForGuidedAlignProperty, value);
			}
		}

		public int Page
		{
			get
			{
				return (int)GetValue(PageProperty);
			}
			set
			{
				SetValue(PageProperty, value);
			}
		}

		public A1Window(bool LeaveDeviceOpen)
		{
			InitializeComponent();
			// Cleared only after InitializeComponent, so later tab clicks switch pages normally.
			Initializing = false;
			LayoutRoot.DataContext = this;
			this.LeaveDeviceOpen = LeaveDeviceOpen;
			FixedPlateID = null;
			if (FixedPlate)
			{
				CurrentWellPlate = WellPlate.FindWellPlateByFullID(FixedPlateID);
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CenterRelative(this, 40);
			if (PlateList)
			{
				A1WellPlates = new List<WellPlate>();
				A1PlateLabels = new ObservableCollection<string>();
				// Default384 is added first at index 0, which is the fallback selection used below
				// and in PlateCB_SelectionChanged.
				A1WellPlates.Add(WellPlate.FindWellPlateByFullID("Default384"));
				A1PlateLabels.Add(UILocalization.GetString("S.A1.384Calibration", false));
				foreach (WellPlate wellPlate in WellPlate.WellPlates)
				{
					// Takes plates flagged CustomA1, but when Utils.IsD100 is true it leaves out
					// CustomWellPlate instances.
					if (wellPlate.CustomA1 && (!Utils.IsD100 || !(wellPlate is CustomWellPlate)))
					{
						// Compares IDs so a plate already in the list, such as Default384 when it
						// is also flagged CustomA1, is not added twice.
						bool alreadyListed = false;
						foreach (WellPlate a1WellPlate in A1WellPlates)
						{
							if (a1WellPlate.ID == wellPlate.ID)
							{
								alreadyListed = true;
							}
						}
						if (!alreadyListed)
						{
							A1PlateLabels.Add(wellPlate.Name);
							A1WellPlates.Add(wellPlate);
						}
					}
				}
				PlateCB.SelectedIndex = SavedSelectedIndex;
				// A negative index falls back to the first entry, so a plate is always selected.
				if (PlateCB.SelectedIndex < 0)
				{
					PlateCB.SelectedIndex = 0;
				}
				WhichSP.Visibility = Visibility.Visible;
			}
			SetPage(0);
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
			Utils.CenterRelative(this, 40);
		}

		private void PlateCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Forcing a non-negative index keeps the A1WellPlates lookup below from failing when
			// the selection is cleared.
			if (PlateCB.SelectedIndex < 0)
			{
				PlateCB.SelectedIndex = 0;
			}
			CurrentWellPlate = A1WellPlates[PlateCB.SelectedIndex];
		}

		private void Tab_Checked(object sender, RoutedEventArgs e)
		{
			if (Initializing)
			{
				return;
			}
			if (GuidedBtn.IsChecked.Value)
			{
				SetPage(0);
			}
			else if (ManualBtn.IsChecked.Value)
			{
				SetPage(1);
			}
		}

		private void SetPage(int NewPage)
		{
			// Page 1 is the manual page, where OK starts enabled; the guided page has its own
			// start button, so OK is disabled there.
			if (NewPage == 1)
			{
				ManualBtn.IsChecked = true;
				OKBtn.IsEnabled = true;
			}
			else
			{
				GuidedBtn.IsChecked = true;
				OKBtn.IsEnabled = false;
			}
			Page = NewPage;
		}

		private void StartGuidedBtn_Click(object sender, RoutedEventArgs e)
		{
			if (!OkForGuidedAlign)
			{
				return;
			}
			// This window closes before AlignmentWindow.ShowBlocking runs, so the two dialogs are
			// never open together.
			Close();
			AlignmentWindow.ShowBlocking(CurrentWellPlate, LeaveDeviceOpen);
		}

		private void AdjustCluster_IsValidChanged(object sender, RoutedEventArgs e)
		{
			OKBtn.IsEnabled = AdjustCluster.IsValid;
		}

		private void AdjustCluster_DeviceErrorOccured(object sender, RoutedEventArgs e)
		{
			logger.Error("AdjustCluster_DeviceError " + Errors.Device.ToString());
			Message.ShowError(Errors.Device, Obscure, null);
		}

		private void OKBtn_Click(object sender, RoutedEventArgs e)
		{
			int selectedIndex = PlateCB.SelectedIndex;
			// Saved before the adjustment runs, so the next window restores this plate whatever
			// the adjustment returns.
			SavedSelectedIndex = selectedIndex;
			// The window only closes when MakeAdjustment returns false; a true result leaves it
			// open.
			if (!AdjustCluster.MakeAdjustment())
			{
				Close();
			}
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
		}

		public static void ShowBlocking(bool LeaveDeviceOpen = false)
		{
			// When this debug switch is on, the OEM check, hardware initialisation, device open
			// and custom plate upload are all skipped.
			bool debugSimulating = Utils.SpecialDebug("a");
			if (!debugSimulating)
			{
				// A true result from either check, or any open result other than DEVICE_OK,
				// returns before the window is shown.
				if (Device.CheckDeviceOEMWithMessage())
				{
					return;
				}
				if (Device.InitializeHWOnlyWithUI() || Device.Open(false) != (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
				{
					return;
				}
			}
			try
			{
				if (!debugSimulating)
				{
					CustomWellPlate.UpdateCustomPlatesInDevice(true);
				}
				Utils.ShowBlockingHelper(new A1Window(LeaveDeviceOpen), null);
			}
			finally
			{
				// The finally block closes the device even if the window throws, including in
				// simulation mode, unless LeaveDeviceOpen is set.
				if (!LeaveDeviceOpen)
				{
					Device.Close();
				}
			}
		}
	}
}
