namespace Intel.Management.PSModule.Amt {
    /// <summary>
    /// Audit policy state values.
    /// </summary>
    public enum AudiPolicyState : int { Disabled = 0, Enabled = 1, Critical = 2 };

    /// <summary>
    /// 802.1x authentication protocol values.
    /// Values are explicit, so reordering members keeps their numeric codes intact.
    /// </summary>
    public enum AuthenticationProtocol : int {
        TLS = 0,
        TTLS_MSCHAPv2 = 1,
        PEAP_MSCHAPv2 = 2,
        EAP_GTC = 3,
        EAPFAST_MSCHAPv2 = 4,
        EAPFAST_GTC = 5,
        EAPFAST_TLS = 6
    };
}
