namespace TaldaTor.Shared.Interfaces
{
    public interface IPersonName
    {
        string GivenName { get; }
        string FamilyName { get; }
        string NameSuffix { get; }
        /// <summary>The name as stored: "John /Smith/ Jr.".</summary>
        string Text { get; }
    }
}
