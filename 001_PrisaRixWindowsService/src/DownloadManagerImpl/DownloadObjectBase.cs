/*
 * Holds the identity and bookkeeping common to download objects: package and download ids, source
 * URL, destination path, error type and the linked update record. Control and state members are
 * left to subclasses. SetLinkedUpdateInfo fills the ids and URL from an update record, and
 * subclasses keep their state history in _prevState and _lastState under _stateLock.
 */
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    using System;

    public abstract class DownloadObjectBase : IDownloadObject
    {
        protected long _downloadId;
        protected long _packageId;
        protected string _url;
        protected SystemUpdateInfo.UpdateInfo _digitalDownload;
        private DownloadErrorType _downloadErrorType;
        private string _destinationPath;

        public abstract GenericDownloadState State { get; }
        public abstract NetworkProvider NetworkProvider { get; }
        public abstract void Resume();
        public abstract void Pause();
        public abstract void Stop();
        public abstract void Delete();
        public abstract DownloadState GetFullState();

        /// <summary>
        /// Previous and current generic state. Both start Unknown and are meant to be read and
        /// written under _stateLock.
        /// </summary>
        protected GenericDownloadState _prevState = GenericDownloadState.Unknown;
        protected GenericDownloadState _lastState = GenericDownloadState.Unknown;
        /// <summary>
        /// Per-object lock that subclasses expose to callbacks (DownloadObjectBits.StateSync) and
        /// take in UpdateState.
        /// </summary>
        protected object _stateLock = new object();

        protected DownloadObjectBase()
        {
            this.ErrorType = DownloadErrorType.None;
        }

        protected DownloadObjectBase(SystemUpdateInfo.UpdateInfo pnpDevice)
        {
            this.ErrorType = DownloadErrorType.None;
            this.SetLinkedUpdateInfo(pnpDevice);
        }

        public void SetLinkedUpdateInfo(SystemUpdateInfo.UpdateInfo updateInfo)
        {
            _packageId = updateInfo.PackageIdNumeric;
            // The download id is the update's Size converted with Convert.ToInt64, so BigId and
            // the BITS display name carry that value.
            _downloadId = Convert.ToInt64(updateInfo.Size);

            // A URL that is already present is never replaced, and a null DownloadUrl leaves _url
            // as it was.
            if (String.IsNullOrEmpty(_url) && updateInfo.DownloadUrl != null)
                _url = updateInfo.DownloadUrl;

            _digitalDownload = updateInfo;
        }

        public DownloadErrorType ErrorType
        {
            get { return _downloadErrorType; }
            set { _downloadErrorType = value; }
        }

        public Guid BigId
        {
            // Built from both ids through MakeGuid, so it reflects whichever ids are set at the
            // moment it is read.
            get { return MiscUtils.MakeGuid(_packageId, _downloadId); }
        }

        public Int64 DId
        {
            get { return _downloadId; }
        }

        public Int64 PId
        {
            get { return _packageId; }
        }

        public String Url
        {
            get { return _url; }
        }

        public String DestinationPath
        {
            get { return _destinationPath; }
            set { _destinationPath = value; }
        }

        public SystemUpdateInfo.UpdateInfo LinkedUpdateInfo
        {
            get { return _digitalDownload; }
        }
    }
}
