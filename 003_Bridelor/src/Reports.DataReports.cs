using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Globalization;
using Humanizer;
using HPD;

namespace Bridelor
{
    public static partial class Reports
    {
        #region Generate the multi-part tabular detail sheet

        // Set up column widths for tabular report
        // Write the specified well dispense data to tabular report
        static void WriteTabularDetailSheet()
        {
            if( !NotPrintOrPDF)
                TopOfPage();

            BeginSection(UILocalization.GetString("S.Report.TabularDetailSheet"),1,-1,false,false, false);

            ColumnDefsBegin();

            // Column definitions must match, one for one and in order, the header cells written
            // below and the data cells written per row. Each NotPrintOrPDF condition here has a
            // twin in the header and in WriteDetailPlateRowCol, and they must change together.
            if( NotPrintOrPDF)
                ColumnDef(100);                     // Plate ID label always makes it bigger and uncentered

            ColumnDef(NARROW_COLUMN_WIDTH);                            // Plate
            // Six well columns on screen exports cover Well, Row, Col, OrigWell, OrigRow and
            // OrigCol. Print and PDF keep only Well and OrigWell.
            for( int i = 0; i<  (NotPrintOrPDF ? 6 : 2) ; i++)         // Well
                ColumnDef(70);

            if( NotPrintOrPDF)                      // Row and column are redundant on print or PDF
                ColumnDef(NARROW_COLUMN_WIDTH);

            ColumnDef(100);                         // Fluid name

            for( int i = 0; i < 2; i++)             // Cassette, Dispense Head Num
                ColumnDef(60);

            for( int i = 0; i < 2; i++)             // Time, Nominal Vol/Cell
                ColumnDef(100);

            if( NotPrintOrPDF)                      // Units on print or PDF are duplicated in main log column headers
                ColumnDef(60);                

            ColumnDef(100);                         // Dispensed volume
            
            if( NotPrintOrPDF)
                ColumnDef(60);                   

            ColumnDef(100);                         // Total well volume

            // The notes column exists only when dispense notes or metadata are included. The same
            // condition guards the header cell and every data row.
            if( IncludesDispenseNotes || IncludesMetaData)
                ColumnDef(100);                     // Notes column

            ColumnDefsEnd();

            TableBegin();
            RowBegin();

            if( NotPrintOrPDF)                      // Plate ID is user plate ID, why would you need this on print or PDF?
                StringRowCell( -1, UILocalization.GetString("S.Report.PlateID"), 10, false);

            StringRowCell( -1, UILocalization.GetString("S.Report.Plate"), 11, false);
            StringRowCell( -1, UILocalization.GetString(NotPrintOrPDF ? "S.Report.Well" : "S.Report.Well_print"), 11, true);

            if( NotPrintOrPDF)                      // Row and column are redundant on print or PDF
                StringRowCell( -1, UILocalization.GetString("S.Report.Row"), 11 , true);
            if( NotPrintOrPDF)
                StringRowCell( -1, UILocalization.GetString("S.Report.Col"), 11 , true);

            // When randomized, original well too
            StringRowCell( -1, UILocalization.GetString(NotPrintOrPDF ? "S.Report.OrigWell" : "S.Report.OrigWell_print"), 11, true);

            if( NotPrintOrPDF)
                StringRowCell( -1, UILocalization.GetString("S.Report.OrigRow"), 11, true);
            if( NotPrintOrPDF)
                StringRowCell( -1, UILocalization.GetString("S.Report.OrigCol"), 11, true);

            if( NotPrintOrPDF)                      // Dispense order is redundant on Print or PDF, fluid name shows dispense order in parentheses
                StringRowCell( -1, UILocalization.GetString("S.Report.Fluid"), 11, false);

            StringRowCell( -1, UILocalization.GetString("S.Report.FluidName"), 10, false);
            StringRowCell( -1, UILocalization.GetString("S.Cassette"), 11, false);
            StringRowCell( -1, UILocalization.GetString(NotPrintOrPDF ? "S.Report.DispenseHead" : "S.Report.DispenseHead_print"), 11, true);
            StringRowCell( -1, UILocalization.GetString("S.Report.TimeSheet"), 11, false);
            StringRowCell( -1, UILocalization.GetString(IncludesCounts ? "S.Report.DispensedConcOrCount" : "S.Report.DispensedConc"), 11, false);
            if( NotPrintOrPDF)                      // Units on print or PDF are duplicated in main log column headers
                StringRowCell( -1, UILocalization.GetString("S.Units"), 11, false);
            StringRowCell( -1, UILocalization.GetString("S.Report.DispensedVol"), 11, false);
            if( NotPrintOrPDF)                      // Units on print or PDF are duplicated in main log column headers
                StringRowCell( -1, UILocalization.GetString("S.Units"), 11, false);

            // In addition to dispensed volume, final well volume is needed to compute final concentration in the well
            StringRowCell(-1, UILocalization.GetString("S.Report.TotalWellVolume"), 11, false);

            if( IncludesDispenseNotes || IncludesMetaData)
                StringRowCell( -1, UILocalization.GetString("S.Notes"), 10, false);

            RowEnd();


            // Loop for each plate index
            for( int p = 0; p < PlateQty; p++)
            {
                if( PlateInfo[p].DontDispense)              // Skip plate that was not assigned a dispense rack
                    continue;

                WellPlate pType = PlateInfo[p].PlateType;

                // Loop for each row and column of the plate both major and minor order see if the well should be processed
                for (int r = 0; r < pType.Rows; r++)
                {
                    for (int c = 0; c < pType.Cols; c++)
                    {
                        // On a randomized plate the well object at this location is replaced by
                        // the well that was shuffled into it. The junk flag is read from that
                        // replacement, not from the grid slot.
                        Well w = Globals.CurrentPlates[p].Wells[r, c];
                        if( w.IsRandomized)
                            w = w.RandomizedWellAtThisLocation;
                        bool junkwell = w.JunkWell;

                        // get the plate row col code;
                        int PRC = Utils.MakePRC( p, r, c);

                        WellReportData wrd;

                        bool bWellDispensed = WellData.TryGetValue( PRC, out wrd);

                        // Write dispense data to worksheet for each well with dispense assigned
                        if( bWellDispensed && (wrd.Dispensed.Count > 0 || junkwell))
                        {
                            // Sort and combine the dispensed wells for this well
                            List<WellDispense> wdce = wrd.CopyAndCombineDispensed();

                            // Loop for each dispensed fluids details
                            foreach(WellDispense dispense in wdce)
                            {
                                RowBegin();
                                WriteDetailPlateRowCol( p, r, c, PRC);

                                Fluid curfluid = ReportFluidsByDispenseIdx[dispense.FluidDispenseIdx];
                                if( NotPrintOrPDF)                                          // Dispense order is redundant on Print or PDF
                                    NumberRowCell( -1, FluidTableIndexAsString(curfluid), CenterFluidStyleStart + curfluid.DispenseIdx, false);

                                StringRowCell( -1, curfluid.Name, LeftFluidStyleStart + curfluid.DispenseIdx, false);
                                
                                // The fluid was either by cassette or multiple cassettes, also the head are flagged as n/a (-1.)
                                if (dispense.CassetteIdx < 0 || dispense.HeadIdx < 0)
                                {
                                    // centered and empty space and multiple
                                    StringRowCell( -1, "", CenterFluidStyleStart + curfluid.DispenseIdx, false);
                                    StringRowCell( -1, UILocalization.GetString("S.Report.Multiple"), CenterFluidStyleStart + curfluid.DispenseIdx, false);
                                }
                                else
                                {
                                    // Indexes are zero-based internally and shown one-based.
                                    NumberRowCell( -1, dispense.CassetteIdx + 1, CenterFluidStyleStart + curfluid.DispenseIdx, false);
                                    NumberRowCell( -1, dispense.HeadIdx + 1, CenterFluidStyleStart +  curfluid.DispenseIdx, false);
                                }
                                DateTimeRowCell( -1, dispense.StartTime, DateTimeFormat.TimeWithFractionalSec, 2);
                                
                                // The concentration and unit columns must still be filled with
                                // blanks here. Otherwise the cells after them would shift left
                                // under the wrong headers.
                                if( curfluid.IsBackfillOrFake || !curfluid.ShowConcCount)       
                                {
                                    // Backfill and fake append don't use these columns, N/A in printed or PDF
                                    StringRowCell( -1, "", 1, false);
                                    // On print or PDF the unit column was never defined, so only
                                    // one blank is written to keep the columns aligned.
                                    if (NotPrintOrPDF)
                                        StringRowCell( -1, "", 1, false);
                                }
                                else
                                {
                                    Unit cUnit = Units.CurrentConcentrationOrCountUnit( curfluid);

                                    // For cell-based fluids, cells dispensed is stored but not concentration
                                    // Recover concentration using total cells dispensed divided by total volume dispensed
                                    // For concentration-based fluids, cells dispensed is volume, concentration dispensed is stored with the well
                                    // For (NIST) counted cells, report counts even if volume has short tips
                                    double cells_dispensed, cells_desired;
                                    string cc_str = "";
                                    if (curfluid.IsCountedCellClass)
                                    {
                                        cells_dispensed = dispense.CellsDispensed;
                                        cells_desired = dispense.CellsDesired;

                                        // Quality is totalled per fluid over the whole well, so
                                        // every dispense row of this fluid shows the same verdict.
                                        int quality = (int)wrd.TotalCellsQuality( curfluid.Idx);
                                        // A quality code above Ready flags a non-cell result,
                                        // except for short-tip and invalid-prime-tip aborts. Those
                                        // still report the count, so counted cells appear even
                                        // when the volume was short. Single-cell wells (desired ==
                                        // 1) are judged by the next branch instead.
                                        if (quality > (int)Pump.AbortTypes.Ready && quality != (int)Pump.AbortTypes.SHORTTIP && quality != (int)Pump.AbortTypes.INVALIDPRIMETIP && cells_desired != 1)
                                            cc_str =  junkwell ? "Junk well" : "Non cell";
                                        else if( cells_dispensed != cells_desired && cells_desired == 1)    // Dispensed cell count shouldn't differ for single cell wells
                                            cc_str =  junkwell ? "Junk well" : "Non-single cell";
                                        else if( cells_dispensed != cells_desired && cells_desired != 1)    // But just in case, report the actual count
                                            cc_str =  junkwell ? "Junk well" : cells_dispensed.ToString();
                                        else
                                            cc_str =  junkwell ? "Junk well" : cells_dispensed.ToString();

                                    }
                                    else
                                    {
                                        // Concentration is recovered over the final well volume,
                                        // which is the plate assay volume plus every fluid
                                        // dispensed into this well. For example, an assay volume
                                        // of 10 and dispenses of 2 and 3 give a divisor of 15.
                                        double TotalVolumeWithAssayVolume = PlateInfo[p].PlateAssayVolume + wdce.Sum( item => item.VolumeDispensed);
                                        cells_dispensed = Utils.Vol2ConcOrCount( dispense.VolumeDispensed, curfluid, TotalVolumeWithAssayVolume);
                                    }
                                    
                                    // Add units and special indicators only if this is a value not a text string reason
                                    if( cc_str == "")                                       // Why cannot have a value or unit
                                    {
                                        NumberRowCell( -1, Utils.Round( Units.FromDefaultUnits( cells_dispensed, cUnit), RED_BOLD_CENTER_HEADER), 1, true, cUnit.Name);
                                        if( NotPrintOrPDF)                                  // Units separate from value are redundant on Print or PDF
                                            StringRowCell( -1, cUnit.Name, 1, false);
                                    }
                                    else
                                    {
                                        // Only these three fixed reason strings are written as
                                        // text. Any other non-empty cc_str is a count and goes to
                                        // a number cell.
                                        if( cc_str == "Junk well" || cc_str == "Non cell" || cc_str == "Non-single cell")
                                            StringRowCell( -1, cc_str, 1, false);
                                        else
                                        NumberRowCell( -1, cc_str, 1, false);

                                        if( NotPrintOrPDF)
                                            StringRowCell( -1, "", 1, false);
                                    }
                                }

                                NumberRowCell( -1, Utils.Round( Units.FromDefaultUnits( dispense.VolumeDispensed, VolumeUnit), RED_BOLD_CENTER_HEADER), 1, true, VolumeUnit.Name);
                                if( NotPrintOrPDF)                                  // Units separate from value are redundant on Print or PDF
                                    StringRowCell( -1, VolumeUnit.Name, 1, false);

                                double TotalVolumeDispensed = wdce.Sum( item => item.VolumeDispensed);
                                double TotalVolumeInWellIncludingAssay = PlateInfo[p].PlateAssayVolume + TotalVolumeDispensed;

                                NumberRowCell( -1, Utils.Round( Units.FromDefaultUnits( TotalVolumeInWellIncludingAssay, VolumeUnit), RED_BOLD_CENTER_HEADER), 1, true, VolumeUnit.Name);

                                if( IncludesDispenseNotes || IncludesMetaData)
                                {
                                    string meta = "";
                                    // A dispense note replaces the junk marker rather than
                                    // appending to it. Metadata is then appended after a "; "
                                    // separator.
                                    if( junkwell)
                                        meta = "Junk well";

                                    // handle well based notes
                                    if( dispense.Note != DISPENSE_NOTE.None)
                                        meta = Note( dispense.Note);

                                    // and meta data
                                    string mdn = GetMetaDataNote( PRC, curfluid);

                                    if( mdn != null)
                                    {
                                        if( meta.Length > 0)
                                            meta += "; ";
                                        meta += mdn;
                                    }

                                    StringRowCell( -1, meta, 8, false);
                                }

                                RowEnd();
                            }

                        }

                        // They have asked to see all wells (even ones with no dispense)
                        else if( Globals.ReportAllWellsInTabDetail)
                        {
                            RowBegin();
                            WriteDetailPlateRowCol( p, r, c, PRC);
                            RowEnd();
                        }

                    }	// for c
                } // for r

            } // for p

            TableEnd();
            EndSection();
        }

        // Write the same plate and well code fields for both regular logs and pass-fail logs
        static void WriteDetailPlateRowCol( int p, int r, int c, int PRC)
        {
            if( NotPrintOrPDF)
                StringRowCell( -1, PlateInfo[p].ID, -1, false);

            NumberRowCell( -1, p + 1, 1, false);
            
            StringRowCell( -1, Utils.WellCoord( r, c, WellCoordFormatting.ROW_COLUMN_SEPARATED), 1, false);
            
            if( NotPrintOrPDF)
            {
                NumberRowCell( -1, r + 1, 1, false); 
                NumberRowCell( -1, c + 1, 1, false);
            }

                        
            // Now if randomized protocol, write the unshuffled well as well
            FindOriginalRowCol( PRC, out int randomized_r, out int randomized_c);

            StringRowCell( -1, Utils.WellCoord( randomized_r, randomized_c, WellCoordFormatting.ROW_COLUMN_SEPARATED), 1, false);

            if( NotPrintOrPDF)
            {
                NumberRowCell( -1, randomized_r + 1, 1, false);
                NumberRowCell( -1, randomized_c + 1, 1, false);
            }

        }

        #endregion

        #region Helper functions for reports

        /// <summary>
        /// Returns true when a randomization mapping exists for this PRC. Otherwise it returns
        /// false and gives back the row and column packed in the PRC itself.
        /// </summary>
        static bool FindOriginalRowCol( int PRC, out int Row, out int Col)
        {
            if( OriginalRC.TryGetValue( PRC, out int RC))
            {
                Utils.SplitRC(RC, out Row, out Col);
                return true;
            }
            else
            {
                Utils.SplitPRC( PRC, out _, out Row, out Col);
                return false;
            }
        }
        
        // Return all metadata associated with the whole well
        static List<Meta> GetWellMetaData( int PRC)
        {
            List<Meta> l = new List<Meta>();

            if( MetaIDs.TryGetValue( PRC, out List<int> ids))
            {
                // A key present with a null list counts the same as an absent key, and gives an
                // empty result.
                if(ids != null)   // uninitialized or not there
                {
                    foreach( int id in ids)
                    {
                        if( MetaData.TryGetValue( id, out Meta data))
                            l.Add( data);
                    }
                }
            }

            return l;
        }

        // Return all metadata associated with a fluid, cached or protocol
        static List<Meta> GetFluidMetaData( Fluid f)
		{
            List<Meta> l = new List<Meta>();

            // The true argument is passed through unchanged to choose which id set is returned. A
            // null result yields an empty list.
            List<int> ids = f.GetMetaDataIDs( true);

            if( ids != null)
                foreach( int id in ids)
                {
                   if( MetaData.TryGetValue( id, out Meta data))
                       l.Add( data);
                }

            return l;
		}
       
        #endregion

        #region Write XML Report

        static void WriteDataReport( XmlWriter writer)
        {
            // WriteDataReport_start opens an enclosing element that the second-to-last
            // WriteEndElement closes. The start and end calls must stay balanced.
            WriteDataReport_start( writer);     // everything except:
            
            // Identify backfill order here
            if( BackfillFluids.Count > 0)
                writer.WriteElementString( "DispenseOrder", BackfillOrder.ToString());

            if( ShakePerWell)
                writer.WriteElementString( "ShakeWellThresholdNl", ShakeThreshold.ToString(CultureInfo.InvariantCulture));

            if( ShakePerFluid)
                writer.WriteElementString( "ShakeEachDispenseSec", ShakeDuration.ToString(CultureInfo.InvariantCulture));

            // Descriptions while we have them
            WriteDataReport_notes_and_fluids( writer);
            
            // Data specific to each plate
            writer.WriteStartElement( "Plates");
            // Plate descriptions loop over PlateInfo.Count, while the Dispensed section loops over
            // PlateQty. Skipped plates still get a Dispensed Plate element, but it has no wells.
            for( int p = 0; p < PlateInfo.Count; p++)
                PlateInfo[ p].WriteToXML( writer, p);
            writer.WriteEndElement();

            WriteDataReport_cassettes_and_heads( writer);

            // Dispensed wells
            writer.WriteStartElement( "Dispensed");
            writer.WriteAttributeString( "VolumeUnit", VolumeUnit.Name);

            // Loop for each plate index
            for( int p = 0; p < PlateQty; p++)
            {
                writer.WriteStartElement( "Plate");
                writer.WriteAttributeString( "Index", p.ToString(CultureInfo.InvariantCulture));

                for (int r = 0; r < PlateInfo[p].Rows; r++)
                    for( int c = 0; c < PlateInfo[p].Cols; c++) 
                    {
                        int PRC = Utils.MakePRC(p, r, c);

                        // Write dispense data to XML file for each well with dispense assigned
                        if(WellData.TryGetValue( PRC, out WellReportData wrd))
                        {
                            if ( wrd.Dispensed.Count > 0)
                            {
                                writer.WriteStartElement( "Well");
                                writer.WriteAttributeString( "R", r.ToString(CultureInfo.InvariantCulture));
                                writer.WriteAttributeString( "C", c.ToString(CultureInfo.InvariantCulture));

                                // For randomized wells include the original row and column
                                FindOriginalRowCol( PRC, out int randomized_r, out int randomized_c);

                                // OrigR and OrigC are written only when the well actually moved,
                                // so readers must default them to R and C.
                                if( r != randomized_r || c != randomized_c)
                                {
                                    writer.WriteAttributeString( "OrigR", randomized_r.ToString(CultureInfo.InvariantCulture));
                                    writer.WriteAttributeString( "OrigC", randomized_c.ToString(CultureInfo.InvariantCulture));
                                }

                                // Sort and combine the dispensed wells for this location
                                List<WellDispense> wdce = wrd.CopyAndCombineDispensed();

                                // Loop for each dispensed fluids details
                                foreach(WellDispense dispense in wdce)
                                {
                                    writer.WriteStartElement( "Fluid");
                                    writer.WriteAttributeString( "Index", dispense.FluidDispenseIdx.ToString(CultureInfo.InvariantCulture));
                                    writer.WriteAttributeString( "TotalVolume", Utils.Round( Units.FromDefaultUnits( dispense.VolumeDispensed, VolumeUnit), RED_BOLD_CENTER_HEADER).ToString(CultureInfo.InvariantCulture));
                                
                                    // Each combined Fluid element lists its uncombined dispenses
                                    // from wrd.Dispensed as Detail children. TotalVolume should
                                    // equal the sum of those Volume attributes, give or take
                                    // rounding.
                                    foreach( WellDispense details in wrd.Dispensed)
                                        if( details.FluidDispenseIdx == dispense.FluidDispenseIdx)
                                        {
                                            writer.WriteStartElement( "Detail");
                                            writer.WriteAttributeString( "Time", Utils.FormatXMLDateAndTime( details.StartTime, true));
                                            // The XML keeps zero-based, raw indexes, including -1,
                                            // unlike the one-based tabular sheet.
                                            writer.WriteAttributeString( "Cassette", details.CassetteIdx.ToString(CultureInfo.InvariantCulture));
                                            writer.WriteAttributeString( "Head", details.HeadIdx.ToString(CultureInfo.InvariantCulture));
                                            writer.WriteAttributeString( "Volume", Utils.Round( Units.FromDefaultUnits( details.VolumeDispensed, VolumeUnit), RED_BOLD_CENTER_HEADER).ToString(CultureInfo.InvariantCulture));

                                            if( details.Note != DISPENSE_NOTE.None)
                                                writer.WriteAttributeString("Notes", Note( details.Note));

                                            writer.WriteEndElement();
                                        }

                                    writer.WriteEndElement();
                                }

                                writer.WriteEndElement();
                            }
                        }
                    }	// for r & c

                writer.WriteEndElement();
            }	// for p

            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
        #endregion

        #region Write QuantStudio PCR Report


        static bool HasPCRMetaData
        {
            get
            {
                foreach ( KeyValuePair<int, Meta> KVP in MetaData)
                    if( KVP.Value is MetaPCR)
                        return true;
                    
                return false;
            }
        }

        /// <summary>
        /// Returns a single downgrade code. When several issues occur, the first one in order wins:
        /// duplicate reporters, then multiple samples, then no sample in a standard, then no
        /// target.
        /// </summary>
        static Errors WriteQuantStudioReport( int pidx)
        {
            // Returned downgrade to indicate which of these issues will result in data quality warnings in the report
            bool pcrerr_duplicate_reporter = false;
            bool pcrerr_multiple_samples = false;
            bool pcrerr_no_target = false;
            bool pcrerr_no_sample_in_std = false;

            // Do not write QuantStudio report for custom dye sets. Only standard dyes are supported.
            if( !PCR.SupportQuant)
                return Errors.NO_ERROR;

            swriter.WriteLine("* " + System.IO.Path.GetFileNameWithoutExtension( ProtocolPath) + " - Plate " + (pidx + 1));
            swriter.WriteLine("* " + UILocalization.GetString( (Simulated ? "S.Report.Simulated" : "S.Report.Started")) + " " + Utils.FormatGeekDateAndTime(StartTime));

            // Column definition for PCR report
            ColumnDefsBegin();

            // Eleven column definitions are declared while thirteen header cells follow. Cells are
            // placed by explicit column index from the task column onward.
            for( int w = 0; w < 11; w++)
                ColumnDef(1);

            ColumnDefsEnd();

            // Header consistent 
            RowBegin();
            StringRowCell( -1, "[Sample Setup]", -1, false);
            RowEnd();
            RowBegin();

            StringRowCell( -1, "Well", -1, false);
            StringRowCell( -1, "Well Position", -1, false);
            StringRowCell( -1, "Task", -1, false);
            StringRowCell( -1, "Sample Name", -1, false);
            StringRowCell( -1, "Sample Color", -1, false);
            StringRowCell( -1, "Biogroup Name", -1, false);
            StringRowCell( -1, "Biogroup Color", -1, false);
            StringRowCell( -1, "Target Name", -1, false);
            StringRowCell( -1, "Target Color", -1, false);
            StringRowCell( -1, "Reporter", -1, false);
            StringRowCell( -1, "Quencher", -1, false);
            StringRowCell( -1, "Quantity", -1, false);
            StringRowCell( -1, "Comments", -1, false);
            
            RowEnd();

            // Traverse plate in order:  finding wells 1:1 with dispense wells containing PCR fluids

            ReportPlateInfo pi = PlateInfo[pidx];

            int Rows = pi.PlateType.Rows;
            int Cols = pi.PlateType.Cols;

            // Well numbers run 1-based in row-major order over every well, including empty ones. A
            // well with several targets repeats the same number on each of its rows.
            int wellnum = 1;

            // Loop for each row and column of the plate both major and minor order see if the well should be processed
            for ( int r_ = 0; r_ < Rows; r_++)
                for ( int c = 0; c < Cols; c++)
                {
                    int PRC = Utils.MakePRC(pidx, r_, c);

                    // Get meta data by well involving zero, one or more targets including experimental and standard
                    
                    WellMetaDataInfo wmdi = ProcessPCRMetaData(PRC);

                    if( wmdi.duplicate_reporter)
                        pcrerr_duplicate_reporter = true;

                    if( wmdi.multiple_samples)
                        pcrerr_multiple_samples = true;

                    if( wmdi.no_target)
                        pcrerr_no_target = true;

                    if( wmdi.no_sample_in_std)
                        pcrerr_no_sample_in_std = true;

                    // Take all the data structures and place them in the file as necessary

                    int num_rows = wmdi.targets.Count;  // one row per target

                    // A well with no targets still gets exactly one row, so numbering and position
                    // stay continuous.
                    if( num_rows < 1)                   // no targets, just write one row, empty
                        num_rows = 1;

                    for( int row = 0; row < num_rows; row++)
                    {
                        RowBegin();

                        // Column A Well
                        NumberRowCell( -1, wellnum, -1, false);

                        // Column B Well position
                        StringRowCell( -1, Utils.WellCoord( r_, c, WellCoordFormatting.TEXT_A1), -1, false);

                        // Column C PCR Task
                        if( wmdi.pcr_task != PCRTasks.Undefined)
                            StringRowCell( 2, Quant.TaskExportString( wmdi.pcr_task), -1, false);

                        // Column D Sample, Column E Sample Color
                        if( wmdi.sample != null)
                        {
                            StringRowCell( 3, wmdi.sample, -1, false);
                            StringRowCell( 4, Quant.ColorString( wmdi.sample_color), -1, false);
                        }

                        // Column F Biogroup, Column G Biogroup Color
                        if( wmdi.biogroup != null)
                        {
                            StringRowCell( 5, wmdi.biogroup, -1, false);
                            // The biogroup colour reuses the sample colour.
                            StringRowCell( 6, Quant.ColorString( wmdi.sample_color), -1, false);
                        }


                        if( row < wmdi.targets.Count)
                        {
                            // Column H Target, Column I Target Color, Column J Target Reporter, Column K Target Quencher
                            StringRowCell( 7, wmdi.targets[row], -1, false);
                            StringRowCell( 8, Quant.ColorString( wmdi.target_colors[row]), -1, false);
                            // A NONE reporter is exported as OTHER, so the reporter column is
                            // never left blank for a target.
                            StringRowCell( 9, Quant.ReporterExportString( wmdi.reporters[row] == PCRReporters.Undefined ? PCRReporters.OTHER : wmdi.reporters[row]), -1, false);

                            if( wmdi.quenchers[row] != PCRQuenchers.Undefined)
                                StringRowCell( 10, Quant.QuencherString( wmdi.quenchers[row]), -1, false);

                            // Column L Quantity
                            if( wmdi.pcr_task == PCRTasks.Standard)
                                NumberRowCell( 11, wmdi.sample_qty, -1, true);
                        }

                        // Column M PCR wells review code and notes
                        StringRowCell( 12, wmdi.comment ?? "", -1, false);
                        
                        RowEnd();
                    }

                    wellnum++;
                }

            Errors downgrade = Errors.NO_ERROR;

            if( pcrerr_duplicate_reporter)
                downgrade = Errors.DuplicateReporters;

            else if( pcrerr_multiple_samples)
                downgrade = Errors.MultipleSamples;
                
            else if( pcrerr_no_sample_in_std)
                downgrade = Errors.NoSampleInStd;

            else if( pcrerr_no_target)
                downgrade = Errors.NoTarget;

            return downgrade;
        }

        // Combined PCR meta data from well and contributing fluids into simple string and review strings
        static WellMetaDataInfo ProcessPCRMetaData( int PRC)
        {
            WellMetaDataInfo wmdi = new WellMetaDataInfo();

            List<PCRReporters> reps = new List<PCRReporters>(); // note previous targets to detect duplicates

            (PCRTasks tasks, MetaPCRGroup welldata) = PCR.ExtractWellMetaData( GetWellMetaData( PRC));

            // The well's own metadata decides the task. Fluids are scanned only after a well is
            // proven to be Unknown, Standard or NTC, and Undefined returns early without warnings.
            switch( tasks)
            {
            // Unknown samples are extracted from well meta data:  Covers experimental samples and NIST-style samples
            case PCRTasks.Unknown:           
                wmdi.pcr_task = PCRTasks.Unknown;
                if( welldata != null)
                    wmdi.pcr_comment = UILocalization.GetStringWithParameter( "S.PCR.GroupLabel", welldata.Group + 1);     // Natural counting instead of UI layout counting
                else
                    wmdi.pcr_comment = UILocalization.GetString( "S.PCR.Unknown");
                break;

            // Standard samples are extracted from well meta data stating the sample should contain a standard
            case PCRTasks.Standard:
                wmdi.pcr_task = PCRTasks.Standard;
                wmdi.pcr_comment = UILocalization.GetString( "S.PCR.Standard");
                break;

            // NTC samples are extracted from well meta stating the sample should contain only water or solvent and assay volume
            case PCRTasks.NTC:
                wmdi.pcr_task = PCRTasks.NTC;
                wmdi.pcr_comment = UILocalization.GetString( "S.PCR.NTC");
                break;
            
            case PCRTasks.Undefined:         // This is the natural state for non-PCR fluid wells, so no need to alert of a PCR problem
                return wmdi;
            }

            // Now that the sample has something that proves it to be a standard, unknown or NTC, just scan fluids for meta data and add to the well for report

            // Examine every dispensed fluids meta data, the well may contain many targets and the fluids that map to them may have varied distributions
            foreach ( Fluid f in ReportFluidsByListOrder)
            {
                // This lookup does not depend on the fluid. A well with no report data adds no
                // targets, and so ends up flagged as no-target.
                if( !WellData.TryGetValue( PRC, out WellReportData wrd))
                    continue;

                // No-dispense fluids count toward the volume only when the global option is set
                // and the fluid itself is a no-dispense fluid.
                bool inc_no_dispense_fluids = Globals.ReportInclNoDispense ? f.NoDispense : false;

                double vol = wrd.TotalVolumeDispensed( f.DispenseIdx, inc_no_dispense_fluids, false);

                // Fluids with zero or negative volume in this well are ignored, so unused protocol
                // fluids do not become targets.
                if( vol <= 0.0)             // Don't flood the well with every first time fluid type or flood the string with lots of empty tags
                    continue;

                (PCRActors actor, MetaPCRFluid fluidata) = PCR.ExtractFluidMetaData( GetFluidMetaData( f));

                if( actor == PCRActors.Undefined)
                    continue;

                // Convert the volume into the volume unit, or the concentration or the counts
                if( f.IsDispensedByVolume)
                    vol = Utils.Round( Units.FromDefaultUnits( vol, VolumeUnit), RED_BOLD_CENTER_HEADER);
                else
                {
                    vol = Utils.Vol2ConcOrCount(vol, f, wrd.TotalVolumeIncludingAssay);
                    vol = Utils.Round( Units.FromDefaultUnits( vol, Units.CurrentConcentrationOrCountUnit( f)), RED_BOLD_CENTER_HEADER);
                }

                // Sample and other non-primer actors add no target. Only the first sample is kept,
                // and any later one only sets the multiple-samples flag.
                if( actor != PCRActors.Primer)
                {
                    if( actor == PCRActors.Sample)
                    {
                        if( wmdi.sample != null)
                            wmdi.multiple_samples = true;
                        else
                        {
                            wmdi.sample = f.Name;
                            wmdi.sample_color = f.Color;

                            // For a standard, the first sample's converted amount becomes the
                            // quantity. If that amount is zero or less, it later triggers the
                            // no-sample-in-standard warning.
                            if( wmdi.pcr_task == PCRTasks.Standard)
                                wmdi.sample_qty = vol;

                            if( !string.IsNullOrWhiteSpace( fluidata.Biogroup))
                                wmdi.biogroup = fluidata.Biogroup;
                        }
                    }
                    continue;
                }

                // The targets, target_colors, reporters and quenchers lists are kept parallel by
                // index. The export reads them by the same row number.
                wmdi.targets.Add( f.Name);
                wmdi.target_colors.Add( f.Color);
                wmdi.reporters.Add( fluidata.Reporter);
                wmdi.quenchers.Add( fluidata.Quencher);

                // Duplicates are detected on the effective reporter, while the raw reporter is
                // what gets stored. Two targets can therefore differ in the stored value yet still
                // collide.
                PCRReporters reporter = fluidata.EffectiveReporter;
                if( reps.Contains( reporter))   // already in this well so don't add
                    wmdi.duplicate_reporter = true;
                else
                    reps.Add( reporter);
            }

            if( wmdi.duplicate_reporter)       // Report warning
                wmdi.comment = wmdi.comment + (wmdi.comment == null ? "" : "; ") + UILocalization.GetString( "S.PCR.ShortError.DuplicateReporters");
            
            if( wmdi.multiple_samples)         // Report warning
                wmdi.comment = wmdi.comment + (wmdi.comment == null ? "" : "; ") + UILocalization.GetString( "S.PCR.ShortError.MultipleSamples");

            if( wmdi.targets.Count < 1)        // Report warning
            {   
                wmdi.no_target = true;
                wmdi.comment = wmdi.comment + (wmdi.comment == null ? "" : "; ") + UILocalization.GetString( "S.PCR.ShortError.NoTarget");
            }

            if( wmdi.pcr_task == PCRTasks.Standard && wmdi.sample_qty <= 0.0)
            {
                wmdi.no_sample_in_std = true;
                wmdi.comment = wmdi.comment + (wmdi.comment == null ? "" : "; ") + UILocalization.GetString( "S.PCR.ShortError.NoSampleInStd");
            }

            return wmdi;
        }

        // Note PCR metadata only appears once per well/fluid dispense, but the tabular report covers each fluid and well
        // Really the meta data for PCR wells isn't about a fluid but about a well so we rebuild
        // the concept for the purposes of building this log. Use cached details when possible.
        static string GetMetaDataNote(int PRC, Fluid unused)
        {
            WellMetaDataInfo wmdi;

            // This is a single-entry cache keyed on the last PRC. It is valid only while the
            // report data stays unchanged between calls, and the tabular loop visits each well's
            // rows consecutively.
            if( last_PRC == PRC)
                wmdi = last_wmdi;
            else
            {
                last_PRC = PRC;
                wmdi = last_wmdi = ProcessPCRMetaData( PRC);
            }

            return wmdi.pcr_comment;
        }

        static bool IsPrintOrPDF
        {
            // Print and PDF share the compact layout. Every other report type gets the expanded
            // columns.
            get => RType == ReportTypes.PRINT || RType == ReportTypes.PDF;
        }

        static bool NotPrintOrPDF
        {
            get => !IsPrintOrPDF;
        }
        #endregion

        #region External Access

        // To support the new dialog box and its CSV data file report
        public static List<ReportInfo> GetReportList()
        {
            return ReportList;
        }

        // To support the new dialog box and its CSV data file report
        public static string GetStartLabel()
        {
            return UILocalization.GetString( Simulated ? "S.Report.Simulation" : "S.Report.Dispensing");
        }

        public static string GetEndLabel()
        {
            return UILocalization.GetString( RunWasAborted ? "S.Report.Aborted" : "S.Report.Completed");
        }

        public static string GetStartTime()
        {
            // The times use the current culture's default DateTime format.
            return StartTime.ToString();
        }

        public static string GetEndTime()
        {
            return EndTime.ToString();
        }

        public static string GetRunTime()
        {
            // Humanize turns the elapsed TimeSpan into words; it is not a clock format.
            return (EndTime - StartTime).Humanize();
        }

        public static Dictionary<int, CassetteReportData > GetCassettes()
        {
            return CassetteData;
        }

        public static string GetNotes()
        {
            return Notes;
        }

        // UsedFluid is a simple POD class for the simplified task of collecting heads and fluids before display - no calculations
        public static List<UsedFluid> GetUsedFluids()
        {
            List<UsedFluid> list = new List<UsedFluid>();

            foreach( Fluid f in ReportFluidsByListOrder)
            {
                // Fluids with no per-dispense data are left out of the list entirely.
                if( FluidDataByDispenseIdx[f.DispenseIdx] != null)
                {
                    int heads = 0;
                    double loaded = 0.0;
                    double dispensed = 0.0;

                    // Each entry in Loaded is counted as one head. Its loaded and dispensed
                    // volumes are summed across heads.
                    foreach( KeyValuePair<int, HeadData> fhd in FluidDataByDispenseIdx[f.DispenseIdx].Loaded)
                    {
                        heads++;
                        loaded += fhd.Value.VolumeLoaded;
                        dispensed += fhd.Value.VolumeDispensed;
                    }

                    UsedFluid used = new UsedFluid();

                    used.f = f;
                    bool usedD4 = FluidDataByDispenseIdx[f.DispenseIdx].UsedD4;
                    // Fluids that used D4 are formatted with the very-large fill-volume formatter.
                    // Both the loaded and dispensed strings then get the large volume unit
                    // appended.
                    used.loaded = usedD4 ? Utils.Vol2VeryLgFillVolString( loaded, false, false) : Utils.Vol2LgVolString( loaded, false);
                    used.loaded += " " + Units.LargeVolumeUnit.Name;

                    used.dispensed = usedD4 ? Utils.Vol2VeryLgFillVolString( dispensed, false, false) : Utils.Vol2LgVolString( dispensed, false);
                    used.dispensed += " " + Units.LargeVolumeUnit.Name;

                    used.heads = heads;
                    list.Add( used);
                }
            }
            return list;
        }

        #endregion

        #region New Reporting using HeadVolumeReports by head instance data list

        public static bool IsValid
        {
            get; set;
        }

        public static bool AutoReportsWritten
        {
            get;
            private set;
        }

        public static DateTime StartTime
        {
            get;
            private set;
        }

        public static string StartLabel
        {
            get;
            private set;
        }

        public static DateTime EndTime
        {
            get;
            private set;
        }

        public static string EndLabel
        {
            get;
            private set;
        }

        public static bool RunWasAborted
        {
            get;
            private set;
        }

        private static bool IncludesCells
        {
            get
            {
                return IncludesBulkCells || IncludesCountedCells;
            }
        }

        public static bool IncludesMetaData
        {
            get
            {
                return MetaData.Count > 0;
            }
        }

        public static int GetCellsDesired( int plate, int row, int column, int fluid_idx)
        {
            WellReportData wrd = GetWRD( plate, row, column);
            // Totals are truncated to int, not rounded.
            return (int)wrd.TotalCellsDesired( fluid_idx);
        }

        public static int GetCellsDispensed( int plate, int row, int column, int fluid_idx)
        {
            WellReportData wrd = GetWRD( plate, row, column);
            return (int)wrd.TotalCellsDispensed( fluid_idx);
        }

        public static int GetTotalPeaks( int plate, int row, int column, int fluid_idx)
        {
            WellReportData wrd = GetWRD( plate, row, column);
            return wrd.TotalPeaks( fluid_idx);
        }

        // These reports return the state of the fluid arrays and the well data dictionaries from the dispensing operation without being recomputed
        public static double GetFluidVolumeDesired( int plate, int row, int column, int fluid_idx)
        {
            WellReportData wrd = GetWRD( plate, row, column);
            return wrd.TotalVolumeDesired( fluid_idx);
        }

        public static double GetFluidVolumeDispensed( int plate, int row, int column, int fluid_idx)
        {
            WellReportData wrd = GetWRD( plate, row, column);
            return wrd.TotalVolumeDispensed( fluid_idx, false, false);
        }

        public static void GetReportData()
        {
            foreach( Fluid f in Globals.CurrentProtocol.Fluids)
            {
                foreach( KeyValuePair<long, WellReportData> KVP in WellData)
                {
                    int di = f.DispenseIdx;
                    // The split results are discarded, so this loop produces no output.
                    Utils.SplitPRC( (int)KVP.Key, out _, out _, out _);
                }
            }
        }
        #endregion
    }
}
