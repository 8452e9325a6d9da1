/*
 * Data types for update tracking. Update describes one package: its version, hash, download and
 * local locations, and status. AppStateData holds the application's state, counters, timestamps
 * and update list, and raises PropertyChanged when most of its properties are set.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace PrisaRix.Core.WCF
{
    public class Update
    {
        public string Name;
        public string Version;
        public string Size;
        public string Hash;
        public string Type;
        public Criticality Criticality;
        public UpdateStatus Status;
        public string UniqueId;
        public string DownloadUrl;
        public string LocalPath;
        public string PackageId;


        public override string ToString()
        {
            // The output is tab-separated with a leading tab, so Type "App" and Name "X" give
            // "\tApp\tX\t...". Size, Hash, Criticality, DownloadUrl and PackageId are left out.
            return String.Format("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}", Type, Name, Version, Status, LocalPath, UniqueId);
        }
    }

    /// <summary>
    /// Application status object to store application state data.
    /// </summary>
    public class AppStateData : INotifyPropertyChanged
    {
        private AppState _appState;
        private int _downloadsCompleted;
        private int _installationsCompleted;
        private int _updatesCount;
        private DateTime _lastPollingTime;
        private DateTime _lastStatusChange;
        /// <summary>
        /// The list starts empty, so Updates and ToString see null only if a caller assigns null to
        /// Updates.
        /// </summary>
        private List<Update> _updates = new List<Update>();

        public AppState AppState
        {
            get { return _appState; }
            set { _appState = value; 
                NotifyPropertyChanged("AppState"); }
        }

        public int DownloadsCompleted
        {
            get { return _downloadsCompleted; }
            set { _downloadsCompleted = value;
                NotifyPropertyChanged("DownloadsCompleted"); }
        }

        public int InstallationsCompleted
        {
            get { return _installationsCompleted; }
            set { _installationsCompleted = value;
                NotifyPropertyChanged("InstallationsCompleted"); }
        }

        public DateTime LastPollingTime
        {
            get { return _lastPollingTime; }
            set { _lastPollingTime = value;
                NotifyPropertyChanged("LastPollingTime"); }
        }

        public DateTime LastStatusChange
        {
            get { return _lastStatusChange; }
            set { _lastStatusChange = value;
                NotifyPropertyChanged("LastStatusChange"); }
        }

        public int UpdatesCount
        {
            get { return _updatesCount; }
            // Unlike the other setters, this one raises no PropertyChanged.
            set { _updatesCount = value; }
        }

        /// <summary>
        /// Only replacing the list raises PropertyChanged; adding or removing items through the
        /// returned list does not.
        /// </summary>
        public List<Update> Updates
        {
            get { return _updates; }
            set { _updates = value;
                NotifyPropertyChanged("Updates"); }
        }

        /// <summary>
        /// Reset writes the fields directly, so no events fire. AppState and both timestamps are
        /// kept. Callers still holding the old list no longer see the current one.
        /// </summary>
        public void Reset()
        {
            _downloadsCompleted = 0;
            _installationsCompleted = 0;
            _updatesCount = 0;
            _updates = new List<Update>();
        }

        public override string ToString()
        {
            // The output uses the list's Count rather than UpdatesCount, and the two can differ
            // because they are set separately.
            return String.Format("{0}|{1}|{2}|{3}|{4}", this.AppState, _updates.Count, DownloadsCompleted, InstallationsCompleted, LastPollingTime);
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            // Nothing is raised when no handler is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
