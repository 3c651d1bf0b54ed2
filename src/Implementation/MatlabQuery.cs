/*
 * Reads the Windows registry to answer questions about the MATLAB installations on this machine.
 * It lists install folders from the uninstall entries, finds which of them is registered as the
 * COM automation server, compares dotted version strings, and maps a torneTec folder to the MATLAB
 * folder recorded for it. ActiveMatlab builds on GetLocalMatlabInstallations, which runs
 * CollectMatlabInstallationsFromRegistryKey and GetMatlabInstallationPathFromRegistryKey once for
 * each requested registry view. Both version comparisons follow one path: validate with the regex,
 * pad with EqualizeDigitCount, then compare the components as integers. No instance state is kept,
 * and registry and parsing exceptions are rethrown wrapped in InstallServiceException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using torneTec.Common.Matlab.Properties;
using torneTec.Common.Matlab.Utils;
using Microsoft.Win32;

namespace torneTec.Common.Matlab.Implementation
{
    /// <summary>
    /// Provides methods to query the local installation of MATLAB.
    /// </summary>
    public class MatlabQuery : IMatlabQuery
    {
        /// <see cref="IMatlabQuery.ActiveMatlab()"/>
        string IMatlabQuery.ActiveMatlab()
        {
            // Stays empty when any of the three registry keys is missing or no known folder
            // matches the server path, so a machine with no registered automation server gets an
            // empty string rather than an exception.
            string activeMatlab = string.Empty;
            try
            {
                // Follows the COM registration chain in three hops. The CurVer default value names
                // the versioned ProgID, that ProgID's CLSID default value gives the class id, and
                // the class id's LocalServer32 default value holds the server command line. Each
                // key is closed before the next one is opened into the same variable.
                RegistryKey k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Matlab.Application\\CurVer");
                if (k != null)
                {
                    string version = (string) k.GetValue(string.Empty);
                    k.Close();
                    k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(version + "\\CLSID");
                    if (k != null)
                    {
                        string clsid = (string) k.GetValue(string.Empty);
                        k.Close();
                        k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32");
                        if (k != null)
                        {
                            string matlabPath = (string) k.GetValue(string.Empty);
                            k.Close();
                            // Removing the automation switch and the trailing spaces leaves the
                            // server executable path. That path is then matched only against
                            // folders found in the 32 bit registry view.
                            matlabPath = matlabPath.Replace("/MLAutomation", string.Empty);
                            matlabPath = matlabPath.TrimEnd(' ');
                            foreach (string matlabInstallation in GetLocalMatlabInstallations(MatlabPlatformFilter.MatlabX86))
                            {
                                // This is a case-insensitive substring test of the install folder
                                // followed by a separator, so a folder that is a prefix of another
                                // (for example "C:\M" and "C:\M2") does not match the other's server.
                                if (matlabPath.ToLower().Contains(matlabInstallation.ToLower() + Path.DirectorySeparatorChar))
                                {
                                    // The loop stops at the first listed folder found in the
                                    // server path, so list order decides when several folders
                                    // match.
                                    activeMatlab = matlabInstallation;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                // Registry failures are rewrapped with the exception type name as the message, so
                // callers only need to catch InstallServiceException. The original exception stays
                // available as InnerException.
                throw new InstallServiceException("ArgumentNullException.", ex);
            }
            catch (ArgumentException ex)
            {
                throw new InstallServiceException("ArgumentException.", ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw new InstallServiceException("ObjectDisposedException.", ex);
            }
            catch (SecurityException ex)
            {
                throw new InstallServiceException("SecurityException.", ex);
            }
            return activeMatlab;
        }

        /// <summary>
        /// Retrieves a list with the paths to local MATLAB installations.
        /// </summary>
        /// <param name="platforms">
        ///     The platforms to search for (in general 32 bit for all operating systems, 64 bit for 64 bit operating system). 
        /// </param>
        /// <returns>
        /// Returns a list with the paths to MATLAB installations.
        /// </returns>
        public IList<string> GetLocalMatlabInstallations(MatlabPlatformFilter platforms)
        {
            // Both registry views add to this one list, with x86 entries first. A folder already
            // in the list is skipped, so a path seen in both views appears once.
            IList<string> installedMatlabVersions = new List<string>();
            try
            {
                // The x86 Matlab has to always exist.
                if ((platforms & MatlabPlatformFilter.MatlabX86) == MatlabPlatformFilter.MatlabX86)
                {
                    CollectMatlabInstallationsFromRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ref installedMatlabVersions, false);
                }
                // A x64 Matlab doesn't necessarily exist on 64 bit operating systems.
                if (DisableWow64Redirect.Is64BitOperatingSystem() && ((platforms & MatlabPlatformFilter.MatlabX64) == MatlabPlatformFilter.MatlabX64))
                {
                    // The flags are tested bitwise, so a filter with both bits set searches both
                    // views. This call differs from the x86 one only in passing true for wow6464.
                    CollectMatlabInstallationsFromRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ref installedMatlabVersions, true);
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new InstallServiceException("ArgumentNullException.", ex);
            }
            catch (ArgumentException ex)
            {
                throw new InstallServiceException("ArgumentException.", ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw new InstallServiceException("ObjectDisposedException.", ex);
            }
            catch (SecurityException ex)
            {
                throw new InstallServiceException("SecurityException.", ex);
            }
            return installedMatlabVersions;
        }

        /// <overloads>
        /// <see cref="IMatlabQuery.LocalMatlabInstallations()"/>
        /// <summary>
        /// Retrieves a list with the paths to local MATLAB installations (platform: 32 bit).
        /// </summary>
        /// </overloads>
        /// <returns>
        /// See <see cref="IMatlabQuery.LocalMatlabInstallations"/>.
        /// </returns>
        [Obsolete("This method is obsolete; use GetLocalMatlabInstallations instead", false)]
        IList<string> IMatlabQuery.LocalMatlabInstallations()
        {
            // Equivalent to asking for the 32 bit view only.
            return GetLocalMatlabInstallations(MatlabPlatformFilter.MatlabX86);
        }

        /// <see cref="IMatlabQuery.IsSourceVersionGreaterDestinationVersion"/>
        bool IMatlabQuery.IsSourceVersionGreaterDestinationVersion(string sourceRevision, string destinationRevision)
        {
            // Both strings must pass IsValidMatlabVersion before any parsing, so the split below
            // never produces empty components.
            if (!IsValidMatlabVersion(sourceRevision))
            {
                ArgumentException ex = new ArgumentException(Resources.ErrorInvalidVersionString, "sourceRevision");
                throw new InstallServiceException("ArgumentException.", ex);
            }
            if (!IsValidMatlabVersion(destinationRevision))
            {
                ArgumentException ex = new ArgumentException(Resources.ErrorInvalidVersionString, "destinationRevision");
                throw new InstallServiceException("ArgumentException.", ex);
            }
            bool isGreater = false;
            // After padding, both arrays have the same length, which is what makes it safe to
            // index destVersion with the source loop counter. Example: "7.10" vs "7.9" compares 7
            // with 7, then 10 with 9, and returns true. "7" vs "7.0.1" becomes "7.0.0" vs "7.0.1"
            // and returns false.
            EqualizeDigitCount(ref sourceRevision, ref destinationRevision);
            
            string[] sourceVersion = sourceRevision.Split('.');
            string[] destVersion = destinationRevision.Split('.');

            // Components are compared left to right as numbers, not as text. The first unequal
            // pair decides; if all pairs are equal the result stays false, so equal versions are
            // not greater.
            for (int i = 0; i < sourceVersion.Length; i++)
            {
                try
                {
                    // The regex accepts digit runs of any length, so a component above
                    // Int32.MaxValue, such as "3000000000", throws OverflowException here. The
                    // regex \d also matches non-ASCII decimal digits, which Convert.ToInt32
                    // rejects with FormatException.
                    int sourceVal = Convert.ToInt32(sourceVersion[i]);
                    int destVal = Convert.ToInt32(destVersion[i]);
                    if (sourceVal > destVal)
                    {
                        isGreater = true;
                        break;
                    }
                    if (sourceVal < destVal)
                    {
                        break;
                    }
                }
                catch (FormatException ex)
                {
                    throw new InstallServiceException("FormatException.", ex);
                }
                catch (OverflowException ex)
                {
                    throw new InstallServiceException("OverflowException.", ex);
                }
            }

            return isGreater;
        }

        /// <see cref="IMatlabQuery.AreVersionsEqual"/>
        bool IMatlabQuery.AreVersionsEqual(string sourceVersion, string destinationVersion)
        {
            if (!IsValidMatlabVersion(sourceVersion))
            {
                ArgumentException ex = new ArgumentException(Resources.ErrorInvalidVersionString, "sourceVersion");
                throw new InstallServiceException("ArgumentException.", ex);
            }
            if (!IsValidMatlabVersion(destinationVersion))
            {
                ArgumentException ex = new ArgumentException(Resources.ErrorInvalidVersionString, "destinationVersion");
                throw new InstallServiceException("ArgumentException.", ex);
            }

            // Starts true and is cleared by the first differing component. Padding makes "7.1"
            // equal to "7.1.0", and numeric parsing makes "07.1" equal to "7.1".
            bool isEqual = true;
            EqualizeDigitCount(ref sourceVersion, ref destinationVersion);

            string[] sourceSplit = sourceVersion.Split('.');
            string[] destSplit = destinationVersion.Split('.');

            for (int i = 0; i < sourceSplit.Length; i++)
            {
                try
                {
                    int sourceVal = Convert.ToInt32(sourceSplit[i]);
                    int destVal = Convert.ToInt32(destSplit[i]);
                    if (sourceVal != destVal)
                    {
                        isEqual = false;
                        break;
                    }
                }
                catch (FormatException ex)
                {
                    throw new InstallServiceException("FormatException.", ex);
                }
                catch (OverflowException ex)
                {
                    throw new InstallServiceException("OverflowException.", ex);
                }
            }

            return isEqual;
        }

        /// <see cref="IMatlabQuery.GetMatlabInstallationForClassicTornetecInstallation"/>
        bool IMatlabQuery.GetMatlabInstallationForClassicTornetecInstallation(string tornetecRoot, out string matlabRoot)
        {
            // The interface form never requires the matching set to be the active one; only
            // internal callers can pass true.
            return MatlabQuery.GetMatlabInstallationForClassicTornetecInstallation(tornetecRoot, out matlabRoot, false);
        }

        /// <see cref="IMatlabQuery.IsValidVersion"/>
        bool IMatlabQuery.IsValidVersion(string versionToCheck)
        {
            return MatlabQuery.IsValidMatlabVersion(versionToCheck);
        }

        #region Private Methods

        /// <summary>
        /// Accepts one or more digit runs joined by single dots, such as "7" or "7.14.0". Strings
        /// like "7.", ".7" and "7..1" fail.
        /// </summary>
        private static readonly Regex regEx = new Regex("^\\d+(\\.\\d+)*$");
        private static bool IsValidMatlabVersion(string versionToCheck)
        {
            // Null and empty are rejected here because Regex.IsMatch throws on null.
            if (string.IsNullOrEmpty(versionToCheck))
            {
                return false;
            }
            return regEx.IsMatch(versionToCheck);
        }

        /// <summary>
        /// Searches HKLM below the master setup key. Each subkey is a master setup version, each of
        /// its subkeys is a set, and a set stores its torneTec folder in torneTecPath and its
        /// MATLAB folder in MatlabDir. Both sides of the folder comparison go through
        /// NormalizedFullName before an exact, case-sensitive string comparison.
        /// </summary>
        internal static bool GetMatlabInstallationForClassicTornetecInstallation(string tornetecRoot, out string matlabRoot, bool forActiveInstallation)
        {
            // Set first so the out value is empty on the early returns. When a matching set has a
            // MatlabDir but fails the active check, false is returned with that raw MatlabDir
            // value still in matlabRoot.
            matlabRoot = string.Empty;
            if (string.IsNullOrEmpty(tornetecRoot))
            {
                return false;
            }
            DirectoryInfo tornetecRootDirInfo = new DirectoryInfo(tornetecRoot);
            tornetecRoot = tornetecRootDirInfo.NormalizedFullName();
            List<string> tornetecMasterSetups = RegistryWow64.GetRegKeyList(RegistryWow64.HKEY_LOCAL_MACHINE
                , @"SOFTWARE\torneTec\torneTec Master Setup", false);
            // Read once for all master setups; it is consulted only when forActiveInstallation is
            // true.
            string tornetecActiveMasterInstall = RegistryWow64.GetRegKeyProperty(RegistryWow64.HKEY_LOCAL_MACHINE
                , @"SOFTWARE\torneTec\torneTec Master Setup", "ActiveVersion", false);
            foreach (string tornetecMasterSetupVersion in tornetecMasterSetups)
            {
                string tornetecMasterSetupPath = @"SOFTWARE\torneTec\torneTec Master Setup\" + tornetecMasterSetupVersion;
                List<string> tornetecSets = RegistryWow64.GetRegKeyList(
                    RegistryWow64.HKEY_LOCAL_MACHINE, tornetecMasterSetupPath, false);
                string tornetecActiveSetup = RegistryWow64.GetRegKeyProperty(
                    RegistryWow64.HKEY_LOCAL_MACHINE, tornetecMasterSetupPath, "ActiveSet", false);
                foreach (string tornetecSet in tornetecSets)
                {
                    string tornetecSetPath = tornetecMasterSetupPath + "\\" + tornetecSet;
                    string tornetecSetTornetecDir = RegistryWow64.GetRegKeyProperty(
                        RegistryWow64.HKEY_LOCAL_MACHINE, tornetecSetPath, "torneTecPath", false);
                    // Sets without a torneTecPath are skipped, and the search continues.
                    if (!string.IsNullOrEmpty(tornetecSetTornetecDir))
                    {
                        DirectoryInfo tornetecSetTornetecDirInfo = new DirectoryInfo(tornetecSetTornetecDir);
                        tornetecSetTornetecDir = tornetecSetTornetecDirInfo.NormalizedFullName();
                        // The first set whose torneTecPath matches decides the outcome. The method
                        // returns at this point whether or not a MatlabDir is found, so later sets
                        // pointing to the same folder are never examined.
                        if (tornetecSetTornetecDir == tornetecRoot)
                        {
                            // Note that only the active set was installed with Matlab support (see below). 
                            // Therefore we consider this tornetec set as the right one if tornetecRoot is passed.
                            bool foundMatlabRoot = false;
                            matlabRoot = RegistryWow64.GetRegKeyProperty(RegistryWow64.HKEY_LOCAL_MACHINE,
                                tornetecSetPath, "MatlabDir", false);
                            if (!string.IsNullOrEmpty(matlabRoot))
                            {
                                if (forActiveInstallation)
                                {
                                    // A null ActiveVersion or ActiveSet fails the check. Otherwise
                                    // both names are compared case-insensitively, so the set
                                    // counts only if it is the active set of the active master
                                    // setup.
                                    if ((tornetecActiveMasterInstall != null) && (tornetecActiveSetup != null)
                                        && (tornetecActiveMasterInstall.ToLower() == tornetecMasterSetupVersion.ToLower())
                                        && (tornetecActiveSetup.ToLower() == tornetecSet.ToLower()))
                                    {
                                        foundMatlabRoot = true;
                                    }
                                }
                                else
                                {
                                    foundMatlabRoot = true;
                                }
                            }
                            if (foundMatlabRoot)
                            {
                                // get complete path name, if path was given using short names
                                matlabRoot = new DirectoryInfo(matlabRoot).NormalizedFullName();
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private static void EqualizeDigitCount(ref string sourceRevision, ref string destinationRevision)
        {
            string[] sourceVersion = sourceRevision.Split('.');
            string[] destVersion = destinationRevision.Split('.');
            for (int i = sourceVersion.Length; i < destVersion.Length; i++)
            {
                sourceRevision += ".0";
            }
            for (int i = destVersion.Length; i < sourceVersion.Length; i++)
            {
                destinationRevision += ".0";
            }
        }

        /// <summary>
        /// Returns an install folder derived from one uninstall entry. It returns an empty string
        /// when no folder can be derived or the folder does not exist on disk, and callers treat
        /// empty as no installation.
        /// </summary>
        private static string GetMatlabInstallationPathFromRegistryKey(string registryPath, bool wow6464)
        {
            char[] trimChars = { '\\' };

            // Check whether the InstallLocation property is set and use it if available.
            string matlabPath = RegistryWow64.GetRegKeyProperty(
                RegistryWow64.HKEY_LOCAL_MACHINE, registryPath, "InstallLocation", wow6464);
            if (string.IsNullOrEmpty(matlabPath))
            {
                // If we don´t have the installloaction, we use the uninstall string.
                matlabPath = RegistryWow64.GetRegKeyProperty(
                    RegistryWow64.HKEY_LOCAL_MACHINE, registryPath, "UninstallString", wow6464);

                if (!string.IsNullOrEmpty(matlabPath))
                {
                    int separatorIndex = matlabPath.LastIndexOf(':') - 1;
                    if (separatorIndex > 0 && matlabPath[separatorIndex - 1] == ' ')
                    {
                        matlabPath = matlabPath.Substring(separatorIndex);
                    }
                    else if (separatorIndex > 0 && matlabPath.ToLowerInvariant().EndsWith("\\deisl1.isu"))
                    {
                        // Sometimes there is no space between /Uninstall and the matlab folder (e.g. Matlab2009a), but there exists a dir deisl1.isu in the installation folder directory.
                        matlabPath = matlabPath.Substring(separatorIndex);
                        // Cuts the marker file name off the end, leaving the folder that contains
                        // it.
                        matlabPath = matlabPath.Remove(matlabPath.Length - "\\deisl1.isu".Length);
                    }
                    else
                    {
                        // Any other uninstall string shape yields no path.
                        matlabPath = String.Empty;
                    }
                }
            }

            // Stripping trailing backslashes lets the same folder from InstallLocation or
            // UninstallString compare equal in the duplicate check. It also matters for
            // ActiveMatlab, which appends its own separator before matching.
            if (!string.IsNullOrEmpty(matlabPath))
            {
                // Remove possible trailing characters.
                matlabPath = matlabPath.TrimEnd(trimChars);

                // Assure path refers to existing directory.
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(matlabPath);
                    if (!dir.Exists)
                    {
                        matlabPath = String.Empty;
                    }
                }
                catch (SystemException)
                {   // If creating the DirectorInfo object leads to a system exception, then it's because the path information is invalid.
                    matlabPath = String.Empty;
                }
            }
            else
            {
                // Reached for null or empty, which both become an empty string.
                matlabPath = String.Empty;
            }

            return matlabPath;
        }

        /// <summary>
        /// Scans the subkeys of the given uninstall key in the chosen registry view and adds each
        /// new folder to the caller's list in place.
        /// </summary>
        private static void CollectMatlabInstallationsFromRegistryKey(string registryPath, ref IList<string> installedMatlabVersions, bool wow6464)
        {
            // Collect all keys that start with "MATLAB"
            List<string> keys = RegistryWow64.GetRegKeyList(
                RegistryWow64.HKEY_LOCAL_MACHINE, registryPath, wow6464);

            foreach (string key in keys)            
            {
                // The prefix test is case-insensitive, so "MATLAB X" and "matlab" both qualify,
                // while any name containing "compiler runtime" is excluded.
                if (key.ToLowerInvariant().StartsWith("matlab") && !key.ToLowerInvariant().Contains("compiler runtime"))
                {
                    string matlabKey = registryPath + "\\" + key;
                    string matlabPath = GetMatlabInstallationPathFromRegistryKey(matlabKey, wow6464);
                    // List.Contains uses exact, case-sensitive string equality, so two folders
                    // that differ only in letter case are both kept.
                    if ((!string.IsNullOrEmpty(matlabPath)) && (!installedMatlabVersions.Contains(matlabPath)))
                    {
                        installedMatlabVersions.Add(matlabPath);
                    }
                }
            }
        }
        #endregion
    }   
}
