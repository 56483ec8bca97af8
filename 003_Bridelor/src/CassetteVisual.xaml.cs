using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bridelor
{
    /// <summary>
    /// A cassette's picture with one cell per dispense head over it. A head can show the fluid it
    /// was filled with, be blocked (used, bad or skipped), be selected, or carry the cassette lock;
    /// the whole cassette can show the prompt to load it.
    /// </summary>
    public partial class CassetteVisual : UserControl
    {
        private Cassette CassetteType;
        private List<Fluid> HeadFluids = new List<Fluid>();
        private List<bool> HeadBlocked = new List<bool>();
        private int _SelectedItem = -1;
        private int LockedHead = -1;
        private bool LoadOverlayShown;

        public CassetteVisual()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows a cassette of this type with no head filled, blocked or selected.
        /// </summary>
        public void SetCassetteType(Cassette Type)
        {
            CassetteType = Type;
            CassetteImage.Source = Type == null ? null : new BitmapImage(Type.FullImagePath);
            ResetOverlays();
        }

        public void ResetOverlays()
        {
            int heads = CassetteType?.Heads ?? 0;
            HeadFluids = Enumerable.Repeat<Fluid>(null, heads).ToList();
            HeadBlocked = Enumerable.Repeat(false, heads).ToList();
            _SelectedItem = LockedHead = -1;
            LoadOverlayShown = false;
            Draw();
        }

        public void ShowLoadOverlay(bool Show)
        {
            LoadOverlayShown = Show;
            Draw();
        }

        public void ShowBlocked(int Head)
        {
            SetBlocked(Head, true);
        }

        public void RemoveBlocked(int Head)
        {
            SetBlocked(Head, false);
        }

        private void SetBlocked(int Head, bool Blocked)
        {
            if (Head < 0 || Head >= HeadBlocked.Count) return;
            HeadBlocked[Head] = Blocked;
            Draw();
        }

        /// <summary>
        /// Shows on the head the fluid of the run's split for it, and returns the fluid the head
        /// shows. A head whose split is gone keeps the fluid it had.
        /// </summary>
        public Fluid ShowFluid(int Head)
        {
            if (Head < 0 || Head >= HeadFluids.Count) return null;
            Fluid fluid = Head < RunUX.CurrentCassetteHeadInfo.Count ? RunUX.CurrentCassetteHeadInfo[Head].Split?.Fluid : null;
            if (fluid != null) HeadFluids[Head] = fluid;
            Draw();
            return HeadFluids[Head];
        }

        /// <summary>
        /// The head shown as selected; -1 for none.
        /// </summary>
        public int SelectedItem
        {
            get { return _SelectedItem; }
            set { _SelectedItem = value; Draw(); }
        }

        /// <summary>
        /// Shows the cassette lock of the run on the head it was set at.
        /// </summary>
        public void UpdateLocked()
        {
            LockedHead = RunUX.Singleton.CassetteLocked ? RunUX.Singleton.CassetteLockedIdx : -1;
            Draw();
        }

        /// <summary>
        /// Makes Target show the same cassette and heads as this one.
        /// </summary>
        public void InitializeToMatch(CassetteVisual Target)
        {
            Target.CassetteType = CassetteType;
            Target.CassetteImage.Source = CassetteImage.Source;
            Target.HeadFluids = new List<Fluid>(HeadFluids);
            Target.HeadBlocked = new List<bool>(HeadBlocked);
            Target._SelectedItem = _SelectedItem;
            Target.LockedHead = LockedHead;
            Target.LoadOverlayShown = LoadOverlayShown;
            Target.Draw();
        }

        private void Draw()
        {
            LoadOverlay.Visibility = LoadOverlayShown ? Visibility.Visible : Visibility.Collapsed;
            HeadsUG.Children.Clear();
            HeadsUG.Columns = Math.Max(HeadFluids.Count, 1);
            for (int h = 0; h < HeadFluids.Count; h++)
            {
                HeadsUG.Children.Add(MakeHead(h));
            }
        }

        private UIElement MakeHead(int Head)
        {
            Fluid fluid = HeadFluids[Head];
            // The blocked mark sits below the cassette's block offset (a fraction of the height).
            double top = Math.Min(Math.Max(CassetteType.BlockTopOffset, 0), 1);
            Grid cell = new Grid();
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(top, GridUnitType.Star) });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1 - top, GridUnitType.Star) });

            Border fill = new Border
            {
                Background = fluid?.Brush ?? Brushes.Transparent,
                Opacity = 0.6,
                BorderThickness = new Thickness(Head == _SelectedItem ? 3 : 0),
                BorderBrush = SystemColors.HighlightBrush
            };
            Grid.SetRowSpan(fill, 2);
            cell.Children.Add(fill);

            StackPanel labels = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
            labels.Children.Add(new TextBlock { Text = (Head + 1).ToString(), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            if (fluid != null) labels.Children.Add(new TextBlock { Text = fluid.Label, Foreground = fluid.TextBrush, HorizontalAlignment = HorizontalAlignment.Center });
            if (Head == LockedHead) labels.Children.Add(new TextBlock { Text = "Locked", HorizontalAlignment = HorizontalAlignment.Center });
            Grid.SetRowSpan(labels, 2);
            cell.Children.Add(labels);

            if (HeadBlocked[Head])
            {
                Image blocked = new Image
                {
                    Source = new BitmapImage(new Uri(Globals.BitmapURIPath + CassetteType.BlockImageName)),
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetRow(blocked, 1);
                cell.Children.Add(blocked);
            }
            return cell;
        }
    }
}
