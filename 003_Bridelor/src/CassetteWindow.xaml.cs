/*
 * A window that checks the cassette loaded in the device and shows its type and which heads are
 * blocked. On load it opens the device and starts a background thread that polls for a cassette,
 * queuing DoCheck onto the UI dispatcher when one appears and ClearCassetteInfo when it
 * disappears. DoCheck homes the pogo and starts dispense-head initialisation, whose callback
 * Check_continue analyses the cassette and updates the display. Busy is true from DoCheck until
 * that callback, and closing is refused meanwhile; closing otherwise closes the device and aborts
 * the polling thread, whose handle is a static field.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;

using Humanizer;

// Need to alias Timer because System.Threading has a Timer class too
using Timer = System.Timers.Timer;
using System.Windows.Documents;



namespace Bridelor
{
	public partial class CassetteWindow : Window
	{
		// Logging
		private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
		private static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

		// Thread for periodically checking whether a cassette is loaded
		private static Thread AutoLoadCassetteThread = null;

		/// <summary>
		/// Registered as a dependency property so XAML can bind to it through the DataContext set
		/// in the constructor; Window_Closing reads it to block closing during a check.
		/// </summary>
		public static readonly DependencyProperty BusyProperty = DependencyProperty.Register("Busy", typeof(System.Boolean), typeof(CassetteWindow));
		private bool Busy
		{
			get { return (bool)GetValue(BusyProperty); }
			set { SetValue(BusyProperty, value); }
		}
		public static readonly DependencyProperty HasAcumenProperty = DependencyProperty.Register("HasAcumen", typeof(System.Boolean), typeof(CassetteWindow));
		private bool HasAcumen
		{
			get { return (bool)GetValue(HasAcumenProperty); }
			set { SetValue(HasAcumenProperty, value); }
		}
		public static readonly DependencyProperty ShowAcumenDetailProperty = DependencyProperty.Register("ShowAcumenDetail", typeof(System.Boolean), typeof(CassetteWindow));
		private bool ShowAcumenDetail
		{
			get { return (bool)GetValue(ShowAcumenDetailProperty); }
			set { SetValue(ShowAcumenDetailProperty, value); }
		}

		/// <summary>
		/// Setting DataContext to the window itself makes XAML bindings resolve against Busy,
		/// HasAcumen and ShowAcumenDetail.
		/// </summary>
		public CassetteWindow()
		{
			InitializeComponent();
			// Lock into the local instance
			DataContext = this;
		}

		// ====================================================
		// There are two kinds of events related to
		// Window: event handlers for the child controls
		// such as button and slider; event handlers for the
		// Window itself.
		// ====================================================

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// If the device cannot be opened, the window closes at once and the polling thread is
			// never started.
			if (Device.Open(false) != (int)hpdintf.Defines.DEVICEERROR.DEVICE_OK)
			{
				logger .Error("Errors.Device");
				Message.ShowError(Errors.Device);
				Close();
				return;
			}

			IntroTB.Text = UILocalization.GetString("S.CC.D100Intro");
			// Only the close button is shown at first; checks are normally started by the polling
			// thread when a cassette appears.
			ButtonGrid.Visibility = Visibility.Collapsed;
			CloseOnlyBtn.Visibility = Visibility.Visible;

			// Start a thread to periodically check for a loaded cassette
			AutoLoadCassetteThread = new Thread(new ThreadStart(CassetteCheckAutoLoad_thread));
			AutoLoadCassetteThread.Name = "CassetteCheckAutoLoad";
			// As a background thread it does not keep the process alive if the window is never
			// closed normally.
			AutoLoadCassetteThread.IsBackground = true;
			AutoLoadCassetteThread.Start();
		}


		private void Window_ContentRendered(object sender, EventArgs e)
		{
		}


		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Utils.CenterRelative(this, 40);

		}


		private void CheckBtn_Click(object sender, RoutedEventArgs e)
		{
			DoCheck();
		}


		private void CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}


		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// While a check is running the close is cancelled, so the device stays open until
			// Check_continue has run.
			if (Busy)
			{
				e.Cancel = true;
				return;
			}

			Device.Close();

			// Stop monitoring cassette status
			if (AutoLoadCassetteThread != null)
			{
				// Abort raises ThreadAbortException inside the polling loop, where the catch and
				// finally blocks end the thread.
				AutoLoadCassetteThread.Abort();
			}
		}


		// --------------------------------------------------------------
		// Continuously poll the device to check if we have a cassette loaded.
		// When a cassette appears it is checked, when it disappears
		// the displayed cassette info is cleared.
		// --------------------------------------------------------------
		private void CassetteCheckAutoLoad_thread()
		{
			// Only changes in the loaded state trigger work. For polls of false, true, true,
			// false, DoCheck is queued once after the second poll and ClearCassetteInfo once after
			// the fourth.
			bool CassetteWasLoaded = false;

			try
			{
				Utils.WriteToConsole(">>> CassetteCheckAutoLoad - STARTING");

				while (true)
				{
					bool CassetteIsLoaded = Device.D100_IsCassetteLoaded();

					if (CassetteIsLoaded && !CassetteWasLoaded)
					{
						// BeginInvoke runs the work on the UI thread, which owns the controls, and
						// returns without waiting, so polling continues.
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
							new Action(DoCheck));
						CassetteWasLoaded = true;
					}
					else if (!CassetteIsLoaded && CassetteWasLoaded)
					{
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
							new Action(ClearCassetteInfo));
						CassetteWasLoaded = false;
					}

					Thread.Sleep(500);
				}
			}
			catch
			{
				// Every exception is swallowed here, so any device error ends polling and leaves
				// only this console line.
				Utils.WriteToConsole(">>> CassetteCheckAutoLoad - EXITING (abort or exception)");
			}

			finally
			{
				// Clearing the static handle makes a later Window_Closing skip Abort.
				AutoLoadCassetteThread = null;
			}
		}


		// ------------------------------
		// Display updates
		// ------------------------------

		private void ClearCassetteInfo()
		{
			// clear cassette images and analysis
			TheCassette.Visibility = Visibility.Hidden;
			TypeMsg.Text = "";
			StatusMsg.Text = "";
			// Resets the bound flag along with the text fields.
			HasAcumen = false;
		}


		// ------------------------------
		// Actions
		// ------------------------------

		private void DoCheck()
		{
			// Busy stays true until Check_continue runs.
			Busy = true;
			ClearCassetteInfo();						// start with a clean slate
			StatusMsg.Text = UILocalization.GetString("S.CC.Checking");

			Device.PogoHome();
			// Check_continue is passed as the callback and receives the error code, cassette type
			// and per-head status.
			Device.InitDispenseheads(Check_continue);
		}

		
		public void Check_continue(int Error, Device.DHType LoadedCassetteType, List<int> DHStatus)
		{
			// some diagnostic info, sort of dataset specific.
			ShowAcumenInfo();

			// Rehome pogo
			Device.PogoHome();

			// Busy is cleared before the error checks, so the window can be closed after a failed
			// check.
			Busy = false;

			if (Error != 0)
			{
				logger.Error(Errors.Device.ToString());
				Message.ShowError(Errors.Device);
				return;
			}

			Cassette LoadedCassette;
			NewCassetteStates NewCassetteState;
			List<HeadStates> CassetteHeadState;

			// Show actual state
			NewCassetteState = Cassette.AnalyzeCassetteState(
						LoadedCassetteType, out LoadedCassette,
						DHStatus, out CassetteHeadState,
						TheCassette);

			if (NewCassetteState == NewCassetteStates.NoIDRead)
			{
				StatusMsg.Text = "";
				logger.Error("Errors.NoCassette");
				Message.ShowError(Errors.NoCassette);
				return;
			}

			// A null cassette is treated the same as an unsupported type.
			if ((NewCassetteState == NewCassetteStates.UnsupportedType) || (LoadedCassette == null))
			{
				StatusMsg.Text = "";
				logger.Error("Errors.UnsupportedCassette");
				Message.ShowError(Errors.UnsupportedCassette);
				return;
			}

			// Overlays from any earlier check are removed before the current blocked heads are
			// marked.
			TheCassette.ResetOverlays();

			TheCassette.Visibility = Visibility.Visible;

			TypeMsg.Text = LoadedCassette.Name;

			int NumGood = 0;
			// Heads whose state is not Good are marked blocked by index. With three of four heads
			// good, the status shows the good message; the bad message appears only when none is
			// good.
			for (int h = 0; h < CassetteHeadState.Count; h++)
			{
				if (CassetteHeadState[h] == HeadStates.Good)
					NumGood++;
				else
					TheCassette.ShowBlocked(h);
			}
			StatusMsg.Text = UILocalization.GetString(
				(NumGood == 0) ? "S.CC.D100Bad" : "S.CC.D100Good");
		}


		private void ShowAcumenInfo()
		{
		}

		// ---------------------------------------------------------
		// ---------------------------------------------------------
		private static double FontSizeNormal = (double)Globals.ThisApp.FindResource("S.FontSize");
		/// <summary>
		/// Static, so a line left pending by AddValue is shared across calls and instances until a
		/// call without SuppressNewLine adds it.
		/// </summary>
		private static TextBlock AccumLine = null;

		private void AddHeading(string Heading)
		{
			TextBlock line = new TextBlock();
			line.Text = Heading;
			line.FontSize = FontSizeNormal;
			line.FontWeight = FontWeights.Bold;
			DetailList.Items.Add(line);
		}
		/// <summary>
		/// The label is bold and the value plain. With SuppressNewLine true, the pair stays on the
		/// pending line and the next call appends to it.
		/// </summary>
		private void AddValue(string Label, string Value, bool AddSpace = false, bool SuppressNewLine = false)
		{
			if (AccumLine == null)
			{
				AccumLine = new TextBlock();
			}
			Run run = new Run((AddSpace ? "   " : "") + Label);
			run.FontWeight = FontWeights.Bold;
			AccumLine.Inlines.Add(run);
			AccumLine.Inlines.Add(new Run(" " + Value));
			if (!SuppressNewLine)
			{
				DetailList.Items.Add(AccumLine);
				AccumLine = null;
			}
		}
		private void AddSpace()
		{
			DetailList.Items.Add(new TextBlock());
		}
		private string FormatVersion(uint upper, uint lower)
		{
			string Version = (((upper << 16) | (lower & 0xFFFF))).ToString("D9");

			int ix = Version.Length;
			return Version.Substring(0, ix - 7) + "." +
				Version.Substring(ix - 7, 2) + "." +
				Version.Substring(ix - 5, 2) + "." +
				Version.Substring(ix - 3, 3);
		}


		// abbreviated standard block policy ---------------------
		public static void ShowBlocking()
		{
			// If this check returns true, the window is not shown.
			if (Device.CheckDeviceOEMWithMessage())
			{
				return;
			}

			if (Device.InitializeHWOnlyWithUI())
			{
				return;
			}

			// A new window is created on each call.
			Utils.ShowBlockingHelper(new CassetteWindow(), null);
		}

	}
}
