using log4net;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for A1AdjustCluster.xaml
    /// </summary>
    public partial class A1AdjustCluster : UserControl
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        private static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

        #region Dependency properties

        public static readonly DependencyProperty XAdjustEditProperty = DependencyProperty.Register("XAdjustEdit", typeof(string), typeof(A1AdjustCluster),
            null);
        string XAdjustEdit
        {
            get { return (string)GetValue(XAdjustEditProperty); }
            set { SetValue(XAdjustEditProperty, value); }
        }

        public static readonly DependencyProperty YAdjustEditProperty = DependencyProperty.Register("YAdjustEdit", typeof(string), typeof(A1AdjustCluster),
            null);
        string YAdjustEdit
        {
            get { return (string)GetValue(YAdjustEditProperty); }
            set { SetValue(YAdjustEditProperty, value); }
        }

        public static readonly DependencyProperty AdjustWellPlateProperty = DependencyProperty.Register("AdjustWellPlate", typeof(WellPlate), typeof(A1AdjustCluster),
            new PropertyMetadata(null, new PropertyChangedCallback(AdjustWellPlateChanged)));
        public WellPlate AdjustWellPlate
        {
            get { return (WellPlate)GetValue(AdjustWellPlateProperty); }
            set { SetValue(AdjustWellPlateProperty, value); }
        }
        private static void AdjustWellPlateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            A1AdjustCluster d = o as A1AdjustCluster;
            if (d == null || d.AdjustWellPlate == null)
                return;
            // Name is read only once a plate has been set.
            Utils.WriteToConsole("AdjustWellPlate set to " + d.AdjustWellPlate.Name);
            d.GetCurrentA1();
        }

        public static readonly RoutedEvent IsValidChangedEvent = EventManager.RegisterRoutedEvent("IsValidChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(A1AdjustCluster));
        public event RoutedEventHandler IsValidChanged { add { AddHandler(IsValidChangedEvent, value); } remove { RemoveHandler(IsValidChangedEvent, value); } }
        //For external usage:
        bool _IsValid;
        public bool IsValid { get { return _IsValid; } protected set { if (_IsValid == value) return; _IsValid = value; this.RaiseRoutedEvent(IsValidChangedEvent); } }

        public static readonly RoutedEvent DeviceErrorOccuredEvent = EventManager.RegisterRoutedEvent("DeviceErrorOccured", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(A1AdjustCluster));
        public event RoutedEventHandler DeviceErrorOccured { add { AddHandler(DeviceErrorOccuredEvent, value); } remove { RemoveHandler(DeviceErrorOccuredEvent, value); } }
        #endregion //Dependency Properties

        #region Member Vars

        double A1X, A1Y; //Store current values read from ROM in case we need to restore them
        double FailsafeA1X, FailsafeA1Y; //Grab this value as it is used more than once
        double XAdjust, YAdjust; //User-entered adjustment values

        #endregion //Member Vars

        /// <summary>
        /// Initialize Dependency Property and other values
        /// </summary>
        public A1AdjustCluster()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;  //Needed for dependency property to work
            // Failsafe positions are read once per control and reused by every check and reset.
            FailsafeA1X = Device.Singleton.Hw.Stage.FailSafeA1PosX;
            FailsafeA1Y = Device.Singleton.Hw.Stage.FailSafeA1PosY;
            Clear();
        }

        /// <summary>
        /// Update IsValid property based on validity of candidate values
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Binding validation errors on either box make the cluster invalid; IsValid raises
            // IsValidChanged only when its value changes.
            IsValid = !Validation.GetHasError(XAdjustTB) && !Validation.GetHasError(YAdjustTB);
        }

        /// <summary>
        /// Reset adjustments to Failsafe values
        /// </summary>
        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            ResetToFailsafe();
            // Boxes are cleared even when the user cancels the reset.
            Clear();
        }

        /// <summary>
        /// Get value of A1 currently in ROM for this plate.
        /// </summary>
        private void GetCurrentA1()
        {
            Utils.WriteToConsole("GetCurrentA1 for " + AdjustWellPlate.Name);
            // On a read error A1X/A1Y may hold partial values and the check below is skipped.
            if (Device.Singleton.Hw.Rom.GetPlateA1PosX(true, AdjustWellPlate.DLLName, out A1X) != 0 ||
                Device.Singleton.Hw.Rom.GetPlateA1PosY(true, AdjustWellPlate.DLLName, out A1Y) != 0)
            {
                this.RaiseRoutedEvent(DeviceErrorOccuredEvent);
                return;
            }
            logger.Debug(Utils.WriteToConsole("Current A1 for " + AdjustWellPlate.FullName + " is " + Utils.Coord(A1X, A1Y) + "\n" +
                "Failsafe value is " + Utils.Coord(FailsafeA1X, FailsafeA1Y)));
            // Adjustments are zeroed first so NewA1LooksInvalid compares the stored A1 itself with
            // failsafe.
            Clear();
            if (NewA1LooksInvalid)
            {
                logger.Warn("A1 values appear to be invalid; suggesting reset");
                // Any answer other than Ignore resets, without asking a second time.
                if (Message.Show("S.A1.WayOff", new List<string>() { "S.Reset", "S.Ignore" }, new List<Results>() { Results.Continue, Results.Cancel }, new List<ButtonStyle>() { ButtonStyle.Primary, ButtonStyle.Secondary }) != Results.Cancel)
                {
                    ResetToFailsafe(true);
                }
            }
        }

        private double NewA1X
        {
            // X adjustment is subtracted but Y is added, so the two axes use opposite signs: A1X
            // 100, XAdjust 2 gives 98; A1Y 50, YAdjust 2 gives 52.
            get { return A1X - XAdjust; }
        }
        private double NewA1Y
        {
            get { return A1Y + YAdjust; }
        }

        /// <summary>
        /// Get expected A1 position based on user-enetered offsets.  If these values seem too far off,
        /// this is a sign that something is gone wrong and any plate adjustment should be undone
        /// </summary>
        private bool NewA1LooksInvalid
        {
            // A candidate more than 20 away from failsafe on either axis counts as invalid, e.g.
            // failsafe X 10 and new X 31 fails.
            get { return Math.Abs(NewA1X - FailsafeA1X) > 20 || Math.Abs(NewA1Y - FailsafeA1Y) > 20; }
        }

        /// <summary>
        /// Write A1X and A1Y values to ROM
        /// </summary>
        private bool WriteA1ToROM(string DLLName, double NewX, double NewY)
        {
            logger.Debug(Utils.WriteToConsole("Writing new A1 for " + AdjustWellPlate.FullName + " to " + Utils.Coord(NewX,NewY)));
            double X384Offset, Y384Offset;
            bool Is384SubPlate;
            //Convert 96 DLL Name to 384 name
            if (DLLName == "96 Default")
            {
                if (Device.Singleton.Hw.Rom.GetPlateA1X384Offset(true, DLLName, out X384Offset) != 0 ||
                    Device.Singleton.Hw.Rom.GetPlateA1Y384Offset(true, DLLName, out Y384Offset) != 0)
                {
                    this.RaiseRoutedEvent(DeviceErrorOccuredEvent);
                    return true;
                }
                // Moves the 96-well position onto the 384 grid, e.g. new X 14.0 with offset 4.5
                // writes 9.5 to "384 Default".
                NewX -= X384Offset;
                NewY -= Y384Offset;
                DLLName = "384 Default";
            }
            Is384SubPlate = DLLName == "384 Default";
            //Write AX and AY to ROM for the given plate.  If you are writing a 384 Default,
            //this will trigger a refresh of all other plates as well.  We don't want to do
            //this prematurely, so tell the Rom functions not to autosave for us.
            if (Device.Singleton.Hw.Rom.SetPlateA1PosX(false, DLLName, NewX) != 0 ||
                Device.Singleton.Hw.Rom.SetPlateA1PosY(false, DLLName, NewY) != 0)
            {
                this.RaiseRoutedEvent(DeviceErrorOccuredEvent);
                return true;
            }
            //If we used a "rippling" 384, now sets the rest correctly; then we'll save
            if (Is384SubPlate && Device.Singleton.Hw.Rom.AutoAdjustAllPlatesA1(false) != 0)
            {
                this.RaiseRoutedEvent(DeviceErrorOccuredEvent);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Set adjustment to failsafe values in ROM (after warning user)
        /// </summary>
        private void ResetToFailsafe(bool SkipMessage = false)
        {
            if (SkipMessage || Message.Show("S.A1.Reset", new List<string>() { "S.Reset", "S.Cancel" }, new List<Results>() { Results.OK, Results.Cancel }, new List<ButtonStyle>() { ButtonStyle.Primary, ButtonStyle.Secondary }) != Results.Cancel)
            {
                user_logger.Info("User has chosen to Reset alignment to failsafe values");
                // The result of the write is ignored; the cached A1 and adjustments are set to
                // failsafe even if the ROM write failed.
                WriteA1ToROM(AdjustWellPlate.DLLName, FailsafeA1X, FailsafeA1Y);
                A1X = FailsafeA1X;
                A1Y = FailsafeA1Y;
                XAdjust = YAdjust = 0;
            }
        }

        /// <summary>
        /// Clear control and save values (without changing anything in ROM)
        /// </summary>
        public void Clear()
        {
            XAdjustEdit = "";
            YAdjustEdit = "";
            XAdjust = YAdjust = 0;
            // Empty boxes parse as zero, so the cleared state is valid.
            IsValid = true; //Since the values are now empty
        }
        /// <summary>
        /// Save new adjustment values from user to ROM
        /// </summary>
        public bool MakeAdjustment() //NOTE: Really don't want to call this from constructor, as values are not yet loaded
        {
            // Returns true for any error or cancel, and false when written or when both
            // adjustments are zero.
            if (!IsValid)
                return true;
            //Since values might be empty
            if (!Utils.DoubleTryParse(XAdjustEdit, out XAdjust, true) ||
                !Utils.DoubleTryParse(YAdjustEdit, out YAdjust, true))
                return true;
            if (XAdjust != 0 || YAdjust != 0)
            {
                //Sanity check
                if (NewA1LooksInvalid)
                {
                    logger.Warn("New A1 appears to be invalid; warning user");
                    if (Message.Show("S.A1.AdjustOff", new List<string>() { "S.Continue", "S.Cancel" }, new List<Results>() { Results.Continue, Results.Cancel }, new List<ButtonStyle>() { ButtonStyle.Warning, ButtonStyle.Secondary }) != Results.Continue)
                        return true;
                }
                //Write off to ROM
                if (WriteA1ToROM(AdjustWellPlate.DLLName, NewA1X, NewA1Y))
                    return true;
                //Sub-plates -- if this is one, we probably also need to adjust other ones correspondingly
                if (AdjustWellPlate.IsSubPlate)
                {
                    foreach (WellPlate wp in WellPlate.WellPlates)
                    {
                        // Siblings share an ID but are different objects. Each one gets the new A1
                        // shifted by the difference of the two plates' 384 offsets.
                        if (wp != AdjustWellPlate && wp.ID == AdjustWellPlate.ID)
                        {
                            double X1Offset, Y1Offset, X2Offset, Y2Offset;
                            if (Device.Singleton.Hw.Rom.GetPlateA1X384Offset(true, AdjustWellPlate.DLLName, out X1Offset) != 0 ||
                                Device.Singleton.Hw.Rom.GetPlateA1Y384Offset(true, AdjustWellPlate.DLLName, out Y1Offset) != 0 ||
                                Device.Singleton.Hw.Rom.GetPlateA1X384Offset(true, wp.DLLName, out X2Offset) != 0 ||
                                Device.Singleton.Hw.Rom.GetPlateA1Y384Offset(true, wp.DLLName, out Y2Offset) != 0)
                            {
                                this.RaiseRoutedEvent(DeviceErrorOccuredEvent);
                                return true;
                            }
                            // A failure partway through leaves earlier siblings already written,
                            // and A1X/A1Y stay at their old values.
                            if (WriteA1ToROM(wp.DLLName, NewA1X + (X2Offset - X1Offset), NewA1Y + (Y2Offset - Y1Offset)))
                                return true;
                        }
                    }
                }
                // The cache is updated only after every write has succeeded, so it keeps matching
                // ROM for a later reset or adjustment.
                A1X = NewA1X;
                A1Y = NewA1Y;
                XAdjust = YAdjust = 0;
            }
            //Note: Save is not for this UI; we have to write to ROM
            return false;
        }
    }
}
