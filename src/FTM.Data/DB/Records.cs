using System;
using System.Drawing;
using System.IO;
using System.Linq;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Objects;
using MyFamily.Shared;
using TaldaTor.Shared.Interfaces;

namespace FTM.Data.DB
{
    public class DbPerson : NextDbRecord, IDbPerson
    {
        public DbPerson(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Person;
        public override TableInfo RecordTable => Table;

        public bool Private { get => GetBool(2); set => Set(2, value); }
        public int Sex => GetInt(3);
        public int NameFactId => GetInt(4);
        public int SexFactId => GetInt(5);
        public int PreferredChildRelationshipId => GetInt(10);
        public int PreferredMediaFileId { get => GetInt(19); set => Set(19, value); }
        public IDbMediaFile PreferredMediaFile => Db.DbMediaFileManager.Get(PreferredMediaFileId);

        public object PreferredMediaFileCrop => Data[13] == null
            ? null
            : new CropRect(GetInt(11), GetInt(12), GetInt(13), GetInt(14), GetInt(15), GetInt(16), GetString(17), GetString(18));

        public IDbChildRelationship PreferredChildRelationship
        {
            get => Db.DbChildRelationshipManager.Get(PreferredChildRelationshipId);
            set => Set(10, value?.ID ?? 0);
        }

        public void SetFactPreferred(IDbFact fact)
        {
            if (fact == null)
                return;
            var dbFact = (DbFact)fact;
            if (dbFact.LinkTableID == Table.LinkTableID && dbFact.LinkID == ID)
                Db.DbFactManager.MakePreferred(dbFact);
            switch ((FactTypeID)fact.FactTypeId)
            {
                case FactTypeID.PersonName:
                    Set(4, fact.ID);
                    break;
                case FactTypeID.Sex:
                    Set(5, fact.ID);
                    Set(3, int.TryParse(fact.Text, out int sex) ? sex : (int)PersonGender.Unknown);
                    break;
                case FactTypeID.Birth:
                    Set(6, fact.ID);
                    break;
                case FactTypeID.Death:
                    Set(7, fact.ID);
                    break;
                case FactTypeID.Marriage:
                    Set(8, fact.ID);
                    break;
            }
            Save();
        }

        public void SetPreferredRelationship(IDbRelationship relationship, IDbFact marriageFact)
        {
            Set(9, relationship?.ID ?? 0);
            if (marriageFact != null)
                Set(8, marriageFact.ID);
        }
    }

    public class DbFact : NextDbRecord, IDbFact
    {
        public DbFact(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Fact;
        public override TableInfo RecordTable => Table;

        public int LinkID => GetInt(1);
        public int LinkTableID => GetInt(2);
        public int FactTypeId => GetInt(3);
        public IDbFactType FactType => Db.DbFactTypeManager.Get(FactTypeId);
        public bool IsPreferred { get => GetBool(4); set => Set(4, value); }
        public bool Private { get => GetBool(5); set => Set(5, value); }
        public string Date { get => GetString(6); set => Set(6, value); }
        public int PlaceID { get => GetInt(7); set => Set(7, value); }
        public string Text { get => GetString(8); set => Set(8, value); }

        public IDbPlace Place
        {
            get => PlaceID == 0 ? null : Db.DbPlaceManager.Get(PlaceID);
            set => PlaceID = value?.ID ?? 0;
        }

        public IDbNote CreateNote() => Db.DbNoteManager.CreateNote(this);
    }

    public class DbFactType : NextDbRecord, IDbFactType
    {
        public DbFactType(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.FactType;
        public override TableInfo RecordTable => Table;

        public string Tag { get => GetString(1); set => Set(1, value); }
        public string Name { get => GetString(2); set => Set(2, value); }
        public string ShortName { get => GetString(3); set => Set(3, value); }
        public string Abbreviation { get => GetString(4); set => Set(4, value); }
        public int FactClass { get => GetInt(5); set => Set(5, value); }
    }

    public class DbRelationship : NextDbRecord, IDbRelationship
    {
        public DbRelationship(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Relationship;
        public override TableInfo RecordTable => Table;

        public int Person1ID => GetInt(1);
        public int Person2ID => GetInt(2);
        public int Nature { get => GetInt(3); set => Set(3, value); }
        public int Status { get => GetInt(4); set => Set(4, value); }
        public bool Private { get => GetBool(5); set => Set(5, value); }
        public int Order1 { get => GetInt(6); set => Set(6, value); }
        public int Order2 { get => GetInt(7); set => Set(7, value); }

        public IDbChildRelationship CreateChildRelationship(IDbPerson child, bool isPrivate, int order, int? natureToPerson1, int? natureToPerson2)
        {
            const int natural = (int)MyFamily.Shared.Interfaces.RelationshipNature.Natural;
            return Db.DbChildRelationshipManager.Create(new object[]
                { null, child.ID, ID, natureToPerson1 ?? natural, natureToPerson2 ?? natural, isPrivate ? 1 : 0, order });
        }
    }

    public class DbChildRelationship : NextDbRecord, IDbChildRelationship
    {
        public DbChildRelationship(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.ChildRelationship;
        public override TableInfo RecordTable => Table;
    }

    public class DbNote : NextDbRecord, IDbNote
    {
        public DbNote(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Note;
        public override TableInfo RecordTable => Table;

        public string Text { get => GetString(3); set => Set(3, value); }
        public string Category { get => GetString(4); set => Set(4, value); }
        public bool Private { get => GetBool(5); set => Set(5, value); }
    }

    public class DbMediaFile : NextDbRecord, IDbMediaFile
    {
        public DbMediaFile(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.MediaFile;
        public override TableInfo RecordTable => Table;

        public string FileName { get => GetString(1); set => Set(1, value); }
        public string Caption { get => GetString(2); set => Set(2, value); }
        public string Description { get => GetString(3); set => Set(3, value); }
        public string FileDate { get => GetString(4); set => Set(4, value); }
        public bool IsPrivate { get => GetBool(6); set => Set(6, value); }

        public Image Thumbnail => Data[7] is byte[] bytes ? Image.FromStream(new MemoryStream(bytes)) : null;
    }

    public class DbRepository : NextDbRecord, IDbRepository
    {
        public DbRepository(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Repository;
        public override TableInfo RecordTable => Table;

        public string Name { get => GetString(1); set => Set(1, value); }
        public string Address { get => GetString(2); set => Set(2, value); }
        public string Phone { get => GetString(3); set => Set(3, value); }
        public string Email { get => GetString(4); set => Set(4, value); }
    }

    public class DbMasterSource : NextDbRecord, IDbMasterSource
    {
        public DbMasterSource(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.MasterSource;
        public override TableInfo RecordTable => Table;

        public string Title { get => GetString(1); set => Set(1, value); }
        public string Author { get => GetString(2); set => Set(2, value); }
        public string PublisherName { get => GetString(3); set => Set(3, value); }
        public string PublisherLocation { get => GetString(4); set => Set(4, value); }
        public string PublishDate { get => GetString(5); set => Set(5, value); }
        public string CallNumber { get => GetString(6); set => Set(6, value); }
        public string Comments { get => GetString(7); set => Set(7, value); }
        public int RepositoryID { get => GetInt(8); set => Set(8, value); }
    }

    public class DbSource : NextDbRecord, IDbSource
    {
        public DbSource(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Source;
        public override TableInfo RecordTable => Table;

        public int MasterSourceID { get => GetInt(1); set => Set(1, value); }
        public string PageNumber { get => GetString(2); set => Set(2, value); }
        public string Comment { get => GetString(3); set => Set(3, value); }
        public string Footnote { get => GetString(4); set => Set(4, value); }
    }

    public class DbSourceLink : NextDbRecord, IDbSourceLink
    {
        public DbSourceLink(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.SourceLink;
        public override TableInfo RecordTable => Table;
    }

    public class DbPlace : NextDbRecord, IDbPlace
    {
        public DbPlace(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Place;
        public override TableInfo RecordTable => Table;

        public string Name => GetString(1);
    }

    public class DbTask : NextDbRecord, IDbTask
    {
        public DbTask(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Task;
        public override TableInfo RecordTable => Table;

        public string Text { get => GetString(3); set => Set(3, value); }
        public int Priority { get => GetInt(4); set => Set(4, value); }
    }

    public class DbTag : NextDbRecord, IDbTag
    {
        public DbTag(FtmDatabaseNext db, object[] data) : base(db, data) { }

        public static TableInfo Table => Schema.Tag;
        public override TableInfo RecordTable => Table;
    }

    /// <summary>Rows of the link tables and of the settings, which callers only make.</summary>
    public class DbLink : NextDbRecord
    {
        private readonly TableInfo _table;

        public DbLink(FtmDatabaseNext db, TableInfo table, object[] data) : base(db, data)
        {
            _table = table;
        }

        public override TableInfo RecordTable => _table;
    }
}
