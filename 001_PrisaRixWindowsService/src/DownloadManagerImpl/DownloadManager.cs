/*
 * Runs every download job of the service through one background thread. Transport callbacks and
 * public calls only enqueue Event objects and signal the thread. The thread drains the queue,
 * dispatches each event by reflection to the matching HandleEvent overload, and then saves the
 * persisted state that holds the download list. The handlers create, start, stop and delete jobs,
 * keep a count of active transfers against a limit, and raise DownloadCompleted when a job
 * finishes or fails. Initialize must run first: it restores jobs recovered by the transport
 * wrapper, queues a resume and starts the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MiviRex;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using log4net;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	/// <summary>
	/// Note that this is a singleton, but that's for MSBITS; it can be easily
	/// changed back to a "manager" if needed.
	/// </summary>
	public class DownloadManager : IDisposable, IDownloadEventHandler, IDownloadManager, IDownloadTransportCallbacks
	{
		#region -------------- static members

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static IDownloadManager Instance
        {
            get { return Inner.Instance; }
        }

        /// <summary>
        /// The nested class's static constructor builds the single instance on first access to
        /// Instance. The runtime runs it only once, so concurrent first calls share one object.
        /// </summary>
        private class Inner
        {
            internal static readonly DownloadManager Instance;

            static Inner()
            {
                Instance = new DownloadManager();
            }
        }
		
		/// <summary>
		/// The list lives in State.Default, so it is the same object that State.Default.Save
		/// persists after each pass of the worker.
		/// </summary>
		private static DownloadListWrapper MasterDownloadList
		{
			get { return State.Default.Downloads; }
			set { State.Default.Downloads = value; }
		}

		#endregion

		#region -------------- instance members

		private Thread _thread;
		private bool _threadIsRunning;
		/// <summary>
		/// Auto-reset wake signal. Several Set calls before the thread waits collapse into one
		/// wake-up, which is enough because each wake-up drains the whole queue.
		/// </summary>
		private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
		/// <summary>
		/// Number of jobs started and not yet completed, failed or paused. Initialize sets it to
		/// zero; after that, the event handlers change it on the worker thread and compare it with
		/// _maxSimultaneousDownloads.
		/// </summary>
		private int _activeTransfers;
		/// <summary>
		/// Guarded by locking on itself. Any thread may fill it, but only the worker thread removes
		/// events from it.
		/// </summary>
		private readonly Queue<Event> _pendingEvents = new Queue<Event>();
		/// <summary>
		/// Moved into _pendingEvents after each drain, so its events run on the next wake-up rather
		/// than in the current pass.
		/// </summary>
		private readonly Queue<Event> _requeueEvents = new Queue<Event>();
		private int _maxSimultaneousDownloads;
		private MsBitsWrapper _msBitsManager;

		private DownloadManager()
		{
		}

		#endregion


		#region -------------- private methods

		private void WorkingThread()
		{
			_threadIsRunning = true;

			// Jobs that are already Acknowledged when the thread starts get an EventCompleted
			// queued, so their completion goes through the usual handler.
			foreach (IDownloadObject job in MasterDownloadList.WorkingList)
			{
				if (GenericDownloadState.Acknowledged == job.State)
					OnDownloadAcknowledged(job);
			}

			while (_threadIsRunning)
			{
				// Blocks until PingWorkingThread is called. Each wake-up runs every queued event,
				// moves re-queued ones back and then saves the state.
				_threadPing.WaitOne();

				// Run all pending events
				for (;;)
				{
					Event eventRaw;

					// Only the dequeue happens under the lock; the event runs after the lock is
					// released. Handlers can therefore enqueue new events, and this same loop
					// picks them up before waiting again.
					lock (_pendingEvents)
					{
						if (0 < _pendingEvents.Count)
						{
							eventRaw = _pendingEvents.Dequeue();
							if (null == eventRaw)
								continue;
						}
						else
							break;
					}

					// Process the event
					try
					{
						// An exception from a handler is logged and the loop goes on with the next
						// event, so one failing event does not stop the thread.
						eventRaw.Accept(this);
					}
					catch (Exception ex)
					{
						Log.Fatal("Exception in WorkingThread", ex);
					}
				}

                // re-queue events
				while (_requeueEvents.Count > 0)
					lock (_pendingEvents)
						_pendingEvents.Enqueue(_requeueEvents.Dequeue());

				// save download list to disk
				State.Default.Save();
			}
		}

		private void ResumeIfPossible(IDownloadObject item)
		{
			ResumeDownload(item, true);
		}

		private void ResumeDownload(IDownloadObject item, bool checkLimit)
		{
			// can only resume if pending
			if (item.State == GenericDownloadState.Pending)
			{
				// With checkLimit true, a job starts only when a slot is free. With the limit of 1
				// and one transfer active, a second Pending job stays Pending until a completion
				// or an error frees the slot.
				if (!checkLimit || _activeTransfers < _maxSimultaneousDownloads)
				{
					_activeTransfers++;
					item.Resume();
                    Log.InfoFormat("Starting download of PID:{0} from {1}", item.LinkedUpdateInfo.PackageId, item.Url);
                    // Components whose type is "plugin", in any letter case, start without this
                    // DOWNLOAD event being logged. For all others the event reports URL, local
                    // path, version, size, name and package id.
                    if (item.LinkedUpdateInfo.ComponentType.ToLower() != "plugin")
                    {
                        MiviRex.Event stEvent = new MiviRex.Event();
                        stEvent.EventType = EventType.DOWNLOAD;
                        stEvent.Url = item.LinkedUpdateInfo.DownloadUrl;
                        stEvent.Filename = item.LinkedUpdateInfo.LocalPath;
                        stEvent.FileVersion = item.LinkedUpdateInfo.Version;
                        stEvent.FileSize = Convert.ToInt64(item.LinkedUpdateInfo.Size);
                        stEvent.ItemName = item.LinkedUpdateInfo.DisplayName;
                        stEvent.AdditionalData1 = item.LinkedUpdateInfo.PackageId;
                        MiscUtils.LogEventToRenvovik(stEvent, true);
                    }
				}
			}
		}

		#endregion

		#region -------------- member methods

		public int PendingEventsCount
		{
			get
			{
				// Note that this value can be dirty depending on when it is polled
				lock (_pendingEvents)
				{
					return _pendingEvents.Count;
				}
			}
		}

		public int ActiveTransfers
		{
			get { return _activeTransfers; }
		}

        public event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        private void InvokeOnDownloadCompleted(IDownloadObject obj)
        {
            // Copying the delegate first means that a handler removed on another thread between
            // the check and the call does not cause a call through null.
            EventHandler<OnDownloadCompletedEventArgs> handler = DownloadCompleted;
            if (handler != null) handler(this, new OnDownloadCompletedEventArgs(obj));
        }

		public void Initialize()
		{
			Log.Info("Initializing Download Manager");

			// Stops any thread from an earlier Initialize, so calling Initialize again restarts
			// the worker instead of adding a second one.
			Dispose();

			_activeTransfers = 0;
			_maxSimultaneousDownloads = 1; // bitsman doesn't support more than one yet

			if (MasterDownloadList == null)
				MasterDownloadList = new DownloadListWrapper();

            // The transport wrapper is created once and kept on later calls, so recovered jobs are
            // added to the list only on the first Initialize.
            if (_msBitsManager == null)
            {
                _msBitsManager = new MsBitsWrapper();
                var recoveredJobs = _msBitsManager.Initialize(this);
                MasterDownloadList.AddRecoveredItems(recoveredJobs);
            }
			// The resume is only queued here. The ping it sends leaves the auto-reset event set,
			// so the thread started below returns from its first WaitOne at once and runs the
			// resume.
			if (MasterDownloadList.WorkingList.Count > 0)
				ResumeAll(false);

			_thread = new Thread(WorkingThread);
			_thread.Start();
		}

		public bool Initialized
		{
			get { return !(null == _thread); }
		}

		public void Dispose()
		{
			Log.Debug("DownloadManager.Dispose()");

			if (null == _thread)
				return;

			_threadIsRunning = false;
			PingWorkingThread();

			// The thread sees the cleared flag after the ping wakes it and exits once its current
			// pass ends. If that takes more than 10 seconds, the thread is aborted.
			if (!_thread.Join(TimeSpan.FromSeconds(10))) // wait for thread to terminate naturally
				_thread.Abort(); // kill thread
			_thread = null;
		}

		public void QueueForDownload(SystemUpdateInfo.UpdateInfo updateInfo)
		{
			// Unlike the other queueing methods, this one does not ping the worker, so the add
			// runs at the thread's next wake-up.
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventAddDigitalDownload(updateInfo));
		}

		public void PauseAll()
		{
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventPauseAll());
			PingWorkingThread();
		}

		public void ResumeAll(bool forceStopped)
		{
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventResumeAll(forceStopped));
			PingWorkingThread();
		}

		public void RemoveDownload(IDownloadObject item)
		{
			// Runs on the caller's thread, not through the event queue.
			MasterDownloadList.Remove(item);
		}

		#endregion

		#region -------------- interface IDownloadEventHandler
		void IDownloadEventHandler.HandleEvent(EventAddDigitalDownload evt)
		{
			SystemUpdateInfo.UpdateInfo di = evt.UpdateInfo;
			Log.InfoFormat("Adding PID:{0} to Download Manager.", di.PackageId);
			// Duplicates by Guid are dropped here, before any folder or job is created.
			if (!MasterDownloadList.CanAdd(di))
			{
				Log.WarnFormat("Not adding PID:{0} because it already exists in the download map.", di.PackageId);
				return;
			}
			Log.InfoFormat("Creating new download job for PID:{0}", di.PackageId);
			
			try
			{
				// Create new download job
				Log.DebugFormat("Full path to destination file '{0}'", di.LocalPath);
				if (File.Exists(di.LocalPath))
					Log.Info("File has already been downloaded.  This is unusual.");

				if (!Directory.Exists(di.LocalDestinationDirectory))
				{
					Log.Debug("Creating download folder...");
					Directory.CreateDirectory(di.LocalDestinationDirectory);
				}

				// The job is stored in the list before ResumeIfPossible, so it stays tracked even
				// when the slot limit leaves it Pending for a later ResumeAll.
				IDownloadObject job = _msBitsManager.CreateJob(di, di.LocalPath);

				// Add to download list
				Log.InfoFormat("New MS BITS job created for PID:{0}, {1} ({2})", di.PackageId, di.DisplayName, di.LocalPath);
				MasterDownloadList.Add(job);
				ResumeIfPossible(job);
			}
			catch (Exception ex)
			{
				Log.Error("Error handling add event: ", ex);
			}
		}

		void IDownloadEventHandler.HandleEvent(EventCompleted evt)
		{
			IDownloadObject dobj = evt.DownloadObject;

			if (dobj == null || null == dobj.LinkedUpdateInfo)
				return;

			Log.DebugFormat("   IDownloadEventHandler->EventCompleted(DID:{0}-PID:{1})", dobj.DId, dobj.PId);


			// Only an Acknowledged job frees its slot. For example, with one active transfer the
			// count drops from 1 to 0, and the queued ResumeAll can then start the next Pending
			// job.
			if (GenericDownloadState.Acknowledged == dobj.State)
			{
				if (_activeTransfers > 0)
					_activeTransfers--;
				else
					Log.Fatal("Can't decrement _activeTransfers because it is 0 !!!");

				// auto-download any deferred downloads
				ResumeAll(false);

				InvokeOnDownloadCompleted(dobj);

				lock (_pendingEvents)
				{
					// Any other EventCompleted still queued for the same object is marked Ignored,
					// so a second acknowledgement, from the startup scan and from the transport,
					// does not free the slot twice.
					foreach (var tmp in from tmp in _pendingEvents.OfType<EventCompleted>() where tmp.DownloadObject == dobj select tmp)
						tmp.Ignored = true;
				}
			}
			else
			{
				// Should never come here
				string msg = string.Format("Job (DID {0}) is not in Acknowledged state!", dobj.DId);
				Log.Fatal(msg);
				// A completion for a job in any other state becomes an EventError, which a later
				// pass handles like a transport failure.
				OnDownloadFailed(dobj, msg);
			}
		}

		void IDownloadEventHandler.HandleEvent(EventUpdated evt)
		{
			IDownloadObject dobj = evt.DownloadObject;
			DownloadState state = evt.State;
		    // State, bytes transferred and total bytes come from the snapshot taken when the event
		    // was created.
		    Controller.Instance.UpdateDriverDownloadState(dobj.LinkedUpdateInfo, state.State, state.BytesTransferred, state.BytesTotal);
		}

		void IDownloadEventHandler.HandleEvent(EventTemporaryError evt)
		{
			IDownloadObject dobj = evt.DownloadObject;
            // A temporary error is reported to the controller as Connecting with zero byte counts;
            // the transfer count is left unchanged.
            Controller.Instance.UpdateDriverDownloadState(dobj.LinkedUpdateInfo, GenericDownloadState.Connecting, 0, 0);
			Log.DebugFormat("Temporary download error for PID:{0}", dobj.PId);
		}

		void IDownloadEventHandler.HandleEvent(EventError evt)
		{
			IDownloadObject dobj = evt.DownloadObject;

            // A failed job is deleted, frees its slot and also raises DownloadCompleted, so
            // subscribers receive failures through the same event as successes. Events without
            // update info are dropped.
            if (dobj != null && null != dobj.LinkedUpdateInfo)
            {
                Log.Error(string.Format("Can't download: '{0}'. Reason: {1}", dobj.Url, evt.Reason));
                Log.DebugFormat("   IDownloadEventHandler->EventError(DID:{0}-PID:{1})", dobj.DId, dobj.PId);

                Log.DebugFormat("   Deleting download object..");
                dobj.Delete();

                if (_activeTransfers > 0)
                    _activeTransfers--;
                else
                    Log.Fatal("   Can't decrement _activeTransfers because it is 0 !!!");

                // auto-download any deferred downloads
                ResumeAll(false);

                InvokeOnDownloadCompleted(dobj);
            }
		}

		void IDownloadEventHandler.HandleEvent(EventPauseAll evt)
		{
		    Log.Debug("   IDownloadEventHandler->EventPauseAll()");
			foreach (IDownloadObject dobj in MasterDownloadList.WorkingList)
			{
				// Only the states counted as active release a slot. Pending jobs are stopped
				// without changing the count, and jobs in other states are left alone.
				switch (dobj.State)
				{
					case GenericDownloadState.Queued:
					case GenericDownloadState.Connecting:
					case GenericDownloadState.Transferring:
					case GenericDownloadState.TemporaryError:
						_activeTransfers--;
						dobj.Stop();
						break;

					case GenericDownloadState.Pending:
						dobj.Stop();
						break;
				}
			}
		}

		void IDownloadEventHandler.HandleEvent(EventResumeAll evt)
		{
			Log.DebugFormat("   IDownloadEventHandler->EventResumeAll(force:{0})", evt.ForceStopped);
			// When no slot is free, nothing happens, even with ForceStopped set.
			if (_activeTransfers < _maxSimultaneousDownloads)
			{
				foreach (IDownloadObject dobj in MasterDownloadList.WorkingList)
				{
					// When ForceStopped is set, Pause is called on Stopped jobs before the resume
					// attempt.
					if (evt.ForceStopped && dobj.State == GenericDownloadState.Stopped)
						dobj.Pause();

					// Each call rechecks the limit. With the limit of 1 and three Pending jobs,
					// the first job starts, the count becomes 1, and the other two are skipped.
					ResumeIfPossible(dobj);
				}
			}
		}

		#endregion

		#region -------------- delegate from msbits

		/// <summary>
		/// Called by the transport. Each of these callbacks only queues an event and wakes the
		/// worker, so all handling happens on the worker thread.
		/// </summary>
		public void OnDownloadTemporaryError(IDownloadObject item)
		{
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventTemporaryError(item));
			PingWorkingThread();
		}

		public void OnDownloadAcknowledged(IDownloadObject item)
		{
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventCompleted(item));
			PingWorkingThread();
		}

		public void OnDownloadFailed(IDownloadObject item, string message)
		{
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventError(item, message));
			PingWorkingThread();
		}

		public void OnDownloadUpdated(IDownloadObject item)
		{
			lock (_pendingEvents)
				_pendingEvents.Enqueue(new EventUpdated(item));
			PingWorkingThread();
		}

		#endregion

		public void PingWorkingThread()
		{
			_threadPing.Set();
		}
	}

    /// <summary>
    /// Carries the job to DownloadCompleted subscribers, for both completed and failed jobs.
    /// </summary>
    public class OnDownloadCompletedEventArgs : EventArgs
    {
        private readonly IDownloadObject _obj;

        public OnDownloadCompletedEventArgs(IDownloadObject obj)
        {
            _obj = obj;
        }

        public IDownloadObject DownloadObject
        {
            get { return (_obj); }
        }
    }

	// ---------------------------------------------------------

	public class Event
	{
		/// <summary>
		/// Settable from outside but read only by Accept, so an event can be cancelled after it has
		/// been queued.
		/// </summary>
		public bool Ignored { private get; set; }

		protected Event()
		{
			Ignored = false;		// default state
		}

		public void Accept(IDownloadEventHandler visitor)
		{
			if (Ignored) return;

			// Looks up the HandleEvent overload whose parameter type is exactly this object's
			// runtime type; invoking through the interface's MethodInfo reaches the explicit
			// implementations. If no overload matches, methodInfo is null and the resulting
			// exception is logged by the worker loop.
			MethodInfo methodInfo = typeof(IDownloadEventHandler).GetMethod("HandleEvent", new[] {GetType()});
			methodInfo.Invoke(visitor, new Event[] {this});
		}
	}

	public class EventAddDigitalDownload : Event
	{
		public SystemUpdateInfo.UpdateInfo UpdateInfo { get; private set; }

		public EventAddDigitalDownload(SystemUpdateInfo.UpdateInfo updateInfo)
		{
			UpdateInfo = updateInfo;
		}
	}

	public class EventPauseAll : Event
	{
	}

	public class EventResumeAll : Event
	{
		public bool ForceStopped { get; private set; }

		public EventResumeAll(bool forceStopped)
		{
			ForceStopped = forceStopped;
		}
	}

	/// <summary>
	/// Base for the events the transport raises about a single job.
	/// </summary>
	public abstract class EventFromNetworkTransport : Event
	{
		public IDownloadObject DownloadObject { get; private set; }

		protected EventFromNetworkTransport(IDownloadObject dob)
		{
			DownloadObject = dob;
		}
	}

	public class EventCompleted : EventFromNetworkTransport
	{
		public EventCompleted(IDownloadObject dob)
			: base(dob)
		{
		}
	}

	public class EventUpdated : EventFromNetworkTransport
	{
		public DownloadState State { get; private set; }

		public EventUpdated(IDownloadObject dob) : base(dob)
        {
            // The state is read when the event is created on the callback thread, so the handler
            // later reports the values from that moment.
            State = dob.GetFullState();
        }
	}

	public class EventTemporaryError : EventFromNetworkTransport
	{
		public EventTemporaryError(IDownloadObject dob)
			: base(dob)
		{
		}
	}

	public class EventError : EventFromNetworkTransport
	{
		public string Reason { get; private set; }

		public EventError(IDownloadObject item, string errorMessage)
			: base(item)
		{
			Reason = errorMessage;
		}
	}
}
