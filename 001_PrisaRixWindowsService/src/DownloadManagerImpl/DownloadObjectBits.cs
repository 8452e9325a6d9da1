using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Globalization;
    using BackgroundCopyManager;

    public class DownloadObjectBits : DownloadObjectBase
    {
        #region Protected string identifers

        protected const String TorritixLiteral = "Torritix";
        protected const String DownloadLiteral = "Download";
        protected const String PackageLiteral = "PnpDevice";
        protected const String SignLiteral = "Sign";

        /// <summary>
        /// Used as the delimiter in the formatted string.
        /// </summary>
        protected const char Separator = '.';

        #endregion

        private Guid _guid;
        private IBackgroundCopyJob _job;
        /// <summary>
        /// Time of the first transient error in the current run of errors; null once the job is
        /// back to transferring.
        /// </summary>
        private DateTime? _firstTransientErrorTime;
        private bool _ignored;

        public DateTime? FirstTransientErrorTime { get { return _firstTransientErrorTime; } set { _firstTransientErrorTime = value; } }

        /// <summary>
        /// Download object will not receive callbacks.
        /// </summary>
        public bool Ignored
        {
            get { return _ignored; }
            set { _ignored = value; }
        }

        public DownloadObjectBits()
        {
        }

        public DownloadObjectBits(SystemUpdateInfo.UpdateInfo dd)
            : base(dd)
        {
        }

        /// <summary>
        /// The GUID assigned to the job by MS BITS ... in most cases.
        /// </summary>
        public Guid Guid
        {
            get { return _guid; }
        }

        /// <summary>
        /// Assign our guid the the source MS BITS GUID. 
        /// </summary>
        /// <param name="guid">The GUID from the MS BITS Job</param>
        public void SetGuid(GUID guid)
        {
            // Copies the BITS GUID fields into a .NET Guid; the casts keep the bit pattern, so
            // large unsigned values become negative signed ones.
            _guid = new Guid((Int32)guid.Data1, (Int16)guid.Data2, (Int16)guid.Data3, guid.Data4);
        }

        public IBackgroundCopyJob JobInterface
        {
            get { return _job; }
            set { _job = value; }
        }

        public Object StateSync
        {
            get { return _stateLock; }
        }

        public override DownloadState GetFullState()
        {
            _BG_JOB_PROGRESS progress = default(_BG_JOB_PROGRESS);
            // Throws if no BITS job is attached; JobInterface has to be set before this is called.
            JobInterface.GetProgress(ref progress);
            return new DownloadState(State, progress.BytesTransferred, progress.BytesTotal);
        }

        /// <summary>
        /// Gets our BITS display name object
        /// </summary>
        public String EncodedName
        {
            get
            {
                // Layout is Torritix.Download.{DId}.PnpDevice.{PId}.Sign.{hash};
                // InitFromExistingJob splits on Separator and reads fields 0 to 6, so both must
                // change together.
                String result =
                    String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}.{4}.{5}.{6}",
                        TorritixLiteral, DownloadLiteral, _downloadId, PackageLiteral,
                        _packageId, SignLiteral, EncryptionUtils.MD5WithSalt(_url));
                if (!Separator.Equals('.'))
                    result = result.Replace('.', Separator);

                return result;
            }
        }

        /// <summary>
        /// Initializes our object from an existing job in the MS BITS queue
        /// </summary>
        /// <param name="job">The Existing job</param>
        public bool InitFromExistingJob(IBackgroundCopyJob job)
        {
            _job = job;

            GUID guid = default(GUID);
            _job.GetId(ref guid);
            SetGuid(guid);

            String displayName;
            _job.GetDisplayName(out displayName);

            // Field 6 is the URL signature; a URL with extra dots does not affect it since the URL
            // is read from the job files.
            string[] displayBits = displayName.Split(Separator);

            // Jobs whose name does not match this layout belong to someone else and are left alone
            // (false is returned).
            if (displayBits.Length >= 7
                && displayBits[0].Equals(TorritixLiteral)
                && displayBits[1].Equals(DownloadLiteral)
                && displayBits[3].Equals(PackageLiteral)
                && displayBits[5].Equals(SignLiteral))
            {
                // try to parse the download and package ids from the job display name
                if (long.TryParse(displayBits[2], out _downloadId)
                    && long.TryParse(displayBits[4], out _packageId))
                {
                    // if that works, get the URL from the job and validate the signature
                    IEnumBackgroundCopyFiles files = null;
                    job.EnumFiles(ref files);
                    MsBitsFiles filesList = new MsBitsFiles(files);
                    String filename = null;
                    // Returns true on the first file whose remote URL matches the signature;
                    // DestinationPath and _url then hold that file's values.
                    foreach (IBackgroundCopyFile file in filesList)
                    {
                        file.GetLocalName(ref filename);
                        this.DestinationPath = filename;

                        file.GetRemoteName(ref _url);  // Try to verify the URL with our signature
                        if (EncryptionUtils.VerifyMD5WithSalt(_url, displayBits[6]))
                        {
                            return true;
                        }
                    }
                }
            }

            // On a false return _job, the guid and possibly the ids and URL are already set, so
            // the object should be discarded.
            return false;
        }

        public void UpdateState(GenericDownloadState newState)
        {
            lock (_stateLock)
            {
                // A repeated state is ignored so PreviousState keeps the last distinct state
                // rather than a copy of the current one.
                if (newState != _lastState) 
                {
                    _prevState = _lastState;
                    _lastState = newState;
                }
            }
        }

        public GenericDownloadState PreviousState
        {
            get
            {
                lock (_stateLock)
                {
                    return _prevState;
                }
            }
        }

        public override GenericDownloadState State
        {
            get 
            { 
                lock (_stateLock)
                {
                    return _lastState;
                }
            }
        }

        public override NetworkProvider NetworkProvider
        {
            get
            {
                return NetworkProvider.MsBits;
            }
        }

        /// <summary>
        /// Does nothing when no BITS job is attached; the same holds for Pause, Stop and Delete.
        /// </summary>
        public override void Resume()
        {
            if (null != _job)
                _job.Resume();
        }

        public override void Pause()
        {
            if (null != _job)
            {
                // Pause and Stop both suspend the BITS job and differ only in the state recorded
                // here.
                _job.Suspend(); 
                UpdateState(GenericDownloadState.Pending);
            }
        }

        public override void Stop()
        {
            if (null != _job)
            {
                _job.Suspend(); 
                UpdateState(GenericDownloadState.Stopped);
            }
        }

        public override void Delete()
        {
            if (null != _job)
            {
                _job.Cancel(); 
                UpdateState(GenericDownloadState.Cancelled);
            }
        }
    }
}
