using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.XPath;

namespace Bridelor {
	public partial class Well : PropertyChangedBase {
		/// <summary>
		/// Replaces the entire underlying fluid and backfill data lists with the provided data.  Used only for undo/redo.
		/// </summary>
		public void Undo_ReplaceDataLists(List<FluidData> ReplacementFluidData, List<ClassData> ReplacementClassData, List<int> ReplacementMetaData) {
			// Undo restores the lists directly, with no new undo snapshot and no bubbled events.
			Fluids.ReplaceDataLists(this, ReplacementFluidData, ReplacementClassData);
			MetaDataIDs = ReplacementMetaData;
		}
	}
}
