using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Bridelor {
	public partial class Well : PropertyChangedBase {
		/// <summary>
		/// Parser for the sub-element of a fluid in a well, part of parsing the string doesn't include the well location (idx), that's checked earlier
		/// </summary>
		public void ParseWellFluid(XPathNavigator nav) {
			try {
				switch (nav.Name.ToLowerInvariant()) {
				case "id":
					ParseFluidID = nav.ValueAsInt;
					// The id element has to come before its fluid value; an unknown or duplicate
					// id sets ParseFluidID to -1, so the value that follows is skipped.
					if (ParentPlate.ParentProtocol.FluidExists(ParseFluidID) && !Fluids.HasFluid(ParseFluidID)) break;     // Keep going if this fluid exists and isn't a duplicate, everything is good
					ParseFluidID = -1;      // Fluid doesn't exist or duplicates or something, skip fluid value
					break;

				case "fluid":
					double NewValue = nav.ValueAsDouble;
					if (ParseFluidID >= 0) {
						Fluid f = ParentPlate.ParentProtocol.FindFluid(ParseFluidID);
						// The fluid's stored value is replaced and the well is recalculated at
						// once while parsing.
						Fluids.SetNewFluidValueAndIterate(this, f.ID, NewValue, f.IsDispensedByVolume);        // No undo here, all parsing, the protocol doesn't have one, the plate doesn't send undo events
					}
					else ParseError = true;
					break;
				}
			}
			catch (Exception ex) {
				ParseError = true;
				logger.Warn("Exception parsing well " + Utils.PRC(ParentPlate.Idx, Row, Col) + ":\n" + Utils.ExceptionString(ex));
			}
		}


		/// <summary>
		/// Parse well info, not that we really have any.  Step across the searching for a Well element inside the element given.
		/// </summary>
		public void ParseAttributesAndElements(XPathNavigator nav) {
			// Elements with empty or whitespace-only text are skipped whole, even when they have
			// attributes.
			if (string.IsNullOrWhiteSpace(nav.Value)) return;
			
			try {
				switch (nav.Name.ToLowerInvariant()) {
				case "fluid":
					// Reset for each fluid element, so an id left from the last fluid is never
					// reused.
					ParseFluidID = -1;      // -1 throws an error when setting fluid, so will be safe, 1st element of fluid should be the Id
					XML.ParseAttributesAndValue(nav, ParseWellFluid);
					break;
				
				case "lock":
					// Setting Locked or JunkWell while parsing goes through the property setters,
					// which save undo.
					Locked = XML.ParseBooleanValue(nav);
					break;
					
				case "junkwell":
					JunkWell = XML.ParseBooleanValue(nav);
					break;
				
				case "meta":
					List<int> mda = Utils.StringToIntList(nav.Value);
					// A null result from StringToIntList leaves the existing metadata in place.
					if (mda != null) MetaDataIDs = mda;
					break;
				}
			}
			catch (Exception ex) {
				ParseError = true;
				logger.Warn("Exception parsing well " + Utils.PRC(ParentPlate.Idx, Row, Col) + ":\n" + Utils.ExceptionString(ex));
			}
		}




		/// <summary>
		/// Parse the information for a Well from the XML given, returns true if a parse error occurred.
		/// </summary>
		public bool ReadFromXML(XPathNavigator nav) {
			// The flag is cleared first, because the handlers only ever set it to true.
			ParseError = false;
			
			XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
			
			return ParseError;
		}
		
		
		
		
		/// <summary>
		/// Write the well and its fluids in correct XML
		/// </summary>
		public void WriteToXML(XmlWriter writer) {
			writer.WriteStartElement("Well");
			writer.WriteAttributeString("Row", Row.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteAttributeString("Col", Col.ToString(System.Globalization.CultureInfo.InvariantCulture));
			
			// Lock and JunkWell are written only when true, so a missing attribute means false
			// when read back.
			if (Locked) writer.WriteAttributeString("Lock", true.ToString(System.Globalization.CultureInfo.InvariantCulture));
			if (JunkWell) writer.WriteAttributeString("JunkWell", true.ToString(System.Globalization.CultureInfo.InvariantCulture));
			
			Fluids.WriteFluidsToXML(writer, ParentPlate);

			Meta.WriteMetaListToXML(writer, ParentProtocol, MetaDataIDs);

			writer.WriteEndElement();
		}
		
		
		/// <summary>
		/// Builds the same keys and values as WriteToXML, as invariant-culture strings, for output
		/// that is not XML.
		/// </summary>
		public Dictionary<string, object> ToDictionary() {
			var d = new Dictionary<string,object>();
			
			d.Add("Row", Row.ToString(System.Globalization.CultureInfo.InvariantCulture));
			d.Add("Col", Col.ToString(System.Globalization.CultureInfo.InvariantCulture));
			
			if (Locked) d.Add("Lock", true.ToString(System.Globalization.CultureInfo.InvariantCulture));
			if (JunkWell) d.Add("JunkWell", true.ToString(System.Globalization.CultureInfo.InvariantCulture));
			
			Fluids.ToDictionary(ref d, ParentPlate);

			Meta.ToDictionary(ref d, ParentProtocol, MetaDataIDs);

			return d;
		}




	}
}
