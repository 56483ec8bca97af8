/*
 * Holds a FluidGroupType, a Name and a Desc as plain settable properties, which the constructor
 * fills in together and callers may later change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Bridelor
{
    public class FluidGroup
    {
        public FluidGroupType GroupType
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public string Desc
        {
            get;
            set;
        }
        /// <summary>
        /// Stores each argument exactly as given, so a null Name or Desc stays null.
        /// </summary>
        public FluidGroup(FluidGroupType GroupType, string Name, string Desc)
        {
            this.GroupType = GroupType;
            this.Name = Name;
            this.Desc = Desc;
        }
    }
}
