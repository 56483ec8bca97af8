/// <summary>
/// The program's hidden strings, looked up by id. The table of strings is not part of this source:
/// every id gives a placeholder made from the id.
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
