using log4net;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Bridelor
{
    #region Undo/Redo by Category

    /// <summary>
    /// Undo Categories, used to facilitate multiple undo entries for separate
    /// but related functions, such as a protocol and a device editing window
    /// </summary>
    static public class UndoRedo
    {
        #region Category Support

        // Category IDs
        public const int
            PROTOCOL = 0,
            INVALID = -1;

        // Category Lists - each list corresponds to one category
        private const int UNDO_DEPTH = 20;

        static private LinkedList<UndoPoint>
            [] UndoLists =
            {
                new LinkedList<UndoPoint>(),
            };

        // Current Undo point for each Category
        static private UndoPoint[] CurrentUndoPoints = new UndoRedo.UndoPoint[1];

        // Category inferred for argless undo operations (only the protocol supports undo)
        static private int InferredCategory => PROTOCOL;

        // 'true' when the undo system is undoing something
        static public bool Undoing { get; private set; }

        // Returns 'true' when a specified category's undo point is open (<Category> is optional, default
        // is the protocol)
        static public bool UndoIsOpen(int Category = PROTOCOL) => CurrentUndoPoints[Category] != null;

        // Returns 'true' when it is NOT OK to create an undo point (if one exists already by the caller, or
        // an undo is in progress - <Category> is optional, default is the protocol)
        static private bool NotOKToCreateUndo(int Category = PROTOCOL) => CurrentUndoPoints[Category] != null || Undoing;

        // delegate used to create undo points (UndoDescKey is the string key that will be used to
        // retrieve the "UndoDescription" from the current locale)
        public delegate void CreateUndoPointDelegate(string UndoDescKey);

        // logger for this class
        private static readonly ILog logger = LogManager.GetLogger("Debug");

        #region Undo/redo point creation methods

        // create an undo point for the Protocol
        static public void CreateWellsUndoPoint(string UndoDescKey)
        {
            // Refused while another point is open or an undo is running, so nested edits join the
            // outer point instead of making their own.
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(PROTOCOL, UndoDescKey);
        }

        // create an undo point for the Protocol
        static public void CreateWellsUndoPointWithDescription(string UndoDescription)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithDescription(UndoDescription);
        }

        // create an undo point for fluids
        static public void CreateFluidsAndWellsUndoPoint(string UndoDescKey)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            // The fluids snapshot is taken right after the point opens, before the edit changes
            // the fluid list.
            SaveFluidsList();
        }

        /// <summary>
        /// Creates an undo point for fluids and closes the point so it can't be changed anymore.
        /// Currently this is only used by bulk fluid editor
        /// </summary>
        /// <param name="UndoDescKey"></param>
        static public void CreateFluidsUndoPointAndClose(string UndoDescKey)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            SaveFluidsList();
            // Closed at once, so wells changed afterwards are not added to this point.
            CloseUndo();
        }

        // create an undo point for backfill (new backfill group)
        static public void CreateNewBackfillUndoPoint(string UndoDescKey, int NewBackfillID)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            SaveNewBackfillID(NewBackfillID);
        }

        // create an undo point for plate editing
        static public void CreatePlateParamsUndoPointAndClose(string UndoDescKey, Plate SavePlate)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            // Params are saved, then the point is closed, so only this plate's params are
            // reverted.
            SavePlateParams(SavePlate);
            CloseUndo();
        }

        // create an undo point for plate editing
        static public void CreatePlatesUndoPointWithDescription(string UndoDescription, bool SaveFluids = false)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithDescription(UndoDescription);
            // Fluids are snapshotted only when asked; the point stays open for well saves.
            if (SaveFluids)
                SaveFluidsList();
        }

        // create an undo point for plate creation
        static public void CreateNewPlateUndoPointAndClose(string UndoDescKey, int NewPlateIdx)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            SaveNewPlateIdx(NewPlateIdx);
            CloseUndo();
        }

        // create an undo point for plate deletion
        static public void CreateSavePlateUndoPointAndClose(string UndoDescKey, Plate SavePlate)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            // Wells of the plate go into this point's well map before it closes, so undo rebuilds
            // the plate and then its wells.
            SaveCurrentPlate(SavePlate);
            CloseUndo();
        }

        // create an undo point for plate move
        static public void CreatePlateMoveUndoPointAndClose(string UndoDescKey, int FromPlateIdx, int ToPlateIdx)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            SavePlateMove(FromPlateIdx, ToPlateIdx);
            CloseUndo();
        }

        // create an undo point for changing a plate's dispense flag
        static public void CreatePlateDispenseFlagUndoPointAndClose(string UndoDescKey, Plate SavePlate)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            SavePlateDispenseFlag(SavePlate);
            CloseUndo();
        }

        // create undo point for changes to protocol/global-level params
        static public void CreateProtocolParamsUndoPointAndClose(string UndoDescKey)
        {
            if (NotOKToCreateUndo()) return;

            CreateUndoPointWithKey(UndoDescKey);
            SaveProtocolParams();
            CloseUndo();
        }

        #endregion

        #region Undo/redo Data Save methods

        // used by save methods (see below) - glorified 'if's used to centralize checks
        static private
            bool SaveChecks(string CallerName)
        {
            // Returns true to mean "skip the save": while undoing, or when no protocol point is
            // open.
            if (Undoing)
                return true;

            if (CurrentProtocolUndoPoint == null)
            {
                if (Utils.AtDebugLevel2) logger.Warn(CallerName + " called without a current Undo point");
                return true;
            }

            return false;
        }

        // Save Well state (called by Well.cs)
        static public void SaveWellData(Well SaveWell)
        {
            if (SaveChecks("SaveWellData")) return;

            int PlateRowCol = Utils.MakePRC(SaveWell.ParentPlate.Idx, SaveWell.Row, SaveWell.Col);
            // Only the first save of a well within one undo point is kept, so the point holds the
            // state from before the whole edit and not an intermediate one.
            if (CurrentProtocolUndoPoint.Wells.ContainsKey(PlateRowCol)) return;

            CurrentProtocolUndoPoint.Wells.Add(PlateRowCol, new UndoWell(SaveWell));
        }

        // Save fluids list state
        static public void SaveFluidsList()
        {
            if (SaveChecks("SaveFluidsList")) return;

            CurrentProtocolUndoPoint.Steps.Add(new FluidsStep());
        }

        // Save protocol params
        static public void SaveProtocolParams()
        {
            if (SaveChecks("SaveProtocolParams")) return;

            CurrentProtocolUndoPoint.Steps.Add(new ProtocolParamsStep());
        }

        // Save new backfill group state
        static public void SaveNewBackfillID(int NewBackfillID)
        {
            if (SaveChecks("SaveNewBackfill")) return;

            CurrentProtocolUndoPoint.Steps.Add(new NewBackfillStep(NewBackfillID));
        }

        // Save params state
        static public void SavePlateParams(Plate SaveParams)
        {
            if (SaveChecks("SavePlateParams")) return;

            CurrentProtocolUndoPoint.Steps.Add(new PlateParamsStep(SaveParams));
        }

        // Save new plate index state
        static public void SaveNewPlateIdx(int NewPlateIdx)
        {
            if (SaveChecks("SaveNewPlate")) return;

            CurrentProtocolUndoPoint.Steps.Add(new NewPlateStep(NewPlateIdx));
        }

        // Save plate state
        static public void SaveCurrentPlate(Plate SavePlate)
        {
            if (SaveChecks("SavePlate")) return;

            CurrentProtocolUndoPoint.Steps.Add(new SavePlateStep(SavePlate));
        }

        // Save plate move indices
        static public void SavePlateMove(int FromPlateIdx, int ToPlateIdx)
        {
            if (SaveChecks("SavePlateMove")) return;

            CurrentProtocolUndoPoint.Steps.Add(new PlateMoveStep(FromPlateIdx, ToPlateIdx));
        }

        // Save plate dispense flag
        static public void SavePlateDispenseFlag(Plate SavePlate)
        {
            if (SaveChecks("SaveDispenseFlag")) return;

            CurrentProtocolUndoPoint.Steps.Add(new PlateDispenseFlagStep(SavePlate));
        }

        #endregion

        #region Undo/redo private methods

        /// <summary>
        /// Base class for an undo point - holds the steps to undo (in reverse order)
        /// </summary>
        public abstract class UndoPoint
        {
            public int Category;
            protected DateTime Time;
            public string Description;
            public List<UndoStep> Steps = new List<UndoStep>();

            protected abstract void AfterUndoSteps();

            public UndoPoint() => Time = DateTime.Now;

            public UndoPoint(int Category, string Description)
            {
                this.Category = Category;
                Time = DateTime.Now;
                this.Description = Description;
            }

            public void Undo(string message = "")
            {
                // Steps run newest first so each one sees the state the later steps left behind,
                // e.g. a fluids step recorded after a plate move is reverted before the move is.
                for (int i = Steps.Count - 1; i >= 0; i--)
                {
                    Steps[i].Undo(message);
                }
                // Wells are restored after all steps, so a deleted plate rebuilt by a
                // SavePlateStep exists before its saved wells are written back into it.
                AfterUndoSteps();
            }
        }

        /// <summary>
        /// Base class for a single step within an undo point
        /// </summary>
        public abstract class UndoStep
        {
            public abstract void Undo(string message = "");

            protected UndoStep() { }
        }

        /// <summary>
        /// Undo Point used for protocol wells and other steps such as newplate
        /// </summary>
        public class ProtocolUndoPoint : UndoPoint
        {
            public int CurrentVPlateIdx;
            public Dictionary<int, UndoWell> Wells = new Dictionary<int, UndoWell>();

            public ProtocolUndoPoint()
                : base() => CurrentVPlateIdx = VisualMultiPlate.CurrentVPlateIdx;

            public ProtocolUndoPoint(string Description)
                : base(PROTOCOL, Description) => CurrentVPlateIdx = VisualMultiPlate.CurrentVPlateIdx;

            protected override void AfterUndoSteps() => RestoreWells();

            public void RestoreWells()
            {
                if (Wells.Count < 1)
                    return;

                // Wells didn't suppport Undo until 3.2, but when we added that we also added support for
                // deleting plates.  The result was a bug where undoing the deletion of a plate would cause crashes
                // why trying (2 different crashes) to undo wells that came before the deleted plate - this check
                // guards against those crashes

                int NumPlates = Globals.CurrentPlates.Count;

                foreach (KeyValuePair<int, UndoWell> WDE in Wells)
                {
                    Utils.SplitPRC(WDE.Key, out int PlateIdx, out int WellRow, out int WellCol);

                    // Bug#1 guard
                    if (PlateIdx >= NumPlates)
                        continue;

                    Plate P = Globals.CurrentPlates[PlateIdx];

                    // Bug#2 guard
                    if (WellRow >= P.Rows || WellCol >= P.Cols)
                        continue;

                    UndoWell UW = WDE.Value;
                    Well W = P.Wells[WellRow, WellCol];
                    
                    W.Undo_ReplaceDataLists(UW.FluidDataList, UW.ClassDataList, UW.MetaDataIDs);

                    // backfill randomization requires that we restore this
                    if (UW.RandomRow >= 0 &&
                        UW.RandomRow < P.Rows &&
                        UW.RandomCol >= 0 &&
                        UW.RandomCol < P.Cols)
                    {
                        W.RandomizedWellAtThisLocation = P.Wells[UW.RandomRow, UW.RandomCol];
                    }
                    else
                    {
                        W.RandomizedWellAtThisLocation = null;
                    }

                    // locked/junk
                    W.Locked = UW.Locked;
                    W.JunkWell = UW.JunkWell;

                    PCR.UpdateWellWarnings(null, W, false);
                    W.ForceRedraw();
                }
            }
        }

        /// <summary>
        /// Saves the current fluid and plate lists so they can
        /// be restored in an undo operation
        /// </summary>
        private class FluidsStep : UndoStep
        {
            public List<Fluid> Fluids = new List<Fluid>();

            public FluidsStep() : base()
            {
                foreach (Fluid F in Globals.CurrentProtocol.Fluids)
                {
                    // Fluids with a null name are not kept, so undo drops them from the list.
                    if (F.Name != null)
                    {
                        Fluids.Add(F.GetCopy());
                    }
                }
            }

            public override void Undo(string message = "")
            {
                try
                {
                    // before we make any changes we need to save them for logging purposes
                    // track them via this struct
                    Dictionary<string, object> OriginalState;
                    List<Dictionary<string, object>> Lfluid, Lplate;

                    Lfluid = new List<Dictionary<string, object>>();
                    for (int i = 0; i < Globals.CurrentProtocol.Fluids.Count; i++)
                    {
                        Lfluid.Add(Globals.CurrentProtocol.Fluids[i].ToDictionary(false));
                    }

                    Lplate = new List<Dictionary<string, object>>();
                    for (int i = 0; i < Globals.CurrentProtocol.PlateList.Count; i++)
                    {
                        Lplate.Add(Globals.CurrentProtocol.PlateList[i].ToDictionary());
                    }

                    OriginalState = new Dictionary<string, object>();
                    OriginalState.Add("FLUID LIST", Lfluid);
                    OriginalState.Add("PLATE LIST", Lplate);
                    // end of pre-processing for logging

                    // make the fluid changes
                    Globals.CurrentProtocol.BeginFluidsBulkChange();
                    // Bulk change brackets the clear and re-add so the protocol sees one fluids
                    // change; if anything throws in between, EndFluidsBulkChange is not reached.
                    Globals.CurrentProtocol.Fluids.Clear();

                    // also note - we don't have to worry about dupe names because the SaveFluidsList()
                    // code will restore any changes that are invalid
                    foreach (Fluid F in Fluids)
                    {
                        // HACK: bugfix - ParentProtocol is saved in the clone, so when the clone becomes the real
                        // fluid, it also becomes the fluid in the last undo point that was storing it, so we change
                        // its parent to the current protocol here
                        F.ParentProtocol = Globals.CurrentProtocol;
                        Globals.CurrentProtocol.Fluids.Add(F);
                    }

                    // after state(s)
                    List<Dictionary<string, object>> LUndofluid, LUndoplate;

                    LUndofluid = new List<Dictionary<string, object>>();
                    for (int i = 0; i < Globals.CurrentProtocol.Fluids.Count; i++)
                    {
                        LUndofluid.Add(Globals.CurrentProtocol.Fluids[i].ToDictionary(false));
                    }

                    LUndoplate = new List<Dictionary<string, object>>();
                    for (int i = 0; i < Globals.CurrentProtocol.PlateList.Count; i++)
                    {
                        LUndoplate.Add(Globals.CurrentProtocol.PlateList[i].ToDictionary());
                    }

                    Dictionary<string, object> UndoneState;

                    UndoneState = new Dictionary<string, object>();
                    UndoneState.Add("FLUID LIST", LUndofluid);
                    UndoneState.Add("PLATE LIST", LUndoplate);

                    string strTemp = (message != "" ? "Undo " + message :
                                        "User has undone changes to fluid list and/or fluid usage");

                    // The restored state is passed first and the replaced state second; the other
                    // steps' LogGxP calls keep the same order.
                    Event.LogGxP(
                        "PROTOCOL", "MODIFY", "FLUID", strTemp,
                        Event.GxPTypeData("FLUID UNDO", UndoneState), Event.GxPTypeData("FLUID UNDO", OriginalState));

                    Globals.CurrentProtocol.EndFluidsBulkChange();
                }
                catch { }
            }
        }

        private class ProtocolParamsStep : UndoStep
        {
            // The variables here are the old values, if they compare inequality that is because the
            // value has changed
            private string Label;
            private bool BlockFluidOnCellFail;
            private bool ShakePerWell;
            private int ShakeDuration;
            private bool ShakePerFluid;
            private double ShakeThreshold;
            private BackfillOrders BackfillOrder;
            private bool BackfillNoDispense;
            private Unit VolumeUnit;
            private Unit MolarityConcentrationUnit;
            private Unit MassConcentrationUnit;

            public ProtocolParamsStep()
                : base()
            {
                // Save in Undo(), the declared vars hold the state when the undo point was saved
                Label = Globals.CurrentProtocol.Label;
                BlockFluidOnCellFail = Globals.CurrentProtocol.BlockFluidOnCellFail;
                ShakePerWell = Globals.CurrentProtocol.ShakePerWell;
                ShakeDuration = Globals.CurrentProtocol.ShakeDuration;
                ShakePerFluid = Globals.CurrentProtocol.ShakePerFluid;
                ShakeThreshold = Globals.CurrentProtocol.ShakeThreshold;
                BackfillOrder = Globals.CurrentProtocol.BackfillOrder;
                BackfillNoDispense = Globals.CurrentProtocol.BackfillNoDispense;
                VolumeUnit = Globals.CurrentProtocol.VolumeUnit;
                MolarityConcentrationUnit = Globals.CurrentProtocol.MolarityConcentrationUnit;
                MassConcentrationUnit = Globals.CurrentProtocol.MassConcentrationUnit;
            }

            public override void Undo(string message = "")
            {
                try
                {
                    // get the current state first
                    Dictionary<string, object> After = Globals.CurrentProtocol.ToDictionary();

                    // log any changes as we apply the stored state then
                    string s = "";

                    // Only fields that differ are written back and named in the log text, so an
                    // unchanged protocol gives an empty change list.
                    if (Globals.CurrentProtocol.Label != Label)
                    {
                        s += "Label: '" + Globals.CurrentProtocol.Label + "' to '" + Label + "', ";
                        Globals.CurrentProtocol.Label = Label;
                    }
                    if (Globals.CurrentProtocol.BlockFluidOnCellFail != BlockFluidOnCellFail)
                    {
                        s += "BlockFluidOnCellFail: " + Globals.CurrentProtocol.BlockFluidOnCellFail.ToString() +
                            " to " + BlockFluidOnCellFail.ToString() + ", ";
                        Globals.CurrentProtocol.BlockFluidOnCellFail = BlockFluidOnCellFail;
                    }
                    if (Globals.CurrentProtocol.ShakePerWell != ShakePerWell)
                    {
                        s += "ShakePerWell: " + Globals.CurrentProtocol.ShakePerWell.ToString() +
                            " to " + ShakePerWell.ToString() + ", ";
                        Globals.CurrentProtocol.ShakePerWell = ShakePerWell;
                    }
                    if (Globals.CurrentProtocol.ShakeDuration != ShakeDuration)
                    {
                        s += "ShakeDuration: " + Globals.CurrentProtocol.ShakeDuration.ToString() +
                            " to " + ShakeDuration.ToString() + ", ";
                        Globals.CurrentProtocol.ShakeDuration = ShakeDuration;
                    }
                    if (Globals.CurrentProtocol.ShakePerFluid != ShakePerFluid)
                    {
                        s += "ShakePerFluid: " + Globals.CurrentProtocol.ShakePerFluid.ToString() +
                            " to " + ShakePerFluid.ToString() + ", ";
                        Globals.CurrentProtocol.ShakePerFluid = ShakePerFluid;
                    }
                    if (Globals.CurrentProtocol.ShakeThreshold != ShakeThreshold)
                    {
                        s += "ShakeThreshold: " + Globals.CurrentProtocol.ShakeThreshold.ToString() +
                            " to " + ShakeThreshold.ToString() + ", ";
                        Globals.CurrentProtocol.ShakeThreshold = ShakeThreshold;
                    }
                    if (Globals.CurrentProtocol.BackfillOrder != BackfillOrder)
                    {
                        s += "BackfillOrder: " +
                            Globals.CurrentProtocol.BackfillOrder.ToString() +
                            " to " + BackfillOrder.ToString() + ", ";
                        Globals.CurrentProtocol.BackfillOrder = BackfillOrder;
                    }
                    if (Globals.CurrentProtocol.BackfillNoDispense != BackfillNoDispense)
                    {
                        s += "BackfillNoDispense: " +
                            Globals.CurrentProtocol.BackfillNoDispense.ToString() +
                            " to " + BackfillNoDispense.ToString() + ", ";
                        Globals.CurrentProtocol.BackfillNoDispense = BackfillNoDispense;
                    }
                    if (Globals.CurrentProtocol.VolumeUnit != VolumeUnit)
                    {
                        s += "VolumeUnit: " + Globals.CurrentProtocol.VolumeUnit.Name + " to " +
                            VolumeUnit.Name + ", ";
                        Globals.CurrentProtocol.VolumeUnit = VolumeUnit;
                    }
                    if (Globals.CurrentProtocol.MolarityConcentrationUnit != MolarityConcentrationUnit)
                    {
                        s += "MolarityConcentrationUnit: " + Globals.CurrentProtocol.MolarityConcentrationUnit.Name +
                            " to " + MolarityConcentrationUnit.Name + ", ";
                        Globals.CurrentProtocol.MolarityConcentrationUnit = MolarityConcentrationUnit;
                    }
                    if (Globals.CurrentProtocol.MassConcentrationUnit != MassConcentrationUnit)
                    {
                        s += "MassConcentrationUnit: " + Globals.CurrentProtocol.MassConcentrationUnit.Name +
                            " to " + MassConcentrationUnit.Name + ", ";
                        Globals.CurrentProtocol.MassConcentrationUnit = MassConcentrationUnit;
                    }

                    string strTemp = (message != "" ? "Undo " + message : "User undo has reverted protocol values");

                    Event.LogGxP(
                        "PROTOCOL", "MODIFY", "DATA", strTemp + " " + s,
                        Event.GxPTypeData("PROTOCOL", Globals.CurrentProtocol.ToDictionary()),
                        Event.GxPTypeData("PROTOCOL", After)
                    );
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores the ID of a new backfill group so it can be deleted during undo
        /// </summary>
        private class NewBackfillStep : UndoStep
        {
            public int NewBackfillID = -1;

            public NewBackfillStep(int NewBackfillID) : base() => this.NewBackfillID = NewBackfillID;

            public override void Undo(string message = "")
            {
                try
                {
                    Backfill.RemoveBackfillGroup(NewBackfillID);

                    string strTemp = (message != "" ? "Undo " + message : "User has undone backfill group creation");

                    Event.LogGxP("PROTOCOL", "DELETE", "BACKFILL", strTemp);
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores the index of a new plate so it can be deleted during undo
        /// </summary>
        private class NewPlateStep : UndoStep
        {
            public int NewPlateIdx = -1;

            public NewPlateStep(int NewPlateIdx) : base() => this.NewPlateIdx = NewPlateIdx;

            public override void Undo(string message = "")
            {
                try
                {
                    // The default of -1 means no plate was recorded, and nothing is removed.
                    if (NewPlateIdx >= 0)
                    {
                        Globals.MultiPlate.RemovePlateInternal(NewPlateIdx, false);

                        string strTemp = (message != "" ? "Undo " + message :
                                            "User has undone new plate " + NewPlateIdx.ToString() + " creation");

                        Event.LogGxP("PROTOCOL", "DELETE", "PLATE", strTemp);
                    }
                }
                catch {}
            }
        }

        /// <summary>
        /// Stores plate-level parameters for plates - this was added mainly for
        /// deleting plates (which also restores all wells via UndoWell code) but
        /// could also be used to save plate-level params as they are changed, say
        /// in volume block in the plates dialog.
        /// </summary>
        private class PlateParamsStep : UndoStep
        {
            public int PlateIdx = -1;
            public string Name;
            public double AssayVolume;
            public double DMSOLimit;
            public bool DontShake;
            public bool ProtocolShakePerWell;

            public PlateParamsStep(Plate SaveParams) : base()
            {
                PlateIdx = SaveParams.Idx;
                Name = SaveParams.Name;
                AssayVolume = SaveParams.AssayVolume;
                DMSOLimit = SaveParams.DMSOLimit;
                DontShake = SaveParams.DontShake;
                // The protocol-wide ShakePerWell is saved with each plate's params and reverted
                // with them.
                ProtocolShakePerWell = Globals.CurrentProtocol.ShakePerWell;
            }

            public override void Undo(string message = "")
            {
                try
                {
                    // A plate index at or past the plate count is ignored, e.g. when the plate was
                    // since removed.
                    if (PlateIdx < Globals.CurrentPlates.Count)
                    {
                        Plate SaveParams = Globals.CurrentPlates[PlateIdx];
                        RestoreParams(SaveParams);
                    }
                }
                catch {}
            }

            protected void RestoreParams(Plate p)
            {
                string s = "User has reverted plate " + p.Idx.ToString() + "/" +
                    p.LabelAndType.ToString() + ": ";

                if (p.Name != Name)
                {
                    s += "name reverted from " + p.Name.ToString() +
                        " to " + Name.ToString() + ", ";
                    p.Name = Name;
                }
                if (p.AssayVolume != AssayVolume)
                {
                    s += "Assay volume reverted from " + p.AssayVolume.ToString() +
                        " to " + AssayVolume.ToString() + ", ";
                    p.AssayVolume = AssayVolume;
                }
                if (p.DMSOLimit != DMSOLimit)
                {
                    s += "DMSO limit reverted from " + p.DMSOLimit.ToString() +
                        " to " + DMSOLimit.ToString() + ", ";
                    p.DMSOLimit = DMSOLimit;
                }
                if (p.DontShake != DontShake)
                {
                    s += "Shake reverted from " + (p.DontShake ? "Don't Shake" : "Shake") +" + to " +
                        (DontShake ? "Don't Shake" : "Shake") + ", ";
                    p.DontShake = DontShake;
                }
                if (Globals.CurrentProtocol.ShakePerWell != ProtocolShakePerWell)
                {
                    s += "Shake per well reverted from " +
                        (Globals.CurrentProtocol.ShakePerWell ? "Shake" : "Don't Shake") + " + to " +
                        (ProtocolShakePerWell ? "Shake" : "Don't Shake");
                    Globals.CurrentProtocol.ShakePerWell = ProtocolShakePerWell;
                }

                Event.LogGxP("PROTOCOL", "MODIFY", "PLATE", s);
            }
        }

        /// <summary>
        /// Stores plate-level parameters and all wells for plates - should be used when saving a plate 
        /// that might have been deleted
        /// </summary>
        private class SavePlateStep : PlateParamsStep
        {
            public WellPlate PlateType;
            public string PlateTypeID;
            public int Rows, Cols;

            public SavePlateStep(Plate SavePlate) : base(SavePlate)
            {
                PlateType = SavePlate.PlateType;
                PlateTypeID = SavePlate.PlateTypeFullID;
                Rows = SavePlate.Rows;
                Cols = SavePlate.Cols;
                // This constructor writes into the currently open protocol point, so it must only
                // run while one is open; SaveCurrentPlate guards that through SaveChecks.
                for (int Row = 0; Row < SavePlate.Rows; Row++)
                {
                    for (int Col = 0; Col < SavePlate.Cols; Col++)
                    {
                        Well W = SavePlate.Wells[Row, Col];
                        if (W.HasAnyFluid || W.HasBackfill() || W.IsRandomized)
                        {
                            int PlateRowCol = Utils.MakePRC(SavePlate.Idx, Row, Col);
                            // Wells already saved in this point keep their earlier state; only
                            // wells holding fluid, backfill or randomization are saved, so empty
                            // wells come back empty in a new plate.
                            if (!CurrentProtocolUndoPoint.Wells.ContainsKey(PlateRowCol))
                                CurrentProtocolUndoPoint.Wells.Add(PlateRowCol, new UndoWell(W));
                        }
                    }
                }
            }

            public override void Undo(string message = "")
            {
                try
                {
                    // The plate is built with the list count as its index and re-indexed below
                    // once it is inserted in place.
                    Plate NewPlate = new Plate(
                        Globals.CurrentProtocol, Globals.CurrentPlates.Count, PlateType, PlateTypeID, Rows, Cols);
                    RestoreParams(NewPlate);
                    // A saved index past the end appends the plate; otherwise it is inserted and
                    // every plate from that index on is renumbered so Idx matches list position.
                    if (PlateIdx >= Globals.CurrentPlates.Count)
                        Globals.CurrentPlates.Add(NewPlate);
                    else
                    {
                        Globals.CurrentPlates.Insert(PlateIdx, NewPlate);
                        for (int i = PlateIdx; i < Globals.CurrentPlates.Count; i++)
                        {
                            Globals.CurrentPlates[i].Idx = i;
                        }
                    }
                    // Initializing is cleared only after params are restored and the plate is in
                    // the list, before its visual plate is created.
                    NewPlate.Initializing = false;
                    Globals.MultiPlate.CreateVisualPlate(NewPlate);
                    string strTemp = (message != "" ? "Undo " + message :
                                            "Previously deleted plate was restored via undo");

                    Event.LogGxP("PROTOCOL", "CREATE", "PLATE", strTemp, Event.GxPTypeData("PLATE", NewPlate.ToDictionary()));
                }
                catch { }
            }
        }


        /// <summary>
        /// Stores plate indices before and after a plate move so it can be undone
        /// </summary>
        private class PlateMoveStep : UndoStep
        {
            public int FromIdx = -1, ToIdx = -1;

            public PlateMoveStep(int FromPlateIdx, int ToPlateIdx) : base()
            {
                FromIdx = FromPlateIdx;
                ToIdx = ToPlateIdx;
            }

            public override void Undo(string message = "")
            {
                try
                {
                    Event.LogGxP("PROTOCOL", "MODIFY", "PLATE",
                        "Plate move undone, moving plate " + FromIdx.ToString() + " to " +
                        ToIdx.ToString() + " (" + message + ")");

                    // restore plate order
                    Globals.MultiPlate.MovePlate(ToIdx, FromIdx, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores plate state (dispense flag) for a plate
        /// </summary>
        private class PlateDispenseFlagStep : UndoStep
        {
            public int PlateIdx = -1;
            public bool DontDispense;

            public PlateDispenseFlagStep(Plate SavePlate) : base()
            {
                PlateIdx = SavePlate.Idx;
                DontDispense = SavePlate.DontDispense;
            }

            public override void Undo(string message = "")
            {
                try
                {
                    // Skipped when the plate at that index no longer exists; the flag goes to
                    // whichever plate now has that index.
                    if (PlateIdx < Globals.CurrentPlates.Count)
                    {
                        Plate P = Globals.CurrentPlates[PlateIdx];
                        Event.LogGxP("PROTOCOL", "MODIFY", "PLATE", "Plate " + P.Idx.ToString() + "/" +
                            P.LabelAndType.ToString() + " dispense flag undone from " + (P.DontDispense ? "Don't Dispense" : "Dispense") +
                            " to " + (DontDispense ? "Don't Dispense" : "Dispense"));
                        P.DontDispense = DontDispense;
                    }
                }
                catch { }
            }
        }
        #endregion

        #region Undo/redo public methods

        /// <summary>
        /// Stores a Well's state at the time of undo point creation, which is used
        /// to revert the Well's state when the undo point is undone (currently only
        /// used for protocol wells)
        /// </summary>
        public class UndoWell
        {
            public List<FluidData> FluidDataList;
            public List<ClassData> ClassDataList;
            public List<int> MetaDataIDs;
            public int RandomRow = -1, RandomCol = -1;
            public bool Locked, JunkWell;

            public UndoWell(Well SaveWell)
            {
                FluidDataList = SaveWell.GetFluidDataCopy();
                ClassDataList = SaveWell.GetClassDataCopy();
                // A null ID list stays null rather than becoming empty, so restore hands back what
                // the well had.
                if (SaveWell.MetaDataIDs != null)
                    MetaDataIDs = new List<int>(SaveWell.MetaDataIDs);

                if (SaveWell.RandomizedWellAtThisLocation != null)
                {
                    RandomRow = SaveWell.RandomizedWellAtThisLocation.Row;
                    RandomCol = SaveWell.RandomizedWellAtThisLocation.Col;
                }

                Locked = SaveWell.Locked;
                JunkWell = SaveWell.JunkWell;
            }
        } // UndoWell

        // create undo points with a description (for cases where we know the description but no UI key)
        static private UndoPoint CreateUndoPointWithDescription(int Category, string Description)
        {
            UndoPoint P = CreateSpecificUndoPoint(Category);

            P.Description = Description;

            // Oldest points fall off the tail once the list reaches UNDO_DEPTH (20), so at most 20
            // points are kept counting the new one.
            while (UndoLists[Category].Count >= UNDO_DEPTH)
            {
                UndoLists[Category].RemoveLast();
            }

            // The newest point is at the head; Undo and CancelUndo both take the head.
            UndoLists[Category].AddFirst(P);
            // The new point stays open, and Save calls add to it, until CloseUndo or CancelUndo
            // clears it.
            CurrentUndoPoints[Category] = P;

            UpdateToolTips(Category);

            return P;
        }
        static private UndoPoint CreateUndoPointWithDescription(string Description) =>
            CreateUndoPointWithDescription(PROTOCOL, Description);

        // create undo point with a key to get a description from UILocalization
        static private UndoPoint CreateUndoPointWithKey(int Category, string DescriptionKey) =>
            CreateUndoPointWithDescription(Category, UILocalization.GetString(DescriptionKey, false));
        static private UndoPoint CreateUndoPointWithKey(string DescriptionKey) =>
            CreateUndoPointWithKey(PROTOCOL, DescriptionKey);
        #endregion

        #region Undo/redo tool entries (ribbon/menu)
        // create an Undo Point for a category
        static private UndoPoint CreateSpecificUndoPoint(int Category)
        {
            UndoPoint P;

            // Every category gets a protocol point since the protocol is the only category.
            P = new ProtocolUndoPoint();

            P.Category = Category;
            // Starting a point marks the protocol dirty even if nothing is saved into it
            // afterwards.
            Globals.CurrentProtocol.MarkDirty();

            return P;
        }

        // do any action necessary after executing an Undo Point for a given category
        static private void UndoSpecific(int Category, UndoPoint UndoThis)
        {
            Select.ClearSelection();
            Globals.MultiPlate.SizeAndPlacePlates();
            Globals.CurrentProtocol.ReCalculateAfterBulkWellChanges();
            // Undo points are always ProtocolUndoPoint, so this cast does not give null here.
            ProtocolUndoPoint P = UndoThis as ProtocolUndoPoint;

            // Brings back the plate that was current when the point was created.
            Globals.MultiPlate.SetCurrentPlate(P.CurrentVPlateIdx);

            Globals.CurrentProtocol.MarkDirty();
        }

        // Update main toolbars for changes in Undo/Redo
        static private void UpdateToolTips(int Category)
        {
            BridelorRibbon R = Globals.MainWindow.TheRibbon;
            // The tooltip always shows the protocol list, whatever category is passed.
            if (UndoLists[0].Count > 0)
            {
                LinkedListNode<UndoPoint> Found;
                Found = UndoLists[0].First;
                R.UndoBtn.ToolTipDescription = Found.Value.Description;
            }
            else
            {
                R.UndoBtn.ToolTipDescription = null;
            }
        }

        // clean up after an undo operation
        static private void AfterUndo(int Category) { }

        // internal state
        static private ProtocolUndoPoint CurrentProtocolUndoPoint =>
            CurrentUndoPoints[UndoRedo.PROTOCOL] as ProtocolUndoPoint;

        // Returns 'true' when there is an undo action and <Category> is valid
        static public bool CanUndo
        {
            get
            {
                if (InferredCategory == INVALID)
                    return false;

                return UndoLists[InferredCategory].Count > 0;
            }
        }

        static public void Undo()
        {
            int Category = InferredCategory;

            if (!CanUndo)
                return;

            // An open point still sits at the head of the list, so undoing now would replay the
            // edit that is still being recorded; the caller must close or cancel it first.
            if (UndoIsOpen(Category))
            {
                if (Utils.AtDebugLevel2) logger.Warn("Undo called with an Undo point creation active;");
                return;
            }

            LinkedListNode<UndoPoint> Found;

            Found = UndoLists[Category].First;
            // Removing the point before running it means a step that throws cannot leave the same
            // point at the head of the list to be undone again; the point is gone either way.
            UndoLists[Category].RemoveFirst();

            UndoPoint UndoThis = Found.Value;

            logger.Debug("Undoing '" + UndoThis.Description + "'");

            Message.ShowNotification(Notifications.Undoing, false, UndoThis.Description,
                /* display once? */ false, -1, false, false, false, null, true);

            // Undoing must be set before the steps run: steps change wells, fluids and protocol
            // values, and those setters call the Save methods, which must not record into a point
            // while an undo is replaying.
            Undoing = true;
            UndoThis.Undo(UndoThis.Description);
            // This reset is not in a finally block; each step swallows its own exceptions, but a
            // throw from AfterUndoSteps would leave Undoing set and every later undo point
            // creation would be silently refused.
            Undoing = false;

            UndoSpecific(Category, UndoThis);
            Globals.SendGlobalEvent(GlobalEvents.UndoOccured, Category);

            UpdateToolTips(Category);
        }
        #endregion

        #region Undo/redo reset/clear tool methods
        static public void ClearUndoRedo(int Category)
        {
            // Clearing the current point too means no later Save call adds to a point no longer in
            // the list.
            CurrentUndoPoints[Category] = null;
            UndoLists[Category].Clear();
            UpdateToolTips(Category);
        }

        // for temporary back compatibility
        static public void ClearProtocolUndoRedo() => ClearUndoRedo(PROTOCOL);
        static public void ClearUndoRedo() => ClearProtocolUndoRedo();

        // close an Undo Point (i.e. no further changes will be allowed for the current undo)
        static public void CloseUndo(int Category)
        {
            if (Undoing)
                return;
            // Closing is ignored while undoing, so step code that calls CloseUndo cannot change
            // the open point mid-undo.
            CurrentUndoPoints[Category] = null;
        }

        // temporary back compatibility
        static public void CloseProtocolUndo() => CloseUndo(PROTOCOL);
        static public void CloseUndo() => CloseProtocolUndo();
        #endregion

        #region Undo/redo tool make/break methods and smarties
        // cancel the current undo for supplied category
        static public void CancelUndo(int Category)
        {
            if (Undoing || !UndoIsOpen(Category))
                return;

            CurrentUndoPoints[Category] = null;
            // The open point is the head of the list, so removing the first entry drops it without
            // running any of its steps.
            UndoLists[Category].RemoveFirst();

            UpdateToolTips(Category);
        }
        // back compatibility, remove asap
        static public void CancelProtocolUndo() => CancelUndo(PROTOCOL);
        static public void CancelUndo() => CancelProtocolUndo();
        #endregion
        #endregion
    }
    #endregion
}
