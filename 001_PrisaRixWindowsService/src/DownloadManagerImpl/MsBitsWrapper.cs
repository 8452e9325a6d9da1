/*
 * Bridges the BITS COM service to the download manager. Initialize creates the BITS manager and
 * rebuilds the job map from jobs already queued, CreateJob adds new jobs, and BITS then calls back
 * into JobTransferred, JobError and JobModification. Download objects live in a Guid-keyed map
 * guarded by a reader/writer lock. Each callback finds its object through LookupJob, then works
 * under that object's StateSync lock and returns early once the object is Ignored. Outcomes go to
 * the IDownloadTransportCallbacks handler given to Initialize, so Initialize must run before
 * CreateJob or any callback.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    using System.Threading;
    using BackgroundCopyManager;

    public class MsBitsWrapper : IBackgroundCopyCallback, IDisposable
    {
        private static readonly log4net.ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Receives acknowledged, failed, updated and temporary-error notices. It is set in
        /// Initialize before any job is registered for callbacks.
        /// </summary>
        private IDownloadTransportCallbacks _callbackHandler;
        private IBackgroundCopyManager _manager;
        /// <summary>
        /// Objects for the jobs this service tracks, keyed by the System.Guid built from the BITS
        /// job id. Callbacks that find no entry do nothing.
        /// </summary>
        private readonly Dictionary<Guid, DownloadObjectBits> _downloadsByGuid = new Dictionary<Guid, DownloadObjectBits>();
        /// <summary>
        /// Guards the map between callback threads and the caller. Recursion is allowed, so a
        /// thread already holding the lock can take it again.
        /// </summary>
        private readonly ReaderWriterLockSlim _downloadsMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Converts the MSBits BG_JOB_STATE enum to our more general GenericDownloadState) 
        /// </summary>
        /// <param name="state">the MSBits flavor of the state</param>
        /// <returns>the generic interface version of the state</returns>
        public static GenericDownloadState GetGenericState(BG_JOB_STATE state)
        {
            // Maps each listed BITS job state to the generic enum. JobModification uses it to
            // store the state it reads from the job.
            switch (state)
            {
                case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                    return GenericDownloadState.Queued;
                case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                    return GenericDownloadState.Connecting;
                case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                    return GenericDownloadState.Transferring;
                case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                    return GenericDownloadState.Stopped;    // BITS considers a paused job to be suspended
                case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                    return GenericDownloadState.Error;
                case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                    return GenericDownloadState.TemporaryError;
                case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                    return GenericDownloadState.Transferred;
                case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                    return GenericDownloadState.Acknowledged;
                case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                    return GenericDownloadState.Cancelled;
                default:
                    // A value outside the listed states throws instead of being mapped to a
                    // default.
                    throw new ArgumentOutOfRangeException("state");
            }
        }

        /// <summary>
        /// Syncs MS BITS with our job queue
        /// </summary>
        public List<IDownloadObject> Initialize(IDownloadTransportCallbacks callbacks)
        {
            try
            {
                // Set before LoadExistingJobs because that method registers this object as the
                // notify interface on recovered jobs, after which BITS may call back at any time.
                this._callbackHandler = callbacks;
                this._manager = new BackgroundCopyManager3_0Class();
                LoadExistingJobs();
                // Returns a new list of the recovered objects, so later map changes don't alter
                // it.
                return _downloadsByGuid.Values.Cast<IDownloadObject>().ToList();
            }
            catch (COMException ce)
            {
                Log.Fatal("Exception", ce);
                // Only COM failures are logged here; both they and any other exception reach the
                // caller.
                throw;
            }
        }

        /// <summary>
        /// Creates a new ms bits transfer job
        /// </summary>
        /// <param name="dd">PnpDevice associated with the job</param>
        /// <param name="destination">Where the job will be downloaded to</param>
        /// <returns>an Object implementing IDownloadObject</returns>
        public IDownloadObject CreateJob(SystemUpdateInfo.UpdateInfo dd, string destination)
        {
            Log.InfoFormat("Creating MS BITS job for PID:{0}", dd.PackageId);
            DownloadObjectBits result = new DownloadObjectBits(dd);

            // EncodedName becomes the BITS display name, which is how LoadExistingJobs recognises
            // this job after a restart via InitFromExistingJob.
            Log.InfoFormat("result.EncodedName: {0}", result.EncodedName);

            GUID jobGuid = default(GUID);
            IBackgroundCopyJob job = null;
            // BITS fills jobGuid and job; the guid later becomes the map key.
            _manager.CreateJob(result.EncodedName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, ref jobGuid, ref job);
            Log.Info("Job created.");

            if (job != null)
            {
                String url = dd.DownloadUrl;
                try
                {
                    // If BITS rejects the URL or the destination, the job is cancelled and the
                    // exception reaches the caller, with nothing added to the map.
                    job.AddFile(url, destination);
                }
                catch
                {
                    // A job whose file was refused is not left in the BITS queue.
                    job.Cancel();
                    throw;
                }

                result.JobInterface = job;
                result.SetGuid(jobGuid);
                result.DestinationPath = destination;

                // A new job starts as Pending. It is not resumed here, so BITS leaves it suspended
                // until Resume is called.
                result.UpdateState(GenericDownloadState.Pending);

                // add job to job map
                _downloadsMapSync.EnterWriteLock();
                // Dictionary.Add throws if the guid is already present.
                _downloadsByGuid.Add(result.Guid, result);
                _downloadsMapSync.ExitWriteLock();

                // Called after the job is in the map, so callbacks that follow notify registration
                // can find it through LookupJob.
                SetDefaultSettings(job);
                return result;
            }
            else
            {
                Log.ErrorFormat("Failed to create BITS Job for PID:{0}, {1}", dd.PackageId, dd.DisplayName);
                // A null job yields null instead of an exception, so callers must check the
                // result.
                return null;
            }
        }

        /// <summary>
        /// Searches our job queue for a matching BITS job
        /// </summary>
        private DownloadObjectBits LookupJob(IBackgroundCopyJob pJob)
        {
            GUID guid = default(GUID);
            if (null != pJob)
            {
                pJob.GetId(ref guid);
                // Uses the same field-by-field conversion as DownloadObjectBits.SetGuid, so the
                // key matches the one used when the job was added.
                Guid netGuid = new Guid((Int32)guid.Data1, (Int16)guid.Data2, (Int16)guid.Data3, guid.Data4);

                try
                {
                    _downloadsMapSync.EnterReadLock();
                    if (_downloadsByGuid.ContainsKey(netGuid)) return _downloadsByGuid[netGuid];
                }
                finally
                {
                    _downloadsMapSync.ExitReadLock();
                }
            }
            // A null job, or a job not in the map (never tracked, or already removed after
            // failing), gives null, and the callbacks then ignore the event.
            return null;
        }

        private void SetDefaultSettings(IBackgroundCopyJob job)
        {
            // Registers this object so BITS delivers job events to the IBackgroundCopyCallback
            // methods below.
            job.SetNotifyInterface(this);
            // The three flags match the three callbacks: transferred goes to JobTransferred, error
            // to JobError and modification to JobModification.
            job.SetNotifyFlags((uint)(
                BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_TRANSFERRED
                | BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_ERROR
                | BG_JOB_NOTIFY_FLAGS.BG_NOTIFY_JOB_MODIFICATION));

            // BITS waits at least 10 seconds before retrying after a transient error.
            job.SetMinimumRetryDelay(10); // seconds
            job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH);

            // A proxy override is applied only when a proxy is enabled and a non-empty
            // BITS-formatted server string comes back. Any failure is logged, and the job keeps
            // its default proxy usage.
            if (NetworkUtils.IsProxyEnabled())
            {
                try
                {
                    String proxyRes = NetworkUtils.GetBitsFormatedProxyServer();
                    if (proxyRes != "")
                    {
                        // Authenticating proxies are not supported
                        const String proxyUsername = "";
                        job.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE, proxyRes, proxyUsername);
                        Log.InfoFormat("BITS using proxy: {0}", proxyRes);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Not using proxy due to error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Searches MS BITS for existing jobs and syncs our job map
        /// </summary>
        private void LoadExistingJobs()
        {
            Log.Info("Looking for existing jobs in MS BITS queue.");
            // Rebuilds the map from scratch, so only jobs present in BITS now are tracked.
            _downloadsByGuid.Clear();

            IEnumBackgroundCopyJobs enumJobs;
            _manager.EnumJobs(0, out enumJobs);

            MsBitsJobs jobs = new MsBitsJobs(enumJobs);
            DownloadObjectBits obj;
            BG_JOB_STATE state = default(BG_JOB_STATE);
            foreach (IBackgroundCopyJob job in jobs)
            {
                obj = new DownloadObjectBits();
                // Jobs whose display name doesn't follow the EncodedName layout, or whose URL
                // fails the signature check, are left untouched and are not tracked.
                if (obj.InitFromExistingJob(job))
                {
                    obj.JobInterface.GetState(ref state);
                    Log.InfoFormat("Found job DID:{0}-PID:{1} in state {2}", obj.DId, obj.PId, state);
                    // Active or retrying jobs are suspended and set to Pending. A finished
                    // transfer keeps Transferred, failed jobs are cancelled, and cancelled jobs
                    // are skipped. Any other state, such as acknowledged, has no case and is
                    // tracked with its state still Unknown.
                    switch (state)
                    {
                        case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                        case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                        case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                            Log.InfoFormat("Pausing Job DID:{0}-PID:{1}", obj.DId, obj.PId);
                            obj.Pause();    // all of these should be paused at restart
                            // Pause already sets Pending, so UpdateState sees an unchanged state
                            // here and leaves the previous state alone.
                            obj.UpdateState(GenericDownloadState.Pending);
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                            obj.UpdateState(GenericDownloadState.Transferred);
                            break;
                        case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                            // Jobs in the fatal error state are cancelled in BITS and not added to
                            // the map.
                            job.Cancel();
                            continue;
                        case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                            continue;
                    }

                    // add job to map
                    _downloadsMapSync.EnterWriteLock();
                    _downloadsByGuid.Add(obj.Guid, obj);
                    _downloadsMapSync.ExitWriteLock();

                    // Recovered jobs get the same notify interface, retry delay, priority and
                    // proxy handling as new ones.
                    SetDefaultSettings(job);
                }
            }
        }

        /// <summary>
        /// Clean-up
        /// </summary>
        public void Dispose()
        {
        }

        #region Debug Utilities

        /// <summary>
        /// Builds a one-line summary in the form type: displayName - state
        /// (bytesTransferred:bytesTotal (th #threadId)).
        /// </summary>
        private static String DebugShowJobState(IBackgroundCopyJob pJob, String type)
        {
            String displayName;
            pJob.GetDisplayName(out displayName);
            BG_JOB_STATE state = default(BG_JOB_STATE);
            pJob.GetState(ref state);
            _BG_JOB_PROGRESS progress = default(_BG_JOB_PROGRESS);
            pJob.GetProgress(ref progress);

            return String.Format("{4}: {0} - {1} ({2}:{3} (th #{5}))",
                displayName, state, progress.BytesTransferred, progress.BytesTotal, type, Thread.CurrentThread.ManagedThreadId);
        }

        #endregion

        #region IBackgroundCopyCallback Members

        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            // The lookup happens before taking StateSync. The Ignored check under that lock stops
            // a second acknowledgement if callbacks race.
            DownloadObjectBits job = LookupJob(pJob);
            BG_JOB_STATE state = default(BG_JOB_STATE);
            if (job != null)
            {
                lock (job.StateSync)
                {
                    if (job.Ignored) return;
                    pJob.GetState(ref state);
                    // Complete is called only in the transferred state. In any other state the
                    // object is still marked Acknowledged and reported as such.
                    if (BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED == state)
                        try
                        {
                            // In BITS, Complete makes the downloaded files available under their
                            // local names and acknowledges the job.
                            pJob.Complete();
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error completing job; attempting to cancel job.", e);
                            // Reported as failed; the failure's handler cancels the job.
                            ReportAndRemoveFailedJob(job, DownloadErrorType.Unknown, e.Message);
                            return;
                        }
                    // Set so this job gets no further callbacks.
                    job.Ignored = true;
                    // The state is changed before the handler runs, so the handler reads
                    // Acknowledged from the object.
                    job.UpdateState(GenericDownloadState.Acknowledged);
                    _callbackHandler.OnDownloadAcknowledged(job);
                }
            }
        }

        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError)
        {
            DownloadObjectBits job = LookupJob(pJob);
            if (job != null)
            {
                lock (job.StateSync)
                {
                    if (job.Ignored) return;
                    // The state becomes Error before any detail is read. The object is then
                    // reported failed and removed at the end, with or without detail.
                    job.UpdateState(GenericDownloadState.Error);

                    DownloadErrorType errorType = DownloadErrorType.Unknown;
                    String errorStr = string.Empty;

                    // Without an error object, the report carries Unknown as the type and an empty
                    // description.
                    if (null != pError)
                    {
                        String errCtxDesc = null;
                        String errDesc = null;
                        pError.GetErrorContextDescription(0, ref errCtxDesc);
                        pError.GetErrorDescription(0, ref errDesc);
                        BG_ERROR_CONTEXT errorContext = default(BG_ERROR_CONTEXT);
                        Int32 errorCode = 0;
                        pError.GetError(ref errorContext, ref errorCode);
                        errCtxDesc = errCtxDesc.Trim();
                        errDesc = errDesc.Trim();
                        // The code is cast to uint for display, so a negative HRESULT shows as its
                        // unsigned value; for example, -1 becomes 4294967295 and 0xFFFFFFFF.
                        String errCodeHex = String.Format("0x{0:X}", (uint)errorCode);

                        errorStr = String.Format("{0} ({1}) {2} (Error Code {3} [{4}])",
                            errorContext,
                            errCtxDesc,
                            errDesc,
                            (uint)errorCode,
                            errCodeHex);

                        Log.ErrorFormat("Download Error: {0}", errorStr);

                        // Only HTTP 403 gets its own error type, which lets the handler tell it
                        // apart from every other failure, reported as Unknown.
                        if ((uint)errorCode == BgHresult.BgEHttpError403)    
                        {
                            errorType = DownloadErrorType.Http403;
                            Log.ErrorFormat("Download of '{0}' failed with HTTP 403; Client will re-request download.", job.LinkedUpdateInfo.DisplayName);
                        }
                        else
                        {
                            Log.Fatal("The MS BITS job will be deleted, and the client will not recover from this error.");
                        }
                    }
                    ReportAndRemoveFailedJob(job, errorType, errorStr);
                }
            }
        }

        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            DownloadObjectBits job = LookupJob(pJob);
            BG_JOB_STATE state = default(BG_JOB_STATE);

            if (job != null)
            {
                lock (job.StateSync)
                {
                    // Ignored objects are finished or removed, so their later modification events
                    // are dropped.
                    if (job.Ignored) return;
                    pJob.GetState(ref state);
                    // Transient errors get recovery handling; any other state is mirrored into the
                    // object and reported.
                    if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
                    {
                        IBackgroundCopyError error = null;
                        pJob.GetError(ref error);
                        BG_ERROR_CONTEXT errorContext = default(BG_ERROR_CONTEXT);
                        Int32 errorCode = 0;
                        error.GetError(ref errorContext, ref errorCode);
                        String errorContextDesc = null;
                        String errorDesc = null;
                        error.GetErrorContextDescription(0, ref errorContextDesc);
                        error.GetErrorDescription(0, ref errorDesc);

                        bool handled = false;

                        // Are we missing a folder?
                        if (errorCode == -2147024893 // ERROR_PATH_NOT_FOUND
                            && errorContext == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE)
                        {
                            // For a missing local path, the folder is recreated for each file
                            // whose temporary file is absent, so BITS can retry into it.
                            IEnumBackgroundCopyFiles enFiles = null;
                            pJob.EnumFiles(ref enFiles);
                            MsBitsFiles files = new MsBitsFiles(enFiles);
                            // Only files that expose IBackgroundCopyFile3 are checked, because
                            // GetTemporaryName needs that interface.
                            foreach (IBackgroundCopyFile3 file in files.OfType<IBackgroundCopyFile3>())
                            {
                                String filename = null;
                                file.GetTemporaryName(ref filename);
                                if (!File.Exists(filename))
                                {
                                    String folder = "";
                                    try
                                    {
                                        // The folder is the text before the last backslash, so
                                        // C:\Dl\x.tmp gives C:\Dl. A name with no backslash makes
                                        // Substring throw, which is logged and leaves handled
                                        // unset for that file.
                                        folder = filename.Substring(0, filename.LastIndexOf('\\'));
                                        Directory.CreateDirectory(folder);
                                        // One successfully recreated folder is enough to count the
                                        // error as handled.
                                        handled = true;
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error(String.Format("Can't recreate folder for DID:{0}-PID:{1} at {2}", job.DId, job.PId, folder), e);
                                    }
                                }
                            }
                        }
                        else if ((uint)errorCode == BgHresult.BgENetworkDisconnected)
                        {
                            // BITS retries this on its own.
                            Log.ErrorFormat("Transient error 0x{0:x} has occured for download DID:{1}-PID:{2} (err: {3}. {4})",
                                (uint)errorCode, job.DId, job.PId, errorContextDesc.TrimEnd(), errorDesc.TrimEnd());
                            // A disconnected network is reported as a temporary error each time it
                            // occurs and never starts the two-minute timeout.
                            _callbackHandler.OnDownloadTemporaryError(job);
                            handled = true; 
                        }

                        // Unhandled transient errors are timed from the first one. The first is
                        // stamped and reported, and a later one fails the job once more than 2
                        // minutes have passed: 3 minutes after the stamp, TotalMinutes 3 > 2 fails
                        // it, while at 1.5 minutes nothing is reported.
                        if (!handled)
                        {
                            if (job.FirstTransientErrorTime == null)
                            {
                                job.FirstTransientErrorTime = DateTime.Now;
                                Log.ErrorFormat("Transient error 0x{0:x} has occured for download DID:{1}-PID:{2} (err: {3}. {4})",
                                    (uint)errorCode, job.DId, job.PId, errorContextDesc.TrimEnd(), errorDesc.TrimEnd());
                                _callbackHandler.OnDownloadTemporaryError(job);
                            }
                            else if (DateTime.Now.Subtract(job.FirstTransientErrorTime.Value).TotalMinutes > 2) // wait 2 mins
                            {
                                Log.ErrorFormat("Download DID:{0}-PID:{1} didn't recover from 0x{2:x} within {3} mins.",
                                    job.DId, job.PId, (uint)errorCode, 2);
                                ReportAndRemoveFailedJob(job, DownloadErrorType.RetryTimeout, "Item has exceeded timeout for transient errors");
                            }
                        }

                        // The state is mirrored from BITS unless it already reads TemporaryError.
                        // This runs even after the job was failed and removed above.
                        if (job.State != GenericDownloadState.TemporaryError)
                            job.UpdateState(GetGenericState(state));
                    }
                    else
                    {
                        // A suspended BITS job is not mirrored, so the Pending or Stopped set by
                        // Pause or Stop stays; GetGenericState would turn both into Stopped.
                        if (state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
                            job.UpdateState(GetGenericState(state));

                        // Reaching Transferring clears the stamp, so a later transient error
                        // starts a fresh two-minute window.
                        if (job.FirstTransientErrorTime != null && job.State == GenericDownloadState.Transferring)
                        {
                            job.FirstTransientErrorTime = null;    // we recovered...
                        }

                        // Transferred and Cancelled are not passed on as updates; a finished
                        // transfer is reported through JobTransferred instead.
                        if (GenericDownloadState.Transferred != job.State && GenericDownloadState.Cancelled != job.State)
                            _callbackHandler.OnDownloadUpdated(job);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Used by every failure path. Removal comes first, so the object is Ignored and LookupJob
        /// no longer finds it before the handler runs.
        /// </summary>
        private void ReportAndRemoveFailedJob(DownloadObjectBits obj, DownloadErrorType errorType, String errorDescription)
        {
            RemoveJobFromMap(obj);
            // ErrorType is set before the callback so the handler can read it from the object.
            obj.ErrorType = errorType;
            _callbackHandler.OnDownloadFailed(obj, errorDescription);
        }

        private void RemoveJobFromMap(DownloadObjectBits obj)
        {
            try
            {
                _downloadsMapSync.EnterWriteLock();
                // Removing an object that is not in the map does nothing and leaves Ignored
                // unchanged.
                if (_downloadsByGuid.ContainsKey(obj.Guid))
                {
                    _downloadsByGuid.Remove(obj.Guid);
                    // Setting Ignored here makes any callback already holding a reference to this
                    // object stop at its Ignored check.
                    obj.Ignored = true;
                }
            }
            finally
            {
                _downloadsMapSync.ExitWriteLock();
            }
        }
    }
}
