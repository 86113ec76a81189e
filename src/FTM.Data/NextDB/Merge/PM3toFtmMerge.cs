/*
 * Copies a PersonModel container into an open tree, adding new records or reusing matching ones
 * according to the current behavior scope. ImportContainer drives the whole import: it stores the
 * database and merge flags, creates or reuses every master source, then adds each person with
 * their facts, citations and media, then each couple, then each parent-child link. The helper
 * methods rely on the fields that ImportContainer sets first, so they can only run inside it. The
 * events report progress once per item, with empty arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ancestry.PersonModel;
using FTM.Data.CommandDescription;
using FTM.Data.DB;
using FTM.UI.Models;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Data.NextDB.Merge
{
    /// <summary>
    /// Writes the people, relationships, sources and media of a PersonModel container into a tree. The open
    /// CommandDescriptionBehaviorScope says what is merged rather than added: with MergeSimilarPeople, a person of the tree
    /// with the same preferred name, sex and birth date; with MergeSimilarRelsAndFacts, a couple of the same two people, a
    /// child already in the family, and a fact of the same type, date, place and value; with MergeSimilarReferencedItems,
    /// a source of the same title and author, a citation of the same source and page, and a media file of the same file.
    /// </summary>
    public class PM3toFtmMerge
    {
        public event EventHandler PersonProcessed;
        public event EventHandler RelationshipProcessed;
        public event EventHandler SourceProcessed;
        public event EventHandler MediaProcessed;

        /// <summary>
        /// One parser for every date in the import, so all dates are encoded the same way before
        /// they are compared or stored.
        /// </summary>
        private readonly DateAuthority _dates = new DateAuthority();
        private IFtmDatabaseNext _db;
        /// <summary>
        /// Set from the behavior scope at the start of each ImportContainer call and fixed for that
        /// whole import.
        /// </summary>
        private bool _mergePeople, _mergeFacts, _mergeItems;
        /// <summary>
        /// Maps a container source Id to its tree master source. It is filled before any fact is
        /// added, so every citation can be resolved; a citation naming an Id not in this map is
        /// dropped.
        /// </summary>
        private Dictionary<string, IDbMasterSource> _sources;

        public PM3toFtmMerge()
        {
            _dates.ParseFailure += (sender, args) => { }; // a date that cannot be read is kept as its text
        }

        public void ImportContainer(IFtmDatabaseNext db, Container container)
        {
            _db = db;
            CommandDescriptionBehavior behavior = CommandDescriptionBehaviorScope.Current;
            _mergePeople = behavior.HasFlag(CommandDescriptionBehavior.MergeSimilarPeople);
            _mergeFacts = behavior.HasFlag(CommandDescriptionBehavior.MergeSimilarRelsAndFacts);
            _mergeItems = behavior.HasFlag(CommandDescriptionBehavior.MergeSimilarReferencedItems);

            _sources = new Dictionary<string, IDbMasterSource>();
            foreach (Source source in container.Sources)
            {
                _sources[source.Id] = MasterSource(source);
                SourceProcessed?.Invoke(this, EventArgs.Empty);
            }
            // Media Ids must be unique, because ToDictionary throws on a duplicate key. A person's
            // media Id with no entry here is skipped.
            Dictionary<string, Media> media = container.Media.ToDictionary(m => m.Id);
            var people = new Dictionary<string, IDbPerson>();
            foreach (Person person in container.Persons)
            {
                // Maps container person Ids to tree people for both relationship loops. A repeated
                // Id keeps the last person made.
                IDbPerson dbPerson = people[person.Id] = Person(person);
                foreach (string id in person.Media.Where(media.ContainsKey))
                {
                    AddMedia(dbPerson, media[id]);
                    MediaProcessed?.Invoke(this, EventArgs.Empty);
                }
                PersonProcessed?.Invoke(this, EventArgs.Empty);
            }

            foreach (Relationship couple in container.Relationships.Where(r => r.Type == RelationshipType.Couple))
            {
                IDbRelationship relationship = Couple(people[couple.Person1], people[couple.Person2], _mergeFacts);
                AddFacts(relationship, couple.Facts);
                // A Divorce fact takes precedence over a Marriage fact. When there is neither,
                // Status keeps its previous value. The counts include facts the couple already had
                // in the tree.
                if (relationship.GetFacts((int)FactTypeID.Divorce).Count > 0)
                    relationship.Status = (int)RelationshipStatus.Divorced;
                else if (relationship.GetFacts((int)FactTypeID.Marriage).Count > 0)
                    relationship.Status = (int)RelationshipStatus.Ongoing;
                relationship.Save();
                RelationshipProcessed?.Invoke(this, EventArgs.Empty);
            }
            // a child goes into the family of its parents, the couple made above or a family of its one parent
            foreach (IGrouping<string, Relationship> parents in container.Relationships.Where(r => r.Type == RelationshipType.ParentChild).GroupBy(r => r.Person2))
            {
                IDbPerson child = people[parents.Key];
                IDbPerson[] parentPeople = parents.Select(r => people[r.Person1]).Take(2).ToArray();
                IDbRelationship family = Couple(parentPeople[0], parentPeople.ElementAtOrDefault(1), true);
                // Without _mergeFacts, a child already in the family gets a second child
                // relationship.
                if (_mergeFacts && family.ChildRelationships.Any(c => c.PersonId == child.ID))
                    continue;
                _db.DbChildRelationshipManager.SetPreferredChildRelationshipIfAbsent(child, family.CreateChildRelationship(child));
                child.Save();
            }
        }

        private IDbPerson Person(Person person)
        {
            // With no names, "//" is used only for the lookup, and no Name fact is added.
            string name = person.Names.FirstOrDefault() ?? "//";
            // Sex is the gender's integer as text. It is both compared with stored people and
            // saved as the Sex fact.
            string sex = ((int)person.Gender).ToString();
            // Encoded like stored dates, so it compares equal to BirthDate. When there is no birth
            // fact, it is null and matches a null or empty BirthDate.
            string birth = Date(person.Facts.FirstOrDefault(f => BuiltIn(f.Type) == (int)FactTypeID.Birth)?.Date);
            IDbPerson dbPerson = _mergePeople
                ? _db.DbPersonManager.GetPeopleNamed(name).FirstOrDefault(p => p.Sex == sex && (p.BirthDate ?? "") == (birth ?? ""))
                : null;
            dbPerson = dbPerson ?? _db.DbPersonManager.CreatePerson(0, Guid.Empty);
            // The name facts, then the Sex fact, then the person's own facts. On a reused person,
            // only _mergeFacts keeps these from being duplicated.
            AddFacts(dbPerson, person.Names.Select(n => new Fact { Type = nameof(FactTypeID.Name), Value = n })
                .Append(new Fact { Type = nameof(FactTypeID.Sex), Value = sex }).Concat(person.Facts));
            return dbPerson;
        }

        /// <summary>The couple of the two people (the second may be missing), the man first; made when not reused.</summary>
        private IDbRelationship Couple(IDbPerson person, IDbPerson other, bool reuse)
        {
            // A missing partner is ID 0, so the lookup finds a one-parent couple whose other slot
            // is 0.
            int otherId = other?.ID ?? 0;
            IDbRelationship relationship = reuse
                ? _db.DbRelationshipManager.GetRelationships(person).FirstOrDefault(r => r.Person1ID == person.ID && r.Person2ID == otherId || r.Person2ID == person.ID && r.Person1ID == otherId)
                : null;
            if (relationship != null)
                return relationship;
            // Example: a person with Sex "1" and an other with Sex "0" gives otherFirst true, so
            // other takes the first slot. With no other, a person whose Sex is not "1" is created
            // as CreateRelationship(null, person), so the person takes the second slot.
            bool otherFirst = other != null ? other.Sex == "0" && person.Sex != "0" : person.Sex == "1";
            relationship = _db.DbRelationshipManager.CreateRelationship(otherFirst ? other : person, otherFirst ? person : other);
            // Only a partner with no preferred relationship gets this one, so a person's first
            // couple stays preferred. A reused couple returns earlier and changes no preference.
            foreach (IDbPerson partner in new[] { person, other }.Where(p => p != null && p.PreferredRelationshipId == 0))
            {
                partner.SetPreferredRelationship(relationship);
                partner.Save();
            }
            return relationship;
        }

        private void AddFacts(IDbDataObject owner, IEnumerable<Fact> facts)
        {
            foreach (Fact fact in facts)
            {
                int typeId = TypeId(fact.Type, owner is IDbPerson);
                string date = Date(fact.Date);
                // An empty place becomes 0, which is also the value matched at 131.
                int placeId = string.IsNullOrEmpty(fact.Place) ? 0 : _db.DbPlaceManager.CreatePlace(fact.Place).ID;
                // Read before the new fact is created, so a count of 0 means this is the owner's
                // first fact of its type, which then becomes the preferred one.
                IList<IDbFact> sameType = _db.DbFactManager.GetFacts(owner, typeId);
                IDbFact dbFact = _mergeFacts ? sameType.FirstOrDefault(f => f.Date == date && f.PlaceID == placeId && f.Text == fact.Value) : null;
                if (dbFact == null)
                {
                    dbFact = _db.DbFactManager.CreateFact(owner, placeId, typeId);
                    dbFact.Date = date;
                    dbFact.Text = fact.Value;
                    dbFact.Save();
                    if (sameType.Count == 0 && owner is IDbPerson person)
                        person.SetFactPreferred(dbFact);
                    else if (sameType.Count == 0)
                        ((IDbRelationship)owner).SetFactPreferred(dbFact);
                }
                // Citations are attached to a reused fact as well. Cite avoids linking the same
                // citation twice.
                foreach (Citation citation in fact.Citations.Where(c => c.Source != null && _sources.ContainsKey(c.Source)))
                    Cite(dbFact, _sources[citation.Source], citation.Page ?? "");
            }
        }

        /// <summary>The ID of a built-in fact type named so, or 0.</summary>
        private int BuiltIn(string type) =>
            Enum.TryParse(type, true, out FactTypeID id) && id > 0 && _db.DbFactTypeManager.Get((int)id) != null ? (int)id : 0;

        /// <summary>The built-in fact type named so, else the custom one of that name, made when the tree has none.</summary>
        private int TypeId(string type, bool forPerson)
        {
            int id = BuiltIn(type);
            if (id > 0)
                return id;
            // Only IDs above Custom are searched, with an exact, case-sensitive name match. The
            // first use of a name creates the type, and later facts reuse it.
            IDbFactType factType = _db.DbFactTypeManager.GetAll().FirstOrDefault(t => t.ID > (int)FactTypeID.Custom && t.Name == type);
            if (factType == null)
            {
                factType = _db.DbFactTypeManager.CreateFactType();
                factType.Tag = factType.Name = factType.ShortName = factType.Abbreviation = type;
                // An owner that is not a person, here a couple, gets a Marriage-class type.
                factType.FactClass = (int)((forPerson ? FactTypeInfo.Individual : FactTypeInfo.Marriage) | FactTypeInfo.Event | FactTypeInfo.PlaceSystemFact);
                factType.Save();
            }
            return factType.ID;
        }

        /// <summary>
        /// Null or empty input gives null. A date that cannot be parsed keeps its original text,
        /// for example "about harvest" stays "about harvest".
        /// </summary>
        private string Date(string text) => string.IsNullOrEmpty(text) ? null : _dates.ParseDate(text)?.EncodeDate() ?? text;

        private IDbMasterSource MasterSource(Source source)
        {
            // IS is used rather than =, so that a null title or author can match a stored null.
            IDbMasterSource master = _mergeItems ? _db.DbMasterSourceManager.Where("Title IS @p0 AND Author IS @p1", source.Title, source.Author).FirstOrDefault() : null;
            if (master == null)
            {
                master = _db.DbMasterSourceManager.CreateMasterSource();
                master.Title = source.Title;
                master.Author = source.Author;
                master.Save();
            }
            return master;
        }

        private void Cite(IDbFact fact, IDbMasterSource master, string page)
        {
            // The page is never null here, because AddFacts passes "" instead.
            IDbSource citation = _mergeItems ? _db.DbCitationManager.Where("MasterSourceID = @p0 AND PageNumber IS @p1", master.ID, page).FirstOrDefault() : null;
            if (citation == null)
            {
                citation = _db.DbCitationManager.CreateSource();
                citation.MasterSourceID = master.ID;
                citation.PageNumber = page;
                citation.Save();
            }
            // Each citation is linked to a given fact only once, even across repeated imports.
            if (_db.DbCitationLinkManager.GetSourceLink(citation, fact) == null)
                _db.DbCitationLinkManager.AddSource(fact, citation);
        }

        private void AddMedia(IDbPerson person, Media media)
        {
            // An existing file is matched by its file name alone; its caption is not compared and
            // is left unchanged.
            IDbMediaFile file = _mergeItems ? _db.DbMediaFileManager.Where("FileName = @p0", media.File).FirstOrDefault() : null;
            if (file == null)
            {
                // A new file is created with the person, so it needs no separate link. A reused
                // file is linked only when it is not already among the person's media.
                file = _db.DbMediaFileManager.CreateMediaFile(person, -1);
                file.FileName = media.File;
                file.Caption = media.Caption;
                file.Save();
            }
            else if (!person.MediaFilesIds(true).Contains(file.ID))
                _db.DbMediaLinkManager.AddMediaFile(person, file, -1);
        }
    }
}
