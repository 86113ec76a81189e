using System;
using Ancestry.PersonModel;
using MyFamily.Shared.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FTM.Services.FamilySearch
{
    /// <summary>
    /// Reads the values of a person that FamilySearch writes as GEDCOM X type URIs: a gender
    /// ("http://gedcomx.org/Male") and a fact's type ("http://gedcomx.org/Birth"). Plain names ("Male", "Birth") are read too.
    /// </summary>
    public class JsonFsPersonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Sex) || objectType == typeof(Fact);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(Sex))
                return Enum.TryParse(TypeName(reader.Value as string), true, out Sex sex) && Enum.IsDefined(typeof(Sex), sex) ? sex : Sex.Unknown;
            JObject json = JObject.Load(reader);
            var fact = new Fact();
            serializer.Populate(json.CreateReader(), fact);
            fact.Type = TypeName(fact.Type);
            return fact;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        /// <summary>The name at the end of a type URI.</summary>
        private static string TypeName(string type) => type?.Substring(type.LastIndexOf('/') + 1);
    }
}
