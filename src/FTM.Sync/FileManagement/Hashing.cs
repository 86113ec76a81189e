namespace FTM.Sync.FileManagement.Hashing.Contracts
{
    /// <summary>A media file whose services (its hash) can be had.</summary>
    public interface IMediaServiceContainer
    {
        IMediaHashService GetHashService();
    }

    /// <summary>The hash of a media file's content, calculated when asked for.</summary>
    public interface IMediaHashService
    {
        /// <summary>Calculates the file's hash and keeps it with the media file (its FileHash).</summary>
        void EnableCalculation();
    }
}
