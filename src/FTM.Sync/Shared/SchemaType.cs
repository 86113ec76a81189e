namespace FTM.Sync.Shared
{
    /// <summary>The schema of the data a sync writer writes: FenberaDB, the online tree's database.</summary>
    public enum SchemaType
    {
        FenberaDB,
    }
}
