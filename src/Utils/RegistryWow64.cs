using System.Collections.Generic;
using Microsoft.Win32;

namespace torneTec.Common.Matlab.Utils
{
    /// <summary>
    /// Reads registry keys and values either in the registry view of the process or in the 64 bit
    /// view. Registry exceptions are let through to the caller.
    /// </summary>
    public static class RegistryWow64
    {
        /// <summary>
        /// The hive HKEY_LOCAL_MACHINE.
        /// </summary>
        public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

        /// <summary>
        /// Returns the names of the subkeys of the key, or an empty list if the key is missing.
        /// </summary>
        /// <param name="hive">The hive that holds the key.</param>
        /// <param name="path">The path of the key in the hive.</param>
        /// <param name="wow6464">false reads the view of the process, true the 64 bit view.</param>
        public static List<string> GetRegKeyList(RegistryHive hive, string path, bool wow6464)
        {
            using (RegistryKey key = OpenKey(hive, path, wow6464))
            {
                return key == null ? new List<string>() : new List<string>(key.GetSubKeyNames());
            }
        }

        /// <summary>
        /// Returns the string value of the key, or null if the key or the value is missing.
        /// </summary>
        /// <param name="hive">The hive that holds the key.</param>
        /// <param name="path">The path of the key in the hive.</param>
        /// <param name="name">The name of the value.</param>
        /// <param name="wow6464">false reads the view of the process, true the 64 bit view.</param>
        public static string GetRegKeyProperty(RegistryHive hive, string path, string name, bool wow6464)
        {
            using (RegistryKey key = OpenKey(hive, path, wow6464))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        private static RegistryKey OpenKey(RegistryHive hive, string path, bool wow6464)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, wow6464 ? RegistryView.Registry64 : RegistryView.Default))
            {
                return baseKey.OpenSubKey(path);
            }
        }
    }
}
