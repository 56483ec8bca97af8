/*
 * Reads the PCR metadata attached to the current protocol's wells and fluids, tags selected wells
 * with a PCR task, and recomputes each well's PCR warnings. The extract methods turn a well's or
 * fluid's metadata IDs into Meta objects through Meta.MetaDataList against
 * Globals.CurrentProtocol, and each returns the first matching tag it finds. Assigning or removing
 * a task rewrites the selected wells inside one undo point and then calls UpdateWellWarnings. That
 * method picks one well, the selection or every plate's wells, and checks each through
 * _UpdateWellWarnings, which uses both extract methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bridelor
{
    public static class PCR
    {
        public static bool SupportQuant = false; // the whole qPCR fluid stuff is not quite finished

        /// <summary>
        /// Returns on the first task or group tag in list order: a task gives (task, null), a group
        /// gives (Unknown, group), and neither gives (Undefined, null); for a list of [group, task]
        /// the result is (Unknown, group).
        /// </summary>
        public static (PCRTasks Task, MetaPCRGroup Grp) ExtractWellMetaData(List<Meta> MetaList)
        {
            foreach (Meta MD in MetaList)
            {
                if (MD is MetaPCRTask mpt)
                    return (mpt.Task, null);
                if (MD is MetaPCRGroup mpg)
                    return (PCRTasks.Unknown, mpg);
            }
            return (PCRTasks.Undefined, null);
        }

        public static (PCRTasks Task, MetaPCRGroup Grp) ExtractWellMetaData(Well w)
        {
            return ExtractWellMetaData(Meta.MetaDataList(Globals.CurrentProtocol, w.MetaDataIDs));
        }

        /// <summary>
        /// The first MetaPCRFluid in the list wins, and the tag itself is returned alongside its
        /// actor so callers can read further fields such as the reporter.
        /// </summary>
        public static (PCRActors Actor, MetaPCRFluid Fld) ExtractFluidMetaData(List<Meta> MetaList)
        {
            foreach (Meta MD in MetaList)
            {
                if (MD is MetaPCRFluid mpf)
                    return (mpf.Actor, mpf);
            }
            return (PCRActors.Undefined, null);
        }

        public static (PCRActors Actor, MetaPCRFluid Fld) ExtractFluidMetaData(Fluid f)
        {
            return ExtractFluidMetaData(Meta.MetaDataList(Globals.CurrentProtocol, f.GetMetaDataIDs(false)));
        }

        /// <summary>
        /// Extract MM-actor, primer-actor and sample-actor fluids in three lists. Used by Analyze
        /// </summary>
        /// <returns></returns>
        public static (List<Fluid> MM, List<Fluid> Primers, List<Fluid> Samples, bool NotAllTotalVol) GetActorLists()
        {
            List<Fluid> m = new List<Fluid>();
            List<Fluid> p = new List<Fluid>();
            List<Fluid> s = new List<Fluid>();
            bool ntv = false;
            foreach (Fluid f in Globals.CurrentProtocol.Fluids)
            {
                bool found = false;
                foreach (Meta MD in Meta.MetaDataList(Globals.CurrentProtocol, f.GetMetaDataIDs(false)))
                {
                    if (MD is MetaPCRFluid mpf)
                    {
                        found = true;
                        switch (mpf.Actor)
                        {
                            case PCRActors.MM: m.Add(f); break;
                            case PCRActors.Primer: p.Add(f); break;
                            case PCRActors.Sample: s.Add(f); break;
                        }
                        // A fluid with more than one PCR fluid tag is added once per tag, and the
                        // flag is raised as soon as any tagged fluid with a defined actor does not
                        // use total volume.
                        if (mpf.Actor != PCRActors.Undefined && !f.Calc_UsesTotalVol)
                            ntv = true;
                    }
                }
            }

            return (m, p, s, ntv);
        }

        public static void AssignTask(string task_string)
        {
            PCRTasks task;
            // Matching ignores case; an unrecognised string returns before any undo point is
            // created, so nothing changes.
            switch (task_string.ToLower())
            {
                case "unknown": task = PCRTasks.Unknown; break;
                case "standard": task = PCRTasks.Standard; break;
                case "ntc": task = PCRTasks.NTC; break;
                default: return;
            }

            _SetTaskToSelection(task, "S.Undo.PCRTaskAssign");
        }

        public static void RemoveTask()
        {
            _SetTaskToSelection(PCRTasks.Undefined, "S.Undo.PCRTaskRemove");
        }

        private static void _SetTaskToSelection(PCRTasks task, string undokey)
        {
            if (Select.NoSelection)
                return;

            // One shared metadata ID per task is looked up once and reused for every selected
            // well.
            int TaskMetaTagID = Globals.CurrentProtocol.GetSingletonPCRTaskMetaDataID(task);

            UndoRedo.CreateWellsUndoPoint(undokey);
            // The undo point is opened before any well is touched and closed in finally, so an
            // exception part-way through still closes it and still refreshes warnings.
            try
            {
                foreach (SelectedWell SW in Select.SelectedWells)
                {
                    Well w = SW.TheVisualWell.ViewedWell;
                    // Each well's data is saved to the undo point before its tag list is changed.
                    UndoRedo.SaveWellData(w);
                    if (w.MetaDataIDs == null)
                        w.MetaDataIDs = new List<int>();

                    // Walking backwards keeps RemoveAt from shifting entries not yet visited; IDs
                    // that no longer resolve to metadata are dropped along with old task and group
                    // tags.
                    for (int idx = w.MetaDataIDs.Count - 1; idx >= 0; idx--)
                    {
                        Meta MD = Globals.CurrentProtocol.GetMeta(w.MetaDataIDs[idx]);
                        if (MD == null || MD is MetaPCRTask || MD is MetaPCRGroup)
                            w.MetaDataIDs.RemoveAt(idx);
                    }
                    // The new ID replaces all removed task and group tags; RemoveTask passes
                    // Undefined here, so that task's ID is what gets appended.
                    w.MetaDataIDs.Add(TaskMetaTagID);
                }
            }
            finally
            {
                UndoRedo.CloseUndo();
                UpdateWellWarnings(Select.SelectedWells);
            }
        }

        /// <summary>
        /// True if the protocol has any PCR related meta data
        /// </summary>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public static bool HasPCRMetaData(Protocol protocol)
        {
            // A null protocol counts as having no PCR metadata.
            if (protocol == null)
                return false;

            foreach (var kvp in protocol.MetaData)
                if (kvp.Value is MetaPCR)
                    return true;
            return false;
        }


        /// <summary>
        /// PCR warnings call this to ensure the right highlighting after selection changed
        /// </summary>
        /// <param name="SelectedWells"></param>
        public static void UpdateWellWarnings(List<SelectedWell> SelectedWells = null, Well OneWell = null, bool NewProtocol = false)
        {
            // One well?
            if (OneWell != null)
            {
                // A single well takes precedence over the other arguments.
                _UpdateWellWarnings(OneWell);
                return;
            }

            // A selection (i.e. new selection or updated selection after change)
            else if (SelectedWells != null)
            {
                // The argument only chooses this branch; the wells processed are read from
                // Select.SelectedWells.
                foreach (SelectedWell sw in Select.SelectedWells)
                    _UpdateWellWarnings(sw.TheVisualWell.ViewedWell);
                return;
            }

            // Do all plates/wells notify if new protocol opened
            if (NewProtocol && !HasPCRMetaData(Globals.CurrentProtocol))
                return;

            // Without a well or selection every well of every plate is checked, unless a newly
            // opened protocol has no PCR metadata at all.
            foreach (Plate p in Globals.CurrentProtocol.PlateList)
                for(int r = 0; r < p.Rows; r++)
                    for(int c = 0; c < p.Cols; c++)
                        _UpdateWellWarnings(p.Wells[r,c]);

        }

        // Make sure warnings are set correctly
        private static void _UpdateWellWarnings(Well w)
        {
            // Warnings are cleared first so a well whose task was removed ends with none.
            w.ClearPCRWarnings();

            PCRTasks Task = ExtractWellMetaData(w).Task;
            if (Task == PCRTasks.Undefined)
                return;

            bool HasSample = false;
            List<PCRReporters> Reporters = new List<PCRReporters>();

            // Reporter assignments conflict with duplicated reporters
            List<int> ids = w.GetFluidIDs();
            // Fluid IDs missing from FluidsByID are skipped.
            foreach(int id in ids)
            {
                Fluid f;
                Globals.CurrentProtocol.FluidsByID.TryGetValue(id, out f);
                if (f == null)
                    continue;
                var (Actor, Meta) = ExtractFluidMetaData(f);
                switch (Actor)
                {
                    case PCRActors.Primer:
                        // Meta is the tag that produced the Primer actor, so it is not null here;
                        // undefined reporters are not tracked.
                        PCRReporters reporter = Meta.Reporter;
                        if (reporter == PCRReporters.Undefined)
                            break;

                        // Duplicates?
                        if (Reporters.Contains(reporter))   
                            w.PCRDupReporter = true;
                        else
                            Reporters.Add(reporter);    // Track reporters
                        break;

                    case PCRActors.Sample:
                        // The second sample fluid in a well sets the multi-sample warning; two
                        // primers with the same reporter set the duplicate-reporter warning in the
                        // same way.
                        if (HasSample)      // more than one sample?
                            w.PCRMultiSample = true;
                        HasSample = true;
                        break;
                }
            }
        }        
    }
}
