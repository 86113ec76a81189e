using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using FTM.Data.DB;
using FTM.Data.NextDB.Managers.Extended;
using FTM.Data.NextDB.Objects;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared.Interfaces;

namespace FTM.Data.NextDB.Managers
{
    /// <summary>Gets, makes, writes and removes the records of one table.</summary>
    public abstract class DbObjectManager<T> where T : class, IDbDataObject
    {
        protected DbObjectManager(FtmDatabaseNext db, TableInfo table)
        {
            Db = db;
            Table = table;
        }

        protected FtmDatabaseNext Db { get; }
        protected TableInfo Table { get; }

        public int ObjectsCount => Convert.ToInt32(Db.Scalar($"SELECT COUNT(*) FROM {Table.TableName}"));

        public IList<int> GetAllIDs() => Db.Rows($"SELECT ID FROM {Table.TableName} ORDER BY ID").Select(row => Convert.ToInt32(row[0])).ToList();

        public T Get(int id) => Db.Load(Table, id) as T;

        public IEnumerable<T> EnumerateAllObjects() => Where(null);

        public bool ContainsObject(int id) => Get(id) != null;

        /// <summary>Writes a copy of a row of another tree, with its ID.</summary>
        public T InsertObject(object[] data) => (T)(object)Db.Insert(Table, (object[])data.Clone());

        public void InsertDataObject(object[] data) => InsertObject(data);

        /// <summary>Writes a copy of a row of another tree given by column name, with its ID.</summary>
        public void InsertDataObject(IDictionary<string, object> data) =>
            InsertObject(Table.Columns.Select(column => data.TryGetValue(column, out object value) ? value : null).ToArray());

        public void SaveObject(T item) => item.Save();

        public void RemoveObject(T item) => Db.Delete((NextDbRecord)(object)item);

        /// <summary>Writes a new row; its ID, column 0, is given when the row has none.</summary>
        protected internal T Create(params object[] data) => (T)(object)Db.Insert(Table, data);

        protected internal List<T> Where(string condition, params object[] args) => Db.Select(Table, condition, args).Cast<T>().ToList();

        /// <summary>
        /// A null owner gives 0. An owner that is not a NextDbRecord gives table 0, so Linked and
        /// Create then work on rows linked to no record.
        /// </summary>
        protected static int LinkId(IDbDataObject owner) => owner?.ID ?? 0;

        protected static int LinkTableId(IDbDataObject owner) => (owner as NextDbRecord)?.RecordTable.LinkTableID ?? 0;

        /// <summary>
        /// Both LinkID and LinkTableID must match, since an ID alone does not say which table the
        /// owner is in.
        /// </summary>
        protected List<T> Linked(IDbDataObject owner) => Where("LinkID = @p0 AND LinkTableID = @p1", LinkId(owner), LinkTableId(owner));

        /// <summary>Removes the notes, web links, media links, citation links and tasks of the record.</summary>
        protected void RemoveLinked(IDbDataObject owner)
        {
            // Only these five tables are cleared here. Facts and child links are left to the
            // callers, which remove them themselves.
            foreach (TableInfo table in new[] { Schema.Note, Schema.WebLink, Schema.MediaLink, Schema.SourceLink, Schema.Task })
            {
                foreach (NextDbRecord record in Db.Select(table, "LinkID = @p0 AND LinkTableID = @p1", LinkId(owner), LinkTableId(owner)))
                    Db.Delete(record);
            }
        }
    }

    public class DbPersonManager : DbObjectManager<IDbPerson>, IPeople
    {
        public DbPersonManager(FtmDatabaseNext db) : base(db, Schema.Person) { }

        IPerson IPeople.Get(int id) => (IPerson)Get(id);

        public int PersonCount => ObjectsCount;

        /// <summary>
        /// Removes the person with their facts, notes, web links, media links and child links; their relationships
        /// lose them, and a relationship left with nobody is removed.
        /// </summary>
        public void DeletePerson(IDbPerson person)
        {
            // Order matters. The facts and linked records go first, then the child links. Only
            // after each relationship has lost the person and been saved can FixRelationShips find
            // the ones left with nobody, and the person row goes last.
            foreach (IDbFact fact in person.Facts)
                Db.DbFactManager.RemoveObject(fact);
            RemoveLinked(person);
            foreach (IDbChildRelationship childRelationship in person.ChildRelationships)
                Db.DbChildRelationshipManager.RemoveObject(childRelationship);
            foreach (IDbRelationship relationship in person.Relationships)
            {
                // A relationship naming the person as Person1 loses only that side. The partner,
                // if any, stays.
                if (relationship.Person1ID == person.ID)
                    relationship.Person1ID = 0;
                else
                    relationship.Person2ID = 0;
                relationship.Save();
            }
            // The query has no person filter, so any other relationship already left with neither
            // partner nor child is removed here too.
            Db.DbRelationshipManager.FixRelationShips();
            RemoveObject(person);
        }

        /// <summary>A new person; an id of 0 takes the next free one.</summary>
        public IDbPerson CreatePerson(int id = 0, Guid guid = default)
        {
            // Columns not set here stay null. Column 0 is the ID, so an id of 0 leaves Create to
            // pick the next free one, and an empty GUID is replaced by a fresh one.
            var data = new object[Table.Columns.Length];
            data[0] = id;
            data[1] = (guid == Guid.Empty ? Guid.NewGuid() : guid).ToString();
            data[3] = ((int)PersonGender.Unknown).ToString();
            data[20] = 0;
            return Create(data);
        }

        /// <summary>The ID of the first person whose preferred name is the name, or -1.</summary>
        public int FindPerson(TaldaTor.Shared.Interfaces.IPersonName name) => GetPeopleNamed(name.Text).Select(p => p.ID).DefaultIfEmpty(-1).First();

        /// <summary>The people whose preferred name is the text ("John /Smith/").</summary>
        public IEnumerable<IDbPerson> GetPeopleNamed(string name) =>
            Db.DbFactManager.Where("LinkTableID = @p0 AND FactTypeID = @p1 AND Preferred = 1 AND Text = @p2", Schema.Person.LinkTableID, (int)FactTypeID.PersonName, name)
                .Select(f => Get(f.LinkId));

        /// <summary>The people whose preferred picture is cropped.</summary>
        public IEnumerable<int> GetPersonIdsWithCroppedProfiles() => Where("CropWidth IS NOT NULL").Select(p => p.ID);

        /// <summary>The first of the given people that is in the tree, else the person with the lowest ID.</summary>
        public IDbPerson GetFirstPerson(int[] ids)
        {
            // The given IDs are tried in order. If none is in the tree and the tree has no people,
            // the result is null.
            return ids.Select(Get).FirstOrDefault(p => p != null) ?? Where("ID = (SELECT MIN(ID) FROM Person)").FirstOrDefault();
        }
    }

    public class DbFactManager : DbObjectManager<IDbFact>, IFacts
    {
        public DbFactManager(FtmDatabaseNext db) : base(db, Schema.Fact) { }

        IFact IFacts.Get(FactID id) => (IFact)Get((int)id);

        /// <summary>The person or relationship the fact belongs to.</summary>
        public IDbDataObject GetAssociatedObject(IDbFact fact) => fact.LinkedDataObject;

        /// <summary>Removes the fact with its notes, citation links and media links.</summary>
        public new void RemoveObject(IDbFact fact)
        {
            RemoveLinked(fact);
            base.RemoveObject(fact);
        }

        /// <summary>The facts of the person or relationship.</summary>
        public IList<IDbFact> GetFacts(IDbDataObject owner) => Linked(owner);

        public IList<IDbFact> GetFacts(IDbDataObject owner, int factTypeId) =>
            Where("LinkID = @p0 AND LinkTableID = @p1 AND FactTypeID = @p2", LinkId(owner), LinkTableId(owner), factTypeId);

        public IList<int> GetFactIDs(IDbDataObject owner) => GetFacts(owner).Select(f => f.ID).ToList();

        public IDbFact GetFactPreferred(IDbPerson person, int factTypeId) => person.GetFactPreferred(factTypeId);

        /// <summary>The IDs of the person's facts and of the facts of the person's relationships.</summary>
        public ISet<long> GetFactIDsAssociatedWithPerson(IDbPerson person) =>
            new HashSet<long>(person.Facts.Concat(person.Relationships.SelectMany(r => r.Facts)).Select(f => (long)f.ID));

        /// <summary>How many facts the people have.</summary>
        public int GetFactCountAssociatedWithPersons(List<int> personIds) =>
            Where("LinkTableID = @p0", Schema.Person.LinkTableID).Count(f => personIds.Contains(f.LinkId));

        /// <summary>A new fact of the person or relationship, at the place with placeId (0: none).</summary>
        public IDbFact CreateFact(IDbDataObject owner, int placeId, int factTypeId) =>
            Create(null, LinkId(owner), LinkTableId(owner), factTypeId, 0, 0, null, placeId, null);

        /// <summary>
        /// The owner's preferred fact of the type: with reuseExisting the one it has already (as a person
        /// named in a family before its own record has), else a new fact made the preferred one.
        /// </summary>
        public IDbFact CreateFactPreferred(IDbDataObject owner, int factTypeId, bool reuseExisting = false)
        {
            // Only a fact already marked preferred is reused. A non-preferred fact of the type
            // still leads to a new one.
            IDbFact fact = reuseExisting
                ? Where("LinkID = @p0 AND LinkTableID = @p1 AND FactTypeID = @p2 AND Preferred = 1", LinkId(owner), LinkTableId(owner), factTypeId).FirstOrDefault()
                : null;
            if (fact != null)
                return fact;
            fact = CreateFact(owner, 0, factTypeId);
            // Persons go through their own SetFactPreferred, and any other owner has the flag set
            // here directly.
            if (owner is IDbPerson person)
                person.SetFactPreferred(fact);
            else
                MakePreferred((DbFact)fact);
            return fact;
        }

        /// <summary>Marks the fact as preferred, and the owner's other facts of its type as not.</summary>
        internal void MakePreferred(DbFact fact)
        {
            // The fact must already be in the table, since it is found by this query and set
            // preferred in the same loop. Rows whose flag is already right are not saved again.
            foreach (DbFact other in Where("LinkID = @p0 AND LinkTableID = @p1 AND FactTypeID = @p2", fact.LinkId, fact.TableId, fact.FactTypeId).Cast<DbFact>())
            {
                if (other.IsPreferred != (other.ID == fact.ID))
                {
                    other.IsPreferred = other.ID == fact.ID;
                    other.Save();
                }
            }
        }
    }

    public class DbFactTypeManager : DbObjectManager<IDbFactType>, IFactTypes
    {
        public DbFactTypeManager(FtmDatabaseNext db) : base(db, Schema.FactType) { }

        public IList<IDbFactType> GetAll() => Where(null);

        /// <summary>A new custom fact type; custom types have IDs above 1000.</summary>
        public IDbFactType CreateFactType()
        {
            // The ID is one past the highest in the table, but never below Custom + 1. With the
            // highest at Custom + 4 the new type gets Custom + 5, and with only built-in types it
            // gets Custom + 1.
            int id = Math.Max((int)FactTypeID.Custom, Convert.ToInt32(Db.Scalar("SELECT MAX(ID) FROM FactType") ?? 0)) + 1;
            return Create(id, null, null, null, null, 0);
        }

        public IFactType Find(Func<IFactType, bool> match) => GetAll().Cast<IFactType>().FirstOrDefault(match);

        public IFactType Create(FactTypeInfo factClass, string label)
        {
            IDbFactType type = CreateFactType();
            type.Name = label;
            type.FactClass = (int)factClass;
            type.Save();
            return (IFactType)type;
        }
    }

    public class DbRelationshipManager : DbObjectManager<IDbRelationship>
    {
        public DbRelationshipManager(FtmDatabaseNext db) : base(db, Schema.Relationship) { }

        /// <summary>A new couple relationship; either person may be missing.</summary>
        public IDbRelationship CreateRelationship(IDbPerson person1, IDbPerson person2) =>
            Create(null, LinkId(person1), LinkId(person2), (int)RelationshipNature.Meeting, 0, 0, 0, 0);

        /// <summary>Removes the relationship with its facts, notes, media links and child links.</summary>
        public new void RemoveObject(IDbRelationship relationship)
        {
            foreach (IDbFact fact in relationship.Facts)
                Db.DbFactManager.RemoveObject(fact);
            RemoveLinked(relationship);
            foreach (IDbChildRelationship childRelationship in relationship.ChildRelationships)
                Db.DbChildRelationshipManager.RemoveObject(childRelationship);
            base.RemoveObject(relationship);
        }

        /// <summary>The couple relationships the person is one of.</summary>
        public IList<IDbRelationship> GetRelationships(IDbPerson person) => Where("Person1ID = @p0 OR Person2ID = @p0", person.ID);

        /// <summary>Removes the relationships left with neither a partner nor a child.</summary>
        public void FixRelationShips()
        {
            // A relationship still named in ChildRelationship stays even with no partners.
            foreach (IDbRelationship relationship in Where("Person1ID = 0 AND Person2ID = 0 AND ID NOT IN (SELECT RelationshipID FROM ChildRelationship)"))
                RemoveObject(relationship);
        }
    }

    public class DbChildRelationshipManager : DbObjectManager<IDbChildRelationship>, IExtendedDbChildRelationshipManager
    {
        public DbChildRelationshipManager(FtmDatabaseNext db) : base(db, Schema.ChildRelationship) { }

        /// <summary>The person's links to their parents' relationships.</summary>
        public IList<IDbChildRelationship> GetChildRelationships(IDbPerson person) => Where("PersonID = @p0", person.ID);

        /// <summary>The children of the relationship, in their order.</summary>
        public IList<IDbChildRelationship> GetChildRelationships(IDbRelationship relationship) =>
            Where("RelationshipID = @p0", relationship.ID).OrderBy(c => c.Order).ToList();

        public void SetPreferredChildRelationshipIfAbsent(IDbPerson child, IDbChildRelationship childRelationship)
        {
            // 0 means the child has no preferred parents' link yet. One already set is kept.
            if (child.PreferredChildRelationshipId == 0)
                child.PreferredChildRelationship = childRelationship;
        }
    }

    public class DbNoteManager : DbObjectManager<IDbNote>
    {
        public DbNoteManager(FtmDatabaseNext db) : base(db, Schema.Note) { }

        /// <summary>A new note of the record (or of none), in category "0", the general notes.</summary>
        public IDbNote CreateNote(IDbDataObject owner) => CreateNote(owner, "0");

        public IDbNote CreateNote(IDbDataObject owner, string category) =>
            Create(null, LinkId(owner), LinkTableId(owner), null, category, 0);

        public IList<IDbNote> GetNotes(IDbDataObject owner) => Linked(owner);

        /// <summary>The record's first note of the category; private notes only with includePrivate.</summary>
        public IDbNote GetFirstNoteWithCategory(IDbDataObject owner, string category, bool includePrivate) =>
            Linked(owner).FirstOrDefault(n => n.Category == category && (includePrivate || !n.Private));
    }

    public class DbMediaFileManager : DbObjectManager<IDbMediaFile>
    {
        public DbMediaFileManager(FtmDatabaseNext db) : base(db, Schema.MediaFile) { }

        /// <summary>A new media file, with a GUID of its own.</summary>
        public IDbMediaFile CreateMediaFile()
        {
            var data = new object[Table.Columns.Length];
            data[8] = Guid.NewGuid().ToString();
            return Create(data);
        }

        public int MediaCount => ObjectsCount;

        /// <summary>A new media file linked to the record at the place order in its media (-1: last).</summary>
        public IDbMediaFile CreateMediaFile(IDbDataObject owner, int order)
        {
            IDbMediaFile mediaFile = CreateMediaFile();
            Db.DbMediaLinkManager.AddMediaFile(owner, mediaFile, order);
            return mediaFile;
        }

        /// <summary>Removes the media file and its links.</summary>
        public new void RemoveObject(IDbMediaFile mediaFile)
        {
            // The matching links are copied into a list first, so removing them does not disturb
            // the loop.
            foreach (IDbMediaLink link in Db.DbMediaLinkManager.EnumerateAllObjects().Where(l => l.MediaFileID == mediaFile.ID).ToList())
            {
                // The person's media count is lowered before the link goes. A person no longer in
                // the tree is skipped by the null check.
                if (link.TableId == Schema.Person.LinkTableID)
                    ((DbPerson)Db.DbPersonManager.Get(link.LinkId))?.CountMedia(-1);
                Db.DbMediaLinkManager.RemoveObject(link);
            }
            base.RemoveObject(mediaFile);
        }
    }

    public class DbMediaLinkManager : DbObjectManager<IDbMediaLink>
    {
        public DbMediaLinkManager(FtmDatabaseNext db) : base(db, Schema.MediaLink) { }

        /// <summary>Links the media file to the record at the place order in its media (-1: last).</summary>
        public void AddMediaFile(IDbDataObject owner, IDbMediaFile mediaFile, int order)
        {
            // -1 appends by counting the record's links. With three links holding orders 0, 1 and
            // 2, the new one gets order 3.
            if (order < 0)
                order = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM MediaLink WHERE LinkID = @p0 AND LinkTableID = @p1", LinkId(owner), LinkTableId(owner)));
            Create(null, mediaFile.ID, LinkId(owner), LinkTableId(owner), order);
            // A person keeps a media count of its own. It is raised here and lowered in
            // RemoveMediaFile and in DbMediaFileManager.RemoveObject.
            if (owner is DbPerson person)
                person.CountMedia(1);
        }

        /// <summary>The links of the media file to records.</summary>
        public IList<IDbMediaLink> GetMediaLinks(int mediaFileId) => Where("MediaFileID = @p0", mediaFileId);

        /// <summary>The record's link to the media file, or null.</summary>
        public IDbMediaLink GetMediaLink(int mediaFileId, IDbDataObject owner) => Linked(owner).FirstOrDefault(link => link.MediaFileID == mediaFileId);

        /// <summary>Unlinks the media file from the record.</summary>
        public void RemoveMediaFile(IDbDataObject owner, IDbMediaFile mediaFile)
        {
            IDbMediaLink link = GetMediaLink(mediaFile.ID, owner);
            // A record not linked to the file is left as it is, and its media count is not
            // changed.
            if (link == null)
                return;
            RemoveObject(link);
            if (owner is DbPerson person)
                person.CountMedia(-1);
        }

        /// <summary>The IDs of the media files linked to the record, in their order.</summary>
        public IList<long> MediaFilesIds(IDbDataObject owner, bool includePrivate) =>
            Linked(owner).OrderBy(link => Convert.ToInt32(link.Data[4])).Select(link => (long)link.MediaFileID)
                .Where(id => includePrivate || Db.DbMediaFileManager.Get((int)id)?.IsPrivate == false).ToList();
    }

    public class DbRepositoryManager : DbObjectManager<IDbRepository>
    {
        public DbRepositoryManager(FtmDatabaseNext db) : base(db, Schema.Repository) { }

        public IDbRepository CreateRepository() => Create(new object[Table.Columns.Length]);

        public int RepositoryCount => ObjectsCount;
    }

    public class DbMasterSourceManager : DbObjectManager<IDbMasterSource>
    {
        public DbMasterSourceManager(FtmDatabaseNext db) : base(db, Schema.MasterSource) { }

        public IDbMasterSource CreateMasterSource() => Create(new object[Table.Columns.Length]);

        public int MasterSourceCount => ObjectsCount;
    }

    public class DbCitationManager : DbObjectManager<IDbSource>
    {
        public DbCitationManager(FtmDatabaseNext db) : base(db, Schema.Source) { }

        /// <summary>The number of citations in the tree.</summary>
        public int SourceCount => ObjectsCount;

        public IDbSource CreateSource() => Create(new object[Table.Columns.Length]);
    }

    public class DbCitationLinkManager : DbObjectManager<IDbSourceLink>
    {
        public DbCitationLinkManager(FtmDatabaseNext db) : base(db, Schema.SourceLink) { }

        /// <summary>Links the citation to the fact or record it supports.</summary>
        public IDbSourceLink AddSource(IDbDataObject owner, IDbSource source) =>
            Create(null, source.ID, LinkId(owner), LinkTableId(owner), null, 0, 0);

        /// <summary>The citations linked to the fact.</summary>
        public IList<IDbSource> GetSources(IDbFact fact) =>
            Linked(fact).Select(link => Db.DbCitationManager.Get(link.SourceID)).Where(source => source != null).ToList();

        public IDbSourceLink GetSourceLink(IDbSource source, IDbFact fact) => Linked(fact).FirstOrDefault(link => link.SourceID == source.ID);

        /// <summary>Links the citation to the fact or record; link is the new link.</summary>
        public void AddSource(IDbDataObject owner, IDbSource source, ref IDbSourceLink link, string justification = null) =>
            link = Create(null, source.ID, LinkId(owner), LinkTableId(owner), justification, 0, 0);

        /// <summary>The links of the citation.</summary>
        public IList<IDbSourceLink> GetSourceLinks(int sourceId) => Where("SourceID = @p0", sourceId);

        /// <summary>The citation links of the person and of their facts and family facts.</summary>
        public IList<IDbSourceLink> GetAssociatedSourceLinks(IDbPerson person) =>
            Linked(person).Concat(Db.DbFactManager.GetFactIDsAssociatedWithPerson(person).SelectMany(id => Linked(Db.DbFactManager.Get((int)id)))).ToList();

        /// <summary>Unlinks the citation from the facts.</summary>
        public void RemoveSourceForFacts(ISet<long> factIds, IDbSource source)
        {
            // The links are copied to a list before removing. The citation's links to other tables
            // are kept.
            foreach (IDbSourceLink link in GetSourceLinks(source.ID).Where(l => l.TableId == Schema.Fact.LinkTableID && factIds.Contains(l.LinkId)).ToList())
                RemoveObject(link);
        }
    }

    public class DbPlaceManager : DbObjectManager<IDbPlace>
    {
        public DbPlaceManager(FtmDatabaseNext db) : base(db, Schema.Place) { }

        /// <summary>The place with the encoded name; made when the tree has none yet.</summary>
        public IDbPlace CreatePlace(string name) => Where("Name = @p0", name).FirstOrDefault() ?? Create(null, name);
    }

    public class DbTaskManager : DbObjectManager<IDbTask>
    {
        public DbTaskManager(FtmDatabaseNext db) : base(db, Schema.Task) { }

        /// <summary>The tasks about the person.</summary>
        public IList<IDbTask> GetTasks(IDbPerson person) => Linked(person);

        /// <summary>The tasks about no record.</summary>
        public IList<IDbTask> GetUnlinkedTasks() => Where("LinkID = 0");

        public IDbTask CreateTask() => CreateTask(null);

        /// <summary>A new research task about the record.</summary>
        public IDbTask CreateTask(IDbDataObject owner) => Create(null, LinkId(owner), LinkTableId(owner), null, 0);
    }

    public class DbTagManager : DbObjectManager<IDbTag>
    {
        public DbTagManager(FtmDatabaseNext db) : base(db, Schema.Tag) { }

        public IDbTag GetTag(string name, int type) => Where("Name = @p0 AND Type = @p1", name, type).FirstOrDefault();

        /// <summary>The tags for the records of the table linkTableId.</summary>
        public IList<IDbTag> GetAllTags(int linkTableId) => Where("LinkTableID = @p0", linkTableId);

        /// <summary>The tags attached to the media file.</summary>
        public List<IDbTag> GetTags(IDbMediaFile mediaFile) =>
            Where("ID IN (SELECT TagID FROM TagLink WHERE LinkID = @p0 AND LinkTableID = @p1)", mediaFile.ID, Schema.MediaFile.LinkTableID);

        /// <summary>A new tag (or category) for the records of the table linkTableId.</summary>
        public IDbTag CreateTag(int parentId, string name, bool isCategory, string color, bool hidden, int linkTableId) =>
            Create(null, parentId, name, isCategory ? 1 : NextDbUtil.Tag, color, hidden ? 1 : 0, linkTableId);
    }

    public class DbTagLinkManager : DbObjectManager<IDbTagLink>
    {
        public DbTagLinkManager(FtmDatabaseNext db) : base(db, Schema.TagLink) { }

        public void AttachTag(IDbDataObject item, IDbTag tag) => Create(null, tag.ID, LinkId(item), LinkTableId(item));

        public void DetachTag(IDbDataObject item, IDbTag tag)
        {
            foreach (IDbTagLink link in Where("TagID = @p0 AND LinkID = @p1 AND LinkTableID = @p2", tag.ID, LinkId(item), LinkTableId(item)))
                RemoveObject(link);
        }
    }

    public class DbPublicationManager : DbObjectManager<IDbPublication>
    {
        public DbPublicationManager(FtmDatabaseNext db) : base(db, Schema.Publication) { }

        public IDbPublication CreatePublication() => Create(new object[Table.Columns.Length]);

        /// <summary>The ID of the publication with the name, or null when the tree has none.</summary>
        public int? GetPublicationWithName(string name) => Where("Name = @p0", name).FirstOrDefault()?.ID;
    }

    public class DbStickyNoteManager : DbObjectManager<IDbStickyNote>
    {
        public DbStickyNoteManager(FtmDatabaseNext db) : base(db, Schema.StickyNote) { }
    }

    public class DbDynamicFilterManager : DbObjectManager<IDbDynamicFilter>, IExtendedDbDynamicFilterManager
    {
        public DbDynamicFilterManager(FtmDatabaseNext db) : base(db, Schema.DynamicFilter) { }

        /// <summary>The IDs of the people a filter holds.</summary>
        public IList<int> GetFilterPersons(int filterId) =>
            Db.Select(Schema.DynamicFilterResultSet, "DynamicFilterID = @p0", filterId).Select(r => Convert.ToInt32(r.Data[2])).ToList();

        /// <summary>Takes the person out of every filter's people.</summary>
        public void DeletePersonAllGroups(int personId) => Db.Execute("DELETE FROM DynamicFilterResultSet WHERE PersonID = @p0", personId);

        /// <summary>Sets the people a filter holds, and whether that set is ready to use.</summary>
        public void SetFilterPersons(int filterId, bool resultSetIsReady, IList<int> personIds)
        {
            // The filter's old people are dropped first, so the list replaces them. An empty list
            // leaves the filter with nobody but still sets the ready flag.
            Db.Execute("DELETE FROM DynamicFilterResultSet WHERE DynamicFilterID = @p0", filterId);
            foreach (int personId in personIds)
                Db.Insert(Schema.DynamicFilterResultSet, new object[] { null, filterId, personId });
            Db.Execute("UPDATE DynamicFilter SET ResultSetIsReady = @p0 WHERE ID = @p1", resultSetIsReady ? 1 : 0, filterId);
        }
    }

    public class DbDynamicFilterItemManager : DbObjectManager<IDbDynamicFilterItem>
    {
        public DbDynamicFilterItemManager(FtmDatabaseNext db) : base(db, Schema.DynamicFilterItem) { }

        public IList<IDbDynamicFilterItem> GetAllItemsForFilter(int filterId) => Where("FilterID = @p0", filterId);
    }

    /// <summary>The original files of media files that were edited.</summary>
    public interface IDbMediaFileOriginalManager
    {
        /// <summary>The file name of the original of the media file, or null when it has none.</summary>
        string GetOriginalFileName(int mediaFileId);
    }

    public class DbMediaFileOriginalManager : DbObjectManager<DbLink>, IDbMediaFileOriginalManager
    {
        public DbMediaFileOriginalManager(FtmDatabaseNext db) : base(db, Schema.MediaFileOriginal) { }

        public string GetOriginalFileName(int mediaFileId) => Where("MediaFileID = @p0", mediaFileId).FirstOrDefault()?.Data[2] as string;
    }

    public class DbWebLinkManager : DbObjectManager<IDbWebLink>
    {
        public DbWebLinkManager(FtmDatabaseNext db) : base(db, Schema.WebLink) { }

        public IList<IDbWebLink> GetWebLinks(IDbDataObject owner) => Linked(owner);

        public IDbWebLink CreateWebLink(IDbDataObject owner) => Create(null, LinkId(owner), LinkTableId(owner), null, null);
    }

    /// <summary>The watermarks media files can be exported with.</summary>
    public class DbWatermarkManager : DbObjectManager<DbLink>
    {
        public DbWatermarkManager(FtmDatabaseNext db) : base(db, Schema.Watermark) { }

        public FTM.Shared.Controls.ImageProcessing.WatermarkOptions GetWatermarkOptionsById(long? id)
        {
            DbLink watermark = id == null ? null : Get((int)id.Value);
            // A null id, or one with no row, gives null. Only the text in column 1 is carried
            // over.
            return watermark == null ? null : new FTM.Shared.Controls.ImageProcessing.WatermarkOptions { Text = watermark.Data[1] as string };
        }
    }

    /// <summary>The tree's settings, kept by name.</summary>
    public class DbSettingsManager
    {
        private readonly FtmDatabaseNext _db;

        public DbSettingsManager(FtmDatabaseNext db)
        {
            _db = db;
        }

        /// <summary>The id of the online tree the tree is synced with.</summary>
        public string ProjectId
        {
            get => Get("ProjectId") as string;
            set => Set("ProjectId", value);
        }

        public int HomePerson
        {
            get => Convert.ToInt32(Get("HomePerson") ?? 0);
            set => Set("HomePerson", value);
        }

        public int CurrentPerson => Convert.ToInt32(Get("CurrentPerson") ?? 0);

        public string HomePersonName
        {
            get => Get("HomePersonName") as string;
            set => Set("HomePersonName", value);
        }

        public Sex HomePersonSex
        {
            // The sex reads as Unknown when the setting is absent.
            get => (Sex)Convert.ToInt32(Get("HomePersonSex") ?? (int)Sex.Unknown);
            set => Set("HomePersonSex", (int)value);
        }

        public Image HomePersonPicture
        {
            get => GetImage("HomePersonPicture");
            set => SetImage("HomePersonPicture", value);
        }

        /// <summary>The picture behind the tree's views.</summary>
        public Image Background
        {
            get => GetImage("Background");
            set => SetImage("Background", value);
        }

        /// <summary>
        /// The MemoryStream is not disposed because Image.FromStream needs the stream open for the
        /// life of the image.
        /// </summary>
        private Image GetImage(string name) => Get(name) is byte[] bytes ? Image.FromStream(new MemoryStream(bytes)) : null;

        private void SetImage(string name, Image value)
        {
            if (value == null)
            {
                Set(name, null);
                return;
            }
            using (var stream = new MemoryStream())
            {
                // Whatever the format of the image it was given, it is stored as PNG bytes.
                value.Save(stream, ImageFormat.Png);
                Set(name, stream.ToArray());
            }
        }

        /// <summary>Who submitted the file the tree was imported from.</summary>
        public FTM.Shared.SubmitterInfo Submitter
        {
            // This is null only when neither a first nor a last name is stored. The other fields
            // read as empty strings when absent.
            get => Get("SubmitterFirstName") == null && Get("SubmitterLastName") == null ? null : new FTM.Shared.SubmitterInfo
            {
                FirstName = Text("SubmitterFirstName"),
                LastName = Text("SubmitterLastName"),
                Address = Text("SubmitterAddress"),
                Email = Text("SubmitterEmail"),
                Telephone = Text("SubmitterTelephone"),
            };
            // The value must not be null. Every field is written, so a null field leaves a row
            // with no value.
            set
            {
                Set("SubmitterFirstName", value.FirstName);
                Set("SubmitterLastName", value.LastName);
                Set("SubmitterAddress", value.Address);
                Set("SubmitterEmail", value.Email);
                Set("SubmitterTelephone", value.Telephone);
            }
        }

        private object Get(string name) => _db.Scalar("SELECT Value FROM Setting WHERE Name = @p0", name);

        private string Text(string name) => Get(name) as string ?? string.Empty;

        internal void Set(string name, object value)
        {
            // Deleting before inserting keeps at most one row per name. A null value still leaves
            // a row.
            _db.Execute("DELETE FROM Setting WHERE Name = @p0", name);
            _db.Execute("INSERT INTO Setting (Name, Value) VALUES (@p0, @p1)", name, value);
        }
    }

    /// <summary>The version number the next synchronized change of the tree gets.</summary>
    public class SyncVersionManager
    {
        private readonly FtmDatabaseNext _db;

        public SyncVersionManager(FtmDatabaseNext db)
        {
            _db = db;
        }

        public long Version
        {
            // Version is read straight from the Setting table and written through
            // DbSettingsManager.Set under the same name. It reads 0 before the first write.
            get => Convert.ToInt64(_db.Scalar("SELECT Value FROM Setting WHERE Name = 'SyncVersion'") ?? 0L);
            set => _db.DbSettingsManager.Set("SyncVersion", value);
        }

        /// <summary>The version written instead of Version while it is set (a sync import writes what came from online as old).</summary>
        public long? CustomVersion { get; set; }

        /// <summary>
        /// While CustomVersion is set it wins, and clearing it falls back to the stored Version.
        /// </summary>
        internal long CurrentVersion => CustomVersion ?? Version;
    }

    /// <summary>The log of deleted records (the Deleted table): what was deleted, at which sync version and when.</summary>
    public class DbDeletedManager
    {
        private readonly FtmDatabaseNext _db;
        private DateTime? _customDeleteDate;

        public DbDeletedManager(FtmDatabaseNext db)
        {
            _db = db;
        }

        /// <summary>The date a deletion is logged with.</summary>
        internal DateTime DeleteDate => _customDeleteDate ?? DF.Utils.DateTimeProvider.Instance.UtcNow;

        public void SetCustomDefaultDateTimeForDeleteDate(DateTime dateTime) => _customDeleteDate = dateTime;

        public void ResetCustomDefaultDateTimeForDeleteDate() => _customDeleteDate = null;

        /// <summary>The records deleted at the sync versions between fromVersion and toVersion (both left out).</summary>
        public IList<DataChangeEntry> GetDeletesBetweenSyncVersion(long fromVersion, long toVersion) =>
            _db.JournalRows("Operation = @p0 AND Version > @p1 AND Version < @p2", (int)DataOperation.Delete, fromVersion, toVersion)
                .Select(row => new DataChangeEntry(_db.RecordType(Schema.All.First(t => t.TableName == (string)row[2])), Convert.ToInt32(row[3]), DataOperation.Delete))
                .ToList();
    }
}
