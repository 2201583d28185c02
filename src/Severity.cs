namespace FollowerCore
{
    /// <summary>
    /// Severity of a FollowerLog entry: DETAILED entries are kept only while the log level is DETAILED
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// INFORMATION entries are kept at either level.
        /// </summary>
        INFORMATION,
        DETAILED
    }
}
