/*
 * Carries one serializable clipboard payload: a clip type, three GUIDs, the selected wells, a grid
 * size and lists of nullable per-cell value grids.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Bridelor
{
	[Serializable]
	public class CustomClip
	{
		public CopyPaste.ClipTypes Type;
		public Guid ProtocolGUID;
		public Guid PlateGUID;
		public Guid ClipGUID;

		public List<SelectedWell> Selection;

		public int Rows;
		public int Cols;

		public List<BackfillGroup> Backfill;

		public Point?[,] RandomMap;

		public List<int>[,] Meta;

		public List<RawFluid> RawFluids;

		public List<double?[,]> VolValues;
		public List<double?[,]> ConcValues;
		public List<bool?[,]> UDJWValues;

		/// <summary>
		/// Only the raw-fluid list and the three value-grid lists are created here; Selection,
		/// Backfill, RandomMap and Meta start null.
		/// </summary>
		public CustomClip()
		{
			RawFluids = new List<RawFluid>();
			VolValues = new List<double?[,]>();
			ConcValues = new List<double?[,]>();
			UDJWValues = new List<bool?[,]>();
		}
	}
}
