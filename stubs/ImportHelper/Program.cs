// Stand-in for ImportHelper.exe, the maker's converter of other programs' family files (Family Tree Maker
// before FTW 16, Legacy, TMG, PAF, Generations, backups), which cannot be had. Like it, it is started as
//   ImportHelper "<in>" header.ftmx people.ftmx rels.ftmx
// and writes the three "::--::"-separated record files that XMLImportProvider reads. It reads its input as a
// GEDCOM text file, whatever the extension, and writes the individuals, families, sources, repositories and
// notes it finds as those records; a file it cannot read gives an "onex" error line in the header file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ImportHelper
{
    /// <summary>A GEDCOM line with the lines under it.</summary>
    internal sealed class Line
    {
        public string XRef, Tag, Value = "";
        public readonly List<Line> Children = new List<Line>();

        public Line Child(string tag) => Children.FirstOrDefault(c => c.Tag == tag);

        public string ChildValue(string tag) => Child(tag)?.Value;

        /// <summary>The value with its CONC and CONT lines; each CONT starts a new line of the list.</summary>
        public List<string> TextLines()
        {
            var lines = new List<string> { Value };
            foreach (Line c in Children)
            {
                if (c.Tag == "CONC")
                    lines[lines.Count - 1] += c.Value;
                else if (c.Tag == "CONT")
                    lines.Add(c.Value);
            }
            return lines;
        }
    }

    internal static class Program
    {
        private const string Separator = "::--::";

        /// <summary>The record words of the fact types, by GEDCOM tag; other tags are their own word.</summary>
        private static readonly Dictionary<string, string> Words = new[]
        {
            "ADOP adoption", "CHRA adultChristening", "_AKA Alias", "BAPM baptism", "BAPL baptismLDS", "BARM barMitzvah",
            "BASM batMitzvah", "BIRT birth", "BLES blessing", "BURI burial", "CAST caste", "CENS census", "CHR christening",
            "CONF confirmation", "CONL confirmationLDS", "CREM cremation", "DEAT death", "_DEG degree", "DSCR description",
            "EDUC education", "EMIG emigration", "ENDL endowmentLDS", "_EXCM excommunication", "FCOM firstCommunion",
            "GRAD graduation", "IMMI immigration", "_HEIG height", "_MDCL medical", "_MILI military", "_MILT military",
            "_MISN mission", "NATI nationality", "NATU Naturalization", "OCCU occupation", "ORDN ordination", "PROB probate",
            "PROP property", "REFN RIN", "RELI religion", "RESI residence", "RETI retirement", "SLGC sealChildLDS",
            "TITL title", "_WEIG weight", "WILL will", "_ARVL arrival", "_DPRT departure", "ANUL annulment", "DIV divorce",
            "DIVF divorceFiled", "ENGA engagement", "MARR marriage", "MARB marriageBann", "MARC marriageContract",
            "MARL marriageLicense", "MARS marriageSettlement", "_SEPR separation", "SLGS sealSpouseLDS",
        }.Select(pair => pair.Split(' ')).ToDictionary(pair => pair[0], pair => pair[1]);

        /// <summary>The tags of a couple's events.</summary>
        private static readonly HashSet<string> CoupleTags = new HashSet<string> { "ANUL", "DIV", "DIVF", "ENGA", "MARR", "MARB", "MARC", "MARL", "MARS", "_SEPR", "SLGS", "EVEN" };

        /// <summary>The child relationship flags of the GEDCOM pedigree words.</summary>
        private static readonly Dictionary<string, int> Flags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["birth"] = 0x00080000, ["natural"] = 0x00080000, ["adopted"] = 0x00100000, ["foster"] = 0x00200000,
            ["step"] = 1, ["guardian"] = 0x40000000,
        };

        private static readonly HashSet<string> NotFacts = new HashSet<string> { "NAME", "SEX", "NOTE", "OBJE", "SOUR", "FAMS", "FAMC", "CHAN", "RIN" };

        private static Dictionary<string, Line> _records;
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: ImportHelper <in> <header.ftmx> <people.ftmx> <rels.ftmx>");
                return 2;
            }
            List<Line> file;
            try
            {
                file = Read(args[0]);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                string kind = e is InvalidDataException ? "exc" : e is IOException ? "ioe" : "uae";
                File.WriteAllText(args[1], Record("onex", kind, e.Message) + Environment.NewLine);
                return 1;
            }
            _records = file.Where(r => r.XRef != null).GroupBy(r => r.XRef).ToDictionary(g => g.Key, g => g.First());
            List<Line> people = file.Where(r => r.Tag == "INDI").ToList(), families = file.Where(r => r.Tag == "FAM").ToList();
            List<Line> sources = file.Where(r => r.Tag == "SOUR").ToList(), repositories = file.Where(r => r.Tag == "REPO").ToList();
            int count = 1;
            foreach (Line r in people.Concat(sources).Concat(repositories))
                Ids[r.XRef] = count++;

            var rels = new List<string>();
            foreach (Line family in families)
            {
                int husband = Id(family.ChildValue("HUSB")), wife = Id(family.ChildValue("WIFE"));
                if (husband > 0 && wife > 0)
                    rels.Add(Record("onr", husband, "husband", wife, 0, "", ""));
                foreach (Line child in family.Children.Where(c => c.Tag == "CHIL" && Id(c.Value) > 0))
                {
                    string pedigree = child.ChildValue("PEDI");
                    if (husband > 0)
                        rels.Add(Record("onr", Id(child.Value), "father", husband, Flag(child.ChildValue("_FREL") ?? pedigree), "", ""));
                    if (wife > 0)
                        rels.Add(Record("onr", Id(child.Value), "mother", wife, Flag(child.ChildValue("_MREL") ?? pedigree), "", ""));
                }
            }

            var records = new List<string>();
            records.AddRange(repositories.Select(r => Record("ond", Id(r.XRef), "repository", Xml(Repository(r)), "")));
            records.AddRange(sources.Select(s => Record("ond", Id(s.XRef), "source", Xml(Source(s)), "")));
            records.AddRange(people.Select(p => Record("onp", Id(p.XRef), 0, Xml(Person(p, families)), "")));

            File.WriteAllLines(args[1], new[] { Record("onh", records.Count + rels.Count, people.Count, rels.Count, sources.Count + repositories.Count), Record("onc", 1) });
            File.WriteAllLines(args[2], records.Concat(new[] { Record("onc", 1) }));
            File.WriteAllLines(args[3], rels.Concat(new[] { Record("onc", 1) }));
            return 0;
        }

        /// <summary>The level-0 records of a GEDCOM file, each with its lines.</summary>
        private static List<Line> Read(string path)
        {
            var records = new List<Line>();
            var open = new List<Line>();
            foreach (string text in File.ReadAllLines(path, Encoding.UTF8).Select(l => l.TrimStart('\uFEFF', ' ')).Where(l => l.Length > 0))
            {
                string[] parts = text.Split(new[] { ' ' }, 2);
                if (!int.TryParse(parts[0], out int level) || level > open.Count || parts.Length < 2)
                    throw new InvalidDataException("The file is not a GEDCOM file.");
                var line = new Line();
                string rest = parts[1];
                if (rest.StartsWith("@"))
                {
                    int end = rest.IndexOf(' ');
                    line.XRef = end < 0 ? rest : rest.Substring(0, end);
                    rest = end < 0 ? "" : rest.Substring(end + 1);
                }
                int space = rest.IndexOf(' ');
                line.Tag = space < 0 ? rest : rest.Substring(0, space);
                line.Value = space < 0 ? "" : rest.Substring(space + 1);
                open.RemoveRange(level, open.Count - level);
                (level == 0 ? records : open[level - 1].Children).Add(line);
                open.Add(line);
            }
            if (records.Count == 0 || records[0].Tag != "HEAD")
                throw new InvalidDataException("The file is not a GEDCOM file.");
            return records;
        }

        private static string Record(params object[] words) => string.Join(Separator, words);

        private static string Xml(IEnumerable<XElement> elements) => string.Concat(elements.Select(e => e.ToString(SaveOptions.DisableFormatting)));

        private static int Id(string xref) => xref != null && Ids.TryGetValue(xref, out int id) ? id : 0;

        private static int Flag(string pedigree) => pedigree != null && Flags.TryGetValue(pedigree, out int flag) ? flag : 0;

        /// <summary>A NOTE line's text, or that of the note record it points to, one element a line.</summary>
        private static XElement Note(Line note)
        {
            Line text = note.Value.StartsWith("@") && _records.TryGetValue(note.Value, out Line record) ? record : note;
            return new XElement("note", text.TextLines().Select(l => new XElement("line", l)));
        }

        private static IEnumerable<XElement> Notes(Line line) => line.Children.Where(c => c.Tag == "NOTE").Select(Note);

        private static IEnumerable<XElement> Citations(Line line) =>
            line.Children.Where(c => c.Tag == "SOUR" && Id(c.Value) > 0).Select(c => new XElement("citation",
                new XElement("source", Id(c.Value)), new XElement("page", c.ChildValue("PAGE") ?? ""),
                c.Child("DATA")?.Child("TEXT") is Line text ? new XElement("text", new XElement("line", string.Join(" ", text.TextLines()))) : null,
                Notes(c)));

        private static IEnumerable<XElement> Objects(Line line) =>
            line.Children.Where(c => c.Tag == "OBJE").Select(c => c.Value.StartsWith("@") && _records.TryGetValue(c.Value, out Line r) ? r : c)
                .Where(o => o.ChildValue("FILE") != null).Select(o => new XElement("object", new XElement("file", o.ChildValue("FILE")),
                    new XElement("name", o.ChildValue("TITL") ?? o.Child("FILE").ChildValue("TITL") ?? "")));

        /// <summary>An event or attribute: its value, date, place, citations and notes.</summary>
        private static XElement Fact(Line fact, string word, int rid)
        {
            string type = fact.ChildValue("TYPE");
            var element = new XElement("fact", new XAttribute("a", type != null && (fact.Tag == "EVEN" || fact.Tag == "FACT") ? "event" : word),
                rid > 0 ? new XAttribute("rid", rid) : null, type != null ? new XAttribute("type", type) : null);
            if (fact.Value.Length > 0)
                element.Add(new XElement("av", fact.Value));
            if (fact.ChildValue("DATE") is string date)
                element.Add(new XElement("dd", date));
            if (fact.ChildValue("PLAC") is string place)
                element.Add(new XElement("wp", place));
            element.Add(Citations(fact), Notes(fact), Objects(fact));
            return element;
        }

        private static IEnumerable<XElement> Person(Line person, List<Line> families)
        {
            foreach (Line line in person.Children)
            {
                if (line.Tag == "NAME")
                    yield return new XElement("fact", new XAttribute("a", "name"), string.Equals(line.ChildValue("TYPE"), "aka", StringComparison.OrdinalIgnoreCase) ? new XAttribute("type", "AKA") : null,
                        new XElement("av", line.Value), Citations(line));
                else if (line.Tag == "SEX")
                    yield return new XElement("fact", new XAttribute("a", "gender"), new XElement("av", line.Value));
                else if (line.Tag == "NOTE")
                    yield return Note(line);
                else if (!NotFacts.Contains(line.Tag))
                    yield return Fact(line, Words.TryGetValue(line.Tag, out string word) ? word : line.Tag.ToLowerInvariant(), 0);
            }
            foreach (XElement media in Objects(person))
                yield return media;
            // a couple's events go with the husband's record, naming the wife as the other person
            foreach (Line family in families.Where(f => f.ChildValue("HUSB") == person.XRef && Id(f.ChildValue("WIFE")) > 0))
                foreach (Line fact in family.Children.Where(c => CoupleTags.Contains(c.Tag)))
                    yield return Fact(fact, Words.TryGetValue(fact.Tag, out string word) ? word : "event", Id(family.ChildValue("WIFE")));
        }

        private static IEnumerable<XElement> Source(Line source)
        {
            foreach (var (tag, word) in new[] { ("TITL", "title"), ("AUTH", "author"), ("PUBL", "publisher") })
                if (source.ChildValue(tag) is string value)
                    yield return new XElement(word, value);
            if (source.Child("REPO") is Line repository)
            {
                if (Id(repository.Value) > 0)
                    yield return new XElement("repository", Id(repository.Value));
                if (repository.ChildValue("CALN") is string callNumber)
                    yield return new XElement("callnumber", callNumber);
            }
            foreach (XElement note in Notes(source).Concat(Objects(source)))
                yield return note;
        }

        private static IEnumerable<XElement> Repository(Line repository)
        {
            yield return new XElement("name", repository.ChildValue("NAME") ?? "");
            if (repository.Child("ADDR") is Line address)
                yield return new XElement("address", address.TextLines().Select(l => new XElement("line", l)));
            foreach (XElement note in Notes(repository))
                yield return note;
        }
    }
}
