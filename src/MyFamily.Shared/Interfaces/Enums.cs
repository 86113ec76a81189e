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
        Adopted = 2,
        Step = 3,
        Foster = 4,
        Related = 5,
        Guardian = 6,
        Sealed = 7,
        Private = 8,
        FamMembership = 9,
        Unknown = 10,
        Meeting = 11,
        Spouse = Meeting,
        Partnership = 12,
        Partner = Partnership,
        Cohabitation = 13,
        Friend = Cohabitation,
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
