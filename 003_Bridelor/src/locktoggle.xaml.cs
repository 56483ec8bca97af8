/*
 * A lock toggle with a bool IsLocked property, which binds two-way by default and starts false. It
 * also has a bubbling IsLockedChanged routed event, raised when the lock is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using static Bridelor.AllExtensions;

namespace Bridelor
{
    public partial class LockToggle : UserControl
    {
        public static readonly RoutedEvent IsLockedChangedEvent =
            EventManager.RegisterRoutedEvent("IsLockedChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(LockToggle));

        public event RoutedEventHandler IsLockedChanged
        {
            add => AddHandler(IsLockedChangedEvent, value);
            remove => RemoveHandler(IsLockedChangedEvent, value);
        }

        public LockToggle()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
        }

        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.Register("IsLocked", typeof(bool), typeof(LockToggle),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool IsLocked
        {
            get => (bool)GetValue(IsLockedProperty);
            set => SetValue(IsLockedProperty, value);
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            // The click only raises the event and does not change IsLocked here. Ancestors can
            // handle the event as it bubbles up.
            this.RaiseRoutedEvent(IsLockedChangedEvent);
        }
    }
}
