namespace Intel.Management.PSModule {
    /// <summary>
    /// Units of a TimespanSetting: SECONDS, or minutes.
    /// </summary>
    internal enum TimespanUnits {
        SECONDS,
        minutes
    }
}
