// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// A download job. Resume starts a worker thread that GETs each file into its temporary file in the
    /// destination folder (going on from what it holds with a Range request), moving the job through
    /// QUEUED, CONNECTING, TRANSFERRING to TRANSFERRED, or to ERROR / TRANSIENT_ERROR. The notify interface
    /// is called on a thread-pool thread, in order, as BITS calls it from its own threads.
    /// </summary>
    internal class CopyJob : IBackgroundCopyJob
    {
        private const int InvalidState = unchecked((int)0x80200002);          // BG_E_INVALID_STATE
        private const int EmptyJob = unchecked((int)0x80200003);              // BG_E_EMPTY
        private const int NoErrorInformation = unchecked((int)0x8020000F);    // BG_E_ERROR_INFORMATION_UNAVAILABLE

        public readonly Guid Id;
        private readonly string _name;
        private readonly List<CopyFile> _files = new List<CopyFile>();
        private readonly object _sync = new object();
        private readonly Queue<Action> _callbacks = new Queue<Action>();
        private bool _delivering;
        private BG_JOB_STATE _state;
        private CopyError _error;
        private IBackgroundCopyCallback _notify;
        private BG_JOB_NOTIFY_FLAGS _notifyFlags = BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_TRANSFERRED | BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_ERROR;
        private uint _retryDelaySeconds = 600;
        private IWebProxy _proxy;
        private WebRequest _request;
        private DateTime _lastProgress;

        /// <summary>
        /// Counts Resume, Suspend, Cancel and Complete; a worker whose count is no longer current stops.
        /// </summary>
        private int _run;

        public CopyJob(Guid id, string name, BG_JOB_STATE state)
        {
            Id = id;
            _name = name;
            _state = state;
        }

        /// <summary>
        /// Reads a job kept by an earlier process. Its transfer ended with that process, so a job that was
        /// under way comes back suspended and goes on at Resume.
        /// </summary>
        public static CopyJob Load(Guid id, string path)
        {
            var values = File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).ToList();
            var state = (BG_JOB_STATE)Enum.Parse(typeof(BG_JOB_STATE), values.First(v => v[0] == "state")[1]);
            // Unlike BITS, which carries a queued, transferring or transiently failed job on by
            // itself after a restart, such a job here stays suspended until its owner calls Resume
            // again.
            if (state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED && state != BG_JOB_STATE.BG_JOB_STATE_ERROR)
                state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
            var job = new CopyJob(id, values.First(v => v[0] == "name")[1], state);
            foreach (string[] names in values.Where(v => v[0] == "file").Select(v => v[1].Split('\t')))
            {
                CopyFile file = job.NewFile(names[0], names[1]);
                file.BytesTransferred = File.Exists(file.TemporaryName) ? new FileInfo(file.TemporaryName).Length : 0;
                file.Done = state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
                if (file.Done)
                    file.BytesTotal = file.BytesTransferred;
            }
            return job;
        }

        /// <summary>
        /// Writes the job's record (name, state, files); the caller holds the lock or owns the job alone.
        /// </summary>
        public void Save()
        {
            var lines = new List<string> { "name=" + _name, "state=" + _state };
            lines.AddRange(_files.Select(f => "file=" + f.RemoteName + "\t" + f.LocalName));
            File.WriteAllLines(JobQueue.RecordPath(Id), lines);
        }

        private CopyFile NewFile(string remoteUrl, string localName)
        {
            // The temporary file sits beside the local file, named as BITS names it (BIT....tmp); the
            // separator the caller used is kept.
            int cut = Math.Max(localName.LastIndexOf('\\'), localName.LastIndexOf('/')) + 1;
            string temporaryName = localName.Substring(0, cut) + "BIT" + Id.ToString("N").Substring(0, 8).ToUpperInvariant() + _files.Count + ".tmp";
            var file = new CopyFile(remoteUrl, localName, temporaryName);
            _files.Add(file);
            return file;
        }

        public void AddFile(string remoteUrl, string localName)
        {
            lock (_sync)
            {
                NewFile(remoteUrl, localName);
                Save();
            }
        }

        public void GetId(ref GUID id)
        {
            id = GUID.From(Id);
        }

        public void GetDisplayName(out string name)
        {
            name = _name;
        }

        public void GetState(ref BG_JOB_STATE state)
        {
            lock (_sync)
            {
                state = _state;
            }
        }

        public void GetProgress(ref _BG_JOB_PROGRESS progress)
        {
            lock (_sync)
            {
                progress.BytesTransferred = (ulong)_files.Sum(f => f.BytesTransferred);
                progress.BytesTotal = _files.Any(f => f.BytesTotal < 0) ? ulong.MaxValue : (ulong)_files.Sum(f => f.BytesTotal);
            }
        }

        public void GetError(ref IBackgroundCopyError error)
        {
            lock (_sync)
            {
                if (_error == null)
                    throw new COMException("The job has no error.", NoErrorInformation);
                error = _error;
            }
        }

        public void EnumFiles(ref IEnumBackgroundCopyFiles files)
        {
            lock (_sync)
            {
                files = new ListEnumerator(_files.ToList());
            }
        }

        public void SetNotifyInterface(object notify)
        {
            lock (_sync)
            {
                _notify = (IBackgroundCopyCallback)notify;
                // As BITS does, a job that already finished tells a newly set interface so.
                if (_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || _state == BG_JOB_STATE.BG_JOB_STATE_ERROR)
                    SetState(_state);
            }
        }

        public void SetNotifyFlags(uint flags)
        {
            lock (_sync)
            {
                _notifyFlags = (BG_JOB_NOTIFY_FLAGS)flags;
            }
        }

        public void SetMinimumRetryDelay(uint seconds)
        {
            lock (_sync)
            {
                _retryDelaySeconds = seconds;
            }
        }

        public void SetPriority(BG_JOB_PRIORITY priority)
        {
            // Every job here transfers at once, so the priority changes nothing.
        }

        public void SetProxySettings(BG_JOB_PROXY_USAGE usage, string proxyList, string proxyBypassList)
        {
            // BG_JOB_PROXY_USAGE_OVERRIDE: the first proxy of the list is used (the caller passes no bypass list).
            lock (_sync)
            {
                _proxy = new WebProxy(proxyList.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)[0]);
            }
        }

        public void Resume()
        {
            lock (_sync)
            {
                CheckNotFinished();
                if (_files.Count == 0)
                    throw new COMException("The job has no files.", EmptyJob);
                if (_state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED && _state != BG_JOB_STATE.BG_JOB_STATE_ERROR)
                    return;
                int run = ++_run;
                _error = null;
                SetState(BG_JOB_STATE.BG_JOB_STATE_QUEUED);
                new Thread(() => Transfer(run)) { IsBackground = true }.Start();
            }
        }

        public void Suspend()
        {
            lock (_sync)
            {
                CheckNotFinished();
                if (_state == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED || _state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                    return;
                StopWorker();
                SetState(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED);
            }
        }

        public void Cancel()
        {
            lock (_sync)
            {
                CheckNotFinished();
                StopWorker();
                foreach (CopyFile file in _files.Where(f => File.Exists(f.TemporaryName)))
                    File.Delete(file.TemporaryName);
                _state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
                JobQueue.Remove(this);
            }
        }

        public void Complete()
        {
            lock (_sync)
            {
                CheckNotFinished();
                StopWorker();
                // Transferred files get their local names; the temporary files of the others are deleted.
                foreach (CopyFile file in _files.Where(f => File.Exists(f.TemporaryName)))
                {
                    if (!file.Done)
                    {
                        File.Delete(file.TemporaryName);
                        continue;
                    }
                    if (File.Exists(file.LocalName))
                        File.Delete(file.LocalName);
                    File.Move(file.TemporaryName, file.LocalName);
                }
                _state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
                JobQueue.Remove(this);
            }
        }

        private void CheckNotFinished()
        {
            if (_state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED || _state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                throw new COMException("The job was already completed or cancelled.", InvalidState);
        }

        private void StopWorker()
        {
            _run++;
            Monitor.PulseAll(_sync);
            if (_request != null)
                _request.Abort();
        }

        /// <summary>
        /// Called with the lock held: records the state and queues the notification the flags ask for.
        /// </summary>
        private void SetState(BG_JOB_STATE state)
        {
            _state = state;
            Save();
            if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED && Wants(BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_TRANSFERRED))
            {
                Notify(callback => callback.JobTransferred(this));
            }
            else if (state == BG_JOB_STATE.BG_JOB_STATE_ERROR && Wants(BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_ERROR))
            {
                CopyError error = _error;
                Notify(callback => callback.JobError(this, error));
            }
            else if (Wants(BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_MODIFICATION))
            {
                Notify(callback => callback.JobModification(this, 0));
            }
        }

        private bool Wants(BG_JOB_NOTIFY_FLAGS flag)
        {
            return _notify != null && (_notifyFlags & flag) != 0;
        }

        private void Notify(Action<IBackgroundCopyCallback> call)
        {
            IBackgroundCopyCallback target = _notify;
            _callbacks.Enqueue(() => call(target));
            if (_delivering)
                return;
            _delivering = true;
            ThreadPool.QueueUserWorkItem(Deliver);
        }

        private void Deliver(object unused)
        {
            while (true)
            {
                Action call;
                lock (_sync)
                {
                    if (_callbacks.Count == 0)
                    {
                        _delivering = false;
                        return;
                    }
                    call = _callbacks.Dequeue();
                }
                try
                {
                    call();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("BITS stand-in: the notify interface of job {0} threw: {1}", _name, e);
                }
            }
        }

        /// <summary>
        /// The worker of one run: transfers the files, retrying transient errors after the minimum retry delay.
        /// </summary>
        private void Transfer(int run)
        {
            while (true)
            {
                CopyError error = null;
                bool localFile = false;
                List<CopyFile> pending;
                lock (_sync)
                {
                    pending = _files.Where(f => !f.Done).ToList();
                }
                try
                {
                    foreach (CopyFile file in pending)
                    {
                        if (!TransferFile(run, file, ref localFile))
                            return;
                    }
                }
                catch (Exception e)
                {
                    error = CopyError.From(e, localFile);
                }
                lock (_sync)
                {
                    if (run != _run)
                        return;
                    _request = null;
                    if (error == null)
                    {
                        SetState(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
                        return;
                    }
                    _error = error;
                    SetState(error.Transient ? BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR : BG_JOB_STATE.BG_JOB_STATE_ERROR);
                    if (!error.Transient)
                        return;
                    // This wait repeats as long as each retry fails with a transient error. BITS
                    // instead moves a job to ERROR once its no-progress timeout passes without
                    // progress; that timeout is 14 days by default, and this stub has none.
                    Monitor.Wait(_sync, TimeSpan.FromSeconds(_retryDelaySeconds));
                    if (run != _run)
                        return;
                }
            }
        }

        /// <summary>
        /// GETs one file into its temporary file; false when the run was stopped. localFile tells the caller
        /// whether a failure came from the temporary file rather than from the network.
        /// </summary>
        private bool TransferFile(int run, CopyFile file, ref bool localFile)
        {
            var request = (HttpWebRequest)WebRequest.Create(file.RemoteName);
            lock (_sync)
            {
                if (run != _run)
                    return false;
                if (_proxy != null)
                    request.Proxy = _proxy;
                _request = request;
                SetState(BG_JOB_STATE.BG_JOB_STATE_CONNECTING);
            }
            long held = File.Exists(file.TemporaryName) ? new FileInfo(file.TemporaryName).Length : 0;
            if (held > 0)
                request.AddRange(held);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            {
                bool goesOn = response.StatusCode == HttpStatusCode.PartialContent;
                FileStream output;
                lock (_sync)
                {
                    if (run != _run)
                        return false;
                    localFile = true;
                    output = new FileStream(file.TemporaryName, goesOn ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    localFile = false;
                    file.BytesTransferred = goesOn ? held : 0;
                    file.BytesTotal = response.ContentLength < 0 ? -1 : file.BytesTransferred + response.ContentLength;
                    SetState(BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING);
                }
                using (output)
                {
                    var buffer = new byte[65536];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (_sync)
                        {
                            if (run != _run)
                                return false;
                            localFile = true;
                            output.Write(buffer, 0, read);
                            output.Flush();
                            localFile = false;
                            file.BytesTransferred += read;
                            // BITS reports progress at most every 500 ms.
                            if (DateTime.UtcNow - _lastProgress >= TimeSpan.FromMilliseconds(500) && Wants(BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_MODIFICATION))
                            {
                                _lastProgress = DateTime.UtcNow;
                                Notify(callback => callback.JobModification(this, 0));
                            }
                        }
                    }
                }
                lock (_sync)
                {
                    file.BytesTotal = file.BytesTransferred;
                    file.Done = true;
                }
            }
            return true;
        }
    }
}
