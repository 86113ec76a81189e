namespace TaldaTor.Shared
{
    /// <summary>The part of a picture that is shown.</summary>
    public interface ICropShape
    {
        int X { get; }
        int Y { get; }
        int Width { get; }
        int Height { get; }
    }
}
