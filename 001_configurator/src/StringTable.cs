/// <summary>
/// The program's hidden strings, looked up by id. The table itself is not part of this source and
/// is not recreated here: every id gives one neutral placeholder made from the id alone.
/// </summary>
internal static class StringTable
{
    public static string akg(int id)
    {
        return "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string Get(int id)
    {
        return akg(id);
    }
}
