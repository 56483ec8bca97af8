using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Bridelor
{
    /// <summary>
    /// Implements a text box which saves (updates) the property 
    /// binding when the Enter key is pressed
    /// </summary>
    public class TextBoxEnterUpdate : TextBox
    {
        /// <summary>
        /// Pressing Enter pushes the text into its binding source right away, without waiting for
        /// the binding's usual update trigger.
        /// </summary>
        public TextBoxEnterUpdate()
        {
            this.KeyDown += new System.Windows.Input.KeyEventHandler(TextBoxEnterUpdate_KeyDown);
        }

        private void TextBoxEnterUpdate_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                UpdateSourceBinding();
            }
        }

        public void UpdateSourceBinding()
        {
            BindingExpression be = GetBindingExpression(TextBox.TextProperty);
            // A box with no Text binding ignores Enter.
            if (be == null) return;
            be.UpdateSource();
        }
    }
}
