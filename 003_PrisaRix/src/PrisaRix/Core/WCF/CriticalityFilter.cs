namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Stored as an int under ConfigKey.Criticality; the catalog reader lists urgent updates only
    /// for 1 and urgent plus recommended ones otherwise.
    /// </summary>
    public enum CriticalityFilter
    {
        Urgent = 1,
        UrgentAndRecommended = 2
    }
}
