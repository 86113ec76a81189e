namespace MyFamily.Shared.Interfaces
{
    /// <summary>A person chosen in the program, e.g. for an export of selected people.</summary>
    public interface IPerson
    {
        PersonID ID { get; }
    }
}
