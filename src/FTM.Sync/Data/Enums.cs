namespace FTM.Sync.Data
{
    /// <summary>What a sync object asks of the other side. The names the sync code uses for one meaning share a value.</summary>
    public enum OperationType
    {
        None = 0,
        NoOp = None,
        NoOperation = None,
        NoChanges = None,
        Unchanged = None,
        Undefined = None,
        Create = 1,
        Add = Create,
        Added = Create,
        Created = Create,
        Insert = Create,
        Update = 2,
        Updated = Update,
        Modified = Update,
        Modify = Update,
        Delete = 3,
        Remove = Delete,
        ConfirmedDeleted = Delete,
        /// <summary>Left out of this sync.</summary>
        Ignore = 4,
        /// <summary>Sent only as what it refers to, its own state unchanged.</summary>
        UpdateNoObjectstate = 5,
    }

    /// <summary>
    /// The part a relationship gives: Husband and Wife the spouse its Source is, Father and Mother the parent its
    /// Target is (Source is the child).
    /// </summary>
    public enum Role
    {
        None = 0,
        Husband = 1,
        Spouse = Husband,
        Wife = 2,
        Partner = Wife,
        Father = 3,
        Mother = 4,
        Parent = 5,
        ParentSecondary = 10,
        Child = 6,
        Sibling = 7,
        Spouse1 = 8,
        Spouse2 = 9,
    }

    /// <summary>The kind of record a note belongs to.</summary>
    public enum NoteOwnerType
    {
        /// <summary>Of a note that does not say (a project's notes need no owner type to be written).</summary>
        None = 0,
        Person = 1,
        Fact = 2,
        Source = 3,
        Citation = Source,
        MediaFile = 4,
        Media = MediaFile,
        Object = MediaFile,
        Relationship = 5,
        Spouse = Relationship,
    }

    /// <summary>
    /// The kind of a fact in a sync project: its value is the FactTypeID of the built-in fact type it stands for.
    /// A fact of a custom type is an Other fact whose Type names it.
    /// </summary>
    public enum FactTokenName
    {
        /// <summary>A fact named only by its online id (one deleted).</summary>
        None = 0,
        Name = 1,
        Birth = 2,
        Death = 3,
        Marriage = 4,
        Adoption = 5,
        Annulment = 6,
        Baptism = 7,
        BaptismLDS = 8,
        BarMitzvah = 9,
        BatMitzvah = 11,
        Blessing = 12,
        Burial = 13,
        Caste = 14,
        Census = 15,
        Christening = 16,
        Circumcision = 17,
        Confirmation = 18,
        ConfirmationLDS = 19,
        Cremation = 20,
        Degree = 21,
        Divorce = 22,
        Education = 23,
        Elected = 24,
        Emigration = 25,
        EndowmentLDS = 27,
        Engagement = 28,
        Excommunication = 29,
        FirstCommunion = 30,
        Graduation = 32,
        Immigration = 33,
        MilitaryService = 34,
        MissionLDS = 35,
        Naturalization = 38,
        Ordination = 39,
        Probate = 40,
        Property = 41,
        Retirement = 42,
        SealedToParentsLDS = 43,
        Separation = 44,
        Will = 45,
        Nickname = 46,
        Title = 47,
        Sex = 48,
        Address = 49,
        Email = 50,
        Web = 51,
        Telephone = 52,
        ReferenceId = 53,
        Description = 54,
        Height = 55,
        Weight = 56,
        CauseOfDeath = 57,
        Medical = 58,
        Prefix = 59,
        Nationality = 60,
        Occupation = 61,
        Religion = 62,
        FamilyReferenceId = 64,
        Namesake = 65,
        AdultChristening = 66,
        Residence = 67,
        SealedToSpouseLDS = 74,
        MarriageLicense = 75,
        MarriageContract = 76,
        MarriageBann = 77,
        MarriageSettlement = 78,
        DivorceFiled = 81,
        SocialSecurityNumber = 82,
        FamilySearchID = 83,
        AFN = 85,
        Arrival = 86,
        Departure = 87,
        Other = 1000,
        UnionOther = Other,
        Custom = Other,
    }
}
