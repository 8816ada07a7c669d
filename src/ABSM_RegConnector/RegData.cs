/*
 * Reads named string values from one subkey of the path given to
 * RegConnection.InitRegistryConnection, which must run first; each getter opens that subkey
 * read-only, reads one value and disposes the key.
 */
using Microsoft.Win32;

namespace ABSM_RegConnector
{
    /// <summary>
    /// Reads the encrypted logins and passwords and the key pair that decrypts them from one
    /// subkey.
    /// </summary>
    public class RegData
    {
        string _keyName;

        public RegData(string keyName)
        {
            _keyName = keyName;
        }

        public string GetKeyLogC() { return GetValue("KeyLogC"); }

        public string GetKeyLogCp() { return GetValue("KeyLogCp"); }

        public string GetKeyLogM() { return GetValue("KeyLogM"); }

        public string GetKeyLogMp() { return GetValue("KeyLogMp"); }

        public string GetKey() { return GetValue("Key"); }

        public string GetKeySec() { return GetValue("KeySec"); }

        string GetValue(string valueName)
        {
            // With create false, a missing subkey throws RegConnectionEx rather than being made.
            using (RegistryKey key = RegConnection.OpenRegistry(_keyName, false, false))
            {
                // A missing value yields an empty string.
                return (string)key.GetValue(valueName, string.Empty);
            }
        }
    }
}
