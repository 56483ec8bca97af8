using System.Windows;
using System.Windows.Controls;


namespace Bridelor
{
public partial class RunEx_MainSpecific : UserControl
{
     ///Width to height ratio of the small plate area in the right pane.
     private const double RightPaneWHRatio = .9; 
     ///Next/Current plate width is 80% of the small plate area width.
     private const double SmallPlateWidthFactor = .8;
     ///The Main dispense plate.
     private static DispensePlate CurrentDispensePlate = null;


     public RunEx_MainSpecific(){ ///<summary>RunEx_MainSpecific constructor.</summary>
	this.InitializeComponent();    
      }//RunEx_MainSpecific

     private void LeftPane_SizeChanged(object sender, SizeChangedEventArgs e)
     { //Resize the Main dispensing plate to fit when the pane is resized ...
	  ResizeDispensePlate();
     }//LeftPane_SizeChanged

     private void StatusDetailPanel_SizeChanged(object sender, SizeChangedEventArgs e)
     {  ///Resize the Main dispensing plate to fit when the pane is resized ...
	  ResizeDispensePlate();
     }//StatusDetailPanel_SizeChanged

     ///Resize the Next and Current plates to fit the pane.
     private void SmallPlatePlaceholder_SizeChanged(object sender, SizeChangedEventArgs e){
	  ResizeSmallPlates();
     }

     private void ViewBackfillCB_Click(object sender, RoutedEventArgs e){
          // A null IsChecked counts as off.
          Backfill.ViewingBackfillDuringRun = ViewBackfillCB.IsChecked == true;
          // Every visual plate is resized and redrawn so the backfill setting applies at once.
          foreach (VisualPlate vp in VisualMultiPlate.VisualPlates){
               vp.Resize();
               vp.Redraw(true);
          }
     }//ViewBackfillCB_Click

     private void ResizeDispensePlate(){
	  // The plate gets only the height left after the status panel, so both the pane and the panel
	  // size events must call this; a null plate is skipped until SetDispensePlate supplies one.
	  CurrentDispensePlate?.SizeToThis(LeftPane.ActualWidth, LeftPane.ActualHeight - StatusDetailPanel.ActualHeight);
     }//ResizeDispensePlate

     private void ResizeSmallPlates()
     {//Resize the Next and Current plates to fit the pane.
	  // Height excludes the backfill checkbox row, so the two previews and the checkbox fit
	  // together in the right pane.
	  Utils.CalcWidthAndHeight(RightPane.ActualWidth, RightPane.ActualHeight - BackfillG.ActualHeight, RightPaneWHRatio,
               out double NewWidth, out double NewHeight);
	  SmallPlateG.Width = NewWidth;
	  SmallPlateG.Height = NewHeight;
	  // Both previews share one width, 80% of the small plate area, e.g. 200 wide gives 160.
	  double pw = NewWidth * SmallPlateWidthFactor;
	  VisualPlate.SetWidthAndHeight(ref NextVisual,    pw, 1.5);
	  VisualPlate.SetWidthAndHeight(ref CurrentVisual, pw, 1.5);
     }//ResizeSmallPlates

     public void SetCurrentPlate(VisualPlate CurrentPlate){
       if (CurrentPlate != null){
          CurrentPlate.SetImageBrush(CurrentVisual, false);
          CurrentPlateTB.Text = CurrentPlate.RunLabel;
       }
       CurrentGrid.Visibility = CurrentPlate==null ? Visibility.Collapsed : Visibility.Visible;
     }//SetCurrentPlate


     public void SetNextPlate(VisualPlate NextPlate, bool IsUnknown){
          // Unknown takes priority over NextPlate: a grey bordered placeholder is shown even when
          // a plate is passed.
          if (IsUnknown){ //next plate processing not ready yet ...
               NextVisual.Fill = Globals.DimmingBrush; //Show grey plate symbol with border.
               NextVisual.Stroke = VisualPlateRoot.NormalBG;
               NextVisual.StrokeThickness = 5;
               NextPlateTB.Text = "";
               NextGrid.Visibility = Visibility.Visible;
               return;
          }
	  if (NextPlate != null){
               // Clears the placeholder border that an earlier unknown state may have set.
               NextVisual.StrokeThickness = 0;
	       NextPlate.SetImageBrush(NextVisual, false);
	       NextPlateTB.Text = NextPlate.RunLabel;
	       NextGrid.Visibility = Visibility.Visible;
	  }else{
	       NextGrid.Visibility = Visibility.Collapsed;
          }
     }//SetNextPlate
     
     public void SetDispensePlate(DispensePlate dp){
       // Works through the shared instance from Globals, not this one, so the plate always lands
       // in that control's grid.
       RunEx_MainSpecific rex = Globals.RunEx.MainEx.SpecEx;
       // Clearing first means a null plate leaves the grid empty rather than showing the previous
       // plate.
       rex.RunPlateGrid.Children.Clear();
       // The field is static, so every instance highlights and resizes the same plate.
       CurrentDispensePlate = dp;
       if (CurrentDispensePlate == null){
          return;
       }
       dp.HorizontalAlignment = HorizontalAlignment.Center;
       dp.VerticalAlignment = VerticalAlignment.Center;
       rex.RunPlateGrid.Children.Add(CurrentDispensePlate);
       rex.ResizeDispensePlate();
     }//SetDispensePlate
     
     public void HighlightDispenseWell(int Row, int Col){
          CurrentDispensePlate?.HighlightWell(Row, Col);
     }//HighlightDispenseWell

     public void SetDispensed(int Row, int Col){
          CurrentDispensePlate?.SetDispensed(Row, Col);
     }//SetDispensed

     public void SetCellDispensed(int PlateIdx, int Row, int Col, int FluidIdx){
          int Peaks = Reports.GetTotalPeaks(PlateIdx, Row, Col, FluidIdx);
          double Volume = Reports.GetFluidVolumeDispensed(PlateIdx, Row, Col, FluidIdx);
     }//SetCellDispensed

     public void SetInitialBackfillCB(bool ViewingBackfillDuringRun)
     {
        // Sets the checkbox and the shared flag together so they start in agreement.
        ViewBackfillCB.IsChecked = Backfill.ViewingBackfillDuringRun = ViewingBackfillDuringRun;
     }//SetInitialBackfillCB


}//class RunEx_MainSpecific


}//namespace Bridelor
