/*
 * Keeps int-keyed double values where SetValue stores only positive amounts and any missing key
 * reads as zero. SetValue is the checked write path: it compares old and new at 13 decimals, then
 * adds, updates or removes the entry. Readers get the live map, copies, key lists or a sum.
 * ReplaceDictionary swaps in a new map, so a map obtained earlier from GetDoubles stops tracking
 * this instance.
 */
using System.Collections.Generic;

namespace Bridelor
{
    public class PositiveDoubleDictionary
    {
        protected Dictionary<int, double> Doubles = new Dictionary<int, double>();
        
        public int ItemCount { get { return Doubles.Count; } }

        /// <summary>
        /// Returns the live map, so edits made through it skip SetValue's checks.
        /// </summary>
        public Dictionary<int, double> GetDoubles()
        {
            return Doubles;
        }
        public Dictionary<int, double> GetDoublesCopy()
        {
            Dictionary<int, double> copy = new Dictionary<int, double>();
            foreach(KeyValuePair<int, double> de in Doubles)
            {
                copy.Add(de.Key, de.Value);
            }
            return copy;
        }

        public List<int> GetKeys()
        {
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, double> de in Doubles)
            {
                keys.Add(de.Key);
            }
            return keys;
        }

        /// <summary>
        /// An absent key yields 0.00, in line with SetValue removing entries set to zero or below.
        /// </summary>
        public double GetValue(int Key)
        {
            return Doubles.ContainsKey(Key) ? Doubles[Key] : 0.00;
        }

        public double TotalValues
        {
            get
            {
                double total = 0;
                foreach(KeyValuePair<int, double> each in Doubles)
                {
                    total = total + each.Value;
                }
                return total;
            }
        }

        /// <summary>
        /// returns null if noop, otherwise the previous value of key
        /// </summary>
        public double? SetValue(int Key, double NewValue)
        {
            Utils.EnforceMinimumRef(ref NewValue, 0);
            // prev starts at 0, so an absent key compares like a stored zero; setting 0 on a
            // missing key returns null.
            double prev = 0;
            if (Doubles.ContainsKey(Key))
                prev = Doubles[Key];
            // Example: a stored 0.1+0.2 and a new 0.3 differ only past 13 decimals, so nothing
            // changes and null is returned.
            if (Utils.Round(NewValue,13) == Utils.Round(prev, 13))
                return null;
            if (Doubles.ContainsKey(Key))
            {
                if (NewValue <= 0)
                {
                    Doubles.Remove(Key);
                }
                else
                {
                    Doubles[Key] = NewValue;
                }
            }
            else
            {
                if (NewValue > 0)
                {
                    Doubles.Add(Key, NewValue);
                }
            }
            // For a key that was just added, this is 0.
            return prev;
        }

        public bool ContainsKey(int Key)
        {
            return Doubles.ContainsKey(Key);
        }

        public List<int> ClearAll()
        {
            List<int> rval = new List<int>();
            foreach (KeyValuePair<int, double> each in Doubles)
            {
                rval.Add(each.Key);
            }
            Doubles.Clear();
            return rval;
        }

        public SortedDictionary<int, double> CopyDictionary()
        {
            return new SortedDictionary<int, double>(Doubles);
        }
        public void ReplaceDictionary(SortedDictionary<int, double> Replacements)
        {
            // Copies the entries into a fresh Dictionary, so later changes to Replacements are not
            // seen; values are not checked to be positive.
            Doubles = new Dictionary<int, double>(Replacements);
        }
    }
}
