namespace FTM.Data.DB
{
    /// <summary>A person's ID.</summary>
    public struct IndID
    {
        public static readonly IndID NULL = new IndID(0);

        public IndID(int val)
        {
            Val = val;
        }

        public int Val { get; }

        public static implicit operator IndID(int id) => new IndID(id);

        public override string ToString() => Val.ToString();
    }

    public enum MrgID { }

    public enum NoteID { }

    public enum FileID { }

    public enum MasterSourceID { }

    public enum SourceID { }

    public enum RepositoryID { }
}
