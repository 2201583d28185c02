namespace FollowerCore
{
    /// <summary>
    /// Log level of FollowerLog: DETAILED also keeps the entries of Severity.DETAILED
    /// </summary>
    public enum Level
    {
        /// <summary>
        /// NORMAL drops entries of Severity.DETAILED.
        /// </summary>
        NORMAL,
        DETAILED
    }
}
