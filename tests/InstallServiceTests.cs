using System;
using System.IO;
using System.Text.RegularExpressions;
using torneTec.Common.Matlab.Implementation;
using torneTec.Common.Matlab.Stubs;
using Xunit;

namespace torneTec.Common.Matlab.Tests
{
    /// <summary>
    /// Jobs 1 and 2: inspect a MATLAB installation and hook torneTec into it.
    /// </summary>
    public class InstallServiceTests : MachineStateTest
    {
        [Fact]
        public void InspectsMatlabInstallations()
        {
            string root64 = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, "R2017b"), "9.3.0.713579", "R2017b", true);
            string root32 = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, "R2010a"), "7.10.0.499", "R2010a", false);

            // The trailing separator must not change any result, since Path.Combine adds no second
            // separator.
            IInstallService matlab64 = Provider.CreateInstallService(root64 + @"\");
            Assert.True(matlab64.VerifyMatlabInstallation());
            Assert.Equal("9.3.0.713579", matlab64.MatlabVersion);
            // A 64 bit layout creates bin\win64, while the 32 bit one below creates bin\win32, so
            // IsNative64Bit is false there.
            Assert.True(matlab64.IsNative64Bit);

            IInstallService matlab32 = Provider.CreateInstallService(root32);
            Assert.True(matlab32.VerifyMatlabInstallation());
            Assert.Equal("7.10.0.499", matlab32.MatlabVersion);
            Assert.False(matlab32.IsNative64Bit);

            IInstallService noMatlab = Provider.CreateInstallService(Folder);
            Assert.False(noMatlab.VerifyMatlabInstallation());
            // Folder holds only the two MATLAB folders, so the startup file is missing and
            // File.Exists returns false before anything is read.
            Assert.False(noMatlab.CanAddDsMatlabHook);
            InstallServiceException error = Assert.Throws<InstallServiceException>(() => noMatlab.MatlabVersion);
            // Loading the missing VersionInfo.xml fails with an IOException, which MatlabVersion
            // keeps as the inner exception.
            Assert.IsAssignableFrom<IOException>(error.InnerException);

            Assert.Throws<ArgumentNullException>(() => Provider.CreateInstallService(string.Empty));
        }

        [Fact]
        public void AddsTheHookOnce()
        {
            string root = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, "R2017b"), "9.3.0.713579", "R2017b", true);
            string startupFile = Path.Combine(root, "toolbox", "local", "matlabrc.m");
            // The old text is kept so that the StartsWith check proves the hook was appended after
            // it.
            string oldLines = File.ReadAllText(startupFile);

            IInstallService matlab = Provider.CreateInstallService(root);
            Assert.True(matlab.CanAddDsMatlabHook);
            matlab.AddDsMatlabHook();
            // The file now holds the hook's first line, which CanAddDsMatlabHook looks for.
            Assert.False(matlab.CanAddDsMatlabHook);

            string lines = File.ReadAllText(startupFile);
            Assert.StartsWith(oldLines, lines);
            Assert.Contains("dsmatlabhook;", lines);
        }

        [Fact]
        public void EnsureTorneTecIntegrationHooksMatlabOnce()
        {
            string root = MatlabHostStandIn.LayOutMatlab(Path.Combine(Folder, "R2017b"), "9.3.0.713579", "R2017b", true);

            MatlabIntegrationInfo.EnsureTorneTecIntegration(root);
            // The second call must find the hook present and not append it again.
            MatlabIntegrationInfo.EnsureTorneTecIntegration(root);

            string lines = File.ReadAllText(Path.Combine(root, "toolbox", "local", "matlabrc.m"));
            Assert.Single(Regex.Matches(lines, "dsmatlabhook;"));
        }
    }
}
