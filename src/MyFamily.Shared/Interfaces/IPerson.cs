using System.Collections.Generic;

namespace MyFamily.Shared.Interfaces
{
    /// <summary>A person of a tree, as the program shows it.</summary>
    public interface IPerson
    {
        PersonID ID { get; }
        Sex Sex { get; }
        /// <summary>The person's couple relationships; private ones only with includePrivate.</summary>
        IEnumerable<IRelationship> GetRelationships(bool includePrivate);
        IRelationship GetPreferredRelationship();
        /// <summary>The relationships of the person's parents.</summary>
        IEnumerable<IRelationship> GetParents();
        IRelationship GetPreferredParents();
    }

    /// <summary>A couple, or a single parent: Primary is its person 1, Secondary its person 2 (either may be missing).</summary>
    public interface IRelationship
    {
        int ID { get; }
        IPerson Primary { get; }
        IPerson Secondary { get; }
        RelationshipNature Nature { get; }
    }

    public enum FactID
    {
    }

    /// <summary>A fact of a tree, as the program shows it.</summary>
    public interface IFact
    {
        IFactType Type { get; }
        string Text { get; }
        /// <summary>The fact's date; null for none.</summary>
        IDate Date { get; }
        /// <summary>The fact's place; null for none.</summary>
        IPlace Place { get; }
    }

    public interface IFactType
    {
        TaldaTor.Shared.Interfaces.FactTypeID ID { get; }
        /// <summary>The name the fact type is shown by.</summary>
        string Label { get; }
    }

    /// <summary>The facts of a tree.</summary>
    public interface IFacts
    {
        IFact Get(FactID id);
    }
}
