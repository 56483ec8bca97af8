#pragma warning disable 1591
namespace Bridelor
{
    /// <summary>
    /// delegate for callbacks from the background thread using System.Threading.ParameterizedThreadStart
    /// </summary>
    /// <remarks>See also BackgroundParameter</remarks>
    /// <param name="bgi">Background parameters</param>
    public delegate void BG_Delegate(BG_Info bgi);
}
#pragma warning restore 1591
