using System;
using FTM.Data.DB;

namespace FTM.Data
{
    /// <summary>A record of the tree that changed: its record class (ItemType), its ID and how it changed.</summary>
    public class DataChangeEntry
    {
        public DataChangeEntry(Type itemType, int itemId, DataOperation operation)
        {
            ItemType = itemType;
            ItemID = itemId;
            Operation = operation;
        }

        public Type ItemType { get; }
        public int ItemID { get; }
        public DataOperation Operation { get; }
    }
}

namespace FTM.Data.DB
{
    /// <summary>How a record changed. The names the code uses for one meaning share a value.</summary>
    public enum DataOperation
    {
        None = 0,
        NotChanged = None,
        Add = 1,
        New = Add,
        Inserted = Add,
        Created = Add,
        Update = 2,
        Modify = Update,
        Changed = Update,
        Delete = 3,
        Deleted = Delete,
    }
}
