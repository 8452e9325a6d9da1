/*
 * Serializable holder that pairs two UpdateInfo records, ScannedPnpDevice and PnpDevice, with a
 * part-match count and a version string; it sets no defaults, so references start null and the
 * count starts at zero.
 */
using System;

namespace PrisaRix.Core.Drivers.Models
{
    [Serializable]
    public class ProductDevice
    {
        private int _numPnpIdPartMatches;
        private string _scannedVersion;
        private SystemUpdateInfo.UpdateInfo _ScannedPnpDevice;
        private SystemUpdateInfo.UpdateInfo _PnpDevice;

        public int numPnpIdPartMatches { get => _numPnpIdPartMatches; set => _numPnpIdPartMatches = value; }
        public string scannedVersion { get => _scannedVersion; set => _scannedVersion = value; }
        public SystemUpdateInfo.UpdateInfo ScannedPnpDevice { get => _ScannedPnpDevice; set => _ScannedPnpDevice = value; }
        public SystemUpdateInfo.UpdateInfo PnpDevice { get => _PnpDevice; set => _PnpDevice = value; }
    }
}
