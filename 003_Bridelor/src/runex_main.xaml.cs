/*
 * Code-behind for the main run screen, which slides the plate-load and cassette-load regions in
 * and out, cycles accent colours, and turns button presses into GxP log entries and calls into
 * RunUX. Each open or close is guarded by PlateLoadIsOpen or CassetteLoadIsOpen, so repeating a
 * request does nothing. A close starts its storyboard and an AnimationHelper ID; the region is
 * collapsed only when that ID completes, and reopening cancels the ID first. The load-volume popup
 * is placed next to a chosen control, and while it is active Pause stops being the cancel button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using log4net;
using Humanizer;

namespace Bridelor
{
	public partial class RunEx_Main
	{
		static ILog logger = LogManager.GetLogger("Debug");
		static readonly ILog user_logger = LogManager.GetLogger("User");

		/// <summary>
		/// The order of the brushes added in the constructor is the order RotateAccent cycles
		/// through.
		/// </summary>
		List<SolidColorBrush>	RotatingAccents = new List<SolidColorBrush>();
		/// <summary>
		/// Starts at -1 so the first rotation lands on index 0, unless a region already holds that
		/// index.
		/// </summary>
		int						LastAccentIndex = -1;

		/// <summary>
		/// An index held by the plate or cassette region is skipped by RotateAccent; -1 means no
		/// index is held.
		/// </summary>
		int						PlateAccentIndex = -1;
		int						CassetteAccentIndex = -1;

		public RunEx_Main()
		{
			InitializeComponent();

			RotatingAccents.Add(Globals.ThisApp.Resources["HPSupporting3015C"]	as SolidColorBrush);
			RotatingAccents.Add(Globals.ThisApp.Resources["HPAccent513C"]		as SolidColorBrush);
			RotatingAccents.Add(Globals.ThisApp.Resources["HPSupporting319C"]	as SolidColorBrush);
			RotatingAccents.Add(Globals.ThisApp.Resources["HPAccent7641C"]		as SolidColorBrush);
			RotatingAccents.Add(Globals.ThisApp.Resources["HPAccent526C"]		as SolidColorBrush);
			RotatingAccents.Add(Globals.ThisApp.Resources["HPSupporting306C"]	as SolidColorBrush);
			RotatingAccents.Add(Globals.ThisApp.Resources["HPAccent7413C"	]	as SolidColorBrush);

			OpenPlateSB = Resources["OpenPlateRegionSB"] as Storyboard;
			ClosePlateSB = Resources["ClosePlateRegionSB"] as Storyboard;

			OpenCassetteSB = Resources["OpenCassetteRegionSB"] as Storyboard;
			CloseCassetteSB = Resources["CloseCassetteRegionSB"] as Storyboard;

			// The callbacks run when the matching ID completes, and that is what collapses a
			// closed region.
			ClosePlateAnimationID = AnimationHelper.RegisterAnimation("Close Plate", OnClosePlateStoryboard_Complete);
			CloseCassetteAnimationID = AnimationHelper.RegisterAnimation("Close Cassette", OnCloseCassetteStoryboard_Complete);
			
			// At the start of every run, until we see an empty head again during the call to RefreshHeadFill, assume that
			// all heads are filled. This will ensure we don't see a disabled SKIP button that becomes active while the user
			// is interacting, only to be disabled again after an FSR is received.
			SkipBtn.Visibility = Visibility.Collapsed;
		}

		SolidColorBrush RotateAccent(ref int AccentIdx)
		{
			// The caller's own index is cleared first, so its previous colour is not excluded from
			// the search.
			AccentIdx = -1;

			int nextIdx = LastAccentIndex;
			// Steps forward from the last index given out, wrapping to 0 and skipping held
			// indices. With 7 brushes, LastAccentIndex 6 and PlateAccentIndex 0: 7 wraps to 0,
			// which is held, so the result is 1.
			do
			{
				++nextIdx;
				if (nextIdx >= RotatingAccents.Count)
				{
					nextIdx = 0;
				}
			}
			while (nextIdx == PlateAccentIndex || nextIdx == CassetteAccentIndex);

			LastAccentIndex = nextIdx;
			return RotatingAccents[nextIdx];
		}

		public void OpenPlateRegion(bool OpenIt)
		{
			// Repeating the current state is ignored, so a storyboard is never restarted.
			if (PlateLoadIsOpen == OpenIt)
				return;

			if (OpenIt)
			{
				// int.Parse throws if the ID is not numeric, and the parsed value is used directly
				// as the PlateList key.
				int DesiredPlateID = int.Parse(RunUX.Singleton.DesiredPlateId());
				Plate pendingPlate = Globals.CurrentProtocol.PlateList[DesiredPlateID];
				Event.LogGxP("DISPENSING", "PROMPT", "PLATE", "User is prompted to load plate " + pendingPlate.LabelAndType);
			}

			PlateLoadIsOpen = OpenIt;
			// The translate is reset to one full region height before either storyboard runs.
			PlateLoadTT.Y = PlateLoadRegion.ActualHeight;
			PlateLoadRegion.Visibility = Visibility.Visible;

			if (OpenIt)
			{
				// Cancelling a pending close stops its completion callback from collapsing the
				// region that has just reopened.
				AnimationHelper.Cancel(ClosePlateAnimationID);
				OpenPlateSB.Begin(this);
			}
			else
			{
				AnimationHelper.Begin(ClosePlateAnimationID, 3);
				ClosePlateSB.Begin(this);
			}
		}

		public void OpenCassetteRegion(bool OpenIt)
		{
			if (CassetteLoadIsOpen == OpenIt)
				return;

			CassetteLoadIsOpen = OpenIt;

			// Any load-volume popup is closed whenever the cassette region changes state.
			Globals.RunEx.MainEx.CloseLoadVolume();

			if (OpenIt)
			{
				CassetteAccent.Background = RotateAccent(ref CassetteAccentIndex);
			}

			// The region is shifted left by RunUX's LeftWithAccent width before the storyboard
			// runs.
			CassetteLoadTT.X = -RunUX.Singleton.LeftWithAccent;
			CassetteLoadRegion.Visibility = Visibility.Visible;

			if (OpenIt)
			{
				AnimationHelper.Cancel(CloseCassetteAnimationID);
				OpenCassetteSB.Begin(this);
			}
			else
			{
				AnimationHelper.Begin(CloseCassetteAnimationID, 3);
				CloseCassetteSB.Begin(this);
			}
		}

		void UpdateVisualForIsLocked()
		{
			bool isLocked = RunUX.Singleton.CassetteLocked;
			
			LockCassette.ToolTip = UILocalization.GetString(isLocked ? "S.Run.CasLocked.Tip" : "S.Run.CasUnocked.Tip");

			PanelCV.UpdateLocked();
		}

		//	size is animating in response to new status/progress being shown or hidden
		private void Status_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			//	If animation causes StatusMain to overlap with ProgressG, switch to an absolute margin so we 
			//	don't rely on the Grid's autosizing.
			double statusWidth = StatusMain.ActualWidth;
			// This gives the progress area's left edge in StatusMain's own coordinates.
			double progressLeft = ProgressG.TranslatePoint(new Point(0, 0), StatusMain).X;

			//	12 is the width of the progress indicator
			double desiredMargin = progressLeft - statusWidth - 12;
			
			// Example: progressLeft 100 and statusWidth 95 give 100 - 95 - 12 = -7, so the
			// progress area gets a 7-unit left margin.
			if (desiredMargin < 0)
			{
				ProgressVb.Margin = new Thickness(-desiredMargin, 0, 0, 0);
			}
			else
			{
				ProgressVb.Margin = Globals.ZeroThickness;
			}
		}

		//
		//	Controls implementation
		//

		private void ExitBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			user_logger.Debug("Exit Run view (user)");
			RunUX.ExitRun();
		}

		public void Show()
		{
			// Only one of the main, pre and post views is left visible.
			Globals.RunEx.MainEx.Visibility = Visibility.Visible;

			RunEx_Pre preEx = Globals.RunEx.PreEx;
			RunEx_Post postEx = Globals.RunEx.PostEx;

			Visibility collapsed = Visibility.Collapsed;

			postEx.Visibility = preEx.Visibility = collapsed;

			UpdateVisualForIsLocked();

			PauseBtnTB.Text = UILocalization.GetString("S.Run.PauseAbort");
			// Resets the popup flag so that Pause becomes the cancel button again.
			_SetLoadVolumeActive(false);
		}

		private void PauseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Event.LogGxP("DISPENSING", "PAUSE", "RUN", "User has paused active run");
			user_logger.Debug("Pause (user)");
			FilledBtn.Focus();	// Make sure we aren't focused on plate/cassette IDBox, or it can grab the enter and stick it in the ID.
			RunUX.Pause();
		}

		private void ConsumeEnter_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// This is a preview handler, so marking Return handled stops the key before its usual
			// handling runs.
			if (e.Key == Key.Return)
				e.Handled = true;
		}

		//
		//	Plate Loading
		//

		private void PlateLoadedNoIDBtn_Click(object sender, RoutedEventArgs e)
		{
			RunUX.PlateLoadedFromUser(true);
		}

		private void PlateHeightBtn_Click(object sender, RoutedEventArgs e)
		{
			Event.LogGxP("DISPENSING", "PROMPT", "PLATE HEIGHT", "User is prompted for plate " + RunUX.Singleton.DesiredPlateId() + " height change");
			PlateHeightWindow.ShowBlocking(null, false, Device.BypassAll);
		}


		private void PlateLoadVisualGrid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			RunUX.PlateLoadVisual_SizeChangedSpecific();
		}

		//
		//	FillHead
		//

		private void FilledBtn_Click(object sender, RoutedEventArgs e)
		{
			user_logger.Debug("One Head Filled (user)");
			// CurrentFillHeadIdx selects the head whose fill is being acknowledged, and its split
			// is saved as the previous one.
			Split split = RunUX.CurrentCassetteHeadInfo[RunUX.Singleton.CurrentFillHeadIdx].Split;
			RunUX.PreviousCassetteHeadInfo = RunUX.CurrentCassetteHeadInfo;
	    	RunUX.PrevHeadSplit = split;
			
			// Check for Prime
			try 
			{
			// The prime check runs only for counted-cell cassettes at Service access or above. It
			// repeats until the user answers No.
			if ((split.Cassette.IsCountedCellCassette) && (Globals.AccessLevel >= AccessLevels.Service))
				{
				bool DialogIsPickedNo = false;
				while (!DialogIsPickedNo)
					{
					string PrimeWarningMessage = RunUX.CheckForDispenseHeadPrime(RunUX.Singleton.CurrentFillHeadIdx, split.Fluid);

					PrimeWarningMessage = PrimeWarningMessage + "[Zentra] CASSETTE HAS BEEN FILLED: CHECK FOR PRIME AGAIN?";
					MessageBoxResult dialogAnswer = MessageBox.Show(PrimeWarningMessage,
										"[Zentra]Prime Detect",
										MessageBoxButton.YesNo);
				
					if (dialogAnswer == MessageBoxResult.No)
						{
						// Break out of the loop if the user picks No 
						DialogIsPickedNo = true;
						}
					}
				}
			} 
			catch (Exception ex)
			{
			logger.Error("Exception during prime detect");
			logger.Error(ex.ToString());
			}
		
			
			// Write the log file entry
			string gxpLogMessage =
					(RunUX.Singleton.CurrentFillHeadIdx + 1).ToOrdinalWords() +
					" head of " + split.Cassette.Name +
					" with " + split.LoadVolumeString + " of fluid " + split.Fluid.LongLabel;
			Dictionary<string, object> gpxLogData = split.ToDictionary();
			Event.LogGxP("DISPENSING", "RESPOND", "FLUID", "User has acknowledged filling " + gxpLogMessage, Event.GxPTypeData("SPLIT", gpxLogData), additional_data: Event.GxPTypeData("FLUID", split.Fluid.ToDictionary()));
			RunUX.OneHeadFilled();
		}
		

		
		
		private void SkipBtn_Click(object sender, RoutedEventArgs e)
		{
			user_logger.Debug("Head Skipped (user)");
			// A negative index means no head is awaiting a fill, so nothing is logged or skipped.
			if (RunUX.Singleton.CurrentFillHeadIdx < 0)
			{
				FilledBtn.Focus();
				return;
			}
			Split split = RunUX.CurrentCassetteHeadInfo[RunUX.Singleton.CurrentFillHeadIdx].Split;
			string gxpLogMessage =
				"filling " +
				(RunUX.Singleton.CurrentFillHeadIdx + 1).ToOrdinalWords() +
				" dispense head  of " + split.Cassette.Name +
				" cassette with " + split.LoadVolumeString + " of " + split.Fluid.LongLabel;
			Dictionary<string, object> gpxLogData = split.ToDictionary();
			Event.LogGxP("DISPENSING", "SKIP", "FLUID", "User has skipped " + gxpLogMessage, Event.GxPTypeData("SPLIT", gpxLogData));

			FilledBtn.Focus();	// Make sure we aren't focused on plate/cassette IDBox, or it can grab the enter and stick it in the ID.
			RunUX.HeadSkipped();			
		}

		private void LockCassette_IsLockedChanged(object sender, RoutedEventArgs e)
		{
			UpdateVisualForIsLocked();
			RunUX.LockStateChanged();
		}

		private void LoadAllVolumeBtn_Click(object sender, RoutedEventArgs e)
		{
			// A null split is passed because this button is not tied to one head.
			OpenLoadVolumeRelative(null, LoadAllVolumeBtn);
		}

		private void HelpMovie_MediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
		}

		private void HelpMovie_MediaEnded(object sender, RoutedEventArgs e)
		{
			RunUX.HelpMovieEnded();
		}

		private void CloseHelpIcon_Click(object sender, RoutedEventArgs e)
		{
			RunUX.HideHelp();
		}

		//	Animation completion methods
		private void ClosePlateRegion_Completed(object sender, EventArgs e)
		{
			// Completing the ID invokes OnClosePlateStoryboard_Complete, registered in the
			// constructor, unless the close was cancelled.
			AnimationHelper.Complete(ClosePlateAnimationID);
		}
		private void OnClosePlateStoryboard_Complete(int ID)
		{
			// The region stays visible while it slides closed and is collapsed only here.
			PlateLoadRegion.Visibility = Visibility.Collapsed;
		}

		private void CloseCassetteRegion_Completed(object sender, EventArgs e)
		{
			AnimationHelper.Complete(CloseCassetteAnimationID);
		}
		private void OnCloseCassetteStoryboard_Complete(int ID)
		{
			CassetteLoadRegion.Visibility = Visibility.Collapsed;
		}

		private void SimSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The slider value is truncated to an int. Repeated values are ignored, so settings
			// are not persisted and the device is not called again.
			int NewDelay = (int) SimSpeedSlider.Value;
			if (NewDelay == Globals.SimulationDelay)
				return;

			Globals.SimulationDelay = NewDelay;
			Persist.PersistentValuesChanged();

			Device.Singleton.SetSimulationDelay(NewDelay);
		}

		public void OpenLoadVolumeRelative(Split split, FrameworkElement RelativeObject)
		{
			// Requests made while the run view is not active are dropped.
			if (!Globals.MainWindow.RunViewIsActive())
			{
				return;
			}

			// The popup is placed at the top-left corner of the given control, using
			// ContainerCanvas coordinates.
			Point pt = RelativeObject.TranslatePoint(new Point(0, 0), ContainerCanvas);
			double destLeft = pt.X;
			double destTop = pt.Y;

			LoadVolume.Initialize(split);
			LoadVolumeContainer.SetValue(Canvas.LeftProperty, destLeft);
			LoadVolumeContainer.SetValue(Canvas.TopProperty, destTop);
			LoadVolumeContainer.Visibility = Visibility.Visible;

			_SetLoadVolumeActive(true);
		}

		public void CloseLoadVolume()
		{
			_SetLoadVolumeActive(false);
			LoadVolumeContainer.Visibility = Visibility.Collapsed;
		}

		private void _SetLoadVolumeActive(bool IsActive)
		{
			LoadVolumeIsActive = IsActive;

			// WPF activates the cancel button on Escape, so while the popup is open Escape does
			// not trigger Pause.
			PauseBtn.IsCancel = !IsActive;
		}

		private bool PlateLoadIsOpen = false;
		private bool CassetteLoadIsOpen = false;
		private Storyboard OpenPlateSB;
		private Storyboard ClosePlateSB;

		private Storyboard OpenCassetteSB;
		private Storyboard CloseCassetteSB;


		private int ClosePlateAnimationID;
		private int CloseCassetteAnimationID;


		/// <summary>
		/// This is true between OpenLoadVolumeRelative and CloseLoadVolume or Show.
		/// </summary>
		bool LoadVolumeIsActive = false;
	};
}
