/*
 * Checks the MATLAB query object: it finds MATLAB roots from uninstall registry keys, finds the
 * active MATLAB through its COM registration, validates and compares dotted version strings, and
 * maps a classic installation folder to its MATLAB root. Each test lays out the machine state it
 * needs through MatlabHostStandIn and then asks the query.
 */
using System.IO;
using System.Linq;
using torneTec.Common.Matlab.Stubs;
using Xunit;

namespace torneTec.Common.Matlab.Tests
{
    /// <summary>
    /// Jobs 3 to 6: the local MATLAB installations, the active one, versions and classic
    /// torneTec installations.
    /// </summary>
    public class MatlabQueryTests : MachineStateTest
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so each test gets its own query.
        /// </summary>
        private readonly IMatlabQuery query = new InstallServiceProvider().CreateMatlabQuery();

        [Fact]
        public void ListsTheMatlabInstallationsOfTheUninstallKeys()
        {
            string located = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, "R2017b"), "9.3.0.713579", "R2017b", true);
            // The trailing backslash of InstallLocation is not expected in the returned root.
            MatlabHostStandIn.RegisterUninstallKey("MATLAB R2017b", "InstallLocation", located + @"\");
            // The uninstall string names the root by its drive letter; on Mono "M:" is a folder
            // below the current directory.
            string parsed = MatlabHostStandIn.LayOutMatlab("M:/R2015b", "8.6.0.267246", "R2015b", false);
            // This root comes only from the path after /U in the uninstall string.
            MatlabHostStandIn.RegisterUninstallKey("MATLAB R2015b", "UninstallString", @"C:\Windows\uninstall.exe /U " + parsed);
            // This location does not exist, and the runtime folder has no MATLAB layout; neither
            // is expected in the result.
            MatlabHostStandIn.RegisterUninstallKey("MATLAB R2010a", "InstallLocation", Path.Combine(Folder, "removed"));
            string runtime = Directory.CreateDirectory(Path.Combine(Folder, "MCR")).FullName;
            MatlabHostStandIn.RegisterUninstallKey("MATLAB Compiler Runtime 9.3", "InstallLocation", runtime);
            try
            {
                string[] expected = { located, parsed };
                // Both sides are sorted, so the order of the results does not matter to the check.
                Assert.Equal(expected.OrderBy(root => root),
                    query.GetLocalMatlabInstallations(MatlabPlatformFilter.MatlabX86 | MatlabPlatformFilter.MatlabX64).OrderBy(root => root));
#pragma warning disable 618
                Assert.Equal(expected.OrderBy(root => root), query.LocalMatlabInstallations().OrderBy(root => root));
#pragma warning restore 618
            }
            finally
            {
                // M: lies outside Folder, so the test deletes it itself, even when an assert
                // fails.
                Directory.Delete("M:", true);
            }
        }

        [Fact]
        public void FindsTheActiveMatlabByItsComRegistration()
        {
            string root = InstallMatlab("R2017b", true);
            // With no COM registration the result is an empty string, not null.
            Assert.Equal(string.Empty, query.ActiveMatlab());

            MatlabHostStandIn.RegisterActiveMatlab(root);
            Assert.Equal(root, query.ActiveMatlab());
        }

        [Fact]
        public void ChecksAndComparesVersions()
        {
            Assert.True(query.IsValidVersion("9.3.0.713579"));
            Assert.False(query.IsValidVersion("9..3"));
            Assert.False(query.IsValidVersion(string.Empty));

            // Components compare as numbers: 10 is greater than 9, so 7.10 beats 7.9. A trailing
            // zero or a leading zero (7.1, 7.1.0, 7.01.0) does not change the value.
            Assert.True(query.IsSourceVersionGreaterDestinationVersion("7.10", "7.9"));
            Assert.False(query.IsSourceVersionGreaterDestinationVersion("7.9", "7.10.1"));
            Assert.False(query.IsSourceVersionGreaterDestinationVersion("7.1", "7.1.0"));
            Assert.True(query.AreVersionsEqual("7.1", "7.01.0"));
            Assert.False(query.AreVersionsEqual("7.1", "7.1.1"));

            // Text, a trailing space and an overlong component all throw rather than return false.
            Assert.Throws<InstallServiceException>(() => query.AreVersionsEqual("R2017b", "9.3"));
            Assert.Throws<InstallServiceException>(() => query.IsSourceVersionGreaterDestinationVersion("9.3", "9.3 "));
            Assert.Throws<InstallServiceException>(() => query.IsSourceVersionGreaterDestinationVersion("9.99999999999", "9.3"));
        }

        [Fact]
        public void FindsTheMatlabOfAClassicInstallation()
        {
            string matlab = InstallMatlab("R2010a", false);
            string classic = Directory.CreateDirectory(Path.Combine(Folder, "Classic")).FullName;
            // The registered path ends with a backslash, yet the lookup without one is expected to
            // succeed.
            MatlabHostStandIn.RegisterClassicSetup(@"SOFTWARE\torneTec\", "RLS2010-A", "Set1", classic + @"\", matlab);

            string matlabRoot;
            Assert.True(query.GetMatlabInstallationForClassicTornetecInstallation(classic, out matlabRoot));
            Assert.Equal(matlab, matlabRoot);
            // Folder has no classic registration, so the lookup returns false.
            Assert.False(query.GetMatlabInstallationForClassicTornetecInstallation(Folder, out matlabRoot));
        }
    }
}
