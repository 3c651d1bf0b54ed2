namespace torneTec.Common.Matlab
{
    /// <summary>
    /// Inspects one MATLAB installation and adds the torneTec hook to it. Create an instance with
    /// <see cref="InstallServiceProvider.CreateInstallService"/>.
    /// </summary>
    public interface IInstallService
    {
        /// <summary>
        /// Determines whether the MATLAB root holds a MATLAB installation.
        /// </summary>
        bool VerifyMatlabInstallation();

        /// <summary>
        /// Is true if the MATLAB startup file exists and does not hold the torneTec hook yet.
        /// </summary>
        bool CanAddDsMatlabHook { get; }

        /// <summary>
        /// Adds the torneTec hook to the MATLAB startup file, so that MATLAB runs it at every start.
        /// </summary>
        void AddDsMatlabHook();

        /// <summary>
        /// Is true if the MATLAB installation is a native 64 bit installation.
        /// </summary>
        bool IsNative64Bit { get; }

        /// <summary>
        /// The version of the MATLAB installation, for example 9.3.0.713579.
        /// </summary>
        string MatlabVersion { get; }
    }
}
