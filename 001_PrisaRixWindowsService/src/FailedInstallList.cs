using System.Collections.Generic;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Packages whose last install failed, kept in State.Default.SuccessfulDUPInstalls (stored by
    /// UserlessSettingsProviderPersistent through XmlSerializer). FileName is the package's
    /// relative RemoteFilePath; a successful install removes its entry.
    /// </summary>
    public class FailedInstallList
    {
        public FailedInstallList()
        {
            FailedInstalls = new List<FailedInstall>();
        }

        public List<FailedInstall> FailedInstalls { get; set; }

        public class FailedInstall
        {
            public string FileName { get; set; }

            public int NumAttempts { get; set; }
        }
    }
}
