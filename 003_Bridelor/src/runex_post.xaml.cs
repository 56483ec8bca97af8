/*
 * Drives the post-run results screen. Show hides the pre-run and main-run panels, makes the
 * post-run panel visible, and calls UpdateReportDataForPost. That method copies run labels, times,
 * notes, protocol path and user name into bindable properties, refreshes the report-file status,
 * and gives the fluid, plate and cassette lists their item sources. It also starts a one-shot 100
 * ms DispatcherTimer whose tick redraws each plate image once its item container exists. When
 * AttachResultImage is on and PublishImage is off, the tick also renders the result StackPanels to
 * PNG streams in Globals.MemoryDetailDispenseSummary and then sets PublishImage. Every public
 * Report* property raises PropertyChanged under its own name for the ReportSummary bindings.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Linq;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;


namespace Bridelor
{
    public partial class RunEx_Post : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the value behind ReportExists; UpdateReportFileStatus sets it whenever the report
        /// list is re-read.
        /// </summary>
        private bool _ReportExists = false;

        // SummaryMetricsView
        private List<Reports.ReportInfo> _ReportList = new List<Reports.ReportInfo>();

        /// <summary>
        /// Holds the value behind ReportHasCountedCells, which UpdateReportDataForPost fills from
        /// Reports.GetHasCountedCells.
        /// </summary>
        private bool _has_counted_cells = false;
        private int _total_cells_dispensed = 0;   // sum of dispensed cells from plates (via cells tray)
        private int _total_cell_wells_dispensed = 0;  // number of wells with cells
        private int _total_dispensed_wells = 0;      // output of protocol in wells

        /// <summary>
        /// These percentages and the totals around them change only through their matching Report*
        /// setters, each of which raises PropertyChanged.
        /// </summary>
        private double _cell_percent_success = 0.0;
        private double _cell_well_percent_success = 0.0;
        private double _well_percent_success = 0.0;

        /// <summary>
        /// The desired and failure totals default to zero until their setters are called.
        /// </summary>
        private int _total_cells_desired = 0;
        private int _total_cell_wells_desired = 0;
        private int _total_desired_wells = 0;
        private int _total_debris = 0;
        private int _total_clumps = 0;
        private int _total_no_cells = 0;
        private int _total_wrong_count_wells = 0;
        private string _DefaultFluidConcentration = "";

        /// <summary>
        /// The report strings start empty, so bound text shows blank until UpdateReportDataForPost
        /// runs.
        /// </summary>
        private string _ReportUserName = "";
        private string _ReportProtocol = "";
        private string _ReportProtocolFullPath = "";
        private string _ReportEndLabel = "";
        private string _ReportStartLabel = "";
        private string _ReportEndTime = "";
        private string _ReportStartTime = "";
        private string _ReportRunTime = "";
        private string _ReportTimeZone = "";
        private string _ReportNotes = "";

        /// <summary>
        /// Gives each captured PNG a unique suffix within one capture pass; it starts at 1, rises
        /// once per processed StackPanel, and goes back to 1 after every pass.
        /// </summary>
        private int imageCaptureCounter = 1;

        public RunEx_Post()
        {
            InitializeComponent();
            // Only the ReportSummary element is bound to this control, so its bindings resolve
            // against the Report* properties below.
            this.ReportSummary.DataContext = this;
        }

        #region ReportFiles
        /// <summary>
        /// Re-reads the report list and switches the UI between its two states: files exist,
        /// showing the path text and Open button, or no files, showing the Save button. For
        /// example, two reports a.pdf and b.csv give "Report files saved to a.pdf, b.csv".
        /// </summary>
        private void UpdateReportFileStatus()
        {
            this.ReportList = Reports.GetReportList();
            if (this.ReportList.Count > 0)
            {
                // Keeps only the file name of each ReportPath, so the directory is not shown in
                // the text.
                string file_list = string.Join(", ", ReportList.Select(x => System.IO.Path.GetFileName(x.ReportPath)));        // ok to return "" if no fles exist
                if (this.ReportList.Count == 1)
                {
                    file_list = "Report saved to " + file_list;
                } else
                {
                    file_list = "Report files saved to " + file_list;
                }
                // The ReportExists setter raises its own PropertyChanged here, before the explicit
                // raise at the end.
                ReportExists = true;
                this.ReportPathTB.Text = file_list;
                this.ReportPathSB.Visibility = Visibility.Visible;
                this.SaveReportBtn.Visibility = Visibility.Collapsed;
                this.OpenReportBtn.Visibility = Visibility.Visible;
            }
            else
            {
                ReportExists = false;
                this.ReportPathTB.Text = "";
                // The tooltip is cleared only in this branch; the branch with files never sets it.
                this.ReportPathTB.ToolTip = "";
                this.ReportPathSB.Visibility = Visibility.Collapsed;
                this.SaveReportBtn.Visibility = Visibility.Visible;
                this.OpenReportBtn.Visibility = Visibility.Collapsed;
            }
            this.OnPropertyChanged("ReportExists");
        }
        #endregion ReportFiles

        #region Public
        /// <summary>
        /// Called by Show; fills every bound field for the finished run, then sets the list
        /// sources, and finally schedules the deferred plate-image refresh.
        /// </summary>
        public void UpdateReportDataForPost()
        {
            this.ReportStartLabel = Reports.GetStartLabel();
            this.ReportEndLabel = Reports.GetEndLabel();
            this.ReportStartTime = Reports.GetStartTime();
            this.ReportEndTime = Reports.GetEndTime();
            this.ReportRunTime = Reports.GetRunTime();
            this.ReportNotes = Reports.GetNotes();
            this.ReportTimeZone = Utils.TimeZone();
            // The list shows only the file name, while the full path is kept separately in
            // ReportProtocolFullPath.
            this.ReportProtocol = Path.GetFileName(Globals.CurrentProtocol.FilePath);
            this.ReportProtocolFullPath = Globals.CurrentProtocol.FilePath;

            this.ReportUserName = Environment.UserDomainName + "\\" + Environment.UserName;

            this.UpdateReportFileStatus();      // just above but for files

            // Get counted cell statistics
            this.ReportHasCountedCells = Reports.GetHasCountedCells();

            // Stats are pushed for every plate marked for dispensing, empty ones included; the
            // plate list built next leaves the empty ones out.
            List<Plate> well_plates = Globals.CurrentPlates.FindAll(plate => !plate.DontDispense);
            foreach (Plate plate in well_plates)
            {
                Reports.SetPlateCountedCellStats(plate);
            }


            // Construct a List source with just the dispensed, non-empty plates
            List<Plate> tmp_plates = Globals.CurrentPlates.FindAll(plate => !plate.DontDispense && !plate.IsEmpty);


            // Fluids with zero heads are filtered out, so only fluids that were actually used
            // appear.
            this.FluidList.ItemsSource = Reports.GetUsedFluids().FindAll(uf => uf.heads > 0);
            // Setting ItemsSource here lets WPF start generating containers before the timer tick
            // looks them up.
            this.PlateList.ItemsSource = tmp_plates;

            // Need to refresh well controls in the post-run UX. Set the timer.
            var timer = new System.Windows.Threading.DispatcherTimer();
            // The 100 ms delay gives the plate list time to create its item containers; the tick
            // stops this timer through its sender, so it fires once.
            timer.Interval = TimeSpan.FromMilliseconds(100);
            // Nothing keeps a field reference to the timer; after the tick stops it, this handler
            // does not run again.
            timer.Tick += RefreshPlateList_Tick;
            timer.Start();

            // CassetteList
            Dictionary<int, CassetteReportData> cartridges = Reports.GetCassettes();
            // Cassettes appear in the dictionary's enumeration order; the integer keys are
            // dropped.
            this.CassetteList.ItemsSource = cartridges.Select(kvp => kvp.Value).ToList();
        }
        #endregion


        #region Private



        /*
         * This method is to force the redraw.
         * Inside each data template is a rectangle control. We just need to force the redraw of its
         * background. Here we fist find the ContentPresenter within the current ItemsControl for Plaate objects, then find the
         * rectangle control and we can call redraw to refresh the UX.
         */
        private void RefreshPlateList_Tick(object sender, EventArgs e)
        {
            // For each plate item, waits for its container, then repaints the on-screen rectangle
            // and, if enabled, the PDF rectangle from the matching VisualPlate.
            for (int ii = 0; ii < this.PlateList.Items.Count; ii++)
            {
                // Wait until the visual elements are fully created.

                int elemAvailabeAttemptCount = 0;
                // Lookup retries: the counter is tested before it is incremented, so the checks at
                // 0 through 10 pass. That gives at most 11 sleep-and-lookup rounds, about 1.1 s.
                ContentPresenter cp = null;

                while (cp == null)
                {
                    // On the 12th check the timer stops and the method returns, so the remaining
                    // plates and the summary-image capture are skipped for this tick.
                    if (elemAvailabeAttemptCount++ > 10)
                    {
                        (sender as System.Windows.Threading.DispatcherTimer).Stop();
                        return;
                    }
                    // The sleep runs on the dispatcher thread, so the UI does not process other
                    // work during each 100 ms wait.
                    System.Threading.Thread.Sleep(100);

                    try
                    {
                        // ContainerFromItem returns null while the container is not yet generated,
                        // which keeps the loop going; exceptions are only logged, and the next
                        // round is tried.
                        cp = (ContentPresenter)PlateList.ItemContainerGenerator.ContainerFromItem(PlateList.Items[ii]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }
                // cp is the content presenter that has the entire content displayed in the data template.
                // Find the rectangle in the data template that has the plate image.
                Rectangle image_rect = cp.ContentTemplate.FindName("PlateImage", cp) as Rectangle;

                // Find the GA's corresponding with this container in the data source list.
                try
                {
                    // Picks the VisualPlate whose ThePlate equals the Plate shown in this
                    // container; if none matches, this rectangle is left unchanged.
                    VisualPlate gui_vp = VisualMultiPlate.VisualPlates.Find(vp => vp.ThePlate == (cp.Content as Plate));
                    if (gui_vp != null)
                    {
                        gui_vp.Redraw(true);                // OK - forcenew is TRUE - we want to redraw the updated image (has been dispensed)
                        gui_vp.SetImageBrush(image_rect);   // this updates the image

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
                // Repeat for the attachedresultimage
                if (Globals.AttachResultImage)
                {
                    // The same VisualPlate is redrawn again and painted into the second
                    // PlateImagePDF rectangle, which the summary capture can later render.
                    Rectangle image_rect_2 = cp.ContentTemplate.FindName("PlateImagePDF", cp) as Rectangle;

                    // Find the GA's corresponding with this container in the data source list.
                    try
                    {
                        VisualPlate gui_vp = VisualMultiPlate.VisualPlates.Find(vp => vp.ThePlate == (cp.Content as Plate));
                        if (gui_vp != null)
                        {
                            gui_vp.Redraw(true);                    // OK - forcenew is TRUE - we want to redraw the updated image (has been dispensed)
                            gui_vp.SetImageBrush(image_rect_2);     // this updates the image
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }

                }
            }

            // Save the summary PNG data for later inclusion of the PDF file?

            if (Globals.AttachResultImage && !(Globals.PublishImage))
            {
                // Runs only while PublishImage is false; CaptureResultSummaryImage sets it to true
                // in its finally block, so later ticks skip the capture until PublishImage is
                // cleared again.
                this.CaptureResultSummaryImage();
            }
            (sender as System.Windows.Threading.DispatcherTimer).Stop();
        }

        /// <summary>
        /// Restores the PNG name suffix to 1, so the next capture pass numbers its images from the
        /// start again.
        /// </summary>
        private void ResetImageCaptureCounter()
        {
            this.imageCaptureCounter = 1;
        }

        /// <summary>
        /// Walks only the direct children of the results scroll viewer's panel and hands each to
        /// FindItemControls. If the content is not a Panel, nothing is captured, but the finally
        /// block still sets PublishImage and resets the counter.
        /// </summary>
        private void CaptureResultSummaryImage()
        {
            try
            {
                var panel = this.ResultScrollViewer.Content as Panel;
                if (panel != null)
                {
                    foreach (UIElement element in panel.Children)
                    {
                        FindItemControls(element);      // find the rendering!
                    }
                }
            } catch (Exception ex)
            {
                // Any exception from rendering or storing, including a duplicate dictionary key,
                // ends the pass here; images stored before the failure stay in the dictionary.
                Console.WriteLine("Error in capturing image to include in report file\n" + Utils.ExceptionString(ex, ""));
                Console.WriteLine(ex.ToString());
            } finally
            {
                // Runs even after a failure, so a failed capture is not attempted again
                // automatically.
                Globals.PublishImage = true;
                this.ResetImageCaptureCounter();
            }
            
        }
        /// <summary>
        /// Searches recursively, but descends only through Panel children, so an ItemsControl
        /// inside a non-Panel wrapper such as a Border is not reached. For each ItemsControl found,
        /// every item's first StackPanel is rendered to PNG.
        /// </summary>
        private void FindItemControls(UIElement element)
        {

            // Check if the element is an ItemsControl
            if (element is ItemsControl itemsControl)
            {
                // Returns one StackPanel per generated item container; items without a container
                // add nothing.
                List<StackPanel> stackPanel = GetStackPanelsInDataTemplate(itemsControl);
                if (stackPanel.Count > 0)
                {
                    foreach (StackPanel sp in stackPanel)
                    {
                        StackPanel stackPanel1 = sp;

                        // A PlateListStackPanel with exactly two children holds two alternative
                        // views; child 0 is hidden and child 1 shown just for the capture, then
                        // they are swapped back.
                        if (stackPanel1.Children.Count == 2 && stackPanel1.Name == "PlateListStackPanel")
                        {
                            // special case - wrong count cell panel needs to be temporarily hidden. And find the name version stackpanel
                            this.ResultScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                            StackPanel vertPanel = stackPanel1.Children[0] as StackPanel;
                            vertPanel.Visibility = Visibility.Collapsed;
                            StackPanel namedPanel = stackPanel1.Children[1] as StackPanel;
                            namedPanel.Visibility = Visibility.Visible;
                            // UpdateLayout forces measure and arrange, so ActualWidth and
                            // ActualHeight reflect the newly shown panel; otherwise they could
                            // stay 0 and StoreBitMapImage would skip it.
                            namedPanel.UpdateLayout();
                            namedPanel.InvalidateVisual();
                            // The key joins the ItemsControl name with the counter, e.g. PlateList
                            // and counter 3 give PlateList_3.png.
                            StoreBitMapImage(namedPanel, namedPanel.ActualWidth, namedPanel.ActualHeight, itemsControl.Name + "_" + this.imageCaptureCounter.ToString() + ".png");
                            namedPanel.Visibility = Visibility.Collapsed;
                            vertPanel.Visibility = Visibility.Visible;
                            vertPanel.UpdateLayout();
                            vertPanel.InvalidateVisual();
                            // Afterwards the horizontal scroll bar is set to Disabled, whatever
                            // its setting was before the capture.
                            this.ResultScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
                            this.ResultScrollViewer.UpdateLayout();
                            this.ResultScrollViewer.InvalidateVisual();
                            // The counter also rises when StoreBitMapImage skipped a zero-size
                            // panel, so numbering can have gaps.
                            this.imageCaptureCounter += 1;
                        } else
                        {
                            // Store all bitmap images for the report file
                            this.StoreBitMapImage(stackPanel1, stackPanel1.ActualWidth, stackPanel1.ActualHeight, itemsControl.Name + "_" + this.imageCaptureCounter.ToString() + ".png");
                            this.imageCaptureCounter += 1;
                        }
                    }
                }
            }
            // Recursively search for ItemsControl in child elements
            if (element is Panel panel)
            {
                foreach (UIElement child in panel.Children)
                {
                    FindItemControls(child);
                }
            }
        }

        /// <summary>
        /// Takes each item's container by index and keeps the first StackPanel found under it; null
        /// containers, such as items not yet generated, are skipped.
        /// </summary>
        static List<StackPanel> GetStackPanelsInDataTemplate(ItemsControl itemsControl)
        {
            List<StackPanel> stackPanels = new List<StackPanel>();

            if (itemsControl != null && itemsControl.Items != null)
            {
                for (int i = 0; i < itemsControl.Items.Count; i++)
                {
                    var container = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;

                    if (container != null)
                    {
                        StackPanel stackPanel = FindStackPanel(container);
                        if (stackPanel != null)
                        {
                            stackPanels.Add(stackPanel);
                        }
                    }
                }
            }

            return stackPanels;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns depObj itself if it is a StackPanel,
        /// otherwise the first StackPanel among its visual descendants, or null if there is none.
        /// </summary>
        static StackPanel FindStackPanel(DependencyObject depObj)
        {
            if (depObj is StackPanel)
            {
                return (StackPanel)depObj;
            }

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                var result = FindStackPanel(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
        /// <summary>
        /// Renders the element at 96 DPI, one pixel per device-independent unit, with sizes
        /// truncated, e.g. 250.7 x 80.2 gives a 250 x 80 image. The PNG is encoded into a
        /// MemoryStream stored under destFileName.
        /// </summary>
        private void StoreBitMapImage(StackPanel element, double actualWidth, double actualHeight, string destFileName)
        {
            // RenderTargetBitmap rejects zero pixel sizes, so collapsed or unmeasured panels are
            // skipped without storing anything.
            if (actualHeight == 0 || actualWidth == 0)
            {
                return;
            }
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)actualWidth, (int)actualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(element);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            var memoryStream = new MemoryStream();
            enc.Save(memoryStream);
            // The stream is rewound so a later reader starts at the PNG header; it is not disposed
            // here, because the dictionary now holds it.
            memoryStream.Seek(0, SeekOrigin.Begin);
            Globals.MemoryDetailDispenseSummary.Add(destFileName, memoryStream);
        }
        #endregion Private

        public bool ReportExists        // note we need to re-register named instances of RunEx_Post
        {
            get
            {
                return _ReportExists;
            }
            set
            {
                _ReportExists = value;
                OnPropertyChanged("ReportExists");
            }
        }

        // SummaryMetricsView
        public List<Reports.ReportInfo> ReportList
        {
            get
            {
                return _ReportList;
            }
            // Assigning null clears the list currently held instead of storing null, so the getter
            // never returns null. After an earlier assignment, that held list is the caller's own
            // object.
            set
            {
                // Set to default if null is being assigned!
                if (value == null)
                {
                    _ReportList.Clear();
                }
                else
                {
                    _ReportList = value;
                }
                OnPropertyChanged("ReportList");
            }
        }

        /// <summary>
        /// Each setter from here on raises PropertyChanged with a string that must match its
        /// property name exactly, or bindings on that property stop updating.
        /// </summary>
        public string DefaultFluidConcentration
        {
            get
            {
                return _DefaultFluidConcentration;
            }
            set
            {
                _DefaultFluidConcentration = value;
                OnPropertyChanged("DefaultFluidConcentration");
            }
        }

        public string ReportUserName
        {
            get
            {
                return _ReportUserName;
            }
            set
            {
                _ReportUserName = value;
                OnPropertyChanged("ReportUserName");
            }
        }

        public string ReportProtocol
        {
            get
            {
                return _ReportProtocol;
            }
            set
            {
                _ReportProtocol = value;
                OnPropertyChanged("ReportProtocol");
            }
        }

        public string ReportProtocolFullPath
        {
            get
            {
                return _ReportProtocolFullPath;
            }
            set
            {
                _ReportProtocolFullPath = value;
                OnPropertyChanged("ReportProtocolFullPath");
            }
        }

        public string ReportEndLabel
        {
            get
            {
                return _ReportEndLabel;
            }
            set
            {
                _ReportEndLabel = value;
                OnPropertyChanged("ReportEndLabel");
            }
        }

        public string ReportStartLabel
        {
            get
            {
                return _ReportStartLabel;
            }
            set
            {
                _ReportStartLabel = value;
                OnPropertyChanged("ReportStartLabel");
            }
        }

        public string ReportEndTime
        {
            get
            {
                return _ReportEndTime;
            }
            set
            {
                _ReportEndTime = value;
                OnPropertyChanged("ReportEndTime");
            }
        }

        public string ReportStartTime
        {
            get
            {
                return _ReportStartTime;
            }
            set
            {
                _ReportStartTime = value;
                OnPropertyChanged("ReportStartTime");
            }
        }

        public string ReportRunTime
        {
            get
            {
                return _ReportRunTime;
            }
            set
            {
                _ReportRunTime = value;
                OnPropertyChanged("ReportRunTime");
            }
        }

        public string ReportTimeZone
        {
            get
            {
                return _ReportTimeZone;
            }
            set
            {
                _ReportTimeZone = value;
                OnPropertyChanged("ReportTimeZone");
            }
        }

        public string ReportNotes
        {
            get
            {
                return _ReportNotes;
            }
            set
            {
                _ReportNotes = value;
                OnPropertyChanged("ReportNotes");
                // ReportHasNotes is computed from the notes, so it is raised here too for its
                // bindings to refresh.
                OnPropertyChanged("ReportHasNotes");
            }
        }

        /// <summary>
        /// False when the notes are null or empty, e.g. after a run with no notes entered.
        /// </summary>
        public bool ReportHasNotes
        {
            get
            {
                return !String.IsNullOrEmpty(_ReportNotes);
            }
        }

        /// <summary>
        /// Set in UpdateReportDataForPost before the plate stats are pushed and the lists are
        /// bound.
        /// </summary>
        public bool ReportHasCountedCells
        {
            get
            {
                return _has_counted_cells;
            }
            set
            {
                _has_counted_cells = value;
                OnPropertyChanged("ReportHasCountedCells");
            }
        }

        public int ReportTotalCellsDispensed
        {
            get
            {
                return _total_cells_dispensed;
            }
            set
            {
                _total_cells_dispensed = value;
                OnPropertyChanged("ReportTotalCellsDispensed");
            }
        }

        public int ReportTotalCellWellsDispensed
        {
            get
            {
                return _total_cell_wells_dispensed;
            }
            set
            {
                _total_cell_wells_dispensed = value;
                OnPropertyChanged("ReportTotalCellWellsDispensed");
            }
        }

        public int ReportTotalWellsDispensed
        {
            get
            {
                return _total_dispensed_wells;
            }
            set
            {
                _total_dispensed_wells = value;
                OnPropertyChanged("ReportTotalWellsDispensed");
            }
        }


        public double ReportCellSuccessPercent
        {
            get
            {
                return _cell_percent_success;
            }
            set
            {
                _cell_percent_success = value;
                OnPropertyChanged("ReportCellSuccessPercent");
            }
        }

        /// <summary>
        /// Kept as a double, like the other two success percentages, so fractional values can be
        /// shown.
        /// </summary>
        public double ReportCellWellSuccessPercent        // % of target wells desired with atleast 1 correct cell
        {
            get
            {
                return _cell_well_percent_success;
            }
            set
            {
                _cell_well_percent_success = value;
                OnPropertyChanged("ReportCellWellSuccessPercent");
            }
        }

        public double ReportWellSuccessPercent
        {
            get
            {
                return _well_percent_success;
            }
            set
            {
                _well_percent_success = value;
                OnPropertyChanged("ReportWellSuccessPercent");
            }
        }

        public int ReportTotalCellsDesired
        {
            get
            {
                return _total_cells_desired;
            }
            set
            {
                _total_cells_desired = value;
                OnPropertyChanged("ReportTotalCellsDesired");
            }
        }

        public int ReportTotalCellWellsDesired
        {
            get
            {
                return _total_cell_wells_desired;
            }
            set
            {
                _total_cell_wells_desired = value;
                OnPropertyChanged("ReportTotalCellWellsDesired");
            }
        }

        public int ReportTotalWellsDesired
        {
            get
            {
                return _total_desired_wells;
            }
            set
            {
                _total_desired_wells = value;
                OnPropertyChanged("ReportTotalWellsDesired");
            }
        }

        /// <summary>
        /// The debris, clump, no-cell and wrong-count totals are plain counters, with no derived
        /// property depending on them.
        /// </summary>
        public int ReportTotalCellDebris
        {
            get
            {
                return this._total_debris;
            }
            set
            {
                this._total_debris = value;
                OnPropertyChanged("ReportTotalCellDebris");
            }
        }

        public int ReportTotalCellClumps
        {
            get
            {
                return this._total_clumps;
            }
            set
            {
                this._total_clumps = value;
                OnPropertyChanged("ReportTotalCellClumps");
            }
        }

        public int ReportTotalNoCells
        {
            get
            {
                return this._total_no_cells;
            }
            set
            {
                this._total_no_cells = value;
                OnPropertyChanged("ReportTotalNoCells");
            }
        }

        public int ReportTotalWrongCount
        {
            get
            {
                return this._total_wrong_count_wells;
            }
            set
            {
                this._total_wrong_count_wells = value;
                OnPropertyChanged("ReportTotalWrongCount");
            }
        }


        /// <summary>
        /// Repaints plate images right away, like the timer tick but without waiting or catching
        /// errors. It requires every plate container to be generated already, since cp is used
        /// without a null check.
        /// </summary>
        private void Draw_Click(object sender, RoutedEventArgs e)
        {
            for (int ii = 0; ii < this.PlateList.Items.Count; ii++)
            {
                // Find the corresponding content presenter, then find the rectangle with the background plate image
                ContentPresenter cp = (ContentPresenter)PlateList.ItemContainerGenerator.ContainerFromItem(PlateList.Items[ii]);
                Rectangle image_rect = cp.ContentTemplate.FindName("PlateImage", cp) as Rectangle;      // find the ReportPlateTemplate controls


                // Stops at the first VisualPlate whose plate matches, so each rectangle is painted
                // at most once.
                foreach (VisualPlate GUI_vp in VisualMultiPlate.VisualPlates)
                {
                    if (GUI_vp.ThePlate == (cp.Content as Plate))   // Find the GA's corresponding with this container in the data source list
                    {
                        GUI_vp.Redraw(true);            // forcenew means updates the image
                        GUI_vp.SetImageBrush(image_rect);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Parks the plate first and then leaves the run screen; Close_Click leaves without
        /// parking.
        /// </summary>
        private void Park_Click(object sender, RoutedEventArgs e)
        {
            Device.ParkPlate(false);
            RunUX.ExitRun();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            RunUX.ExitRun();
        }

        /// <summary>
        /// After the save prompt, the file status is refreshed, so the Save button turns into Open
        /// if a report was written.
        /// </summary>
        private void SaveReport_Click(object sender, RoutedEventArgs e)
        {
            user_logger.Debug("Save Report (user)");
            Reports.PromptAndSaveReport();
            this.UpdateReportFileStatus();  // update ReportPathTB
        }

        /// <summary>
        /// With at least one report, Explorer opens with the first ReportPath selected, e.g.
        /// "/select,C:\Reports\run.pdf". With none, the empty argument opens Explorer's default
        /// window.
        /// </summary>
        private void OpenReport_Click(object sender, RoutedEventArgs e)
        {
            string arguments = "";
            if (this.ReportList.Count>=1)
            {
                arguments = "/select," + this.ReportList[0].ReportPath;
            }
            System.Diagnostics.Process.Start("explorer.exe", arguments);
        }

        /// <summary>
        /// Clears notifications and returns the plates to normal mode before the panels are
        /// switched, then loads the report data last so bound values fill the now-visible screen.
        /// </summary>
        public void Show()
        {
            Message.CloseCurrentNotificationNow();      // close ANY post dispense messages.            
            RunUX.VisualPlatesToNormalMode();           // Exit the well selection mode, and set the wells to be enabled.


            Globals.RunEx.PostEx.Visibility = System.Windows.Visibility.Visible;
            var preEx = Globals.RunEx.PreEx; var mainEx = Globals.RunEx.MainEx; 
            // Hidden rather than Collapsed, so the other two panels keep their layout space while
            // invisible.
            preEx.Visibility = mainEx.Visibility = System.Windows.Visibility.Hidden;


            // Starting access all cell-tray data
            UpdateReportDataForPost();
        }

        #region NotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when a handler is attached; with no subscribers, property changes
        /// are simply stored.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion NotifyPropertyChanged

        /// <summary>
        /// Log named "User", written to by SaveReport_Click to record the user's save action.
        /// </summary>
        static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");
    }

}
