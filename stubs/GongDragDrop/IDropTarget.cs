// Stand-in for gong-wpf-dragdrop's drop handler interface and drop information (not served here):
// only the members that Bridelor's FluidPlateEditor uses.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// A drop handler: DragOver says whether and how a drop is offered, Drop carries it out.
    /// </summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>
    /// What is dragged, onto which item, and what the handler offers.
    /// </summary>
    public interface IDropInfo
    {
        object? Data { get; }
        object? TargetItem { get; }
        DropTargetAdorners DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
    }

    /// <summary>
    /// The mark shown on the drop target while a drop is offered.
    /// </summary>
    public enum DropTargetAdorners
    {
        None,
        Insert
    }

    internal class DropInfo : IDropInfo
    {
        public DropInfo(object? data, object? targetItem)
        {
            Data = data;
            TargetItem = targetItem;
        }

        public object? Data { get; }
        public object? TargetItem { get; }
        public DropTargetAdorners DropTargetAdorner { get; set; } = DropTargetAdorners.None;
        public DragDropEffects Effects { get; set; } = DragDropEffects.None;
    }
}
