using System;
using System.Collections.Generic;

namespace PrisaRix.Core.Utilities
{
    /// <summary>
    /// Telemetry messages that could not be sent, kept (XML-serialised and encrypted) in
    /// MessageQueue.bin until a later idle cycle resends them.
    /// </summary>
    public class MessageQueue
    {
        public List<List<NameValue>> Messages { get; set; }
        public int NumOfMessagesQueued { get; set; }
        public DateTime LastServiceRestartTime { get; set; }
    }
}
