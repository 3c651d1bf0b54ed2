using System;
using System.IO;

namespace torneTec.Common.Matlab.Utils
{
    /// <summary>
    /// Extension methods for <see cref="DirectoryInfo"/>.
    /// </summary>
    public static class DirectoryInfoEx
    {
        /// <summary>
        /// Returns the full path of the directory without a trailing separator. Each existing part
        /// given as short name is spelled as the file system lists it; the case of the other parts
        /// is kept.
        /// </summary>
        public static string NormalizedFullName(this DirectoryInfo directory)
        {
            DirectoryInfo parent = directory.Parent;
            if (parent == null)
            {
                return directory.FullName;
            }
            string name = directory.Name;
            if (directory.Exists)
            {
                DirectoryInfo[] listed = parent.GetDirectories(name);
                if (listed.Length == 1 && !string.Equals(listed[0].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    name = listed[0].Name;
                }
            }
            return Path.Combine(parent.NormalizedFullName(), name);
        }
    }
}
