/*
 * Drives a wizard that takes a user through a cell-characterization run on an HPD.D100 dispensing
 * instrument and shows per-well results on a 24-column by 16-row grid of small text boxes. The
 * step buttons create the instrument object, build and format dispense data per cell type, connect
 * and initialize hardware, plate and cassette, check prime, dispense and disconnect. Each handler
 * disables its own button and enables the next one, if any, when its allOK flag ends true, so the
 * steps run in that order. Dispensing runs on a background task and shares static state
 * (instrument, current split, well_status, grid) with static hardware event handlers that write to
 * the grid through the application dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace Bridelor
{
    /// <summary>
    /// Interaction logic for CellCharacterizationWindow.xaml
    /// </summary>
    public partial class CellCharacterizationWindow : Bridelor.WizardWindow
    {
        /// <summary>
        /// One PlateFluidData per cell type, filled in DefineDispenseData and handed to
        /// FormatDispenseData to produce DH_Dispense_Data.
        /// </summary>
        HPD.D100.PlateFluidData[] Plate_Fluid_Data;
        /// <summary>
        /// Formatted per-dispense-head data; Dispense walks each entry's SplitData in order and
        /// sends them to the hardware.
        /// </summary>
        HPD.D100.DHDispenseData[] DH_Dispense_Data;
        /// <summary>
        /// Static so the static event handlers and RunCurrentSubSplit_complete can reach it; it
        /// stays null until InitializeDevice_Click succeeds, which is why the cancel handler checks
        /// it before closing the hardware.
        /// </summary>
        static HPD.D100 Instrument_D100;
        /// <summary>
        /// The split being dispensed right now; Dispense sets it and RunCurrentSubSplit_complete
        /// removes finished wells from its WellsOrdered, which is what lets Dispense's while loop
        /// end.
        /// </summary>
        static HPD.D100.PlateFluidDataSplit CurrentSplit;

        /// <summary>
        /// Indexed [column, row], 24 x 16 = 384 wells. -1 means no result yet, -2 timeout, -3 clog,
        /// -4 out of fluid, and zero or more is the number of cells dispensed; the labels written
        /// to the grid follow the same codes.
        /// </summary>
        static int[,] well_status = new int[24, 16];
        /// <summary>
        /// Static reference to CellPlateGrid so the static DispenseStatusChangedHandler can find
        /// the text box for a well.
        /// </summary>
        static Grid plate_grid;
        /// <summary>
        /// Set by the background Dispense and read by ButtonClickAsync after the await to choose
        /// the status text and whether to enable disconnect.
        /// </summary>
        static bool dispense_successful = false;
        /// <summary>
        /// Created by InitPrimeTimer; check_prime stops it by changing its due time and period to
        /// -1.
        /// </summary>
        public Timer prime_timer;
        /// <summary>
        /// Counts check_prime ticks so polling ends after a fixed number of calls.
        /// </summary>
        public int timer_count;

        public CellCharacterizationWindow() : base()
        {
            InitializeComponent();
            // Binds the root layout to this window so XAML bindings resolve against its members.
            LayoutRoot.DataContext = this;

            this.WizardID = "CellCharacterizationProfile";
            // Plate and titration pages are set to -1 for this wizard, and SelectPage treats page
            // 3 as the summary/finish page.
            PlatePage = -1;
            TitrationPage = -1;
            this.SummaryPage = 3;

            Chevrons = ChevronsSP;
            Pages = PagesG;
            NextOrFinish = NextBtn;

            // The grid is static, so opening a new window replaces the reference the status
            // handler uses.
            plate_grid = CellPlateGrid;
            // Sixteen rows and, below, twenty-four columns, each fixed at 15 pixels, giving the
            // 384-well layout the dispense code addresses by column and row.
            for (int i = 0; i < 16; i++)
            {
                RowDefinition r = new RowDefinition();
                r.MaxHeight = r.MinHeight = 15;
                CellPlateGrid.RowDefinitions.Add(r);
            }

            for (int i = 0; i < 24; i++)
            {
                ColumnDefinition c = new ColumnDefinition();
                c.MaxWidth = c.MinWidth = 15;
                CellPlateGrid.ColumnDefinitions.Add(c);
            }

            // Every well starts at -1 (no result) and gets a blank text box; well_status is shared
            // between windows, so this loop also clears results from a previous run.
            for (int i = 0; i < 16; i++)
                for (int j = 0; j < 24; j++)
                {
                    // Note the [j, i] order: the first index is the column (0-23) and the second
                    // the row (0-15), matching WellCoord.X and .Y used later.
                    well_status[j, i] = -1;
                    TextBox tb = new TextBox()
                    {
                        Name = "t_R" + i.ToString() + "C" + j.ToString(),
                        Text = "",
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        FontWeight = System.Windows.FontWeights.Bold,
                        Background = BridelorColor.LightIconBrush,
                        Foreground = Brushes.Black,
                        BorderBrush = BridelorColor.DarkIconBrush,
                        Width = 15,
                        Height = 15
                    };
                    // Row and column attached properties are what GetGridElementsInPosition
                    // matches on to find a well's text box.
                    Grid.SetRow(tb, i);
                    Grid.SetColumn(tb, j);
                    CellPlateGrid.Children.Add(tb);
                }

            //add color key
            StackPanel colorKey = new StackPanel();
            colorKey.Orientation = Orientation.Vertical;
            // Walks the cell types from last to first so key entries appear in reverse list order;
            // colour index i is the same one DefineDispenseData uses to paint that type's wells,
            // so key and plate colours match.
            for (int i = CellType.TypeList.Count - 1; i >= 0; i--)
            {
                StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;
                TextBlock textBlock = new TextBlock()
                {
                    Text = " = " + CellType.TypeList[i].Name + " Cells",
                };
                System.Windows.Shapes.Rectangle colorRectangle = new System.Windows.Shapes.Rectangle()
                {
                    StrokeThickness = 1,
                    Stroke = BridelorColor.DarkIconBrush,
                    Fill = BridelorColor.BridelorColors[i].Brush,
                    Width = 15,
                    Height = 15
                };
                sp.Children.Add(colorRectangle);

                sp.Children.Add(textBlock);
                colorKey.Children.Add(sp);
            }
            PlateGridKey.Children.Add(colorKey);

            // Second column of the key explaining the T, C, E and count labels that
            // RunCurrentSubSplit_complete writes into the wells.
            StackPanel details = new StackPanel();
            details.Orientation = Orientation.Vertical;
            details.Margin = new Thickness(16, 0, 0, 0);
            string[] textStrings = new string[] { "T = Timeout", "C = Clog", "E = Out of fluid", "# = Number of cells dispensed" };
            foreach (string text in textStrings)
            {
                TextBlock detailText = new TextBlock() { Text = text };
                details.Children.Add(detailText);
            }
            PlateGridKey.Children.Add(details);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shared wizard setup from the WizardWindow base class runs when the window finishes
            // loading.
            WindowLoadedHelper();
        }

        protected override void DoWhileUndoActive()
        {
        }

        protected override void LogGxP()
        {
            // Records that the cell characterization wizard was started.
            Event.LogGxP("INSTRUMENT", "INITIATE", "CELLS", "Run cell characterization wizard", null, null, null, true);
        }

        protected override void DereferenceAndDisconnect()
        {
        }

        protected override Dictionary<int, List<IDAndValue>> DoLayout(bool UseDumyRegions = false)
        {
            // No regions are produced; the dictionary is always returned empty.
            Dictionary<int, List<IDAndValue>> resultBlueRegions = new Dictionary<int, List<IDAndValue>>();


            return resultBlueRegions;
        }

        private void CC_CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // The instrument object exists only after the first step succeeds, so hardware is
            // closed only in that case before the window closes.
            if (Instrument_D100 != null)
                Instrument_D100.Hw.Close();
            Close();
        }

        protected override bool ShiftExtensionCheck()
        {
            // Always allows the extension check to pass.
            return true;
        }

        protected override void SelectPage(int page)
        {
            SelectPageHelper(page);
            // Back is hidden on the first page and Cancel on page 3, where the Next button reads
            // Finish instead.
            BackBtn.Visibility = Page < 1 ? Visibility.Hidden : Visibility.Visible;
            CancelBtn.Visibility = Page < 3 ? Visibility.Visible : Visibility.Hidden;
            NextBtnTB.Text = UILocalization.GetString(Page == 3 ? "S.Finish" : "S.Next");
            // Page 1 leaves the Next button's enabled state as it was; pages 0, 2 and 3 always
            // enable it.
            if (Page == 0)
            {
                NextBtn.IsEnabled = true;
            }
            else if (Page == 1)
            {
            }
            else if (Page == 2)
            {
                NextBtn.IsEnabled = true;
            }
            else if (Page == 3)
            {
                NextBtn.IsEnabled = true;
            }
        }

        public static void ShowBlocking()
        {
           // Static entry point: builds a fresh window and shows it through the shared blocking
           // helper.
           Utils.ShowBlockingWithObscureHelper(new CellCharacterizationWindow());
        }

        private void InitializeDevice_Click(object sender, RoutedEventArgs e)
        {
            InitializeDevice_Status_TB.Text = "Initializing D100 object...";

            bool allOK = false;
            string resultStr = "";
            try
            {
                // Creating the object only constructs it; the hardware is opened later in
                // ConnectInstrument_Click.
                Instrument_D100 = new HPD.D100(@"c:\");
                // Handlers are attached here, before any dispense, so well progress events reach
                // the grid.
                Instrument_D100.Hw.DispenseStatusChanged += DispenseStatusChangedHandler;
                Instrument_D100.Hw.DispenseSuspended += DispenseSuspendedHandler;
                allOK = true;
                resultStr = "D100 object initialized";
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message;
                allOK = false;
            }

            InitializeDevice_Status_TB.Text = resultStr;
            if (allOK)
            {
                // On success this button is disabled and only the dispense-data step becomes
                // available.
                InitializeDevice_Btn.IsEnabled = false;
                DefineDispenseData_Btn.IsEnabled = true;
            }
        }

        private void DefineDispenseData_Click(object sender, RoutedEventArgs e)
        {
            bool allOK = false;
            string resultStr = "";

            DefineDispenseData_Status_TB.Text = "Defining dispense data...";
            try
            {
                // Sized from CellType.Types while the loop below counts CellType.TypeList.
                Plate_Fluid_Data = new HPD.D100.PlateFluidData[CellType.Types.Count];

                // Fluid class 26 is converted to a ROM class ID and used for every cell type;
                // check_prime polls the same class.
                int fluidClassIndex = 26;
                int current_row_index = 0;
                int number_rows = 16;
                int number_columns = 24;
                int number_wells = 16;
                // Wells per type divided by columns, rounded up: ceil(16 / 24) = ceil(0.67) = 1,
                // so each cell type fills one full row of 24 wells.
                int rows_per_type = (int)Math.Ceiling((double)number_wells / number_columns);

                for (int i = CellType.TypeList.Count - 1; i >= 0; i--)
                {
                    // Maps the reversed loop to array slots: with 3 types, i = 2 gives j = 0, i =
                    // 1 gives j = 1 and i = 0 gives j = 2, so the last type is stored first and
                    // lands in row 0.
                    int j = CellType.TypeList.Count - i - 1;
                    
                    Plate_Fluid_Data[j] = new HPD.D100.PlateFluidData(number_columns, number_rows);
                    Plate_Fluid_Data[j].FluidClassIndex = FluidClass.ROMClassIDFromClass(fluidClassIndex, 0);
                    // Fluid numbers are 1-based and follow the type's list index, not the array
                    // slot.
                    Plate_Fluid_Data[j].FluidNumber = i+1;
                    Plate_Fluid_Data[j].CasFamily = HPD.D100.CassetteFamily.CasPrim;
                    Plate_Fluid_Data[j].IsFluidCountedCellJunkable = false;

                    // current_row_index moves by rows_per_type after each type, so with one row
                    // per type the types take rows 0, 1, 2 and so on.
                    for (int row = current_row_index; row < current_row_index + rows_per_type; row++)
                    {
                        for (int col = 0; col < number_columns; col++)
                        {
                            // Arrays are indexed [column, row]; each well in the type's row asks
                            // for one cell with zero volume.
                            Plate_Fluid_Data[j].WellCellCount[col, row] = 1;
                            Plate_Fluid_Data[j].WellVolume[col, row] = 0.0;

                            // Clears any earlier result text and paints the well in the type's key
                            // colour.
                            foreach (UIElement element in GetGridElementsInPosition(CellPlateGrid, col, row))
                            {
                                if (element is TextBox)
                                {
                                    ((TextBox)element).Text = "";
                                    ((TextBox)element).Background = BridelorColor.BridelorColors[i].Brush;
                                }
                            }
                        }
                    }
                    current_row_index += rows_per_type;
                }
                allOK = true;
                resultStr = "Dispense data defined";
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message;
                allOK = false;
            }
            DefineDispenseData_Status_TB.Text = resultStr;

            // Formatting runs even when defining failed; an exception from it is caught and shown
            // in the format status box.
            FormatDispenseData_Status_TB.Text = "Formatting dispense data...";

            try
            {
                // Manual fluid priority and in-order dispense-head priority decide how plate data
                // is split into per-head SplitData lists.
                DH_Dispense_Data = Instrument_D100.FormatDispenseData(Plate_Fluid_Data, HPD.D100.FluidPriority.Manual, HPD.D100.DHPriority.InOrder);
                resultStr = "Dispense data formatted";
                allOK = true;
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message;
                allOK = false;
            }

            FormatDispenseData_Status_TB.Text = resultStr;
            double vol = allOK ? DH_Dispense_Data[0].SplitData[0].WellsOrdered[0].Volume : 0.0;

            if (allOK)
            {
                // Both defining and formatting must leave allOK true before the connect step
                // opens.
                DefineDispenseData_Btn.IsEnabled = false;
                ConnectInstrument_Btn.IsEnabled = true;
            }
        }

        private void ConnectInstrument_Click(object sender, RoutedEventArgs e)
        {
            ConnectInstrument_Status_TB.Text = "Connecting to instrument...";
            
            bool allOK = false;
            string resultStr = "";
            try
            {
                // Open returns a status code; 0 and 1000 count as success and every other value,
                // including unlisted ones, stops the step.
                int ret = Instrument_D100.Hw.Open(true);
                switch (ret)
                {
                    case -1000:
                        resultStr = "Device connect error";
                        allOK = false;
                        break;
                    case 0:
                        resultStr = "Device HW OK";
                        allOK = true;
                        break;
                    case 1000:
                        resultStr = "Device connected OK";
                        allOK = true;
                        break;
                    case -1:
                        resultStr = "Device HW comms error";
                        allOK = false;
                        break;
                    case -14:
                        resultStr = "Device ROM empty HW error";
                        allOK = false;
                        break;
                    case -20:
                        resultStr = "Device bad ROM HW error";
                        allOK = false;
                        break;
                    case -21:
                        resultStr = "Device bad RAM HW error";
                        allOK = false;
                        break;
                    default:
                        resultStr = "Unknown error code " + ret.ToString() + " when connecting to instrument";
                        allOK = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message + " when connecting to instrument";
                allOK = false;
            }
            ConnectInstrument_Status_TB.Text = resultStr;

            // Hardware initialization is tried only after a successful connection, within the same
            // click.
            if (allOK)
            {
                InitializeHardware_Status_TB.Text = "Initializing hardware...";

                resultStr = "";
                allOK = false;
                try
                {
                    // InitHW returns one status per subsystem; each entry adds a phrase to the
                    // message and overwrites allOK, so the last entry decides whether the plate
                    // step is enabled.
                    int[] ret = Instrument_D100.Hw.InitHW(true);

                    for (int i = 0; i < ret.Length; i++)
                    {
                        switch (ret[i])
                        {
                            case -9:
                                resultStr = resultStr + "Hardware error initializing stage, ";
                                allOK = false;
                                break;
                            case -10:
                                resultStr = resultStr + "Hardware error initializing firing system, ";
                                allOK = false;
                                break;
                            case 0:
                                resultStr = resultStr + "Hardware OK, ";
                                allOK = true;
                                break;
                            default:
                                resultStr = resultStr + "Unknown hardware error " + ret[i].ToString() + ", ";
                                allOK = false;
                                break;
                        }
                    }
                    // Strips the trailing ", " left by the loop; for codes {0, -9} the text
                    // becomes "Hardware OK, Hardware error initializing stage".
                    if (resultStr.Length >= 2)
                        resultStr = resultStr.Substring(0, resultStr.Length - 2);
                }
                catch (Exception ex)
                {
                    // Messages gathered before the exception are kept in front of the exception
                    // text.
                    resultStr = resultStr + "EXCEPTION: " + ex.Message;
                    allOK = false;
                }

                InitializeHardware_Status_TB.Text = resultStr;
                if (allOK)
                {
                    ConnectInstrument_Btn.IsEnabled = false;
                    InitializeWellPlate_Btn.IsEnabled = true;
                }
            }
        }

        private void InitializeWellPlate_Click(object sender, RoutedEventArgs e)
        {
            InitializeWellPlate_Status_TB.Text = "Initializing well plate...";

            string resultStr = "";
            bool allOK = false;
            try
            {
                // Only a return of 0 counts as success; the listed negative codes and any unknown
                // value keep the cassette step disabled.
                int ret = Instrument_D100.Hw.InitPlate(false);

                switch (ret)
                {
                    case -16:
                        resultStr = "Well plate is tilted";
                            allOK = false;
                        break;

                    case -4:
                        resultStr = "Well plate software timeout";
                            allOK = false;
                        break;
                    case -3:
                        resultStr = "Well plate stage move failed or stalled";
                        allOK = false;
                        break;
                    case 0:
                        resultStr = "Well plate OK";
                        allOK = true;
                        break;
                    case -105:
                        resultStr = "Well plate movement aborted";
                        allOK = false;
                        break;
                    case -1:
                        resultStr = "Well plate communications error";
                        allOK = false;
                        break;
                    case -5:
                        resultStr = "Well plate not present";
                        allOK = false;
                        break;
                    case -6:
                        resultStr = "Well plate is too large";
                        allOK = false;
                        break;
                    case -7:
                        resultStr = "Well plate value too large(?)";
                        allOK = false;
                        break;
                    default:
                        resultStr = "Well plate unknown status " + ret.ToString();
                        allOK = false;
                        
                        break;
                }
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message;
                allOK = false;
            }
            InitializeWellPlate_Status_TB.Text = resultStr;
            if (allOK)
            {
                InitializeWellPlate_Btn.IsEnabled = false;
                InitializeCassette_Btn.IsEnabled = true;
            }
        }

        private void InitializeCassette_Click(object sender, RoutedEventArgs e)
        {
            InitializeCassette_Status_TB.Text = "Initializing cassette...";
            
            string resultStr = "";
            bool allOK = false;
            bool dh_error = false;
            try
            {
                HPD.D100.DHType DH;
                int lastDHError;
                // Besides the overall status, the call reports the dispense-head type and a
                // separate head error code, both checked below.
                int ret = Instrument_D100.Hw.InitDispensehead(out DH, out lastDHError);

                switch (ret)
                {
                    case -1:
                        resultStr = "Cassette communications error";
                        allOK = false;
                        break;
                    case -3:
                        resultStr = "Cassette movement error";
                        allOK = false;
                        break;
                    case -4:
                        resultStr = "Cassette software timeout error";
                        allOK = false;
                        break;
                    // Status 0 only means the cassette answered; the head code then adds to the
                    // message, 201 reads as OK, and a value not listed adds nothing and leaves the
                    // step successful.
                    case 0:
                        resultStr = "Status OK";
                        allOK = true;
                        dh_error = false;
                        switch (lastDHError)
                        {
                            case 201:
                                resultStr += " and DH OK";
                                break;
                            case -200:
                                resultStr += " but DH unusable";
                                // dh_error forces allOK false after the switch, so a head problem
                                // blocks priming even though the cassette status was OK.
                                dh_error = true;
                                break;
                            case -201:
                                resultStr += " but no DH ID";
                                dh_error = true;
                                break;
                            case -202:
                                resultStr += " but DH used";
                                dh_error = true;
                                break;
                            case -203:
                                resultStr += " but DH not supported";
                                dh_error = true;
                                break;
                            case -204:
                                resultStr += " but DH resistance check bad";
                                dh_error = true;
                                break;
                        }
                        break;
                    case -105:
                        resultStr = "Cassette movement aborted";
                        allOK = false;
                        break;

                    case -19:
                        resultStr = "Cassette bad cassette";
                        allOK = false;
                        break;
                    default:
                        resultStr = "Unknown cassette error " + ret.ToString() + "";
                        allOK = false;
                        break;
                }
                
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message;
                allOK = false;
            }
            // Applied after the try/catch so a head error overrides the success set in the status
            // switch.
            if (dh_error)
                allOK = false;

            InitializeCassette_Status_TB.Text = resultStr;
            if (allOK)
            {
                InitializeCassette_Btn.IsEnabled = false;
                PrimeCassette_Btn.IsEnabled = true;
            }
        }

        private void PrimeCassette_Click(object sender, RoutedEventArgs e)
        {
            string resultStr = "";
            bool allOK = true;

            PrimeCassette_Status_TB.Text = "Checking prime";
            // Builds text such as "Prime F<class>=T, " with one entry per cell type, using the
            // first letter of True or False for whether prime was detected.
            resultStr = "Prime ";
            
            for (int dh_index = 0; dh_index < CellType.TypeList.Count; dh_index++)
            {
                    // This check queries ROM class 25, while dispense data and check_prime use
                    // class 26.
                    int fluid_class = FluidClass.ROMClassIDFromClass(25, 0);
                    bool pd_attached;
                    int pd_airgap;
                    double pd_vol_offset;
                    double pd_max_vol; //[uL] maximum permitted priming volume
                    double pd_dispensed_vol; //[uL]
                    double pd_count_level;
                    double pd_measured_fluid_level;
                    double pd_posn_detect_fiber; //[+mm]
                    double pd_posn_top_of_cassette; //[-mm]
                    double pd_posn_bottom_of_cassette; //[-mm]
                    double pd_posn_bottom_of_fluid; //[-mm]
                    // Only pd_attached is used for the message; the return value and other outputs
                    // are not examined.
                    int ret = Instrument_D100.Hw.PrimeDetect(fluid_class, out pd_attached, out pd_airgap, out pd_vol_offset,
                        out pd_max_vol, out pd_dispensed_vol, out pd_count_level, out pd_measured_fluid_level,
                        out pd_posn_detect_fiber, out pd_posn_top_of_cassette, out pd_posn_bottom_of_cassette,
                        out pd_posn_bottom_of_fluid);
                
                
                resultStr = resultStr + "F" + fluid_class.ToString() + "=" + pd_attached.ToString().Substring(0, 1) + ", ";
            }
            PrimeCassette_Status_TB.Text = resultStr;

            // allOK starts true and nothing here clears it, so this step always enables the
            // Dispense button.
            if (allOK)
            {
                PrimeCassette_Btn.IsEnabled = false;
                Dispense_Btn.IsEnabled = true;
            }

        }
        
        public void InitPrimeTimer()
        {
            // The event is only passed as timer state; check_prime never signals or waits on it.
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            timer_count = 0;
            // System.Threading.Timer: first tick after 2000 ms, then every 2000 ms, on a
            // thread-pool thread rather than the UI thread.
            prime_timer = new Timer(check_prime, autoEvent, 2000, 2000);
        }
        /// <summary>
        /// Timer callback: writes a timestamp then, for each cell type, comma-separated
        /// prime-detect readings to the console, building one long comma-delimited record per tick.
        /// </summary>
        public void check_prime(Object stateInfo)
        {

            // Format h:mm:ss.fff gives a 12-hour clock with milliseconds, such as 3:07:45.123.
            Console.Write(string.Format("{0:h:mm:ss.fff}", DateTime.Now) + ",");

            for (int dh_index = 0; dh_index < CellType.TypeList.Count; dh_index++)
            {

                    int fluid_class = FluidClass.ROMClassIDFromClass(26, 0);
                    bool pd_attached;
                    int pd_airgap;
                    double pd_vol_offset;
                    double pd_max_vol; //[uL] maximum permitted priming volume
                    double pd_dispensed_vol; //[uL]
                    double pd_count_level;
                    double pd_measured_fluid_level;
                    double pd_posn_detect_fiber; //[+mm]
                    double pd_posn_top_of_cassette; //[-mm]
                    double pd_posn_bottom_of_cassette; //[-mm]
                    double pd_posn_bottom_of_fluid; //[-mm]
                    int ret = Instrument_D100.Hw.PrimeDetect(fluid_class, out pd_attached, out pd_airgap, out pd_vol_offset,
                        out pd_max_vol, out pd_dispensed_vol, out pd_count_level, out pd_measured_fluid_level,
                        out pd_posn_detect_fiber, out pd_posn_top_of_cassette, out pd_posn_bottom_of_cassette,
                        out pd_posn_bottom_of_fluid);

                // Values are written in fixed order: class, attached, air gap, measured level,
                // then the four positions.
                Console.Write(fluid_class.ToString() + "," + pd_attached.ToString() + "," + pd_airgap.ToString() + "," +
                    pd_measured_fluid_level.ToString() + "," + pd_posn_detect_fiber.ToString() + "," + pd_posn_top_of_cassette.ToString() + "," +
                    pd_posn_bottom_of_cassette.ToString() + "," + pd_posn_bottom_of_fluid.ToString() + ",");
            }

            // Post-increment compares the old count, so calls 1 to 32 see 0 to 31 and the 32nd
            // (about 64 seconds after start) disables the timer with -1, -1.
            if (timer_count++ > 30)
                prime_timer.Change(-1, -1);
        }
        /// <summary>
        /// Async void click handler: runs Dispense on the thread pool so the UI stays responsive
        /// while the hardware works, then resumes on the UI thread to update the status box.
        /// </summary>
        private async void ButtonClickAsync(object sender, RoutedEventArgs e)
        {
            Dispense_Status_TB.Text = "Dispensing...";

            string resultStr = "";
            // Dispense reports its result through the static dispense_successful flag, not a
            // return value.
            await Task.Run(() => Dispense(CellPlateGrid));

            if (dispense_successful)
            {
                resultStr = "Dispense complete";
            }
            else
            {
                resultStr = "Dispense aborted";
            }

            Dispense_Status_TB.Text = resultStr;
            
            if (dispense_successful)
            {
                Dispense_Btn.IsEnabled = false;
                DisconnectInstrument_Btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs on a background thread; it sends each split for up to the first 8 dispense heads
        /// and repeats a split until all its wells are reported done.
        /// </summary>
        private void Dispense(Grid grid)
        {
            try
            {
                // Heads beyond index 7 are never dispensed even if DH_Dispense_Data has more
                // entries.
                for (int dh_index = 0; dh_index < DH_Dispense_Data.Length && dh_index < 8; dh_index++)
                {
                    for (int sIdx = 0; sIdx < DH_Dispense_Data[dh_index].SplitData.Length; sIdx++)
                    {

                        CurrentSplit = DH_Dispense_Data[dh_index].SplitData[sIdx];

                        // RunCurrentSubSplit_complete removes reported wells, so each pass sends
                        // only the wells still outstanding in this split.
                        while (CurrentSplit.WellsOrdered.Length != 0)
                        {
                            string message;
                            // The split and the plate name string "384 Default" go to the
                            // hardware; message is filled by the call but not read.
                            int ret = Instrument_D100.Hw.Dispense(CurrentSplit, "384 Default", out message);
                            // Starts true, so a code that does not change it, such as -19, is
                            // still offered for retry.
                            bool retryError = true;
                            string retryErrorMessage = "";

                            switch (ret)
                            {
                                case -104:
                                    retryError = true;
                                    retryErrorMessage = "HW ERROR USER ABORT";
                                    break;
                                case -103:
                                    retryError = true;
                                    retryErrorMessage = "HW ERROR DEVICE FAIL";
                                    break;
                                case -102:
                                    retryError = true;
                                    retryErrorMessage = "HW ERROR BAD DH POS IDX";
                                    break;
                                case -101:
                                    retryError = true;
                                    retryErrorMessage = "HW ERROR BADPLATENAME";
                                    break;
                                case -1:
                                    retryErrorMessage = "HW ERROR COMMS";
                                    retryError = true;
                                    break;
                                case -19:
                                    retryErrorMessage = "HW ERROR BAD CASSETTE";
                                    break;
                                case 0:
                                    retryError = false;
                                    retryErrorMessage = "Split OK";
                                    break;
                                case -8:
                                    retryError = true;
                                    retryErrorMessage = "HW Error Busy";
                                    break;
                                case -108:
                                    retryErrorMessage = "HW ERROR OUT OF FLUID";
                                    retryError = true;
                                    break;
                                case -109:
                                    // Cell timeout and clog are not retried: the wells get T or C
                                    // in the completion step and the loop goes on.
                                    retryError = false;
                                    retryErrorMessage = "HW ERROR CELL TIMEOUT";
                                    break;
                                case -110:
                                    retryError = false;
                                    retryErrorMessage = "HW ERROR CELL CLOG";
                                    break;
                                default:
                                    retryError = true;
                                    retryErrorMessage = "HW ERROR " + ret.ToString();
                                    break;
                            }
                            // The user is asked only for retryable codes; Cancel sets failure and
                            // ends the whole dispense, while OK falls through to record the report
                            // and resend what is left.
                            if (retryError && RetryError(retryErrorMessage))
                            {
                                dispense_successful = false;
                                return;
                            }

                            // Runs after every attempt, even a retried error, so wells reported
                            // before the error are still recorded and removed.
                            RunCurrentSubSplit_complete(grid, ret);
                        }
                    } 
                }
                // Reached only when every split of every processed head has emptied its
                // WellsOrdered.
                dispense_successful = true;
            }
            catch (Exception e)
            {
                // Any exception during dispensing shows its message and marks the dispense as
                // failed.
                MessageBox.Show(e.Message);
                dispense_successful = false;
            }
        }

        /// <summary>
        /// Reads the hardware's report for the last attempt, records each reported well in
        /// well_status, writes its label to the grid and removes the well from CurrentSplit.
        /// </summary>
        private static void RunCurrentSubSplit_complete(Grid grid, int status)
        {
            HPD.D100.HW.DispenseReportData Report = Instrument_D100.Hw.GetDispenseReportData();

            // Maps the dispense return to well codes: -110 (clog) gives -3 and -109 (timeout)
            // gives -2; any other status leaves -1, so report counts are used.
            int error_status = -1;
            if (status == -110)
                error_status = -3;
            else if (status == -109)
                error_status = -2;

            for (int i = 0; i < Report.WellCoord.Count; i++)
            {
                System.Drawing.Point well = Report.WellCoord[i];
                // The error code is applied only to wells with no result yet; a well already
                // holding a count, or any well when there is no error, gets the report's cell
                // count instead. For a clog, an unreported well becomes -3 and shows "C".
                if (well_status[well.X, well.Y] == -1 && error_status != -1)
                    well_status[well.X, well.Y] = error_status;
                else
                    well_status[well.X, well.Y] = Report.CCTotalCellsDispensed[i];

                foreach (UIElement element in GetGridElementsInPosition(grid, well.X, well.Y))
                {
                    if (element is TextBox)
                    {
                        string label = "";
                        // Translates the stored code to the grid label: E, C and T for -4, -3 and
                        // -2, "!" for -1, otherwise the cell count as text.
                        switch (well_status[well.X, well.Y])
                        {
                            case -4:
                                label = "E";
                                break;
                            case -3:
                                label = "C";
                                break;
                            case -2:
                                label = "T";
                                break;
                            case -1:
                                label = "!";
                                break;
                            default:
                                label = well_status[well.X, well.Y].ToString();
                                break;
                        }
                        // The text box belongs to the UI thread, so the assignment runs
                        // synchronously through the dispatcher from this background thread.
                        Application.Current.Dispatcher.Invoke(new Func<string>(() => ((TextBox)element).Text = label));
                    }
                }

                int well_index = -1;
                // Finds the matching well by coordinates; if several match, the last index wins.
                for (int j = 0; j < CurrentSplit.WellsOrdered.Length; j++)
                {
                    if (CurrentSplit.WellsOrdered[j].Coord.X == well.X && CurrentSplit.WellsOrdered[j].Coord.Y == well.Y)
                        well_index = j;
                }
                if (well_index != -1)
                {
                    // WellsOrdered is an array, so the well is removed by copying to a list and
                    // storing a new, shorter array; wells not found in the split leave it
                    // unchanged.
                    List<HPD.D100.WellOrderData> remaining = new List<HPD.D100.WellOrderData>(CurrentSplit.WellsOrdered);
                    remaining.RemoveAt(well_index);
                    CurrentSplit.WellsOrdered = remaining.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns every child placed at the given column and row; the search runs through the
        /// dispatcher so background threads and hardware events can call it safely with respect to
        /// WPF thread affinity.
        /// </summary>
        private static List<UIElement> GetGridElementsInPosition(Grid grid, int column, int row)
        {
            List<UIElement> elements = new List<UIElement>();

            // Dispatcher.Invoke is synchronous, so the list is fully filled before it is returned.
            Application.Current.Dispatcher.Invoke(new Action(() =>
    {
        foreach (UIElement element in grid.Children)
        {
            if (Grid.GetColumn(element) == column && Grid.GetRow(element) == row)
            {
                elements.Add(element);
            }
        }
    }));

            return elements;
        }

        /// <summary>
        /// Suspension events are subscribed but ignored.
        /// </summary>
        private static void DispenseSuspendedHandler(HPD.D100.HW.DispenseSuspendedEventArgs e)
        {
        }
        private static bool RetryError(string message)
        {
            // OK sends the split again; Cancel ends the dispense.
            MessageBoxResult result = MessageBox.Show(message + " has occurred.  " +
                "'CANCEL' wizard to end activity.", "Cell Size",
                MessageBoxButton.OKCancel, MessageBoxImage.Hand);
            // Returns true only for Cancel, which Dispense takes as the signal to stop; closing
            // the box any other way counts as OK and retries.
            if (result == MessageBoxResult.Cancel)
                return true;
            return false;
        }

        private void DisconnectInstrument_Click(object sender, RoutedEventArgs e)
        {
            DisconnectInstrument_Status_TB.Text = "Disconnecting instrument...";

            string resultStr = "";
            bool allOK = false;
            try
            {
                // Only 1000 counts as a clean disconnect; the button stays enabled for any other
                // code or an exception so it can be tried again.
                int ret = Instrument_D100.Hw.Close();
                switch (ret)
                {
                    case 1000:
                        resultStr = "Instrument disconnected";
                        allOK = true;
                        break;
                    case -1000:
                        resultStr = "Error disconnecting";
                        allOK = false;
                        break;
                    default:
                        resultStr = "Unknown status " + ret.ToString() + " when disconnecting instrument";
                        allOK = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                resultStr = "EXCEPTION: " + ex.Message; 
                allOK = false;
            }

            DisconnectInstrument_Status_TB.Text = resultStr;
            if (allOK)
            {
                DisconnectInstrument_Btn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Hardware progress callback that marks the well being worked on, using the static grid
        /// because it has no window instance.
        /// </summary>
        private static void DispenseStatusChangedHandler(HPD.D100.HW.DispenseStatusChangedEventArgs e)
        {
            string include = e.Message;
            int intvalue = e.StatusCode;

            switch (intvalue)
            {
                // Status 156 is handled only at its start action, where the well shows "." as an
                // in-progress marker.
                case 156:
                    if (!e.IsStartAction)
                        return;
                    foreach (UIElement element in GetGridElementsInPosition(plate_grid, e.WellCoord.X, e.WellCoord.Y))
                    {
                        if (element is TextBox)
                        {
                            Application.Current.Dispatcher.Invoke(new Func<object>(() => ((TextBox)element).Text = "."));
                        }
                    }
                    break;
                // Status 159 is handled only at its end action; a quality of 0 or -1 shows and
                // stores the total cell count, any other quality shows "!" and leaves well_status
                // unchanged.
                case 159:
                    if (e.IsStartAction)
                        return;

                    foreach (UIElement element in GetGridElementsInPosition(plate_grid, e.WellCoord.X, e.WellCoord.Y))
                    {
                        if (element is TextBox)
                        {
                            if (e.CCTotalQuality == 0 || e.CCTotalQuality == -1)
                            {
                                Application.Current.Dispatcher.Invoke(new Func<object>(() => ((TextBox)element).Text = (e.CCTotalCells).ToString()));
                                // Storing the count here means RunCurrentSubSplit_complete later
                                // treats the well as having a result and does not overwrite it
                                // with a timeout or clog code.
                                well_status[e.WellCoord.X, e.WellCoord.Y] = e.CCTotalCells;
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(new Func<object>(() => ((TextBox)element).Text = "!"));
                            }
                        }
                    }
                    break;
            }


        }
    }
}
