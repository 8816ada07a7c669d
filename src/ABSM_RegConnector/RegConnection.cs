using System;

using Microsoft.Win32;

namespace ABSM_RegConnector
{
    /// <summary>
    /// Opens the subkeys of one key path under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegConnection
    {
        static string _registryPath;

        public static void InitRegistryConnection(string registryPath)
        {
            _registryPath = registryPath;
        }

        /// <summary>
        /// Opens the subkey name of the path given to InitRegistryConnection; create makes it when
        /// it is missing. The caller disposes the key.
        /// </summary>
        public static RegistryKey OpenRegistry(string name, bool writable, bool create)
        {
            string subKeyPath = _registryPath + "\\" + name;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyPath, writable);
            if (key == null && create) key = Registry.LocalMachine.CreateSubKey(subKeyPath);

            if (key == null)
            {
                throw new RegConnectionEx(String.Format("Registry key HKEY_LOCAL_MACHINE\\{0} does not exist.", subKeyPath));
            }
            return key;
        }
    }
}
