namespace Intel.Management.PSModule.Amt {
    /// <summary>
    /// Password model values.
    /// </summary>
    public enum PasswordModel : int { Coupled = 0, Separate = 1, HashedSeparate = 2 };

    /// <summary>
    /// Hash algorithm values.
    /// </summary>
    public enum HashAlgorithmType : int { Unknown = 0, Sha1 = 1, Sha256 = 2, Sha384 = 3 };
}
