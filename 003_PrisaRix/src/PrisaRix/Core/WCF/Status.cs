namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Outcome of an auto-check request. Success is the default value.
    /// </summary>
    public enum Status
    {
        Success,
        Disabled,
        Failure,
        Error
    }
}
