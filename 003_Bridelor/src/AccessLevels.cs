#pragma warning disable 1591

namespace Bridelor
{
    /// <summary>
    /// Enum describing various states the system can be in
    /// </summary>
    [System.Serializable]
    public enum AccessLevels
    {
        /// <summary>
        /// The developer is in normal mode, no special permissions.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// The developer is in Beta mode.
        /// </summary>
        Beta = 1,
        /// <summary>
        /// The developer is in Service mode.
        /// </summary>
        Service = 2,
        /// <summary>
        /// The developer is in TSE only mode. This is above service mode. It is assigned to TSE staff.
        /// </summary>
        HP = 3,
        /// <summary>
        /// The developer is in developer mode. This is the highest access level at present. Full access.
        /// </summary>
        Developer = 4
    }
}
#pragma warning restore 1591
