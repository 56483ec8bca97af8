/*
 * Maps integer keys to doubles, reading missing keys as 0.0 and refusing to overwrite a stored
 * positive value.
 */
using System;
using System.Collections.Generic;

namespace branefen {
	public class SimpleDoubleDictionary {
		public Dictionary<int, double> Doubles = new Dictionary<int, double>();
		public int ItemCount { get { return Doubles.Count; } }
		public double GetValue(int Key) {
			if ( Doubles.ContainsKey(Key) ) {
				return (Doubles[Key]);
			}
			return 0.0;
		}
		public void SetValue(int Key, double NewValue) {
			if ( Doubles.ContainsKey(Key) ) {
				// Only a stored 0.0 or negative value may be replaced; e.g. key 5 holding 0.0
				// accepts 2.5, but key 5 holding 2.5 throws.
				if ( true
					&& (Doubles[Key] > 0.0)
					) {
					throw new ApplicationException("Duplicate data for the same plate, row, col");
				}
				Doubles[Key] = NewValue;
			}
			else {
				Doubles.Add(Key, NewValue);
			}
		}
		public bool ContainsKey(int Key) {
			return Doubles.ContainsKey(Key);
		}
	}
}
