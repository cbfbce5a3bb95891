namespace Intel.Management.PSModule.Amt {
    /// <summary>
    /// Enumerator that defines the display format of a user name.
    /// </summary>
    public enum UserDisplayFormat {
            /// <summary>
            /// Members take implicit values, Domain = 0 and Ldap = 1.
            /// </summary>
            Domain, 
            Ldap
    };
}
