namespace PrisaRix.Core.Utilities
{
    /// <summary>
    /// One query-string parameter of a queued telemetry message.
    /// </summary>
    public class NameValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
