/*
 * Typed IDs for the tree's records. IndID wraps an int, converts to and from int, and NULL is the
 * value 0. SourceID keeps its value as a string so it can hold either a record's number or an
 * online persistent ID.
 */
namespace FTM.Data.DB
{
    /// <summary>A person's ID.</summary>
    public struct IndID
    {
        /// <summary>
        /// The ID 0 stands for "no person".
        /// </summary>
        public static readonly IndID NULL = new IndID(0);

        public IndID(int val)
        {
            Val = val;
        }

        public int Val { get; }

        public static implicit operator IndID(int id) => new IndID(id);

        public static explicit operator int(IndID id) => id.Val;

        public override string ToString() => Val.ToString();
    }

    public enum MrgID { }

    public enum NoteID { }

    public enum FileID { }

    public enum MasterSourceID { }

    /// <summary>The ID of a source or citation: a record's number, or the persistent ID of an online source.</summary>
    public struct SourceID
    {
        private readonly string _value;

        private SourceID(string value)
        {
            _value = value;
        }

        public static explicit operator SourceID(int id) => new SourceID(id.ToString());

        public static explicit operator SourceID(string pid) => new SourceID(pid);

        /// <summary>
        /// This parses the stored string, so it throws FormatException for a persistent ID that is
        /// not numeric, and ArgumentNullException for a default SourceID, whose string is null.
        /// </summary>
        public static explicit operator int(SourceID id) => int.Parse(id._value);

        public override string ToString() => _value;
    }

    public enum RepositoryID { }

    public enum RelationshipID { NULL = 0 }
}
