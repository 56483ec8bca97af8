/*
 * Shows a list of fluids as checkboxes and keeps a selected-fluid list, a count message and an
 * error message in step with those checkboxes. Callers register fluids with AddToList into
 * AllFluids. RebuildCheckList recreates the CheckFluid children from AllFluids, leaving out
 * ignored fluids and carrying earlier checks over. A click on any checkbox runs
 * UpdateSelectedFluidsList and then FluidSelectChanged. That method sets the tri-state select-all
 * box, the count text, the volume flags and the error text, then raises the bubbling SelectChanged
 * event. HasError is read from the error text block's visibility, so the error-filtered getters
 * reflect whatever FluidSelectChanged last decided.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bridelor {
    public partial class CheckFluidList : UserControl {
        public CheckFluidList() {
            InitializeComponent();
            // Setting the DataContext to the control itself lets bindings inside the layout
            // resolve against this control's dependency properties.
            LayoutRoot.DataContext = this;
            // One stored delegate instance is attached to each CheckFluid in AddCheckFluid and
            // detached from it in ClearCheckList.
            CheckedCB_ClickedHandler = new RoutedEventHandler(CheckedCB_Clicked);
        }

        // ------------

        public static readonly DependencyProperty LabelKeyProperty =
            DependencyProperty.Register("LabelKey", typeof(string), typeof(CheckFluidList), new PropertyMetadata(LabelKeysChanged));
        public string LabelKey {
            get { return (string)GetValue(LabelKeyProperty); }
            set { SetValue(LabelKeyProperty, value); }
        }

        /// <summary>
        /// LabelKey and SelectedPluralKey both use this callback. It gives the main label and the
        /// no-select-all label the same localized text from LabelKey, then redraws the count
        /// message in case the plural key changed.
        /// </summary>
        private static void LabelKeysChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            CheckFluidList list = o as CheckFluidList;
            if (list == null) { return; }

            list.Label.Text = list.NoCBLabel.Text = UILocalization.GetString(list.LabelKey, false);

            list.UpdateSelectedFluidsMsg();
        }

        public static readonly DependencyProperty InfoKeyProperty =
            DependencyProperty.Register("InfoKey", typeof(string), typeof(CheckFluidList));
        public string InfoKey {
            get { return (string)GetValue(InfoKeyProperty); }
            set { SetValue(InfoKeyProperty, value); }
        }

        public static readonly DependencyProperty SelectedPluralKeyProperty =
            DependencyProperty.Register("SelectedPluralKey", typeof(string), typeof(CheckFluidList), new PropertyMetadata(LabelKeysChanged));
        public string SelectedPluralKey {
            get { return (string)GetValue(SelectedPluralKeyProperty); }
            set { SetValue(SelectedPluralKeyProperty, value); }
        }

        public static readonly DependencyProperty ShowOnlyCheckedProperty =
            DependencyProperty.Register("ShowOnlyChecked", typeof(bool), typeof(CheckFluidList), new PropertyMetadata(ShowOnlyCheckedPropertyChanged));
        public bool ShowOnlyChecked {
            get { return (bool)GetValue(ShowOnlyCheckedProperty); }
            set { SetValue(ShowOnlyCheckedProperty, value); }
        }

        /// <summary>
        /// Passing IgnoreAllChecked means toggling this filter never checks everything. When
        /// ShowOnlyChecked is true, only fluids that were checked before the rebuild remain.
        /// </summary>
        private static void ShowOnlyCheckedPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            CheckFluidList list = o as CheckFluidList;
            if (list == null) { return; }

            list.RebuildCheckList(IgnoreAllChecked: true);
        }

        public static readonly DependencyProperty NoSelectAllCheckboxProperty =
            DependencyProperty.Register("NoSelectAllCheckbox", typeof(bool), typeof(CheckFluidList), new PropertyMetadata(NoSelectAllCheckboxPropertyChanged));
        public bool NoSelectAllCheckbox {
            get { return (bool)GetValue(NoSelectAllCheckboxProperty); }
            set { SetValue(NoSelectAllCheckboxProperty, value); }
        }

        private static void NoSelectAllCheckboxPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            CheckFluidList list = o as CheckFluidList;
            if (list == null) { return; }

            // The select-all box and NoCBLabel swap visibility, so changing this flag only needs
            // that refresh and no rebuild.
            list.UpdateSelectAllVisibility();
        }

        public static readonly DependencyProperty DontAutoSelectAllProperty =
            DependencyProperty.Register("DontAutoSelectAll", typeof(bool), typeof(CheckFluidList));
        public bool DontAutoSelectAll {
            get { return (bool)GetValue(DontAutoSelectAllProperty); }
            set { SetValue(DontAutoSelectAllProperty, value); }
        }

        public static readonly DependencyProperty AllowMixedUnitsProperty =     // No checking for units
            DependencyProperty.Register("AllowMixedUnits", typeof(bool), typeof(CheckFluidList));
        public bool AllowMixedUnits {
            get { return (bool)GetValue(AllowMixedUnitsProperty); }
            set { SetValue(AllowMixedUnitsProperty, value); }
        }

        public static readonly DependencyProperty CheckPCRReportersProperty =     // Checks for duplicate PCR reporter dyes
            DependencyProperty.Register("CheckPCRReporters", typeof(bool), typeof(CheckFluidList));
        public bool CheckPCRReporters {
            get { return (bool)GetValue(CheckPCRReportersProperty); }
            set { SetValue(CheckPCRReportersProperty, value); }
        }

        public static readonly DependencyProperty MaxListHeightProperty =
            DependencyProperty.Register("MaxListHeight", typeof(double), typeof(CheckFluidList), new PropertyMetadata(300.0));
        public double MaxListHeight {
            get { return (double)GetValue(MaxListHeightProperty); }
            set { SetValue(MaxListHeightProperty, value); }
        }

        public static readonly DependencyProperty NoSelectedCountProperty =
            DependencyProperty.Register("NoSelectedCount", typeof(bool), typeof(CheckFluidList));
        public bool NoSelectedCount {
            get { return (bool)GetValue(NoSelectedCountProperty); }
            set { SetValue(NoSelectedCountProperty, value); }
        }

        public static readonly DependencyProperty AllowDilutedFluidsProperty =     // Will show any fluid that has a solutesolvent recipe
            DependencyProperty.Register("AllowDilutedFluids", typeof(bool), typeof(CheckFluidList));
        public bool AllowDilutedFluids {
            get { return (bool)GetValue(AllowDilutedFluidsProperty); }
            set { SetValue(AllowDilutedFluidsProperty, value); }
        }

        public static readonly DependencyProperty AllowCellFluidsProperty =
            DependencyProperty.Register("AllowCellFluids", typeof(bool), typeof(CheckFluidList));
        public bool AllowCellFluids {
            get { return (bool)GetValue(AllowCellFluidsProperty); }
            set { SetValue(AllowCellFluidsProperty, value); }
        }

        /// <summary>
        /// These three flags are recomputed from SelectedFluids on every FluidSelectChanged and
        /// reset to false first.
        /// </summary>
        public bool HasFluidsUsingTotalVolume { get; private set; }
        public bool HasFluidsNotUsingTotalVolume { get; private set; }
        public bool WillDispenseDiffVol { get; private set; }   // when some but not all fluids will use total volume

        // ------------

        public static readonly RoutedEvent SelectChangedEvent =
            EventManager.RegisterRoutedEvent("SelectChanged", RoutingStrategy.Bubble, typeof(SelectChangedEventHandler), typeof(CheckFluidList));

        public event SelectChangedEventHandler SelectChanged {
            add { AddHandler(SelectChangedEvent, value); }
            remove { RemoveHandler(SelectChangedEvent, value); }
        }

        public delegate void SelectChangedEventHandler(object sender, SelectChangedEventArgs e);

        public class SelectChangedEventArgs : RoutedEventArgs {
            public Fluid FirstFluid { get; set; }
            public bool HasError { get; set; }
        }



        // -----------------------

        private Fluid IgnoreThisFluid;
        /// <summary>
        /// Each CheckFluid created in AddCheckFluid has this handler attached, and ClearCheckList
        /// removes it before the children are discarded.
        /// </summary>
        private RoutedEventHandler CheckedCB_ClickedHandler;
        /// <summary>
        /// Every accepted fluid, with no duplicates. Ignored fluids stay here and are only filtered
        /// out when the checkboxes are rebuilt.
        /// </summary>
        private List<Fluid> AllFluids = new List<Fluid>();
        /// <summary>
        /// Fluids hidden by IgnoreFluid, IgnoreFluids or AllowOnlyTheseFluids. ClearList does not
        /// empty it.
        /// </summary>
        private List<Fluid> IgnoreTheseFluids = new List<Fluid>();
        /// <summary>
        /// Mirrors the checked boxes in visual order. It is refilled from the checkboxes rather
        /// than edited item by item, except in SelectAllCB_Click.
        /// </summary>
        private List<Fluid> SelectedFluids = new List<Fluid>();
        private Thickness CheckFluidMargin = new Thickness(2.0);



        // -----------------------

        private void RaiseSelectChangedEvent() {
            // FirstFluid is the first checked box in visual order, or null when nothing is
            // checked. HasError is read after FluidSelectChanged has set the error text's
            // visibility.
            SelectChangedEventArgs args = new SelectChangedEventArgs {
                RoutedEvent = CheckFluidList.SelectChangedEvent,
                Source = this
            };

            // get first check item with a fluid
            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf == null) { continue; }

                if (cf.IsChecked) {
                    args.FirstFluid = cf.Fluid;
                    break;
                }
            }

            args.HasError = this.HasError;
            RaiseEvent(args);
        }

        /// <summary>
        /// With 3 of 5 selected, select is true and all five get checked. With 5 of 5 it is false,
        /// so all are cleared and SelectedFluids stays empty.
        /// </summary>
        private void SelectAllCB_Click(object sender, RoutedEventArgs e) {
            // deselect all if all are selected
            bool select = (SelectedFluids.Count < CheckList.Children.Count);

            // add to list
            SelectedFluids.Clear();
            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf == null) { continue; }

                cf.IsChecked = select;
                if (select) { SelectedFluids.Add(cf.Fluid); }
            }

            FluidSelectChanged();
        }

        /// <summary>
        /// Rebuilds SelectedFluids from the checkbox states, so its order follows the visible list.
        /// </summary>
        private void UpdateSelectedFluidsList() {
            // add to list
            SelectedFluids.Clear();

            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf == null) { continue; }

                if (cf.IsChecked) { SelectedFluids.Add(cf.Fluid); }
            }

            FluidSelectChanged();
        }

        private void CheckedCB_Clicked(object sender, RoutedEventArgs e) {
            UpdateSelectedFluidsList();
        }

        /// <summary>
        /// The select-all box is false for none, true when every child is selected, and null
        /// (indeterminate) for a partial selection.
        /// </summary>
        private void FluidSelectChanged() {
            // update select all check box
            if (SelectedFluids.Count == 0) {
                SelectAllCB.IsChecked = false;
            }
            else if (SelectedFluids.Count == CheckList.Children.Count) {
                SelectAllCB.IsChecked = true;
            }
            else {
                SelectAllCB.IsChecked = null;
            }

            UpdateSelectedFluidsMsg();

            // initialize variables
            var compatibilityError = false;
            // Reset before the loop so that fluids dropped from the selection do not leave stale
            // flags behind.
            HasFluidsUsingTotalVolume = HasFluidsNotUsingTotalVolume = WillDispenseDiffVol = false;
            Fluid firstFluid = null;
            List<PCRReporters> reporters = new List<PCRReporters>();

            // loop over selected tubes to check for warnings
            var totalVol = -1.0;
            foreach (Fluid fluid in SelectedFluids) {
                if (fluid.Calc_UsesTotalVol) {
                    HasFluidsUsingTotalVolume = true;
                    if (totalVol < 0) { totalVol = fluid.StockConcentration; }
                    if (fluid.StockConcentration != totalVol) {
                        WillDispenseDiffVol = true;
                    }
                }
                else { HasFluidsNotUsingTotalVolume = true; }

                if (!this.AllowMixedUnits) {
                    // Each later fluid is compared only with the first selected fluid, not with
                    // every other fluid.
                    if (firstFluid == null) { firstFluid = fluid; }
                    else if (!firstFluid.IsCompatibleForTitration(fluid)) {
                        this.CompatibilityErrorTB.Text = UILocalization.GetString("S.Wiz.CompatibleWarning", false);
                        this.CompatibilityErrorTB.Visibility = Visibility.Visible;
                        compatibilityError = true;
                    }
                }

                // Once an error is found, reporter checks stop for the remaining fluids. The
                // duplicate-reporter message therefore never replaces the compatibility message.
                if (this.CheckPCRReporters && !compatibilityError) {
                    (PCRActors actor, MetaPCRFluid metaFluid) = PCR.ExtractFluidMetaData(fluid);
                    PCRReporters checkReporter = metaFluid.Reporter;

                    // Fluids with an Undefined reporter are never counted, so any number of them
                    // can be selected together.
                    if (checkReporter != PCRReporters.Undefined) {
                        if (reporters.Contains(metaFluid.Reporter)) {
                            this.CompatibilityErrorTB.Text = UILocalization.GetString("S.PCR.ListErr.DuplicateReporters", false);
                            this.CompatibilityErrorTB.Visibility = Visibility.Visible;
                            compatibilityError = true;
                        }
                        else { reporters.Add(metaFluid.Reporter); }
                    }
                }
            }

            // The error is hidden only when neither check failed. HasError depends on this
            // visibility.
            if (!compatibilityError) { this.CompatibilityErrorTB.Visibility = Visibility.Collapsed; }

            RaiseSelectChangedEvent();
        }

        private void UpdateSelectAllVisibility() {
            // A single item or an empty list never shows select-all. NoCBLabel, which carries the
            // same label text, appears in its place.
            bool showSelectAll = (CheckList.Children.Count > 1 && !NoSelectAllCheckbox);
            SelectAllCB.Visibility = showSelectAll ? Visibility.Visible : Visibility.Collapsed;
            NoCBLabel.Visibility = !showSelectAll ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// This only adds the visual checkbox. SelectedFluids is not changed, so it matches the
        /// boxes only after UpdateSelectedFluidsList or RebuildCheckList.
        /// </summary>
        private void AddCheckFluid(Fluid AddFluid, bool IsChecked = false) {
            CheckFluid cf = new CheckFluid(AddFluid, null);
            cf.Margin = CheckFluidMargin;
            CheckList.Children.Add(cf);
            cf.IsChecked = IsChecked;
            cf.CheckedChanged += CheckedCB_ClickedHandler;

            UpdateSelectAllVisibility();
        }

        /// <summary>
        /// Handlers are detached before the children are removed, so discarded CheckFluids no
        /// longer call back into this control.
        /// </summary>
        private void ClearCheckList() {
            foreach (UIElement el in CheckList.Children) {
                var cf = el as CheckFluid;
                if (cf != null) { cf.CheckedChanged -= CheckedCB_ClickedHandler; }
            }

            CheckList.Children.Clear();
            UpdateSelectAllVisibility();
        }

        /// <summary>
        /// Only the boxes are changed. SelectedFluids and the event are left for the caller to
        /// update.
        /// </summary>
        private void ClearAllChecks() {
            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf != null) { cf.IsChecked = false; }
            }
        }

        private void UpdateSelectedFluidsMsg() {
            string pluralKey = this.SelectedPluralKey;
            if (string.IsNullOrEmpty(pluralKey)) { pluralKey = "S.Wiz.SelectedFluids"; }

            // The text is empty when nothing is selected. Otherwise the localized plural form for
            // the count is used, with the default key when none is set.
            SelectedFluidsTB.Text = (SelectedFluids.Count > 0) ? UILocalization.GetPluralString(pluralKey, SelectedFluids.Count, false) : "";
        }



        /// <summary>
        /// Fluids and the single ignored fluid are forgotten, but IgnoreTheseFluids is kept.
        /// FluidSelectChanged then clears the error and raises the event with no fluid.
        /// </summary>
        public void ClearList() {
            AllFluids.Clear();
            IgnoreThisFluid = null;
            SelectedFluids.Clear();

            ClearCheckList();
            FluidSelectChanged();
        }

        /// <summary>
        /// Every fluid stays listed. All checks are cleared, and the single ignored fluid is
        /// released for the next rebuild.
        /// </summary>
        public void ClearChecks() {
            IgnoreThisFluid = null;
            ClearAllChecks();
            SelectedFluids.Clear();

            FluidSelectChanged();
        }

        /// <summary>
        /// Derived and cell-class fluids are rejected unless allowed. At this point only
        /// IgnoreThisFluid is checked; IgnoreTheseFluids takes effect at the next rebuild.
        /// </summary>
        public void AddToList(Fluid AddFluid, bool IsChecked = false) {
            if (AddFluid.IsDerivedFluid && !AllowDilutedFluids) { return; }
            if (AddFluid.IsCellClass && !AllowCellFluids) { return; }

            if (!AllFluids.Contains(AddFluid)) { AllFluids.Add(AddFluid); }
            if (AddFluid != IgnoreThisFluid) { AddCheckFluid(AddFluid, IsChecked); }
        }

        /// <summary>
        /// allChecked stays true only when every shown box is checked, which includes an empty
        /// list. So a rebuild from an empty list checks every fluid unless one of the flags below
        /// is set.
        /// </summary>
        public void RebuildCheckList(bool IgnoreAllChecked = false) {
            // get all fluids that were checked
            List<Fluid> prevChecked = new List<Fluid>();
            bool allChecked = true;

            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf == null) { continue; }

                if (cf.IsChecked) {
                    if (!prevChecked.Contains(cf.Fluid)) {
                        prevChecked.Add(cf.Fluid);
                    }
                }
                else {
                    allChecked = false;
                }
            }

            // check to see if we want to check everything.
            if (IgnoreAllChecked || DontAutoSelectAll || NoSelectAllCheckbox) {
                allChecked = false;
            }

            // build check list
            ClearCheckList();

            foreach (Fluid fluid in AllFluids) {
                // Ignored fluids are also dropped from prevChecked, so hiding a fluid clears its
                // check.
                if (fluid == IgnoreThisFluid || Utils.ContainsRelated(IgnoreTheseFluids, fluid)) {
                    if (prevChecked.Contains(fluid)) { prevChecked.Remove(fluid); }

                }
                else if (!ShowOnlyChecked || prevChecked.Contains(fluid)) {
                    AddCheckFluid(fluid, allChecked || prevChecked.Contains(fluid));
                }
            }

            // update selected fluids
            UpdateSelectedFluidsList();

            // update all fluids visibility
            UpdateSelectAllVisibility();
            UpdateSelectedFluidsMsg();
        }

        /// <summary>
        /// Setting the same fluid again skips the rebuild. Passing null removes the single ignore
        /// and rebuilds.
        /// </summary>
        public void IgnoreOneFluid(Fluid Ignore) {
            if (IgnoreThisFluid == Ignore) { return; }
            IgnoreThisFluid = Ignore;
            RebuildCheckList();
        }

        public void IgnoreFluid(Fluid Ignore, bool DontRebuildCheckList = false) {
            // A rebuild happens only when EnsureInList returns true. Callers can defer it with
            // DontRebuildCheckList and rebuild later.
            if (!Utils.EnsureInList(IgnoreTheseFluids, Ignore)) { return; }
            if (!DontRebuildCheckList) { RebuildCheckList(); }
        }

        /// <summary>
        /// With RebuildList, the old ignore list is replaced and a rebuild is forced even when
        /// IgnoreList is empty. Without it, the rebuild runs only if some fluid was newly added.
        /// </summary>
        public void IgnoreFluids(List<Fluid> IgnoreList, bool RebuildList = false) {
            bool doIgnore = false;

            // clear list first
            if (RebuildList) {
                IgnoreTheseFluids.Clear();
                doIgnore = true;
            }

            // add all items to ignore list
            foreach (Fluid ignoreFluid in IgnoreList) {
                if (Utils.EnsureInList(IgnoreTheseFluids, ignoreFluid)) { doIgnore = true; }
            }

            if (!doIgnore) { return; }

            // finally rebuild list
            RebuildCheckList();
        }

        /// <summary>
        /// The allow list is turned into an ignore list over the current AllFluids. Fluids added
        /// later through AddToList are not ignored by it.
        /// </summary>
        public void AllowOnlyTheseFluids(List<Fluid> AllowList) {
            IgnoreTheseFluids.Clear();

            foreach (Fluid fluid in AllFluids) {
                if (!AllowList.Contains(fluid)) { IgnoreTheseFluids.Add(fluid); }
            }

            RebuildCheckList();
        }

        /// <summary>
        /// This returns the field itself, so changes the caller makes to the list affect the next
        /// rebuild.
        /// </summary>
        public List<Fluid> GetIgnoreFluidList() {
            return IgnoreTheseFluids;
        }


        /// <summary>
        /// The box is checked first so that the rebuild reads it into prevChecked. A fluid that has
        /// no visible box is left unselected and causes no rebuild.
        /// </summary>
        public void SelectFluid(Fluid Select) {
            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf == null) { continue; }

                // check checkbox
                if (cf.Fluid == Select) {
                    cf.IsChecked = true;
                    RebuildCheckList();
                    return;     // might as well exit now
                }
            }
        }

        /// <summary>
        /// Earlier checks are cleared, so only the listed fluids that have a visible box end up
        /// selected. The rebuild then syncs SelectedFluids and raises the event.
        /// </summary>
        public void SelectFluids(List<Fluid> SelectFluids) {
            ClearAllChecks();

            foreach (UIElement el in CheckList.Children) {
                CheckFluid cf = el as CheckFluid;
                if (cf == null) { continue; }

                // check checkbox
                if (SelectFluids.Contains(cf.Fluid)) { cf.IsChecked = true; }
            }

            RebuildCheckList();
        }

        public void ClearIgnoreFluidList() {
            IgnoreTheseFluids.Clear();
            RebuildCheckList();
        }

        /// <summary>
        /// The selection is returned even when an error is shown, as the live field rather than a
        /// copy.
        /// </summary>
        public List<Fluid> GetRawSelectedFluids() {
            return SelectedFluids;
        }

        /// <summary>
        /// An error yields a new empty list, so callers cannot act on an incompatible selection.
        /// </summary>
        public List<Fluid> GetSelectedFluids() {
            if (this.HasError) { return new List<Fluid>(); }

            return SelectedFluids;
        }

        public int RawSelectedFluidsCount {
            get { return SelectedFluids.Count; }
        }

        public int SelectedFluidsCount {
            get {
                if (this.HasError) { return 0; }

                return SelectedFluids.Count;
            }
        }

        /// <summary>
        /// There is no separate flag. The error is whatever FluidSelectChanged last left visible.
        /// </summary>
        public bool HasError {
            get { return this.CompatibilityErrorTB.Visibility == Visibility.Visible; }
        }

        public void SetListBackground(Brush bg) {
            ListBorder.Background = bg;
        }
    }
}
