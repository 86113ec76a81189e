namespace FTM.Sync.Shared
{
    /// <summary>The online tree service's interface that the sync speaks.</summary>
    public static class ATM3Settings
    {
        /// <summary>The version of the tree data this program reads and writes.</summary>
        public const int CurrentVersion = 3;
    }
}
