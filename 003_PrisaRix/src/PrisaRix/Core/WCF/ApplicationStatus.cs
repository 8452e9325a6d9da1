using System;
using System.Collections.Generic;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Answer to RequestApplicationStatus: the state, the poll times and, when listed or
    /// downloaded, the updates.
    /// </summary>
    public class ApplicationStatus
    {
        public AppState AppState { get; set; }
        public DateTime LastPollTime { get; set; }
        public DateTime NextPollTime { get; set; }
        public List<Update> Updates { get; set; }
        public string Exception { get; set; }
    }
}
