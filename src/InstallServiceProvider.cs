using System;
using torneTec.Common.Matlab.Implementation;

namespace torneTec.Common.Matlab
{
    /// <summary>
    /// The InstallServiceProvider provides methods to create instances of the different classes that
    /// implement the ML installation service interface (use either method call to create a new handle
    /// for using the interface):  
    /// <para> -  <see cref="IMatlabQuery"/>  </para>
    /// <para> -  <see cref="IInstallService"/>  </para>
    /// <para> -  <see cref="IMatlabIntegrationInfo"/>  </para>
    /// </summary>
    public class InstallServiceProvider
    {
        /// <overloads>
        /// <summary>
        /// Creates a new IInstallService instance supporting the specified installation that can be found in the specified MATLAB root path.
        /// </summary>
        /// <example>
        /// In the following example, we create a new instance of the IInstallService using the path of the Matlab installation where we want to install support for the torneTec Installation 2.7 on. Then we get the Matlab Version from the IInstallService interface and write it into the console window.
        /// <code>
        /// InstallServiceProvider myProvider = new InstallServiceProvider();
        /// IInstallService myInstallService = myProvider.CreateInstallService("c:\\Programs\\Matlab2008a");
        /// Console.WriteLine(myInstallService.MatlabVersion);
        /// </code>
        /// </example>
        /// </overloads>
        /// The path should be the MATLABROOT top directory path. 
        /// <para>
        /// An example for path is: 
        /// </para><para>
        /// C:\Programs\MATLAB\R2008a\
        /// </para>
        /// <Note>
        /// This method throws an ArgumentNullException if no
        /// path is specified.
        /// </Note>
        public IInstallService CreateInstallService(string path)
        {
            // An empty string is rejected the same way as null. In both cases the method throws
            // ArgumentNullException rather than ArgumentException.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path", "No MATLAB root path was passed to CreateInstallService.");
            }
            // Each call creates a new, independent instance. The provider keeps no state and does
            // not cache instances.
            return new Implementation.InstallService(path);
        }
        /// <returns>
        /// Returns a new instance exposing the IMatlabQuery interface.
        /// </returns>
        /// <see cref="IMatlabQuery"/> 
        public IMatlabQuery CreateMatlabQuery()
        {
            // MatlabQuery holds no state, so separate instances behave identically. Its interface
            // methods wrap registry errors in InstallServiceException.
            return new Implementation.MatlabQuery();
        }
        /// <returns>
        /// Returns a new instance exposing the IMatlabIntegration interface.
        /// </returns>
        /// <see cref="IMatlabIntegrationInfo"/> 
        public IMatlabIntegrationInfo CreateMatlabIntegrationInfo()
        {
            // A new instance is returned on every call, and the provider keeps no reference to it.
            return new Implementation.MatlabIntegrationInfo();
        }
    }
}
