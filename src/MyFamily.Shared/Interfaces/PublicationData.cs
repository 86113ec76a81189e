namespace MyFamily.Shared.Interfaces
{
    public enum PublicationCategory
    {
        Book = 1,
        TextItem = 2,
        Chart = 3,
    }

    /// <summary>What a publication record holds: its category, its type and its options as XML.</summary>
    public class PublicationData
    {
        public PublicationCategory Category { get; set; }
        public string Type { get; set; }
        public string Xml { get; set; }
    }
}
