using System;
using System.Collections.Generic;
#if v70
#else
using System.Linq;
#endif
using System.Windows;
using log4net;
using WpfAnimatedGif;
using Bridelor;
using System.Diagnostics;

namespace Bridelor
{
	public static class Randomize
    {
		#region Public Data

		public static bool ViewingRandomized
			{
			get
				{
				return _ViewingRandomized;
				}
			set
				{
				if (_ViewingRandomized == value)
					return;
				_ViewingRandomized = value;
				Globals.SendGlobalEvent(GlobalEvents.RandomizeViewChange, null);
				}
			}

		#endregion

		#region Private Data

		private static ILog logger = LogManager.GetLogger("Debug");
		private static bool _ViewingRandomized = false;

		#endregion

		#region Init/Exit

		#endregion

		#region Event Handlers

		#endregion

		#region Public Methods

		private static void DoRandomizeSelected()
			{
			List<int> Targets = new List<int>();
			foreach (SelectedWell SW in Select.SelectedWells)
				Targets.Add(Utils.MakePRC(SW.PlateIdx, SW.Row, SW.Col));
			DoRandomize(Select.SelectedPlates, Targets);
			Globals.CurrentProtocol.CountRandomizedNow(null);
			Select.SetSelection(Targets);
			ViewingRandomized = true;
			}

		public static void DoRandomize(List<Plate> PlateList, List<int> PRCList)
			{
			foreach (var plate in PlateList)
				{
				var pidx = plate.Idx;

				List<int> invisibile = new List<int>();
				List<int> available = new List<int>();

				// First get wells to randomize, ie, entries in PRCList with this PlateIdx.
				foreach (int prc in PRCList)
					{
					if (Utils.GetP(prc) == pidx)
						invisibile.Add(prc);
					}
				// If that's all, get invisible other wells on this plate with randomization.
				// This could eg include wells on Plate 2 that were moved to Plate 1.
				for (int row = 0; row < plate.Rows; row++)
					{
					for (int col = 0; col < plate.Cols; col++)
						{
						var Well = plate.Wells[row, col];
						var prc = Utils.MakePRC(pidx, row, col);
						if (Well.RandomizedWellAtThisLocation != null && !invisibile.Contains(prc))
							invisibile.Add(prc);
						}
					}
				// Make a random flattened list of invisible items to pick from.
				var sourcevalues = new List<int>(invisibile);
				while (sourcevalues.Count > 0)
					{
					int r = Utils.Rand.Next(sourcevalues.Count);
					available.Add(sourcevalues[r]);
					sourcevalues.RemoveAt(r);
					}
				// Go through invisible in order and put in shuffled.
				for (int i = 0; i < invisibile.Count; i++)
					{
					int Row, Col;
					Utils.SplitRC(invisibile[i], out Row, out Col);
					int randrow, randcol;
					Utils.SplitRC(available[i], out randrow, out randcol);
					Well Well = plate.Wells[Row, Col];
					UndoRedo.SaveWellData(Well);
					Well.RandomizedWellAtThisLocation = plate.Wells[randrow, randcol];
					}
				}
			}

		public static void ClearPlateRandomization(Plate p)
			{
			for (int row = 0; row < p.Rows; row++)
				{
				for (int col = 0; col < p.Cols; col++)
					{
					Well Well = p.Wells[row, col];
					UndoRedo.SaveWellData(Well);
					Well.RandomizedWellAtThisLocation = null;
					}
				}
			}

		public static void RandomizeSelected()
			{
			if (Select.NoSelection)
				return;
			if (Select.SelectedPlates.Count > 1 &&
				Message.Show("S.RandMultiplate", Message.ButtonSet.YesNo) != Results.Yes)
				return;
			UndoRedo.CreateWellsUndoPoint("S.Undo.Randomize");
			try
				{
				DoRandomizeSelected();
				}
			finally
				{
				UndoRedo.CloseUndo();
				}
			}

		public static void RemoveRandomizeOnCurrentPlate()
			{
			if (Message.Show("S.RemoveRand", Message.ButtonSet.YesNo) != Results.Yes)
				return;
			UndoRedo.CreateWellsUndoPoint("S.Undo.RemoveRandomize");
			try
				{
				ClearPlateRandomization(VisualMultiPlate.CurrentVPlate.ThePlate);
				Globals.MultiPlate.Redraw();
				}
			finally
				{
				UndoRedo.CloseUndo();
				}
			Select.ClearSelection();
			}

		public static void CopyRandomize(int SrcPlateIdx, int DestPlateIdx, bool SkipRedraw = false)
			{
			var Src = Globals.CurrentPlates[SrcPlateIdx];
			foreach (var Dest in Globals.CurrentPlates)
				{
				if (Dest == Src)
					continue;
				if (DestPlateIdx >= 0 && Dest.Idx != DestPlateIdx)
					continue;
				if (Dest.Rows != Src.Rows || Dest.Cols != Src.Cols)
					continue;
				ClearPlateRandomization(Dest);
				for (int row = 0; row < Src.Rows && row< Dest.Rows; row++)
					{
					for (int col = 0; col < Src.Cols && col< Dest.Cols; col++)
						{
						var SrcRand = Src.Wells[row, col].RandomizedWellAtThisLocation;
						if (SrcRand != null)
							Dest.Wells[row, col].RandomizedWellAtThisLocation = Dest.Wells[SrcRand.Row, SrcRand.Col];
						}
					}
				if (!SkipRedraw)
					Globals.MultiPlate.Redraw();
				}
			}

		public static void PromptAndCopyRandomize()
			{
			if (!CopyRandomWindow.ShowBlocking(out int SrcIdx, out int DestIdx))
				return;
			if (DestIdx == -2)
				{
				if (SrcIdx >= 0)
					CopyPaste.CopyToClipboard(CopyPaste.ClipTypes.Randomization, false, SrcIdx);
				return;
				}
			UndoRedo.CreateWellsUndoPoint("S.Undo.CopyRandomize");
			try
				{
				CopyRandomize(SrcIdx, DestIdx);
				}
			finally
				{
				UndoRedo.CloseUndo();
				}
			}

		public static void PasteRandomize()
			{
			UndoRedo.CreateWellsUndoPoint("S.Undo.PasteRandomize");
			try
				{
				CopyPaste.PasteFromClipboard_Threaded(CopyPaste.ClipTypes.Randomization);
				}
			finally
				{
				UndoRedo.CloseUndo();
				}
			}

		#endregion
		#region Private Methods

		#endregion
		}
	}
