namespace Intel.Management.PSModule.Heci {
    /// <summary>
    /// Certificate chain status values.
    /// </summary>
    public enum CertChainStatus { NotStarted = 0, InProgress = 1, Complete = 2 };
    
    /// <summary>
    /// Hash algorithm values.
    /// </summary>
    public enum HashAlgorithmType : int { Unknown = 0, Sha1 = 1, Sha256 = 2, Sha384 = 3 };
}
