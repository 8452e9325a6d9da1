/*
 * Holds one event record as settable properties: the kind of event and when it happened,
 * application, URL and file details, an optional uploaded file's bytes and name, two free-form
 * strings, a tracking code and two keys.
 */
namespace MiviRex
{
    using System;
    
    public class Event
    {
        private string apiKey;
        private string secretKey;

        public EventType EventType { get; set; }

        public DateTime EventDateTime { get; set; }

        public string AppVersion { get; set; }

        public string Url { get; set; }

        public string Filename { get; set; }

        public string FileVersion { get; set; }

        /// <summary>
        /// Null here means no value was set, which is distinct from zero.
        /// </summary>
        public long? FileSize { get; set; }

        public int? ExitCode { get; set; }

        public string ItemName { get; set; }

        public byte[] UploadedFile { get; set; }

        public string UploadedFilename { get; set; }

        public string AdditionalData1 { get; set; }

        public string AdditionalData2 { get; set; }

        public string EventTrackingCode { get; set; }

        /// <summary>
        /// Leaves every property at its default: null for strings, arrays and nullable numbers.
        /// </summary>
        public Event()
        {
        }

        /// <summary>
        /// Both key properties pass values to their backing fields unchecked.
        /// </summary>
        public string ApiKey
        {
            get { return this.apiKey; }
            set { this.apiKey = value; }
        }

        public string SecretKey
        {
            get { return this.secretKey; }
            set { this.secretKey = value; }
        }
    }
}
