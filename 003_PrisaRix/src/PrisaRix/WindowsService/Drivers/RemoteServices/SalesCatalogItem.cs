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
            // Every instance joins the shared list. It leaves it when a later item takes its code.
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
            set
            {
                // A reloaded item replaces the earlier one with the same code, so parents resolve
                // to the latest load and stale items are released.
                _AllItems.RemoveAll(i => i != this && i.Code == value);
                _Code = value;
            }
        }

        public string FullName
        {
            get
            {
                // A top-level entry yields its own name: a child of root "A" named "B" gives "A/B".
                // The path is rebuilt on every read.
                _FullName = (Parent == null ? _Name : Parent.FullName + "/" + _Name);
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
                // Linear search; codes do not repeat in the list, since a later item with the same
                // code replaces the earlier one.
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
