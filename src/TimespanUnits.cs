namespace Intel.Management.PSModule {
    /// <summary>
    /// Units of a TimespanSetting: seconds or minutes.
    /// </summary>
    internal enum TimespanUnits {
        Seconds,
        Minutes
    }
}
