/*
 * Pairs an integer with a string and finds an entry's index by its integer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;
using GongSolutions.Wpf.DragDrop;


namespace Bridelor
{
    public class ValueAndString
    {
        public int Value { get; set; }
        public string String { get; set; }
        public ValueAndString(int Value, string String)
        {
            this.Value = Value;
            this.String = String;
        }

        /// <summary>
        /// Linear scan returning the first index whose Value matches, or -1; for an empty array
        /// GetUpperBound(0) is -1, so the loop never runs.
        /// </summary>
        public static int FindByValue(ValueAndString[] SearchArray, int FindValue)
        {
            for (int i = 0; i <= SearchArray.GetUpperBound(0); i++)
            {
                if (SearchArray[i].Value == FindValue)
                    return i;
            }
            return -1;
        }
    }
}
