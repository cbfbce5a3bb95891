namespace Intel.Management.PSModule {
    /// <summary>
    /// Casing differs between members; names are used as they appear.
    /// </summary>
    internal enum TimespanUnits {
        Seconds,
        minutes
    }
}
