namespace torneTec.Common.Matlab.Implementation
{
    /// <summary>
    /// The integration of one torneTec installation set with one MATLAB installation.
    /// </summary>
    internal class MatlabTornetecInstallationPair
    {
        public MatlabTornetecInstallationPair(string installationSetRoot, string matlabRoot, bool isPreferred)
        {
            InstallationSetRoot = installationSetRoot;
            MatlabInstallationRoot = matlabRoot;
            IsPreferredMatlabInstallation = isPreferred;
        }

        /// <summary>
        /// The root of the torneTec installation set.
        /// </summary>
        public string InstallationSetRoot { get; private set; }

        /// <summary>
        /// The root of the MATLAB installation.
        /// </summary>
        public string MatlabInstallationRoot { get; private set; }

        /// <summary>
        /// Is true if the MATLAB installation is the preferred one of the installation set.
        /// </summary>
        public bool IsPreferredMatlabInstallation { get; set; }
    }
}
