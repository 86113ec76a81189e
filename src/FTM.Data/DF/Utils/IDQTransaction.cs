using System;

namespace FTM.Data.DF.Utils
{
    /// <summary>A transaction on a tree; disposed without Commit, its changes are undone.</summary>
    public interface IDQTransaction : IDisposable
    {
        void Commit();
    }
}
