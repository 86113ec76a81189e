using System.Collections.Generic;
using MyFamily.Shared.Interfaces;

namespace Ancestry.PersonModel
{
    public class Person
    {
        public string Id { get; set; }
        /// <summary>The names as GEDCOM writes them ("John /Smith/ Jr."); the first is the preferred one.</summary>
        public List<string> Names { get; set; } = new List<string>();
        public Sex Gender { get; set; } = Sex.Unknown;
        public List<Fact> Facts { get; set; } = new List<Fact>();
        /// <summary>The IDs of the person's media items.</summary>
        public List<string> Media { get; set; } = new List<string>();
    }

    public class Fact
    {
        /// <summary>The name of a built-in fact type (a FactTypeID name, such as "Birth"), or of a custom one.</summary>
        public string Type { get; set; }
        public string Date { get; set; }
        public string Place { get; set; }
        public string Value { get; set; }
        public List<Citation> Citations { get; set; } = new List<Citation>();
    }

    public class Citation
    {
        /// <summary>The ID of the source cited.</summary>
        public string Source { get; set; }
        public string Page { get; set; }
    }

    public enum RelationshipType
    {
        Couple,
        ParentChild,
    }

    public class Relationship
    {
        public RelationshipType Type { get; set; }
        /// <summary>A partner, or the parent.</summary>
        public string Person1 { get; set; }
        /// <summary>The other partner, or the child.</summary>
        public string Person2 { get; set; }
        public List<Fact> Facts { get; set; } = new List<Fact>();
    }

    public class Source
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
    }

    public class Media
    {
        public string Id { get; set; }
        public string File { get; set; }
        public string Caption { get; set; }
    }
}
