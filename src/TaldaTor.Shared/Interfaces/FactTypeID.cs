namespace TaldaTor.Shared.Interfaces
{
    /// <summary>
    /// IDs of the built-in fact types. Custom fact types get IDs above 1000.
    /// Names that callers use for the same fact type share one value.
    /// </summary>
    public enum FactTypeID
    {
        /// <summary>
        /// FT and callers compare with these numbers, so a member's number must not change; the
        /// gaps (10, 26, 31 and others) stay unused.
        /// </summary>
        Unknown = -1,
        None = 0,
        PersonName = 1,
        /// <summary>
        /// Aliases share their value: Name, PersonFullName and NameBirth are all 1, so a switch can
        /// have only one of them as a case, and ToString cannot tell them apart.
        /// </summary>
        Name = PersonName,
        PersonFullName = PersonName,
        NameBirth = PersonName,
        Birth = 2,
        Born = Birth,
        Death = 3,
        Died = Death,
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
        Excommunicated = Excommunication,
        FirstCommunion = 30,
        Graduation = 32,
        Immigration = 33,
        MilitaryService = 34,
        Military = MilitaryService,
        MissionLDS = 35,
        Mission = MissionLDS,
        Naturalization = 38,
        Ordination = 39,
        Probate = 40,
        Property = 41,
        Retirement = 42,
        SealedToParentsLDS = 43,
        SealChildLDS = SealedToParentsLDS,
        Separation = 44,
        Will = 45,
        PersonNameAlias = 46,
        Nickname = PersonNameAlias,
        OtherName = PersonNameAlias,
        PersonAKA = PersonNameAlias,
        Aka = PersonNameAlias,
        Title = 47,
        PersonTitle = Title,
        PersonGenderDeclared = 48,
        Sex = PersonGenderDeclared,
        PersonSex = PersonGenderDeclared,
        Gender = PersonGenderDeclared,
        Address = 49,
        PersonLocation = Address,
        AddressPreferred = Address,
        Email = 50,
        Web = 51,
        Telephone = 52,
        ReferenceId = 53,
        PersonID = ReferenceId,
        Rin = ReferenceId,
        Description = 54,
        Height = 55,
        Weight = 56,
        PersonCauseOfDeathDeclared = 57,
        CauseOfDeath = PersonCauseOfDeathDeclared,
        Medical = 58,
        PersonNamePrefix = 59,
        Prefix = PersonNamePrefix,
        Nationality = 60,
        Occupation = 61,
        Religion = 62,
        FamilyReferenceId = 64,
        Namesake = 65,
        AdultChristening = 66,
        Residence = 67,
        SealedToSpouseLDS = 74,
        SealSpouseLDS = SealedToSpouseLDS,
        MarriageLicense = 75,
        MarriageContract = 76,
        MarriageBann = 77,
        MarriageSettlement = 78,
        DivorceFiled = 81,
        SocialSecurityNumber = 82,
        SocialSecurity = SocialSecurityNumber,
        FamilySearchID = 83,
        /// <summary>The person's id in the online tree a sync project came from (its FamilySearch id).</summary>
        SourceId = FamilySearchID,
        AFN = 85,
        AncestralFile = AFN,
        Arrival = 86,
        Departure = 87,
        /// <summary>The fields locked against editing in an FTW file; no fact type of the tree holds them.</summary>
        LockedFields = 88,
        /// <summary>Stands for any custom fact type.</summary>
        Custom = 1000,
    }

    /// <summary>What a fact type is for and which parts its facts carry.</summary>
    [System.Flags]
    public enum FactTypeInfo
    {
        None = 0,
        Default = None,
        /// <summary>
        /// These are bits to combine with |; aliases name the same bit, and 0x02 is not used.
        /// </summary>
        SystemIndividualFact = 0x01,
        Individual = SystemIndividualFact,
        /// <summary>
        /// Refers to SystemMarriageFact, declared below; enum members may refer forward.
        /// </summary>
        Family = SystemMarriageFact,
        CREATE_IND = SystemIndividualFact,
        SystemMarriageFact = 0x200,
        Marriage = SystemMarriageFact,
        Merge = SystemMarriageFact,
        Relationship = SystemMarriageFact,
        CREATE_RELATIONSHIP = SystemMarriageFact,
        Event = 0x04,
        Date_Allowed = Event,
        HasDate = Event,
        Standard = 0x08,
        CustomNamed = 0x10,
        PureRoleSystemFact = 0x20,
        Text_Allowed = PureRoleSystemFact,
        HasDescription = PureRoleSystemFact,
        NonPreferredPureRoleSystemFact = 0x40,
        PlaceSystemFact = 0x80,
        Place = PlaceSystemFact,
        Place_Allowed = PlaceSystemFact,
        HasPlace = PlaceSystemFact,
        /// <summary>A fact type an import made for a fact it found no type for.</summary>
        ImportLog = 0x100,
    }

    public enum RelationshipStatus
    {
        /// <summary>
        /// 0 is the enum's default, so a status never set reads as NotSpecified.
        /// </summary>
        NotSpecified = 0,
        None = NotSpecified,
        Unknown = NotSpecified,
        Undefined = NotSpecified,
        Ongoing = 1,
        Married = Ongoing,
        MarriedDocumented = Ongoing,
        Separation = 2,
        Separated = Separation,
        Dissolution = 3,
        Divorced = Dissolution,
        Annulled = 4,
        DissolutionWithDeathOfOneSpouse = 5,
        Widowed = DissolutionWithDeathOfOneSpouse,
        DeathOfOneSpouse = DissolutionWithDeathOfOneSpouse,
        Engaged = 6,
        Single = 7,
    }

    /// <summary>The sex stored in a person's sex fact, as its number.</summary>
    public enum PersonGender
    {
        /// <summary>
        /// 0 is the enum's default, so a gender never set reads as Male, not Unknown.
        /// </summary>
        Male = 0,
        Female = 1,
        Unknown = 2,
    }
}

namespace TaldaTor.Shared.Interfaces
{
    /// <summary>The IDs of the fact types the import treats apart, as numbers.</summary>
    public static class FT
    {
        /// <summary>
        /// These are const, so their values are copied into the code that uses them when it is
        /// compiled; after a change, that code must be rebuilt.
        /// </summary>
        public const int NAME = (int)FactTypeID.PersonName;
        public const int BIRTH = (int)FactTypeID.Birth;
        public const int DEATH = (int)FactTypeID.Death;
        public const int BURIAL = (int)FactTypeID.Burial;
        public const int RESIDENCE = (int)FactTypeID.Residence;
        /// <summary>
        /// OTHER is the Address fact type, 49.
        /// </summary>
        public const int OTHER = (int)FactTypeID.Address;
    }
}
