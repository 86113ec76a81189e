using System.Collections.Generic;
using Ancestry.PersonModel;

namespace FTM.UI.Models
{
    /// <summary>The people, relationships, sources and media of a PersonModel file.</summary>
    public class Container
    {
        public List<Person> Persons { get; set; } = new List<Person>();
        public List<Relationship> Relationships { get; set; } = new List<Relationship>();
        public List<Source> Sources { get; set; } = new List<Source>();
        public List<Media> Media { get; set; } = new List<Media>();
    }
}
