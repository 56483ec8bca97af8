/*
 * Builds and shows in-code message windows of four kinds: modal prompts with buttons, timed
 * notifications, overlay bars that dim a region, and error dialogs with optional diagnostics. All
 * live windows sit in a static registry keyed by ID, so creating a window with an ID already in
 * use first closes the old one. The public Show, ShowNotification and ShowError overloads resolve
 * localized text, build the content tree, and pass it to a shared path. That path constructs a
 * Message, dims the overlay element through ObscureSizeConnect, shows the window modally or
 * modelessly, and reads Result once it closes. Closing runs through Window_Closing, which hands
 * the result to any callback, hides the overlay and clears the static current-notification
 * references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.ComponentModel;
using System.Diagnostics;

namespace Bridelor {
    /// <summary>
    /// Interaction logic for Message.xaml
    /// </summary>
    public partial class Message : Window {
        static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");
        static log4net.ILog user_logger = log4net.LogManager.GetLogger("User");

        const double ButtonHeight = 40;
        const double MinButtonWidth = 110;
        const double ButtonMargin = 4;
        const double TitleMessageGap = 18;
        const double ContentButtonGap = 20;
        const double TitleNotificationGap = 8;

        static Thickness ButtonContentMargin = new Thickness(8, 4, 8, 4);

        static Thickness MessageMargin = new Thickness(20, 8, 20, 8);
        static Thickness MessageExtraTopMargin = new Thickness(0, 0, 0, 0);
        static Thickness ErrorTitleMargin = new Thickness(20, 8, 52, 8);

        static Thickness NotificationMargin = new Thickness(40, 12, 40, 12);
        static Thickness SubtleNotificationMargin = new Thickness(12, 8, 12, 8);

        /// <summary>
        /// Semi-transparent black, alpha 96 of 255 (about 38% opaque), painted on the overlay
        /// element while a message is up.
        /// </summary>
        static SolidColorBrush ObscureBrush = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0));

        public enum ButtonSet { NoButtons, OK, Close, YesNo, ContinueCancel, ReplaceCancel };

        /// <summary>
        /// Registry of live windows by ID, shared by every static method here; an ID maps to at
        /// most one window, and the close helpers remove entries so the ID can be reused.
        /// </summary>
        static Dictionary<string, Message> Messages = new Dictionary<string, Message>();
        /// <summary>
        /// Set in the constructor on every registration, including notifications and overlay bars,
        /// so it names the last window registered, not necessarily one still open.
        /// </summary>
        public static string MostRecentMessageID = null;

        string ID;
        public delegate void MessageResultDelegate(Results r);
        /// <summary>
        /// Invoked at most once: ReturnResult clears it after queuing the call.
        /// </summary>
        MessageResultDelegate Callback;

		/// <summary>
		/// Stays None until the first button click or close sets it; later values are ignored, so a
		/// clicked button's result survives the Cancel written during closing.
		/// </summary>
		public Results Result = Results.None;

        /// <summary>
        /// Picked while building buttons: the first button, replaced by the last one marked as
        /// default.
        /// </summary>
        Button FocusButton;

        /// <summary>
        /// Created only for a positive minimum display time; while it runs, SoftClose only records
        /// the request and the tick performs the close.
        /// </summary>
        DispatcherTimer MinTimer;
        /// <summary>
        /// Set by SoftClose so that MinTimerTick knows a close was asked for before the minimum
        /// time ran out.
        /// </summary>
        bool SoftClosing = false;
        bool IsNotificationStyle;
        bool IsObscureBarStyle;
        /// <summary>
        /// When true, the overlay element is never dimmed on open or hidden on close; notifications
        /// set it to the inverse of DimBackground.
        /// </summary>
        bool DontObscure;

        /// <summary>
        /// Evaluated before the constructor body runs, so Globals.MainWindow must already exist
        /// when any Message is created; ObscureSizeConnect replaces it only when passed a non-null
        /// element.
        /// </summary>
        FrameworkElement ObscureFE = Globals.MainWindow.ObscureGrid;

        /// <summary>
        /// Default minimum display time for notifications, used when a caller passes a negative
        /// time such as the default -1.
        /// </summary>
        const int MIN_TIME_MS = 1500;

        /// <summary>
        /// Create a message window. Message windows handle their size, positioning, and other stuff on their own.
        /// </summary>
        /// <param name="ID">A string ID to use for referencing this window before and after it's created.</param>
        public Message(string ID, int MinTime = 0, bool NotificationStyle = false, bool ObscureBarStyle = false, bool DontObscure = false ) {
            InitializeComponent();

            this.ID = ID;
            IsNotificationStyle = NotificationStyle;
            IsObscureBarStyle = ObscureBarStyle;
            this.DontObscure = DontObscure;

            // can't have more than one obscure bar with the same ID
            if (IsObscureBarStyle) {
                // A second overlay bar with a taken ID returns before registering or starting a
                // timer. CreateObscureWindow checks the ID first and returns null, so it never
                // reaches this branch.
                if (Messages.ContainsKey(ID)) {
                    return;
                }
            } else {  // a regular window, any existing window gets killed
                // Soft-closes and unregisters any window with this ID, which also keeps the Add
                // below from throwing on a duplicate key.
                CloseMessage(this.ID);
            }
            Messages.Add(this.ID, this);

            MostRecentMessageID = this.ID;
            // A one-shot timer: MinTimerTick stops it on its first tick. With MinTime 1500, a
            // close requested at 200 ms happens at about 1500 ms.
            if (MinTime > 0) {
                MinTimer = new DispatcherTimer();
                MinTimer.Interval = TimeSpan.FromMilliseconds(MinTime);
                MinTimer.Tick += MinTimerTick;
                MinTimer.Start();
            }

            // Effect this style
            if (IsNotificationStyle) {
                // Notification style hides the regular content grid and shows the notification
                // grid instead; both are defined in the XAML.
                MainGrid.Visibility = Visibility.Hidden;
                NotificationGrid.Visibility = Visibility.Visible;
            }
            // Overlay bars show neither the regular content nor the top and bottom lines, only the
            // white background and the message text block set through SetObscureMessage.
            if (IsObscureBarStyle) {
                LayoutRoot.Background = Brushes.White;
                MainGrid.Visibility = Visibility.Hidden;
                BottomLine.Visibility = Visibility.Hidden;
                TopLine.Visibility = Visibility.Hidden;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Utils.CenterRelative(this);
        }

        /// <summary>
        /// Runs the same centering again after the first render, once the content built after
        /// construction has been laid out.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e) {
            Utils.CenterRelative(this);
        }

        /// <summary>
        /// Any click on a notification dismisses it right away, skipping the minimum display time.
        /// MinTimer is created only when MinTime is above zero, so it may be null here.
        /// </summary>
        private void LayoutRoot_MouseDown(object sender, MouseButtonEventArgs e) {
            if (IsNotificationStyle) {
                MinTimer?.Stop();
                Close();
                e.Handled = true;
            }
            
        }

        /// <summary>
        /// Stops the timer so it fires only once. If no close was requested yet, the window stays
        /// open, and the next SoftClose finds the timer disabled and closes at once.
        /// </summary>
        private void MinTimerTick(object sender, EventArgs e) {
            MinTimer.Stop();
            if (SoftClosing) {
                Close();
            }
        }

        /// <summary>
        /// Closes now unless the minimum display timer is still running; in that case the close
        /// happens on the timer's tick.
        /// </summary>
        void SoftClose() {
            SoftClosing = true;
            if (MinTimer != null && MinTimer.IsEnabled) {
                return;
            }
            // Any exception thrown by Close is swallowed here.
            try {
                Close();
            }
            catch {
                ; // safe close
            }
        }

        /// <summary>
        /// Every close path, soft or hard, passes through here. If no button set a result, the
        /// result becomes Cancel, so the close icon and Escape report Cancel.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (this == CurrentNotification) {
                RemoveCurrentReferences();
            }
            ReturnResult(Results.Cancel);
            // Hides the overlay element and clears its brush before focus goes back to the owner
            // window set in ObscureSizeConnect.
            Reveal();
            Owner.Activate();
        }

        /// <summary>
        /// Usually a no-op, because CloseMessage, CloseMessageImmediate and
        /// CloseCurrentNotificationNow already removed the entry; this covers windows closed some
        /// other way.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            if (Messages.ContainsKey(ID)) {
                Messages.Remove(ID);
            }
        }

        /// <summary>
        /// CommandParameter holds the Results value that CreateButton stored, so each button
        /// reports its own result before asking to close.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            Button b = (Button)sender;
            Results r = (Results)b.CommandParameter;
            ReturnResult(r);
            SoftClose();
        }

        private void CloseIcon_Click(object sender, RoutedEventArgs e) {
            SoftClose();
        }

        /// <summary>
        /// Keeps the first result, then queues the callback on the application dispatcher instead
        /// of calling it directly, so it runs after the current event handling finishes. Clearing
        /// Callback afterwards makes the later call from Window_Closing skip the callback.
        /// </summary>
        void ReturnResult(Results NewResult) {
            if( Result == Results.None ) {
                Result = NewResult;
            }
            if (Callback != null) {
                try {
                    logger.Debug($"Returning result from message window {ID}: {Result.ToString()}");
                    // The callback receives Result, not NewResult. For example, a Yes click
                    // followed by closing delivers Yes exactly once.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MessageResultDelegate(Callback), Result);
                    Callback = null;
                }
                catch( Exception ex ) {
                    logger.Warn($"Exception trying to return result from message {ID}:\n{Utils.ExceptionString(ex)}");
                }
            }
        }

        /// <summary>
        /// Must run before the window is shown: it picks the overlay element, dims it, matches the
        /// window width to it, and sets Owner, which Window_Closing later activates.
        /// </summary>
        public void ObscureSizeConnect(FrameworkElement Obscure) {
            if (Obscure != null) {
                ObscureFE = Obscure;
            }
            // Notifications pass DontObscure as !DimBackground, so they leave the background
            // undimmed unless asked.
            if (DontObscure == false) {
                SetUpObscure(ObscureFE);
            }
            // To make main window chrome color area happen
            this.Width = ObscureFE.ActualWidth;

            // The owner is the window that contains the overlay element.
            Owner = ObscureFE.TryFindParent<Window>();
        }

        /// <summary>
        /// Undoes SetUpObscure: it collapses the overlay and removes the brush from whichever of
        /// the two supported element types it is.
        /// </summary>
        void Reveal() {
            if (DontObscure == false) {
                ObscureFE.Visibility = Visibility.Collapsed;
                if (ObscureFE is Grid) {
                    ((Grid)ObscureFE).Background = null;
                }
                else if (ObscureFE is Rectangle) {
                    ((Rectangle)ObscureFE).Fill = null;
                }
            }
        }

        /// <summary>
        /// Only Grid (Background) and Rectangle (Fill) get the brush; any other element type is
        /// just made visible; a null element is ignored.
        /// </summary>
        public static void SetUpObscure( FrameworkElement ObscureFE ) {
            if (ObscureFE == null) { return; }
            if( ObscureFE is Grid ) {
                ((Grid)ObscureFE).Background = ObscureBrush;
            }
            else if( ObscureFE is Rectangle ) {
                ((Rectangle)ObscureFE).Fill = ObscureBrush;
            }
            ObscureFE.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes the ID without closing its window; CloseCurrentNotificationNow uses it before a
        /// hard close.
        /// </summary>
        public static void RemoveFromMessages(string ID) {
            if (Messages.ContainsKey(ID)) {
                Messages.Remove(ID);
            }
        }

        // SOFT CLOSE MESSAGES

        public static void CloseMessage( string ID ) {
            // Soft close: a window still inside its minimum display time stays on screen until the
            // timer ends, but it leaves the registry at once, so a new window can take the ID
            // straight away.
            if( Messages.ContainsKey( ID ) ) {
                Messages[ID].SoftClose();
                Messages.Remove(ID);  // moving this here instead of in Window_Closed because we KNOW we want it gone
            }
        }

        // HARD CLOSE METHODS

        public static void CloseMessageImmediate(string ID) {
            // Hard close that ignores any minimum display timer. Close raises Window_Closed, which
            // may already remove the ID; the second Remove then does nothing.
            if (Messages.ContainsKey(ID)) {
                Messages[ID].Close();
                Messages.Remove(ID);  // moving this here instead of in Window_Closed because we KNOW we want it gone
            }
        }

        public static void CloseAllMessages() {
            // Iterates over a copy of the keys, because each Close raises Window_Closed, which
            // removes entries and would break enumeration of the live dictionary.
            var keyList = new List<string>(Messages.Keys);
            foreach (string key in keyList) {
                try {
                    Messages[key].Close();
                }
                catch {
                    ;  // safe close
                }
            }
            // Clears whatever is left, including entries whose Close threw.
            Messages.Clear();
        }

        /// <summary>
        /// Are there any message windows currently displayed?
        /// </summary>
        public static bool AreMessages( bool IgnoreObscureBars = false) {
            // Returns true at the first counted entry. With IgnoreObscureBars, a registry holding
            // only overlay bars counts as empty.
            foreach( var kvp in Messages) {
                if (IgnoreObscureBars && kvp.Value.IsObscureBarStyle)
                    continue;
                return true;
            }
            return false;
        }
        public static bool NoMessages(bool IgnoreObscureBars = false) {
            return !AreMessages(IgnoreObscureBars);
        }

        /// <summary>
        /// Converts the two-character sequence backslash-n into real line breaks, so localized
        /// strings can carry line breaks. Font and size are dynamic resource references that follow
        /// later changes to the resources. Size rule: S.FontSizeLarge by default, S.FontSizeXL for
        /// LargeText, S.FontSize for SmallText; SmallText wins if both are set because it is
        /// checked last.
        /// </summary>
        public static TextBlock CreateTextBlockFromString(string Text, bool BrightText = false, bool LargeText = false, bool SmallText = false, bool DefaultFontSize = false, bool Scrolling = false) {
            TextBlock TB = new TextBlock {
                Text = Text.Replace("\\n", "\n")
            };
            TB.SetResourceReference(TextBlock.FontFamilyProperty, "S.FontFamily");

            string FontSizeString = "S.FontSizeLarge";
            if (LargeText) {
                FontSizeString = "S.FontSizeXL";
            }
            if (SmallText) {
                FontSizeString = "S.FontSize";
            }

            TB.SetResourceReference(TextBlock.FontSizeProperty, FontSizeString);

            TB.TextAlignment = TextAlignment.Center;
            TB.TextWrapping = TextWrapping.Wrap;
            return TB;
        }

        /// <summary>
        /// The fourth argument passed on lands in SmallText, so DefaultFontSize true selects
        /// S.FontSize; for example, CreateButton's call gives button labels that size.
        /// </summary>
        public static TextBlock CreateTextBlockFromKey(string Key, bool BrightText = false, bool LargeText = false, bool DefaultFontSize = false) {
            return CreateTextBlockFromString(UILocalization.GetString(Key), BrightText, LargeText, DefaultFontSize);
        }

        /// <summary>
        /// Builds one button: its label comes from the localization key, and its result travels in
        /// CommandParameter, where Button_Click reads it back.
        /// </summary>
        Button CreateButton(string ButtonKey, Results ButtonResult, ButtonStyle Style, bool IsDefault, bool IsCancel) {
            Button B = new Button();
            // WPF element names cannot contain dots, so a key like S.OK becomes the name SOK.
            B.Name = ButtonKey.Replace(".", "");
            B.SetResourceReference(Button.StyleProperty, "ModernButton");
            B.MinWidth = MinButtonWidth;
            B.CommandParameter = ButtonResult;
            // The style name goes into Tag as a string, for example Primary.
            B.Tag = Style.ToString();
            B.HorizontalContentAlignment = HorizontalAlignment.Center;
            B.Margin = new Thickness(ButtonMargin);

            TextBlock ButtonText = CreateTextBlockFromKey(ButtonKey, true, false, true);
            
            ButtonText.Margin = ButtonContentMargin;
            B.Content = ButtonText;

            B.Click += Button_Click;

            if (IsDefault) {
                B.IsDefault = true;
            }
            if (IsCancel) {
                B.IsCancel = true;
            }
            
            return B;
        }

        /// <summary>
        /// Lays out buttons in a horizontal StackPanel; ShowErrorDialog uses this form so it can
        /// append extra buttons to the same row. ButtonResults, and ButtonStyles or
        /// DefaultCancelList when given, need at least as many entries as ButtonKeys, or indexing
        /// throws.
        /// </summary>
        StackPanel CreateButtonSet_Stack( List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList ) {
            bool IsDefault = false;
            bool IsCancel = false;

            StackPanel SP = new StackPanel();
            SP.Orientation = Orientation.Horizontal;
            SP.Margin = new Thickness( 0, ContentButtonGap, 0, 0 );
            SP.HorizontalAlignment = HorizontalAlignment.Center;

            for (int BK = 0; BK < ButtonKeys.Count; BK++) {
                if( DefaultCancelList != null ) {
                    // Bitwise tests, so one combined entry can mark a button both default (Enter)
                    // and cancel (Escape). With a null list, both flags stay false for every
                    // button.
                    IsDefault = (DefaultCancelList[BK] & DefaultCancel.Default) != 0;
                    IsCancel = (DefaultCancelList[BK] & DefaultCancel.Cancel) != 0;
                }
                Button B = CreateButton( ButtonKeys[BK], ButtonResults[BK], ButtonStyles == null ? ButtonStyle.Tertiary : ButtonStyles[BK], IsDefault, IsCancel );
                SP.Children.Add( B );
                // Non-short-circuit OR on two bools. For ContinueCancel, Continue is index 0 and
                // the default, so it stays the focus button; Cancel matches neither test.
                if (BK == 0 | IsDefault) {
                    FocusButton = B;
                }
            }
            return SP;
        }

        /// <summary>
        /// Same button building as CreateButtonSet_Stack, but inside a UniformGrid, which gives
        /// every button an equal-width column.
        /// </summary>
        FrameworkElement CreateButtonSet( List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList ) {
            bool IsDefault = false;
            bool IsCancel = false;
            UniformGrid UG = new UniformGrid();
            UG.Columns = ButtonKeys.Count;
            UG.Margin = new Thickness( 0, ContentButtonGap, 0, 0 );
            UG.HorizontalAlignment = HorizontalAlignment.Center;
            // Places the row in the second row that ShowMessageEx adds to its layout grid only
            // when buttons exist.
            Grid.SetRow( UG, 1 );
            for (int BK = 0; BK < ButtonKeys.Count; BK++) {
                if( DefaultCancelList != null ) {
                    IsDefault = (DefaultCancelList[BK] & DefaultCancel.Default) != 0;
                    IsCancel = (DefaultCancelList[BK] & DefaultCancel.Cancel) != 0;
                }
                Button B = CreateButton( ButtonKeys[BK], ButtonResults[BK], ButtonStyles == null ? ButtonStyle.Tertiary : ButtonStyles[BK], IsDefault, IsCancel );
                UG.Children.Add( B );
                if (BK == 0 | IsDefault) {
                    FocusButton = B;
                }
            }

            return UG;
        }

        /// <summary>
        /// Central path for button prompts. It closes any current notification, validates the
        /// buttons, builds a grid with content in row 0 and buttons in row 1, then blocks in
        /// ShowDialog. The window it returns has already closed, and its Result is final.
        /// </summary>
        static Message ShowMessageEx(FrameworkElement Obscure, string ID, FrameworkElement Content, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList, bool CloseIsVisible, MessageResultDelegate Callback) {
            // A null key list, as with ButtonSet.NoButtons, means no button row and no second grid
            // row.
            bool BlockingMode = (ButtonKeys != null);

            Utils.EnsureMainWindowIsVisible();

            CloseCurrentNotificationNow();

            if (BlockingMode) {
                // Only the results list is checked against the keys; a mismatch logs an error and
                // returns null without showing anything.
                if (ButtonResults == null || ButtonKeys.Count != ButtonResults.Count) {
                    logger.Error($"Invalid button parameters for message {ID}");
                    return null;
                }
            }

            // Constructing the window closes any other message with the same ID.
            Message M = new Message(ID);
            M.ObscureSizeConnect(Obscure);
            M.Callback = Callback;

            Grid LayoutRoot = new Grid();
            LayoutRoot.Margin = MessageMargin;
            RowDefinition RD = new RowDefinition();
            LayoutRoot.RowDefinitions.Add(RD);
            if (BlockingMode) {
                RD = new RowDefinition();
                LayoutRoot.RowDefinitions.Add(RD);
            }

            Content.VerticalAlignment = VerticalAlignment.Center;
            LayoutRoot.Children.Add(Content);

            if (BlockingMode) {
                FrameworkElement Buttons = M.CreateButtonSet(ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList);
                LayoutRoot.Children.Add(Buttons);
            }
            M.ContentContainer.Content = LayoutRoot;

            if (CloseIsVisible) {
                M.CloseIcon.Visibility = Visibility.Visible;
            }
            // Blocks until the window closes; the callback, if any, runs later from the dispatcher
            // queue.
            M.ShowDialog();
            return M;
        }

        static Results ShowMessage( FrameworkElement Obscure, string ID, FrameworkElement Content, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList, bool CloseIsVisible, MessageResultDelegate Callback) {
            Message M = ShowMessageEx(Obscure, ID, Content, ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList, CloseIsVisible, Callback);
            // A null window means the button lists were invalid, reported as Results.None.
            if (M == null)
                return Results.None;
            return M.Result;
        }

        /// <summary>
        /// Expands a ButtonSet into parallel lists of keys, results, styles and default/cancel
        /// flags. The close icon stays hidden on this path.
        /// </summary>
        static Results ShowMessage( FrameworkElement Obscure, string ID, FrameworkElement Content, ButtonSet Buttons, MessageResultDelegate Callback ) {
            List<string> ButtonKeys = null;
            List<Results> ButtonResults = null;
            List<ButtonStyle> ButtonStyles = null;
            List<DefaultCancel> DefaultCancelList = null;

            // NoButtons matches no case and leaves every list null, which gives a prompt without
            // buttons.
            switch (Buttons) {
                case ButtonSet.OK:
                    ButtonKeys = new List<string>() { "S.OK" };
                    ButtonResults = new List<Results>() { Results.OK };
                    ButtonStyles = new List<ButtonStyle>() { ButtonStyle.Primary };
                    DefaultCancelList = new List<DefaultCancel>() { DefaultCancel.Both };
                    break;
                case ButtonSet.Close:
                    ButtonKeys = new List<string>() { "S.Close" };
                    ButtonResults = new List<Results>() { Results.Close };
                    ButtonStyles = new List<ButtonStyle>() { ButtonStyle.Primary };
                    DefaultCancelList = new List<DefaultCancel>() { DefaultCancel.Both };
                    break;
                case ButtonSet.YesNo:
                    ButtonKeys = new List<string>() { "S.Yes", "S.No" };
                    ButtonResults = new List<Results>() { Results.Yes, Results.No };
                    ButtonStyles = new List<ButtonStyle>() { ButtonStyle.Secondary, ButtonStyle.Secondary };
                    break;
                case ButtonSet.ContinueCancel:
                    ButtonKeys = new List<string>() { "S.Continue", "S.Cancel" };
                    ButtonResults = new List<Results>() { Results.Continue, Results.Cancel };
                    ButtonStyles = new List<ButtonStyle>() { ButtonStyle.Primary, ButtonStyle.Secondary };
                    DefaultCancelList = new List<DefaultCancel>() { DefaultCancel.Default, DefaultCancel.Cancel };
                    break;
                case ButtonSet.ReplaceCancel:
                    ButtonKeys = new List<string>() { "S.Replace", "S.Cancel" };
                    // Replace reports Results.Continue, so callers test Continue for both this set
                    // and ContinueCancel.
                    ButtonResults = new List<Results>() { Results.Continue, Results.Cancel };
                    ButtonStyles = new List<ButtonStyle>() { ButtonStyle.Warning, ButtonStyle.Secondary };
                    DefaultCancelList = new List<DefaultCancel>() { DefaultCancel.Default, DefaultCancel.Cancel };
                    break;
            }

            return ShowMessage(Obscure, ID, Content, ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList, false, Callback );
        }

        /// <summary>
        /// Stacks the title, optionally preceded by an icon in a horizontal row, above an optional
        /// body separated by TitleMessageGap.
        /// </summary>
        static FrameworkElement CreateStandardContent( string Title, FrameworkElement Body, string Icon, Brush IconFill ) {
            StackPanel Content = new StackPanel();
            Content.Margin = MessageExtraTopMargin;

            TextBlock TB = CreateTextBlockFromString(Title, true, true);

            if (Icon != null) {
                StackPanel TitleSP = new StackPanel();
                TitleSP.Orientation = Orientation.Horizontal;
                TitleSP.HorizontalAlignment = HorizontalAlignment.Center;

                ContentControl IconCC = new ContentControl();
                // The icon name is a resource key for a ControlTemplate, looked up in application
                // resources.
                IconCC.Template = (ControlTemplate)Globals.ThisApp.TryFindResource(Icon);
                IconCC.Width = 36;
                IconCC.Height = 36;
                
                if (IconFill != null) {
                    AP.SetFillBrush(IconCC, IconFill);
                }
                TitleSP.Children.Add(IconCC);

                TB.Margin = ErrorTitleMargin;
                TitleSP.Children.Add(TB);
                Content.Children.Add(TitleSP);
            }
            else {
                Content.Children.Add(TB);
            }
            
            if (Body != null) {
                Body.Margin = new Thickness( 0, TitleMessageGap, 0, 0 );
                Content.Children.Add( Body );
            }

            return Content;
        }

        /// <summary>
        /// A null message string gives a title-only layout.
        /// </summary>
        static FrameworkElement CreateStandardContent(string Title, string Message, string Icon, Brush IconFill) {
            TextBlock MessageBody = null;
            if (Message != null) {
                MessageBody = CreateTextBlockFromString(Message);
            }
            return CreateStandardContent(Title, MessageBody, Icon, IconFill);
        }

        /// <summary>
        /// Uses the given ID and no overlay element, so the default overlay from Globals.MainWindow
        /// is dimmed.
        /// </summary>
        public static Results Show(string ID, string Title, FrameworkElement Body, ButtonSet Buttons) {
            return ShowMessage(null, ID, CreateStandardContent(Title, Body, null, null), Buttons, null);
        }

        public static Results Show( string ID, string Title, string Message, ButtonSet Buttons, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, ID, CreateStandardContent( Title, Message, Icon, IconFill ), Buttons, Callback );
        }

        /// <summary>
        /// The message key doubles as the window ID, so two calls with the same message key replace
        /// each other.
        /// </summary>
        public static Results Show( string TitleKey, string MessageKey, ButtonSet Buttons, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, MessageKey, CreateStandardContent( UILocalization.GetString( TitleKey ), UILocalization.GetString( MessageKey ), Icon, IconFill ), Buttons, Callback );
        }

        /// <summary>
        /// KeyBase convention: for a KeyBase of X, the text comes from X.Title and X.Message, and X
        /// is also the window ID.
        /// </summary>
        public static Results Show( string KeyBase, ButtonSet Buttons, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, KeyBase, CreateStandardContent( UILocalization.GetString( KeyBase + ".Title" ), UILocalization.GetString( KeyBase + ".Message" ), Icon, IconFill ), Buttons, Callback );
        }

        /// <summary>
        /// Same path with explicit button lists; the lists are passed on as given, so the length
        /// rules of the button builders apply.
        /// </summary>
        public static Results Show( string ID, string Title, string Message, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList = null, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
			return ShowMessage( Obscure, ID, CreateStandardContent( Title, Message, Icon, IconFill ), ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList, CloseIsVisible, Callback );
		}

        public static Results Show( string TitleKey, string MessageKey, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList = null, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, TitleKey, CreateStandardContent( UILocalization.GetString( TitleKey ), UILocalization.GetString( MessageKey ), Icon, IconFill ), ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList, CloseIsVisible, Callback );
        }

        public static Results Show( string KeyBase, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList = null, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, KeyBase, CreateStandardContent( UILocalization.GetString( KeyBase + ".Title" ), UILocalization.GetString( KeyBase + ".Message" ), Icon, IconFill ), ButtonKeys, ButtonResults, ButtonStyles, null, CloseIsVisible, Callback );
        }

        /// <summary>
        /// Params are substituted into the localized message through GetStringWithParameters; the
        /// title takes no parameters.
        /// </summary>
        public static Results Show( string TitleKey, string MessageKey, Object[] Params, ButtonSet Buttons, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, MessageKey, CreateStandardContent( UILocalization.GetString( TitleKey ), UILocalization.GetStringWithParameters( MessageKey, Params ), Icon, IconFill ), Buttons, Callback );
        }

        public static Results Show( string KeyBase, Object[] Params, ButtonSet Buttons, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, KeyBase, CreateStandardContent( UILocalization.GetString( KeyBase + ".Title" ), UILocalization.GetStringWithParameters( KeyBase + ".Message", Params ), Icon, IconFill ), Buttons, Callback );
        }

        /// <summary>
        /// The message comes from GetPluralString with Qty, so the count chooses the localized
        /// form.
        /// </summary>
        public static Results Show( string KeyBase, int Qty, ButtonSet Buttons, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, KeyBase, CreateStandardContent( UILocalization.GetString( KeyBase + ".Title" ), UILocalization.GetPluralString( KeyBase + ".Message", Qty ), Icon, IconFill ), Buttons, Callback );
        }

        public static Results Show( string TitleKey, string MessageKey, Object[] Params, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList = null, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, MessageKey, CreateStandardContent( UILocalization.GetString( TitleKey ), UILocalization.GetStringWithParameters( MessageKey, Params ), Icon, IconFill ), ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList, CloseIsVisible, Callback );
        }

        public static Results Show( string KeyBase, Object[] Params, List<string> ButtonKeys, List<Results> ButtonResults, List<ButtonStyle> ButtonStyles, List<DefaultCancel> DefaultCancelList = null, FrameworkElement Obscure = null, MessageResultDelegate Callback = null, string Icon = null, Brush IconFill = null, bool CloseIsVisible = false ) {
            return ShowMessage( Obscure, KeyBase, CreateStandardContent( UILocalization.GetString( KeyBase + ".Title" ), UILocalization.GetStringWithParameters( KeyBase + ".Message", Params ), Icon, IconFill ), ButtonKeys, ButtonResults, ButtonStyles, DefaultCancelList, CloseIsVisible, Callback );
        }

        public static void ShowDebug(string Message) {
            
        }

        /// <summary>
        /// All raw messages share the ID Raw and a single Close button.
        /// </summary>
        public static void ShowRaw(string Title, string Message) {
            ShowMessage( null, "Raw", CreateStandardContent( Title, Message, null, null ), ButtonSet.Close, null );
        }

        



        // NOTIFICATIONS

        static void ShowNotification( FrameworkElement Obscure, Notifications Notification, object[] Params, bool Blocking = false, bool Extended = false, int MinTimeMs = -1, bool ShowSubtle = false, bool ShowTitle = true, bool DimBackground = false, string DebugTitle = null, string DebugMessage = null ) {
            // Any notification still showing is hard-closed first, so only one is tracked at a
            // time in CurrentNotification.
            CloseCurrentNotificationNow();
            // Debug and Raw notifications take their title and text from the DebugTitle and
            // DebugMessage arguments instead of localized keys.
            bool Debug = (Notification == Notifications.Debug || Notification == Notifications.Raw);

            // A negative time means the 1500 ms default; 0 means no timer, so a later soft close
            // acts at once.
            int FinalMinTimeMs = MinTimeMs < 0 ? MIN_TIME_MS : MinTimeMs;
            
            // The enum name becomes the ID and the key base. For a member named N, the window ID
            // is N and the keys are Notification.N.Title and Notification.N.Message.
            Message M = new Message(Notification.ToString(), FinalMinTimeMs, true, false, !DimBackground);
            M.ObscureSizeConnect(Obscure);
            CurrentNotification = M;

            string Base = "Notification." + Notification.ToString();

            StackPanel SP = new StackPanel();
            SP.Margin = ShowSubtle ? SubtleNotificationMargin : NotificationMargin;
            SP.VerticalAlignment = VerticalAlignment.Center;
            
            TextBlock TB = null;
            if (Debug) {
                TB = CreateTextBlockFromString(DebugTitle, true, true);
            } else {
                // The title is large unless ShowSubtle is set. It is built even when ShowTitle is
                // false, but it is added only if ShowTitle is true.
                TB = CreateTextBlockFromKey(Base + ".Title", true, !ShowSubtle);
            }
            if (ShowTitle) {
                SP.Children.Add(TB);
            }

            if (Params == null) {
                if (Debug) {
                    TB = CreateTextBlockFromString(DebugMessage);
                } else {
                    TB = CreateTextBlockFromKey(Base + ".Message");
                }
            }
            else {
                // With parameters, the message uses smaller text when ShowSubtle is set.
                string FinalMessage = UILocalization.GetStringWithParameters(Base + ".Message", Params);
                TB = CreateTextBlockFromString(FinalMessage, false, false, ShowSubtle);
            }
            TB.Margin = new Thickness(0, 8, 0, 0);
            SP.Children.Add(TB);

            // Resets the shared text for the new notification; only Extended notifications get a
            // text block that UpdateExtendedNotification can fill later.
            ExtendedText = null;
            if (Extended) {
                ExtendedTextBlock = CreateTextBlockFromString("");
                ExtendedTextBlock.Margin = new Thickness(0, 8, 0, 0);
                SP.Children.Add(ExtendedTextBlock);
            }

            M.NotificationContentContainer.Content = SP;

            if (ShowSubtle) {
                M.NotificationContentContainer.Margin = new Thickness(12, 0, 12, 0);
            }

            // Blocking notifications stay in ShowDialog until the user clicks one, since a soft
            // close cannot be requested while the caller is blocked.
            if (Blocking) {
                M.ShowDialog();
            }
            else {
                M.Show();
            }
        }

        
        /// <summary>
        /// Shows the notification and requests its close at once. The minimum timer keeps it
        /// visible for MinDisplayTimeMs, or 1500 ms by default, then the tick closes it.
        /// </summary>
        public static void ShowNotificationTransient(Notifications Notification, int MinDisplayTimeMs = -1, bool DimBackground = false, bool ShowSubtle = false, FrameworkElement Obscure = null) {
            ShowNotification(Obscure, Notification, null, false, false, MinDisplayTimeMs, ShowSubtle, true, DimBackground, null, null);
            CloseNotification(Notification);
        }

        public static void ShowNotificationDontClose(Notifications Notification, int MinDisplayTimeMs = -1, bool DimBackground = false, bool ShowTitle = true, bool ShowSubtle = false, FrameworkElement Obscure = null) {
            ShowNotification(Obscure, Notification, null, false, false, MinDisplayTimeMs, ShowSubtle, ShowTitle, DimBackground, null, null);
        }

        /// <summary>
        /// Unless DontClose is set, this requests the close right after showing, so a non-blocking
        /// notification stays up only for its minimum time. After a blocking one returns, the close
        /// finds no entry and does nothing.
        /// </summary>
        public static void ShowNotification(Notifications Notification, bool Blocking = false, string StringParam = null, bool Extended = false, int MinDisplayTimeMs = -1, bool ShowSubtle = false, bool DontClose = false, bool DimBackground = false, FrameworkElement Obscure = null, bool ShowTitle = true ) {
            object[] Params = null;
            if (StringParam != null)
                Params = new object[] { StringParam };

            ShowNotification(Obscure, Notification, Params, Blocking, Extended, MinDisplayTimeMs, ShowSubtle, true, DimBackground);
            if (!DontClose) {
                CloseNotification(Notification);
            }
        }

        /// <summary>
        /// Soft close by the enum name, the same ID ShowNotification registered.
        /// </summary>
        public static void CloseNotification(Notifications Notification) {
            CloseMessage(Notification.ToString());
        }

        /// <summary>
        /// Hard close that ignores the minimum timer. The registry entry goes first, so
        /// Window_Closed finds nothing to remove.
        /// </summary>
        public static void CloseCurrentNotificationNow() {
            if (CurrentNotification != null) {
                RemoveFromMessages(CurrentNotification.ID);
                CurrentNotification.Close();
                // Window_Closing already cleared these references for the current notification;
                // calling it again leaves them cleared.
                RemoveCurrentReferences();
            }
        }

        public static void ShowDebugNotification(string Message, int MinDisplayTimeMs = -1, bool DimBackground = false) {
           
        }

        /// <summary>
        /// Shows caller-supplied title and text under the Raw ID and then soft-closes it like a
        /// transient notification.
        /// </summary>
        public static void ShowNotificationRaw(string Title, string Message, int MinDisplayTimeMs = -1, bool DimBackground = false) {
            ShowNotification(null, Notifications.Raw, null, false, false, MinDisplayTimeMs, false, true, DimBackground, Title, Message);
            CloseNotification(Notifications.Raw);
        }

        /// <summary>
        /// The notification most recently shown by ShowNotification, cleared when it closes; used
        /// for hard closes and for extended updates.
        /// </summary>
        static Message CurrentNotification = null;

        // EXTENDED NOTIFICATAIONS
        static TextBlock ExtendedTextBlock = null;
        /// <summary>
        /// Holds the latest text for the extended line; queued updates read it when they run, so
        /// several queued updates all write the newest value.
        /// </summary>
        static string ExtendedText = "";

        // We can tell the current extended notification window to clean up when it closes
        public static void RemoveCurrentReferences() {
            // Clearing the text block makes later UpdateExtendedNotification calls return early
            // once the notification is gone.
            CurrentNotification = null;
            ExtendedTextBlock = null;
        }

        // Updates the extended text if the notification window is still open
        public static void UpdateExtendedNotification(string Text) {
            // Does nothing without an open notification that was created with Extended set.
            if (CurrentNotification == null || ExtendedTextBlock == null) {
                return;
            }
            ExtendedText = Text;
            // The text block is written on the application dispatcher rather than on the calling
            // thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                (Action)delegate () {
                    _UpdateExtendedNotification();
                }
            );
        }

        private static void _UpdateExtendedNotification() {
            // The window may close between queuing and running, leaving ExtendedTextBlock null;
            // the catch swallows the exception raised then.
            try {
                logger.Debug($"Updating Extended Notification: {ExtendedText}");
                ExtendedTextBlock.Text = ExtendedText;
            }
            catch {
                ;   // safe update
            }
        }




        // OBSCURE WINDOW METHODS
 
        /// <summary>
        /// Create an obscure bar to block the main window for a window currently opening.
        /// </summary>
        public static Message CreateObscureWindow( string MessageWindowID, FrameworkElement Parent) {
            // Returns null instead of creating a second bar when the ID is already registered.
            if( Messages.ContainsKey( MessageWindowID ) ) {
                return null;
            }

            // No minimum time and overlay-bar style; shown modelessly, so the caller continues and
            // later closes it with CloseObscureWindow.
            Message M = new Message(MessageWindowID, 0, false, true);
            M.ObscureSizeConnect(Parent);
            M.Show();
            return M;
        }

        /// <summary>
        /// A null or empty string collapses the text line; any other string is shown on the bar.
        /// </summary>
        public static void SetObscureMessage( Message MessageWindow, string NewMessage ) {
            if (String.IsNullOrEmpty( NewMessage ) ) {
                MessageWindow.ObscureMsgTB.Visibility = Visibility.Collapsed;
            } else {
                MessageWindow.ObscureMsgTB.Text = NewMessage;
                MessageWindow.ObscureMsgTB.Visibility = Visibility.Visible;
            }
            MessageWindow.ObscureMsgTB.WaitForRender();
        }

        /// <summary>
        /// The bar has no timer, so this soft close takes effect at once.
        /// </summary>
        public static void CloseObscureWindow( string MessageID ) {
            CloseMessage( MessageID );
        }

        // ERROR METHODS

        // OPERATOR INTERFACE ERROR PROCESSING
        // ERROR CODES

        /*
         * This can be used internally (where the exception is known), OR safely through event filters
         */
        public static void ShowErrorDialog( string ID, string Title, string Message, FrameworkElement Obscure = null, string AdvancedMessage = "" ) {
            // Logs the error and records it as an event before any UI is built; the window reuses
            // the ID, so an open error with the same ID is replaced.
            logger.Debug($"ShowError {ID}");
            Event.LogErrorEvent( "SOFTWARE", ID, Title, Message );

            // Special Paragraph formatting here

            Message M = new Message(ID);
            M.ObscureSizeConnect(Obscure);

            StackPanel Content = new StackPanel();

            Content.Margin = MessageMargin;

            // Two columns: an auto-sized icon and a star-sized title.
            Grid TitleGrid = new Grid();
            ColumnDefinition CD = new ColumnDefinition();
            CD.Width = new GridLength(1, GridUnitType.Auto);
            TitleGrid.ColumnDefinitions.Add(CD);
            CD = new ColumnDefinition();
            CD.Width = new GridLength(1, GridUnitType.Star);
            TitleGrid.ColumnDefinitions.Add(CD);
            TitleGrid.HorizontalAlignment = HorizontalAlignment.Center;

            ContentControl IconCC = new ContentControl();
            IconCC.Template = (ControlTemplate)Globals.ThisApp.TryFindResource("Icon_Alert");
            IconCC.Width = 36;
            IconCC.Height = 36;
            IconCC.SetValue(Grid.ColumnProperty, 0);
            TitleGrid.Children.Add(IconCC);

            TextBlock TB = CreateTextBlockFromString(Title, true, true);
            TB.Margin = ErrorTitleMargin;
            TB.SetValue(Grid.ColumnProperty, 1);

            TB.Name = "ErrorMessageTitle";
            TitleGrid.Children.Add(TB);
            Content.Children.Add(TitleGrid);

            TB = CreateTextBlockFromString(Message);
            TB.Margin = new Thickness(0, TitleMessageGap, 0, 0);

            Content.VerticalAlignment = VerticalAlignment.Center;

            Content.Children.Add(TB);

            TextBox TBox = new TextBox();
            // The diagnostics box, the show/hide toggle and the save-logs button are added only
            // when advanced text is present.
            if (AdvancedMessage != "") {
                TBox.Text = AdvancedMessage;
                TBox.Margin = new Thickness(0, TitleMessageGap, 0, 0);
                TBox.TextAlignment = TextAlignment.Left;
                TBox.TextWrapping = TextWrapping.Wrap;
                TBox.SetResourceReference(TextBlock.FontFamilyProperty, "S.MonoFontFamily");
                TBox.SetResourceReference(TextBlock.FontSizeProperty, "S.FontSizeXSmall");
                TBox.IsReadOnly = true;
                TBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                TBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                TBox.Height = 200;
                Content.Children.Add(TBox);
            }

            // A single Close button that reports Results.Close; this window has no callback, and
            // ShowDialog blocks until it closes.
            StackPanel BS = M.CreateButtonSet_Stack(new List<string>() { "S.Close" }, new List<Results>() { Results.Close }, new List<ButtonStyle>() { ButtonStyle.Primary }, null);
            if (AdvancedMessage != "") {
                ToggleButton ShowHide = new ToggleButton();
                ShowHide.Content = "Show/Hide Diagnostics";
                ShowHide.Width = 170;
                ShowHide.Margin = new Thickness(ButtonMargin);
                ShowHide.SetResourceReference(Button.StyleProperty, "ModernButton");
                ShowHide.Tag = "Secondary";
                // The toggle starts checked, so the diagnostics show at first; the style below
                // reacts when IsChecked turns false.
                ShowHide.IsChecked = true;

                Style S = new Style(typeof(TextBox));
                DataTrigger DT = new DataTrigger();
                // The binding reads IsChecked directly from the toggle instance.
                DT.Binding = new Binding("IsChecked") { Source = ShowHide };
                DT.Value = false;
                Setter BS1 = new Setter(TextBox.VisibilityProperty, Visibility.Visible);
                DT.Setters.Add(BS1);
                Setter BS2 = new Setter(TextBox.VisibilityProperty, Visibility.Collapsed);
                DT.Setters.Add(BS2);
                S.Triggers.Insert(0, DT);
                TBox.Style = S;

                Button ZipLogs = new Button();
                ZipLogs.Content = "Save Diagnostic Logs";
                ZipLogs.Width = 170;
                ZipLogs.Margin = new Thickness(ButtonMargin);
                ZipLogs.SetResourceReference(Button.StyleProperty, "ModernButton");
                ZipLogs.Tag = "Secondary";
                // The click handler is shared with AboutWindow.
                ZipLogs.Click += AboutWindow.ZipLogs_Click;
                BS.Children.Add(ShowHide);
                BS.Children.Add(ZipLogs);
            }
            Content.Children.Add(BS);

            M.ContentContainer.Content = Content;
            M.ShowDialog();
        }

        /// <summary>
        /// Matches the public ShowError(Errors, FrameworkElement, Exception) overload, so
        /// SafeShowError can queue it on the dispatcher.
        /// </summary>
        delegate void ShowErrorDelegate(Errors Error, FrameworkElement Obscure, Exception ex = null);

        /// <summary>
        /// Handles showing back-end errors in a modal window.
        /// If an exception accompanies the error, its details are shown as diagnostics.
        /// </summary>
        /// <param name="Error"></param>
        /// <param name="Obscure"></param>
        /// <param name="ex"></param>
        static void ShowError(string ErrorFamily, Errors Error, Object[] Params, FrameworkElement Obscure = null, Exception ex = null) {
            // NO_ERROR shows nothing and logs nothing.
            if (Error == Errors.NO_ERROR) {
                return;
            }

            string ErrorBase = "Error." + Error.ToString();
            // With a family, the title comes from the family key and the message from the error's
            // own key. For example, family F with error E uses Error.F.Title and Error.E.Message.
            string Base = ErrorFamily != null ? "Error." + ErrorFamily : ErrorBase;


            string Title = UILocalization.GetString(Base + ".Title");

            string Message = "";
            if (Params == null) {
                Message = UILocalization.GetString(ErrorBase + ".Message");
            } else {
                Message = UILocalization.GetStringWithParameters(ErrorBase + ".Message", Params);
            }

            string AdvancedMessage = "";
            // The exception's full text becomes the diagnostics content, which turns on the
            // diagnostics box and the extra buttons.
            if (ex != null) {
                AdvancedMessage = ex.ToString();
            }

            // The error's enum name is the dialog ID and the logged event ID.
            ShowErrorDialog(Error.ToString(), Title, Message, Obscure, AdvancedMessage);
        }

        public static void ShowError(Errors Error, FrameworkElement Obscure = null, Exception ex = null) {
            ShowError(null, Error, null, Obscure, ex);
        }

        /// <summary>
        /// Wraps the single value in an array for parameter substitution in the message.
        /// </summary>
        public static void ShowErrorWithParameter(Errors Error, Object Param1, FrameworkElement Obscure = null) {
            Object[] Params = { Param1 };
            ShowError(null, Error, Params, Obscure, null);
        }

        public static void ShowErrorWithParameters(Errors Error, Object[] Params, FrameworkElement Obscure = null) {
            ShowError(null, Error, Params, Obscure, null);
        }

        /// <summary>
        /// The family versions always use the default overlay element and pass no exception.
        /// </summary>
        public static void ShowFamilyError( string ErrorFamily, Errors Error ) {
            ShowError(ErrorFamily, Error, null, null, null);
        }
        public static void ShowFamilyErrorWithParameter( string ErrorFamily, Errors Error, Object Param1) {
            Object[] Params = { Param1 };
            ShowError(ErrorFamily, Error, Params, null, null);
        }

        public static void ShowFamilyErrorWithParameters(string ErrorFamily, Errors Error, params Object[] Params) {
            ShowError(ErrorFamily, Error, Params, null, null);
        }

        public static void SafeShowError( Errors Error) {
            // On the main window's thread, the dialog shows and blocks right away; from any other
            // thread, it is queued on the application dispatcher, and this method returns without
            // waiting.
            if (Globals.MainWindow.Dispatcher.CheckAccess() == true) {
                ShowError(Error);
            } else {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowErrorDelegate(ShowError), Error, null, null);
            }
        }
    
    }
}
