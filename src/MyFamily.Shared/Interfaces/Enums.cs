namespace MyFamily.Shared.Interfaces
{
    public enum Sex
    {
        Male = 0,
        Female = 1,
        Unknown = 2,
    }

    /// <summary>The kind of a couple's relationship, or of a child's link to a parent.</summary>
    public enum RelationshipNature
    {
        NotSpecified = 0,
        Natural = 1,
        Birth = Natural,
        Biological = Natural,
        Adopted = 2,
        Step = 3,
        Foster = 4,
        FosterCare = Foster,
        Related = 5,
        Guardian = 6,
        Guardianship = Guardian,
        Sealed = 7,
        Private = 8,
        FamMembership = 9,
        Unknown = 10,
        Meeting = 11,
        Spouse = Meeting,
        Marital = Meeting,
        Partnership = 12,
        Partner = Partnership,
        Partners = Partnership,
        Cohabitation = 13,
        Friend = Cohabitation,
        Friends = Cohabitation,
        Other = 14,
        PromiscuousMarriage = 15,
        Single = PromiscuousMarriage,
    }

    /// <summary>Person IDs with a meaning of their own.</summary>
    public enum PersonID
    {
        Any = -1,
        None = 0,
    }

    /// <summary>The data service a tree is used through.</summary>
    public interface IDataService
    {
        /// <summary>The tree's file.</summary>
        string FileName { get; }
        IPeople People { get; }
        IFactTypes FactTypes { get; }
    }

    /// <summary>The fact types of a tree.</summary>
    public interface IFactTypes
    {
        IFactType Find(System.Func<IFactType, bool> match);
        /// <summary>A new custom fact type of the class, shown by the label.</summary>
        IFactType Create(TaldaTor.Shared.Interfaces.FactTypeInfo factClass, string label);
    }

    /// <summary>The people of a tree.</summary>
    public interface IPeople
    {
        /// <summary>The person with the ID, or null.</summary>
        IPerson Get(int id);
    }

    public interface IPlaceName
    {
        string Geo1 { get; }
        string Geo2 { get; }
        string Geo3 { get; }
        string Geo4 { get; }
        string Country { get; }
        string EncodePlaceName();
    }

    public interface IPlace
    {
        IPlaceName Name { get; }
    }
}
