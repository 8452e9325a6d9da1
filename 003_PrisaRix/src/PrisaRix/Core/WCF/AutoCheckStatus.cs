namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Answer to IsAutoCheckEnabled and EnableAutoCheck.
    /// </summary>
    public class AutoCheckStatus
    {
        public Status Status { get; set; }
        public string Exception { get; set; }
    }
}
