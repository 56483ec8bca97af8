/*
 * Two small data types. Feature is one named on/off flag searched in the shared Globals feature
 * list, and KeyValue is a string key paired with an integer code, stored in lookup arrays.
 */
using Microsoft.Win32;
using System.Windows.Controls;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;

namespace Bridelor
{
    public class Feature
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }

        public Feature(string name, string description, bool enabled)
        {
            Name = name;
            Description = description;
            Enabled = enabled;
        }

        /// <summary>
        /// Returns the first feature with exactly that name, or null when there is none.
        /// </summary>
        public static Feature FindFeature(string FindName)
        {
            return Globals.Properties.Features.Find(f => f.Name == FindName);
        }
    }

    public class KeyValue
    {
        public string StringKey { get; set; }
        public int Value { get; set; }

        public KeyValue(string StringKey, int Value)
        {
            this.StringKey = StringKey;
            this.Value = Value;
        }

        /// <summary>
        /// Scans linearly and returns the first index whose Value matches, or -1 when none does; a
        /// null array throws at GetUpperBound.
        /// </summary>
        public static int FindByValue(KeyValue[] SearchArray, int FindValue)
        {
            for (int index = 0; index <= SearchArray.GetUpperBound(0); index++)
            {
                if (SearchArray[index].Value == FindValue)
                {
                    return index;
                }
            }
            return -1;
        }
    }
}
