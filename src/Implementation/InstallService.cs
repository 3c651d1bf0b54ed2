using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using torneTec.Common.Matlab.Properties;

namespace torneTec.Common.Matlab.Implementation
{
    /// <summary>
    /// Inspects the MATLAB installation in one MATLAB root and adds the torneTec hook to it.
    /// </summary>
    public class InstallService : IInstallService
    {
        /// <summary>
        /// The first line of the hook marks a startup file that holds it already.
        /// </summary>
        private static readonly string hookMarker = Resources.DsMatlabHook.Split('\n')[0].TrimEnd('\r');

        private readonly string matlabRoot;

        /// <summary>
        /// Creates the service for the MATLAB root, for example C:\Programs\MATLAB\R2008a\.
        /// </summary>
        public InstallService(string path)
        {
            matlabRoot = path;
        }

        /// <see cref="IInstallService.VerifyMatlabInstallation"/>
        public bool VerifyMatlabInstallation()
        {
            return File.Exists(Path.Combine(matlabRoot, @"bin\matlab.exe"));
        }

        /// <see cref="IInstallService.CanAddDsMatlabHook"/>
        public bool CanAddDsMatlabHook
        {
            get
            {
                try
                {
                    return File.Exists(MatlabStartupFile) && !File.ReadAllText(MatlabStartupFile).Contains(hookMarker);
                }
                catch (Exception ex) when (IsAccessFailure(ex))
                {
                    throw new InstallServiceException(ex.GetType().Name + ".", ex);
                }
            }
        }

        /// <see cref="IInstallService.AddDsMatlabHook"/>
        public void AddDsMatlabHook()
        {
            try
            {
                File.AppendAllText(MatlabStartupFile, Environment.NewLine + Resources.DsMatlabHook + Environment.NewLine);
            }
            catch (Exception ex) when (IsAccessFailure(ex))
            {
                throw new InstallServiceException(ex.GetType().Name + ".", ex);
            }
        }

        /// <see cref="IInstallService.IsNative64Bit"/>
        public bool IsNative64Bit
        {
            get
            {
                return Directory.Exists(Path.Combine(matlabRoot, @"bin\win64"));
            }
        }

        /// <see cref="IInstallService.MatlabVersion"/>
        public string MatlabVersion
        {
            get
            {
                try
                {
                    return (string) XElement.Load(Path.Combine(matlabRoot, "VersionInfo.xml")).Element("version");
                }
                catch (Exception ex) when (IsAccessFailure(ex))
                {
                    throw new InstallServiceException(ex.GetType().Name + ".", ex);
                }
            }
        }

        /// <summary>
        /// Is true for the I/O and XML failures that come out as InstallServiceException.
        /// </summary>
        private static bool IsAccessFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is XmlException;
        }

        /// <summary>
        /// The startup file that MATLAB runs at every start.
        /// </summary>
        private string MatlabStartupFile
        {
            get
            {
                return Path.Combine(matlabRoot, @"toolbox\local\matlabrc.m");
            }
        }
    }
}
