/*
 * Builds one fluid definition from a tokenized line of the fluid type file. It checks the number
 * and name, then takes the concentration flag, the volume-mode flag and the backfill flag from
 * fixed token positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Globalization;
using System.Xml.XPath;

namespace branefen
{
    public class Fluid
    {
        public int Number;
        public string Name;
        public bool HasConc = true;
        public bool ByVol;
        public string ConcWellUnits;
        public string VolWellUnits;
        public bool IsBackfill;

        public Fluid(List<string> tokens)
        {
            //fluid type file format:
            //[Number]   1,Name,Soln Conc,Vol ctrl mode,Disp conc, , , , , ,Grade: ,Density:    1.00 g/ml
            if (tokens.Count() < 10)
            {
                throw new ApplicationException("Unrecognized fluid definition");
            }
            bool HasFluidUnits = tokens.Count() > 10;
            bool HasDilPara = tokens.Count() > 11;

            if (!int.TryParse(tokens[0], NumberStyles.Any, Globals.ParseCulture, out Number))
            {
                throw new ApplicationException("Invalid fluid number");
            }
            Name = tokens[1];
            if (string.IsNullOrWhiteSpace(Name))
            {
                throw new ApplicationException("Fluid name is empty");
            }

            // Offset walks the columns: it starts at 2, becomes 4, then 5 when units exist, then
            // 7, then 8. ByVol is read only when HasDilPara is set, and that implies units exist,
            // so it always comes from tokens[8].
            int offset = 2;
            // A blank solution-concentration column means the fluid has no concentration.
            HasConc = !string.IsNullOrWhiteSpace(tokens[offset]);
            offset += 2;
            if (HasFluidUnits)
            {
                offset += 1;
            }
            offset += 2;
            offset += 1;
            if (HasDilPara)
            {
                ByVol = !string.IsNullOrWhiteSpace(tokens[offset++]);
            }
            // A case-insensitive match, so a name ending in "Normalization" also marks the fluid
            // as backfill.
            if (Name.EndsWith("normalization", StringComparison.InvariantCultureIgnoreCase))
            {
                IsBackfill = true;
            }
        }
    }
}
