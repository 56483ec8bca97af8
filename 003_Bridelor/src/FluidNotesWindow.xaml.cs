using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Bridelor
{
    /// <summary>
    /// Edits the run's note for each fluid to load; the notes list is index-aligned with the
    /// fluids list (RunUX.FluidsForNotes / FluidNotes).
    /// </summary>
    public partial class FluidNotesWindow : DraggableWindow
    {
        public class FluidNote
        {
            public string Name { get; set; }
            public Brush Brush { get; set; }
            public string Note { get; set; }
        }

        private List<FluidNote> Notes = new List<FluidNote>();

        public FluidNotesWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On OK the notes are written back (the list grows to one note per fluid); on cancel it
        /// is left as it was.
        /// </summary>
        public static void ShowBlocking(List<Fluid> Fluids, List<string> Notes)
        {
            FluidNotesWindow win = new FluidNotesWindow();
            for (int i = 0; i < Fluids.Count; i++)
                win.Notes.Add(new FluidNote() { Name = Fluids[i].Name, Brush = Fluids[i].Color.Brush, Note = i < Notes.Count ? Notes[i] : "" });
            win.NotesIC.ItemsSource = win.Notes;

            if (Utils.ShowBlockingHelper(win) != true)
                return;
            while (Notes.Count < Fluids.Count)
                Notes.Add("");
            for (int i = 0; i < Fluids.Count; i++)
                Notes[i] = win.Notes[i].Note;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.CenterRelative(this);
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting the result closes the dialog; Cancel (IsCancel) closes it with false.
            DialogResult = true;
        }
    }
}
