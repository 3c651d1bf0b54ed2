using System;
using System.Collections.Generic;

namespace torneTec.Common.Matlab
{
    /// <summary>
    /// Queries the local MATLAB installations and compares MATLAB versions. Create an instance with
    /// <see cref="InstallServiceProvider.CreateMatlabQuery"/>.
    /// </summary>
    public interface IMatlabQuery
    {
        /// <summary>
        /// Returns the root of the MATLAB installation that is registered as COM server, or an
        /// empty string if there is none.
        /// </summary>
        string ActiveMatlab();

        /// <summary>
        /// Returns the roots of the local MATLAB installations of the given platforms.
        /// </summary>
        IList<string> GetLocalMatlabInstallations(MatlabPlatformFilter platforms);

        /// <summary>
        /// Returns the roots of the local 32 bit MATLAB installations.
        /// </summary>
        [Obsolete("This method is obsolete; use GetLocalMatlabInstallations instead", false)]
        IList<string> LocalMatlabInstallations();

        /// <summary>
        /// Determines whether the source version is greater than the destination version.
        /// Throws InstallServiceException if a version string is invalid.
        /// </summary>
        bool IsSourceVersionGreaterDestinationVersion(string sourceRevision, string destinationRevision);

        /// <summary>
        /// Determines whether both versions are equal. Throws InstallServiceException if a version
        /// string is invalid.
        /// </summary>
        bool AreVersionsEqual(string sourceVersion, string destinationVersion);

        /// <summary>
        /// Finds the MATLAB installation of a classic torneTec installation in the torneTec
        /// master setup. Returns false if there is none.
        /// </summary>
        bool GetMatlabInstallationForClassicTornetecInstallation(string tornetecRoot, out string matlabRoot);

        /// <summary>
        /// Determines whether the string is a valid MATLAB version, for example 7.10.0.499.
        /// </summary>
        bool IsValidVersion(string versionToCheck);
    }
}
