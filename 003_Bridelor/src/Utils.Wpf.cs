using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.XPath;

namespace Bridelor
{
	/// <summary>
	/// Helpers with WPF types: placing and showing windows, the main window's stored size and state,
	/// tooltips and text blocks, images, mouse and keyboard, documents and folders, resources.
	/// </summary>
	public static partial class Utils
	{
		private static log4net.ILog wpf_logger = log4net.LogManager.GetLogger("Debug");

		/// <summary>
		/// Main window bounds as last seen in the normal (not maximized) state, and its state; NaN
		/// position means "let Windows place it". The defaults hold until the settings are read.
		/// </summary>
		private static double MainLeft = double.NaN, MainTop = double.NaN, MainWidth = MAIN_DEFAULT_WIDTH, MainHeight = MAIN_DEFAULT_HEIGHT;
		private static WindowState MainState = WindowState.Maximized;
		private const double MAIN_DEFAULT_WIDTH = 1280;
		private const double MAIN_DEFAULT_HEIGHT = 800;
		private const double MAIN_MIN_WIDTH = 640;
		private const double MAIN_MIN_HEIGHT = 480;

		/// <summary>
		/// While the stored state is applied to the window, its change events do not record it.
		/// </summary>
		private static bool RestoringWindow = false;

		private static bool TitrationWindowTempHidden = false;
		private static List<Window> WindowsDisabledByObscure = new List<Window>();

		private const double SHADOW_OFFSET_FRACTION = 0.015;

		#region Window placement and showing

		/// <summary>
		/// Centres W on its owner (the main window when it has none), moved down by VerticalOffset,
		/// and keeps it on the owner's screen area.
		/// </summary>
		public static void CenterRelative(Window W, double VerticalOffset = 0.0)
		{
			Rect area = OwnerArea(W);

			W.Left = area.Left + (area.Width - W.ActualWidth) / 2.0;
			W.Top = area.Top + (area.Height - W.ActualHeight) / 2.0 + VerticalOffset;
			KeepOnScreens(W);
		}

		/// <summary>
		/// Places W at a side or corner of its owner (the main window when it has none), HMargin and
		/// VMargin inside the owner's edges.
		/// </summary>
		public static void PositionRelative(Window W, Direction Where, int HMargin, int VMargin)
		{
			Rect area = OwnerArea(W);
			double left = area.Left + (area.Width - W.ActualWidth) / 2.0;
			double top = area.Top + (area.Height - W.ActualHeight) / 2.0;

			if (Where == Direction.W || Where == Direction.NW || Where == Direction.SW)
			{
				left = area.Left + HMargin;
			}
			if (Where == Direction.E || Where == Direction.NE || Where == Direction.SE)
			{
				left = area.Right - W.ActualWidth - HMargin;
			}
			if (Where == Direction.N || Where == Direction.NW || Where == Direction.NE)
			{
				top = area.Top + VMargin;
			}
			if (Where == Direction.S || Where == Direction.SW || Where == Direction.SE)
			{
				top = area.Bottom - W.ActualHeight - VMargin;
			}
			W.Left = left;
			W.Top = top;
			KeepOnScreens(W);
		}

		/// <summary>
		/// The screen area of W's owner: its bounds, or the work area when it is maximized or there
		/// is no owner to show on.
		/// </summary>
		private static Rect OwnerArea(Window W)
		{
			Window owner = W.Owner ?? Globals.MainWindow;

			if (owner == null || owner == W || !owner.IsVisible || owner.WindowState != WindowState.Normal)
			{
				return SystemParameters.WorkArea;
			}
			return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
		}

		private static void KeepOnScreens(Window W)
		{
			Rect work = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
				SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

			W.Left = Math.Max(work.Left, Math.Min(W.Left, work.Right - W.ActualWidth));
			W.Top = Math.Max(work.Top, Math.Min(W.Top, work.Bottom - W.ActualHeight));
		}

		/// <summary>
		/// Shows W modally over Owner (the main window when null) and returns its DialogResult.
		/// </summary>
		public static bool? ShowBlockingHelper(Window W, Window Owner = null)
		{
			Window owner = Owner ?? Globals.MainWindow;

			if (owner != null && owner != W && owner.IsVisible)
			{
				W.Owner = owner;
			}
			return W.ShowDialog();
		}

		/// <summary>
		/// Shows W modally with the main window obscured behind it.
		/// </summary>
		public static void ShowBlockingWithObscureHelper(Window W)
		{
			int id = Obscure.Begin();
			try
			{
				ShowBlockingHelper(W);
			}
			finally
			{
				Obscure.End(id);
			}
		}

		/// <summary>
		/// While the main window is obscured, its other open windows (not message windows) take no
		/// input either.
		/// </summary>
		public static void ObscureMainWindowSpecific()
		{
			if (Globals.MainWindow == null)
			{
				return;
			}
			foreach (Window w in Globals.MainWindow.OwnedWindows)
			{
				if (!(w is Message) && w.IsVisible && w.IsEnabled)
				{
					w.IsEnabled = false;
					WindowsDisabledByObscure.Add(w);
				}
			}
		}

		public static void RevealMainWindowSpecific()
		{
			foreach (Window w in WindowsDisabledByObscure)
			{
				w.IsEnabled = true;
			}
			WindowsDisabledByObscure.Clear();
		}

		/// <summary>
		/// Brings a minimized main window back, so a message shown over it can be seen.
		/// </summary>
		public static void EnsureMainWindowIsVisible()
		{
			Window main = Globals.MainWindow;

			if (main != null && main.WindowState == WindowState.Minimized)
			{
				main.WindowState = MainState == WindowState.Minimized ? WindowState.Normal : MainState;
			}
		}

		/// <summary>
		/// Hides the titration window for a run; TempRestoreTitrationWindow shows it again if it
		/// was open.
		/// </summary>
		public static void TempHideTitrationWindow()
		{
			TitrationWindowTempHidden = Globals.TitrationWindow != null && Globals.TitrationWindow.IsVisible;
			if (TitrationWindowTempHidden)
			{
				Globals.TitrationWindow.Hide();
			}
		}

		public static void TempRestoreTitrationWindow()
		{
			if (TitrationWindowTempHidden)
			{
				Globals.TitrationWindow.Show();
			}
			TitrationWindowTempHidden = false;
		}

		/// <summary>
		/// "Program - protocol file" with the access level when it is not the normal one.
		/// </summary>
		public static void UpdateWindowTitle()
		{
			if (Globals.MainWindow == null)
			{
				return;
			}

			string title = Branding.TitleBarAppName + Branding.VersionModifier;

			if (Globals.CurrentProtocol != null && !string.IsNullOrEmpty(Globals.CurrentProtocol.FilePath))
			{
				title += " - " + Path.GetFileName(Globals.CurrentProtocol.FilePath);
			}
			if (Globals.AccessLevel != AccessLevels.Normal)
			{
				title += " [" + Globals.AccessLevel.ToString() + "]";
			}
			Globals.MainWindow.Title = title;
		}

		#endregion

		#region Main window size, location and state

		public static void SetWindowStateDefaults()
		{
			MainLeft = double.NaN;
			MainTop = double.NaN;
			MainWidth = MAIN_DEFAULT_WIDTH;
			MainHeight = MAIN_DEFAULT_HEIGHT;
			MainState = WindowState.Maximized;
		}

		/// <summary>
		/// Reads the "Windows" element of the settings file.
		/// </summary>
		public static void ReadWindowStateFromXML(XPathNavigator nav)
		{
			XML.ParseAttributesAndChildren(nav, ReadWindowStateCallback);
		}

		private static void ReadWindowStateCallback(XPathNavigator nav)
		{
			try
			{
				switch (nav.Name.ToLowerInvariant())
				{
					case "mainleft":
						MainLeft = nav.ValueAsDouble;
						break;
					case "maintop":
						MainTop = nav.ValueAsDouble;
						break;
					case "mainwidth":
						MainWidth = nav.ValueAsDouble;
						break;
					case "mainheight":
						MainHeight = nav.ValueAsDouble;
						break;
					case "mainstate":
						MainState = ParseEnum(nav.Value.Trim(), MainState);
						break;
					default:
						break;
				}
			}
			catch (Exception e)
			{
				wpf_logger.Warn("Invalid window setting " + nav.Name + ": " + ExceptionString(e));
			}
		}

		public static void WriteWindowStateToXML(XmlWriter writer)
		{
			writer.WriteStartElement("Windows");
			if (!double.IsNaN(MainLeft) && !double.IsNaN(MainTop))
			{
				writer.WriteElementString("MainLeft", MainLeft.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("MainTop", MainTop.ToString(CultureInfo.InvariantCulture));
			}
			writer.WriteElementString("MainWidth", MainWidth.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("MainHeight", MainHeight.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("MainState", MainState.ToString());
			writer.WriteEndElement();
		}

		/// <summary>
		/// Gives the main window its stored normal size and location.
		/// </summary>
		public static void RestoreWindowSizeAndLocation(MainWindow W)
		{
			RestoringWindow = true;
			try
			{
				W.Width = MainWidth;
				W.Height = MainHeight;
				if (!double.IsNaN(MainLeft) && !double.IsNaN(MainTop))
				{
					W.WindowStartupLocation = WindowStartupLocation.Manual;
					W.Left = MainLeft;
					W.Top = MainTop;
				}
			}
			finally
			{
				RestoringWindow = false;
			}
		}

		/// <summary>
		/// Fits the stored bounds to the screens there are now (a screen may have gone), then gives
		/// the window its stored state; a minimized or full screen start opens maximized.
		/// </summary>
		public static void RestoreAndRationalizeWindowState(MainWindow W)
		{
			double screenLeft = SystemParameters.VirtualScreenLeft;
			double screenTop = SystemParameters.VirtualScreenTop;
			double screenWidth = SystemParameters.VirtualScreenWidth;
			double screenHeight = SystemParameters.VirtualScreenHeight;

			MainWidth = Math.Max(MAIN_MIN_WIDTH, Math.Min(MainWidth, screenWidth));
			MainHeight = Math.Max(MAIN_MIN_HEIGHT, Math.Min(MainHeight, screenHeight));
			if (!double.IsNaN(MainLeft) && !double.IsNaN(MainTop))
			{
				MainLeft = Math.Max(screenLeft, Math.Min(MainLeft, screenLeft + screenWidth - MainWidth));
				MainTop = Math.Max(screenTop, Math.Min(MainTop, screenTop + screenHeight - MainHeight));
			}
			RestoreWindowSizeAndLocation(W);

			RestoringWindow = true;
			try
			{
				W.WindowState = (Globals.FullScreen || MainState == WindowState.Minimized) ? WindowState.Maximized : MainState;
			}
			finally
			{
				RestoringWindow = false;
			}
		}

		public static void WindowStateChanged(MainWindow W)
		{
			if (RestoringWindow || W.WindowState == WindowState.Minimized || W.WindowState == MainState)
			{
				return;
			}
			MainState = W.WindowState;
			Persist.PersistentValuesChanged();
		}

		public static void WindowLocationChanged(MainWindow W)
		{
			if (RestoringWindow || W.WindowState != WindowState.Normal || (W.Left == MainLeft && W.Top == MainTop))
			{
				return;
			}
			MainLeft = W.Left;
			MainTop = W.Top;
			Persist.PersistentValuesChanged();
		}

		public static void WindowSizeChanged(MainWindow W)
		{
			if (RestoringWindow || W.WindowState != WindowState.Normal || (W.ActualWidth == MainWidth && W.ActualHeight == MainHeight))
			{
				return;
			}
			MainWidth = W.ActualWidth;
			MainHeight = W.ActualHeight;
			Persist.PersistentValuesChanged();
		}

		/// <summary>
		/// The largest Width x Height with the ratio WHRatio (width / height) that fits in
		/// AvailWidth x AvailHeight.
		/// </summary>
		public static void CalcWidthAndHeight(double AvailWidth, double AvailHeight, double WHRatio, out double Width, out double Height)
		{
			AvailWidth = Math.Max(AvailWidth, 0.0);
			AvailHeight = Math.Max(AvailHeight, 0.0);
			if (AvailWidth / WHRatio <= AvailHeight)
			{
				Width = AvailWidth;
				Height = AvailWidth / WHRatio;
			}
			else
			{
				Height = AvailHeight;
				Width = AvailHeight * WHRatio;
			}
		}

		#endregion

		#region Tooltips and text blocks

		/// <summary>
		/// A line of tooltip text; MaxWidth 0 leaves the width free.
		/// </summary>
		public static TextBlock TtTb(string Text, bool Bold = false, bool Italic = false, int MaxWidth = 0, SolidColorBrush color = null)
		{
			TextBlock tb = new TextBlock
			{
				Text = Text,
				TextWrapping = TextWrapping.Wrap
			};

			if (Bold)
			{
				tb.FontWeight = FontWeights.Bold;
			}
			if (Italic)
			{
				tb.FontStyle = FontStyles.Italic;
			}
			if (MaxWidth > 0)
			{
				tb.MaxWidth = MaxWidth;
			}
			if (color != null)
			{
				tb.Foreground = color;
			}
			return tb;
		}

		/// <summary>
		/// "Label Text" with the label bold.
		/// </summary>
		public static TextBlock TtLabeledTb(string Label, string Text)
		{
			return BuildLabeledText(Label + " ", Text);
		}

		/// <summary>
		/// "Label Text" with the label dimmed.
		/// </summary>
		public static TextBlock TtDimLabeledTb(string Label, string Text)
		{
			return BuildLabeledText(Label + " ", Text, null, Brushes.Gray, false);
		}

		/// <summary>
		/// Tooltip of a bold title over a message, both looked up by key.
		/// </summary>
		public static FrameworkElement MakeTooltip(string TitleKey, string MessageKey)
		{
			StackPanel sp = new StackPanel();

			sp.Children.Add(TtTb(UILocalization.GetString(TitleKey), true));
			sp.Children.Add(TtTb(UILocalization.GetString(MessageKey)));
			return sp;
		}

		/// <summary>
		/// One wrapping text block of a label run and a text run. isError shows the text in the
		/// error colour when no TextBrush is given.
		/// </summary>
		public static TextBlock BuildLabeledText(string Label, string Text, SolidColorBrush TextBrush = null,
			SolidColorBrush LabelBrush = null, bool BoldLabel = true, bool isError = false)
		{
			TextBlock tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
			Run label = new Run(Label);
			Run text = new Run(Text);

			if (BoldLabel)
			{
				label.FontWeight = FontWeights.Bold;
			}
			if (LabelBrush != null)
			{
				label.Foreground = LabelBrush;
			}
			if (TextBrush == null && isError)
			{
				TextBrush = Globals.TextErrorBrush;
			}
			if (TextBrush != null)
			{
				text.Foreground = TextBrush;
			}
			tb.Inlines.Add(label);
			tb.Inlines.Add(text);
			return tb;
		}

		/// <summary>
		/// An information line (in a tooltip or panel) in the given colour.
		/// </summary>
		public static TextBlock AddTbInformation(string Text, SolidColorBrush Brush)
		{
			TextBlock tb = TtTb(Text, false, true, 0, Brush);

			tb.Margin = new Thickness(0, 4, 0, 0);
			return tb;
		}

		/// <summary>
		/// Sets the tooltip of the element whose tooltip is opening (or Target) to the fluid's; with
		/// nothing to show, the tooltip stays closed.
		/// </summary>
		public static void SetFluidToolTip(ToolTipEventArgs e, RawFluid Fluid, bool SuppressSimpleClassConc)
		{
			SetToolTipOrCancel(e, null, Fluid?.MakeToolTip(SuppressSimpleClassConc));
		}

		public static void SetFluidToolTip(ToolTipEventArgs e, Fluid Fluid, FrameworkElement Target = null,
			bool SuppressNameAndNumber = false, bool SuppressIcons = false, string MoreText = null)
		{
			SetToolTipOrCancel(e, Target, Fluid?.MakeToolTip(SuppressNameAndNumber, false, false, SuppressIcons, MoreText));
		}

		/// <summary>
		/// Tooltip of a fluid combo box: its selected fluid.
		/// </summary>
		public static void SetFluidComboToolTip(ToolTipEventArgs e, bool SuppressNameAndNumber)
		{
			ComboBox cb = e.Source as ComboBox;

			SetFluidToolTip(e, cb?.SelectedItem as Fluid, cb, SuppressNameAndNumber);
		}

		/// <summary>
		/// Tooltip of a fluid list item: the fluid it shows.
		/// </summary>
		public static void SetFluidListboxToolTip(ToolTipEventArgs e, bool SuppressNameAndNumber)
		{
			FrameworkElement fe = e.Source as FrameworkElement;

			SetFluidToolTip(e, fe?.DataContext as Fluid, fe, SuppressNameAndNumber);
		}

		private static void SetToolTipOrCancel(ToolTipEventArgs e, FrameworkElement Target, FrameworkElement Tip)
		{
			FrameworkElement fe = Target ?? e.Source as FrameworkElement;

			if (fe == null || Tip == null)
			{
				e.Handled = true;
				return;
			}
			fe.ToolTip = Tip;
		}

		/// <summary>
		/// True when the text does not fit the block's width (it shows trimmed).
		/// </summary>
		public static bool IsTextTrimmed(TextBlock Tb)
		{
			if (string.IsNullOrEmpty(Tb.Text))
			{
				return false;
			}

			Typeface typeface = new Typeface(Tb.FontFamily, Tb.FontStyle, Tb.FontWeight, Tb.FontStretch);
			FormattedText ft = new FormattedText(Tb.Text, CultureInfo.CurrentCulture, Tb.FlowDirection, typeface,
				Tb.FontSize, Tb.Foreground, VisualTreeHelper.GetDpi(Tb).PixelsPerDip);

			return ft.Width > Tb.ActualWidth - Tb.Padding.Left - Tb.Padding.Right;
		}

		#endregion

		#region Images and visuals

		/// <summary>
		/// Loads the image at Uri into Img at the image's own pixel size.
		/// </summary>
		public static void LoadImageNativeSize(Image Img, string Uri)
		{
			BitmapImage bi = new BitmapImage(new Uri(Uri, UriKind.RelativeOrAbsolute));

			Img.Source = bi;
			Img.Width = bi.PixelWidth;
			Img.Height = bi.PixelHeight;
		}

		/// <summary>
		/// A Size x Size image of a bitmap under Resources/Bitmaps (e.g. "Icons/drop-black-off.png").
		/// </summary>
		public static Image CreateImageFromBitmap(string BitmapPath, int Size)
		{
			return new Image
			{
				Source = new BitmapImage(new Uri(Globals.BitmapURIPath + BitmapPath)),
				Width = Size,
				Height = Size,
				Stretch = Stretch.Uniform
			};
		}

		/// <summary>
		/// Offsets the shadow behind a plate in proportion to the plate's height.
		/// </summary>
		public static void AdjustShadow(FrameworkElement Shadow, double Height)
		{
			if (Shadow == null)
			{
				return;
			}
			double offset = Math.Max(Height, 0.0) * SHADOW_OFFSET_FRACTION;

			Shadow.Margin = new Thickness(offset, offset, -offset, -offset);
		}

		public static void ScrollToEnd(ListBox List)
		{
			if (List.Items.Count > 0)
			{
				List.ScrollIntoView(List.Items[List.Items.Count - 1]);
			}
		}

		/// <summary>
		/// Enables or disables every control inside Parent.
		/// </summary>
		public static void EnableDisableAllComponents(DependencyObject Parent, bool Enable)
		{
			foreach (object child in LogicalTreeHelper.GetChildren(Parent))
			{
				if (child is Control control)
				{
					control.IsEnabled = Enable;
				}
				else if (child is DependencyObject dob)
				{
					EnableDisableAllComponents(dob, Enable);
				}
			}
		}

		#endregion

		#region Mouse and keyboard

		public static bool LeftChanged(MouseButtonEventArgs e)
		{
			return e.ChangedButton == MouseButton.Left;
		}

		public static bool RightChanged(MouseButtonEventArgs e)
		{
			return e.ChangedButton == MouseButton.Right;
		}

		/// <summary>
		/// The middle or an extra button.
		/// </summary>
		public static bool OtherChanged(MouseButtonEventArgs e)
		{
			return e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right;
		}

		public static bool CtrlDown
		{
			get { return (Keyboard.Modifiers & ModifierKeys.Control) != 0; }
		}

		/// <summary>
		/// The command's first key gesture as shown to the user (e.g. "F4"), in brackets with
		/// Brackets; "" when it has none.
		/// </summary>
		public static string GestureString(RoutedUICommand Command, bool Brackets)
		{
			foreach (InputGesture gesture in Command.InputGestures)
			{
				if (gesture is KeyGesture kg)
				{
					string s = kg.GetDisplayStringForCulture(CultureInfo.CurrentUICulture);

					if (string.IsNullOrEmpty(s))
					{
						s = (kg.Modifiers == ModifierKeys.None ? "" : kg.Modifiers.ToString() + "+") + kg.Key.ToString();
					}
					return Brackets ? "(" + s + ")" : s;
				}
			}
			return "";
		}

		#endregion

		#region Documents and folders

		/// <summary>
		/// Opens one of the documents installed with the program: Manual, MoreFeatures, D300e,
		/// D300, D100, Revision or Support.
		/// </summary>
		public static void OpenStandardDocument(string Name)
		{
			string fileName;

			switch (Name)
			{
				case "Manual":
					fileName = Branding.DispenseManualFilename;
					break;
				case "MoreFeatures":
					fileName = Branding.MoreFeaturesFilename;
					break;
				case "D300e":
					fileName = Branding.D300eFilename;
					break;
				case "D300":
					fileName = Branding.D300Filename;
					break;
				case "D100":
					fileName = Branding.D100Filename;
					break;
				case "Revision":
					fileName = Branding.DispenseRevisionDocFilename;
					break;
				case "Support":
					fileName = Branding.SupportDocFilename;
					break;
				default:
					wpf_logger.Warn("Unknown standard document " + Name);
					return;
			}
			OpenDocumentUsingStart(fileName);
		}

		/// <summary>
		/// Opens a document in the program's folder with the program Windows has for it.
		/// </summary>
		public static void OpenDocumentUsingStart(string FileName, Grid ObscureGrid = null)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

			if (!File.Exists(path))
			{
				wpf_logger.Error("Document not found: " + path);
				Message.ShowErrorWithParameter(Errors.FindingDocument, FileName, ObscureGrid);
				return;
			}
			try
			{
				Process.Start(path);
			}
			catch (Exception e)
			{
				wpf_logger.Error("Cannot open document " + path + ": " + ExceptionString(e));
				Message.ShowError(Errors.OpeningDocument, ObscureGrid, e);
			}
		}

		/// <summary>
		/// Lets the user pick a folder, starting at StartFolder; null when cancelled.
		/// </summary>
		public static string BrowseFolder(string StartFolder, string TitleKey)
		{
			using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
			{
				dlg.Description = UILocalization.GetString(TitleKey);
				dlg.ShowNewFolderButton = true;
				if (FolderAppearsValidAndExists(StartFolder))
				{
					dlg.SelectedPath = StartFolder;
				}
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					return dlg.SelectedPath;
				}
			}
			return null;
		}

		/// <summary>
		/// Starts a protocol file dialog in the folder of FilePath, else in this session's protocol
		/// folder, else in the protocol folder of the settings, else in the default one.
		/// </summary>
		public static void VetProtocolFolder(FileDialog Dlg, string FilePath = null)
		{
			Dlg.InitialDirectory = FirstExistingFolder(
				string.IsNullOrEmpty(FilePath) ? null : Path.GetDirectoryName(FilePath),
				Globals.SessionProtocolFolder, Globals.ProtocolFolder, DefaultProtocolFolder);
		}

		/// <summary>
		/// Starts a report file dialog in this session's report folder, else in the report folder
		/// of the settings, else in the default one.
		/// </summary>
		public static void VetReportFolder(FileDialog Dlg)
		{
			Dlg.InitialDirectory = FirstExistingFolder(Globals.SessionReportFolder, Globals.ReportFolder, DefaultReportFolder);
		}

		/// <summary>
		/// The first of Folders that exists, or "" (the dialog's own choice).
		/// </summary>
		private static string FirstExistingFolder(params string[] Folders)
		{
			foreach (string folder in Folders)
			{
				if (FolderAppearsValidAndExists(folder))
				{
					return folder;
				}
			}
			return "";
		}

		#endregion

		#region Resources and colours

		/// <summary>
		/// Loads a string dictionary of another language, embedded in the program as
		/// "BaseName.Language.xaml" (a ResourceDictionary of sys:String, e.g.
		/// Bridelor.Resources.Strings.de.xaml). The default language's strings are in
		/// Resources/Strings.xaml, merged in App.xaml.
		/// </summary>
		public static ResourceDictionary LoadEmbeddedDictionary(string BaseName, string Language)
		{
			string name = BaseName + "." + Language + ".xaml";

			using (Stream stream = Application.ResourceAssembly.GetManifestResourceStream(name))
			{
				return (ResourceDictionary)XamlReader.Load(stream);
			}
		}

		/// <summary>
		/// Fills the colours and brushes in Globals from the theme (Resources/Theme.xaml); normal
		/// text gets TextColor.
		/// </summary>
		public static void SetGlobalsFromResources(Color TextColor)
		{
			Application app = Globals.ThisApp ?? Application.Current;

			Globals.AccentColor = (Color)app.FindResource("AccentColor");
			Globals.AccentColorDark = (Color)app.FindResource("AccentColorDark");
			Globals.AccentColorMedium = (Color)app.FindResource("AccentColorMedium");
			Globals.AccentColorLight = (Color)app.FindResource("AccentColorLight");
			Globals.AccentColorPale = (Color)app.FindResource("AccentColorPale");
			Globals.AccentColorPoint5 = AccentWithOpacity(0.5);
			Globals.AccentColorPoint4 = AccentWithOpacity(0.4);
			Globals.AccentColorPoint3 = AccentWithOpacity(0.3);
			Globals.AccentColorPoint2 = AccentWithOpacity(0.2);
			Globals.AccentColorPoint1 = AccentWithOpacity(0.1);
			Globals.AccentColorPoint05 = AccentWithOpacity(0.05);

			Globals.AccentBrush = new SolidColorBrush(Globals.AccentColor);
			Globals.AccentBrushDark = new SolidColorBrush(Globals.AccentColorDark);
			Globals.AccentBrushMedium = new SolidColorBrush(Globals.AccentColorMedium);
			Globals.AccentBrushLight = new SolidColorBrush(Globals.AccentColorLight);
			Globals.AccentBrushPale = new SolidColorBrush(Globals.AccentColorPale);
			Globals.AccentBrushPoint5 = new SolidColorBrush(Globals.AccentColorPoint5);
			Globals.AccentBrushPoint4 = new SolidColorBrush(Globals.AccentColorPoint4);
			Globals.AccentBrushPoint3 = new SolidColorBrush(Globals.AccentColorPoint3);
			Globals.AccentBrushPoint2 = new SolidColorBrush(Globals.AccentColorPoint2);
			Globals.AccentBrushPoint1 = new SolidColorBrush(Globals.AccentColorPoint1);
			Globals.AccentBrushPoint05 = new SolidColorBrush(Globals.AccentColorPoint05);

			Globals.TextNormalBrush = new SolidColorBrush(TextColor);
			Globals.TextLightBrush = (SolidColorBrush)app.FindResource("TextLightBrush");
			Globals.TextDimBrush = (SolidColorBrush)app.FindResource("TextDimBrush");
			Globals.TextErrorBrush = (SolidColorBrush)app.FindResource("TextErrorBrush");
			Globals.TextErrorBrushDarker = (SolidColorBrush)app.FindResource("TextErrorBrushDarker");
			Globals.HPBlueBrush = (SolidColorBrush)app.FindResource("HPBlue");

			Globals.WindowBackgroundBrush = (Brush)app.FindResource("WindowBackgroundBrush");
			Globals.WindowDarkerBackgroundBrush = (Brush)app.FindResource("WindowDarkerBackgroundBrush");
			Globals.DimmingBrush = (Brush)app.FindResource("DimmingBrush");
			Globals.OutlineBrush = (Brush)app.FindResource("OutlineBrush");
			Globals.StatusHighlightedBackgroundBrush = (Brush)app.FindResource("StatusHighlightedBackgroundBrush");
			Globals.WarningBackgroundBrush = (Brush)app.FindResource("WarningBackgroundBrush");
		}

		private static Color AccentWithOpacity(double Opacity)
		{
			Color c = Globals.AccentColor;

			c.A = (byte)Math.Round(255 * Opacity);
			return c;
		}

		/// <summary>
		/// "#RRGGBB", as the spreadsheet XML takes colours.
		/// </summary>
		public static string RGBString(Color Color)
		{
			return "#" + Color.R.ToString("X2") + Color.G.ToString("X2") + Color.B.ToString("X2");
		}

		#endregion
	}
}
