using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// A titration panel as a wizard shows it: a message above, and optional Copy and Remove
    /// buttons. TitrationChanged (also under the name Changed) is raised on every change of the
    /// panel's entries.
    /// </summary>
    public partial class WizardTitration : UserControl
    {
        public static readonly RoutedEvent TitrationChangedEvent =
            EventManager.RegisterRoutedEvent("TitrationChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardTitration));
        public static readonly RoutedEvent CopyEvent =
            EventManager.RegisterRoutedEvent("Copy", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardTitration));
        public static readonly RoutedEvent RemoveEvent =
            EventManager.RegisterRoutedEvent("Remove", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardTitration));

        public event RoutedEventHandler TitrationChanged
        {
            add { AddHandler(TitrationChangedEvent, value); }
            remove { RemoveHandler(TitrationChangedEvent, value); }
        }

        public event RoutedEventHandler Changed
        {
            add { TitrationChanged += value; }
            remove { TitrationChanged -= value; }
        }

        public event RoutedEventHandler Copy
        {
            add { AddHandler(CopyEvent, value); }
            remove { RemoveHandler(CopyEvent, value); }
        }

        public event RoutedEventHandler Remove
        {
            add { AddHandler(RemoveEvent, value); }
            remove { RemoveHandler(RemoveEvent, value); }
        }

        /// <summary>
        /// Kept for the owner, so it can take off the handlers it added.
        /// </summary>
        public RoutedEventHandler TitrationChangedEventHandler, CopyEventHandler, RemoveEventHandler;

        public WizardTitration()
        {
            InitializeComponent();
            EmbeddedPanel.BlankFluidChoice = true;
            EmbeddedPanel.ValidOrModifiedChanged += (sender, e) => RaiseEvent(new RoutedEventArgs(TitrationChangedEvent, this));
        }

        /// <summary>
        /// Synergy titrations always have a fluid, so the fluid list has no empty choice.
        /// </summary>
        public bool IsSynergy
        {
            get { return !EmbeddedPanel.BlankFluidChoice; }
            set { EmbeddedPanel.BlankFluidChoice = !value; }
        }

        public bool ShowCopy
        {
            set { CopyBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool ShowRemove
        {
            set { RemoveBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Sets the panel's order of the levels on the plate.
        /// </summary>
        public bool LowToHigh
        {
            set { EmbeddedPanel.T_DirectionCB.SelectedIndex = KeyValue.FindByValue(Globals.HiLoDirections, value ? 1 : 0); }
        }

        public string Message
        {
            get { return MessageTB.Text; }
            set { MessageTB.Text = value; }
        }

        public void SelectTitrationPage()
        {
            EmbeddedPanel.Page = 1;
        }

        public void SetLimitParams(double TotalVolume, double DMSOLimit)
        {
            EmbeddedPanel.SetLimitParams(TotalVolume, DMSOLimit);
        }

        public void DereferenceAndDisconnect()
        {
            EmbeddedPanel.DereferenceAndDisconnect();
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CopyEvent, this));
        }

        private void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(RemoveEvent, this));
        }
    }
}
