/*
 * Represents one plate parsed from a tokenized line of the plate file. The number is stored
 * zero-based, and three read-only properties format it, its size and its ID for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Globalization;

namespace branefen
{
    public class Plate
    {
        /// <summary>
        /// The file's 1-based number minus one, so "1" in the file becomes 0.
        /// </summary>
        public int Number { get; set; }     //zero based
        public string Name { get; set; }
        public string ID { get; set; }
        public string Type { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }

        public string PlateNumber
        {
            get
            {
                // Converts back to 1-based for display: Number 0 gives "Plate 1:".
                return "Plate " + (Number + 1).ToString() + ":";
            }
        }
        public string PlateSize
        {
            get
            {
                // Two spaces before the parenthesis; Type "96 well" with 8 rows and 12 columns
                // gives "96 well  (8x12)".
                return Type + "  (" + Rows.ToString() + "x" + Cols.ToString() + ")";
            }
        }
        public string PlateID
        {
            get
            {
                // A blank barcode shows nothing rather than a bare "ID: " label.
                if ( ID.Length > 0 )
                    return "ID: " + ID;
                else
                    return "";
            }
        }

        public Plate(List<string> tokens)
        {
            //plate file format:
            //[Number]  1,Name,Barcode,Type,Flex plate rows,Flex plate columns,Y start [°],Y spacing [°],Z [°],Z start [°],,,,,,,,,,,
            if (tokens.Count() < 7)
            {
                throw new ApplicationException("Unrecognized plate definition");
            }

            int num;
            // Each numeric field is parsed with the shared parse culture. A failure throws with a
            // message naming the field, and no partial plate is returned.
            if (!int.TryParse(tokens[0], NumberStyles.Any, Globals.ParseCulture, out num))
            {
                throw new ApplicationException("Invalid plate number");
            }
            Number = num - 1;
            // Name, ID and Type are copied as given, without blank checks, unlike the fluid name.
            Name = tokens[1];
            ID = tokens[2];
            Type = tokens[3];
            if (!int.TryParse(tokens[4], NumberStyles.Any, Globals.ParseCulture, out num))
            {
                throw new ApplicationException("Invalid plate row quantity");
            }
            Rows = num;
            if (!int.TryParse(tokens[5], NumberStyles.Any, Globals.ParseCulture, out num))
            {
                throw new ApplicationException("Invalid plate column quantity");
            }
            Cols = num;
        }
    }
}
