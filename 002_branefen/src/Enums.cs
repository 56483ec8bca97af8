/*
 * Choices for input layout, column delimiter, number culture and output shape, which are stored by
 * name in the settings file.
 */
using System.Windows.Markup;

namespace branefen
{
    public enum LayoutOpts
    {
        Grid,
        ByRows,
        ByCols
    }
    public enum DelimOpts
    {
        Regional,
        Comma,
        Tab,
        CustomChar,
        CustomRegion
    }
    public enum FormatOpts
    {
        Regional,
        Invariant,
        CustomRegion
    }
    public enum OutFormatOpts
    {
        Table,
        Grid
    }
    public enum OutByRowsOrColsOpts
    {
        Rows,
        Cols
    }
}
