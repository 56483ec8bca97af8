using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Collections.ObjectModel;
using System.Windows;
using log4net;

namespace Bridelor
{
    public class Backfill
    {
        static ILog logger = LogManager.GetLogger("Debug");

        // Do NOT change the string tags used as keys in the Message file, in case already localized
        //   (just in case)
        public static TextObjectTip[] BackfillOrderList = new TextObjectTip[]
        {
            new TextObjectTip("OrderFirst", "S.Backfill.OrderStrictlyFirst",
                              BackfillOrders.First, "S.Backfill.OrderStrictlyFirstTip"),
            new TextObjectTip("OrderMixed", "S.Backfill.OrderMixed",
                              BackfillOrders.Mixed, "S.Backfill.OrderMixedTip"),
            new TextObjectTip("OrderLast", "S.Backfill.OrderStrictlyLast",
                              BackfillOrders.Last, "S.Backfill.OrderStrictlyLastTip"),
        };

        /// <summary>
        /// Index into BackfillOrderList, so 1 is the Mixed entry; used when no entry matches
        /// Globals.DefaultBackfillOrder.
        /// </summary>
        private static int DefaultBackfillIdx = 1;

        public ObservableCollection<TextObjectTip> BackfillOrderCollection = new ObservableCollection<TextObjectTip>();

        public TextObjectTip DefaultBackfillOrderSelection;

        /// <summary>
        /// Built during static initialisation, so the constructor's subscription to global events
        /// is in place before any instance code runs.
        /// </summary>
        public static Backfill Singleton = new Backfill();
        private Globals.EventHandler GlobalEventHandler;

        static bool _ViewingBackfill = false;
        public static bool ViewingBackfill
        {
            get { return _ViewingBackfill; }
            set
            {
                // Unchanged assignments return early so listeners get BackfillViewChange only on a
                // real toggle.
                if (_ViewingBackfill == value) return;
                _ViewingBackfill = value;
                Globals.SendGlobalEvent(GlobalEvents.BackfillViewChange, null);
            }
        }
        public static bool ViewingBackfillDuringRun = false;    // User visibility control

        public Backfill()
        {
            GlobalEventHandler = new Globals.EventHandler(GlobalEventReceived);       // Subscribe to global events
            Globals.EventHandlers += GlobalEventHandler;
            BuildBackfillCollection();
        }

        private void GlobalEventReceived(GlobalEvents Event, object Param)
        {
            if (Event == GlobalEvents.LanguageChange)
            {
                BuildBackfillCollection();              // No need to choose reasonable language for a number
            }
            if (Event == GlobalEvents.BackfillOrderChange)
            {
                BuildBackfillCollection();
            }
       }
    
        /// <summary>
        /// Skipped while the current protocol has backfill, so the order choices and default stay
        /// fixed for that protocol.
        /// </summary>
        private void BuildBackfillCollection()
        {
            // Do not change backfill type if running
            if (Globals.CurrentProtocol != null && Globals.CurrentProtocol.HasBackfill) return;
            // Build combobox
            TextObjectTip.BuildCollection(BackfillOrderCollection, BackfillOrderList);
            int defidx = DefaultBackfillIdx;
            for (int i = 0; i < BackfillOrderCollection.Count; i++)
            {
                // No break, so the last matching entry wins; with no match defidx stays at 1,
                // which needs at least two entries in the collection.
                if (Globals.DefaultBackfillOrder.Equals(BackfillOrderCollection[i].Ob)) defidx = i;
            }
            DefaultBackfillOrderSelection = BackfillOrderCollection[defidx];
        }

        /// <summary>
        /// Given a selection of wells and FluidClasses, prompt the user for backfill type and
        /// do the appropriate backfilling in the edit copies of the wells.
        /// </summary>
        public static void PromptAndBackfill()
        {
            if (Select.NoSelection) return;

            if (Select.SelectionIncludesPartialRandomized)
            {
                Message.ShowFamilyError("Randomized", Errors.RandBackfill);
                return;
            }

            // Try for maximum volume first.
            List<FluidClass> fcs = new List<FluidClass>();
            // Counted-cell classes are left out; if nothing remains, the window is offered every
            // class allowed for backfill instead.
            if (Select.SelectionHasFluid)
            {
                foreach (FluidClass fc in Select.SelectedFluidClasses)
                    if (!fc.IsCountedCells) fcs.Add(fc);
            }

            BackfillTypes BackfillType = BackfillTypes.ToMaxVolume;
            double Param = 0;
            int ClassID = -1;
            // A false return means the user cancelled, and nothing has been changed yet.
            if (!BackfillWindow.ShowBlocking(Globals.MainWindow, fcs.Count > 0 ? fcs : FluidClass.GetAllClassesForBackfill(), ref BackfillType, ref Param, ref ClassID)) return;

            // Create backfill ID
            BackfillGroup bfnew = new BackfillGroup(Globals.CurrentProtocol, BackfillType, Param, ClassID, false);

            // If test well already has backfilling, warn about overwrite (only prompt once)
            bool HasExistingBackfill = false;
            // This pass passes true and stops at the first well where AddBackfill returns true, so
            // the overwrite question is asked at most once; the wells are changed in the loop
            // further down.
            foreach (SelectedWell sw in Select.SelectedWells)
                if (sw.TheVisualWell.ViewedWell.AddBackfill(bfnew, true))
                {
                    HasExistingBackfill = true;
                    break;
                }
            if (HasExistingBackfill &&
                Message.Show("S.Backfill.OverwriteConfirm", Message.ButtonSet.YesNo) != Results.Yes)
                return;									// Bail out if backfilling already done
            // Registered before the undo point so the point can refer to a group ID that already
            // exists in the protocol.
            bfnew.AddToBackfillGroups(Globals.CurrentProtocol);

            UndoRedo.CreateNewBackfillUndoPoint("S.Undo.Backfill", bfnew.ID);
            // CloseUndo sits in finally so the undo point is closed even if one well throws
            // partway through.
            try
            {
                foreach (SelectedWell sw in Select.SelectedWells)
                    sw.TheVisualWell.ViewedWell.AddBackfill(bfnew, false);
            }
            finally { UndoRedo.CloseUndo(); }

            Event.LogGxP("PROTOCOL", "CREATE", "NORMALIZATION", bfnew.Label + " over " + Select.SelectedCount + " wells on " + Select.SelectedPlates.Count + " plate(s)");
            Select.UpdateSelectionInfo(false);
        }
        /// <summary>
        /// Given a selection of wells and FluidClasses, remove any backfilling
        /// from the selection plates.
        /// </summary>
        static void RemoveBackfillFromSelection()
        {
            foreach (SelectedWell sw in Select.SelectedWells)
            {
                sw.TheVisualWell.ViewedWell.RemoveAllBackfill();
            }
            Event.LogGxP("PROTOCOL", "DELETE", "NORMALIZATION", "Remove all normalization from " + Select.SelectedCount + " wells on " + Select.SelectedPlates.Count + " plate(s)");
            Select.UpdateSelectionInfo(false);
        }
        /// <summary>
        /// Confirm removing backfilling and then remove it
        /// </summary>
        public static void RemoveBackfill()
        {
            if (Select.NoSelection) return;

            if (Select.SelectionIncludesPartialRandomized)
            {
                Message.ShowFamilyError("Randomized", Errors.RandBackfillRemove);
                return;
            }
            // Confirm removal
            if (Message.Show("S.Backfill.RemoveConfirm", Message.ButtonSet.YesNo) != Results.Yes) return;

            // One undo point covers every selected well, so a single undo restores all of them.
            UndoRedo.CreateWellsUndoPoint("S.Undo.RemoveBackfill");
            try
            {
                RemoveBackfillFromSelection();
            }
            finally { UndoRedo.CloseUndo(); }
        }

        /// <summary>
        /// Select last (only) backfilled well; possibly prompt when multiple
        /// </summary>
        public static void SelectBackfill()
        {
            VisualWell CurWell = VisualMultiPlate.CurrentVWell;
            if (CurWell == null || !CurWell.ViewedWell.HasBackfill())
            {
                Select.ClearSelection();
                return;
            }
            List<int> BackfillIDs = CurWell.ViewedWell.GetSortedBackfillIDs();
            int BackfillID = 0;
            // A single group is taken without asking; otherwise a negative result from the window
            // means the user cancelled.
            if (BackfillIDs.Count == 1) BackfillID = BackfillIDs[0];
            else
            {
                BackfillID = SelectBackfillWindow.ShowBlocking(BackfillIDs);
                if (BackfillID < 0) return;
            }


            // A true return is handled as a lock failure and reported to the user.
            if (Select.SelectBackfillGroup(BackfillID))
            {
                logger.Error("SelectBackfillLock");
                Message.ShowError(Errors.SelectBackfillLock);
            }
        }

        /// <summary>
        /// Remove a backfill group from the Protocol list if it exists
        /// </summary>
        public static void RemoveBackfillGroup(int BackfillID)
        {
            // The check keeps the log entry to groups that were really present; a missing ID is a
            // no-op.
            if (Globals.CurrentProtocol.BackfillGroups.ContainsKey(BackfillID))
            {
                Globals.CurrentProtocol.BackfillGroups.Remove(BackfillID);
                Event.LogGxP("PROTOCOL", "DELETE", "NORMALIZATION GROUP", "Remove normalization group from some wells");
            }
        }

        /// <summary>
        /// Clear backfilling from all wells of a plate
        /// </summary>
        public static void ClearPlateBackfill(Plate p)
        {
            // Walks every row and column of the plate, not only the selected wells.
            for (int r = 0; r < p.Rows; r++)
                for (int c = 0; c < p.Cols; c++)
                {
                    Well w = p.Wells[r, c];
                    w.RemoveAllBackfill();
                }
        }
        /// <summary>
        /// Clear all the backfill well lists
        /// </summary>
        public static void ClearTempBackfillGroupLists()
        {
            foreach (var bfg in Globals.CurrentProtocol.BackfillGroups)
            {
                // Only the per-group well lists are emptied; the groups stay in the protocol.
                bfg.Value.ParsedOrClippedWells.Clear();
            }
        }
    }
}
