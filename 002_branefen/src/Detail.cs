/*
 * Holds what was dispensed into one well, keyed by fluid number. Each call to SaveFluid parses one
 * tokenized record and stores that fluid's concentration and volume in the two dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Documents;
using System.Xml.XPath;
using System.Globalization;

namespace branefen
{
    public class Detail
    {
        /// <summary>
        /// Row and Col, and NRRow and NRCol, are stored as given by the caller.
        /// </summary>
        public int Row;
        public int Col;
        public int NRRow;
        public int NRCol;
        public Object Result;
        public SimpleDoubleDictionary FluidConc = new SimpleDoubleDictionary();
        public SimpleDoubleDictionary FluidVol = new SimpleDoubleDictionary();

        public Detail(int Plate, int Row, int Col, int NRRow, int NRCol)
        {
            this.Row = Row;
            this.Col = Col;
            this.NRRow = NRRow;
            this.NRCol = NRCol;
        }
        /// <summary>
        /// Tokens must hold at least 16 entries, because index 15 is read; a shorter list makes the
        /// indexer throw before any value is stored.
        /// </summary>
        public void SaveFluid(List<string> Tokens)
        {
            int fluidNumber;
            // Stays 0 when the fluid has no concentration, so a 0 is still stored in FluidConc for
            // that fluid.
            double dVal = 0F;
            if (!int.TryParse(Tokens[8], NumberStyles.Any, Globals.ParseCulture, out fluidNumber))
            {
                throw new ApplicationException("Invalid fluid number");
            }
            if (Globals.HasConc(fluidNumber))
            {
                if (!double.TryParse(Tokens[13], NumberStyles.Any, Globals.ParseCulture, out dVal))
                {
                    throw new ApplicationException("Invalid dispensed concentration");
                }
            }
            double vol;
            if (!double.TryParse(Tokens[15], NumberStyles.Any, Globals.ParseCulture, out vol))
            {
                throw new ApplicationException("Invalid dispensed volume");
            }
            // Both values are stored only after all parses succeed. For example, tokens[8] "3" and
            // tokens[15] "2.5" store 2.5 under fluid 3 in FluidVol.
            FluidConc.SetValue(fluidNumber, dVal);
            FluidVol.SetValue(fluidNumber, vol);
        }
    }
}
