/*
 * Keeps the download jobs known to the service, keyed by a Guid derived from each job's update
 * info, and persists only the Guid-to-update-info map as XML. Add records a job in both maps.
 * After a restart, ReadXml restores the update-info map, and AddRecoveredItems then reattaches
 * jobs recovered from the transport to their update info by the same Guid, deleting any it cannot
 * match. The update-info map is guarded by a reader/writer lock shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using PrisaRix.Core;
using PrisaRix.Core.Configuration.Packages;
using PrisaRix.Core.Drivers.Models;
using log4net;
using System.Threading;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    // NOTE: This class is serializable.
    //       Any members that should not be serialized should be marked with XMLIgnore   
    public class DownloadListWrapper : IXmlSerializable
    {
        /// <summary>
        /// Guid-to-update-info map. It is the only state written by WriteXml and read by ReadXml,
        /// and it is null until the first Add or a successful ReadXml.
        /// </summary>
        private SerializableDictionary<Guid, SystemUpdateInfo.UpdateInfo> _pnpDeviceMap;
        /// <summary>
        /// Recursion is allowed so that a thread already holding this lock can enter it again
        /// without a LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim _pnpDeviceMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Jobs in memory, keyed by the same Guid. This map is never serialized; it is rebuilt each
        /// run through Add and AddRecoveredItems.
        /// </summary>
        private readonly Dictionary<Guid, IDownloadObject> _map;

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        // Constructor
        public DownloadListWrapper()
        {
            _map = new Dictionary<Guid, IDownloadObject>();
        }

        // Interface implementation
        
        public XmlSchema GetSchema()
        {
            // No schema is supplied; XmlSerializer relies on ReadXml and WriteXml alone.
            return null;
        }

        // Interface implementation
        public void ReadXml(XmlReader reader)
        {
            try
            {
                _pnpDeviceMapSync.EnterWriteLock();

                // The first Read moves past the wrapper's own start element, so the reader sits on
                // the _pnpDeviceMap element written by WriteXml. When nothing can be read, the map
                // keeps its current value.
                if (reader.Read())
                {
                    reader.ReadStartElement("_pnpDeviceMap");
                    var ser = new XmlSerializer(typeof(SerializableDictionary<Guid, SystemUpdateInfo.UpdateInfo>));
                    // The dictionary's own serializer reads the nested content. An exception
                    // anywhere here is caught below without being rethrown, and the finally block
                    // still releases the write lock.
                    _pnpDeviceMap = (SerializableDictionary<Guid, SystemUpdateInfo.UpdateInfo>) ser.Deserialize(reader);
                    reader.ReadEndElement();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }
        }

        // Interface implementation
        public void WriteXml(XmlWriter writer)
        {
            try
            {
                _pnpDeviceMapSync.EnterReadLock();

                // A null map writes nothing inside the wrapper element.
                if (_pnpDeviceMap != null)
                {
                    writer.WriteStartElement("_pnpDeviceMap");
                    var ser = new XmlSerializer(_pnpDeviceMap.GetType());
                    ser.Serialize(writer, _pnpDeviceMap);
                    writer.WriteEndElement();
                }
            }
            finally
            {
                _pnpDeviceMapSync.ExitReadLock();
            }
        }

        public void AddRecoveredItems(IList<IDownloadObject> list)
        {
            // These log lines only record what was recovered and what the restored map holds
            // before any matching is done.
            Log.InfoFormat("Adding {0} recovered items back to map.", list.Count);
            foreach (var job in list)
                Log.InfoFormat("\t{0} is in state {1}", job.BigId, job.State);
            if (_pnpDeviceMap != null)
            {
                Log.InfoFormat("_pnpDeviceMap contains {0} object(s)", _pnpDeviceMap.Count);
                foreach (var deviceMapping in _pnpDeviceMap)
                    Log.InfoFormat("\tPID:{0} {1}", deviceMapping.Value.PackageId, deviceMapping.Value.DisplayName);
            }

            Log.DebugFormat("AddRecoveredItems({0} items)", list.Count);

            try
            {
                _pnpDeviceMapSync.EnterReadLock();

                foreach (IDownloadObject item in list)
                {
                    // A job whose Guid is already present keeps the existing entry; the recovered
                    // copy is skipped, not deleted.
                    if (_map.ContainsKey(item.BigId))
                        continue;

                    bool insert = true;
                    // A job that arrives without update info is linked by Guid to the entry
                    // restored from XML. If there is no such entry, the job is deleted and left
                    // out of the map. Jobs that already carry update info are inserted as they
                    // are.
                    if (item.LinkedUpdateInfo == null)
                    {
                        if (_pnpDeviceMap != null && _pnpDeviceMap.ContainsKey(item.BigId))
                        {
                            Log.InfoFormat("Linking recovered item {0} with updateInfo {1}.", item.BigId,
                                _pnpDeviceMap[item.BigId].PackageId);
                            item.SetLinkedUpdateInfo(_pnpDeviceMap[item.BigId]);
                            
                        }
                        else
                        {
                            Log.WarnFormat(
                                "_pnpDeviceMap doesn't have object that matches recovered job DID:{0}-PID:{1}-GUID:{2}; Deleting it.",
                                item.DId, item.PId, item.BigId);
                            insert = false;
                            item.Delete();
                        }
                    }

                    if (insert)
                        _map.Add(item.BigId, item);
                }
            }
            catch
            {
            }
            finally
            {
                _pnpDeviceMapSync.ExitReadLock();
            }
        }

        public bool CanAdd(SystemUpdateInfo.UpdateInfo updateInfo)
        {
            // Only the job map is checked, using a Guid computed the same way Add computes it.
            Guid bigId = SystemUpdateInfo.UpdateInfo.GetBigId(updateInfo);
            return !_map.ContainsKey(bigId);
        }

        public void Add(IDownloadObject item)
        {
            SystemUpdateInfo.UpdateInfo di = item.LinkedUpdateInfo;
            Guid bigID = SystemUpdateInfo.UpdateInfo.GetBigId(di);

            if (di == null)
            {
                Log.ErrorFormat("item.linkedDD is null; Item not added to download list.");
                return;
            }

            if (_map.ContainsKey(bigID))
            {
                Log.ErrorFormat("_map.ContainsKey(bigID) is true; Item not added to download list.");
                return;
            }

            try
            {
                _pnpDeviceMapSync.EnterWriteLock();

                if (_pnpDeviceMap == null)
                {
                    Log.InfoFormat("Initializing _pnpDeviceMap object.");
                    _pnpDeviceMap = new SerializableDictionary<Guid, SystemUpdateInfo.UpdateInfo>();
                }
                // An existing entry for this Guid is kept and only its DownloadUrl is refreshed,
                // so the other saved fields of the first update info stay in force.
                if (_pnpDeviceMap.ContainsKey(bigID))
                {
                    _pnpDeviceMap[bigID].DownloadUrl = di.DownloadUrl;
                    Log.InfoFormat("Inserted job DID:{0}-PID:{1} already exists in _pnpDeviceMap. Locations will be updated.",
                        item.DId, item.PId);
                }
                else
                    _pnpDeviceMap.Add(bigID, di);
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }

            // The job is added only after the update-info map is updated, so a job added here
            // always has a persisted entry under its Guid.
            _map.Add(bigID, item);
        }

        public IList<IDownloadObject> WorkingList
        {
            // Returns a new list on each call, so callers can iterate over it while jobs are added
            // to or removed from the map.
            get { return _map.Values.ToList(); }
        }

        public void Remove(IDownloadObject item)
        {
            // Only the job map changes; the update-info entry for this Guid stays and is still
            // written by WriteXml.
            if (_map.ContainsKey(item.BigId))
                _map.Remove(item.BigId);
        }
    }
}
