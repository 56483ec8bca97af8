/*
 * Ribbon gallery items pairing a name, display text, a value object and a tooltip. BuildCollection
 * refills an observable collection from a template array, treating each entry's Text and ToolTip
 * as localization keys resolved through UILocalization.GetString, and FindValue looks an item up
 * by its value object. The derived type also carries a control template, which its BuildCollection
 * resolves from application resources by name.
 */
using log4net;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Controls;

namespace Bridelor
{
    // ================================================================================================================
    // UI utilities
    // ================================================================================================================

    public class TextObjectTip // For ribbon gallery item collection
    {
        public TextObjectTip(string Name, string Text, object Ob, string ToolTip)
        {
            this.Name = Name;
            this.Text = Text;
            this.Ob = Ob;
            this.ToolTip = ToolTip;
        }

        public string Text { get; set; }
        public object Ob { get; set; }
        public string ToolTip { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The collection is cleared first so it holds only the array's items; new objects are
        /// built, leaving the template array's keys untouched.
        /// </summary>
        public static void BuildCollection(ObservableCollection<TextObjectTip> TOTCollection, TextObjectTip[] TOTList)
        {
            TOTCollection.Clear();
            foreach (TextObjectTip TOT in TOTList)
                TOTCollection.Add(new TextObjectTip(TOT.Name, UILocalization.GetString(TOT.Text), TOT.Ob, UILocalization.GetString(TOT.ToolTip)));
        }

        /// <summary>
        /// The first item whose Ob equals Ob, or null.
        /// </summary>
        public static TextObjectTip FindValue(ObservableCollection<TextObjectTip> TOTCollection, object Ob)
        {
            // The static Equals lets a null Ob match a null entry and compares boxed values by
            // value; the first match in collection order is returned.
            foreach (TextObjectTip TOT in TOTCollection)
                if (Equals(TOT.Ob, Ob))
                    return TOT;
            return null;
        }
    }

    public class TextTemplateObjectTip : TextObjectTip // For ribbon gallery item collection
    {
        /// <summary>
        /// Template stays null here; BuildCollection later resolves TName into a real template.
        /// </summary>
        public TextTemplateObjectTip(string Name, string Text, string TName, object Ob, string ToolTip)
            : base(Name, Text, Ob, ToolTip)
        {
            this.TName = TName;
            this.Template = null;
        }
        public TextTemplateObjectTip(string Name, string Text, ControlTemplate Template, object Ob, string ToolTip)
            : base(Name, Text, Ob, ToolTip)
        {
            this.TName = "";
            this.Template = Template;
        }

        public string TName { get; set; }
        public ControlTemplate Template { get; set; }

        /// <summary>
        /// FindResource throws if TName names no resource, so every entry's TName must exist in
        /// application resources.
        /// </summary>
        public static void BuildCollection(ObservableCollection<TextTemplateObjectTip> TTOTCollection, TextTemplateObjectTip[] TTOTList)
        {
            TTOTCollection.Clear();
            foreach (TextTemplateObjectTip TTOT in TTOTList)
                TTOTCollection.Add(new TextTemplateObjectTip(TTOT.Name, UILocalization.GetString(TTOT.Text),
                    (ControlTemplate)Globals.ThisApp.FindResource(TTOT.TName), TTOT.Ob, UILocalization.GetString(TTOT.ToolTip)));
        }
    }
}
