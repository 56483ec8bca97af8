using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Bridelor.FluidPlateEditor
{
    /// <summary>
    /// Passing "Fluid" to ShowBlocking will edit the fluid library
    /// Passing "Plate" to ShowBlocking will edit the plate library
    /// </summary>
    public partial class Editor : DraggableWindow
    {
        private object EditItem; 

        public bool IsClosed = true;
        private string _EditorType = "";

        private bool _IsPlateEdit;
        private bool _IsFluidEdit;

        public Editor()
            {
            InitializeComponent();
            Owner = Application.Current.MainWindow;            
            // The XAML bindings for CanRemove, CanDerive and the edit flags resolve against this
            // window.
            LayoutRoot.DataContext = this;
            // sets the initial default
            IsPlateEdit = false;
            // These setters raise change notices, so both sub-editors start hidden.
            IsFluidEdit = false;
            Commands.CreatePlateEditWindowCommandBindings(this);
            Commands.CreateFluidEditCommandBindings(this);
            }

        public ObservableCollection<WellPlate> PlateTypes
            {
            get
            {
                // The list is rebuilt on every get, so each read returns a new collection.
                return WellPlate.RebuildValidWellPlates("All");
            }
            }

        public ObservableCollection<String> PlateTypesCustom
            {
            get
            {
                return WellPlate.RebuildValidWellPlatesCustomPlates();
            }
            }


        /// <summary>
        /// Plate or Fluid Edit?
        /// </summary>
        public string EditorType
        {
            get {  return _EditorType; }
            set {  _EditorType = value; OnPropertyChanged("EditorType"); }
        }

        /// <summary>
        /// Set to true to enable plate-related controls to be available
        /// </summary>
        public Boolean IsPlateEdit
        {
            get { return _IsPlateEdit; }
            set { _IsPlateEdit = value; OnPropertyChanged("IsPlateEdit"); }
        }
        /// <summary>
        /// Set to true to enable fluid-related controls to be available
        /// </summary>
        public Boolean IsFluidEdit
        {
            get { return _IsFluidEdit; }
            set { _IsFluidEdit = value; OnPropertyChanged("IsFluidEdit"); }
        }

        public bool CanRemove => ItemList.Items.Count > 1;
        /// <summary>
        /// For dilutions only remove/duplicate are allowed, not add new.
        /// </summary>
        public bool CanDerive =>
            IsFluidEdit && ItemList.SelectedItem != null && ! ((Fluid)ItemList.SelectedItem).IsDerivedFluid;

        /// <summary>
        /// THe XAML string key for the list name
        /// </summary>
        public string ListItemTemplate { get; set; } 

        /// <summary>
        /// The XAML string key for the lower detail
        /// </summary>
        public string EditTemplate { get; set; }

        #region General Controls

        private void ButtonBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it from routing further up the tree.
            e.Handled = true;
        }
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckForSave();    // if chose not to save, must have been OK to do so... Enough harassment!
            IsClosed = true;
            // Hide, not Close, keeps this instance reusable, because a closed WPF window cannot be
            // shown again.
            Hide();
        }



        #endregion General Controls

        #region MasterList Controls
        private void AddItemBtn_Click(object sender, RoutedEventArgs e)
        {
            // CheckForSave always returns false, so only IsClosed stops this.
            if (IsClosed || CheckForSave())
                return;
            if (EditorType == "Plate")
            {
                // The undo point is taken before the plate is added, so undo removes it.
                UndoRedo.CreatePlatesUndoPointWithDescription("S.Undo.NewPlate", false);
                Globals.MultiPlate.NewPlate();
                ItemList.SelectedItem = VisualMultiPlate.CurrentVPlate.ThePlate;
                ItemList.Items.Refresh();
                Utils.ScrollToEnd(ItemList);
                AdjustEditForSelected();
            }
            else if (EditorType == "Fluid")
            {
                // The undo point is taken before anything changes, so undo returns the list
                // without the new fluid.
                UndoRedo.CreateFluidsUndoPointAndClose("S.Undo.NewFluid");
                // The new fluid copies the selected fluid, or the last one in the list when the
                // selection is not a fluid.
                Fluid? newFluid = ItemList.SelectedItem is Fluid ? ((Fluid)ItemList.SelectedItem).GetCopy() : null;
                if (newFluid == null)
                {   // Clone last fluid for starter
                    var lastFluid = ItemList.Items[ItemList.Items.Count - 1] as Fluid;
                    newFluid = lastFluid?.GetCopy();
                }
                // Idx is read from TotalFluidCount before the Add below, so it is meant to match
                // the slot at the end of the list; for example, three fluids at Idx 0 to 2 give
                // the new one Idx 3.
                newFluid!.Idx = newFluid.ParentProtocol.TotalFluidCount;
                newFluid.Color = newFluid.ParentProtocol.NextFluidColor();
                newFluid.ID = newFluid.ParentProtocol.NextFluidID();
                newFluid.Name = newFluid.ParentProtocol.NextStandardName();
                newFluid.MaxWellValue = 0;
                FluidEdit.fluid_before = newFluid;     // So cancel can remove it if needed
                Globals.CurrentProtocol.Fluids.Add(newFluid);
                // Every fluid added here is written to the GxP audit log with its full data, after
                // it is in the protocol.
                Event.LogGxP("PROTOCOL", "CREATE", "FLUID",
                    $"User added new fluid {newFluid.Description} with ID={newFluid.ID} " +
                    $"via Fluid Edit UI", Event.GxPTypeData("FLUID", 
                        newFluid.ToDictionary(false), ""));
                // Initializing is cleared only once the fluid is added and logged.
                newFluid.Initializing = false;
                ItemList.SelectedItem = newFluid;
                ItemList.Items.Refresh();
                Utils.ScrollToEnd(ItemList);
                AdjustEditForSelected();
                OnPropertyChanged("CanDerive");
            }
            OnPropertyChanged("CanRemove");
        }

        /// <summary>
        /// The Add command of the plate edit window (Commands.CreatePlateEditWindowCommandBindings):
        /// the same as its Add button.
        /// </summary>
        public static void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            (sender as Editor ?? Globals.FluidPlateEditorWindow).AddItemBtn_Click(sender, e);
        }

        /// <summary>
        /// For fluids, collect the fluids to determine use/delete before prompting. In all cases, ask user to verify.
        /// </summary>
        private void RemoveItemBtn_Click(object sender, RoutedEventArgs e)
        {
            // At least one item must always remain, which is the same rule CanRemove applies.
            if (ItemList.Items.Count <= 1)
                return;     // Silent to prevent obstruction on mouse-down repeats

            var idx = ItemList.SelectedIndex;
            if (EditorType == "Plate")
            {
                Globals.MultiPlate.AskForRemovePlate();
                ItemList.SelectedItem = VisualMultiPlate.CurrentVPlate.ThePlate;
                ItemList.Items.Refresh();
                AdjustEditForSelected();
            }
            else if (EditorType == "Fluid")
            {
                // The undo point covers both fluids and wells, because removing a fluid also
                // deletes its wells. ObscureGrid, the overlay that spans the window, is handed to
                // the prompt.
                Fluid.PromptAndRemoveSelectedFluids(ItemList.SelectedItems, UndoRedo.CreateFluidsAndWellsUndoPoint, ObscureGrid);
                // This keeps the selection in range after removing at the end; five items with
                // index 4 removed leave four, so index 3 is selected.
                if (idx >= ItemList.Items.Count)
                    idx--;
                ItemList.SelectedIndex = idx;
                ItemList.Items.Refresh();
                OnPropertyChanged("CanDerive");
                AdjustEditForSelected();
            }
            OnPropertyChanged("CanRemove");
        }

        private void Fluid_Dilution_Click(object sender, RoutedEventArgs e)
        {
            if (ItemList.SelectedItem == null || ! IsFluidEdit)
                return;
            // This blocks until the dilution window closes; the refresh then shows any derived
            // fluid it made.
            DilutionWindow.ShowBlocking((Fluid)ItemList.SelectedItem);
            ItemList.Items.Refresh();
            AdjustEditForSelected();
        }

        #endregion MasterList Controls

        #region List Item Management
        private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes while hidden or during ShowBlocking setup are ignored.
            if (IsClosed) return;
            // Reselecting the current item returns early, so the fluid_before baseline copy is not
            // retaken.
            if (ItemList.SelectedItem == EditItem) return;  // not actually a change for edit purposes
            if (CheckForSave()) return;
            AdjustEditForSelected();
        }

        #endregion List Item Management

        #region Item Edit Methods

        /// <summary>
        /// Configure XAML window and caller to get selected item being edited, such as a plate or fluid.
        /// User expectation is that if nothing gets found to edit, just show nothing, that's fine. User will see it.
        /// </summary>
        /// <param name="RequestedEditType">String type to edit, like "Plate" or "Fluid"</param>
        /// <param name="Target">An element under the mouse that tells which fluid to show by default, IF the type matches</param>
        public void ShowBlocking(string RequestedEditType = "Plate", DependencyObject? Target = null)
        {
            Utils.WriteToConsole("Globals.FluidPlateEditorWindow.ShowBlocking - start");
            Utils.WriteToConsole("Globals.FluidPlateEditorWindow.ShowBlocking - have new Editor");

            EditorType = RequestedEditType;
            Utils.WriteToConsole("Globals.FluidPlateEditorWindow.ShowBlocking - EditType set to " + EditorType);

            switch (EditorType)
            {
                case "Plate":
                    Utils.WriteToConsole("Globals.FluidPlateEditorWindow.ShowBlocking - Plate Edit setup");
                    IsPlateEdit = true;
                    IsFluidEdit = false;
                    ItemList.ItemsSource = Globals.CurrentProtocol.PlateList;
                    // This DataContext is what DropHandler="{Binding}" picks up as the drop
                    // target.
                    ItemList.DataContext = new EditListViewModel(EditorType);
                    ItemList.ItemTemplate = (DataTemplate)Application.Current.FindResource("xEditorPlateListItemTemplate");
                   
                    ItemList.Items.Refresh();
                    ItemList.SelectedItem = VisualMultiPlate.CurrentVPlate.ThePlate;
                    break;

                case "Fluid":
                    IsPlateEdit = false;
                    IsFluidEdit = true;
                    ItemList.ItemTemplate = (DataTemplate)Application.Current.FindResource("xEditorFluidListItemTemplate");
                    ItemList.DataContext = new EditListViewModel(EditorType);
                    ItemList.ItemsSource = Globals.CurrentProtocol.Fluids;
                    if (Target != null)
                    {   // Show the one under mouse
                        Fluid? showFluid = Fluid.FindFluid(Target);
                        if (showFluid != null)
                        {
                            ItemList.SelectedItem = showFluid;
                            break;
                        }
                    }   // else mouse is not over a well with a fluid, use first fluid.
                    ItemList.SelectedIndex = 0;
                    break;
            }   // user expectation is that if nothing gets assigned to edit, that's just OK, nothing to edit
            // IsClosed is cleared only after the list is bound and selected, so the
            // SelectionChanged events raised above are ignored and AdjustEditForSelected runs once
            // below.
            IsClosed = false;
            Utils.WriteToConsole("Globals.FluidPlateEditorWindow.ShowBlocking - AdjustEditForSelected");
            AdjustEditForSelected();
            Utils.WriteToConsole("Globals.FluidPlateEditorWindow.ShowBlocking - Show");
            // This blocks until CloseBtn_Click hides the window.
            ShowDialog();
        }

        /// <summary>
        /// Returns true if navigation must be held back for unsaved changes; changes are kept automatically, so never.
        /// </summary>
        /// <returns>Always false</returns>
        private Boolean CheckForSave()
        {
            return false;       // As of 3.5.1.35 we decided to try auto-save, no dialog.
        }

        /// <summary>
        /// Set labels in general and customize the sub-editor to its edit item
        /// </summary>
        public void AdjustEditForSelected()
        {
            if (IsPlateEdit)
            {
                // In plate mode the list holds Plates, so this cast matches what ShowBlocking
                // bound.
                PlateEdit.EditItem = (Plate)ItemList.SelectedItem;      // this sets the PlateEdit UI level DataContext (not the model object level)
                OnPropertyChanged("CanRemove");
            }
            if (IsFluidEdit)
            {
                FluidEdit.EditItem = (Fluid)ItemList.SelectedItem;
                Fluid? beforeMods = (ItemList.SelectedItem as Fluid);
                // fluid_before holds a copy, so edits to the selected fluid leave this baseline
                // unchanged.
                FluidEdit.fluid_before = beforeMods?.GetCopy();
                OnPropertyChanged("CanRemove");
                OnPropertyChanged("CanDerive");
            }
        }
        /// <summary>
        /// Remove fluids with prompt, also delete wells associated with them.
        /// This is a utility for external use.
        /// </summary>
        public void PromptAndRemoveSelectedFluids()
        {
            // Calls from outside do nothing while the editor is hidden, shows the plates or has
            // no fluid selected.
            if (IsClosed || !(ItemList.SelectedItem is Fluid))
                return;
            Fluid.PromptAndRemoveSelectedFluids(ItemList.SelectedItems, UndoRedo.CreateFluidsAndWellsUndoPoint, ObscureGrid);
        }

        #endregion Item Edit Methods

        /// <summary>
        /// Provides a ListView with a View whose items can be reordered via drag/drop
        /// </summary>
        private class EditListViewModel : IDropTarget
        {
            private string EditorType;

            /// <summary>
            /// Create the view that the ListView can move things within.
            /// </summary>
            /// <param name="eType"></param>
            public EditListViewModel(string eType) 
            {
                EditorType = eType;
                // GetDefaultView returns the same view the ListBox uses for this collection, so
                // both see one ordering.
                if (EditorType == "Fluid")
                    Items = CollectionViewSource.GetDefaultView(Globals.CurrentProtocol.Fluids);
                if (EditorType == "Plate")
                    Items = CollectionViewSource.GetDefaultView(Globals.CurrentProtocol.PlateList);
            }

            public ICollectionView Items { get; private set; }

            void IDropTarget.DragOver(IDropInfo dropInfo)
            {
                // A drop is offered only onto an existing item, so Drop always has a target Idx to
                // read.
                if (dropInfo.Data != null && dropInfo.TargetItem != null)
                {
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }

            void IDropTarget.Drop(IDropInfo dropInfo)
            {
                if (EditorType == "Fluid")
                {
                    // Idx is used as the list position, so Move is only right while each fluid's
                    // Idx matches its place in Fluids. Moving 0 to 2 in [A,B,C] gives [B,C,A].
                    var fromIdx = ((Fluid)dropInfo.Data!).Idx;
                    var toIdx =  ((Fluid)dropInfo.TargetItem).Idx;
                    Globals.CurrentProtocol.Fluids.Move(fromIdx, toIdx);
                    // The view model has no reference to its window, so it reaches the editor
                    // through Globals.
                    Globals.FluidPlateEditorWindow.ItemList.Items.Refresh();
                    Globals.FluidPlateEditorWindow.AdjustEditForSelected();
                }
                if (EditorType == "Plate")
                {
                    var fromIdx = ((Plate)dropInfo.Data!).Idx;
                    var toIdx = ((Plate)dropInfo.TargetItem).Idx;
                    // Plates are reordered through MultiPlate rather than by moving the list
                    // directly.
                    Globals.MultiPlate.MovePlate(fromIdx, toIdx, false);
                    Globals.FluidPlateEditorWindow.ItemList.Items.Refresh();
                    Globals.FluidPlateEditorWindow.AdjustEditForSelected();
                }
            }
        }
    }
}
