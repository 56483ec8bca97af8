using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Bridelor
{
    /// <summary>
    /// The settings of one fluid's titration on three pages (Page): 0 a single volume or
    /// concentration, 1 a series of levels, 2 a series dense around a target. Values are in the
    /// fluid's current units. GetResults turns the entries into TitrationPanelResults.
    /// </summary>
    public partial class TitrationPanel : UserControl
    {
        /// <summary>
        /// HighLow spreads the levels evenly between a high and a low value; High steps down from
        /// the high value and Low steps up from the low value, by the chosen spacing. VolLevel is
        /// the type of results not yet set.
        /// </summary>
        public enum TitrationTypes { HighLow, High, Low, VolLevel };

        private Fluid _Fluid;
        private int _Page;
        private bool Ready = false;
        private string CustomWarning;
        private double AssayVolume, DMSOLimit;
        private double MinDispense = -1, MaxDispense = -1;

        public TitrationPanel()
        {
            InitializeComponent();

            T_LogLinCB.ItemsSource = KeyStrings(Globals.LogLins);
            T_SpacingCB.ItemsSource = KeyStrings(Globals.SpacingList);
            T_DirectionCB.ItemsSource = KeyStrings(Globals.HiLoDirections);
            // The flow patterns are icons, shown by their templates.
            T_FlowCB.ItemsSource = Globals.FlowPatterns.Select(kv => new ContentControl
            {
                Template = Application.Current?.TryFindResource(kv.StringKey) as ControlTemplate,
                Content = kv.StringKey,
                Focusable = false,
                Width = 24,
                Height = 24
            }).ToList();
            T_LogLinCB.SelectedIndex = T_SpacingCB.SelectedIndex = T_FlowCB.SelectedIndex = T_DirectionCB.SelectedIndex = 0;

            Ready = true;
            Page = 0;
        }

        private static List<string> KeyStrings(KeyValue[] List)
        {
            return List.Select(kv => UILocalization.GetString(kv.StringKey)).ToList();
        }

        #region Settings

        public int Page
        {
            get { return _Page; }
            set { _Page = value; ShowForPageAndType(); }
        }

        /// <summary>
        /// Offers an empty choice in the fluid list, for a series not tied to one fluid.
        /// </summary>
        public bool BlankFluidChoice { get; set; }

        /// <summary>
        /// Shows the fluid without the list to choose another.
        /// </summary>
        public bool HideFluidCombo
        {
            set
            {
                FluidCB.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                FluidG.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Keeps the fluid that SetFluid gave.
        /// </summary>
        public bool FixedFluid
        {
            set { FluidCB.IsEnabled = !value; }
        }

        public bool IsModified { get; private set; }

        public bool IsValid
        {
            get { return GetResults(false).Valid; }
        }

        public void ClearModified()
        {
            IsModified = false;
        }

        /// <summary>
        /// The assay volume and DMSO limit that the dispense limits are taken from.
        /// </summary>
        public void SetLimitParams(double AssayVolume, double DMSOLimit)
        {
            this.AssayVolume = AssayVolume;
            this.DMSOLimit = DMSOLimit;
            Refresh();
        }

        /// <summary>
        /// Limits in current units in place of the fluid's own; -1 for both keeps the fluid's.
        /// </summary>
        public void SetMinAndMaxDispense(double Min, double Max)
        {
            MinDispense = Min;
            MaxDispense = Max;
            Refresh();
        }

        /// <summary>
        /// Shown below the settings; null shows none.
        /// </summary>
        public void SetCustomWarning(string Warning)
        {
            CustomWarning = Warning;
            WarningTB.Text = Warning;
            WarningTB.Visibility = string.IsNullOrEmpty(Warning) ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion Settings

        #region Fluid

        public Fluid GetFluid()
        {
            return _Fluid;
        }

        public Fluid GetSelectedFluid()
        {
            return FluidCB.SelectedItem as Fluid;
        }

        /// <summary>
        /// Shows Fluid (null for the empty choice) with the protocol's fluids to choose from, and
        /// raises ValidOrModifiedChanged.
        /// </summary>
        public void SetFluid(Fluid Fluid)
        {
            FillFluidList(Fluid);
            ChangeFluid(Fluid);
        }

        /// <summary>
        /// The protocol's fluids as they are now, with Fluid selected.
        /// </summary>
        private void FillFluidList(Fluid Fluid)
        {
            List<Fluid> fluids = new List<Fluid>();
            if (BlankFluidChoice) fluids.Add(null);
            if (Globals.CurrentProtocol != null) fluids.AddRange(Globals.CurrentProtocol.Fluids);
            if (Fluid != null && !fluids.Contains(Fluid)) fluids.Add(Fluid);

            bool ready = Ready;
            Ready = false;
            FluidCB.ItemsSource = fluids;
            FluidCB.SelectedItem = Fluid;
            Ready = ready;
        }

        private void FluidCB_DropDownOpened(object sender, EventArgs e)
        {
            FillFluidList(_Fluid);
        }

        private void FluidCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Ready) return;
            ChangeFluid(FluidCB.SelectedItem as Fluid);
        }

        private void ChangeFluid(Fluid Fluid)
        {
            _Fluid = Fluid;
            FluidG.Fluid = Fluid;
            V_UnitTB.Text = T_HiUnitTB.Text = T_LoUnitTB.Text = Fluid == null ? "" : Utils.UnitString(Fluid);
            T_HiLoRB.Content = Titration.TypeLabel(TitrationTypes.HighLow, Fluid);
            T_HiRB.Content = Titration.TypeLabel(TitrationTypes.High, Fluid);
            T_LoRB.Content = Titration.TypeLabel(TitrationTypes.Low, Fluid);
            T_HiLabel.Text = Titration.HighLabel(Fluid);
            T_LoLabel.Text = Titration.LowLabel(Fluid);
            Input_Changed(this, null);
        }

        #endregion Fluid

        #region Changes

        /// <summary>
        /// Raised on every change of the entries, which may change IsValid and IsModified.
        /// </summary>
        public event RoutedEventHandler ValidOrModifiedChanged;

        private EventHandler _ApplyButtonClicked;

        /// <summary>
        /// The Apply button shows once something handles it.
        /// </summary>
        public event EventHandler ApplyButtonClicked
        {
            add { _ApplyButtonClicked += value; ApplyBtn.Visibility = Visibility.Visible; }
            remove { _ApplyButtonClicked -= value; }
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            _ApplyButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Type_Checked(object sender, RoutedEventArgs e)
        {
            if (!Ready) return;
            ShowForPageAndType();
            Input_Changed(sender, e);
        }

        private void Input_Changed(object sender, RoutedEventArgs e)
        {
            // Events raised while the markup loads or the fluid list is rebuilt are no user edits.
            if (!Ready) return;
            IsModified = true;
            Refresh();
            ValidOrModifiedChanged?.Invoke(this, e ?? new RoutedEventArgs());
        }

        /// <summary>
        /// Shows the entries the page and the titration type use.
        /// </summary>
        private void ShowForPageAndType()
        {
            if (!Ready) return;
            bool volconc = Page == 0, titration = Page == 1, targeted = Page == 2;
            bool hilo = T_HiLoRB.IsChecked == true, hi = T_HiRB.IsChecked == true, lo = T_LoRB.IsChecked == true;
            bool log = LogSelected;
            int spacing = Globals.SpacingList[Math.Max(T_SpacingCB.SelectedIndex, 0)].Value;

            VolConcSP.Visibility = Show(volconc);
            T_TypeSP.Visibility = Show(titration);
            T_ValuesG.Visibility = T_LayoutSP.Visibility = Show(!volconc);
            Show(titration && !lo || targeted, T_HiLabel, T_HiTB, T_HiUnitTB);
            Show(titration && !hi || targeted, T_LoLabel, T_LoTB, T_LoUnitTB);
            Show(targeted, G_TargetLabel, G_TargetTB, G_DenseCountLabel, G_DenseCountTB);
            Show(targeted && !log, G_LinRangeLabel, G_LinRangeTB);
            Show(targeted && log, G_LogRangeLabel, G_LogRangeTB);
            Show(titration && hilo || targeted, T_LogLinLabel, T_LogLinCB);
            Show(titration && !hilo, T_SpacingLabel, T_SpacingCB);
            // Only 1:N spacing takes N, and only linear spacing takes the step.
            Show(titration && !hilo && spacing == 6, T_NTB);
            Show(titration && !hilo && spacing == 7, T_IncrTB);
        }

        private static Visibility Show(bool Visible)
        {
            return Visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void Show(bool Visible, params UIElement[] Elements)
        {
            foreach (UIElement el in Elements) el.Visibility = Show(Visible);
        }

        private bool LogSelected
        {
            get { return Globals.LogLins[Math.Max(T_LogLinCB.SelectedIndex, 0)].Value == (int)LogLin.Logarithmic; }
        }

        /// <summary>
        /// Shows the dispense range of the fluid and any custom warning.
        /// </summary>
        private void Refresh()
        {
            if (!Ready) return;
            GetResults(true);
        }

        #endregion Changes

        #region Results

        /// <summary>
        /// The entries as results. Valid tells whether they make a series; Filled whether the
        /// values needed have been entered. With ShowMessages the dispense range shown is updated.
        /// </summary>
        public TitrationPanelResults GetResults(bool ShowMessages = true)
        {
            TitrationPageRaw raw = ReadRaw();
            TitrationPanelResults r;
            switch (raw.Page)
            {
                case 1: r = TitrationResults(raw); break;
                case 2: r = TargetedResults(raw); break;
                default: r = VolConcResults(raw); break;
            }
            // Nothing makes a series without a fluid.
            if (r.Fluid == null) r.Valid = false;

            if (ShowMessages)
            {
                string range = "";
                if (r.Fluid != null)
                {
                    var (low, high) = Titration.DispenseLimitsWithOverrideCurrentUnits(r.Fluid, DMSOLimit, AssayVolume, MinDispense, MaxDispense);
                    range = Titration.DispenseRangeString(r.Fluid, low, high);
                }
                RangeTB.Text = range;
                SetCustomWarning(CustomWarning);
            }
            return r;
        }

        /// <summary>
        /// Fills the page and its entries from Results, as GetResults would read them back; the
        /// panel keeps its own fluid. ValidOrModifiedChanged is raised once at the end.
        /// </summary>
        public void SetResults(TitrationPanelResults Results)
        {
            bool ready = Ready;
            Ready = false;
            _Page = Results.Page;
            if (Results.Page == 0)
                V_ValueTB.Text = Results.HighValue.ToString();
            else
            {
                // The targeted page has no type and takes both values.
                TitrationTypes type = (Results as TitrationPageResults)?.Type ?? TitrationTypes.HighLow;
                if (Results is TitrationPageResults)
                {
                    T_HiLoRB.IsChecked = type == TitrationTypes.HighLow;
                    T_HiRB.IsChecked = type == TitrationTypes.High;
                    T_LoRB.IsChecked = type == TitrationTypes.Low;
                }
                if (type != TitrationTypes.Low) T_HiTB.Text = Results.HighValue.ToString();
                if (type != TitrationTypes.High) T_LoTB.Text = Results.LowValue.ToString();
                if (type == TitrationTypes.HighLow)
                    T_LogLinCB.SelectedIndex = KeyValue.FindByValue(Globals.LogLins, (int)(Results.IsLog ? LogLin.Logarithmic : LogLin.Linear));
                else
                {
                    TitrationPageResults tr = (TitrationPageResults)Results;
                    T_SpacingCB.SelectedIndex = KeyValue.FindByValue(Globals.SpacingList, tr.Spacing);
                    if (tr.Spacing == 6) T_NTB.Text = tr.N_or_Incr.ToString();
                    if (tr.Spacing == 7) T_IncrTB.Text = tr.N_or_Incr.ToString();
                }
                T_CountTB.Text = Results.LevelsWithoutZero.ToString();
                T_ZeroCB.IsChecked = Results.IncludeZero;
                T_ReplicatesTB.Text = Results.Replicates.ToString();
                T_FlowCB.SelectedIndex = KeyValue.FindByValue(Globals.FlowPatterns, Results.Flow);
                T_DirectionCB.SelectedIndex = KeyValue.FindByValue(Globals.HiLoDirections, Results.LowToHigh ? 1 : 0);

                TargetedTitrationPageResults gr = Results as TargetedTitrationPageResults;
                // Only a valid targeted page has its dense part worked out.
                if (gr != null && gr.Valid)
                {
                    G_TargetTB.Text = gr.Target.ToString();
                    G_DenseCountTB.Text = gr.DenseLevels.ToString();
                    // The range is the wider side of the dense part around the target (the
                    // narrower one may be cut off at the high or low value).
                    Func<double, double> toSpace = v => gr.IsLog ? Math.Log10(v) : v;
                    double range = Math.Max(toSpace(gr.DenseHigh) - toSpace(gr.Target), toSpace(gr.Target) - toSpace(gr.DenseLow));
                    (gr.IsLog ? G_LogRangeTB : G_LinRangeTB).Text = range.ToString();
                }
            }
            Ready = ready;
            ShowForPageAndType();
            Input_Changed(this, null);
        }

        private TitrationPageRaw ReadRaw()
        {
            return new TitrationPageRaw
            {
                Page = Page,
                Fluid = _Fluid,
                Count = T_CountTB.Text,
                HiLoRBSet = T_HiLoRB.IsChecked == true,
                HiRBSet = T_HiRB.IsChecked == true,
                LoRBSet = T_LoRB.IsChecked == true,
                Value = V_ValueTB.Text,
                HiValue = T_HiTB.Text,
                LoValue = T_LoTB.Text,
                Target = G_TargetTB.Text,
                DenseCount = G_DenseCountTB.Text,
                LinRange = G_LinRangeTB.Text,
                LogRange = G_LogRangeTB.Text,
                IncludeZero = T_ZeroCB.IsChecked == true,
                LogLinIdx = Math.Max(T_LogLinCB.SelectedIndex, 0),
                SpacingIdx = Math.Max(T_SpacingCB.SelectedIndex, 0),
                N = T_NTB.Text,
                Incr = T_IncrTB.Text,
                Replicates = T_ReplicatesTB.Text,
                FlowIdx = Math.Max(T_FlowCB.SelectedIndex, 0),
                DirectionIdx = Math.Max(T_DirectionCB.SelectedIndex, 0)
            };
        }

        private static bool Filled(params string[] Texts)
        {
            return Texts.All(t => !string.IsNullOrWhiteSpace(t));
        }

        private static int ParseCount(string Text)
        {
            return Utils.IntTryParse(Text, out int n) ? n : 0;
        }

        private static VolConcPageResults VolConcResults(TitrationPageRaw raw)
        {
            VolConcPageResults r = new VolConcPageResults { Fluid = raw.Fluid, LevelsWithoutZero = 1, LevelsWithZero = 1 };
            r.Filled = Filled(raw.Value);
            r.Valid = Utils.DoubleTryParse(raw.Value, out r.HighValue) && r.HighValue > 0;
            r.LowValue = r.HighValue;
            return r;
        }

        /// <summary>
        /// The entries pages 1 and 2 share; false if the replicates are not a count.
        /// </summary>
        private static bool ReadLevels(TitrationPageRaw raw, TitrationPanelResults r)
        {
            r.Fluid = raw.Fluid;
            r.IsLog = Globals.LogLins[raw.LogLinIdx].Value == (int)LogLin.Logarithmic;
            r.IncludeZero = raw.IncludeZero;
            r.Flow = Globals.FlowPatterns[raw.FlowIdx].Value;
            r.LowToHigh = Globals.HiLoDirections[raw.DirectionIdx].Value == 1;
            // No replicates entered means one of each level.
            r.Replicates = Filled(raw.Replicates) ? ParseCount(raw.Replicates) : 1;
            return r.Replicates >= 1;
        }

        private static void SetLevels(TitrationPanelResults r, int Levels)
        {
            r.LevelsWithoutZero = Levels;
            r.LevelsWithZero = Levels + (r.IncludeZero ? 1 : 0);
        }

        private TitrationPageResults TitrationResults(TitrationPageRaw raw)
        {
            TitrationPageResults r = new TitrationPageResults();
            bool ok = ReadLevels(raw, r);
            r.Type = raw.HiRBSet ? TitrationTypes.High : (raw.LoRBSet ? TitrationTypes.Low : TitrationTypes.HighLow);
            bool hiOK = Utils.DoubleTryParse(raw.HiValue, out r.HighValue) && r.HighValue > 0;
            bool loOK = Utils.DoubleTryParse(raw.LoValue, out r.LowValue) && r.LowValue >= 0;
            int levels = ParseCount(raw.Count);

            if (r.Type == TitrationTypes.HighLow)
            {
                r.Filled = Filled(raw.HiValue, raw.LoValue, raw.Count);
                // Log steps need a low value above zero.
                ok &= hiOK && loOK && r.HighValue > r.LowValue && (!r.IsLog || r.LowValue > 0);
            }
            else
            {
                // The levels step from one value, so the other one takes no part.
                r.IsLog = false;
                if (r.Type == TitrationTypes.High) r.LowValue = 0;
                else r.HighValue = 0;
                ok &= r.Type == TitrationTypes.High ? hiOK : loOK && r.LowValue > 0;

                r.Spacing = Globals.SpacingList[raw.SpacingIdx].Value;
                if (r.Spacing == 6) ok &= Utils.DoubleTryParse(raw.N, out r.N_or_Incr) && r.N_or_Incr > 1;
                if (r.Spacing == 7) ok &= Utils.DoubleTryParse(raw.Incr, out r.N_or_Incr) && r.N_or_Incr > 0;
                r.Filled = Filled(r.Type == TitrationTypes.High ? raw.HiValue : raw.LoValue);

                // Without a count, the series takes as many levels as stay within the dispense
                // limits.
                if (!Filled(raw.Count) && ok && r.Fluid != null)
                    levels = Titration.CountTitrationValues(r, AssayVolume, DMSOLimit, r.Type, r.HighValue, r.LowValue, r.Spacing, r.N_or_Incr);
            }
            SetLevels(r, levels);
            r.Valid = ok && levels >= 1;
            return r;
        }

        /// <summary>
        /// Dense levels lie within the range around the target (± the linear range, or ± the
        /// decades of the log range); the other levels are shared between the part above and the
        /// part below in proportion to their spans, evenly spaced out to the high and low values.
        /// </summary>
        private static TargetedTitrationPageResults TargetedResults(TitrationPageRaw raw)
        {
            TargetedTitrationPageResults r = new TargetedTitrationPageResults();
            bool ok = ReadLevels(raw, r);
            string rangeText = r.IsLog ? raw.LogRange : raw.LinRange;
            r.Filled = Filled(raw.HiValue, raw.LoValue, raw.Target, raw.Count, raw.DenseCount, rangeText);
            ok &= Utils.DoubleTryParse(raw.HiValue, out r.HighValue);
            ok &= Utils.DoubleTryParse(raw.LoValue, out r.LowValue);
            ok &= Utils.DoubleTryParse(raw.Target, out r.Target);
            ok &= Utils.DoubleTryParse(rangeText, out double range) && range > 0;
            int levels = ParseCount(raw.Count);
            int dense = ParseCount(raw.DenseCount);
            ok &= r.LowValue < r.Target && r.Target < r.HighValue && r.LowValue >= 0 && (!r.IsLog || r.LowValue > 0);
            ok &= dense >= 1 && dense <= levels;
            r.Valid = ok;
            if (!ok) return r;

            // Worked in log10 space for log titrations.
            Func<double, double> toSpace = v => r.IsLog ? Math.Log10(v) : v;
            Func<double, double> fromSpace = v => r.IsLog ? Math.Pow(10, v) : v;
            double high = toSpace(r.HighValue), low = toSpace(r.LowValue), target = toSpace(r.Target);
            double denseHigh = Math.Min(target + range, high), denseLow = Math.Max(target - range, low);
            double spanHigh = high - denseHigh, spanLow = denseLow - low;

            int rest = levels - dense;
            r.HighCount = spanHigh + spanLow > 0 ? (int)Math.Round(rest * spanHigh / (spanHigh + spanLow)) : 0;
            r.LowCount = spanHigh + spanLow > 0 ? rest - r.HighCount : 0;
            r.DenseLevels = levels - r.HighCount - r.LowCount;
            r.DenseHigh = fromSpace(denseHigh);
            r.DenseLow = fromSpace(denseLow);
            // The sparse levels are spaced so the next step would reach the dense range.
            r.LowestHigh = r.HighCount > 0 ? fromSpace(high - (r.HighCount - 1) * spanHigh / r.HighCount) : r.HighValue;
            r.HighestLow = r.LowCount > 0 ? fromSpace(low + (r.LowCount - 1) * spanLow / r.LowCount) : r.LowValue;
            SetLevels(r, levels);
            return r;
        }

        #endregion Results

        /// <summary>
        /// Lets go of the fluids and of whatever handles the panel's events.
        /// </summary>
        public void DereferenceAndDisconnect()
        {
            Ready = false;
            ValidOrModifiedChanged = null;
            _ApplyButtonClicked = null;
            FluidCB.ItemsSource = null;
            _Fluid = null;
            FluidG.Fluid = null;
        }
    }
}
