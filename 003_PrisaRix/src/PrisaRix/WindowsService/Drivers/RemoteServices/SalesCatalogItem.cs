using System;
using System.Collections.Generic;

namespace PrisaRix.WindowsService.Drivers.RemoteServices
{
    [Serializable()]
    public class SalesCatalogItem
    {
        #region Members

        private static List<SalesCatalogItem> _AllItems = new List<SalesCatalogItem>();

        private string _Code;
        private string _Name;
        private string _FullName;
        private string _Parent;

        public string Image;

        public string SystemID;

        public enum ITEM_TYPE
        {
            CATEGORY = 1,
            ITEM = 2
        }

        public ITEM_TYPE Type;
        public List<SalesCatalogItem> Children = new List<SalesCatalogItem>();

        #endregion

        #region Constructor
        public SalesCatalogItem()
        {
            // Every instance joins the shared list and is never removed.
            _AllItems.Add(this);
        }
        #endregion

        #region Public Properties

        public List<SalesCatalogItem> AllItems
        {
            get { return _AllItems; }
        }

        public string Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        public string FullName
        {
            get
            {
                // Top-level entries yield an empty string, so the root's own name is never
                // included: a child of root "A" named "B" gives "/B". The path is rebuilt on every
                // read.
                _FullName = (Parent == null ? "" : Parent.FullName + "/" + _Name);
                return _FullName;
            }
        }

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public SalesCatalogItem Parent
        {
            get
            {
                // Linear search; the earliest-created entry whose Code matches wins when codes
                // repeat.
                foreach (SalesCatalogItem i in AllItems)
                    if (i.Code == _Parent) return i;

                return null;
            }
        }

        #endregion

        #region Public Methods
        public void SetParent(string pParent)
        {
            // Only the code is stored; it is resolved on each Parent read and does not update
            // Children.
            _Parent = pParent;
        }
        #endregion

    }
}
