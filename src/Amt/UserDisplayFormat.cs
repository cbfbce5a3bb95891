namespace Intel.Management.PSModule.Amt {
    /// <summary>
    /// Enumerator that defines the display format of a user name.
    /// Members take implicit values, Domain = 0 and Ldap = 1.
    /// </summary>
    public enum UserDisplayFormat {
            Domain, 
            Ldap
    };
}
