/*
 * Defines the program's WPF routed commands as static fields, and the static handlers that carry
 * them out. Field initializers create part of the commands and the static constructor creates the
 * rest, all before any member is used. A window must call one of the binding methods to attach
 * command, Executed handler and CanExecute handler triples to one of its elements, and only then
 * do its menus and keys act. Most Executed handlers write a user log entry and hand off to a
 * dialog or a static service such as Protocol, RunUX, CopyPaste or Globals.MultiPlate. CanExecute
 * handlers enable commands from shared state: whether the run view is active, the selection, the
 * current plate or well, and the undo or report state.
 */
using System;
using System.Windows;
using System.Windows.Input;

using log4net;


namespace Bridelor
{
    /// <summary>
    /// Various command bindings
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// These fields have no initializer and are assigned in CommandsSpecific. The static
        /// constructor runs that method before any member of Commands is first touched, so code
        /// outside the class does not see them as null.
        /// </summary>
        public static RoutedUICommand CellCharacterizationCommand;
        public static RoutedUICommand AddFluidCommand;
        public static RoutedUICommand TitrationSequenceCommand;
        public static RoutedUICommand TargetedSequenceCommand;
        public static RoutedUICommand SynergyCommand;
        public static RoutedUICommand QuickPlateCommand;        
        public static RoutedUICommand EnzymeProfileCommand;        
        public static RoutedUICommand PCRCommand;
        public static RoutedUICommand PCRFluidsCommand;
        public static RoutedUICommand PCRAssignTaskCommand;
        public static RoutedUICommand PCRRemoveTaskCommand;

        /// <summary>
        /// Well-level commands for backfill, randomization, junk wells, locking and zoom. Most of
        /// them are bound with SelectionNeeded_CanExecute or a state-specific gate, so they stay
        /// disabled until something on the plate qualifies.
        /// </summary>
        public static RoutedUICommand BackfillCommand;
        public static RoutedUICommand RemoveBackfillCommand;
        public static RoutedUICommand SelectBackfillCommand;
        public static RoutedUICommand RandomizeCommand;
        public static RoutedUICommand RemoveRandomizeCommand;
        public static RoutedUICommand CopyRandomizeCommand;
        public static RoutedUICommand PasteRandomizeCommand;
        public static RoutedUICommand JunkWellCommand;
        public static RoutedUICommand RemoveJunkWellCommand;
        public static RoutedUICommand LockCommand;
        public static RoutedUICommand ZoomCommand;
        public static RoutedUICommand RemoveLockCommand;

        /// <summary>
        /// Plate-level commands. RemovePlate is the one among them that is bound with
        /// MultPlatesNeeded_CanExecute. The others use MainCommands_CanExecute.
        /// </summary>
        public static RoutedUICommand NewPlateCommand;
        public static RoutedUICommand RemovePlateCommand;
        public static RoutedUICommand ClearPlateCommand;
        public static RoutedUICommand CopyPlateCommand;
        public static RoutedUICommand ReplicatePlateCommand;
        public static RoutedUICommand OnePlateCommand;
        public static RoutedUICommand AllPlatesCommand;

        public static RoutedUICommand EditPlateCommand;
        public static RoutedUICommand ZoomPlateCommand;

        /// <summary>
        /// PasteSpecial, PlatePrev and PlateNext are the three commands in CommandsSpecific that
        /// are created with key gestures attached.
        /// </summary>
        public static RoutedUICommand PasteSpecialCommand;
        public static RoutedUICommand PlatePrevCommand;
        public static RoutedUICommand PlateNextCommand;
        public static RoutedUICommand PlateMoveToBegCommand;
        public static RoutedUICommand PlateMoveToEndCommand;
        public static RoutedUICommand PlateMovePrevCommand;
        public static RoutedUICommand PlateMoveNextCommand;

        public static RoutedUICommand MinimizeRibbonCommand;

        /// <summary>
        /// log4net returns the same logger for the same name, so every handler here writes to the
        /// shared "Debug", "User" and "GxP" loggers configured elsewhere.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("Debug");
        /// <summary>
        /// Receives the "(user)" entries that the Executed handlers write when a command fires.
        /// </summary>
        private static ILog user_logger = LogManager.GetLogger("User");
        private static ILog gxp_logger = LogManager.GetLogger("GxP");

        /// <summary>
        /// Assigns the commands declared at the top of the class. It is called from the static
        /// constructor, after the field initializers further down have run. Each command gets
        /// Commands as its owner type.
        /// </summary>
        private static void CommandsSpecific()
        {
            // RoutedUICommand takes text, then name, then owner type, so the first string becomes
            // the command's Text and the second its Name.
            CellCharacterizationCommand = new RoutedUICommand("CellCharacterization", "Cell Characterization", typeof(Commands));
            AddFluidCommand = new RoutedUICommand("AddFluid", "Add Fluid", typeof(Commands));
            TitrationSequenceCommand = new RoutedUICommand("TitrationSequence", "Titration Sequence", typeof(Commands));
            TargetedSequenceCommand = new RoutedUICommand("TargetedSequence", "Targeted Titration Sequence", typeof(Commands));
            SynergyCommand = new RoutedUICommand("Synergy", "Synergy", typeof(Commands));
            QuickPlateCommand = new RoutedUICommand("QuickPlate", "Quick Plate", typeof(Commands));
            EnzymeProfileCommand = new RoutedUICommand("EnzymeProfile", "Enzyme Profile", typeof(Commands));
            PCRCommand = new RoutedUICommand("PCR", "PCR", typeof(Commands));
            PCRFluidsCommand = new RoutedUICommand("PCRFluids", "PCR Fluids", typeof(Commands));
            PCRAssignTaskCommand = new RoutedUICommand("PCRAssign", "PCR Assign Task", typeof(Commands));
            PCRRemoveTaskCommand = new RoutedUICommand("PCRRemove", "PCR Remove Task", typeof(Commands));

            BackfillCommand = new RoutedUICommand("Backfill", "Backfill", typeof(Commands));
            RemoveBackfillCommand = new RoutedUICommand("RemoveBackfill", "Remove Backfill", typeof(Commands));
            SelectBackfillCommand = new RoutedUICommand("SelectBackfill", "Select Normalization Group", typeof(Commands));
            RandomizeCommand = new RoutedUICommand("Randomize", "Randomize", typeof(Commands));
            RemoveRandomizeCommand = new RoutedUICommand("Remove Randomize", "Remove Randomize", typeof(Commands));
            CopyRandomizeCommand = new RoutedUICommand("Copy Randomize", "Copy Randomize", typeof(Commands));
            PasteRandomizeCommand = new RoutedUICommand("Paste Randomize", "Paste Randomize", typeof(Commands));
            JunkWellCommand = new RoutedUICommand("JunkWell", "JunkWell", typeof(Commands));
            RemoveJunkWellCommand = new RoutedUICommand("Remove JunkWell", "Remove JunkWell", typeof(Commands));
            LockCommand = new RoutedUICommand("Lock", "Lock", typeof(Commands));
            ZoomCommand = new RoutedUICommand("Zoom", "Zoom", typeof(Commands));
            RemoveLockCommand = new RoutedUICommand("Remove Lock", "Remove Lock", typeof(Commands));

            NewPlateCommand = new RoutedUICommand("NewPlate", "New Plate", typeof(Commands));
            RemovePlateCommand = new RoutedUICommand("RemovePlate", "Remove Plate", typeof(Commands));
            ClearPlateCommand = new RoutedUICommand("ClearPlate", "Clear Plate", typeof(Commands));
            CopyPlateCommand = new RoutedUICommand("CopyPlate", "Copy Plate", typeof(Commands));
            ReplicatePlateCommand = new RoutedUICommand("ReplicatePlate", "Replicate Plate", typeof(Commands));
            OnePlateCommand = new RoutedUICommand("OnePlate", "One Plate", typeof(Commands));
            AllPlatesCommand = new RoutedUICommand("AllPlates", "All Plates", typeof(Commands));

            EditPlateCommand = new RoutedUICommand("EditPlate", "Edit Plate", typeof(Commands));
            ZoomPlateCommand = new RoutedUICommand("ZoomPlate", "Zoom Plate", typeof(Commands));

            PlateMoveToBegCommand = new RoutedUICommand("PlateMoveToBeg", "Plate Move to Beginning", typeof(Commands));
            PlateMoveToEndCommand = new RoutedUICommand("PlateMoveToEnd", "Plate Move to End", typeof(Commands));
            PlateMovePrevCommand = new RoutedUICommand("PlateMovePrev", "Plate Move Previous", typeof(Commands));
            PlateMoveNextCommand = new RoutedUICommand("PlateMoveNext", "Plate Move Next", typeof(Commands));

            MinimizeRibbonCommand = new RoutedUICommand("MinimizeRibbon", "Minimize Ribbon", typeof(Commands));

            // A fresh InputGestureCollection is built for each of the three commands below, so
            // each command receives a list that holds only its own gesture.
            InputGestureCollection input = new InputGestureCollection();
            input.Add(new KeyGesture(System.Windows.Input.Key.V, ModifierKeys.Control | ModifierKeys.Alt));
            // Binds Ctrl+Alt+V to Paste Special. Plain Ctrl+V stays with
            // ApplicationCommands.Paste, whose handler passes false where Paste Special passes
            // true.
            PasteSpecialCommand = new RoutedUICommand("PasteSpecial", "Paste Special", typeof(Commands), input);

            input = new InputGestureCollection();
            input.Add(new KeyGesture(System.Windows.Input.Key.Prior, ModifierKeys.None)); // Keyboard PageUp
            PlatePrevCommand = new RoutedUICommand("PlatePrev", "Previous Plate", typeof(Commands), input);

            input = new InputGestureCollection();
            input.Add(new KeyGesture(System.Windows.Input.Key.Next, ModifierKeys.None)); // Keyboard PageDown
            PlateNextCommand = new RoutedUICommand("PlateNext", "Next Plate", typeof(Commands), input);
        }

        /// <summary>
        /// Adds the editing, fluid, plate and well bindings for the main window.
        /// CreateMainCommandBindings calls it after adding the file, run and device bindings. Most
        /// bindings use MainCommands_CanExecute, so they switch off while the run view is active.
        /// </summary>
        private static void CreateMainCommandBindingsSpecific(UIElement uie)
        {
            // The fluid-list commands are bound here for the main window and bound again by
            // CreateFluidEditCommandBindings for fluid edit elements, with the same handlers.
            uie.CommandBindings.Add(new CommandBinding(EditFluidCommand, EditFluidCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(RemoveFluidCommand, RemoveFluidCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(FluidsCopyCommand, FluidsCopyCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(FluidsPasteCommand, FluidsPasteCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(FluidsReplaceCommand, FluidsReplaceCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveToTopCommand, MoveToTopCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveToBottomCommand, MoveToBottomCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveUpCommand, MoveUpCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveDownCommand, MoveDownCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(TitrationSequenceCommand, TitrationSequenceCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(TargetedSequenceCommand, TargetedSequenceCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(AddFluidCommand, AddFluidCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(CellCharacterizationCommand, CellCharacterizationCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(SynergyCommand, SynergyCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(QuickPlateCommand, QuickPlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(EnzymeProfileCommand, EnzymeProfileCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PCRCommand, PCRCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PCRFluidsCommand, PCRFluidsCommand_Executed, MainCommands_CanExecute));
            // PCR task assignment and removal, like Backfill, Randomize, JunkWell, Lock and Zoom,
            // need a current selection and no active run view.
            uie.CommandBindings.Add(new CommandBinding(PCRAssignTaskCommand, PCRAssignTaskCommand_Executed, SelectionNeeded_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PCRRemoveTaskCommand, PCRRemoveTaskCommand_Executed, SelectionNeeded_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(BackfillCommand, BackfillCommand_Executed, SelectionNeeded_CanExecute));
            // Remove Backfill is enabled only when the selection already has backfill. Select
            // Normalization Group instead checks the single current well.
            uie.CommandBindings.Add(new CommandBinding(RemoveBackfillCommand, RemoveBackfillCommand_Executed, RemoveBackfill_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(SelectBackfillCommand, SelectBackfillCommand_Executed, CurrentWellHasBackfill_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(RandomizeCommand, RandomizeCommand_Executed, SelectionNeeded_CanExecute));
            // Remove Randomize looks at the current plate's randomized flag, while Copy and Paste
            // Randomize use the general gate.
            uie.CommandBindings.Add(new CommandBinding(RemoveRandomizeCommand, RemoveRandomizeCommand_Executed, RemoveRandomize_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(CopyRandomizeCommand, CopyRandomizeCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PasteRandomizeCommand, PasteRandomizeCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(JunkWellCommand, JunkWellCommand_Executed, SelectionNeeded_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(RemoveJunkWellCommand, RemoveJunkWellCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(LockCommand, LockCommand_Executed, SelectionNeeded_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(RemoveLockCommand, RemoveLockCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ZoomCommand, ZoomCommand_Executed, SelectionNeeded_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(NewPlateCommand, NewPlateCommand_Executed, MainCommands_CanExecute));
            // Removing a plate needs at least two plates. With one plate loaded, Count > 1 is
            // false and the command is greyed out.
            uie.CommandBindings.Add(new CommandBinding(RemovePlateCommand, RemovePlateCommand_Executed, MultPlatesNeeded_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ClearPlateCommand, ClearPlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(CopyPlateCommand, CopyPlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ReplicatePlateCommand, ReplicatePlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(OnePlateCommand, OnePlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(AllPlatesCommand, AllPlatesCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(EditPlateCommand, EditPlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ZoomPlateCommand, ZoomPlateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PasteSpecialCommand, PasteSpecialCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlatePrevCommand, PlatePrevCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateNextCommand, PlateNextCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMoveToBegCommand, PlateMoveToBegCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMoveToEndCommand, PlateMoveToEndCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMovePrevCommand, PlateMovePrevCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMoveNextCommand, PlateMoveNextCommand_Executed, MainCommands_CanExecute));

            // The standard application commands are routed to this program's plate and well
            // handlers. Here Delete removes well fluid, which differs from the fluid edit
            // bindings, where Delete removes fluids.
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, SelectAllCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, DeleteCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, CutCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MinimizeRibbonCommand, MinimizeRibbonCommand_Executed, MainCommands_CanExecute));
        }

        /// <summary>
        /// Gives a plate edit element its own bindings for the four plate-move commands, with the
        /// same handlers and gate as the main window, plus the editor's Add command.
        /// </summary>
        public static void CreatePlateEditWindowCommandBindings(UIElement uie)
        {          
            uie.CommandBindings.Add(new CommandBinding(PlateMoveToBegCommand, PlateMoveToBegCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMoveToEndCommand, PlateMoveToEndCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMovePrevCommand, PlateMovePrevCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(PlateMoveNextCommand, PlateMoveNextCommand_Executed, MainCommands_CanExecute));
            // This binding has no CanExecute handler. When a binding has only an Executed handler,
            // WPF treats the command as enabled wherever the binding is reached, including while
            // the run view is active.
            uie.CommandBindings.Add(new CommandBinding(AddCommand, FluidPlateEditor.Editor.AddCommand_Executed));
        }

        /// <summary>
        /// Add Fluid, Titration Sequence and Targeted Sequence all open the same TitrationWindow,
        /// on pages 0, 1 and 2 in that order.
        /// </summary>
        public static void AddFluidCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Add Fluid (user)");
            Globals.TitrationWindow.ShowPage(0);
        }
        public static void TitrationSequenceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Titration Sequence (user)");
            Globals.TitrationWindow.ShowPage(1);
        }
        public static void TargetedSequenceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Targeted Sequence (user)");
            Globals.TitrationWindow.ShowPage(2);
        }
        /// <summary>
        /// Synergy, Cell Characterization, QuickPlate, Enzyme Profile and the PCR windows each open
        /// through their own static ShowBlocking call, and take no parameter from the command.
        /// </summary>
        public static void SynergyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Synergy (user)");
            SynergyWindow.ShowBlocking();
        }
        public static void CellCharacterizationCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Cell Characterization (user)");
            CellCharacterizationWindow.ShowBlocking();
        }
        public static void QuickPlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("QuickPlate (user)");
            QuickPlateWindow.ShowBlocking();
        }
        public static void EnzymeProfileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("EnzymeProfile (user)");
            EnzymeWindow.ShowBlocking();
        }
        public static void PCRCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("PCR (user)");
            PCRWindow.ShowBlocking();
        }
        public static void PCRFluidsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("PCR Fluids (user)");
            PCRFluidsWindow.ShowBlocking();
        }
        /// <summary>
        /// The command parameter is logged with ?. so that a null parameter logs as an empty
        /// string. It is passed on with "as string", so a non-string parameter reaches AssignTask
        /// as null.
        /// </summary>
        public static void PCRAssignTaskCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug($"PCR Assign Task {e.Parameter?.ToString()} (user)");
            PCR.AssignTask(e.Parameter as string);
        }
        public static void PCRRemoveTaskCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("PCR Remove Task (user)");
            PCR.RemoveTask();
        }
        /// <summary>
        /// Backfill and Randomize act on the current selection, which their CanExecute gate
        /// requires to exist.
        /// </summary>
        public static void BackfillCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Backfill (user)");
            Backfill.PromptAndBackfill();
        }
        public static void RemoveBackfillCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Remove Backfill (user)");
            Backfill.RemoveBackfill();
        }
        public static void SelectBackfillCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Select Normalize Group (user)");
            Backfill.SelectBackfill();
        }
        public static void RandomizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Randomize (user)");
            Randomize.RandomizeSelected();
        }
        public static void RemoveRandomizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Remove Randomize (user)");
            Randomize.RemoveRandomizeOnCurrentPlate();
        }
        public static void CopyRandomizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Copy Randomization (user)");
            Randomize.PromptAndCopyRandomize();
        }
        public static void PasteRandomizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Paste Randomization (user)");
            Randomize.PasteRandomize();
        }
        /// <summary>
        /// Junk Well and Lock act on the selected wells through Globals.MultiPlate, and are gated
        /// by SelectionNeeded_CanExecute.
        /// </summary>
        public static void JunkWellCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Junk Well (user)");
            Globals.MultiPlate.JunkWellSelected();
        }
        public static void RemoveJunkWellCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Unjunkwell Plates (user)");
        }
        public static void LockCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Lock (user)");
            Globals.MultiPlate.LockSelected();
        }
        /// <summary>
        /// Zooms to the first entry of the selected plates list and ignores the rest. It relies on
        /// the selection gate to supply at least one. Globals.ZoomCommandExecute is set only after
        /// the zoom call returns, so it is left unset if ZoomToWells throws.
        /// </summary>
        public static void ZoomCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Zoom (user)");
            var plates = Globals.MainWindow.TheVisualMultiPlate.GetSelectedPlates();
            Globals.MainWindow.Zoomer.ZoomToWells(plates[0]);
            Globals.ZoomCommandExecute = true;
        }
        /// <summary>
        /// The unlock, new, remove, clear, copy and replicate plate handlers write no user log
        /// entry here, unlike most other handlers.
        /// </summary>
        public static void RemoveLockCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.MultiPlate.AskForUnlockPlate();
        }
        public static void NewPlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.MultiPlate.NewPlate();
        }
        public static void RemovePlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.MultiPlate.AskForRemovePlate();
        }
        public static void ClearPlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.MultiPlate.AskForClearPlate();
        }
        /// <summary>
        /// Copy Plate puts the whole plate on the clipboard with ClipTypes.Plate. The general Copy
        /// command uses PlateOrWellFluids instead.
        /// </summary>
        public static void CopyPlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CopyPaste.CopyToClipboard(CopyPaste.ClipTypes.Plate, false);
        }
        public static void ReplicatePlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.MultiPlate.ReplicatePlate();
        }
        /// <summary>
        /// One Plate passes -1 to SizeAndCenterPlate. All Plates calls SizeAndCenterAllPlates with
        /// no argument.
        /// </summary>
        public static void OnePlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("One Plate (user)");
            Globals.MultiPlate.SizeAndCenterPlate(-1);
        }
        public static void AllPlatesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("All Plates (user)");
            Globals.MultiPlate.SizeAndCenterAllPlates();
        }
        /// <summary>
        /// Toggles the ribbon's minimized state through the main window's ribbon. Each execution
        /// flips it once.
        /// </summary>
        public static void MinimizeRibbonCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Minimize Ribbon toggle (user)");
            Globals.MainWindow.TheRibbon.MinimizeRibbonToggle();
        }

        /// <summary>
        /// Opens the user guide PDF by file name through Utils.OpenDocumentUsingStart. It is bound
        /// to ApplicationCommands.Help, so the standard help gesture fires it.
        /// </summary>
        public static void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Help (user)");
            Utils.OpenDocumentUsingStart("Single Cell Dispensing Software User Guide.pdf");
        }
        /// <summary>
        /// Select All selects the wells of the current plate, not every plate.
        /// </summary>
        public static void SelectAllCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Select All (user)");
            Select.SelectCurrentPlateWells();
        }
        /// <summary>
        /// The main window's Delete goes through a prompt before removing well fluid, as Cut does
        /// below.
        /// </summary>
        public static void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Delete --> Remove Well Fluid (user)");
            CopyPaste.PromptAndRemoveWellFluid();
        }
        public static void CutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Cut Well Fluid (user)");
            CopyPaste.PromptAndCutWellFluid();
        }

        /// <summary>
        /// Copy and Paste both use ClipTypes.PlateOrWellFluids with false. Paste runs through the
        /// threaded paste path.
        /// </summary>
        public static void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Copy (user)");
            CopyPaste.CopyToClipboard(CopyPaste.ClipTypes.PlateOrWellFluids, false);
        }
 
        public static void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Paste (user)");
            CopyPaste.PasteFromClipboard_Threaded(CopyPaste.ClipTypes.PlateOrWellFluids, false);
        }

        /// <summary>
        /// Edit Plate, Zoom Plate, Previous Plate and Next Plate write their user log entry only
        /// when Utils.AtDebugLevel1 is true. The action runs either way.
        /// </summary>
        public static void EditPlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Utils.AtDebugLevel1)
            {
                user_logger.Debug("Edit Plate (user)");
            }
            Globals.FluidPlateEditorWindow.ShowBlocking("Plate");
        }

        public static void ZoomPlateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Utils.AtDebugLevel1)
            {
                user_logger.Debug("Zoom Plate (user)");
            }
            Globals.MultiPlate.SizeAndCenterWells(-1);
        }

        /// <summary>
        /// Same paste path as Paste, with true as the second argument. This is the only difference
        /// between the two handlers.
        /// </summary>
        public static void PasteSpecialCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Paste Special (user)");
            CopyPaste.PasteFromClipboard_Threaded(CopyPaste.ClipTypes.PlateOrWellFluids, true);
        }

        /// <summary>
        /// Fired by PageUp through the gesture attached in CommandsSpecific. PlateNext below is
        /// fired by PageDown.
        /// </summary>
        public static void PlatePrevCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Utils.AtDebugLevel1)
            {
                user_logger.Debug("Previous Plate (user)");
            }
            Globals.MultiPlate.PrevPlate();
        }

        public static void PlateNextCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Utils.AtDebugLevel1)
            {
                user_logger.Debug("Next Plate (user)");
            }
            Globals.MultiPlate.NextPlate();
        }

        /// <summary>
        /// The four plate-move handlers each pass -1 to Globals.MultiPlate. They are bound both on
        /// the main window and on plate edit elements.
        /// </summary>
        public static void PlateMoveToBegCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Plate Move to Beginning (user)");
            Globals.MultiPlate.MoveToBeginning(-1);
        }

        public static void PlateMoveToEndCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Plate Move to End (user)");
            Globals.MultiPlate.MoveToEnd(-1);
        }

        public static void PlateMovePrevCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Plate Move Previous (user)");
            Globals.MultiPlate.MovePrevious(-1);
        }

        public static void PlateMoveNextCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Plate Move Next (user)");
            Globals.MultiPlate.MoveNext(-1);
        }

        /// <summary>
        /// With one fluid or none, Count &lt;= 1 returns at once: nothing is logged and no prompt
        /// appears. At two or more, the selected fluids are prompted for and removed, and the event
        /// args are passed through to the protocol.
        /// </summary>
        public static void RemoveFluidCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Globals.CurrentProtocol.Fluids.Count <= 1)
            {
                return;
            }

            user_logger.Debug("Remove Fluid (user)");
            Utils.WriteToConsole("RemoveFluid command");
            Globals.CurrentProtocol.PromptAndRemoveSelectedFluids(e);
        }

        /// <summary>
        /// Passes the element that raised the command, cast with "as", so that a
        /// non-DependencyObject source arrives as null. The editor window is opened in "Fluid"
        /// mode.
        /// </summary>
        public static void EditFluidCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Edit Fluid (user)");
            Globals.FluidPlateEditorWindow.ShowBlocking("Fluid", e.OriginalSource as DependencyObject);
        }

        /// <summary>
        /// Copy, Paste and Replace act on the fluid list through static Fluid methods and take
        /// nothing from the event args.
        /// </summary>
        public static void FluidsCopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluids Copy (user)");
            Fluid.CopyFluids();
        }
        public static void FluidsPasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluids Paste (user)");
            Fluid.PasteFluids();
        }

        public static void FluidsReplaceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluids Replace (user)");
            Fluid.ReplaceFluids();
        }

        /// <summary>
        /// The four fluid-move handlers each pass the originating element to the current protocol.
        /// A source that is not a DependencyObject arrives as null.
        /// </summary>
        public static void MoveToTopCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluid Move to Top (user)");
            Globals.CurrentProtocol.MoveFluidToTop(e.OriginalSource as DependencyObject);
        }

        public static void MoveToBottomCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluid Move to Bottom (user)");
            Globals.CurrentProtocol.MoveFluidToBottom(e.OriginalSource as DependencyObject);
        }

        public static void MoveUpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluid Move Up (user)");
            Globals.CurrentProtocol.MoveFluidUp(e.OriginalSource as DependencyObject);
        }

        public static void MoveDownCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Fluid Move Down (user)");
            Globals.CurrentProtocol.MoveFluidDown(e.OriginalSource as DependencyObject);
        }

        /// <summary>
        /// These initializers run in textual order before the static constructor body. So
        /// EditFluidCommand, AddCommand and the rest already exist when CommandsSpecific runs and
        /// when any binding method reads them.
        /// </summary>
        public static RoutedUICommand SettingsCommand = new RoutedUICommand("Options", "Options", typeof(Commands));
        public static RoutedUICommand EditFluidCommand = new RoutedUICommand("EditFluid", "Edit Fluid", typeof(Commands));
        public static RoutedUICommand RemoveFluidCommand = new RoutedUICommand("RemoveFluid", "Remove Fluid", typeof(Commands));
        public static RoutedUICommand FluidsCopyCommand = new RoutedUICommand("FluidsCopy", "Fluids Copy", typeof(Commands));
        public static RoutedUICommand FluidsPasteCommand = new RoutedUICommand("FluidsPaste", "Fluids Paste", typeof(Commands));
        public static RoutedUICommand FluidsReplaceCommand = new RoutedUICommand("FluidsReplace", "Fluids Replace", typeof(Commands));
        public static RoutedUICommand MoveToTopCommand = new RoutedUICommand("MoveToTop", "Move to Top", typeof(Commands));
        public static RoutedUICommand MoveToBottomCommand = new RoutedUICommand("MoveToBottom", "Move to Bottom", typeof(Commands));
        public static RoutedUICommand MoveUpCommand = new RoutedUICommand("MoveUp", "Move Up", typeof(Commands));
        public static RoutedUICommand MoveDownCommand = new RoutedUICommand("MoveDown", "Move Down", typeof(Commands));
        /// <summary>
        /// Run is bound to F5. Cassette Loaded, All Filled and Plate Loaded below use F3, F4 and
        /// F6, and Sim Cassette Loaded uses F12.
        /// </summary>
        public static RoutedUICommand RunCommand = new RoutedUICommand("Run", "Run", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.F5, ModifierKeys.None) });
        public static RoutedUICommand CassetteLoadedCommand = new RoutedUICommand("CassetteLoaded", "Cassette Loaded", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.F3, ModifierKeys.None) });
        public static RoutedUICommand SimCassetteLoadedCommand = new RoutedUICommand("SimCassetteLoaded", "Sim Cassette Loaded", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.F12, ModifierKeys.None) });
        public static RoutedUICommand AllFilledCommand = new RoutedUICommand("AllFilled", "All Filled", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.F4, ModifierKeys.None) });
        public static RoutedUICommand PlateLoadedCommand = new RoutedUICommand("PlateLoaded", "Plate Loaded", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.F6, ModifierKeys.None) });
        public static RoutedUICommand SaveReportCommand = new RoutedUICommand("SaveReport", "Save Report", typeof(Commands));
        public static RoutedUICommand CheckCassetteCommand = new RoutedUICommand("CheckCassette", "Check Cassette", typeof(Commands));
        public static RoutedUICommand SetDeviceIDCommand = new RoutedUICommand("SetDeviceID", "Set DeviceID", typeof(Commands));
        public static RoutedUICommand A1AlignmentCommand = new RoutedUICommand("A1Alignment", "A1 Alignment", typeof(Commands));
        public static RoutedUICommand SetPlateHeightCommand = new RoutedUICommand("SetPlateHeight", "Set Plate Height", typeof(Commands));
        public static RoutedUICommand OpenDocumentCommand = new RoutedUICommand("OpenDocument", "Open Document", typeof(Commands));
        public static RoutedUICommand AboutCommand = new RoutedUICommand("About", "About", typeof(Commands));

        public static RoutedUICommand OpenCopyCommand = new RoutedUICommand("OpenCopy", "Open Copy", typeof(Commands));
        public static RoutedUICommand OpenTemplateCommand = new RoutedUICommand("OpenTemplate", "Open Template", typeof(Commands));

        public static RoutedUICommand PageUpCommand;
        public static RoutedUICommand PageDownCommand;
        /// <summary>
        /// Previous accepts Ctrl+Left or Ctrl+comma, and Next accepts Ctrl+Right or Ctrl+period.
        /// Neither is bound to a handler in this class.
        /// </summary>
        public static RoutedUICommand PreviousCommand = new RoutedUICommand("Previous", "Previous", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.Left, ModifierKeys.Control), new KeyGesture(Key.OemComma, ModifierKeys.Control) });
        public static RoutedUICommand NextCommand = new RoutedUICommand("Next", "Next", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.Right, ModifierKeys.Control), new KeyGesture(Key.OemPeriod, ModifierKeys.Control) });
        /// <summary>
        /// Add accepts Ctrl with either the numeric keypad plus or the main-keyboard plus key.
        /// CreatePlateEditWindowCommandBindings binds it to the fluid plate editor.
        /// </summary>
        public static RoutedUICommand AddCommand = new RoutedUICommand("Add", "Add", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.Add, ModifierKeys.Control), new KeyGesture(Key.OemPlus, ModifierKeys.Control) });       
        /// <summary>
        /// Esc and Del carry unmodified key gestures. Their bindings are made outside this class.
        /// </summary>
        public static RoutedUICommand EscCommand = new RoutedUICommand("Esc", "Esc", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.Escape, ModifierKeys.None) });
        public static RoutedUICommand DelCommand = new RoutedUICommand("Del", "Del", typeof(Commands), new InputGestureCollection() { new KeyGesture(Key.Delete, ModifierKeys.None) });

        /// <summary>
        /// Create commands for main window
        /// </summary>
        static Commands()
        {
            // Runs once, on first use of Commands, after all static field initializers. The
            // commands created in CommandsSpecific are therefore ready before any binding method
            // can run.
            CommandsSpecific();
        }

        /// <summary>
        /// Binds the file, help, settings, run and device commands to the given element, then adds
        /// the rest through CreateMainCommandBindingsSpecific. Calling it twice on the same element
        /// adds every binding twice.
        /// </summary>
        public static void CreateMainCommandBindings(UIElement uie)
        {
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.New, NewCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(OpenCopyCommand, OpenCopyCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(OpenTemplateCommand, OpenTemplateCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCommand_Executed, SaveCommand_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, SaveAsCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, UndoCommand_Executed, Undo_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(AboutCommand, AboutCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(SettingsCommand, SettingsCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(RunCommand, RunCommand_Executed, MainCommands_CanExecute));
            // Plate Loaded, Cassette Loaded, Sim Cassette Loaded and All Filled use
            // RunningCommands_CanExecute. They are the opposite of the editing commands: they are
            // enabled only while the run view is active.
            uie.CommandBindings.Add(new CommandBinding(PlateLoadedCommand, PlateLoadedCommand_Executed, RunningCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(CassetteLoadedCommand, CassetteLoadedCommand_Executed, RunningCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(SimCassetteLoadedCommand, SimCassetteLoadedCommand_Executed, RunningCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(AllFilledCommand, AllFilledCommand_Executed, RunningCommands_CanExecute));
            // Save Report depends on Reports.IsValid alone. It is not tied to whether the run view
            // is active.
            uie.CommandBindings.Add(new CommandBinding(SaveReportCommand, SaveReportCommand_Executed, Reports_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(CheckCassetteCommand, CheckCassetteCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(SetDeviceIDCommand, SetDeviceIDCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(A1AlignmentCommand, A1AlignmentCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(SetPlateHeightCommand, SetPlateHeightCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(OpenDocumentCommand, OpenDocumentCommand_Executed, MainCommands_CanExecute));

            // The specific bindings come after the general ones. Both sets go on the same element.
            CreateMainCommandBindingsSpecific(uie);
        }

        /// <summary>
        /// Gives a fluid edit element its own Delete, Remove Fluid and fluid-move bindings. Delete
        /// is mapped to RemoveFluidCommand_Executed, so it removes fluids there, with the same
        /// one-fluid minimum.
        /// </summary>
        public static void CreateFluidEditCommandBindings(UIElement uie)
        {
            // Shared commands that have to be bound separately for each plate edit window
            uie.CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, RemoveFluidCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(RemoveFluidCommand, RemoveFluidCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveToTopCommand, MoveToTopCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveToBottomCommand, MoveToBottomCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveUpCommand, MoveUpCommand_Executed, MainCommands_CanExecute));
            uie.CommandBindings.Add(new CommandBinding(MoveDownCommand, MoveDownCommand_Executed, MainCommands_CanExecute));
        }

        /// <summary>
        /// Clears every binding on the element, including ones not added by this class.
        /// </summary>
        public static void RemoveCommandBindings(UIElement uie)
        {
            uie.CommandBindings.Clear();
        }

        /// <summary>
        /// Opens the settings window at its last section. When ShowBlocking returns, it broadcasts
        /// BackfillOrderChange with a null payload, so listeners re-read backfill order whether or
        /// not anything changed.
        /// </summary>
        public static void SettingsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Settings (user)");
            Utils.WriteToConsole("Settings from Commands");

            SettingsWindow.ShowBlocking(SettingsWindow.Sections.LastSection);
            Globals.SendGlobalEvent(GlobalEvents.BackfillOrderChange, null);
           
        }

        /// <summary>
        /// New, Open, Open Copy and Open Template all check for unsaved changes first. A true
        /// result from PromptAndSaveIfNeeded stops the command before anything else happens.
        /// </summary>
        public static void NewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("New (user)");
            if (Protocol.PromptAndSaveIfNeeded(false, false, "on creating new protocol"))
            {
                return;
            }
            Protocol.NewProtocol();
        }

        public static void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Open (user)");
            if (Protocol.PromptAndSaveIfNeeded(false, false, "on opening protocol"))
            {
                return;
            }
            // Open passes false to PromptAndOpenProtocol. Open Copy below passes true, and that
            // argument is the only difference between the two handlers.
            Protocol.PromptAndOpenProtocol(false);
        }

        public static void OpenCopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Open Copy (user)");
            if (Protocol.PromptAndSaveIfNeeded(false, false, "on opening copy of protocol"))
            {
                return;
            }
            Protocol.PromptAndOpenProtocol(true);
        }

        public static void OpenTemplateCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Open Template (user)");
            if (Protocol.PromptAndSaveIfNeeded(false, false, "on opening protocol template"))
            {
                return;
            }
            Protocol.PromptAndOpenTemplate();
        }

        /// <summary>
        /// Save is enabled only for a dirty protocol (see SaveCommand_CanExecute). Save As is
        /// available whenever the run view is inactive.
        /// </summary>
        public static void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Save (user)");
            Protocol.SaveProtocol();
        }

        public static void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Save As (user)");
            Protocol.PromptForSaveAsProtocol();
        }

        /// <summary>
        /// Undo is gated by UndoRedo.CanUndo alone, and the run view state plays no part in it.
        /// </summary>
        public static void UndoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Undo (user)");
            UndoRedo.Undo();
        }

        /// <summary>
        /// Reports a plate load to RunUX with false. It writes no user log entry.
        /// </summary>
        public static void PlateLoadedCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RunUX.PlateLoadedFromUser(false);
        }

        /// <summary>
        /// Simulation is switched on when the access level's integer value is 3 or more. For
        /// example, level 2 gives false and level 4 gives true. The flag is stored on RunUX before
        /// the cassette load is reported.
        /// </summary>
        public static void CassetteLoadedCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RunUX.Singleton.SimulateCassette = (int)Globals.AccessLevel >= 3;          
            RunUX.CassetteLoadedFromUser();
        }

        /// <summary>
        /// Forces simulation on, whatever the access level, then takes the same path as Cassette
        /// Loaded.
        /// </summary>
        public static void SimCassetteLoadedCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RunUX.Singleton.SimulateCassette = true;
            RunUX.CassetteLoadedFromUser();
        }        

        /// <summary>
        /// Tells RunUX that all heads are filled. Like the other run-view commands, this needs the
        /// run view to be active.
        /// </summary>
        public static void AllFilledCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RunUX.AllHeadsFilled();
        }

        /// <summary>
        /// Run is bound with MainCommands_CanExecute, so F5 works only while the run view is not
        /// already active.
        /// </summary>
        public static void RunCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Run (user)");
            Globals.DemoModeSimulating = false; // May have quit the simulation before instead of completing it.
            RunUX.PrepAndShowRunUX();
        }

        /// <summary>
        /// Saves a report through a prompt. The command is enabled only when Reports.IsValid is
        /// true.
        /// </summary>
        public static void SaveReportCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Reports.PromptAndSaveReport();
        }       

        /// <summary>
        /// Check Cassette, Set DeviceID, A1 Alignment, Set Plate Height and About open their
        /// windows through static ShowBlocking calls.
        /// </summary>
        public static void CheckCassetteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Check Cassette (user)");
            CassetteWindow.ShowBlocking();
        }

        public static void SetDeviceIDCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Set DeviceID (user)");
            DeviceIDWindow.ShowBlocking();
        }
        public static void A1AlignmentCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("A1 Alignment (user)");
            A1Window.ShowBlocking(false);
        }
        public static void SetPlateHeightCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Set Plate Height (user)");
            PlateHeightWindow.ShowBlocking(null, true, false);
        }

        /// <summary>
        /// Opens a document named by the command parameter. A non-string parameter reaches
        /// OpenStandardDocument as null.
        /// </summary>
        public static void OpenDocumentCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("Open Document (user)");
            Utils.OpenStandardDocument(e.Parameter as string);
        }

        public static void AboutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            user_logger.Debug("About (user)");
            AboutWindow.ShowBlocking();
        }

        #region CANExecute

        /// <summary>
        /// WPF calls CanExecute handlers again whenever it requeries commands, so these read
        /// current state each time rather than caching it.
        /// </summary>
        public static void RunningCommands_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Globals.MainWindow.RunViewIsActive();
        }

        /// <summary>
        /// Gate for most editing and file commands: enabled exactly when the run view is not
        /// active.
        /// </summary>
        public static void MainCommands_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {            
            e.CanExecute = !Globals.MainWindow.RunViewIsActive();            
        }

        /// <summary>
        /// Example: a protocol just opened and unchanged has IsDirty false, so Save is disabled
        /// until an edit sets it. A null protocol also disables Save.
        /// </summary>
        public static void SaveCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {            
            e.CanExecute = (!Globals.MainWindow.RunViewIsActive()) && (Globals.CurrentProtocol != null && Globals.CurrentProtocol.IsDirty);           
        }

        public static void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = UndoRedo.CanUndo;
        }

        /// <summary>
        /// Needs both an inactive run view and a current selection.
        /// </summary>
        public static void SelectionNeeded_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !Globals.MainWindow.RunViewIsActive() && Select.IsASelection;
        }

        public static void SelectionWithFluidNeeded_CanExecute(object sender, CanExecuteRoutedEventArgs e) // Unused but may need in the future
        {
            e.CanExecute = !Globals.MainWindow.RunViewIsActive() && Select.SelectionHasFluid;
        }

        /// <summary>
        /// Enabled when the run view is inactive and the selection reports existing backfill.
        /// </summary>
        public static void RemoveBackfill_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !Globals.MainWindow.RunViewIsActive() && Select.SelectedHasBackfill;
        }
        /// <summary>
        /// Looks at the single current visual well rather than the whole selection.
        /// </summary>
        public static void CurrentWellHasBackfill_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A missing well or a cached well disables the command. The early return also keeps
            // ViewedWell from being read on a null well.
            VisualWell bevw = VisualMultiPlate.CurrentVWell;
            if (bevw == null || bevw.IsCached)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = !Globals.MainWindow.RunViewIsActive() && bevw != null && bevw.ViewedWell.HasBackfill();
        }

        /// <summary>
        /// A null plate list counts as fewer than two plates.
        /// </summary>
        public static void MultPlatesNeeded_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !Globals.MainWindow.RunViewIsActive() && Globals.CurrentPlates != null && Globals.CurrentPlates.Count > 1;
        }
        public static void Reports_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Reports.IsValid;
        }
        /// <summary>
        /// Reads the randomized flag of the current visual plate's underlying plate.
        /// </summary>
        public static void RemoveRandomize_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Returning here keeps ThePlate from being read on a null current plate.
            if (VisualMultiPlate.CurrentVPlate == null)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = !Globals.MainWindow.RunViewIsActive() && VisualMultiPlate.CurrentVPlate.ThePlate.IsRandomized;
        }
        #endregion
    }
}
