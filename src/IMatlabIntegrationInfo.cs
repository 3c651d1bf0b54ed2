using System;
using System.Collections.Generic;

namespace torneTec.Common.Matlab
{
    /// <summary>
    /// Keeps which torneTec installation sets are integrated with which MATLAB installations.
    /// Create an instance with <see cref="InstallServiceProvider.CreateMatlabIntegrationInfo"/>
    /// and call <see cref="Initialize"/> or <see cref="TryInitialize"/> before any other member;
    /// otherwise they throw InstallServiceException.
    /// </summary>
    public interface IMatlabIntegrationInfo
    {
        /// <summary>
        /// Reads the MATLAB integration file and the installations of the local machine.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Like <see cref="Initialize"/>, but reports failures through
        /// <see cref="IsProperlyInitialized"/> instead of throwing.
        /// </summary>
        void TryInitialize();

        /// <summary>
        /// Determines whether the instance is properly initialized; otherwise
        /// <paramref name="errorCode"/> and <paramref name="errorMessage"/> report the reason.
        /// </summary>
        bool IsProperlyInitialized(out MatlabIntegrationErrorCode errorCode, out string errorMessage);

        /// <summary>
        /// Clears all saved integration information.
        /// </summary>
        void Clear();

        /// <summary>
        /// Saves the current integration information.
        /// </summary>
        void SaveChanges();

        /// <summary>
        /// The roots of all registered torneTec installation sets.
        /// </summary>
        IList<string> InstallationSets { get; }

        /// <summary>
        /// The roots of all known 32 bit MATLAB installations.
        /// </summary>
        [Obsolete("Please use GetMatlabInstallations(MatlabPlatformFilter platforms) instead")]
        IList<string> MatlabInstallations { get; }

        /// <summary>
        /// The roots of all known MATLAB installations of the given platforms.
        /// </summary>
        IList<string> GetMatlabInstallations(MatlabPlatformFilter platforms);

        /// <summary>
        /// Determines whether the installation set is integrated with the MATLAB installation.
        /// </summary>
        bool IsIntegrated(string installationSetRoot, string matlabRoot);

        /// <summary>
        /// Integrates the installation set with the MATLAB installation.
        /// </summary>
        void SetIntegrated(string installationSetRoot, string matlabRoot);

        /// <summary>
        /// Removes the integration of the installation set with the MATLAB installation.
        /// </summary>
        void ClearIntegrated(string installationSetRoot, string matlabRoot);

        /// <summary>
        /// Adds a user defined MATLAB installation.
        /// </summary>
        void AddMatlabInstallation(string matlabRoot);

        /// <summary>
        /// Removes a user defined MATLAB installation and its integrations.
        /// </summary>
        void RemoveMatlabInstallation(string matlabRoot);

        /// <summary>
        /// Removes a local MATLAB installation and its integrations.
        /// </summary>
        [Obsolete("Please use IMatlabQuery.GetLocalMatlabInstallations and ClearIntegrated instead.")]
        void RemoveLocalMatlabInstallation(string matlabRoot);

        /// <summary>
        /// The MATLAB installations integrated with the installation set.
        /// </summary>
        IList<string> GetAssociatedMatlabInstallations(string installationSetRoot);

        /// <summary>
        /// The installation sets integrated with the MATLAB installation.
        /// </summary>
        IList<string> GetAssociatedInstallationsSets(string matlabRoot);

        /// <summary>
        /// Makes the MATLAB installation the preferred one of the installation set.
        /// </summary>
        void SetPreferredMatlabInstallation(string installationSetRoot, string matlabRoot);

        /// <summary>
        /// The preferred MATLAB installation of the installation set, or an empty string.
        /// </summary>
        string GetPreferredMatlabInstallation(string installationSetRoot);

        /// <summary>
        /// Determines whether the MATLAB installation is the preferred one of the installation set.
        /// </summary>
        bool IsPreferredMatlabInstallation(string installationSetRoot, string matlabRoot);
    }
}
