/*
 * Holds a list of UpdateInfo records in a single object; the list is not created here, so
 * UpdateList is null until assigned.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using log4net;
using PrisaRix.Core.WCF;

namespace PrisaRix.Core.Drivers.Models
{
    public class UpdateInfoList
    {
        private List<SystemUpdateInfo.UpdateInfo> _updateList;

        public List<SystemUpdateInfo.UpdateInfo> UpdateList { get => _updateList; set => _updateList = value; }
    }
}
