using System;
using System.IO;
using Microsoft.Win32;
using torneTec.Common.Matlab.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.Common.Matlab.Tests
{
    /// <summary>
    /// Base of the tests. Each test starts from an empty registry store, the torneTec ProgramData
    /// folders as torneTec's installer leaves them, and a temporary folder of its own.
    /// </summary>
    public abstract class MachineStateTest : IDisposable
    {
        protected static readonly string IntegrationFile =
            Path.Combine(MatlabHostStandIn.TorneTecProgramData, "MatlabIntegration", "MatlabIntegration.xml");

        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        protected readonly InstallServiceProvider Provider = new InstallServiceProvider();

        protected MachineStateTest()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                throw new InvalidOperationException("The tests clear the registry: run them with a MONO_REGISTRY_PATH of their own (see README.md).");
            }
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            foreach (string name in Registry.ClassesRoot.GetSubKeyNames())
            {
                Registry.ClassesRoot.DeleteSubKeyTree(name);
            }
            File.Delete(IntegrationFile);
            File.Delete(Path.ChangeExtension(IntegrationFile, "bak"));
            MatlabHostStandIn.LayOutProgramData();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Lays out a MATLAB installation in the test's folder and registers its uninstaller.
        /// </summary>
        protected string InstallMatlab(string release, bool is64Bit)
        {
            string root = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, release), "9.3.0.713579", release, is64Bit);
            MatlabHostStandIn.RegisterUninstallKey("MATLAB " + release, "InstallLocation", root);
            return root;
        }
    }
}
