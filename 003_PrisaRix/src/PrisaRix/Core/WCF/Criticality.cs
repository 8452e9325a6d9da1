namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Importance of one update, from the catalog's "urgent" or any other value.
    /// </summary>
    public enum Criticality
    {
        Urgent,
        Recommended
    }
}
