using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using Bridelor;

namespace branefen
{
  public partial class MainWindow : Window
  {
    #region Window Persistence

    private static bool IsMaximized = false;
    private static double LocateLeft = double.NaN, LocateTop = double.NaN;
    private static double SizeWidth = double.NaN, SizeHeight = double.NaN;

    /// <summary>
    /// Parse entry in PersistentData.xml
    /// </summary>
    /// <param name="nav">pointer to Window element</param>
    public static void ParseAttributesAndElements(XPathNavigator nav)
    {
      // Empty or whitespace values leave the defaults in place, and NaN later means "keep the XAML
      // default".
      if (string.IsNullOrWhiteSpace(nav.Value))
        return;
      try
      {
        switch (nav.Name.ToLowerInvariant())
        {
          case "maximized":
            IsMaximized = XML.ParseBooleanValue(nav);
            break;
          case "mainleft":
            LocateLeft = nav.ValueAsDouble;
            break;
          case "maintop":
            LocateTop = nav.ValueAsDouble;
            break;
          case "mainwidth":
            SizeWidth = nav.ValueAsDouble;
            break;
          case "mainheight":
            SizeHeight = nav.ValueAsDouble;
            break;
        }
      }
      catch { }
    }

    /// <summary>
    /// Read Window element from PersistentData.xml
    /// </summary>
    /// <param name="nav">pointer to Window element</param>
    public static void ReadFromXML(XPathNavigator nav)
    {
      XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
    }

    /// <summary>
    /// Write Window element to PersistentData.xml
    /// </summary>
    /// <param name="writer">XmlWriter for writing</param>
    public static void WriteToXML(XmlWriter writer)
    {
      writer.WriteStartElement("Window");
      // Invariant culture keeps the saved file readable under any regional setting; NaN is written
      // as "NaN".
      writer.WriteElementString("Maximized", IsMaximized.ToString(CultureInfo.InvariantCulture));
      writer.WriteElementString("MainLeft", LocateLeft.ToString(CultureInfo.InvariantCulture));
      writer.WriteElementString("MainTop", LocateTop.ToString(CultureInfo.InvariantCulture));
      writer.WriteElementString("MainWidth", SizeWidth.ToString(CultureInfo.InvariantCulture));
      writer.WriteElementString("MainHeight", SizeHeight.ToString(CultureInfo.InvariantCulture));
      writer.WriteEndElement();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Ready to do output
    /// </summary>
    private bool ReadyToOutput
    {
        get { return (bool)GetValue(ReadyToOutputProperty); }
        set { SetValue(ReadyToOutputProperty, value); }
    }
    public static readonly DependencyProperty ReadyToOutputProperty =
        DependencyProperty.Register("ReadyToOutput", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    #endregion
    
    /// <summary>
    /// Raw data lines, just as they came in from whatever source was selected
    /// </summary>
    private System.Collections.Specialized.StringCollection RawDataLines = new System.Collections.Specialized.StringCollection();

    /// <summary>
    /// Number of rows in Reader Data grid
    /// </summary>
    private int ReaderDataRows;

    /// <summary>
    /// Number of cols in Reader Data grid
    /// </summary>
    private int ReaderDataCols;
    
    /// <summary>
    /// Grid background brush when no highlight is wanted
    /// </summary>
    private Brush NoGridHighlight = Brushes.White;

    /// <summary>
    /// Highlight first grid with this color
    /// </summary>
    private Brush FirstGridBrush = Brushes.LightGreen;
    
    /// <summary>
    /// Highlight additional grids with this color
    /// </summary>
    private Brush MoreGridsBrush = Brushes.LightBlue;

    /// <summary>
    /// Highlight non-numeric grids with this color
    /// </summary>
    private Brush WarningGridBrush = Brushes.Yellow;

    /// <summary>
    /// Error highlighting or alert color
    /// </summary>
    private Brush ErrorGridBrush = Brushes.LightSalmon;

    /// <summary>
    /// Header grid background color
    /// </summary>
    private Brush HeaderGridBrush = Brushes.DarkGray;

    /// <summary>
    /// Header text color
    /// </summary>
    private Brush HeaderTextBrush = Brushes.White;

    /// <summary>
    /// ALDANIX file type constants
    /// </summary>
    private enum ALDANIXFileTypes { Unknown = 0, CSV, Excel, Data, Protocol }

    /// <summary>
    /// Result of searching a report for a section or sub-section
    /// </summary>
    private enum FindResult { End = 0, Section, SubSection }

    /// <summary>
    /// ALDANIX file type
    /// </summary>
    private ALDANIXFileTypes ALDANIXFileType = ALDANIXFileTypes.Unknown;

    /// <summary>
    /// StreamReader for CSV files
    /// </summary>
    private StreamReader sreader;

    /// <summary>
    /// XMLNavigator for Excel files
    /// </summary>
    private XPathNavigator xpathnav;

    /// <summary>
    /// Protocol data found and loaded okay
    /// </summary>
    private bool ProtocolDataLoaded = false;

    /// <summary>
    /// Grid cell style
    /// </summary>
    private Style CellStyle = null;

    /// <summary>
    /// Header cell style
    /// </summary>
    private Style HeaderCellStyle = null;

    /// <summary>
    /// Cell popup menu
    /// </summary>
    private ContextMenu CellContextMenu = null;

    private bool NonNumericFound = false;

    private static bool StartOfWorkbook = false;
    private static bool StartOfTable = false;
    private static string ExcelData = null;
    private static int ExcelRow;
    private static List<string> ExcelTokens = new List<string>();

    /// <summary>
    /// Controls should ignore selection change events
    /// </summary>
    private bool IgnoreChange = false;

    /// <summary>
    /// Constructor
    /// </summary>
    public MainWindow()
    {
      InitializeComponent();

      LayoutRoot.DataContext = this;

      // Set current directory to application folder
      string appdir = Process.GetCurrentProcess().MainModule.FileName;
      // Later relative paths, such as the Documents support folder, resolve against the
      // executable's folder.
      Directory.SetCurrentDirectory(appdir.Remove(appdir.LastIndexOf('\\')));

      Globals.CreateCultureList();
      CultureCB.ItemsSource = Globals.Cultures;
      CultureCB.SelectedItem = CultureInfo.CurrentCulture;

      CellStyle = TryFindResource("GridCellStyle") as Style;
      HeaderCellStyle = TryFindResource("HeaderCellStyle") as Style;
      CellContextMenu = TryFindResource("CellContextMenu") as ContextMenu;

      PlateCB.ItemsSource = Globals.Plates;

      // Get software version info from our own executable
      Globals.GetAssemblyVersionInfo();

      // Set form caption and title bar text
      Title = "D300eControl Data Merge";

      // Read default settings
      Persist.ReadPersistentValues();

      // Set control options based on persisted options
      SetOptions();
      EvaluateStatus();

      // Check other application folders for support files and copy if needed
      CopyInstallFilesIfNeeded();

      // Position and size the form
      if (!double.IsNaN(LocateLeft))
        Left = LocateLeft;
      if (!double.IsNaN(LocateTop))
        Top = LocateTop;
      if (!double.IsNaN(SizeWidth))
        Width = SizeWidth;
      if (!double.IsNaN(SizeHeight))
        Height = SizeHeight;
      if (IsMaximized)
      {
        WindowState = WindowState.Maximized;
      }
      // Check/Correct location
      bool good = false;
      int primaryidx = 0;
      Forms.Screen[] screens = Forms.Screen.AllScreens;
      for (int i = 0; i < screens.Length; i++)
      {
        var rect = screens[i].Bounds;
        // A saved position counts as visible only when at least 200 pixels of the window's
        // top-left area fall inside some screen; otherwise the window moves to the primary
        // screen's corner.
        if (Left >= rect.Left && Left < rect.Right - 200 &&
            Top >= rect.Top && Top < rect.Bottom - 200)
        {
          good = true;
        }
        if (screens[i].Primary)
          primaryidx = i;
      }
      if (!good)
      {
        // Resetting the persisted values too keeps an off-screen position from being saved again.
        Left = LocateLeft = screens[primaryidx].Bounds.Left;
        Top = LocateTop = screens[primaryidx].Bounds.Top;
      }

      // Add handler for copy command
      this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
          CopyCommand_Executed, CopyCommand_CanExecute));
    }

    #region Event Handlers

    /// <summary>
    /// Main window state changed
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="e">event arguments</param>
    private void Window_StateChanged(object sender, EventArgs e)
    {
      if (WindowState == WindowState.Maximized)
      {
        IsMaximized = true;
      }
      else if (WindowState == WindowState.Normal)
      {
        IsMaximized = false;
      }
    }

    /// <summary>
    /// Main window location change event
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="e">event arguments</param>
    private void Window_LocationChanged(object sender, EventArgs e)
    {
      // Only the normal state updates saved bounds, so maximizing keeps the restore position and
      // size.
      if (WindowState == WindowState.Normal)
      {
        LocateLeft = Left;
        LocateTop = Top;
      }
    }

    /// <summary>
    /// Main window size change event
    /// </summary>
    /// <param name="sender">window object</param>
    /// <param name="e">event arguments</param>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (WindowState == WindowState.Normal)
      {
        SizeWidth = Width;
        SizeHeight = Height;
      }
    }

    /// <summary>
    /// Main window closing event
    /// </summary>
    /// <param name="sender">window object</param>
    /// <param name="e">event arguments</param>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      GetOptions();
      Persist.WritePersistentValues();
    }

    /// <summary>
    /// About button click event
    /// </summary>
    /// <param name="sender">sender button object</param>
    /// <param name="e">event arguments</param>
    private void AboutBtn_Click(object sender, RoutedEventArgs e)
    {
      MessageBox.Show("D300eControl Data Merge\n" + Globals.SoftwareVersion + "\n\n" + Globals.Copyright, "About", MessageBoxButton.OK);
    }

    /// <summary>
    /// Help button click event
    /// </summary>
    /// <param name="sender">sender button object</param>
    /// <param name="e">event arguments</param>
    private void HelpBtn_Click(object sender, RoutedEventArgs e)
    {
      // Open a user guide PDF in My Documents folder
      Globals.OpenDocumentUsingStart("Data Merge User Guide.pdf");
    }

    /// <summary>
    /// Open Plate Reader Data button was clicked
    /// </summary>
    /// <param name="sender">button</param>
    /// <param name="e">event args</param>
    private void OpenDataBtn_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog ofd;
      bool? rslt;
      try
      {
        ObscureOverlay.Visibility = Visibility.Visible;
        ofd = new OpenFileDialog();
        if (!string.IsNullOrWhiteSpace(Globals.DataFolder))
          ofd.InitialDirectory = Globals.DataFolder;
        rslt = ofd.ShowDialog();
        if (rslt == true)
        {
          Globals.DataFolder = Path.GetDirectoryName(ofd.FileName);
          DataFilename.Text = Path.GetFileName(ofd.FileName);
          LoadRawFile(ofd.FileName);
          ReparseReaderFile();
        }
      }
      finally
      {
        ObscureOverlay.Visibility = Visibility.Collapsed;
      }
      EvaluateStatus();
    }

    /// <summary>
    /// Paste Plate Reader Data button was clicked
    /// </summary>
    /// <param name="sender">button</param>
    /// <param name="e">event args</param>
    void PasteDataBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        ObscureOverlay.Visibility = Visibility.Visible;
        DataFilename.Text = "(Clipboard)";
        LoadFromClipboard();
        ReparseReaderFile();
      }
      finally
      {
        ObscureOverlay.Visibility = Visibility.Collapsed;
      }
      EvaluateStatus();
    }

    /// <summary>
    /// Open Protocol (protocol report) button was clicked
    /// </summary>
    /// <param name="sender">button</param>
    /// <param name="e">event args</param>
    void OpenALDANIXBtn_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog ofd;
      bool? rslt;
      try
      {
        ObscureOverlay.Visibility = Visibility.Visible;
        ofd = new OpenFileDialog();
        if (!string.IsNullOrWhiteSpace(Globals.ALDANIXFolder))
          ofd.InitialDirectory = Globals.ALDANIXFolder;
        rslt = ofd.ShowDialog();
        if (rslt == true)
        {
          Globals.ALDANIXFolder = Path.GetDirectoryName(ofd.FileName);
          IdentifyALDANIXFile(ofd.FileName);
          if (this.ALDANIXFileType == ALDANIXFileTypes.Unknown)
          {
            ALDANIXFilename.Text = "";
            this.ProtocolDataLoaded = false;
            MessageBox.Show("File is not recognized as a dispenser report file:\n" + ofd.FileName, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
          }
          ParseALDANIXFile(ofd.FileName);
        }
      }
      finally
      {
        ObscureOverlay.Visibility = Visibility.Collapsed;
      }
      EvaluateStatus();
    }

    /// <summary>
    /// Handle change event for layout combobox
    /// </summary>
    /// <param name="sender">control</param>
    /// <param name="e">event args</param>
    private void LayoutCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (IgnoreChange)
        return;
      RedrawHighlightsAndStatus(true);
    }

    /// <summary>
    /// Handle change event for delimiter combobox
    /// </summary>
    /// <param name="sender">control</param>
    /// <param name="e">event args</param>
    private void DelimiterCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The custom box's visibility is updated even while changes are ignored, so loading options
      // shows it correctly.
      this.CustomTB.Visibility = (this.DelimiterCB.SelectedIndex == 3) ? Visibility.Visible : Visibility.Collapsed;
      if (IgnoreChange)
        return;
      if (this.DelimiterCB.SelectedIndex == 3)
        this.CustomTB.Focus();
      ShowHideCulture();
      ReparseReaderFile();
    }

    /// <summary>
    /// Handle change event for number format combobox
    /// </summary>
    /// <param name="sender">control</param>
    /// <param name="e">event args</param>
    private void FormatCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (IgnoreChange)
        return;
      ShowHideCulture();
      ReparseReaderFile();
    }

    /// <summary>
    /// Handle change event for culture combobox
    /// </summary>
    /// <param name="sender">control</param>
    /// <param name="e">event args</param>
    private void CultureCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (IgnoreChange)
        return;
      ReparseReaderFile();
    }

    /// <summary>
    /// Handle lost focus event for custom delimiter text box
    /// </summary>
    /// <param name="sender">control</param>
    /// <param name="e">event args</param>
    private void CustomTB_LostFocus(object sender, RoutedEventArgs e)
    {
      if (IgnoreChange)
        return;
      Globals.CustomDelimiter = CustomTB.Text.Trim();
      if (string.IsNullOrWhiteSpace(Globals.CustomDelimiter))
        this.DelimiterCB.SelectedIndex = 0;
      else
        this.DelimiterCB.SelectedIndex = 3;
      ReparseReaderFile();
    }

    /// <summary>
    /// MouseRightButtonDown event
    /// </summary>
    private void GridCell_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (ReaderDataRows < 1 || !ProtocolDataLoaded)
        return;
      if (Globals.PlateRows < 1 || Globals.PlateCols < 1)
        return;
      TextBlock tb = sender as TextBlock;
      if (tb == null)
        return;
      int r = (int)tb.GetValue(Grid.RowProperty);
      int c = (int)tb.GetValue(Grid.ColumnProperty);
      if (r < 1 || c < 1)
        return;

      // Check if length of data or plate are exceeded
      if (LocationIsNotValid(r - 1, c-1))
      {
        MessageBox.Show("Not enough rows or columns in the reader data to set upper-left at this location.\n\nHINT:  Make sure the correct Data Layout is selected.", "Invalid Location");
        return;
      }

      // Grid row and column 0 hold the headers, so grid cell (r,c) is data offset (r-1,c-1); the
      // highlight block starts at that offset.
      Globals.HeaderRows = r - 1;
      Globals.HeaderCols = c - 1;
      RedrawHighlightsAndStatus(false);
    }

    /// <summary>
    /// Protocol plate selection changed event
    /// </summary>
    /// <param name="sender">sender control</param>
    /// <param name="e">Selection changed args</param>
    private void PlateCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      Plate plate = PlateCB.SelectedItem as Plate;
      if (plate == null)
        return;
      Globals.ProtocolPlate = plate;
      Globals.PlateRows = plate.Rows;
      Globals.PlateCols = plate.Cols;
      RedrawHighlightsAndStatus(false);
    }

    void SetUL_Click(object sender, RoutedEventArgs e)
    {
      MenuItem mi = sender as MenuItem;
      if (mi == null)
        return;
      var menu = mi.Parent as System.Windows.Controls.ContextMenu;
      if (menu == null)
        return;
      var mouseposition = menu.TranslatePoint(new Point(0, 0), ReaderDataGrid);
      var element = ReaderDataGrid.InputHitTest(mouseposition) as DependencyObject;
      if (element == null)
        return;
      TextBlock tb = element as TextBlock;
      if (tb == null)
        tb = element.TryFindParent<TextBlock>();
      if (tb == null)
        return;
      int r = (int)tb.GetValue(Grid.RowProperty);
      int c = (int)tb.GetValue(Grid.ColumnProperty);
      if (r == 0)
      {
        MessageBox.Show("Column Header for column " + c.ToString());
        return;
      }
      if (c == 0) 
      {
        MessageBox.Show("Row Header for row " + r.ToString());
        return;
      }
      MessageBox.Show("Cell " + r.ToString() + "," + c.ToString() + " clicked");
    }

    void SetLR_Click(object sender, RoutedEventArgs e)
    {

    }

    /// <summary>
    /// WriteOrCopy button was clicked
    /// </summary>
    /// <param name="sender">button</param>
    /// <param name="e">event args</param>
    void WriteOrCopyBtn_Click(object sender, RoutedEventArgs e)
    {
      OutputDlg dlg;
      try
      {
        ObscureOverlay.Visibility = Visibility.Visible;
        PreprocessOutputData();
        dlg = new OutputDlg
        {
          Owner = this
        };
        dlg.ShowDialog();
        // Writing happens only if the dialog chose a report type; a cancelled dialog is expected
        // to leave None.
        if (Reports.RType != Reports.ReportTypes.None)
        {
            Reports.WriteOutput();
        }
      }
      catch
      {
        MessageBox.Show("Trouble writing output", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      finally
      {
        ObscureOverlay.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Return whether a copy command is valid or not
    /// </summary>
    /// <param name="sender">Sender object</param>
    /// <param name="e">Arguments describing event</param>
    public void CopyCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = ReadyToOutput;
    }

    /// <summary>
    /// Command to execute when copy operation invoked
    /// </summary>
    /// <param name="sender">Sender object</param>
    /// <param name="e">Arguments describing event</param>
    public void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        ObscureOverlay.Visibility = Visibility.Visible;
        PreprocessOutputData();
        // The copy command always writes to the clipboard, skipping the output dialog.
        Reports.RType = Reports.ReportTypes.Clipboard;
        Reports.WriteOutput();
        MessageBox.Show("Merged data was copied to Clipboard", "Copy", MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      catch
      {
        MessageBox.Show("Trouble writing output", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      finally
      {
        ObscureOverlay.Visibility = Visibility.Collapsed;
      }
    }

    #endregion

      #region Routines

    /// <summary>
    /// Set control options based on globals
    /// </summary>
    private void SetOptions()
    {
      // Setting SelectedIndex raises the selection handlers; this flag keeps them from reparsing
      // or reading half-set options while loading.
      IgnoreChange = true;
      if (Globals.LayoutType == LayoutOpts.ByCols)
      {
        LayoutCB.SelectedIndex = 2;
      }
      else if (Globals.LayoutType == LayoutOpts.ByRows)
      {
        LayoutCB.SelectedIndex = 1;
      }
      else
      {
        LayoutCB.SelectedIndex = 0;
      }

      if (Globals.DelimiterType == DelimOpts.CustomRegion)
        DelimiterCB.SelectedIndex = 4;
      else if (Globals.DelimiterType == DelimOpts.CustomChar)
        DelimiterCB.SelectedIndex = 3;
      else if (Globals.DelimiterType == DelimOpts.Tab)
        DelimiterCB.SelectedIndex = 2;
      else if (Globals.DelimiterType == DelimOpts.Comma)
        DelimiterCB.SelectedIndex = 1;
      else
        DelimiterCB.SelectedIndex = 0;
      CustomTB.Text = Globals.CustomDelimiter.ToString();

      if (Globals.NumberFormatType == FormatOpts.CustomRegion)
        FormatCB.SelectedIndex = 2;
      else if (Globals.NumberFormatType == FormatOpts.Invariant)
        FormatCB.SelectedIndex = 1;
      else
        FormatCB.SelectedIndex = 0;
      CultureCB.SelectedItem = Globals.CustomCulture;

      RefreshRegionalOptions();
      ShowHideCulture();
      IgnoreChange = false;
    }

    /// <summary>
    /// Get user-selected options and put them in globals
    /// </summary>
    /// <returns>Nothing</returns>
    private void GetOptions()
    {
      if (LayoutCB.SelectedIndex == 2)
      {
        Globals.LayoutType = LayoutOpts.ByCols;
      }
      else if (LayoutCB.SelectedIndex == 1)
      {
        Globals.LayoutType = LayoutOpts.ByRows;
      }
      else
      {
        Globals.LayoutType = LayoutOpts.Grid;
      }

      if (this.DelimiterCB.SelectedIndex == 4)
      {
        Globals.DelimiterType = DelimOpts.CustomRegion;
      }
      else if (this.DelimiterCB.SelectedIndex == 3 && !string.IsNullOrWhiteSpace(Globals.CustomDelimiter))
      {
        Globals.DelimiterType = DelimOpts.CustomChar;
        // Only the first character of the custom text is used as the delimiter.
        Globals.ReaderDelimiter = Globals.CustomDelimiter[0];
      }
      else if (this.DelimiterCB.SelectedIndex == 2)
      {
        Globals.DelimiterType = DelimOpts.Tab;
        Globals.ReaderDelimiter = '\t';
      }
      else if (this.DelimiterCB.SelectedIndex == 1)
      {
        Globals.DelimiterType = DelimOpts.Comma;
        Globals.ReaderDelimiter = ',';
      }
      else
      {
        Globals.DelimiterType = DelimOpts.Regional;
      }

      if (this.FormatCB.SelectedIndex == 2)
      {
        Globals.NumberFormatType = FormatOpts.CustomRegion;
      }
      else if (this.FormatCB.SelectedIndex == 1)
      {
        Globals.NumberFormatType = FormatOpts.Invariant;
        Globals.ReaderCulture = CultureInfo.InvariantCulture;
      }
      else
      {
        Globals.NumberFormatType = FormatOpts.Regional;
      }

      Globals.CustomCulture = this.CultureCB.SelectedItem as CultureInfo;
      if (Globals.CustomCulture == null)
        Globals.CustomCulture = CultureInfo.CurrentCulture;

      RefreshRegionalOptions();
    }

    /// <summary>
    /// Refresh regional options based on globals
    /// </summary>
    private void RefreshRegionalOptions()
    {
      // Only the first character of the list separator is used; for example a ";" separator gives
      // ';'.
      Globals.RegionalDelimiter = CultureInfo.CurrentCulture.TextInfo.ListSeparator[0];
      if (Globals.DelimiterType == DelimOpts.Regional)
        Globals.ReaderDelimiter = Globals.RegionalDelimiter;
      else if (Globals.DelimiterType == DelimOpts.CustomRegion)
        Globals.ReaderDelimiter = Globals.CustomCulture.TextInfo.ListSeparator[0];
      if (Globals.NumberFormatType == FormatOpts.Regional)
        Globals.ReaderCulture = CultureInfo.CurrentCulture;
      else if (Globals.NumberFormatType == FormatOpts.CustomRegion)
        Globals.ReaderCulture = Globals.CustomCulture;
    }

    /// <summary>
    /// If using custom regions, show the Culture control, else hide it
    /// </summary>
    private void ShowHideCulture()
    {
      // Options are written back to globals first so visibility follows the current selections.
      GetOptions();
      CultureLabel.Visibility = CultureCB.Visibility = (Globals.DelimiterType == DelimOpts.CustomRegion || Globals.NumberFormatType == FormatOpts.CustomRegion) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Evaluate program status
    /// </summary>
    private void EvaluateStatus()
    {
      ReadyToOutput = false;
      StatusTB.Text = "";
      // The right-click hint shows only when both inputs are loaded.
      ReaderMsg.Visibility = (this.ReaderDataRows > 0 && this.ProtocolDataLoaded) ? Visibility.Visible : Visibility.Hidden;

      if (this.ReaderDataRows < 1 && !this.ProtocolDataLoaded)
      {
        StatusTB.Text = "Open plate reader and dispenser data files.";
        return;
      }
      if (this.ReaderDataRows < 1 && this.ProtocolDataLoaded)
      {
        StatusTB.Text = "Open plate reader data file.";
        return;
      }
      if (this.ReaderDataRows > 0 && !this.ProtocolDataLoaded)
      {
        StatusTB.Text = "Open dispenser data file.";
        return;
      }
      if (!Globals.HighlightValid)
      {
        StatusTB.Text = "Specify plate reader data location.";
        return;
      }
      // Non-numeric data only warns; output is still allowed.
      if (NonNumericFound)
      {
        StatusTB.Text = "WARNING: Non-numeric data is selected for output.";
      }

      ReadyToOutput = true;
      // "Ready" shows only when there is no status text, so it is hidden during the non-numeric
      // warning.
      ReadyTB.Visibility = string.IsNullOrWhiteSpace(StatusTB.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion

    #region Routines for User Folder

    public static bool NoMyDocuments
    {
      get
      {
        return string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
      }
    }

    /// <summary>
    /// Path to user dedicated application folder in My Documents
    /// </summary>
    public static string UserApplicationFolder
    {
      get
      {
        if (NoMyDocuments)
          return "";
        return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\D300eControl Data Merge";
      }
    }

    /// <summary>
    /// Check other application folders for support files and copy if needed
    /// </summary>
    public static void CopyInstallFilesIfNeeded()
    {
      string softwareFolder = Environment.CurrentDirectory + "\\Documents";
      string myDocsFolder = UserApplicationFolder;
      // Without a Documents folder nothing is copied; a file that fails to copy is skipped while
      // the rest go on.
      if (NoMyDocuments)
        return;
      try
      {
        // Check for destination folder and create
        if (!Directory.Exists(myDocsFolder))
          Directory.CreateDirectory(myDocsFolder);

        // Loop through source folder (Documents)
        foreach (string srcname in Directory.EnumerateFiles(softwareFolder))
        {
          // Build destination filename
          try
          {
            string dstname = Path.Combine(myDocsFolder, Path.GetFileName(srcname));
            // Copy file only if it does not exist
            if (!File.Exists(dstname))
            {
              // Existing user copies are never overwritten, so a user's edits are kept.
              File.Copy(srcname, dstname);
            }
          }
          catch { }
        }
      }
      catch { }
    }
    #endregion

    #region Debugging Code

    /// <summary>
    /// Debugging hook, returns the message unchanged
    /// </summary>
    /// <param name="msg">message</param>
    public static string WriteToConsole(string msg)
    {
      return msg;
    }

    /// <summary>
    /// String including hours:minutes:second for timestamp in Console output
    /// </summary>
    /// <returns>Time string</returns>
    public static string DebugTimeString()
    {
      return DateTime.Now.ToString("hh:mm:ss.fff");
    }

    #endregion

    #region Methods for Reader Data

    /// <summary>
    /// Loads a reader data file as raw data
    /// </summary>
    /// <param name="FileName">File to load</param>
    private void LoadRawFile(string FileName)
    {
      RawDataLines.Clear();
      // Try to read the file
      try
      {
        StreamReader sr;
        // FileShare.ReadWrite lets a file still open in another program be read.
        FileStream infile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        sr = new StreamReader(infile);
        using (sr)
        {
          string line;
          while ((line = sr.ReadLine()) != null)
          {
            RawDataLines.Add(line);
          }
        }
      }
      // Didn't read the file successfully
      catch
      {
        MessageBox.Show("Trouble reading reader file:\n" + FileName, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// Load reader data file from the clipboard as raw data
    /// </summary>
    private void LoadFromClipboard()
    {
      IDataObject dso;
      string readerdata = null;
      RawDataLines.Clear();
      try
      {
        dso = Clipboard.GetDataObject();
        if (dso == null)
        {
          return;
        }
        string[] formats = dso.GetFormats(false);
        if (formats.Length < 1)
        {
          return;
        }
        // CSV text is preferred over plain text when the clipboard offers both.
        readerdata = Clipboard.GetData(DataFormats.CommaSeparatedValue) as string;
        if (readerdata == null)
          readerdata = Clipboard.GetData(DataFormats.UnicodeText) as string;
        if (readerdata != null && readerdata.Length > 0)
        {
          // Line ends are brought to a single form and one trailing newline is dropped so the
          // paste doesn't gain an empty last line; a lone CR still splits lines.
          readerdata = readerdata.Replace("\r\n", "\n");
          if (readerdata[readerdata.Length - 1] == '\n')
            readerdata = readerdata.Substring(0, readerdata.Length - 1);
          var lines = readerdata.Split(new char[] { '\n', '\r' });
          for (int i = 0; i < lines.Count(); i++)
            RawDataLines.Add(lines[i]);
        }
      }
      catch
      {
        MessageBox.Show("Trouble reading Clipboard", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// Parse and redisplay reader data after delimiter or format change
    /// </summary>
    private void ReparseReaderFile()
    {
      // Get options and apply parsing options where needed
      GetOptions();

      // Clear out old data
      SetReaderParseOptions();
      // The grid and the reader dictionary are rebuilt together so keys and cells stay matched.
      Globals.ReaderData.Clear();
      ReaderDataGrid.Children.Clear();
      ReaderDataGrid.RowDefinitions.Clear();
      ReaderDataGrid.ColumnDefinitions.Clear();
      ReaderDataRows = ReaderDataCols = 0;

      // Add blank row/col
      AddRow();
      AddCol();

      // Parse the lines into display
      TextBlock tb;
      foreach (string line in RawDataLines)
      {
          string rawdata = null;
          // The split uses the whole delimiter as a string, so runs of delimiters yield empty
          // tokens rather than collapsing; an empty token becomes a cell with null RawData, not a
          // skipped column.
          string[] tokens = line.Split(new string[] { Globals.ParseDelimiter.ToString() }, StringSplitOptions.None);
          AddRow();
          ReaderDataRows++;
          // If need more columns
          while (this.ReaderDataCols < tokens.Length)
          {
            AddCol();
            ReaderDataCols++;
            tb = new TextBlock();
            tb.Text = ReaderDataCols.ToString();
            tb.Background = this.HeaderGridBrush;
            tb.Foreground = this.HeaderTextBrush;
            AddCell(tb, null, 0, ReaderDataCols, HeaderCellStyle);
          }
          // Index 0 is the "Line n" row header; indices 1..tokens.Length map to data columns
          // 0..tokens.Length-1, so the loop runs one past the token count on purpose.
          for (int i = 0; i <= tokens.Length; i++)
          {
            if (i == 0)
            {
              tb = new TextBlock();
              tb.Text = "Line " + ReaderDataRows.ToString();
              tb.Background = this.HeaderGridBrush;
              tb.Foreground = this.HeaderTextBrush;
            }
            else
            {
              var pnr = new ReaderTokenData();
              double val = 0;
              pnr.RawData = tokens[i-1].Trim();
              if (pnr.RawData.Length < 1)
              {
                pnr.RawData = null;
              }
              else if (Double.TryParse(pnr.RawData, NumberStyles.Any, Globals.ParseCulture, out val))
              {
                pnr.IsNumeric = true;
              }
              if (pnr.IsNumeric)
              {
                pnr.Data = val;
                // The display is rounded to six significant digits, but Data keeps the full parsed
                // double for output; for example 0.123456789 shows as 0.123457.
                pnr.TextBlock.Text = val.ToString("G6", Globals.ParseCulture);
              }
              else
              {
                pnr.Data = pnr.RawData;
                pnr.TextBlock.Text = pnr.RawData;
              }
              tb = pnr.TextBlock;
              rawdata = pnr.RawData;
              // Keys are 0-based data coordinates, while grid placement is offset by one for the
              // header row and column; a line with three tokens on data row 4 adds keys for (3,0),
              // (3,1) and (3,2).
              Globals.ReaderData.Add(Globals.MakeWideRC(ReaderDataRows - 1, i - 1), pnr);
            }
            AddCell(tb, rawdata, ReaderDataRows, i);
          }
          // Fill in missing cells, if any
          for (int r = 0; r < this.ReaderDataRows; r++)
          {
            for (int c = 0; c < this.ReaderDataCols; c++)
            {
              int key = Globals.MakeWideRC(r, c);
              if (!Globals.ReaderData.ContainsKey(key))
              {
                var pnr = new ReaderTokenData();
                // Fill cells have no RawData and are not numeric, so the highlighter treats them
                // like blanks and never flags them as non-numeric.
                pnr.IsFill = true;
                Globals.ReaderData.Add(key, pnr);
                AddCell(pnr.TextBlock, null, r + 1, c + 1);
              }
            }
          }
      }
      RedrawHighlightsAndStatus();
    }
 
    #endregion

    #region Methods for data grid

    /// <summary>
    /// Add row to grid
    /// </summary>
    private void AddRow()
    {
      RowDefinition rd = new RowDefinition();
      rd.Height = new GridLength(1.0, GridUnitType.Auto);
      ReaderDataGrid.RowDefinitions.Add(rd);
    }

    /// <summary>
    /// Add column to grid
    /// </summary>
    private void AddCol()
    {
      ColumnDefinition cd = new ColumnDefinition();
      cd.Width = new GridLength(1.0, GridUnitType.Auto);
      ReaderDataGrid.ColumnDefinitions.Add(cd);
    }

    /// <summary>
    /// Add cell to grid
    /// </summary>
    /// <param name="tb">cell text block</param>
    /// <param name="tip">tooltip text</param>
    /// <param name="r">grid row</param>
    /// <param name="c">grid column</param>
    /// <param name="style">cell style, default cell style if null</param>
    private void AddCell(TextBlock tb, string tip, int r, int c, Style style = null)
    {
      tb.SetValue(Grid.RowProperty, r);
      tb.SetValue(Grid.ColumnProperty, c);
      tb.Style = (style == null) ? CellStyle : style;
      tb.ToolTip = tip;
      tb.MouseRightButtonDown += GridCell_MouseRightButtonDown;
      ReaderDataGrid.Children.Add(tb);
    }
    #endregion

    #region Methods for highlighting and status checking

    /// <summary>
    /// Refresh reader grid data highlighting
    /// </summary>
    private void RedrawHighlightsAndStatus(bool RefreshOptions = false)
    {
      // The flag is cleared first, so any early return leaves the status asking for a data
      // location.
      Globals.HighlightValid = false;
      if (RefreshOptions)
      {
        GetOptions();
      }
      try
      {
        // Data must be valid
        if (ReaderDataRows < 1 || !ProtocolDataLoaded)
        {
          // Returning inside try still runs EvaluateStatus in the finally block.
          return;
        }
        if (Globals.PlateRows < 1 || Globals.PlateCols < 1)
        {
          return;
        }

        // If highlighting makes sense
        if (Globals.LayoutType == LayoutOpts.Grid)
        {
          Globals.SelectRows = Globals.PlateRows;
          Globals.SelectCols = Globals.PlateCols;
        }
        else
        {
          // In list layouts every well sits in one column, one well per line; a 96-well plate (8 x
          // 12) selects 96 rows by 1 column.
          Globals.SelectRows = Globals.PlateRows * Globals.PlateCols;
          Globals.SelectCols = 1;
        }

        // Find the starting point for grid drawing in terms of data grid
        if (LocationIsNotValid(Globals.HeaderRows, Globals.HeaderCols))
        {
          ClearHighlighting();
          return;
        }
        int curr_r = Globals.HeaderRows;
        int curr_c = Globals.HeaderCols;
        // This is the step from one stacked block to the next; it is computed but only resets the
        // row window, because mygrid stays false after the first block.
        int cells_per_row = Globals.SelectRows + Globals.GapRows;

        // Highlight cells
        bool mygrid = true;
        NonNumericFound = false;
        for (int r = 0; r < ReaderDataRows; r++)
        {
          bool rName = false;
          // A row is inside the current block when it lies in [curr_r, curr_r + SelectRows); after
          // that the window jumps ahead by SelectRows + GapRows and mygrid turns false for the
          // rest of the data.
          if (r >= curr_r)
          {
            if (r >= curr_r + Globals.SelectRows)
            {
              curr_r += cells_per_row;
              mygrid = false;
            }
            else
              rName = true;
          }
          for (int c = 0; c < ReaderDataCols; c++)
          {
            int key = Globals.MakeWideRC(r, c);
            if (!Globals.ReaderData.ContainsKey(key))
              continue;
            var rd = Globals.ReaderData[key];
            Brush bgcolor = NoGridHighlight;
            // Only the first block is coloured, so the MoreGridsBrush branch below is never
            // reached while mygrid is required here.
            if ((rName && c >= curr_c && c < curr_c + Globals.SelectCols) && mygrid)
            {
              // Blank and fill cells count as acceptable, so only text that is present and failed
              // to parse sets the non-numeric warning.
              if (rd.IsNumeric || rd.RawData == null || String.IsNullOrWhiteSpace(rd.RawData))
                bgcolor = mygrid ? FirstGridBrush : MoreGridsBrush;
              else
              {
                bgcolor = WarningGridBrush;
                NonNumericFound = true;
              }
            }
            rd.TextBlock.Background = bgcolor;
          }
        }

        Globals.HighlightValid = true;
      }
      finally
      {
        EvaluateStatus();
      }
    }

    /// <summary>
    /// Clear highlighting grid data
    /// </summary>
    private void ClearHighlighting()
    {
      for (int r = 0; r < ReaderDataRows; r++)
      {
        for (int c = 0; c < ReaderDataCols; c++)
        {
          int key = Globals.MakeWideRC(r, c);
          ReaderTokenData rd;
          if (Globals.ReaderData.ContainsKey(key))
          {
            rd = Globals.ReaderData[key];
            rd.TextBlock.Background = NoGridHighlight;
          }
        }
      }
    }

    /// <summary>
    /// Check if location and size will fit into the data
    /// </summary>
    /// <param name="r">row (0-based)</param>
    /// <param name="c">col (0-based)</param>
    /// <returns>true if the selection does not fit at this location</returns>
    private bool LocationIsNotValid(int r, int c)
    {
      // The selection size must already be set by RedrawHighlightsAndStatus; until a plate is
      // chosen, SelectRows and SelectCols are below 1 and every location is rejected.
      if (Globals.SelectRows < 1 || Globals.SelectCols < 1)
        return true;
      // HeaderRows and HeaderCols are 0-based data offsets; an 8x12 block at offset (2,1) needs at
      // least 10 data rows and 13 data columns.
      if (r + Globals.SelectRows > ReaderDataRows || c + Globals.SelectCols > ReaderDataCols)
        return true;
      return false;
    }

    #endregion

    #region Methods for parsing ALDANIX reports

    /// <summary>
    /// Identify ALDANIX file as CSV, Excel, or Protocol report
    /// </summary>
    /// <param name="FileName">Path to file to parse</param>
    private void IdentifyALDANIXFile(string FileName)
    {
      this.ALDANIXFileType = ALDANIXFileTypes.Unknown;

      FileStream infile;
      try
      {
        infile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using (infile)
        {
          StreamReader sreader = new StreamReader(infile);
          int tryprobe = 0;

          string line;
          // Only the first three lines are probed, and probing stops as soon as a type is found;
          // this method never throws, so an unreadable file is left as Unknown.
          while ((line = sreader.ReadLine()) != null && this.ALDANIXFileType == ALDANIXFileTypes.Unknown && tryprobe < 3)
          {
            switch(tryprobe++)
            {
              case 0:
                if (line.StartsWith("\"Summary\""))
                  this.ALDANIXFileType = ALDANIXFileTypes.CSV;
                break;
              case 1:
                if (line.StartsWith("\"Summary\""))
                  this.ALDANIXFileType = ALDANIXFileTypes.CSV;
                else if (line.StartsWith("<Report>"))
                  this.ALDANIXFileType = ALDANIXFileTypes.Data;
                else if (line.StartsWith("<Protocol>"))
                  this.ALDANIXFileType = ALDANIXFileTypes.Protocol;
                else if (!line.StartsWith("<?mso-application "))
                  return;
                break;
              case 2:
                if (line.StartsWith("<Workbook "))
                  this.ALDANIXFileType = ALDANIXFileTypes.Excel;
                break;
            }
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Parse the ALDANIX Protocol Report file
    /// </summary>
    /// <param name="FileName">Path to file to parse</param>
    private void ParseALDANIXFile(string FileName)
    {
      ALDANIXFilename.Text = "";
      Globals.Fluids.Clear();
      Globals.Plates.Clear();
      Globals.ProtocolData.Clear();
      Globals.ProtocolSWVersion = "";
      Globals.ProtocolSWVersionNumber = 0;
      this.ProtocolDataLoaded = false;
      string filename = Path.GetFileName(FileName);
      try
      {
        switch (this.ALDANIXFileType)
        {
          case ALDANIXFileTypes.CSV:
            // The parse helpers return true on failure, after already showing their own message,
            // so returning here skips setting the file name and the redraw.
            if (CSVParseFile(FileName))
              return;
            break;
          case ALDANIXFileTypes.Data:
            MessageBox.Show("XML Data report format is not supported.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
          case ALDANIXFileTypes.Excel:
            if (ExcelParseFile(FileName))
              return;
            break;
          case ALDANIXFileTypes.Protocol:
            MessageBox.Show("Please select a protocol report file (not a protocol file).", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Trouble opening or reading report file:\n" + filename + "\n\nDetail:\n" + ex.Message, "Error",
             MessageBoxButton.OK, MessageBoxImage.Hand);
        return;
      }
      ALDANIXFilename.Text = filename;
      RedrawHighlightsAndStatus();
    }

    private bool ParseALDANIXReport(string FileName)
    {
      string readername = "";
      try
      {
        // Get culture in first to allow numbers to be converted from strings
        CultureInfo cinfo = null;
        if (this.ALDANIXFileType == ALDANIXFileTypes.CSV)
        {
          // A CSV report may begin with an unquoted culture name line; that line is used up by
          // ReadLine so section search starts after it, and an unknown name falls back to asking
          // the user.
          if (sreader.Peek() != '"')  // If first token is not quoted, try it as a CultureinfoName
          {
            string cstr = sreader.ReadLine();
            try
            {
              cinfo = CultureInfo.GetCultureInfo(cstr);
            }
            catch { }
          }
          if (cinfo == null)
          {
            CultureDlg dlg = new CultureDlg
            {
              Owner = this
            };
            dlg.ShowDialog();
            cinfo = dlg.CultureCB.SelectedItem as CultureInfo;
          }
        }
        // The delimiter and number culture must be switched to the report's culture before any
        // token is split or number parsed; the reader settings are restored only on the next
        // reparse of reader data.
        SetALDANIXParseOptions(cinfo);

        // Get software version
        readername = "Software Version";
        if (this.FindSection("Summary") == false)
          throw new ApplicationException("Cannot find Summary section");
        List<string> Tokens;
        if (this.FindLine("Software Version", out Tokens) == false)
          throw new ApplicationException("Protocol report file is invalid or too old. Software version must be at least 2.2.1.");
        if (Tokens.Count > 1)
          Globals.ProtocolSWVersion = Tokens[1];
        CheckSWVersion();
        FinishSection();

        // Get fluids
        readername = "Fluids";
        if (FindSection("Fluids") == false)
          throw new ApplicationException("Cannot find Fluids section");
        bool skippedRows;
        // The first row after a section title holds column headings and is read and thrown away
        // without any check.
        GetLine(out skippedRows);  // Skip column heading row
        // A section's data ends at an empty row, at the end of the file, or, in Excel, where row
        // numbering jumps.
        while ((Tokens = GetLine(out skippedRows)) != null && Tokens.Count > 0 && !skippedRows)
        {
          NewFluid(Tokens);
        }

        // Get fluid units
        readername = "Fluids well units";
        bool LookAtFirstRow = true;
        while (true)
        {
          if (this.FindSubSection(out Tokens, LookAtFirstRow) == false)
            throw new ApplicationException("Cannot find Fluid well units sub-section");
          // The well units sub-section heading is the first short row (four to six non-empty
          // tokens, as CSV rows are padded with empty ones) that starts a block; longer
          // block-start rows and the three-token fluid notes heading are passed over.
          int filled = Tokens.Count(t => !string.IsNullOrEmpty(t));
          if (filled > 3 && filled < 7)  // Short row is the sub-section heading
            break;
          LookAtFirstRow = false;
        }
        while ((Tokens = GetLine(out skippedRows)) != null && Tokens.Count > 0 && !skippedRows)
        {
          GetUnits(Tokens);
        }
        FinishSection();
  
        // Get plates
        readername = "Plates";
        if (FindSection("Plates") == false)
          throw new ApplicationException("Cannot find Plates section");
        GetLine(out skippedRows);  // Skip column heading row
        while ((Tokens = GetLine(out skippedRows)) != null && Tokens.Count > 0 && !skippedRows)
        {
          NewPlate(Tokens);
        }
        // Choosing the first plate raises PlateCB_SelectionChanged, which sets the plate size and
        // redraws before protocol loading has finished.
        PlateCB.SelectedIndex = 0;
        FinishSection();
 
        // Get nonrandom well loc
        readername = "Tabular";
        if (FindSection("Tabular") == false)
          throw new ApplicationException("Cannot find Tabular section");
        GetLine(out skippedRows);  // Skip column heading row
        while ((Tokens = GetLine(out skippedRows)) != null && Tokens.Count > 0 && !skippedRows)
        {
          int plate;
          if (Int32.TryParse(Tokens[1], NumberStyles.Any, Globals.ParseCulture, out plate) == false)
            throw new ApplicationException("Invalid plate number");
          // Report numbers are 1-based; every plate, row and column is made 0-based before it
          // becomes a key, so plate 1, row 1, col 1 becomes key parts (0,0,0).
          plate--;
 
          int r;
          if (Int32.TryParse(Tokens[3], NumberStyles.Any, Globals.ParseCulture, out r) == false)
            throw new ApplicationException("Invalid dispensed row");
          r--;
 
          int c;
          if (Int32.TryParse(Tokens[4], NumberStyles.Any, Globals.ParseCulture, out c) == false)
            throw new ApplicationException("Invalid dispensed col");
          c--;
 
          int nr;
          if (Int32.TryParse(Tokens[6], NumberStyles.Any, Globals.ParseCulture, out nr) == false)
            throw new ApplicationException("Invalid non-random row");
          nr--;
 
          int nc;
          if (Int32.TryParse(Tokens[7], NumberStyles.Any, Globals.ParseCulture, out nc) == false)
            throw new ApplicationException("Invalid non-random col");
          nc--;

          int key = Globals.MakePRC(plate, r, c);
          Detail det = new Detail(plate, r, c, nr, nc);
          // Dictionary.Add throws on a repeated plate/row/column entry, which is caught below and
          // reported as a Tabular read error.
          Globals.ProtocolData.Add(key, det);
        }
        FinishSection();
   
        // Get fluid volumes at nonrandom well locs
        readername = "Tabular detail";
        if (FindSection("Tabular detail") == false)
          throw new ApplicationException("Cannot find Tabular detail section");
        GetLine(out skippedRows);  // Skip column heading row
        while ((Tokens = GetLine(out skippedRows)) != null && Tokens.Count > 0 && !skippedRows)
        {
          int plate;
          if (Int32.TryParse(Tokens[1], NumberStyles.Any, Globals.ParseCulture, out plate) == false)
            throw new ApplicationException("Invalid plate number");
          plate--;
 
          int r;
          if (Int32.TryParse(Tokens[3], NumberStyles.Any, Globals.ParseCulture, out r) == false)
            throw new ApplicationException("Invalid dispensed row");
          r--;
 
          int c;
          if (Int32.TryParse(Tokens[4], NumberStyles.Any, Globals.ParseCulture, out c) == false)
            throw new ApplicationException("Invalid dispensed col");
          c--;
 
          Detail det;
          // Detail rows that are short or have an empty token 8 carry no fluid and are skipped
          // silently.
          if (Tokens.Count >= 17 && Tokens[8].Length >= 1) 
          {
            int key = Globals.MakePRC(plate, r, c);
            if (!Globals.ProtocolData.ContainsKey(key))
            {
              MessageBox.Show("Unexpected inconsistency in report file", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
              // A detail row for a well absent from Tabular stops the parse as a failure after
              // showing this message, without the general error text.
              return true;
            }
            det = Globals.ProtocolData[key];
            det.SaveFluid(Tokens);
          }
        }
      }
      catch (Exception ex)
      {
        string msg = "Trouble reading " + readername + " from report file:\n" + Path.GetFileName(FileName);
        // Only ApplicationException messages are shown in detail; other exceptions, such as a
        // token index past the row length, give only the section name.
        if (ex is ApplicationException)
          msg += "\n\n" + ex.Message;
        MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        return true;
      }
      // The loaded flag is set only when every section was read; the callers' "true means failure"
      // depends on this ordering.
      this.ProtocolDataLoaded = true;
      return false;
    }

    /// <summary>
    /// Find a section of interest or return to the start
    /// </summary>
    /// <param name="SectionName">Name of the section</param>
    /// <returns>true if the section was found</returns>
    private bool FindSection(string SectionName)
    {
      bool rslt;
      if (ALDANIXFileType == ALDANIXFileTypes.Excel)
      {
        rslt = this.ExcelFindAndStartSheet(this.xpathnav, SectionName);
      }
      else
      {
        rslt = CSVFindSection(this.sreader, SectionName);
      }
      return rslt;
    }

    /// <summary>
    /// Finish a section of interest
    /// </summary>
    private void FinishSection()
    {
      if (ALDANIXFileType == ALDANIXFileTypes.Excel)
      {
        this.ExcelFinishSheet(this.xpathnav);
      }
    }

    /// <summary>
    /// Find a sub-section
    /// </summary>
    /// <param name="Tokens">Tokens of the row found</param>
    /// <param name="LookAtFirstRow">Treat the first row as a possible sub-section start</param>
    /// <returns>true if a sub-section was found</returns>
    private bool FindSubSection(out List<string> Tokens, bool LookAtFirstRow)
    {
      bool rslt;
      if (ALDANIXFileType == ALDANIXFileTypes.Excel)
      {
        rslt = ExcelFindSubSection(this.xpathnav, LookAtFirstRow, out Tokens);
      }
      else
      {
        rslt = this.CSVFindSubSection(this.sreader, LookAtFirstRow, out Tokens);
      }
      return rslt;
    }

    /// <summary>
    /// Find a line with the given first token
    /// </summary>
    /// <param name="FirstToken">Case-insensative token 0 to search for</param>
    /// <param name="Tokens">Token list returned</param>
    /// <returns>
    ///  <item>true = Successful</item>
    ///  <item>false = EndOfFile</item>
    /// </returns>
    private bool FindLine(string FirstToken, out List<string> Tokens)
    {
      bool rslt;
      if (ALDANIXFileType == ALDANIXFileTypes.Excel)
      {
        rslt = this.ExcelFindLine(this.xpathnav, FirstToken, out Tokens);
      }
      else
      {
        rslt = CSVFindLine(this.sreader, FirstToken, out Tokens);
      }
      return rslt;
    }

    /// <summary>
    /// Get line from open report
    /// </summary>
    /// <param name="SkippedRows">Rows were skipped before this one</param>
    /// <returns>Token list, or null at end of file</returns>
    private List<string> GetLine(out bool SkippedRows)
    {
      List<string> rslt;
      if (ALDANIXFileType == ALDANIXFileTypes.Excel)
      {
        bool skipped;
        rslt = ExcelGetRow(this.xpathnav, out skipped);
        SkippedRows = skipped;
      }
      else
      {
        SkippedRows = false;
        rslt = CSVGetLine(this.sreader);
      }
      return rslt;
    }

    /// <summary>
    /// Make sure the instrument software version is new enough
    /// </summary>
    private static void CheckSWVersion()
    {
      int p = Globals.ProtocolSWVersion.IndexOf('(');
      // A version written as "name (2.3.0)" is reduced to the part inside the parentheses before
      // being split.
      if (p >= 0)
        Globals.ProtocolSWVersion = Globals.ProtocolSWVersion.Substring(p + 1).TrimEnd(new char[] { ')' });
      var tokens = Globals.ProtocolSWVersion.Split(new string[] { "." }, StringSplitOptions.None);
      if (tokens.Length < 3)
        throw new ApplicationException("Cannot recognize software version format.");
      // These Parse calls throw FormatException on non-numeric parts, which the caller reports
      // without the ApplicationException message text.
      int major = Int32.Parse(tokens[0], Globals.ParseCulture);
      int minor = Int32.Parse(tokens[1], Globals.ParseCulture);
      int point = Int32.Parse(tokens[2], Globals.ParseCulture);
      WriteToConsole("Protocol Version is " + major.ToString("d") + "." + minor.ToString("d") + "." + point.ToString("d"));
      // Each of minor and point is given two decimal places, so 2.2.1 becomes 20201; a part of 100
      // or more would run into the next place.
      Globals.ProtocolSWVersionNumber = major * 10000 + minor * 100 + point;
      WriteToConsole("Protocol Version is " + major.ToString("d") + "." + minor.ToString("d") + "." + point.ToString("d") + " (" + Globals.ProtocolSWVersionNumber.ToString() + ")");

      // Required software version is not old
      if (Globals.ProtocolSWVersionNumber < 20201)
        throw new ApplicationException("Protocol report file is too old (" + major.ToString("d") + "." +
          minor.ToString("d") + "." + point.ToString("d") + "). Software version must be at least 2.2.1.");
    }

    /// <summary>
    /// Add a new Fluid to the fluid list
    /// </summary>
    /// <param name="tokens">List of strings from file</param>
    private static void NewFluid(List<string> tokens)
    {
      Fluid cl = new Fluid(tokens);
      // Fluids are keyed by number, so a repeated fluid number throws and ends the parse.
      Globals.Fluids.Add(cl.Number, cl);
    }

    /// <summary>
    /// Set the well units for a Fluid in the fluid list
    /// </summary>
    /// <param name="tokens">List of strings from file</param>
    private static void GetUnits(List<string> tokens)
    {
      int fluidid;
      if (Int32.TryParse(tokens[0], NumberStyles.Any, Globals.ParseCulture, out fluidid) == false)
        throw new ApplicationException("Invalid fluid number in well units");
      // A well-units row naming a fluid absent from the Fluids section throws KeyNotFoundException
      // from the dictionary lookup.
      Fluid cl = Globals.Fluids[fluidid];
      cl.ConcWellUnits = tokens[2];
      cl.VolWellUnits = tokens[3];
    }

    /// <summary>
    /// Add new Plate to the Plate list
    /// </summary>
    /// <param name="tokens">List of strings from file</param>
    private static void NewPlate(List<string> tokens)
    {
      Plate cl = new Plate(tokens);
      Globals.Plates.Add(cl);
    }

    /// <summary>
    /// Set parsing options that apply to reader data
    /// </summary>
    private void SetReaderParseOptions()
    {
      Globals.ParseDelimiter = Globals.ReaderDelimiter;
        Globals.ParseCulture = Globals.ReaderCulture;
    }

    /// <summary>
    /// Set parsing options that apply to ALDANIX reports
    /// </summary>
    private void SetALDANIXParseOptions(CultureInfo UseCulture)
    {
      // ALDANIX reports are 1-byte code page CSV
      if (UseCulture == null)
        UseCulture = CultureInfo.InvariantCulture;
      Globals.ParseDelimiter = UseCulture.TextInfo.ListSeparator[0];
      Globals.ParseCulture = UseCulture;
    }

    private bool CSVParseFile(string FileName)
    {
      FileStream infile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      using (this.sreader = new StreamReader(infile))
      {
        return this.ParseALDANIXReport(FileName);
      }
    }

    private List<string> CSVGetLine(StreamReader sr)
    {
      List<string> rtokens = new List<string>();
      string line = sr.ReadLine();
      if (line == null)
        return null;
      // Trim runs before splitting, so leading or trailing blank tokens made of whitespace and tab
      // delimiters are lost; a blank line returns an empty list, which the section finders treat
      // as a block boundary.
      line = line.Trim();
      if (line.Length < 1)
        return rtokens;

      int i = 0, j = 0;
      bool empty = true, quote = false;
      while (j < line.Length)
      {
        // A quote counts as opening only at the very start of a token; a quoted token's text runs
        // to the next quote, with no escape for embedded quotes.
        if (empty && !quote && (i == j) && line[j] == '"')
        {
          quote = true;
          i = ++j;
        }
        else if (quote && line[j] == '"')
        {
          rtokens.Add(line.Substring(i, j - i));
          i = ++j;
          quote = false;
          empty = false;
        }
        else if (!quote && line[j] == Globals.ParseDelimiter)
        {
          // After a quoted token, empty is false, so the delimiter that follows it adds nothing;
          // an unquoted token is added at its delimiter, and a line ending in a delimiter gets one
          // last empty token.
          if (empty)
            rtokens.Add(line.Substring(i, j - i));
          i = ++j;
          empty = true;
        }
        else
          j++;
      }
      if (empty)
        rtokens.Add(line.Substring(i, j - i));
      return rtokens;
    }

    private bool CSVFindLine(StreamReader sr, string FirstToken, out List<string> Tokens)
    {
      while ((Tokens = CSVGetLine(sr)) != null)
      {
        if (Tokens.Count >= 1 && String.Compare(FirstToken, Tokens[0], true) == 0)
          return true;
      }
      return false;
    }

    // Find next section, sub-section or end of stream
    private FindResult CSVFind(StreamReader sr, bool LookAtFirstRow, out string Name, out List<string> Tokens)
    {
      bool first = LookAtFirstRow;
      while ((Tokens = CSVGetLine(sr)) != null)
      {
        if (Tokens.Count < 1)
        {
          first = true;
          continue;
        }

        Name = Tokens[0];
        // A single-token row is a section title; a longer row is a sub-section start only when it
        // follows a blank row or, with LookAtFirstRow, is the first row read.
        if (Tokens.Count() == 1)
          return FindResult.Section;
        if (first)
          return FindResult.SubSection;
        first = false;
      }
      Name = null;
      Tokens = null;
      return FindResult.End;
    }

    private bool CSVFindSubSection(StreamReader sr, bool LookAtFirstRow, out List<string> Tokens)
    {
      while (true)
      {
        string Name;
        switch (CSVFind(sr, LookAtFirstRow, out Name, out Tokens))
        {
          case FindResult.End:
            return false;
          case FindResult.Section:
            // Reaching a new section ends the sub-section search as a failure, but the title row
            // is already consumed.
            return false;
          case FindResult.SubSection:
            return true;
        }
      }
    }

    private bool CSVFindSection(StreamReader sr, string Section)
    {
      while (true)
      {
        string secname;
        List<string> tokens;
        switch (CSVFind(sr, true, out secname, out tokens))
        {
          case FindResult.End:
            return false;
          case FindResult.Section:
            // Section names are matched without regard to case; sections that don't match are
            // passed over, so sections must be requested in file order.
            if (Section.Equals(secname, StringComparison.InvariantCultureIgnoreCase))
              return true;
            break;
        }
      }
    }

    private bool ExcelParseFile(string FileName)
    {
      xpathnav = ExcelOpenFile(FileName, "Workbook", "urn:schemas-microsoft-com:office:spreadsheet");
      return this.ParseALDANIXReport(FileName);
    }

    /// <summary>
    /// Find root workbook element in XML structure and set end at child
    /// </summary>
    /// <param name="FilePath">Path to file to parse</param>
    /// <param name="RootElement">Name of element to match at root of XML structure</param>
    /// <param name="NameSpaceURI">Namespace URI for document</param>
    /// <returns>Navigator positioned at the root element</returns>
    public XPathNavigator ExcelOpenFile(string FilePath, string RootElement, string NameSpaceURI)
    {
      // DTD processing is ignored and no resolver is set, so the workbook XML cannot pull in
      // external entities or files.
      XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
      XPathDocument xpd = new XPathDocument(XmlReader.Create(new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), settings));
      XPathNavigator nav = xpd.CreateNavigator();
      // Resetting this shared flag makes the next worksheet search start from the workbook's first
      // child.
      StartOfWorkbook = true;
      if (!nav.MoveToFollowing(RootElement, NameSpaceURI))
        throw new ApplicationException("Missing root element");
      return nav;
    }

    private bool ExcelFindChild(XPathNavigator nav, ref bool StartOfParent, string ChildType, string ChildName = null)
    {
      bool row_type = string.Compare(ChildType, "row", true) == 0;
      // The StartOfParent flag passed by ref decides whether to step into the parent or on to the
      // next sibling, so repeated calls walk children one at a time.
      if (StartOfParent)
      {
        StartOfParent = false;
        if (!nav.MoveToFirstChild())
          return false;
      }
      else
      {
        if (!nav.MoveToNext())
        {
          return false;
        }
      }
      do
      {
        if (nav.NodeType == XPathNodeType.Element && string.Compare(nav.Name, ChildType, true) == 0)
        {
          if (string.Compare(ChildType, "table", true) == 0)
            ExcelRow = 0;
          if (!row_type && ChildName == null)
            return true;
          if (row_type)
            ExcelRow++;
          if (nav.MoveToFirstAttribute())
          {
            do
            {
              if (nav.NodeType == XPathNodeType.Attribute)
              {
                if (row_type)
                {
                  if (string.Compare(nav.Name, "ss:index", true) == 0)
                  {
                    // An ss:Index attribute sets the row number directly, which is how gaps
                    // between rows are detected; rows without it just count up by one.
                    ExcelRow = nav.ValueAsInt;
                    break;
                  }
                  continue;
                }
                else if (ChildName != null && string.Compare(nav.Name, "ss:name", true) == 0)
                {
                  // A worksheet with a different ss:Name stops the attribute scan; it then falls
                  // through to MoveToParent and the sibling loop continues.
                  if (string.Compare(nav.Value, ChildName, true) != 0)
                    break;  // Try next
                  nav.MoveToParent();
                  return true;
                }
              }
            } while (nav.MoveToNextAttribute());
            nav.MoveToParent();
          } 
          if (row_type)
            return true;
        }
      } while (nav.MoveToNext());
      return false;
    }

    private bool ExcelFindAndStartSheet(XPathNavigator nav, string Name)
    {
      // Setting this before the search lets the first ExcelGetRow step into the new table.
      StartOfTable = true;
      if (!ExcelFindChild(nav, ref StartOfWorkbook, "worksheet", Name))
        return false;
      bool start = true;
      if (!ExcelFindChild(nav, ref start, "table", null))
        throw new ApplicationException("Cannot read " + Name + " worksheet.");
      return true;
    }

    private void ExcelFinishSheet(XPathNavigator nav)
    {
      // Climbs from the current row back to the worksheet, two levels up, so the next section
      // search continues among sibling worksheets.
      nav.MoveToParent();
      nav.MoveToParent();
    }

    private bool ExcelFindLine(XPathNavigator nav, string FirstToken, out List<string> Tokens)
    {
      bool skipped;
      while ((Tokens = ExcelGetRow(nav, out skipped)) != null)
      {
        if (Tokens.Count >= 1 && String.Compare(FirstToken, Tokens[0], true) == 0)
          return true;
      }
      return false;
    }

    // Find next section, sub-section or end of workbook
    private FindResult ExcelFind(XPathNavigator nav, bool LookAtFirstRow, out string Name, out List<string> Tokens)
    {
      bool skipped;
      bool first = LookAtFirstRow;
      while ((Tokens = ExcelGetRow(nav, out skipped)) != null)
      {
        if (Tokens.Count < 1)
        {
          first = true;
          continue;
        }

        Name = Tokens[0];
        if (Tokens.Count() == 1)
          return FindResult.Section;
        // In Excel a skipped-row gap also counts as a block start, because blank rows may be
        // absent from the XML.
        if (first || skipped)
          return FindResult.SubSection;
        first = false;
      }
      Name = null;
      Tokens = null;
      return FindResult.End;
    }

    private bool ExcelFindSubSection(XPathNavigator nav, bool LookAtFirstRow, out List<string> Tokens)
    {
      while (true)
      {
        string Name;
        switch (ExcelFind(nav, LookAtFirstRow, out Name, out Tokens))
        {
          case FindResult.End:
            return false;
          case FindResult.Section:
            return false;
          case FindResult.SubSection:
            return true;
        }
      }
    }

    private List<string> ExcelGetRow(XPathNavigator nav, out bool SkippedRows)
    {
      SkippedRows = false;
      int last_row = ExcelRow + 1;
      if (!ExcelFindChild(nav, ref StartOfTable, "row"))
        return null;
      // A row number that doesn't follow the previous one means blank rows were left out of the
      // XML; this plays the part of the empty line that ends a block in CSV.
      if (ExcelRow != last_row)
        SkippedRows = true;

      // The same token list object is returned every time and cleared on the next call, so callers
      // must use a row before reading another.
      ExcelTokens.Clear();
      XML.ParseAttributesAndChildren(nav, ExcelFindCells);
      return ExcelTokens;
    }

    private void ExcelFindCells(XPathNavigator nav)
    {
      if (nav.Name.ToLowerInvariant() == "cell")
      {
        ExcelData = null;
        XML.ParseAttributesAndChildren(nav, ExcelFindData);
        // A cell with no Data child adds a null token, keeping column positions aligned.
        ExcelTokens.Add(ExcelData);
      }
    }

    private void ExcelFindData(XPathNavigator nav)
    {
      if (nav.Name.ToLowerInvariant() == "data")
      {
        ExcelData = nav.Value;
      }
    }

    #endregion

    #region Methods for output

    /// <summary>
    /// Make some global computations based on user settings
    /// </summary>
    private void PreprocessOutputData()
    {
      Globals.ReaderDataCount = 0;
      Globals.PlateDetail.Clear();
      Globals.PlateFluidIDs.Clear();
      Globals.BackfillCount = 0;
      Globals.Randomized = false;

      for (int r = 0; r < Globals.PlateRows; r++)
      {
        for (int c = 0; c < Globals.PlateCols; c++)
        {
          int pKey = Globals.MakePRC(Globals.ProtocolPlate.Number, r, c);

          // Compute position in data grid
          int rslt_r, rslt_c;
          CalcSelectRC(r, c, out rslt_r, out rslt_c);
          // The plate well is turned into a data-grid key by adding the user-chosen upper-left
          // offset to the layout-dependent position.
          int key = Globals.MakeWideRC(Globals.HeaderRows + rslt_r, Globals.HeaderCols + rslt_c);
          ReaderTokenData rdo = null;
          if (Globals.ReaderData.ContainsKey(key))
          {
            rdo = Globals.ReaderData[key];
            if (rdo.IsNumeric)
              Globals.ReaderDataCount++;
          }
          Detail pld = null;
          if (Globals.ProtocolData.ContainsKey(pKey))
          {
            pld = Globals.ProtocolData[pKey];
            // A well with no reader cell or an empty one gets an empty string, so every listed
            // well still carries a Result.
            pld.Result = rdo == null || rdo.Data == null ? "" : rdo.Data;
            // Any well whose dispensed position differs from its non-random position marks the
            // whole plate as randomized.
            if (pld.Row != pld.NRRow || pld.Col != pld.NRCol)
              Globals.Randomized = true;
            foreach (var kvp in pld.FluidVol.Doubles)
            {
              int fluid = kvp.Key;
              // Backfill fluids are kept out of the per-plate fluid list; the list holds each
              // remaining fluid ID once and is sorted after the loop.
              if (!Globals.PlateFluidIDs.Contains(fluid) && !Globals.IsBackfill(fluid))
                Globals.PlateFluidIDs.Add(fluid);
            }
          }
          else // No protocol data for this well
          {
            // Every well of the selected plate must have a Tabular entry; when one is missing,
            // processing stops part-way, leaving PlateDetail only partly filled.
            MessageBox.Show("Unexpected inconsistency in report file", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            throw new ApplicationException("Unexpected inconsistency in report file");
          }
          Globals.PlateDetail.Add(pld);
        }
      }
      Globals.PlateFluidIDs.Sort();
    }

    private void CalcSelectRC(int r, int c, out int reader_r, out int reader_c )
    {
      if (Globals.LayoutType == LayoutOpts.ByRows)
      {
        reader_c = 0;
        // List by rows walks across each plate row first: on a 12-column plate, well (1,2) is the
        // data line 12*1+2 = 14 below the upper-left cell.
        reader_r = Globals.PlateCols * r + c;
      }
      else if (Globals.LayoutType == LayoutOpts.ByCols)
      {
        reader_c = 0;
        // List by columns walks down each plate column first: on an 8-row plate, well (1,2) is the
        // data line 8*2+1 = 17 below the upper-left cell.
        reader_r = Globals.PlateRows * c + r;
      }
      else
      {
        reader_r = r;
        reader_c = c;
      }
    }

    #endregion

  }
}
