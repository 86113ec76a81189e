using System.Linq;
using TaldaTor.Shared.Interfaces;

namespace TaldaTor.Shared
{
    /// <summary>A person's name in its parts; stored as GEDCOM writes it: "John /Smith/ Jr.".</summary>
    public class PersonName : IPersonName
    {
        public PersonName(string givenName, string familyName, string nameSuffix)
        {
            GivenName = givenName ?? string.Empty;
            FamilyName = familyName ?? string.Empty;
            NameSuffix = nameSuffix ?? string.Empty;
        }

        public string GivenName { get; }
        public string FamilyName { get; }
        public string NameSuffix { get; }
        public string Text => Encode();

        public string Encode() =>
            (GivenName.Length > 0 ? GivenName + " " : "") + "/" + FamilyName + "/" + (NameSuffix.Length > 0 ? " " + NameSuffix : "");

        /// <summary>The name as it is read: "John Smith Jr.".</summary>
        public override string ToString() =>
            string.Join(" ", new[] { GivenName, FamilyName, NameSuffix }.Where(part => part.Length > 0));
    }
}
