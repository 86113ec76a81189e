using System;
using MyFamily.Shared.Interfaces;

namespace TaldaTor.Shared.Data
{
    /// <summary>What a person of the tree is known by: its ID and its GUID.</summary>
    public class PersonData
    {
        public PersonID ID { get; set; }
        public Guid PID { get; set; }
    }

    /// <summary>A person of the tree as the program shows it; ExternalID is the id it has elsewhere (online).</summary>
    public class Person
    {
        public Person(PersonData data)
        {
            Data = data;
        }

        public PersonData Data { get; }
        public string ExternalID { get; set; }
    }
}
