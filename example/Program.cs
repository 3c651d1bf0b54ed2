/*
 * Lists the local 32 and 64 bit MATLAB installations with their version and bitness, and prints
 * the one registered as COM server. It then integrates the first installation set with the first
 * MATLAB root found, makes that root the preferred one, and saves. A second integration object
 * reads the saved state back, so the last line shows what SaveChanges wrote rather than what the
 * first object holds.
 */
using System;
using System.Collections.Generic;
using torneTec.Common.Matlab;

namespace Example
{
    /// <summary>
    /// What a torneTec product does with the library at its start: it lists the MATLAB
    /// installations, integrates its installation set with one of them and saves that.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            InstallServiceProvider provider = new InstallServiceProvider();

            IMatlabQuery query = provider.CreateMatlabQuery();
            // Both flags combined give 3, so 32 and 64 bit installations are listed in one call.
            IList<string> matlabRoots = query.GetLocalMatlabInstallations(MatlabPlatformFilter.MatlabX86 | MatlabPlatformFilter.MatlabX64);
            foreach (string matlabRoot in matlabRoots)
            {
                IInstallService matlab = provider.CreateInstallService(matlabRoot);
                Console.WriteLine("MATLAB {0} ({1}) in {2}", matlab.MatlabVersion, matlab.IsNative64Bit ? "64 bit" : "32 bit", matlabRoot);
            }
            Console.WriteLine("Active MATLAB: " + query.ActiveMatlab());

            IMatlabIntegrationInfo integration = provider.CreateMatlabIntegrationInfo();
            // TryInitialize reports failures through IsProperlyInitialized instead of throwing, so
            // the program goes on and prints the error code.
            integration.TryInitialize();
            MatlabIntegrationErrorCode errorCode;
            string errorMessage;
            bool initialized = integration.IsProperlyInitialized(out errorCode, out errorMessage);
            Console.WriteLine("Integration info properly initialized: {0} {1} {2}", initialized, errorCode, errorMessage);

            // Needs at least one registered installation set here and at least one MATLAB root
            // below, because index 0 of an empty list fails.
            string installationSet = integration.InstallationSets[0];
            Console.WriteLine("Installation sets: " + string.Join(", ", integration.InstallationSets));
            integration.SetIntegrated(installationSet, matlabRoots[0]);
            integration.SetPreferredMatlabInstallation(installationSet, matlabRoots[0]);
            integration.SaveChanges();

            IMatlabIntegrationInfo savedIntegration = provider.CreateMatlabIntegrationInfo();
            // Initialize, unlike TryInitialize, does not report a failure to read the saved state
            // through IsProperlyInitialized.
            savedIntegration.Initialize();
            Console.WriteLine("Saved: {0} is integrated with {1}, preferred {2}", installationSet,
                string.Join(", ", savedIntegration.GetAssociatedMatlabInstallations(installationSet)),
                savedIntegration.GetPreferredMatlabInstallation(installationSet));
        }
    }
}
