/*
 * Ribbon text box that shows dark gray text while disabled and pushes its Text binding to the
 * source when it loses keyboard focus; UpdateSourceBinding can also be called directly.
 */
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Controls.Ribbon;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Bridelor {
    public class BridelorRibbonTextBox : RibbonTextBox {
        public BridelorRibbonTextBox() : base() {
            IsEnabledChanged += new DependencyPropertyChangedEventHandler(this.BridelorRibbonTextBox_IsEnabledChanged);
            LostKeyboardFocus += new KeyboardFocusChangedEventHandler(this.BridelorRibbonTextBox_LostKeyboardFocus);
        }

        private void BridelorRibbonTextBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
            Foreground = IsEnabled ? Brushes.Black : Brushes.DarkGray;
        }

        /// <summary>
        /// Returning true drops any disabling that the base class would add, so IsEnabled follows
        /// only the local value and the parent elements.
        /// </summary>
        protected override bool IsEnabledCore => true;

        private void BridelorRibbonTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            UpdateSourceBinding();
        }

        public void UpdateSourceBinding() {
            BindingExpression be = this.GetBindingExpression(RibbonTextBox.TextProperty);
            // If Text has no binding, there is nothing to push, so the call does nothing.
            if (be == null)
                return;
            be.UpdateSource();
        }
    }
}
