using Microsoft.Win32;

namespace InstallerLib
{
    /// <summary>What the installation recorded about this copy of the program.</summary>
    public static class RegistryManager
    {
        private const string ProductKey = @"SOFTWARE\FTM";

        /// <summary>
        /// Whether this is the Starter edition: true unless the machine's installation record names
        /// another edition.
        /// </summary>
        public static bool IsStarterEdition
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProductKey))
                {
                    string edition = key?.GetValue("Edition") as string;
                    return string.IsNullOrEmpty(edition) || edition == "Starter";
                }
            }
        }
    }
}
